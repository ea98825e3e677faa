/*
 * Drives the device hardware-settings dialog. The Settings setter unpacks a GtSettings object into
 * bindable fields: name, password flag, LED, button, GPS and Bluetooth modes, intervals, battery
 * thresholds and smart-tracking speed. UpdateDevice packs those fields back into a copy and sends
 * it with m_Device.SetSettingsAsync. Two weekly schedules, GPS and BT, are each drawn as seven day
 * columns of 48 half-hour FSRectangle cells. ResetAllScheduleContent fills them from the settings,
 * the ScheduleDrag and ScheduleDelete handlers edit them, and GetTimePeriodAndSelectList turns
 * cells back into day periods. DeviceModel should be set before Settings, because the palette,
 * clamping and visibility rules all branch on the model.
 */
using ObreLin;
using ObreLin.Data;
using ObreLin.Device;
using pelveVel.Model;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows;
using System.Windows.Media;
using System.Threading.Tasks;

namespace pelveVel.ViewModel
{
    /// <summary>
    /// Views bind to these properties by name, so every string passed to InvokePropertyChanged must
    /// match a property name exactly. Many setters also raise notifications for computed properties
    /// that read them. When a new dependency is added, the matching notification has to be raised
    /// from every setter that feeds it.
    /// </summary>
    class HWSettingViewModel : ViewModelBase
    {
        // 20200625: for G2S and G6S series
        public static int SCHEDULE_RECT_TOTAL_COUNT = 48;
        /// <summary>
        /// A GPS day column holds 48 cells of 30 minutes each, which covers 48 × 30 = 1440 minutes.
        /// Valid indexes therefore run from 0 to 47, and cell i begins at minute i × 30; for
        /// example, cell 13 is 06:30~07:00. These fields are public and not readonly, so changing
        /// them moves the bounds used by every loop in the class.
        /// </summary>
        public static int SCHEDULE_MIN_INDEX_BOUND  = 0;
        public static int SCHEDULE_MAX_INDEX_BOUND  = SCHEDULE_RECT_TOTAL_COUNT - 1;

        // 20200805: for G2S and G6S series
        public static int BT_SCHEDULE_RECT_TOTAL_COUNT = 48;
        /// <summary>
        /// These are the same half-hour layout and bounds for the Bluetooth schedule columns. They
        /// are kept separate from the GPS values but currently equal them, so both grids index
        /// cells identically.
        /// </summary>
        public static int BT_SCHEDULE_MIN_INDEX_BOUND  = 0;
        public static int BT_SCHEDULE_MAX_INDEX_BOUND  = BT_SCHEDULE_RECT_TOTAL_COUNT - 1;
        /// <summary>
        /// Upper clamp for the three Bluetooth advertising intervals read in the Settings setter.
        /// The lower clamp of 1 is applied beside it, so a stored 0 becomes 1 and a stored 15
        /// becomes 10.
        /// </summary>
        public static int MAX_BT_ADVERTISING_INTERVAL  = 10;

        /// <summary>
        /// 7 × 24 × 60 = 10080 minutes, which equals 7 columns × 48 cells × 30 minutes.
        /// IsScheduleEnableAllTimes compares the summed period durations against this value, so it
        /// returns true only when the periods add up to a whole week.
        /// </summary>
        private static long lTotalTimesWeek_Min = (7 * 24 * 60);

        public bool m_IsGpsScheduleEnable;

        /// <summary>
        /// Device that settings are read for and written to. The Settings setter picks the colored
        /// palette when this is set and the gray palette when it is null. The full path of
        /// UpdateDevice reads IsBluetoothLongRangeSupported from it and awaits SetSettingsAsync on
        /// it, so that path expects a device.
        /// </summary>
        public GtDevice m_Device;
        public GtModel m_prevDevModel;
        public string m_prevDevName   = "";
        /// <summary>
        /// When m_usingPrevSetting is true, the Settings setter looks up the app profile entry by
        /// this ID instead of DeviceID.
        /// </summary>
        public string m_prevDeviceID  = "";

        /// <summary>
        /// Backing field for Settings. UpdateDevice builds its output from Settings.Copy() and
        /// compares the cyclic-logging flag against this field. ResetAllScheduleContent returns
        /// early while it is null.
        /// </summary>
        private GtSettings _settings;

        // indicate that this class instance is for device previous setting
        public bool m_usingPrevSetting = false;

        /// <summary>
        /// Simple mode. In this mode the Settings setter stops after the name and password flag.
        /// UpdateDevice handles only the alias and password and returns true without writing to the
        /// device. Several visibility properties also hide their sections.
        /// </summary>
        public bool m_IsShowSimpleAttrOnly = false;

        private bool _is_cyclic_recording;
        private bool _is_motion_sensor;
        private bool _is_wakeup_on_charging;
        private bool _is_wakeup_on_charge_bak;
        private bool _is_enable_led_bak;
        private bool _is_enable_accuracy_bak;
        private bool _is_enable_smart_track;
        private bool _is_clear_device_log_1;
        private bool _is_clear_device_log_2;
        /// <summary>
        /// One value stands behind IsBT_AlwaysOFF, IsBT_AlwaysON, IsBT_ManualControl and
        /// IsBT_ScheduleControl, so at most one of them reads true at a time. Setting any of those
        /// properties to false leaves this field unchanged and only raises notifications.
        /// </summary>
        private bt_enable_mode _bt_enable_mode;

        /// <summary>
        /// Despite its name, this returns Hidden in simple mode and Visible otherwise. The Settings
        /// setter raises its change notification after the mode is known.
        /// </summary>
        public Visibility ShowSimpleAttOnly 
        {
            get 
            {
                if ( m_IsShowSimpleAttrOnly )
                    return Visibility.Hidden;
                return Visibility.Visible;
            }
        }

        /// <summary>
        /// Hides the cyclic-recording option for G2S/G6S models, where cyclic logging is forced off
        /// both when loading and when saving, and also hides it in simple mode.
        /// </summary>
        public Visibility G2SG6S_HideCyclic
        {
            get
            {
                if ( DEV_IS_G2S_G6S || m_IsShowSimpleAttrOnly )
                    return Visibility.Hidden;
                return Visibility.Visible;
            }
        }

        /// <summary>
        /// Mask state shared by IsShowMaskUI and the two visibility properties derived from it.
        /// </summary>
        private System.Windows.Visibility _is_show_mask_ui = System.Windows.Visibility.Hidden;

        /// <summary>
        /// The setter also notifies IsShowEditMode and IsShowReadOnly, because both are computed
        /// from this field.
        /// </summary>
        public System.Windows.Visibility IsShowMaskUI
        {
            get { return _is_show_mask_ui; }
            set
            {
                _is_show_mask_ui = value;
                InvokePropertyChanged("IsShowMaskUI");
                InvokePropertyChanged("IsShowEditMode");
                InvokePropertyChanged("IsShowReadOnly");
            }
        }

        /// <summary>
        /// Complement of the mask. Any mask value other than Visible, including Collapsed, shows
        /// the edit controls.
        /// </summary>
        public System.Windows.Visibility IsShowEditMode
        {
            get
            {
                if (_is_show_mask_ui != Visibility.Visible)
                {
                    return System.Windows.Visibility.Visible;
                }
                return System.Windows.Visibility.Hidden;
            }
        }

        /// <summary>
        /// Mirrors the mask value, so read-only content appears exactly when the mask is Visible.
        /// </summary>
        public System.Windows.Visibility IsShowReadOnly
        {
            get { return _is_show_mask_ui; }
        }

        /// <summary>
        /// Set once in the constructor to a fixed date, which also seeds ScheduleDataStartDate and
        /// BT_ScheduleDataStartDate.
        /// </summary>
        public DateTime ValidateStartDate { get; set; }

        public DateTime BT_ValidateStartDate { get; set; }

        /// <summary>
        /// Assigning a settings object refreshes every bound field from it. The getter returns the
        /// stored object unchanged.
        /// </summary>
        public GtSettings Settings
        {
            get { return _settings; }
            set
            {
                // Outside simple mode a null value is rejected with a message box, and the
                // previous settings stay in place. In simple mode null is accepted and stored,
                // because the code below returns before reading any feature data.
                if (!m_IsShowSimpleAttrOnly && value == null)
                {
                    string caption = App.L10String("btnHWSettingTip");
                    MessageBox.Show(App.L10String("msgRdSettingError"), caption, MessageBoxButton.OK);
                    return;
                }

                _settings = value;

                // Marking the values as user settings clears IsResetToDefaultSetting. The
                // IsUserSetting setter also raises color and motion notifications.
                IsUserSetting = true;

                InvokePropertyChanged("DeviceType");
                InvokePropertyChanged("DeviceID");
                InvokePropertyChanged("DeviceModel");
                // Chooses the cell palette: colored brushes when a device is attached, gray
                // brushes when m_Device is null. The schedule cells later read these fields, so
                // this must run before ResetAllScheduleContent paints them.
                if (m_Device != null)
                {
                    if (DEV_IS_G2S_G6S)
                    {
                        // Holds one color per period on G2S/G6S GPS grids, and a cell's
                        // brush_index selects the entry (0 to 3). The array is filled only in the
                        // G2S/G6S branches, and every read of it in this class sits behind a
                        // DEV_IS_G2S_G6S check.
                        _G2S_data_rect_brush_arr[0] = new SolidColorBrush(Colors.MediumTurquoise);
                        _G2S_data_rect_brush_arr[1] = new SolidColorBrush(Colors.LightSeaGreen);
                        _G2S_data_rect_brush_arr[2] = new SolidColorBrush(Colors.CadetBlue);
                        _G2S_data_rect_brush_arr[3] = new SolidColorBrush(Colors.Teal);

                        _data_rect_brush = new SolidColorBrush(Colors.Teal);
                        _last_sel_rect_brush = new SolidColorBrush(Colors.DarkSlateGray);
                        _drag_sel_rect_brush = new SolidColorBrush(Colors.DarkSlateGray);

                        _bt_data_rect_brush = new SolidColorBrush(Colors.SlateBlue);
                        _bt_last_sel_rect_brush = new SolidColorBrush(Colors.DarkSlateBlue);
                        _bt_drag_sel_rect_brush = new SolidColorBrush(Colors.DarkSlateBlue);
                    }
                    else
                    {
                        _data_rect_brush = new SolidColorBrush(Colors.Teal);
                        _last_sel_rect_brush = new SolidColorBrush(Colors.DarkSlateGray);
                        _drag_sel_rect_brush = new SolidColorBrush(Colors.DarkSlateGray);

                        _bt_data_rect_brush = new SolidColorBrush(Colors.SlateBlue);
                        _bt_last_sel_rect_brush = new SolidColorBrush(Colors.DarkSlateBlue);
                        _bt_drag_sel_rect_brush = new SolidColorBrush(Colors.DarkSlateBlue);
                    } 
                }
                else
                {
                    // Gray counterparts used when no device is attached. Period colors stay
                    // distinguishable, but the whole grid reads as inactive.
                    if (DEV_IS_G2S_G6S)
                    {
                        _G2S_data_rect_brush_arr[0] = new SolidColorBrush(Colors.Gainsboro);
                        _G2S_data_rect_brush_arr[1] = new SolidColorBrush(Colors.DarkGray);
                        _G2S_data_rect_brush_arr[2] = new SolidColorBrush(Colors.Gray);
                        _G2S_data_rect_brush_arr[3] = new SolidColorBrush(Colors.LightSlateGray);

                        _data_rect_brush = new SolidColorBrush(Colors.DarkGray);
                        _last_sel_rect_brush = new SolidColorBrush(Colors.DimGray);
                        _drag_sel_rect_brush = new SolidColorBrush(Colors.DimGray);

                        _bt_data_rect_brush = new SolidColorBrush(Colors.DarkGray);
                        _bt_last_sel_rect_brush = new SolidColorBrush(Colors.DimGray);
                        _bt_drag_sel_rect_brush = new SolidColorBrush(Colors.DimGray);
                    }
                    else
                    {
                        _data_rect_brush = new SolidColorBrush(Colors.DarkGray);
                        _last_sel_rect_brush = new SolidColorBrush(Colors.DimGray);
                        _drag_sel_rect_brush = new SolidColorBrush(Colors.DimGray);

                        _bt_data_rect_brush = new SolidColorBrush(Colors.DarkGray);
                        _bt_last_sel_rect_brush = new SolidColorBrush(Colors.DimGray);
                        _bt_drag_sel_rect_brush = new SolidColorBrush(Colors.DimGray);
                    }
                }

                InvokePropertyChanged("ShowSimpleAttOnly");

                // Candidate name. In simple mode DeviceName is reused, so that branch keeps the
                // current name. Otherwise the alias stored in the settings is used.
                string _dev_nm;
                if (m_IsShowSimpleAttrOnly)
                    _dev_nm = DeviceName;
                else
                    _dev_nm = Settings.Feature4.AliasName;

                // Profile key. It comes from the previous-device ID when showing previous
                // settings, and from DeviceID otherwise.
                string _dev_id;
                if (m_usingPrevSetting)
                    _dev_id = m_prevDeviceID;
                else
                    _dev_id = DeviceID;

                // Per-device entry in the application profile. It provides the alias, password
                // flag and schedule offset data, and UpdateDevice writes to the same entry.
                AppDeviceInfo _appinfo = (App.Current as App).AppSettingProfile.GetAppDeviceInfo(_dev_id, true);
                // Old-model devices take their display name from the app profile alias, or from
                // m_Device's alias when showing previous settings. Other models take it from the
                // settings alias. An empty source leaves DeviceName unchanged.
                if (DEV_IS_OLD_GT120_600)
                {
                    if (!m_usingPrevSetting)
                    {
                        if (!string.IsNullOrEmpty(_appinfo.AliasName))
                            DeviceName = _appinfo.AliasName;
                    }
                    else
                    {
                        // The previous-setting path reads m_Device.DeviceInfo, so it expects a
                        // device to be attached.
                        if (!string.IsNullOrEmpty(m_Device.DeviceInfo.Alias))
                            DeviceName = m_Device.DeviceInfo.Alias;
                    }
                }
                else
                {
                    if (!m_usingPrevSetting)
                    {
                        if (!string.IsNullOrEmpty(_dev_nm))
                            DeviceName = _dev_nm;
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(m_Device.DeviceInfo.Alias))
                            DeviceName = m_Device.DeviceInfo.Alias;
                    }
                }
                InvokePropertyChanged("DeviceName");

                //----------------------------------------------------------------
                if (m_IsShowSimpleAttrOnly)
                {
                    IsEnablePwd = _appinfo.IsEnablePwd;
                    InvokePropertyChanged("IsEnablePwd");
                    return;
                }

                // Each value is copied into a property and then announced. Several of these
                // properties have setters with no notification of their own, so the explicit
                // InvokePropertyChanged calls are what refresh the view.
                IsEnablePwd = Settings.Feature0.Security.IsEnabled;
                InvokePropertyChanged("IsEnablePwd");

                IsEnablePowerSaving = Settings.Feature1.IsPowerSavingEnabled;
                InvokePropertyChanged("IsEnablePowerSaving");

                IsEnableBroadcastPos = Settings.Feature4.IsPositionAdvertisable;
                InvokePropertyChanged("IsEnableBroadcastPos");

                IsEnableLED = Settings.Feature0.IsLedEnabled;
                // The backup is what IsScheduleControl = true restores on old models after
                // IsManualControl = true has forced LED on. It must be taken before the mode
                // setters below run.
                _is_enable_led_bak = IsEnableLED;
                InvokePropertyChanged("IsEnableLED");
                InvokePropertyChanged("IsActiveLedUI");

                // Models without the high-accuracy option always load false here, whatever the
                // device reports.
                IsEnableHiAccuracy = DEV_IS_HI_ACCURACY_ENABLE ? Settings.Feature4.IsHiAccuracyEnabled : false ;
                _is_enable_accuracy_bak = IsEnableHiAccuracy;
                InvokePropertyChanged("IsEnableHiAccuracy");

                // A freshly loaded device starts with "reset to default" unchecked, which keeps
                // the fields editable.
                IsResetToDefaultSetting = false;
                InvokePropertyChanged("IsResetToDefaultSetting");

                IsEnableBtnControl = Settings.Feature0.IsButtonEnabled;
                InvokePropertyChanged("IsEnableBtnControl");
                InvokePropertyChanged("IsActiveBtnUI");
                InvokePropertyChanged("ButtonCtrlTxtColor");

                // The two mode setters below run in sequence and both have side effects.
                // IsManualControl saves or restores the charging-wakeup flag and forces LED on for
                // old models. IsScheduleControl then saves or restores them again. The final state
                // is correct only because IsWakeupOnCharging and its backup are reloaded between
                // the two calls.
                IsManualControl = !Settings.Feature0.Schedule.IsEnabled;
                InvokePropertyChanged("IsManualControl");
                InvokePropertyChanged("IsActiveManualBtnUI");

                IsWakeupOnCharging = Settings.Feature3.IsGpsOnChargingEnabled;
                // The backup is refreshed right after the assignment. The following
                // IsScheduleControl = false call restores the wakeup flag from this backup, so it
                // brings back the device value rather than an earlier one.
                _is_wakeup_on_charge_bak = IsWakeupOnCharging;
                InvokePropertyChanged("IsWakeupOnCharging");

                // In schedule mode this setter saves the wakeup flag, forces it off and enables
                // the GPS cells. For old models it also restores LED from the backup taken above,
                // so it has to stay after both the LED and wakeup steps.
                IsScheduleControl = Settings.Feature0.Schedule.IsEnabled;
                InvokePropertyChanged("IsScheduleControl");

                // 20200711: for G2S and G6S series
                if (IsScheduleControl)
                {
                    // Old models keep their schedule relative to the offset and daylight-saving
                    // flag that UpdateDevice stored in the app profile. The schedule is conformed
                    // to that offset and written back into Settings, so later reads such as
                    // ResetAllScheduleContent see the converted periods and start time.
                    if ( DEV_IS_OLD_GT120_600 )
                    {
                        GtSettings _gt_setting = Settings.Copy();
                        var _time_offset = new TimeSpan(_appinfo.ScheduleTimeSpanTick);

                        _gt_setting.Feature0.Schedule = Settings.Feature0.Schedule.ConformToOffset(_time_offset, _appinfo.ScheduleDayLightSaving);
                        m_ScheduleDateTimeOffset = _gt_setting.Feature0.Schedule.StartTime;
                        SelectDateTime = _gt_setting.Feature0.Schedule.StartTime.DateTime;
                        Settings.Feature0.Schedule = _gt_setting.Feature0.Schedule;
                    }
                    else
                    {
                        m_ScheduleDateTimeOffset = Settings.Feature0.Schedule.StartTime;
                        SelectDateTime = Settings.Feature0.Schedule.StartTime.DateTime;
                    }
                }
                else
                {
                    // Without a schedule, the start-date picker opens on the current date.
                    SelectDateTime = System.DateTime.Now;
                }
                InvokePropertyChanged("SelectDateTime");

                // 20200805: for G2S and G6S series
                if (Settings.Feature4.BluetoothTxPowerControl < 4)
                {
                    IsSel0db = true;
                    IsSel4db = false;
                    IsSel8db = false;
                }
                else if (Settings.Feature4.BluetoothTxPowerControl < 8)
                {
                    IsSel0db = false;
                    IsSel4db = true;
                    IsSel8db = false;
                }
                else
                {
                    IsSel0db = false;
                    IsSel4db = false;
                    IsSel8db = true;
                }
                InvokePropertyChanged("IsSel0db");
                InvokePropertyChanged("IsSel4db");
                InvokePropertyChanged("IsSel8db");

                // Derives the Bluetooth mode by following the table below. Only assignments of
                // true change _bt_enable_mode; the false assignments here just raise
                // notifications. Always-enabled selects ALWAYS_ON, and an enabled but empty
                // schedule selects ALWAYS_OFF.
                if (Settings.Feature4.IsBluetoothAlwaysEnabled)
                {
                    IsBT_AlwaysOFF = false;
                    IsBT_AlwaysON  = true;
                }
                else
                {
                    if (Settings.Feature4.BluetoothSchedule.IsEnabled && Settings.Feature4.BluetoothSchedule.IsEmpty)
                        IsBT_AlwaysOFF = true;
                    else
                        IsBT_AlwaysOFF = false;

                    IsBT_AlwaysON = false;
                }
                InvokePropertyChanged("IsBT_AlwaysOFF");
                InvokePropertyChanged("IsBT_AlwaysON");

                //============================
                // MANUAL/SCHEDULE SETTING: Expected Results
                //----------------------------------------------------------------
                // [Normal]
                //----------------------------------------------------------------
                // schedule_enable / is_empty / is_always_on / MODE
                //----------------------------------------------------------------
                //           False       Y           False        MANUAL
                //           False       N           False        MANUAL
                //            True       Y           False        MANUAL
                //            True       N           False       SCHEDULE
                //           False       Y            True         ON
                //           False       N            True         ON
                //            True       Y            True         ON
                //            True       N            True         ON
                //----------------------------------------------------------------
                // [old GT-120 or GT-600]
                //----------------------------------------------------------------
                // schedule_enable / is_always_on / WAKEUP_ON_CHG / MODE
                //----------------------------------------------------------------
                //           False     False          False      MANUAL
                //           False     False           True      MANUAL
                //           False      True         R-CHG           ON
                //            True     False           False     SCHEDULE
                //            True     False            True     MANUAL
                //            True      True         R-CHG           ON
                //----------------------------------------------------------------
                if ( (!Settings.Feature4.BluetoothSchedule.IsEnabled) && (!Settings.Feature4.IsBluetoothAlwaysEnabled) )
                {
                    // A disabled schedule without always-on means manual Bluetooth. The schedule
                    // periods are cleared so that stale cells are not drawn later.
                    IsBT_ManualControl = true;
                    Settings.Feature4.BluetoothSchedule.Clear(); 
                }

                if ( Settings.Feature4.BluetoothSchedule.IsEnabled && (!Settings.Feature4.BluetoothSchedule.IsEmpty) && (!Settings.Feature4.IsBluetoothAlwaysEnabled) )
                {
                    // An enabled schedule that has periods and no always-on flag selects schedule
                    // mode. This is the fourth row of the normal table.
                    IsBT_ScheduleControl = true;
                }

                // When the always-on button is hidden, any mode that is not off, manual or
                // schedule (such as ALWAYS_ON) is folded into manual, and the schedule is cleared.
                if (!IS_BT_ALWAYS_ON_BTN_VISIBLE)
                {
                    if ( (!IsBT_AlwaysOFF) && (!IsBT_ManualControl) && (!IsBT_ScheduleControl) )
                    {
                        IsBT_ManualControl = true;
                        Settings.Feature4.BluetoothSchedule.Clear(); 
                    }
                }

                if (IsBT_ScheduleControl)
                {
                    // The Bluetooth start-date picker shows the schedule's start in schedule mode
                    // and the current date otherwise.
                    BT_SelectDateTime = Settings.Feature4.BluetoothSchedule.StartTime.DateTime;
                }
                else
                {
                    BT_SelectDateTime = System.DateTime.Now;
                }

                if ( DEV_IS_G2S_G6S )
                {
                    // Battery-level advertising intervals exist only on G2S/G6S. Each is clamped
                    // to 1..MAX_BT_ADVERTISING_INTERVAL before binding, and UpdateDevice writes
                    // the clamped value back.
                    int _int_1 = Settings.Feature4.BluetoothAdvIntervalWhenBatteryMed;
                    if (_int_1 < 1) _int_1 = 1 ;
                    else if (_int_1 > MAX_BT_ADVERTISING_INTERVAL) _int_1 = MAX_BT_ADVERTISING_INTERVAL;
                    BT_IntervalValueMed = _int_1;
                    InvokePropertyChanged("BT_IntervalValueMed");

                    _int_1 = Settings.Feature4.BluetoothAdvIntervalWhenBatteryLow;
                    if (_int_1 < 1) _int_1 = 1 ;
                    else if (_int_1 > MAX_BT_ADVERTISING_INTERVAL) _int_1 = MAX_BT_ADVERTISING_INTERVAL;
                    BT_IntervalValueLow = _int_1;
                    InvokePropertyChanged("BT_IntervalValueLow");
                }

                // The main advertising interval is loaded for every model with the same 1..10
                // clamp. A stored 0 becomes 1 and a stored 12 becomes 10.
                int _int = Settings.Feature4.BluetoothAdvInterval;
                if (_int < 1) _int = 1;
                else if (_int > MAX_BT_ADVERTISING_INTERVAL) _int = MAX_BT_ADVERTISING_INTERVAL;
                BT_IntervalValue = _int;
                InvokePropertyChanged("BT_IntervalValue");
                //----------------------------------------------------------------
                if ( DEV_IS_G2S_G6S )
                {
                    // Good threshold is clamped to 30..80. Medium is first capped at Good and then
                    // clamped to 10..50. For example, Good 90 becomes 80, and Medium 60 stays 60
                    // after the Good cap (60 ≤ 80) and then becomes 50.
                    GoodBatteryThreshold = Settings.Feature4.GoodBatteryThreshold;
                    if (GoodBatteryThreshold  > 80) GoodBatteryThreshold = 80;
                    if (GoodBatteryThreshold  < 30) GoodBatteryThreshold = 30;
                    MedBatteryThreshold  = Settings.Feature4.MediumBatteryThreshold;
                    if (MedBatteryThreshold  > GoodBatteryThreshold) MedBatteryThreshold = GoodBatteryThreshold;
                    if (MedBatteryThreshold  > 50) MedBatteryThreshold = 50;
                    if (MedBatteryThreshold  < 10) MedBatteryThreshold = 10;


                    // Splits a seconds value into hours and leftover minutes, for example 5400 s
                    // becomes 1 h and 30 min. Only the hour is clamped (0..24). When the hour is
                    // non-zero the minute field is hidden, and UpdateDevice writes back hours
                    // alone.
                    LogHourValueMed = Settings.Feature4.LogIntervalWhenBatteryMed / 3600;
                    LogMinValueMed  = (Settings.Feature4.LogIntervalWhenBatteryMed % 3600) / 60;
                    if (LogHourValueMed > 24) LogHourValueMed = 24;
                    if (LogHourValueMed <= 0) LogHourValueMed = 0;
                    InvokePropertyChanged("LogHourValueMed");
                    InvokePropertyChanged("LogMinValueMed");

                    LogHourValueLow = Settings.Feature4.LogIntervalWhenBatteryLow / 3600;
                    LogMinValueLow  = (Settings.Feature4.LogIntervalWhenBatteryLow  % 3600) / 60;
                    if (LogHourValueLow > 24) LogHourValueLow = 24;
                    if (LogHourValueLow <= 0) LogHourValueLow = 0;
                    InvokePropertyChanged("LogHourValueLow");
                    InvokePropertyChanged("LogMinValueLow");
                }

                // 20200613: for feature #2155
                if (DEV_IS_G2S_G6S)
                {
                    // G2S/G6S show hours and minutes with seconds fixed at 0: 5400 s becomes 1 h
                    // and 30 min. The LogHourValue setter bumps minutes to 1 when both are zero,
                    // so a stored interval under 60 s shows as 0 h 1 min.
                    LogHourValue = Settings.Feature0.LogInterval / 3600;
                    LogMinValue  = (Settings.Feature0.LogInterval % 3600) / 60;
                    LogSecValue  = 0;

                    if ( LogHourValue > 24)
                        LogHourValue = 24;
                    if ( LogHourValue <= 0 )
                        LogHourValue = 0;
                }
                else
                {
                    // Other models use minutes and seconds with no hour part: 95 s becomes 1 min
                    // and 35 s. These two fields also drive IsVisiblePowerSaving.
                    LogHourValue = 0;
                    LogMinValue = Settings.Feature0.LogInterval / 60;
                    LogSecValue = Settings.Feature0.LogInterval % 60;
                }

                InvokePropertyChanged("LogMinValue");
                InvokePropertyChanged("LogSecValue");

                IsEnableSmartTrack = Settings.Feature1.SmartTracking.IsEnabled;
                InvokePropertyChanged("IsEnableSmartTrack");

                // for feature #2155
                double _dvelocity = ( (double) Settings.Feature1.SmartTracking.Velocity * 3600 / 100000 ) + 0.5 ;       // convert to km/hr
                // The stored speed is scaled by 3600 / 100000 with +0.5 before truncation, giving
                // km/h rounded to the nearest integer. For example, 1389 gives 50.004 + 0.5, which
                // truncates to 50. In imperial units the value is divided by MILE_TO_KILOMETER
                // first.
                VelocityValue = (App.Current as App).AppSettingProfile.IsMetricOrDefault ? (int) _dvelocity : (int) (_dvelocity / MILE_TO_KILOMETER) ;
                // Keeps the shown speed within 1..999, so a stored 0 displays as 1.
                if (VelocityValue < 1)
                    VelocityValue = 1 ;
                else if (VelocityValue > 999)
                    VelocityValue = 999 ;

                InvokePropertyChanged("VelocityValue");
                // Unit label follows the same metric choice used in the conversion above, so the
                // number and its label agree.
                SpeedUnit = (App.Current as App).AppSettingProfile.IsMetricOrDefault ? App.L10String("UnitAbbr_KMH") : App.L10String("UnitAbbr_MPH");
                InvokePropertyChanged("SpeedUnit");

                // Splits smart-tracking seconds into minutes and seconds: 150 becomes 2 min and 30
                // s. UpdateDevice recombines them as minutes × 60 + seconds.
                SmartIntervalMinValue = (Settings.Feature1.SmartTracking.Interval / 60);
                SmartIntervalSecValue = (Settings.Feature1.SmartTracking.Interval % 60);
                InvokePropertyChanged("SmartIntervalMinValue");
                InvokePropertyChanged("SmartIntervalSecValue");

                // Cyclic recording is forced off on G2S/G6S, matching the hidden checkbox and the
                // value UpdateDevice writes.
                IsCyclicRecording = (DEV_IS_G2S_G6S) ? false : Settings.Feature2.IsCircularLoggingEnabled ;
                InvokePropertyChanged("IsCyclicRecording");

                // Models without a motion sensor load false. Four views depending on motion state
                // are refreshed after the assignment.
                IsMotionSensor = DEV_HAS_MOTION_SENSOR ? Settings.Feature3.IsMotionSensorEnabled : false ;
                InvokePropertyChanged("IsMotionSensor");
                InvokePropertyChanged("PageSchedule_IsVisibleMotionSensor");
                InvokePropertyChanged("IsActiveMotionUI");
                InvokePropertyChanged("MotionTxtColor");
                InvokePropertyChanged("MotionTypeTxtColor");

                // Both clear-log options start unchecked, but the IsClearDeviceLog_1 setter turns
                // that one back on for old models.
                IsClearDeviceLog_1 = false;
                InvokePropertyChanged("IsClearDeviceLog_1");

                IsClearDeviceLog_2 = false;
                InvokePropertyChanged("IsClearDeviceLog_2");

                // The long-range checkbox is usable only when a device is attached and reports
                // support. IsBT_EnableLongRange also requires a Bluetooth mode other than off.
                IsBT_EnableLongRange = m_Device != null ? m_Device.IsBluetoothLongRangeSupported : false;
                InvokePropertyChanged("IsBT_EnableLongRange");

                IsBTLongRangeChecked = Settings.Feature4.IsBluetoothLongRangeEnabled;
                InvokePropertyChanged("IsBTLongRangeChecked");
            }
        }


        /// <summary>
        /// Builds a GtSettings from the bound fields and pushes it to the device. It returns true
        /// on ERR_NONE, or immediately in simple mode. The alias and password are handled in both
        /// modes. The rest, including saving the app profile, runs only outside simple mode.
        /// </summary>
        public async Task<bool> UpdateDevice(SecureString SecurePassword)
        {
            Log.DebugFormat("TRACE", "HWSettingViewModel::UpdateDevice() >>>");

            // Simple mode starts from an empty GtSettings, since only the alias and password are
            // set. The full path starts from Settings.Copy(), so fields this method does not touch
            // keep the device's loaded values.
            GtSettings _gt_setting     = m_IsShowSimpleAttrOnly ? new GtSettings() : Settings.Copy();
            AppDeviceInfo _appinfo     = (App.Current as App).AppSettingProfile.GetAppDeviceInfo(DeviceID, true);

            // The name is trimmed and written back so that the view, the database entry and both
            // stored aliases all hold the same trimmed text.
            string alias = DeviceName;
            alias = alias.Trim();
            DeviceName = alias;
            InvokePropertyChanged("DeviceName");
            // The database record is rewritten only when the alias actually changed.
            if ( (m_Device != null) && ( ! m_Device.DeviceInfo.Alias.Equals(alias)) )
            {
                m_Device.DeviceInfo.Alias = alias;
                GtDbUtils.AddDeviceItem(m_Device.DeviceInfo, false);
            }
            _gt_setting.Feature4.AliasName = alias;
            _appinfo.AliasName = alias;

            //----------------------------------------------------------------
            _gt_setting.Feature0.Security.IsEnabled = IsEnablePwd;
            // The plain password is taken from the SecureString only when protection is on.
            // Otherwise the copied settings keep whatever password the loaded settings held.
            if (IsEnablePwd) 
            {
                _gt_setting.Feature0.Security.Password = ToPlainString(SecurePassword);
            }

            if (IsEnablePwd) 
            {
                _appinfo.IsEnablePwd = true;
                // The app profile keeps an encrypted token of the device password. It is produced
                // by AppDataModel.DES_Encrypt, with the first eight characters of DeviceID passed
                // as both extra arguments, so DeviceID must be at least eight characters long or
                // Substring throws.
                _appinfo.PrivateToken = AppDataModel.DES_Encrypt(_gt_setting.Feature0.Security.Password, DeviceID.Substring(0, 8), DeviceID.Substring(0, 8));
            }
            else 
            {
                _appinfo.IsEnablePwd = false;
                _appinfo.PrivateToken = "";
            }

            // Stays true in simple mode, where nothing is sent to the device.
            bool ret = true;

            if (!m_IsShowSimpleAttrOnly)
            {
                // 20200603: for GT-120/600
                if (DEV_IS_OLD_GT120_600)
                {
                    // On old models power saving is forced on when the total log interval is under
                    // 7 seconds, the same threshold that hides the checkbox. For example, 0 min 5
                    // s saves true regardless of the checkbox.
                    _gt_setting.Feature1.IsPowerSavingEnabled = (LogMinValue * 60 + LogSecValue) >= 7 ? IsEnablePowerSaving : true;
                }

                _gt_setting.Feature4.IsPositionAdvertisable = IsEnableBroadcastPos;
                _gt_setting.Feature0.IsLedEnabled = IsEnableLED;

                _gt_setting.Feature4.IsHiAccuracyEnabled = IsEnableHiAccuracy;

                _gt_setting.Feature0.IsButtonEnabled = IsEnableBtnControl;
                // Wakeup-on-charging is saved as true only in manual mode, on models other than
                // G2S/G6S, and when the box is checked.
                _gt_setting.Feature0.Schedule.IsEnabled = IsScheduleControl;
                _gt_setting.Feature3.IsGpsOnChargingEnabled = ((!IsScheduleControl) && (!DEV_IS_G2S_G6S) && (IsWakeupOnCharging)) ;
                // Renew is called on the copied schedule before its start time and periods are set
                // again below.
                _gt_setting.Feature0.Schedule.Renew();
                // The schedule start is midnight of the picked date, using the selected zone's
                // base UTC offset rather than the offset on that date.
                _gt_setting.Feature0.Schedule.StartTime = new DateTimeOffset(SelectDateTime.Year, SelectDateTime.Month, SelectDateTime.Day, 0, 0, 0, TimeZoneItem.BaseUtcOffset);
                //----------------------------------------------------------------
                _appinfo.ScheduleTimeSpanTick = _gt_setting.Feature0.Schedule.StartTime.Offset.Ticks;
                // These two values are what the Settings setter feeds to ConformToOffset for old
                // models on the next load, so the offset and the daylight-saving flag must be
                // saved together.
                _appinfo.ScheduleDayLightSaving = TimeZoneItem.IsDaylightSavingTime(_gt_setting.Feature0.Schedule.StartTime);
                _gt_setting.Feature0.Schedule.StartTimeDaylightSaving = _appinfo.ScheduleDayLightSaving;

                // Periods are written only in schedule mode. In manual mode the schedule is saved
                // disabled.
                if (IsScheduleControl)
                {
                    for (int _grid = 1; _grid <= 7; _grid++) 
                    {
                        _modify_to_dev_setting_schedule(schedule_type.GPS, _grid, _gt_setting);
                    }
                }

                // The zone name is stored in the profile together with the offset data above.
                // TimeZoneItem must already be set, since it is dereferenced here and above.
                _appinfo.TimeZoneDisplayName = TimeZoneItem.DisplayName;

                //----------------------------------------------------------------------------

                if (IsSel0db)
                {
                    // Saves the checked radio button as 0, 4 or 8. If none is checked, the copied
                    // value stays.
                    _gt_setting.Feature4.BluetoothTxPowerControl = 0;
                }
                else if (IsSel4db)
                {
                    _gt_setting.Feature4.BluetoothTxPowerControl = 4;
                }
                else if (IsSel8db)
                {
                    _gt_setting.Feature4.BluetoothTxPowerControl = 8;
                }

                //----------------------------------------------------------------------------
                _gt_setting.Feature4.BluetoothSchedule.Renew();

                // This is the inverse of the load table. Always-off is saved as an enabled but
                // empty schedule, and always-on as the always-enabled flag with a cleared
                // schedule. The Settings setter reads these exact combinations back into the same
                // modes.
                if (IsBT_AlwaysOFF || IsBT_AlwaysON )
                {
                    _gt_setting.Feature4.BluetoothSchedule.IsEnabled = IsBT_AlwaysOFF ? true : false;
                    _gt_setting.Feature4.BluetoothSchedule.Clear();

                    _gt_setting.Feature4.IsBluetoothAlwaysEnabled = IsBT_AlwaysON;
                }
                else
                {
                    if (IsBT_ManualControl)
                    {
                        // Manual mode saves both switches off, leaving Bluetooth under the
                        // device's own control.
                        _gt_setting.Feature4.IsBluetoothAlwaysEnabled = false;
                        _gt_setting.Feature4.BluetoothSchedule.IsEnabled = false;
                    }
                    else
                    {
                        // Schedule mode saves a midnight start date with its daylight-saving flag,
                        // then writes each day's periods from the Bluetooth cells.
                        _gt_setting.Feature4.IsBluetoothAlwaysEnabled = false;
                        _gt_setting.Feature4.BluetoothSchedule.IsEnabled = true;
                        _gt_setting.Feature4.BluetoothSchedule.StartTime = new DateTimeOffset(BT_SelectDateTime.Year, BT_SelectDateTime.Month, BT_SelectDateTime.Day, 0, 0, 0, TimeZoneItem.BaseUtcOffset);
                        _gt_setting.Feature4.BluetoothSchedule.StartTimeDaylightSaving = TimeZoneItem.IsDaylightSavingTime(_gt_setting.Feature4.BluetoothSchedule.StartTime);

                        for (var _grid = 1; _grid <= 7; _grid++)
                        {
                            _modify_to_dev_setting_schedule(schedule_type.BT, _grid, _gt_setting);
                        }
                    }
                }

                if ( DEV_IS_G2S_G6S )
                {
                    // Battery-level advertising intervals are sent only for G2S/G6S, matching
                    // where the Settings setter loads them.
                    _gt_setting.Feature4.BluetoothAdvIntervalWhenBatteryMed = BT_IntervalValueMed;
                    _gt_setting.Feature4.BluetoothAdvIntervalWhenBatteryLow = BT_IntervalValueLow;
                }

                // The main advertising interval is sent for every model.
                _gt_setting.Feature4.BluetoothAdvInterval = BT_IntervalValue;

                //----------------------------------------------------------------
                if (DEV_IS_G2S_G6S)
                {
                    // The medium item is a percent label such as "70%". The text before '%' is
                    // parsed, so 70 is saved as the good-battery threshold after clamping to
                    // 30..80. A label without a leading number makes int.Parse throw.
                    int _battery_med = int.Parse(BatteryMediumItem.Split('%')[0]);
                    if (_battery_med > 80) _battery_med = 80;
                    if (_battery_med < 30) _battery_med = 30;
                    _gt_setting.Feature4.GoodBatteryThreshold = _battery_med;

                    // The low item is parsed the same way, clamped to 10..50, and saved as the
                    // medium-battery threshold.
                    int _battery_low = int.Parse(BatteryLowItem.Split('%')[0]);
                    if (_battery_low > 50) _battery_low = 50;
                    if (_battery_low < 10) _battery_low = 10;
                    _gt_setting.Feature4.MediumBatteryThreshold = _battery_low;

                    // Hours take precedence: a non-zero hour is saved as whole hours and the
                    // minute field is ignored, so 2 h 15 min becomes 7200 s. Otherwise minutes ×
                    // 60 is saved.
                    _gt_setting.Feature4.LogIntervalWhenBatteryMed = (LogHourValueMed != 0) ? LogHourValueMed * 3600 : LogMinValueMed * 60;
                    _gt_setting.Feature4.LogIntervalWhenBatteryLow = (LogHourValueLow != 0) ? LogHourValueLow * 3600 : LogMinValueLow * 60;
                }

                // 20200613: for feature #2155
                if (DEV_IS_G2S_G6S)
                    _gt_setting.Feature0.LogInterval = (LogHourValue != 0) ? LogHourValue * 3600 : LogMinValue * 60;
                else
                    _gt_setting.Feature0.LogInterval = LogMinValue * 60 + LogSecValue;

                // The smart-tracking switch is saved as shown. Its speed and interval follow
                // below.
                _gt_setting.Feature1.SmartTracking.IsEnabled = IsEnableSmartTrack;

                // 20200625: for feature #2155
                double _dspeed  = (App.Current as App).AppSettingProfile.IsMetricOrDefault ? VelocityValue : ( VelocityValue * MILE_TO_KILOMETER );
                // Converts back by the inverse of the load formula: km/h × 100000 / 3600 + 0.5,
                // truncated. Entering 50 km/h gives 1388.9 + 0.5, which saves 1389, the same value
                // loaded above. Mph input is first multiplied by MILE_TO_KILOMETER.
                _gt_setting.Feature1.SmartTracking.Velocity = (int) ( _dspeed * 100000 / 3600 + 0.5 ); // convert to m/hr
 
                // Recombines minutes and seconds: 2 min and 30 s is saved as 150.
                _gt_setting.Feature1.SmartTracking.Interval = (SmartIntervalMinValue * 60) + SmartIntervalSecValue;
                _gt_setting.Feature1.IsDebugModeEnabled = App.Current.AppSettingProfile.IsDeviceDebugEnabled.GetValueOrDefault(false);       // 20210811 GT-GT-[FineTune][Track][6_6_2_27] Set accidentally
                // Cyclic logging is always saved off on G2S/G6S.
                _gt_setting.Feature2.IsCircularLoggingEnabled = DEV_IS_G2S_G6S ? false : IsCyclicRecording;

                // 20200608: for GT-120/600 (fw_6_4_4_27)
                if ( DEV_IS_OLD_GT120_600 && ( _settings.Feature2.IsCircularLoggingEnabled != _gt_setting.Feature2.IsCircularLoggingEnabled ))
                {
                    // On old models, changing the cyclic setting removes this device from
                    // App.old_dev_AlreadyClearLogList. _settings still holds the loaded value,
                    // which is why it is the comparison source.
                    App.old_dev_AlreadyClearLogList.Remove(DeviceID);
                }
                
                // The motion flag is read through IsMotionSensor, whose getter on model 403
                // returns false in schedule mode or with wakeup-on-charging on.
                _gt_setting.Feature3.IsMotionSensorEnabled = IsMotionSensor;
                //----------------------------------------------------------------
                // 20210610: for v2.9.18 feature (2275)
                _gt_setting.Feature4.IsBluetoothLongRangeEnabled = m_Device.IsBluetoothLongRangeSupported ? IsBTLongRangeChecked : false;
                //----------------------------------------------------------------
                (App.Current as App).AppSettingProfile.Save();

                //----------------------------------------------------------------
                GtStatus ret_status = await m_Device.SetSettingsAsync(_gt_setting);
                // The app profile was saved before this call, so the alias, token and schedule
                // offset persist even when the device write fails.
                Log.DebugFormat("TRACE", "HWSettingViewModel::UpdateDevice() <<< ... RET:{0}", ret_status);

                // Only GtStatus.ERR_NONE counts as success. Every other status returns false.
                ret = ( ret_status == GtStatus.ERR_NONE ) ;
            }

            return ret;
        }

        public DateTime ScheduleDataStartDate { get; set; }

        public DateTime BT_ScheduleDataStartDate { get; set; }

        /// <summary>
        /// Start of the loaded GPS schedule, recorded by the Settings setter when schedule mode is
        /// active.
        /// </summary>
        public DateTimeOffset m_ScheduleDateTimeOffset = DateTimeOffset.Now;

        /// <summary>
        /// Picked start date of the GPS schedule. UpdateDevice keeps only its year, month and day.
        /// </summary>
        public DateTime SelectDateTime
        {
            get { return _selectDateTime; }
            set
            {
                _selectDateTime = value;
                InvokePropertyChanged("SelectDateTime");
            }
        }

        private DateTime _selectDateTime;

        /// <summary>
        /// Parallel arrays: each label has its number at the same index. BatteryMediumItem holds
        /// the chosen label, which UpdateDevice parses by the text before '%'.
        /// </summary>
        public string[] itemBatteryMed = new string[] { string.Format("80%"), string.Format("70%"), string.Format("60%"), string.Format("50%"), string.Format("40%"), string.Format("30%") };
        public string BatteryMediumItem { get; set; }
        public int[] valueBatteryMed = new int[] { 80, 70, 60, 50, 40, 30 };

        /// <summary>
        /// Low-battery labels and values, paired the same way. BatteryLowItem is parsed in
        /// UpdateDevice.
        /// </summary>
        public string[] itemBatteryLow = new string[] { string.Format("50%"), string.Format("40%"), string.Format("30%"), string.Format("20%"), string.Format("10%") };
        public string BatteryLowItem { get; set; }
        public int[] valueBatteryLow = new int[] { 50, 40, 30, 20, 10 };


        private TimeZoneInfo _time_zone_info;
        /// <summary>
        /// Zone used by UpdateDevice for the schedule start offset, the daylight-saving test and
        /// the stored display name.
        /// </summary>
        public TimeZoneInfo TimeZoneItem
        {
            get { return _time_zone_info; }
            set 
            {
                _time_zone_info = value;
                InvokePropertyChanged("TimeZoneItem");
            }
        }

        private DateTime _bt_selectDateTime;
        /// <summary>
        /// Picked start date of the Bluetooth schedule. Only its date part is saved.
        /// </summary>
        public DateTime BT_SelectDateTime
        {
            get { return _bt_selectDateTime; }
            set
            {
                _bt_selectDateTime = value;
                InvokePropertyChanged("BT_SelectDateTime");
            }
        }

        //==============================================================================================
        private System.Windows.Media.Brush _nodata_rect_brush    = new SolidColorBrush(Colors.White );
        /// <summary>
        /// Fill for cells whose schedule is disabled. _enable_schedule_items swaps it in when a
        /// mode turns the grid off.
        /// </summary>
        private System.Windows.Media.Brush _disable_data_rect_brush = new SolidColorBrush(Colors.LightGray);
        private System.Windows.Media.Brush _data_rect_brush    = new SolidColorBrush(Colors.Teal  ); // 20200625: for G2S and G6S series
        /// <summary>
        /// Period colors for G2S/G6S GPS cells, filled by the Settings setter. Until then the
        /// elements are null.
        /// </summary>
        private System.Windows.Media.Brush[] _G2S_data_rect_brush_arr = new Brush[4];    // 20200709: for G2S and G6S series
        private System.Windows.Media.Brush _last_sel_rect_brush = new SolidColorBrush(Colors.DarkSlateGray);
        private System.Windows.Media.Brush _drag_sel_rect_brush = new SolidColorBrush(Colors.DarkSlateGray);
        /// <summary>
        /// Highlight for cells marked by ScheduleDeleteStart before the delete is finished or
        /// cancelled.
        /// </summary>
        private System.Windows.Media.Brush _delete_sel_rect_brush = new SolidColorBrush(Colors.DarkSlateGray);
        /// <summary>
        /// Fill for cells of periods beyond MaxPeriodDay, set by GetTimePeriodAndSelectList.
        /// </summary>
        private System.Windows.Media.Brush _unused_rect_brush_gray = new SolidColorBrush(Colors.PowderBlue);
        
        /// <summary>
        /// Bluetooth counterparts of the GPS brushes above. The Settings setter replaces the data
        /// and selection brushes with the chosen palette.
        /// </summary>
        private System.Windows.Media.Brush _bt_nodata_rect_brush    = new SolidColorBrush(Colors.White );
        private System.Windows.Media.Brush _bt_disable_data_rect_brush = new SolidColorBrush(Colors.LightGray);
        private System.Windows.Media.Brush _bt_data_rect_brush    = new SolidColorBrush(Colors.SlateBlue  ); // 20200625: for G2S and G6S series
        private System.Windows.Media.Brush _bt_last_sel_rect_brush = new SolidColorBrush(Colors.DarkSlateBlue);
        private System.Windows.Media.Brush _bt_drag_sel_rect_brush = new SolidColorBrush(Colors.DarkSlateBlue);
        private System.Windows.Media.Brush _bt_delete_sel_rect_brush = new SolidColorBrush(Colors.DarkSlateBlue);
        private System.Windows.Media.Brush _bt_unused_rect_brush_gray = new SolidColorBrush(Colors.PowderBlue);

        
        /// <summary>
        /// Static, so all instances share it. _DumpScheduleData uses these to log a blank separator
        /// line whenever a cell's mode or interval differs from the previously dumped cell.
        /// </summary>
        private static RECT_MODE prevSelected     = RECT_MODE.UNDEFINED;
        private static int prevLogInterval        = 0;

        /// <summary>
        /// Time labels shown for the last touched Bluetooth range, one per day column from Sunday
        /// (1) to Saturday (7). UpdateSelectTimeInfo sets them.
        /// </summary>
        public string BT_ScheduleGrid1_Time { get; set; }
        public string BT_ScheduleGrid2_Time { get; set; }
        public string BT_ScheduleGrid3_Time { get; set; }
        public string BT_ScheduleGrid4_Time { get; set; }
        public string BT_ScheduleGrid5_Time { get; set; }
        public string BT_ScheduleGrid6_Time { get; set; }
        public string BT_ScheduleGrid7_Time { get; set; }

        /// <summary>
        /// Cell collections for the seven Bluetooth day columns, indexed by
        /// GetScheduleGridRectList. UpdateScheduleGrid replaces their contents rather than the
        /// collection objects, so bindings keep working.
        /// </summary>
        public ObservableCollection<FSRectangle> BT_ScheduleGrid1_RectList { get; set; } = new ObservableCollection<FSRectangle>();
        public ObservableCollection<FSRectangle> BT_ScheduleGrid2_RectList { get; set; } = new ObservableCollection<FSRectangle>();
        public ObservableCollection<FSRectangle> BT_ScheduleGrid3_RectList { get; set; } = new ObservableCollection<FSRectangle>();
        public ObservableCollection<FSRectangle> BT_ScheduleGrid4_RectList { get; set; } = new ObservableCollection<FSRectangle>();
        public ObservableCollection<FSRectangle> BT_ScheduleGrid5_RectList { get; set; } = new ObservableCollection<FSRectangle>();
        public ObservableCollection<FSRectangle> BT_ScheduleGrid6_RectList { get; set; } = new ObservableCollection<FSRectangle>();
        public ObservableCollection<FSRectangle> BT_ScheduleGrid7_RectList { get; set; } = new ObservableCollection<FSRectangle>();

        /// <summary>
        /// Snapshots taken by _BackupScheduleGridRectList at drag start and cleared by
        /// _ScheduleDragEndProc. Each snapshot lists the same FSRectangle objects as the live
        /// column, so changes to a cell are visible through both.
        /// </summary>
        private List<FSRectangle> ScheduleGrid1_RectList_BAK;
        private List<FSRectangle> ScheduleGrid2_RectList_BAK;
        private List<FSRectangle> ScheduleGrid3_RectList_BAK;
        private List<FSRectangle> ScheduleGrid4_RectList_BAK;
        private List<FSRectangle> ScheduleGrid5_RectList_BAK;
        private List<FSRectangle> ScheduleGrid6_RectList_BAK;
        private List<FSRectangle> ScheduleGrid7_RectList_BAK;

        private List<FSRectangle> BT_ScheduleGrid1_RectList_BAK;
        private List<FSRectangle> BT_ScheduleGrid2_RectList_BAK;
        private List<FSRectangle> BT_ScheduleGrid3_RectList_BAK;
        private List<FSRectangle> BT_ScheduleGrid4_RectList_BAK;
        private List<FSRectangle> BT_ScheduleGrid5_RectList_BAK;
        private List<FSRectangle> BT_ScheduleGrid6_RectList_BAK;
        private List<FSRectangle> BT_ScheduleGrid7_RectList_BAK;



        //==============================================================================================
        // 20200708: piece work for Log Time Setting [...hr...min]
        private int _log_hour_value = 0;
        /// <summary>
        /// Log interval of the currently selected GPS range, split into hours and minutes. The
        /// setters push the combined value into every SELECTED cell.
        /// </summary>
        private int _schedule_item_log_hour_value = 0;
        private int _schedule_item_log_min_value = 0;

        /// <summary>
        /// Hour part of the medium-battery log interval. Its setter keeps the minute part at least
        /// 1 when the hour is 0.
        /// </summary>
        private int _log_hour_value_med = 0;

        private int _log_min_value;
        private int _log_sec_value;



        /// <summary>
        /// Starts with empty secure passwords, a fixed validation start date for both schedules,
        /// and a blank range label. Model and settings are assigned afterwards by the caller.
        /// </summary>
        public HWSettingViewModel()
        {
            Log.D("TRACE", "HWSettingViewModel()");

            SecureEnterPassword = ToSecureString("");
            SecureConfirmPassword = ToSecureString("");

            ValidateStartDate = new DateTime(2021, 7, 1);
            ScheduleDataStartDate = ValidateStartDate;
            BT_ScheduleDataStartDate = ValidateStartDate;

            // A single space, the same value UpdateSelectTimeInfo uses to clear the label.
            ScheduleItemTimeRange = " ";
        }

        /// <summary>
        /// Maps day column n to periodType[n-1], so column 1 is Sunday and column 7 is Saturday.
        /// _GetTimeInfo uses the same order for its labels.
        /// </summary>
        private DayOfWeek[] periodType = { DayOfWeek.Sunday, DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday , 
                                          DayOfWeek.Thursday , DayOfWeek.Friday, DayOfWeek.Saturday    };


        private GtModel _device_model;
        /// <summary>
        /// Setting the model refreshes every height and visibility property that depends on it.
        /// Settings should be assigned only after this, because its setter branches on the model.
        /// </summary>
        public GtModel DeviceModel
        {
            get { return _device_model; }
            set
            {
                _device_model = value;
                InvokePropertyChanged("DeviceModel");

                InvokePropertyChanged("PageBase_LogIntervalGroupH");
                InvokePropertyChanged("PageBase_IsVisibleMotionSensor");
                InvokePropertyChanged("PageSchedule_IsVisibleNotG2S_G6S");

                
                //----------------------------------------------------------
                // 20200803: for old GT-120 and GT-500 series
                InvokePropertyChanged("PageSchedule_IsVisibleG2S_G6S");
                InvokePropertyChanged("PageBase_IsGpsHiAccuracy");
                //----------------------------------------------------------
                // 20200625: for G2S and G6S series
                InvokePropertyChanged("PageSchedule_G2S_G6S_LogIntervalHeight");
                InvokePropertyChanged("PageSchedule_G2S_G6S_GpsModeHeight");
                InvokePropertyChanged("PageSchedule_IsVisibleManualLogInterval");
                InvokePropertyChanged("PageSchedule_IsVisibleScheduleLogInterval");
                InvokePropertyChanged("PageBT_AlwaysOnHeight");
            }
        }

        public string DeviceType { get; set; }

        public string DeviceID { get; set; }

        public string DeviceName { get; set; }

        /// <summary>
        /// Controls whether the Bluetooth always-on button is offered. When it is hidden, the
        /// Settings setter folds always-on into manual mode.
        /// </summary>
        public bool IS_BT_ALWAYS_ON_BTN_VISIBLE { get; set; }

        public bool DEV_IS_G2S
        {
            get 
            {
                // Exact enum comparisons. DEV_IS_G2S_G6S combines them and is the main branch for
                // the newer grid behavior.
                return (DeviceModel == GtModel.G2S);
            }
        }

        public bool DEV_IS_G6S
        {
            get 
            {
                return (DeviceModel == GtModel.G6S);
            }
        }

        public bool DEV_IS_G2S_G6S
        {
            get 
            {
                return DEV_IS_G2S || DEV_IS_G6S ;
            }
        }

        /// <summary>
        /// True only when the model's integer value is 403. This model is also one of the two
        /// checked by DEV_IS_OLD_GT120_600, so every branch for it sits inside the old-model rules.
        /// </summary>
        public bool DEV_IS_GT600
        {
            get
            {
                return ((int) DeviceModel == 403) ;
            }
        }

        /// <summary>
        /// True for integer model values 411 and 403. These models keep schedules relative to a
        /// stored offset and lock LED and charging options by mode.
        /// </summary>
        public bool DEV_IS_OLD_GT120_600
        {
            get 
            {
                return ((int) DeviceModel == 411) || 
                       ((int) DeviceModel == 403)  ;
            }
        }

        /// <summary>
        /// Model 403, SPORTIUM_G3S, G2S and G6S report a motion sensor. Page visibility for the
        /// sensor then splits between G2S/G6S and the rest.
        /// </summary>
        public bool DEV_HAS_MOTION_SENSOR
        {
            get 
            {
                return ((int)DeviceModel == 403) || 
                       (DeviceModel == GtModel.SPORTIUM_G3S) ||
                       (DeviceModel == GtModel.G2S) ||
                       (DeviceModel == GtModel.G6S);
            }
        }

        /// <summary>
        /// Models treated as having Bluetooth: SPORTIUM_G3, SPORTIUM_G3S, G2S and G6S.
        /// </summary>
        public bool DEV_HAS_BLUE_TOOTH
        {
            get 
            {
                return (DeviceModel == GtModel.SPORTIUM_G3) || 
                       (DeviceModel == GtModel.SPORTIUM_G3S) ||
                       (DeviceModel == GtModel.G2S) ||
                       (DeviceModel == GtModel.G6S);
            }
        }

        bool _dev_is_hi_accuracy_enable = false;
        /// <summary>
        /// Set by the caller. The setter refreshes PageBase_IsGpsHiAccuracy, and the Settings
        /// setter loads the accuracy flag only when this is true.
        /// </summary>
        public bool DEV_IS_HI_ACCURACY_ENABLE
        {
            get { return _dev_is_hi_accuracy_enable; }
            set
            {
                _dev_is_hi_accuracy_enable = value;
                InvokePropertyChanged("PageBase_IsGpsHiAccuracy");
            }
        }

        //==============================================================================================
        //  common function
        //==============================================================================================
        public bool IsEnablePwd
        {
            get { return _is_enable_password; }
            // Also refreshes PasswordLabelColor, which grays out when protection is off.
            set
            {
                _is_enable_password = value;
                InvokePropertyChanged("IsEnablePwd");
                InvokePropertyChanged("PasswordLabelColor");
            }
        }

        // 20200625: for G2S and G6S series
        bool _is_enable_password = false;

        // 20200708: for G2S and G6S series
        public int PageBase_LogIntervalGroupH
        {
            // Height of the minute/second log group. It is 125 for other models, and 0 for
            // G2S/G6S, which collapses the group.
            get 
            {
                if ( ! DEV_IS_G2S_G6S )
                    return 125;
                return 0;
            }
        }

        //==============================================================================================
        public System.Windows.Media.Brush PasswordLabelColor
        {
            get
            {
                // Gray when settings are being reset to default or the password is off. Black
                // otherwise.
                if ((!IsUserSetting) || (!IsEnablePwd))
                {
                    return System.Windows.Media.Brushes.Gray;
                }
                return System.Windows.Media.Brushes.Black;
            }
        }
        //==============================================================================================
        // 20200625: for v2.6.1 feature 2218
        bool _is_enable_broadcast_pos = false;


        public bool IsEnableBroadcastPos
        {
            get 
            {
                // Reads false whenever Bluetooth is in always-off mode, whatever was stored.
                // UpdateDevice saves this getter's result, so always-off mode also saves position
                // advertising off.
                if (!IsBT_EnableInterval)
                {
                    return false;
                }
                return _is_enable_broadcast_pos; 
            }
            set 
            { 
                _is_enable_broadcast_pos = value;
                InvokePropertyChanged("IsEnableBroadcastPos");
            }
        }


        //==============================================================================================
        // 20200625: for v2.6.1 feature 2275
        bool _is_bt_long_range_checked = false;
        /// <summary>
        /// Long-range checkbox value. UpdateDevice saves it only when the device reports long-range
        /// support.
        /// </summary>
        public bool IsBTLongRangeChecked
        {
            get 
            {
                return _is_bt_long_range_checked;
            }
            set 
            { 
                _is_bt_long_range_checked = value;
                InvokePropertyChanged("IsBTLongRangeChecked");
            }
        }


        //==============================================================================================
        public double PwdWidth
        {
            get {
                // Label width chosen by culture LCID. Unlisted cultures fall back to the default
                // width.
                switch ((App.Current as App).Culture.LCID) {
                    case 1036: return 200; // France - fr-FR		
                    case 1031: return 166; // Germany - de-DE
                    case 1041: return 180; // Japan - ja-JP
                    case 1028: return 112; // Taiwan - zh-TW
                    default  : return 118; // English - en-US
                }
            }
        }
        //==============================================================================================
        public SecureString SecureEnterPassword 
        {
            // The getter is private, so the view can assign these values but only this class can
            // read them.
            private get;
            set;
        }
        
        public SecureString SecureConfirmPassword 
        {
            private get;
            set;
        }



        //==============================================================================================
        // SETTING PAGE
        //==============================================================================================
        bool _is_enable_led = false;

        public bool IsEnableLED
        {
            // No notification is raised here. The Settings setter and the mode setters announce
            // IsEnableLED themselves after changing it.
            get { return _is_enable_led; }
            set 
            { 
                _is_enable_led = value;
            }
        }

        //==============================================================================================
        // HiAccuracy PAGE
        //==============================================================================================
        bool _is_enable_accuracy = false;

        public bool IsEnableHiAccuracy
        {
            // Like LED, this has no notification of its own. Callers raise IsEnableHiAccuracy
            // explicitly.
            get { return _is_enable_accuracy; }
            set { _is_enable_accuracy = value; }
        }


        public System.Windows.Media.Brush SettingTxtColor
        {
            get
            {
                // Gray while settings are being reset to default, black for user settings.
                if (!IsUserSetting)
                {
                    return System.Windows.Media.Brushes.Gray;
                }
                return System.Windows.Media.Brushes.Black;
            }
        }


        public System.Windows.Media.Brush ButtonCtrlTxtColor
        {
            get
            {
                // Follows IsActiveBtnUI: black when the button option is active, gray otherwise.
                if ( IsActiveBtnUI )
                {
                    return System.Windows.Media.Brushes.Black;
                }
                return System.Windows.Media.Brushes.Gray;
            }
        }

        public bool IsActiveBtnUI
        {
            // Always active on newer models. On old models it is active only in schedule mode.
            get
            {
                // 20200608: for GT-120/600 (fw_6_4_4_27)
                if (!DEV_IS_OLD_GT120_600)
                {
                    return true;
                }
                return IsScheduleControl;
            }
        }

        public System.Windows.Media.Brush MotionTxtColor
        {
            get
            {
                // Grays the motion label whenever IsActiveMotionUI is false.
                if (!IsActiveMotionUI)
                {
                    return System.Windows.Media.Brushes.Gray;
                }
                return System.Windows.Media.Brushes.Black;
            }
        }

        public System.Windows.Media.Brush MotionTypeTxtColor
        {
            get
            {
                // Grays the motion-type label while the sensor is off.
                if (!IsMotionSensor)
                {
                    return System.Windows.Media.Brushes.Gray;
                }
                return System.Windows.Media.Brushes.Black;
            }
        }

        public bool IsActiveMotionUI
        {
            get
            {
                // Disabled only on model 403 when in schedule mode or when wakeup-on-charging is
                // on. These are the same conditions under which IsMotionSensor reads false for
                // that model.
                if (
                    (DEV_IS_GT600) && 
                    ((IsScheduleControl) || (IsWakeupOnCharging))
                   )
                {
                    return false;
                }
                return true;
            }
        }

        public Visibility PageBase_IsVisibleMotionSensor
        {
            get 
            {
                // The sensor on the base page is shown only for G2S/G6S outside simple mode. Other
                // sensor models use PageSchedule_IsVisibleMotionSensor instead.
                if ( ! DEV_HAS_MOTION_SENSOR )
                    return Visibility.Hidden;

                if ( DEV_IS_G2S_G6S )
                {
                    if ( m_IsShowSimpleAttrOnly )
                        return Visibility.Hidden;
                    else
                        return Visibility.Visible;
                }

                return Visibility.Hidden;
            }
        }
        //==============================================================================================
        // 20200625: for v2.6.1 feature 2218
        public int PageBT_AlwaysOnHeight
        {
            get 
            {
                // A hidden always-on button also collapses its row to height 0.
                if (!IS_BT_ALWAYS_ON_BTN_VISIBLE)
                    return 0;
                return 23;
            }
        }

        //==============================================================================================
        // 20200625: for G2S and G6S series
        public int PageSchedule_G2S_G6S_LogIntervalHeight
        {
            get 
            {
                // Heights of the G2S/G6S log-interval row (0 elsewhere) and of the GPS mode group,
                // which is taller on G2S/G6S.
                if ( ! DEV_IS_G2S_G6S )
                    return 0;
                return 25;
            }
        }

        // 20200625: for G2S and G6S series
        public int PageSchedule_G2S_G6S_GpsModeHeight
        {
            get 
            {
                if ( ! DEV_IS_G2S_G6S )
                    return 55;
                return 80;
            }
        }

        public Visibility PageSchedule_IsVisibleNotG2S_G6S
        {
            get 
            {
                // The complement of the G2S/G6S test, used for controls that only older layouts
                // show.
                if ( ( DEV_IS_G2S ) || ( DEV_IS_G6S ) )
                    return Visibility.Hidden;

                return Visibility.Visible;
            }
        }

        public Visibility PageSchedule_IsVisibleG2S_G6S
        {
            get 
            {
                // Visible only for G2S/G6S outside simple mode.
                if ( ! DEV_IS_G2S_G6S )
                    return Visibility.Hidden;

                if ( ! m_IsShowSimpleAttrOnly )
                    return Visibility.Visible;

                return Visibility.Hidden;
            }
        }

        public Visibility PageBase_IsGpsHiAccuracy
        {
            get 
            {
                // The high-accuracy option appears only when the caller has set
                // DEV_IS_HI_ACCURACY_ENABLE.
                if ( ! DEV_IS_HI_ACCURACY_ENABLE )
                    return Visibility.Hidden;

                return Visibility.Visible;
            }
        }

        //==============================================================================================
        // 20200625: for G2S and G6S series
        public double BatteryLevel_W
        {
            get {
                // Currently returns 70 for every listed culture and for the default.
                switch ( (App.Current as App).Culture.LCID ){
                    case 1036: return 70;   // France - fr-FR
                    case 1031: return 70;   // Germany - de-DE
                    case 1041: return 70;   // Japan - ja-JP
                    case 1028: return 70;   // Taiwan - zh-TW
                    default  : return 70;   // English - en-US
                }
            }
        }

        public double BatteryLessThan_W
        {
            get {
                // Per-culture widths for the "less than" label. Unlisted cultures use 70.
                switch ( (App.Current as App).Culture.LCID ){
                    case 1036: return 70;   // France - fr-FR
                    case 1031: return 82;   // Germany - de-DE
                    case 1041: return 40;   // Japan - ja-JP
                    case 1028: return 40;   // Taiwan - zh-TW
                    default  : return 70;   // English - en-US
                }
            }
        }

        public double BatteryMinInterval_W
        {
            get {
                // Per-culture widths for the minimum-interval label. Unlisted cultures use 205.
                switch ( (App.Current as App).Culture.LCID ){
                    case 1036: return 262;   // France - fr-FR
                    case 1031: return 250;   // Germany - de-DE
                    case 1041: return 130;   // Japan - ja-JP
                    case 1028: return 130;   // Taiwan - zh-TW
                    default  : return 205;   // English - en-US
                }
            }
        }

        public Visibility PageSchedule_IsVisibleMotionSensor
        {
            get 
            {
                // Shows the sensor on the schedule page for sensor models other than G2S/G6S,
                // which in practice means model 403 and SPORTIUM_G3S.
                if ( ! DEV_HAS_MOTION_SENSOR )
                    return Visibility.Hidden;

                if (( DEV_IS_G2S ) || ( DEV_IS_G6S ))
                    return Visibility.Hidden;

                return Visibility.Visible;
            }
        }

        public Visibility PageSchedule_IsVisibleManualLogInterval
        {
            get 
            {
                // The manual log-interval row appears only on G2S/G6S and only in manual mode.
                if ( ! DEV_IS_G2S_G6S )
                    return Visibility.Hidden;

                if ( ! IsManualControl )
                    return Visibility.Hidden;

                return Visibility.Visible;
            }
        }

        public Visibility PageSchedule_IsVisibleScheduleLogInterval
        {
            get
            {
                // The schedule log-interval row appears on G2S/G6S in schedule mode, and only
                // while some GPS cell in any day is SELECTED. The break leaves only the inner
                // loop, so the outer loop keeps scanning the other days.
                if ( (DEV_IS_G2S_G6S) && ( IsScheduleControl ) )
                {
                    //-----------------------------------------------------------
                    // 20200630: if no selected time range -> Hide Group('Log Interval')
                    bool bGridSel = false;
                    for (int _grid = 1; _grid <= 7; _grid++)
                    {
                        var _grid_RectList = GetScheduleGridRectList(schedule_type.GPS, _grid);
                        foreach (FSRectangle item in _grid_RectList)
                        {
                            if (item.Selected == RECT_MODE.SELECTED)
                            {
                                bGridSel = true;
                                break;
                            }
                        }
                    }
                    if ( ! bGridSel )
                    {
                        return Visibility.Hidden;
                    }
                    //-----------------------------------------------------------
                    return Visibility.Visible;
                }
                return Visibility.Hidden;
            }
        }

        //==============================================================================================
        bool _is_reset_to_default_setting = false;

        /// <summary>
        /// Text for the selected GPS range, such as a day name followed by "06:30~07:00".
        /// UpdateSelectTimeInfo sets it.
        /// </summary>
        public string ScheduleItemTimeRange
        {
            get;
            set;
        }

        public bool IsResetToDefaultSetting
        {
            get { return _is_reset_to_default_setting; }
            // Raises every color and motion property that reads the reset state, plus
            // IsUserSetting, which is defined as its inverse.
            set
            {
                _is_reset_to_default_setting = value;
                InvokePropertyChanged("IsResetToDefaultSetting");
                InvokePropertyChanged("IsUserSetting");

                InvokePropertyChanged("SettingTxtColor");
                InvokePropertyChanged("PageSchedule_IsVisibleMotionSensor");

                InvokePropertyChanged("IsActiveMotionUI");
                InvokePropertyChanged("MotionTxtColor");
                InvokePropertyChanged("IsMotionSensor");
                InvokePropertyChanged("MotionTypeTxtColor");

                InvokePropertyChanged("ResetTxtColor");
                InvokePropertyChanged("ClearLogTxtColor");

                InvokePropertyChanged("IsClearDeviceLog_1");
                InvokePropertyChanged("IsClearDeviceLog_2");
            }
        }

        public System.Windows.Media.Brush ResetTxtColor
        {
            get
            {
                // Dark red marks the reset option as checked. Gray otherwise.
                if (!IsResetToDefaultSetting)
                {
                    return System.Windows.Media.Brushes.Gray;
                }
                return System.Windows.Media.Brushes.DarkRed;
            }
        }

        public System.Windows.Media.Brush ClearLogTxtColor
        {
            get
            {
                // Dark red for the clear-log options while user settings are shown. Gray during a
                // reset.
                if (!IsUserSetting)
                {
                    return System.Windows.Media.Brushes.Gray;
                }
                return System.Windows.Media.Brushes.DarkRed;
            }
        }

        public bool IsUserSetting
        {
            // Inverse of IsResetToDefaultSetting. It has no storage of its own, and assigning it
            // writes the inverse value through that property.
            get { return !IsResetToDefaultSetting; }
            set
            {
                IsResetToDefaultSetting = !value;
                InvokePropertyChanged("IsUserSetting");
                InvokePropertyChanged("IsResetToDefaultSetting");

                // 20200609
                InvokePropertyChanged("G2SG6S_HideCyclic");
                InvokePropertyChanged("SettingTxtColor");
                InvokePropertyChanged("PageSchedule_IsVisibleMotionSensor");

                InvokePropertyChanged("IsActiveMotionUI");
                InvokePropertyChanged("MotionTxtColor");
                InvokePropertyChanged("IsMotionSensor");
                InvokePropertyChanged("MotionTypeTxtColor");

                InvokePropertyChanged("ResetTxtColor");
                InvokePropertyChanged("ClearLogTxtColor");

                InvokePropertyChanged("IsClearDeviceLog_1");
                InvokePropertyChanged("IsClearDeviceLog_2");
            }
        }

        
        /// <summary>
        /// Maximum number of periods per day. GetTimePeriodAndSelectList paints cells of later
        /// periods with the unused brush.
        /// </summary>
        public int MaxPeriodDay { get { return 4; } }

        public bool IsEnablePowerSaving
        {
            get;
            set;
        }

        public Visibility IsVisiblePowerSaving
        {
            // Shown only on old models, and only when the total log interval is at least 7
            // seconds. Below that, UpdateDevice saves power saving as forced on.
            get
            {
                // 20200603: for GT-120/600
                if (DEV_IS_OLD_GT120_600)
                {
                    if ((LogMinValue * 60 + LogSecValue) < 7)
                    {
                        return Visibility.Hidden;
                    }
                    return Visibility.Visible;
                }
                return Visibility.Hidden;
            }
        }

        // 20200608: for GT-120/600 (fw_6_4_4_27)
        public bool IsActiveLedUI
        {
            get
            {
                // Same rule as the button: always active on newer models, and only in schedule
                // mode on old ones.
                if (!DEV_IS_OLD_GT120_600)
                {
                    return true;
                }
                return IsScheduleControl;
            }
        }
        
        //==============================================================================================
        // SETTING PAGE - M34
        //==============================================================================================
        bool _is_enable_btn = false;


        public bool IsEnableBtnControl
        {
            get 
            {
                // On old models in manual mode the button is reported as enabled exactly when
                // wakeup-on-charging is off, whatever was stored.
                if ((IsManualControl) && (DEV_IS_OLD_GT120_600))
                {
                    return (!IsWakeupOnCharging);
                }

                return _is_enable_btn; 
            }
            set 
            {
                 _is_enable_btn = value;
                 // Turning the button off on model 403 is undone while in manual mode with motion
                 // and charging wakeup both off. On every other model, turning it off switches to
                 // schedule mode and enables the GPS cells.
                 if (! value)
                 {
                    if (DEV_IS_GT600)
                    {
                        if ((IsManualControl) && (! IsMotionSensor) && (! IsWakeupOnCharging))
                        {
                            _is_enable_btn = true;
                        }
                    }
                    else
                    {
                        IsManualControl = false;
                        for (int _grid = 1; _grid <= 7; _grid++)
                        {
                            _enable_schedule_items(schedule_type.GPS, _grid, true);
                        }
                    }
                 }
                 else if (DEV_IS_GT600)
                 {
                    // Turning the button on in manual mode on model 403 clears wakeup-on-charging,
                    // since the two options exclude each other there.
                    if (IsManualControl)
                    {
                         IsWakeupOnCharging = false;
                         InvokePropertyChanged("IsWakeupOnCharging");
                    }
                 }

                // Both GPS and Bluetooth groups depend on the button state, so all of their
                // dependent properties are refreshed.
                InvokeDevBtnPropertyChanged(schedule_type.ALL);    // 20200623: for G2S and G6S series
            }
        }

        /// <summary>
        /// Raises, by name, the button properties plus either or both of the GPS mode group and the
        /// Bluetooth mode group. It is the common refresh step after any mode change.
        /// </summary>
        public void InvokeDevBtnPropertyChanged(schedule_type type)
        {
            InvokePropertyChanged("IsEnableBtnControl");
            InvokePropertyChanged("IsActiveBtnUI");
            InvokePropertyChanged("ButtonCtrlTxtColor");
            if ((type == schedule_type.ALL) || (type == schedule_type.GPS))     // 20200623: for G2S and G6S series
            {
                InvokePropertyChanged("IsActiveLedUI");
                InvokePropertyChanged("IsManualControl");
                InvokePropertyChanged("IsActiveManualBtnUI");
                InvokePropertyChanged("IsScheduleControl");
                InvokePropertyChanged("ManualCtrlTxtColor");       // 20200623: add for G2S and G6S series
                InvokePropertyChanged("ManualLabelColor");
                InvokePropertyChanged("ScheduleLabelColor");       // 20200623: add for G2S and G6S series

                InvokePropertyChanged("IsMotionSensor");
                InvokePropertyChanged("IsActiveMotionUI");
                InvokePropertyChanged("MotionTxtColor");
                InvokePropertyChanged("MotionTypeTxtColor");
            }
            if ((type == schedule_type.ALL) || (type == schedule_type.BT))      // 20200625: for G2S and G6S series
            {
                InvokePropertyChanged("IsBT_ManualControl");
                InvokePropertyChanged("IsBT_ScheduleControl");
                InvokePropertyChanged("BT_ManualCtrlTxtColor");       // 20200625: add for G2S and G6S series
                InvokePropertyChanged("BT_ManualLabelColor");
                InvokePropertyChanged("BT_ScheduleLabelColor");       // 20200625: add for G2S and G6S series
                InvokePropertyChanged("IsBT_EnableInterval");
                InvokePropertyChanged("IsEnableBroadcastPos");
                //---------------------------------------------------
                // 20200625: for v2.6.1 feature 2275
                InvokePropertyChanged("IsBT_EnableLongRange");
                InvokePropertyChanged("IsBTLongRangeChecked");
                InvokePropertyChanged("BT_EnableLabelColor");
            }
        }


        //==============================================================================================
        // SETTING PAGE - M34 G2S
        //==============================================================================================
        public void InvokeSelectTime(schedule_type type)
        {
            // The GPS case also refreshes the range label, the per-range log fields and the
            // visibility of the schedule log row. Bluetooth has only day labels.
            if (type == schedule_type.GPS)
            {
                InvokePropertyChanged("ScheduleGrid1_Time");
                InvokePropertyChanged("ScheduleGrid2_Time");
                InvokePropertyChanged("ScheduleGrid3_Time");
                InvokePropertyChanged("ScheduleGrid4_Time");
                InvokePropertyChanged("ScheduleGrid5_Time");
                InvokePropertyChanged("ScheduleGrid6_Time");
                InvokePropertyChanged("ScheduleGrid7_Time");
                InvokePropertyChanged("ScheduleItemTimeRange");

                // 20200625: for G2S and G6S series
                InvokePropertyChanged("ScheduleItemLogHourValue");
                InvokePropertyChanged("ScheduleItemLogMinValue");
                InvokePropertyChanged("PageSchedule_IsVisibleScheduleLogInterval");
            }
            else
            {
                InvokePropertyChanged("BT_ScheduleGrid1_Time");
                InvokePropertyChanged("BT_ScheduleGrid2_Time");
                InvokePropertyChanged("BT_ScheduleGrid3_Time");
                InvokePropertyChanged("BT_ScheduleGrid4_Time");
                InvokePropertyChanged("BT_ScheduleGrid5_Time");
                InvokePropertyChanged("BT_ScheduleGrid6_Time");
                InvokePropertyChanged("BT_ScheduleGrid7_Time");
            }
        }

        //==============================================================================================

        public string ScheduleGrid1_Time { get; set; }
        public string ScheduleGrid2_Time { get; set; }
        public string ScheduleGrid3_Time { get; set; }
        public string ScheduleGrid4_Time { get; set; }
        public string ScheduleGrid5_Time { get; set; }
        public string ScheduleGrid6_Time { get; set; }
        public string ScheduleGrid7_Time { get; set; }

        /// <summary>
        /// Cell collections for the seven GPS day columns, Sunday to Saturday.
        /// GetScheduleGridRectList maps column numbers to them.
        /// </summary>
        public ObservableCollection<FSRectangle> ScheduleGrid1_RectList { get; set; } = new ObservableCollection<FSRectangle>();
        public ObservableCollection<FSRectangle> ScheduleGrid2_RectList { get; set; } = new ObservableCollection<FSRectangle>();
        public ObservableCollection<FSRectangle> ScheduleGrid3_RectList { get; set; } = new ObservableCollection<FSRectangle>();
        public ObservableCollection<FSRectangle> ScheduleGrid4_RectList { get; set; } = new ObservableCollection<FSRectangle>();
        public ObservableCollection<FSRectangle> ScheduleGrid5_RectList { get; set; } = new ObservableCollection<FSRectangle>();
        public ObservableCollection<FSRectangle> ScheduleGrid6_RectList { get; set; } = new ObservableCollection<FSRectangle>();
        public ObservableCollection<FSRectangle> ScheduleGrid7_RectList { get; set; } = new ObservableCollection<FSRectangle>();

        
        //======================================================================================
        //  G2S
        //======================================================================================
        public bool IsSel0db { get; set; }
        /// <summary>
        /// Radio-button state for transmit power. Exactly one is set true by the Settings setter,
        /// and UpdateDevice saves the first checked one.
        /// </summary>
        public bool IsSel4db { get; set; }
        public bool IsSel8db { get; set; }

        public bool IsWakeupOnCharging
        {
            get { return _is_wakeup_on_charging; }
            set 
            { 
                _is_wakeup_on_charging = value;
                // On old models, wakeup-on-charging changes what the button, motion sensor and
                // their colors report, so those properties are refreshed with it.
                if (DEV_IS_OLD_GT120_600)
                {
                    if (IsManualControl)
                    {
                        // 20200630: for Sport E2 device (fw_6_4_4_28)
                        InvokePropertyChanged("IsEnableBtnControl");

                        InvokePropertyChanged("IsMotionSensor");
                    }

                    InvokePropertyChanged("IsActiveMotionUI");
                    InvokePropertyChanged("MotionTxtColor");
                    InvokePropertyChanged("MotionTypeTxtColor");
                }
                InvokePropertyChanged("IsWakeupOnCharging");
            }
        }

        public System.Windows.Media.Brush ManualCtrlTxtColor
        {
            get
            {
                // Follows IsActiveManualBtnUI.
                if ( IsActiveManualBtnUI )
                {
                    return System.Windows.Media.Brushes.Black;
                }
                return System.Windows.Media.Brushes.Gray;
            }
        }

        public System.Windows.Media.Brush BT_ManualCtrlTxtColor
        {
            get
            {
                // The Bluetooth manual label uses the GPS button flag: gray whenever
                // IsEnableBtnControl reads false.
                if (!IsEnableBtnControl)
                {
                    return System.Windows.Media.Brushes.Gray;
                }

                return System.Windows.Media.Brushes.Black;
            }
        }

        public System.Windows.Media.Brush ManualLabelColor
        {
            get
            {
                if (!IsManualControl)
                {
                    return System.Windows.Media.Brushes.Gray;
                }
                return System.Windows.Media.Brushes.Black;
            }
        }

        public System.Windows.Media.Brush BT_ManualLabelColor
        {
            get
            {
                // Compares the raw mode field, so only manual mode paints this label black.
                if (_bt_enable_mode != bt_enable_mode.MANUAL_CTRL)  // !IsBT_ManualControl
                {
                    return System.Windows.Media.Brushes.Gray;
                }
                return System.Windows.Media.Brushes.Black;
            }
        }

        public System.Windows.Media.Brush ScheduleLabelColor
        {
            get
            {
                if (!IsManualControl)
                {
                    return System.Windows.Media.Brushes.Black;
                }
                return System.Windows.Media.Brushes.Gray;
            }
        }

        public System.Windows.Media.Brush BT_ScheduleLabelColor
        {
            get
            {
                // Black only in Bluetooth schedule mode.
                if (_bt_enable_mode != bt_enable_mode.SCHEDULE_CTRL)    //IsBT_ScheduleControl
                {
                    return System.Windows.Media.Brushes.Gray;
                }
                return System.Windows.Media.Brushes.Black;
            }
        }

        public bool IsActiveManualBtnUI
        {
            // On newer models this follows the button flag. On old models it is active in schedule
            // mode, or in manual mode with charging wakeup off.
            get
            {
                // 20200608: for GT-120/600 (fw_6_4_4_27)
                if (!DEV_IS_OLD_GT120_600)
                {
                    return IsEnableBtnControl;
                }
                return (IsManualControl && (!IsWakeupOnCharging)) || IsScheduleControl;
            }
        }

        bool _is_manual_control = false;

        /// <summary>
        /// Shares _is_manual_control with IsScheduleControl, which reads it inverted. Both setters
        /// carry side effects on LED, charging wakeup and the GPS cells, so the order in which they
        /// are called matters.
        /// </summary>
        public bool IsManualControl
        {
            get { return _is_manual_control; }
            set
            {
                _is_manual_control = value;
                if (value)      // enable Manual mode
                {
                    // to lock 'LED' to ON state
                    if (DEV_IS_OLD_GT120_600)
                    {
                        // Manual mode on old models saves the LED choice and locks it on. On model
                        // 403 it also re-enables the button when motion and charging wakeup are
                        // both off.
                        _is_enable_led_bak = _is_enable_led;
                        _is_enable_led = true;
                        InvokePropertyChanged("IsEnableLED");
                        InvokePropertyChanged("IsActiveLedUI");
                        InvokePropertyChanged("IsEnableHiAccuracy");

                        if (DEV_IS_GT600)
                        {
                            if ((!IsMotionSensor) && (!IsWakeupOnCharging))
                            {
                                _is_enable_btn = true;
                            }
                            InvokePropertyChanged("IsMotionSensor");
                        }
                    }

                    // to restore last 'Gps On Charging' setting
                    IsWakeupOnCharging = _is_wakeup_on_charge_bak;
                    InvokePropertyChanged("IsWakeupOnCharging");

                    // In manual mode the restored charging flag comes from the backup, and every
                    // GPS cell is painted disabled.
                    for (int _grid = 1; _grid <= 7; _grid++)
                    {
                        _enable_schedule_items(schedule_type.GPS, _grid, false);
                    }
                }
                else            // enable Schedule mode
                {
                    // 20200603: for GT-120/600
                    if (DEV_IS_OLD_GT120_600)
                    {
                        InvokePropertyChanged("IsEnableLED");
                        InvokePropertyChanged("IsActiveLedUI");
                        InvokePropertyChanged("IsEnableHiAccuracy");

                        if (DEV_IS_GT600)
                        {
                            InvokePropertyChanged("IsMotionSensor");
                        }
                    }

                    // to lock 'Gps On Charging' to OFF state
                    _is_wakeup_on_charge_bak = IsWakeupOnCharging;
                    // Entering schedule mode through this property saves and clears charging
                    // wakeup but does not enable the GPS cells. IsScheduleControl = true does
                    // both.
                    IsWakeupOnCharging = false;
                    InvokePropertyChanged("IsWakeupOnCharging");
                }

                InvokeDevBtnPropertyChanged(schedule_type.GPS);         // 20200623: for G2S and G6S series
                InvokePropertyChanged("PageSchedule_IsVisibleManualLogInterval");       // 20200630: for G2S and G6S series
                InvokePropertyChanged("PageSchedule_IsVisibleScheduleLogInterval");     // 20200623: for G2S and G6S series
            }
        }

        public bool IsScheduleControl
        {
            // Inverse view of _is_manual_control. This getter has no field of its own.
            get { return !_is_manual_control; }
            set
            {
                _is_manual_control = !value;
                if (value)      // enable Schedule mode
                {
                    if (DEV_IS_OLD_GT120_600)
                    {
                        // to restore last 'LED' setting
                        _is_enable_led = _is_enable_led_bak;
                        // Schedule mode on old models restores the LED choice saved when manual
                        // mode locked it on.
                        InvokePropertyChanged("IsEnableLED");
                        InvokePropertyChanged("IsActiveLedUI");
                        InvokePropertyChanged("IsEnableHiAccuracy");

                        if (DEV_IS_GT600)
                        {
                            InvokePropertyChanged("IsMotionSensor");
                        }
                    }
                    
                    // to lock 'Gps On Charging' to OFF state
                    _is_wakeup_on_charge_bak = IsWakeupOnCharging;
                    // Charging wakeup is saved and cleared, then every GPS cell is repainted
                    // enabled.
                    IsWakeupOnCharging = false;
                    InvokePropertyChanged("IsWakeupOnCharging");
                    for (int _grid = 1; _grid <= 7; _grid++)
                    {
                        _enable_schedule_items(schedule_type.GPS, _grid, true);
                    }
                }
                else            // enable Manual mode
                {
                    // 20200603: for GT-120/600
                    if (DEV_IS_OLD_GT120_600)
                    {
                        InvokePropertyChanged("IsEnableLED");
                        InvokePropertyChanged("IsActiveLedUI");
                        InvokePropertyChanged("IsEnableHiAccuracy");
                        if (DEV_IS_GT600)
                        {
                            InvokePropertyChanged("IsMotionSensor");
                        }
                    }

                    // to restore last 'Gps On Charging' setting
                    IsWakeupOnCharging = _is_wakeup_on_charge_bak;
                    // Leaving schedule mode restores the saved charging flag and disables the GPS
                    // cells. It does not restore LED, unlike IsManualControl = true.
                    InvokePropertyChanged("IsWakeupOnCharging");

                    for (int _grid = 1; _grid <= 7; _grid++)
                    {
                        _enable_schedule_items(schedule_type.GPS, _grid, false);
                    }
                }

                InvokeDevBtnPropertyChanged(schedule_type.GPS);         // 20200623: for G2S and G6S series
                InvokePropertyChanged("ScheduleItemTimeRange");
                InvokePropertyChanged("PageSchedule_IsVisibleManualLogInterval");       // 20200630: for G2S and G6S series
                InvokePropertyChanged("PageSchedule_IsVisibleScheduleLogInterval");     // 20200623: for G2S and G6S series
            }
        }

        public bool IsBT_AlwaysOFF
        {
            // True only while the shared mode field is ALWAYS_OFF. Setting it true also paints the
            // Bluetooth cells disabled.
            get { return _bt_enable_mode == bt_enable_mode.ALWAYS_OFF; }
            set
            {
                if (value)
                {
                    _bt_enable_mode = bt_enable_mode.ALWAYS_OFF;
                    for (int _grid = 1; _grid <= 7; _grid++)
                    {
                        _enable_schedule_items(schedule_type.BT, _grid, false);
                    }
                }
                InvokeDevBtnPropertyChanged(schedule_type.BT);
            }
        }

        public bool IsBT_AlwaysON
        {
            // Selecting always-on disables the Bluetooth cells as well, since no schedule applies.
            get { return _bt_enable_mode == bt_enable_mode.ALWAYS_ON; }
            set
            {
                if (value)
                {
                    _bt_enable_mode = bt_enable_mode.ALWAYS_ON;
                    for (int _grid = 1; _grid <= 7; _grid++)
                    {
                        _enable_schedule_items(schedule_type.BT, _grid, false);
                    }
                }
                InvokeDevBtnPropertyChanged(schedule_type.BT);
            }
        }

        public bool IsBT_ManualControl
        {
            // Manual mode disables the Bluetooth cells. Like the other Bluetooth mode setters,
            // assigning false only raises notifications.
            get { return _bt_enable_mode == bt_enable_mode.MANUAL_CTRL; }
            set
            {
                if (value)
                {
                    _bt_enable_mode = bt_enable_mode.MANUAL_CTRL;
                    for (int _grid = 1; _grid <= 7; _grid++)
                    {
                        _enable_schedule_items(schedule_type.BT, _grid, false);
                    }
                }
                InvokeDevBtnPropertyChanged(schedule_type.BT);
            }
        }

        public bool IsBT_ScheduleControl
        {
            // Schedule mode is the only Bluetooth mode that enables the cells.
            get { return _bt_enable_mode == bt_enable_mode.SCHEDULE_CTRL; }
            set
            {
                if (value)
                {
                    _bt_enable_mode = bt_enable_mode.SCHEDULE_CTRL;
                    for (int _grid = 1; _grid <= 7; _grid++)
                    {
                        _enable_schedule_items(schedule_type.BT, _grid, true);
                    }
                }
                InvokeDevBtnPropertyChanged(schedule_type.BT);
            }
        }

        public bool IsBT_EnableInterval
        {
            // True in every Bluetooth mode except always-off. The interval controls, broadcast
            // position and label color follow this value.
            get { return IsBT_AlwaysON || IsBT_ManualControl || IsBT_ScheduleControl; }
        }

        // 20200625: for v2.6.1 feature 2275
        bool _is_bt_enable_long_range_ui = false;
        public bool IsBT_EnableLongRange
        {
            get 
            {
                // Requires a Bluetooth mode other than off and device support, which is stored in
                // _is_bt_enable_long_range_ui by the Settings setter.
                return ((IsBT_ManualControl) || (IsBT_ScheduleControl ) || ( IsBT_AlwaysON )) && _is_bt_enable_long_range_ui;
            } 
            set 
            {
                _is_bt_enable_long_range_ui = value;
                InvokePropertyChanged("IsBT_EnableLongRange");
            }
        }

        public System.Windows.Media.Brush BT_EnableLabelColor
        {
            get
            {
                // Gray while Bluetooth is always off.
                if (!IsBT_EnableInterval)
                {
                    return System.Windows.Media.Brushes.Gray;
                }
                return System.Windows.Media.Brushes.Black;
            }
        }

        //==============================================================================================
        // 20200625: for G2S and G6S series
        public int BT_IntervalValue { get; set; }
        /// <summary>
        /// Advertising intervals in the 1..10 range, loaded and saved only for G2S/G6S.
        /// </summary>
        public int BT_IntervalValueMed { get; set; }
        public int BT_IntervalValueLow { get; set; }

        /// <summary>
        /// Clamped thresholds loaded by the Settings setter. UpdateDevice saves from the
        /// BatteryMediumItem and BatteryLowItem labels instead of these fields.
        /// </summary>
        public int GoodBatteryThreshold { get; set; }
        public int MedBatteryThreshold { get; set; }

        public Visibility IsManualItemLogMinVisible
        {
            get 
            {
                // The minute field hides while an hour is set, because UpdateDevice ignores
                // minutes when the hour is non-zero.
                if ( LogHourValue != 0 )
                    return Visibility.Hidden;
                else
                    return Visibility.Visible;
            }
        }

        public int LogHourValue
        {
            get { return _log_hour_value; }
            set 
            { 
                _log_hour_value = value;
                // On G2S/G6S, clearing the hour while minutes are 0 sets minutes to 1, so the
                // shown interval never drops to zero.
                if ((DEV_IS_G2S_G6S) && (value == 0) && (LogMinValue == 0))
                {
                    LogMinValue = 1;
                }
                InvokePropertyChanged("LogHourValue"); 
                InvokePropertyChanged("IsManualItemLogMinVisible"); 
            }
        }

        public int LogMinValue
        {
            get { return _log_min_value; }
            // Also refreshes IsVisiblePowerSaving, which depends on minutes × 60 + seconds.
            set { _log_min_value = value; InvokePropertyChanged("LogMinValue"); InvokePropertyChanged("IsVisiblePowerSaving"); }
        }

        public int LogSecValue
        {
            get { return _log_sec_value; }
            set { _log_sec_value = value; InvokePropertyChanged("LogSecValue"); InvokePropertyChanged("IsVisiblePowerSaving"); }
        }

        public Visibility IsScheduleItemLogMinVisible
        {
            get 
            {
                // Same hour-over-minute rule for the selected schedule range.
                if ( ScheduleItemLogHourValue != 0 )
                    return Visibility.Hidden;
                else
                    return Visibility.Visible;
            }
        }

        public int ScheduleItemLogHourValue
        {
            get { return _schedule_item_log_hour_value; }
            set 
            { 
                _schedule_item_log_hour_value = value;
                // Keeps the selected range at least 1 minute and pushes the combined value into
                // every SELECTED cell. For example, 2 h is stored as 120, and a later minute edit
                // leaves it at 120 while the hour is set.
                if ((value == 0) && (ScheduleItemLogMinValue == 0))
                {
                    ScheduleItemLogMinValue = 1;
                }

                InvokePropertyChanged("ScheduleItemLogHourValue"); 
                InvokePropertyChanged("IsScheduleItemLogMinVisible");
                _UpdateScheduleItemLogInterval(schedule_type.GPS);
            }
        }

        public int ScheduleItemLogMinValue
        {
            get { return _schedule_item_log_min_value; }
            set 
            { 
                // Pushes the value into SELECTED cells as well, but the hour still wins when it is
                // non-zero.
                _schedule_item_log_min_value = value; 
                InvokePropertyChanged("ScheduleItemLogMinValue");
                _UpdateScheduleItemLogInterval(schedule_type.GPS);
            }
        }

//----------------------------------------------------------------------------
        public Visibility IsLogMinMedVisible
        {
            get 
            {
                if ( LogHourValueMed != 0 )
                    return Visibility.Hidden;
                else
                    return Visibility.Visible;
            }
        }

        public int LogHourValueMed
        {
            get { return _log_hour_value_med; }
            set 
            { 
                _log_hour_value_med = value; 
                // Keeps the medium-battery interval at least 1 minute when the hour is cleared.
                if ((value == 0) && (LogMinValueMed == 0))
                {
                    LogMinValueMed = 1;
                }
                InvokePropertyChanged("LogHourValueMed"); 
                InvokePropertyChanged("IsLogMinMedVisible"); 
            }
        }

        public int LogMinValueMed { get; set; }

//----------------------------------------------------------------------------
        public Visibility IsLogMinLowVisible
        {
            get 
            {
                if ( LogHourValueLow != 0 )
                    return Visibility.Hidden;
                else
                    return Visibility.Visible;
            }
        }

        /// <summary>
        /// The low-battery hour starts at 1 until settings are loaded. Its setter enforces the same
        /// 1-minute floor.
        /// </summary>
        int _log_hour_value_low = 1;
        public int LogHourValueLow
        {
            get { return _log_hour_value_low; }
            set 
            { 
                _log_hour_value_low = value; 
                if ((value == 0) && (LogMinValueLow == 0))
                {
                    LogMinValueLow = 1;
                }
                InvokePropertyChanged("LogHourValueLow"); 
                InvokePropertyChanged("IsLogMinLowVisible"); 
            }
        }

        public int LogMinValueLow { get; set; }
        //==============================================================================================
        //  SMART TRACKING VELOCITY
        //==============================================================================================
        public bool IsEnableSmartTrack
        {
            get { return _is_enable_smart_track; }
            // Raises its own notification. Speed and interval are announced by the Settings
            // setter.
            set { _is_enable_smart_track = value; InvokePropertyChanged("IsEnableSmartTrack"); }
        }

        public int VelocityValue
        {
            get;
            set;
        }

        public string SpeedUnit
        {
            get;
            set;
        }
        //==============================================================================================
        //  SMART TRACKING INTERVAL
        //==============================================================================================
        public int SmartIntervalMinValue
        {
            get;
            set;
        }

        public int SmartIntervalSecValue
        {
            get;
            set;
        }
        //==============================================================================================
        //  OTHER SETTING
        //==============================================================================================
        public bool IsCyclicRecording
        {
            get { return _is_cyclic_recording; }
            set { _is_cyclic_recording = value; InvokePropertyChanged("IsCyclicRecording"); }
        }

        public bool IsMotionSensor
        {
            get 
            {
                // On model 403 the sensor reads on only in manual mode, with charging wakeup off
                // and the stored flag set.
                if (DEV_IS_GT600)
                {
                    return ((!IsScheduleControl) && (!IsWakeupOnCharging) && _is_motion_sensor); 
                }

                return _is_motion_sensor;
            }
            set 
            { 
                _is_motion_sensor = value;
                if (DEV_IS_GT600)
                {
                    // On model 403, switching the sensor off in manual mode with the button and
                    // charging wakeup both off turns the button back on.
                    if ((! value) && IsManualControl && (! IsEnableBtnControl) && (! IsWakeupOnCharging))
                    {
                        IsEnableBtnControl = true;
                    }
                }
                InvokePropertyChanged("IsMotionSensor"); 
                InvokePropertyChanged("MotionTypeTxtColor"); 
            }
        }

        public bool IsClearDeviceLog_1
        {
            get { return _is_clear_device_log_1;  }
            // Old models cannot uncheck the first clear-log option: any assignment stores true.
            set { _is_clear_device_log_1 = ((bool) value) || ( DEV_IS_OLD_GT120_600 ); InvokePropertyChanged("IsClearDeviceLog_1"); }
        }


        public bool IsClearDeviceLog_2
        {
            get { return _is_clear_device_log_2;  }
            set { _is_clear_device_log_2 = (bool) value; InvokePropertyChanged("IsClearDeviceLog_2"); }
        }


        /// <summary>
        /// Rebuilds all seven columns of one schedule from the loaded settings, and does nothing
        /// before Settings is set. For each day it lays out the cells, overlays the saved periods,
        /// renumbers and paints them, then applies the enabled state of the current mode.
        /// </summary>
        public void ResetAllScheduleContent(schedule_type type, double width, double height)
        {
            if (_settings == null)
                return;

            bool bScheduleCtrl = (type == schedule_type.GPS) ? IsScheduleControl : IsBT_ScheduleControl ;

            for (int _grid = 1; _grid <= 7; _grid++)
            {
                _update_schedule_content(type, _grid, width, height);
                _modify_fm_dev_setting_schedule(type, _grid);
                GetTimePeriodAndSelectList(type, _grid, -1);

                _enable_schedule_items(type, _grid, bScheduleCtrl);

                _DumpAllScheduleData(type, _grid);  // 20200622: for debug
            }

            // Refreshes IsVisiblePowerSaving after the rebuild.
            InvokePropertyChanged("IsVisiblePowerSaving");
        }

        /// <summary>
        /// Marks the cells covered by the saved periods of one day with HAS_DATA, the period
        /// interval in minutes and a brush_index equal to the period's position in the returned
        /// array.
        /// </summary>
        private void _modify_fm_dev_setting_schedule(schedule_type type, int nGridID)
        {
            ObservableCollection<FSRectangle> _grid_RectList = GetScheduleGridRectList(type, nGridID);

            GtSettings.TimePeriod[] _dev_setting_schedule = null;
            if ( type == schedule_type.GPS )
            {
                _dev_setting_schedule = _settings.Feature0.Schedule.GetPeriods(periodType[nGridID-1]);
            }
            else
            {
                _dev_setting_schedule = _settings.Feature4.BluetoothSchedule.GetPeriods(periodType[nGridID - 1]);
            }

            if (_dev_setting_schedule == null)
                return;

            // Counts every returned period, including those not based on DAY, so a skipped period
            // still consumes a color index.
            int _brush_index = 0;

            foreach (GtSettings.TimePeriod item in _dev_setting_schedule)
            {
                if (item.Based == GtSettings.TimeOrigin.DAY)
                {
                    // Start and Duration are in minutes. For example, Start 90 and Duration 60
                    // gives first cell 3 and count 2, so cells 3 and 4 (01:30~02:30) are marked. A
                    // count is added when the period end is not on a 30-minute boundary.
                    var _rect_bgn_id = item.Start / 30;
                    var _rect_cnt = item.Duration / 30;
                    if (((item.Start + item.Duration) % 30) != 0)
                    {
                        _rect_cnt++;
                    }
                    for (int _rect_id = 0; _rect_id < _rect_cnt; _rect_id++)
                    {
                        _grid_RectList[_rect_bgn_id + _rect_id].Selected = RECT_MODE.HAS_DATA;
                        _grid_RectList[_rect_bgn_id + _rect_id].interval_min = (item.Variation.Interval / 60);
                        _grid_RectList[_rect_bgn_id + _rect_id].brush_index = _brush_index;
                        
                        // G2S/G6S GPS cells take the color for their index. Other grids use the
                        // single data brush.
                        if ((type == schedule_type.GPS) && (DEV_IS_G2S_G6S))
                        {
                            _grid_RectList[_rect_bgn_id + _rect_id].Fill = ( _brush_index < 0 ) ? _nodata_rect_brush : _G2S_data_rect_brush_arr[_brush_index];
                        }
                        else
                        {
                            _grid_RectList[_rect_bgn_id + _rect_id].Fill = _data_rect_brush;
                        }  
                    }
                }
                _brush_index++;
            }
        }

        /// <summary>
        /// Recreates the 48 cells of a column with their size, position and time label. When the
        /// column already had cells, their Selected state, Fill and (if width is 0) size are
        /// carried over.
        /// </summary>
        private void _update_schedule_content(schedule_type type, int nGridID, double width, double height)
        {
            ObservableCollection<FSRectangle> _grid_RectList = GetScheduleGridRectList(type, nGridID);

            double _y = 0;
            double _height;
            int _min_index, _max_index;
            System.Windows.Media.Brush _data_brush, _nodata_brush, _sel_rect_brush;
            if (type == schedule_type.GPS)
            {
                _height = height / SCHEDULE_RECT_TOTAL_COUNT;
                _min_index = SCHEDULE_MIN_INDEX_BOUND;
                _max_index = SCHEDULE_MAX_INDEX_BOUND;
                _data_brush    = _data_rect_brush;
                _nodata_brush  = _nodata_rect_brush;
                _sel_rect_brush= _last_sel_rect_brush;
            }
            else
            {
                _height = height / BT_SCHEDULE_RECT_TOTAL_COUNT;
                _min_index = BT_SCHEDULE_MIN_INDEX_BOUND;
                _max_index = BT_SCHEDULE_MAX_INDEX_BOUND;
                _data_brush    = _bt_data_rect_brush;
                _nodata_brush  = _bt_nodata_rect_brush;
                _sel_rect_brush= _bt_last_sel_rect_brush;
            }

            // Snapshot taken before Clear so the old state can be read by index. A non-empty old
            // column is read with ElementAt up to the last index, so it must hold a full column.
            ObservableCollection<FSRectangle> _grid_RectList_Bak = new ObservableCollection<FSRectangle>(_grid_RectList);
            _grid_RectList.Clear();

            for (int _rectIdx = _min_index; _rectIdx <= _max_index; _rectIdx++)
            {
                // Converts a cell index to its label. Index 13 is 390 minutes, giving 06:30~07:00,
                // and index 47 gives 23:30~24:00.
                int _min = (_rectIdx * 30) % 60;
                int _hour = ((_rectIdx * 30) - _min) / 60;
                int _min_end = ((_rectIdx * 30) + 30) % 60;
                int _hour_end = (((_rectIdx * 30) + 30) - _min_end) / 60;
                FSRectangle rect;

                string _szTime = string.Format("{0:D2}:{1:D2}~{2:D2}:{3:D2}", _hour, _min, _hour_end, _min_end);

                // brush_index and interval_min are not carried over from the old cell.
                // ResetAllScheduleContent sets them again through _modify_fm_dev_setting_schedule
                // right after this call.
                FSRectangle _old_data = (_grid_RectList_Bak.Count() > 0) ? _grid_RectList_Bak.ElementAt<FSRectangle>(_rectIdx) : null;
                rect = new FSRectangle()
                {
                    Index = _rectIdx,
                    Description = _szTime,
                    Selected = _old_data != null ? _old_data.Selected : RECT_MODE.UNDEFINED,
                    Width  = width == 0 ? ((_old_data != null) ? _old_data.Width : 0) : width,
                    Height = width == 0 ? ((_old_data != null) ? _old_data.Height : 0) : _height
                };
                // Cells are stacked top to bottom. A height of 480 gives 10 per cell, so cell 13
                // sits at y = 130, and my_rect records the same box for hit testing.
                _y = rect.Height * _rectIdx;
                rect.Margin = new Thickness(0, _y, 0, 0);
                rect.my_rect = new Rect(0, _y, rect.Width, rect.Height);
                // An old fill wins. Otherwise the fill follows the cell mode: data color,
                // selection color or empty.
                if (_old_data != null)
                {
                    rect.Fill = _old_data.Fill;
                }
                else if (rect.Selected == RECT_MODE.HAS_DATA)
                {
                    if ((type == schedule_type.GPS) && (DEV_IS_G2S_G6S))
                    {
                        rect.Fill = (rect.brush_index < 0) ? _nodata_rect_brush : _G2S_data_rect_brush_arr[rect.brush_index] ;
                    }
                    else
                    {
                        rect.Fill = _data_brush;
                    }
                }
                else if (rect.Selected == RECT_MODE.SELECTED)
                {
                    rect.Fill = _sel_rect_brush;
                }
                else
                {
                    rect.Fill = _nodata_brush;
                }
                _grid_RectList.Add(rect);
            }
        }

        /// <summary>
        /// Writes the selected range's interval into every SELECTED GPS cell: hours × 60 when the
        /// hour is set, otherwise the minutes. Bluetooth cells carry no interval, so other types
        /// are ignored.
        /// </summary>
        private void _UpdateScheduleItemLogInterval(schedule_type type)
        {
            if ( type == schedule_type.GPS )
            {
                for (int _grid = 1; _grid <= 7; _grid++)
                {
                    var _grid_RectList = GetScheduleGridRectList(type, _grid);
                    foreach (FSRectangle item in _grid_RectList)
                    {
                        if (item.Selected == RECT_MODE.SELECTED)
                        {
                            item.interval_min = (ScheduleItemLogHourValue != 0) ? (ScheduleItemLogHourValue * 60) : ScheduleItemLogMinValue;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Begins a drag on one column. It stores the current interval, snapshots the column (which
        /// for GPS also drops any selection), and paints the dragged range with the drag brush as
        /// HAS_DATA. Cells that had no period get init_brush_index and a 20-minute default
        /// interval.
        /// </summary>
        public void ScheduleDragStart(schedule_type type, int nGridID, int nBgnRectID, int nEndRectID, int init_brush_index = -1)
        {
            Log.DebugFormat("TRACE", "ScheduleDragStart() ... GRID:{0} - {1}~{2}",
                                nGridID, nBgnRectID, nEndRectID);
            //-----------------------------------------------------------------
            _UpdateScheduleItemLogInterval(type);
            //-----------------------------------------------------------------
            _BackupScheduleGridRectList(type, nGridID);

            // Works on a new list built from the snapshot. Because the list holds the same cells
            // as the live column, UpdateScheduleGrid afterwards mainly refreshes the bound
            // collection.
            List<FSRectangle> shedule_column_grid_bkup = _CopyScheduleGridRectListFmBackup(type, nGridID);
            if ( shedule_column_grid_bkup != null )
            {
                foreach (FSRectangle item in shedule_column_grid_bkup)
                {
                    if ((nBgnRectID <= item.Index) && (item.Index <= nEndRectID))
                    {
                        item.Selected = RECT_MODE.HAS_DATA;
                        item.Fill = ( type == schedule_type.GPS ) ? _drag_sel_rect_brush : _bt_drag_sel_rect_brush;

                        if ( item.brush_index < 0 )
                        {
                            item.brush_index = init_brush_index;
                            item.interval_min = 20;
                        }
                    }
                }

                //-------------------------------------------------------------
                UpdateScheduleGrid(type, nGridID, shedule_column_grid_bkup);
            }
        }

        /// <summary>
        /// Reshapes a range during a drag. Both ranges are put in ascending order, cells leaving
        /// the range are emptied, and cells inside the new range receive the mode, interval and
        /// color index of the old range's first cell. Without a snapshot from ScheduleDragStart
        /// nothing happens.
        /// </summary>
        public void ScheduleDragResize(schedule_type type, int nGridID, int nOldBgnRectID, int nOldEndRectID, int nBgnRectID, int nEndRectID)
        {
            if (nOldBgnRectID > nOldEndRectID)
            {
                int tmp_rect_id = nOldBgnRectID;
                nOldBgnRectID = nOldEndRectID;
                nOldEndRectID = tmp_rect_id;
            }

            if (nBgnRectID > nEndRectID)
            {
                int tmp_rect_id = nBgnRectID;
                nBgnRectID = nEndRectID;
                nEndRectID = tmp_rect_id;
            }

            Log.DebugFormat("TRACE", "ScheduleDragResize() ... GRID:{0} - {1}~{2}",
                                nGridID, nBgnRectID, nEndRectID);
            //-------------------------------------------------------------

            List<FSRectangle> shedule_column_grid = _CopyScheduleGridRectListFmBackup(type, nGridID);
            if ( shedule_column_grid != null )
            {
                // Values are read before either loop runs, because the first loop may empty this
                // very cell.
                RECT_MODE? rect_mode = shedule_column_grid[nOldBgnRectID].Selected;
                int int_interval = shedule_column_grid[nOldBgnRectID].interval_min;
                int int_brush_index = shedule_column_grid[nOldBgnRectID].brush_index;

                //-------------------------------------------------------------

                foreach (FSRectangle item in shedule_column_grid)
                {
                    // Only cells that were in the old range but not in the new one are emptied.
                    // Cells outside both ranges keep their state.
                    if ((nOldBgnRectID <= item.Index) && (item.Index <= nOldEndRectID))
                    {
                        if ((item.Index < nBgnRectID) || (nEndRectID < item.Index))
                        {
                            item.Selected = RECT_MODE.UNDEFINED;
                            item.Fill = ( type == schedule_type.GPS ) ? _nodata_rect_brush : _bt_nodata_rect_brush;
                            item.interval_min = -1;
                            item.brush_index = -1;
                        }
                    }
                }

                //-------------------------------------------------------------

                foreach (FSRectangle item in shedule_column_grid)
                {
                    if ((nBgnRectID <= item.Index) && (item.Index <= nEndRectID))
                    {
                        item.Selected = (RECT_MODE) rect_mode;
                        item.Fill = ( type == schedule_type.GPS ) ? _drag_sel_rect_brush : _bt_drag_sel_rect_brush;;
                        item.interval_min = int_interval;
                        item.brush_index = int_brush_index;
                    }
                }

                //-------------------------------------------------------------
                UpdateScheduleGrid(type, nGridID, shedule_column_grid);
            }
        }

        /// <summary>
        /// Ends a drag. The final range is marked HAS_DATA with the drag brush, then the shared end
        /// step repaints, clears snapshots and renumbers the periods.
        /// </summary>
        public void ScheduleDragFinish(schedule_type type, int nGridID, int nBgnRectID, int nEndRectID)
        {
            if (nBgnRectID > nEndRectID)
            {
                int tmp_rect_id = nBgnRectID;
                nBgnRectID = nEndRectID;
                nEndRectID = tmp_rect_id;
            }

            Log.DebugFormat("TRACE", "ScheduleDragFinish() ... GRID:{0} - {1}~{2}",
                                nGridID, nBgnRectID, nEndRectID);
            //-------------------------------------------------------------
            List<FSRectangle> shedule_column_grid = new List<FSRectangle>(GetScheduleGridRectList(type, nGridID));
            if ( shedule_column_grid != null )
            {
                foreach (FSRectangle item in shedule_column_grid)
                {
                    if ((nBgnRectID <= item.Index) && (item.Index <= nEndRectID))
                    {
                        item.Selected = RECT_MODE.HAS_DATA;
                        item.Fill = ( type == schedule_type.GPS ) ? _drag_sel_rect_brush : _bt_drag_sel_rect_brush;;
                    }
                }

                //-------------------------------------------------------------
                _ScheduleDragEndProc(type, nGridID, shedule_column_grid);
            }
        }

        /// <summary>
        /// Cancels a drag. Every cell holding data or a selection becomes plain HAS_DATA in its
        /// period color, every other cell is fully emptied, and the shared end step runs.
        /// </summary>
        public void ScheduleDragTerminate(schedule_type type, int nGridID)
        {
            Log.DebugFormat("TRACE", "ScheduleDragTerminate() ... GRID:{0}", nGridID);
            //-------------------------------------------------------------

            List<FSRectangle> shedule_column_grid = new List<FSRectangle>(GetScheduleGridRectList(type, nGridID));
            if ( shedule_column_grid != null )
            {
                foreach (FSRectangle item in shedule_column_grid)
                {
                    if ((item.Selected == RECT_MODE.HAS_DATA) || (item.Selected == RECT_MODE.SELECTED))
                    {
                        item.Selected = RECT_MODE.HAS_DATA;
                        if ( type == schedule_type.GPS )
                        {
                            if ((type == schedule_type.GPS) && (DEV_IS_G2S_G6S))
                            {
                                item.Fill = ( item.brush_index < 0 ) ? _nodata_rect_brush : _G2S_data_rect_brush_arr[item.brush_index];
                            }
                            else
                            {
                                item.Fill = _data_rect_brush;
                            }
                        }
                        else
                        {
                            item.Fill = _bt_data_rect_brush;
                        }
                    }
                    else
                    {
                        item.Selected = RECT_MODE.UNDEFINED;
                        item.Fill = ( type == schedule_type.GPS ) ? _nodata_rect_brush : _bt_nodata_rect_brush;
                        item.interval_min = -1;
                        item.brush_index = -1;
                    }
                }

                //-------------------------------------------------------------
                _ScheduleDragEndProc(type, nGridID, shedule_column_grid);
            }
        }

        /// <summary>
        /// Shared end of a drag. It replaces the column contents, discards all snapshots of this
        /// schedule type so a later resize cannot reuse them, and recomputes the periods, which
        /// renumbers colors and paints unused cells.
        /// </summary>
        private void _ScheduleDragEndProc(schedule_type type, int nGridID, List<FSRectangle> shedule_column_grid_new)
        {
            Log.DebugFormat("TRACE", "ScheduleDragTerminate() ... GRID:{0}", nGridID);
            //-------------------------------------------------------------

            UpdateScheduleGrid(type, nGridID, shedule_column_grid_new);

            if ( type == schedule_type.GPS )
            {
                //-------------------------------------------------------------
                ScheduleGrid1_RectList_BAK = null;
                ScheduleGrid2_RectList_BAK = null;
                ScheduleGrid3_RectList_BAK = null;
                ScheduleGrid4_RectList_BAK = null;
                ScheduleGrid5_RectList_BAK = null;
                ScheduleGrid6_RectList_BAK = null;
                ScheduleGrid7_RectList_BAK = null;
            }
            else
            {
                BT_ScheduleGrid1_RectList_BAK = null;
                BT_ScheduleGrid2_RectList_BAK = null;
                BT_ScheduleGrid3_RectList_BAK = null;
                BT_ScheduleGrid4_RectList_BAK = null;
                BT_ScheduleGrid5_RectList_BAK = null;
                BT_ScheduleGrid6_RectList_BAK = null;
                BT_ScheduleGrid7_RectList_BAK = null;
            }

            //-------------------------------------------------------------

            GetTimePeriodAndSelectList(type, nGridID, -1);
            _DumpAllScheduleData(type, nGridID);
        }

        /// <summary>
        /// Highlights the range about to be deleted with the delete brush. The range is not
        /// reordered here, so a begin index greater than the end index matches no cells.
        /// </summary>
        public void ScheduleDeleteStart(schedule_type type, int nGridID, int nBgnRectID, int nEndRectID)
        {
            Log.DebugFormat("TRACE", "ScheduleDeleteStart() ... GRID:{0} - {1}~{2}",
                                nGridID, nBgnRectID, nEndRectID);

            List<FSRectangle> shedule_column_grid = new List<FSRectangle>(GetScheduleGridRectList(type, nGridID));
            if ( shedule_column_grid != null )
            {
                foreach (FSRectangle item in shedule_column_grid)
                {
                    if ((nBgnRectID <= item.Index) && (item.Index <= nEndRectID))
                    {
                        item.Selected = RECT_MODE.HAS_DATA;
                        item.Fill = ( type == schedule_type.GPS ) ? _delete_sel_rect_brush : _bt_delete_sel_rect_brush;;
                    }
                }

                UpdateScheduleGrid(type, nGridID, shedule_column_grid);
            }
        }

        /// <summary>
        /// Deletes a range. Its cells lose mode, interval and color index, then the periods are
        /// recomputed, so the remaining periods are renumbered.
        /// </summary>
        public void ScheduleDeleteFinish(schedule_type type, int nGridID, int nBgnRectID, int nEndRectID)
        {
            if (nBgnRectID > nEndRectID)
            {
                int tmp_rect_id = nBgnRectID;
                nBgnRectID = nEndRectID;
                nEndRectID = tmp_rect_id;
            }

            Log.DebugFormat("TRACE", "ScheduleDeleteFinish() ... GRID: [{0}] - {1}~{2}",
                                nGridID, nBgnRectID, nEndRectID);

            List<FSRectangle> shedule_column_grid = new List<FSRectangle>(GetScheduleGridRectList(type, nGridID));
            if ( shedule_column_grid != null )
            {
                foreach (FSRectangle item in shedule_column_grid)
                {
                    if ((nBgnRectID <= item.Index) && (item.Index <= nEndRectID))
                    {
                        item.Selected = RECT_MODE.UNDEFINED;
                        item.Fill = ( type == schedule_type.GPS ) ? _nodata_rect_brush : _bt_nodata_rect_brush;
                        item.interval_min = -1;
                        item.brush_index = -1;
                    }
                }

                //-------------------------------------------------------------
                UpdateScheduleGrid(type, nGridID, shedule_column_grid);
                //-------------------------------------------------------------
                GetTimePeriodAndSelectList(type, nGridID, -1);
            }
        }

        /// <summary>
        /// Cancels a delete. Cells in the range go back to HAS_DATA with their period color,
        /// undoing the delete highlight.
        /// </summary>
        public void ScheduleDeleteTerminate(schedule_type type, int nGridID, int nBgnRectID, int nEndRectID)
        {
            if (nBgnRectID > nEndRectID)
            {
                int tmp_rect_id = nBgnRectID;
                nBgnRectID = nEndRectID;
                nEndRectID = tmp_rect_id;
            }

            Log.DebugFormat("TRACE", "ScheduleDeleteTerminate() ... GRID: [{0}] - {1}~{2}",
                                nGridID, nBgnRectID, nEndRectID);

            List<FSRectangle> shedule_column_grid = new List<FSRectangle>(GetScheduleGridRectList(type, nGridID));
            if ( shedule_column_grid != null )
            {
                foreach (FSRectangle item in shedule_column_grid)
                {
                    if ((nBgnRectID <= item.Index) && (item.Index <= nEndRectID))
                    {
                        item.Selected = RECT_MODE.HAS_DATA;
                        if ( type == schedule_type.GPS )
                        {
                            if ((type == schedule_type.GPS) && (DEV_IS_G2S_G6S))
                            {
                                item.Fill = ( item.brush_index < 0 ) ? _nodata_rect_brush : _G2S_data_rect_brush_arr[item.brush_index];
                            }
                            else
                            {
                                item.Fill = _data_rect_brush;
                            }
                        }
                        else
                        {
                            item.Fill = _bt_data_rect_brush;
                        }
                    }
                }

                //-------------------------------------------------------------
                UpdateScheduleGrid(type, nGridID, shedule_column_grid);
                GetTimePeriodAndSelectList(type, nGridID, -1);
            }
        }

        /// <summary>
        /// Clears and refills the bound collection so the view receives change notifications. A
        /// null list leaves the column untouched.
        /// </summary>
        private void UpdateScheduleGrid(schedule_type type, int nGridID, List<FSRectangle> new_shedule_column_grid)
        {
            if (new_shedule_column_grid == null)
                return;

            ObservableCollection<FSRectangle> _grid_RectList = GetScheduleGridRectList(type, nGridID);

            _grid_RectList.Clear();
            foreach (FSRectangle item in new_shedule_column_grid)
            {
                _grid_RectList.Add(item);
            }
        }

        /// <summary>
        /// Repaints one column for an enabled or disabled schedule and sets each cell's IsEnable.
        /// Cells without data keep their fill, and every cell is told to refresh.
        /// </summary>
        public void _enable_schedule_items(schedule_type type, int nGridID, bool bEnable)
        {
            ObservableCollection<FSRectangle> _grid_RectList = GetScheduleGridRectList(type, nGridID);

            if ( type == schedule_type.GPS )
            {
                foreach (FSRectangle item in _grid_RectList)
                {
                    if (item.Selected == RECT_MODE.HAS_DATA)
                    {
                        if ((type == schedule_type.GPS) && (DEV_IS_G2S_G6S))
                        {
                            if ( bEnable )
                                item.Fill = ( item.brush_index < 0 ) ? _nodata_rect_brush : _G2S_data_rect_brush_arr[item.brush_index];
                            else
                                item.Fill = _disable_data_rect_brush;
                        }
                        else
                        {
                            item.Fill = (bEnable) ? _data_rect_brush : _disable_data_rect_brush;
                        }
                    }
                    else if (item.Selected == RECT_MODE.SELECTED)
                    {
                        item.Fill = (bEnable) ? _last_sel_rect_brush : _disable_data_rect_brush;
                    }
                    item.IsEnable = bEnable;
                    item.InvokePropertyModify();
                }
            }
            else
            {
                foreach (FSRectangle item in _grid_RectList)
                {
                    if (item.Selected == RECT_MODE.HAS_DATA)
                    {
                        item.Fill = (bEnable) ? _bt_data_rect_brush : _bt_disable_data_rect_brush;
                    }
                    else if (item.Selected == RECT_MODE.SELECTED)
                    {
                        item.Fill = (bEnable) ? _bt_last_sel_rect_brush : _bt_disable_data_rect_brush;
                    }
                    item.IsEnable = bEnable;
                    item.InvokePropertyModify();
                }
            }
        }


        /// <summary>
        /// Hit test for the top 1/divide of a cell, the zone that resizes a range upward. A cell 12
        /// high with divide 4 yields a top band 3 high.
        /// </summary>
        public bool InUpResizeRectObj(FSRectangle rectObj, Point pt, int divide)
        {
            double _height = rectObj.my_rect.Height / divide;
            Rect _my_rect = new Rect(rectObj.my_rect.X, rectObj.my_rect.Y, rectObj.my_rect.Width, _height);
            return _my_rect.Contains(pt);
        }

        /// <summary>
        /// Bottom band of the same height, used for resizing downward.
        /// </summary>
        public bool InDownResizeRectObj(FSRectangle rectObj, Point pt, int divide)
        {
            double _height = rectObj.my_rect.Height / divide;
            Rect _my_rect = new Rect(rectObj.my_rect.X, rectObj.my_rect.Y + (rectObj.my_rect.Height - _height), rectObj.my_rect.Width, _height);
            return _my_rect.Contains(pt);
        }


        /// <summary>
        /// Index-based form of GetScheduleSelTimeRange. nRectID must be a valid cell index of that
        /// column.
        /// </summary>
        public ValueTuple<FSRectangle, FSRectangle, FSRectangle, int, int> GetSelTimeRange(schedule_type type, int nGridID, int nRectID)
        {
            ObservableCollection<FSRectangle> _grid_RectList = GetScheduleGridRectList(type, nGridID);

            return GetScheduleSelTimeRange(type, nGridID, _grid_RectList[nRectID]);
        }

        /// <summary>
        /// For the touched cell it returns the cell, the first and last cells of its range, and the
        /// indexes bounding how far that range may grow (-1 and the cell count when unbounded). It
        /// also writes the range text into the tooltip description of every cell in the range.
        /// </summary>
        public ValueTuple<FSRectangle, FSRectangle, FSRectangle, int, int> GetScheduleSelTimeRange(schedule_type type, int nGridID, FSRectangle rectObj)
        {
            int schedBgnIdx = -1;
            int schedRectCount = (type == schedule_type.GPS) ? SCHEDULE_RECT_TOTAL_COUNT : BT_SCHEDULE_RECT_TOTAL_COUNT;
            int schedEndIdx = schedRectCount;
            FSRectangle ptrOriginBgnRectObj = rectObj;
            FSRectangle ptrOriginEndRectObj = rectObj;

            ObservableCollection<FSRectangle> _grid_RectList = GetScheduleGridRectList(type, nGridID);

            if (_grid_RectList == null || rectObj == null)
            {
                return new ValueTuple<FSRectangle, FSRectangle, FSRectangle, int, int>(rectObj, ptrOriginBgnRectObj, ptrOriginEndRectObj, schedBgnIdx, schedEndIdx);
            }

            rectObj.Description = "";

            bool _is_sel_rect;

            // 20200625: for G2S and G6S series
            if ( (type == schedule_type.GPS) && (DEV_IS_G2S_G6S) )
            {
                // On G2S/G6S GPS grids a range is a run of cells sharing the touched cell's color
                // index. Cells without a period (index below 0) give a one-cell range.
                _is_sel_rect = (rectObj.Selected == RECT_MODE.HAS_DATA) || (rectObj.Selected == RECT_MODE.SELECTED);
                if (_is_sel_rect)
                {
                    rectObj.Description = "# ";
                    int selMode = rectObj.brush_index;
                    if (selMode >= 0)
                    {
                        // Walks up while the color index matches, moving the range start. At the
                        // first differing cell the bound becomes that cell, or, if it is empty,
                        // the nearest earlier cell of any period, or -1 when none exists.
                        for (int i = rectObj.Index - 1; i > schedBgnIdx; --i)
                        {
                            if (_grid_RectList[i].brush_index != selMode)
                            {
                                schedBgnIdx = i;
                                if (_grid_RectList[i].Selected == RECT_MODE.UNDEFINED)
                                {
                                    --i;
                                    for (; i >= 0; --i)
                                    {
                                        if ((_grid_RectList[i].Selected == RECT_MODE.HAS_DATA) || (_grid_RectList[i].Selected == RECT_MODE.SELECTED))
                                        {
                                            schedBgnIdx = i;
                                            break;
                                        }
                                    }
                                    if (i >= 0)
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        schedBgnIdx = -1;
                                        break;
                                    }
                                }
                                break;
                            }

                            // Reached only while the previous cell still matches, so the range
                            // start moves up one cell at a time.
                            ptrOriginBgnRectObj = _grid_RectList[i];
                        }

                        selMode = rectObj.brush_index;
                        // Mirror walk downward. The bound becomes the next cell of another period,
                        // or the cell count when no later period exists.
                        for (int i = rectObj.Index + 1; i < schedRectCount; ++i)
                        {
                            if (_grid_RectList[i].brush_index != selMode)
                            {
                                schedEndIdx = i;
                                if (_grid_RectList[i].Selected == RECT_MODE.UNDEFINED)
                                {
                                    ++i;
                                    for (; i < schedRectCount; ++i)
                                    {
                                        if ((_grid_RectList[i].Selected == RECT_MODE.HAS_DATA) || (_grid_RectList[i].Selected == RECT_MODE.SELECTED))
                                        {
                                            schedEndIdx = i;
                                            break;
                                        }
                                    }
                                    if (i != schedRectCount)
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        schedEndIdx = schedRectCount;
                                        break;
                                    }
                                }
                                break;
                            }

                            ptrOriginEndRectObj = _grid_RectList[i];
                        }
                    }
                }
            }
            else
            {
                // Other grids have no color runs. A range is any unbroken block of data or
                // selected cells, and its bounds stay at -1 and the cell count.
                _is_sel_rect = (rectObj.Selected == RECT_MODE.HAS_DATA) || (rectObj.Selected == RECT_MODE.SELECTED);
                if (_is_sel_rect)
                {
                    rectObj.Description = "# ";
                    for (int i = rectObj.Index - 1; i > schedBgnIdx; --i)
                    {
                        if (_grid_RectList[i].Selected == RECT_MODE.UNDEFINED)
                        {
                            break;
                        }
                        ptrOriginBgnRectObj = _grid_RectList[i];
                    }

                    for (int i = rectObj.Index + 1; i < schedEndIdx; ++i)
                    {
                        if (_grid_RectList[i].Selected == RECT_MODE.UNDEFINED)
                        {
                            break;
                        }
                        ptrOriginEndRectObj = _grid_RectList[i];
                    }
                }
            }

            // Text for the range, for example cells 4 to 7 give "02:00~04:00". Selected ranges are
            // wrapped as "# 02:00~04:00 #".
            var tmp = _GetTimeInfo(type, nGridID, ptrOriginBgnRectObj.Index, ptrOriginEndRectObj.Index);
            string _szTime = tmp.Item2;

            rectObj.Description += _szTime;

            if (_is_sel_rect)
            {
                rectObj.Description += " #";

                // update all selected rect objects description
                for (int idx = ptrOriginBgnRectObj.Index; idx <= ptrOriginEndRectObj.Index; ++idx)
                {
                    // Every cell in the range gets the same tooltip text, so hovering any part of
                    // a range shows its full span.
                    _grid_RectList[idx].Description = rectObj.Description;
                }
            }
            rectObj.InvokeToolTip();

            return new ValueTuple<FSRectangle, FSRectangle, FSRectangle, int, int>(rectObj, ptrOriginBgnRectObj, ptrOriginEndRectObj, schedBgnIdx, schedEndIdx);
        }

        /// <summary>
        /// Scans one day column top to bottom and builds its list of periods (start and duration in
        /// minutes, in time order). It repaints and renumbers the cells as it goes. Only when
        /// nFindBrushID is 0 or more does it also return the cells of that color.
        /// </summary>
        public ValueTuple<List<GtSettings.TimePeriod>, List<FSRectangle>> GetTimePeriodAndSelectList(schedule_type type, int nGridID, int nFindBrushID = -1)
        {
            ObservableCollection<FSRectangle> _grid_RectList = GetScheduleGridRectList(type, nGridID);

            int _min_index;
            int _max_index;
            System.Windows.Media.Brush _data_brush;
            System.Windows.Media.Brush _unused_brush;

            if (type == schedule_type.GPS)
            {
                _min_index =  SCHEDULE_MIN_INDEX_BOUND;
                _max_index = SCHEDULE_MAX_INDEX_BOUND;
                _data_brush    = _data_rect_brush;
                _unused_brush  = _unused_rect_brush_gray;
            }
            else
            {
                _min_index =  BT_SCHEDULE_MIN_INDEX_BOUND;
                _max_index = BT_SCHEDULE_MAX_INDEX_BOUND;
                _data_brush    = _bt_data_rect_brush;
                _unused_brush  = _bt_unused_rect_brush_gray;
            }

            #region //Iterate All FSRectangle Blocks, List Ordered By Time Interval
            List<GtSettings.TimePeriod> dayTimePeriods = new List<GtSettings.TimePeriod>();
            List<FSRectangle> sel_rect_list = null;
            if ( _grid_RectList != null ) 
            {
                int _index = 0;
                int begin_range = -1;
                // A period opens when a run of data cells starts and closes at the first gap, at a
                // change of color index, or at the end of the day. Each cell adds 30 minutes.
                GtSettings.TimePeriod dayTL = new GtSettings.TimePeriod(GtSettings.TimeOrigin.DAY, 0, 0, new GtSettings.SchVariation());
                if ((type == schedule_type.GPS) && (DEV_IS_G2S_G6S))
                {
                    int nBrushIdx = -1;
                    for (int end_range = _min_index; end_range <= _max_index; ++end_range)
                    {
                        // G2S/G6S GPS cells with a color index start or extend a period. A change
                        // of index closes the previous period, so adjacent periods of different
                        // colors stay separate.
                        if (_grid_RectList[end_range].brush_index >= 0)
                        {
                            if (_grid_RectList[end_range].brush_index != nBrushIdx)
                            {
                                if (begin_range != -1)
                                {
                                    int end_time_min = dayTL.Start + dayTL.Duration;
                                    Log.DebugFormat("TRACE", "SEL-{0:D2}: {1:D2}~{2:D2} --> {3:D2}:{4:D2}~{5:D2}:{6:D2} ... {7} min.", 
                                                        _index, begin_range, end_range-1, dayTL.Start/60, dayTL.Start%60, end_time_min/60, end_time_min%60, 
                                                        dayTL.Duration);
                                    _index++;
                                    dayTimePeriods.Add(dayTL);
                                }

                                begin_range = end_range;
                                // The original index is kept for comparing the next cell, because
                                // this cell's index is rewritten below.
                                nBrushIdx = _grid_RectList[end_range].brush_index;
                                dayTL = new GtSettings.TimePeriod(GtSettings.TimeOrigin.DAY, 0, 0, 
                                                                 new GtSettings.SchVariation() { Interval = (_grid_RectList[end_range].interval_min * 60) });
                                dayTL.Start = begin_range * 30;
                                dayTL.Duration = 30;
                            }
                            else
                            {
                                dayTL.Duration = dayTL.Duration + 30;
                            }
                            
                            // Renumbers colors in time order. Cells of the first four periods get
                            // indexes 0 to 3, while cells of later periods get -1 and the unused
                            // brush. For example, indexes 2, 2, gap, 0 become 0, 0, gap, 1.
                            if (dayTimePeriods.Count() >= MaxPeriodDay)
                            {
                                _grid_RectList[end_range].brush_index = -1;
                                _grid_RectList[end_range].Fill = _unused_brush;
                            }
                            else
                            {
                                _grid_RectList[end_range].brush_index = dayTimePeriods.Count();
                                if ((type == schedule_type.GPS) && (DEV_IS_G2S_G6S))
                                {
                                    _grid_RectList[end_range].Fill = _G2S_data_rect_brush_arr[_grid_RectList[end_range].brush_index];
                                }
                                else
                                {
                                    _grid_RectList[end_range].Fill = _data_brush;
                                }
                            }
                            _grid_RectList[end_range].InvokePropertyModify();
                        }
                        else
                        {
                            // A cell without a color index ends any open period and is forced to
                            // UNDEFINED.
                            if (_grid_RectList[end_range].Selected != RECT_MODE.UNDEFINED)
                            {
                                _grid_RectList[end_range].Selected = RECT_MODE.UNDEFINED;
                            }

                            if (begin_range != -1)
                            {
                                int end_time_min = dayTL.Start + dayTL.Duration;
                                Log.DebugFormat("TRACE", "SEL-{0:D2}: {1:D2}~{2:D2} --> {3:D2}:{4:D2}~{5:D2}:{6:D2} ... {7} min.",
                                                    _index, begin_range, end_range-1, dayTL.Start/60, dayTL.Start%60, end_time_min/60, end_time_min%60,
                                                    dayTL.Duration);

                                _index++;
                                dayTimePeriods.Add(dayTL);
                            }
                            begin_range = -1;
                        }
                    }

                    if (begin_range != -1)
                    {
                        int end_time_min = dayTL.Start + dayTL.Duration;
                        Log.DebugFormat("TRACE", "SEL-{0:D2}: {1:D2}~{2:D2} --> {3:D2}:{4:D2}~{5:D2}:{6:D2} ... {7} min.", 
                                            _index, begin_range, _max_index, dayTL.Start/60, dayTL.Start%60, end_time_min/60, end_time_min%60,
                                            dayTL.Duration);

                        _index++;
                        dayTimePeriods.Add(dayTL);
                    }
                }
                else
                {
                    // Other grids use cell state only. HAS_DATA and SELECTED cells form periods,
                    // UNDEFINED cells close them, and cells from the fifth period onward are
                    // painted with the unused brush.
                    for (int end_range = _min_index; end_range <= _max_index; ++end_range)
                    {
                        if (_grid_RectList[end_range].Selected == RECT_MODE.HAS_DATA || _grid_RectList[end_range].Selected == RECT_MODE.SELECTED)
                        {
                            if (begin_range == -1)
                            { // time stamp starting point
                                begin_range = end_range;
                                dayTL.Start = begin_range * 30;
                                dayTL.Duration = 30;
                                // The color index is cleared on the first cell of each period
                                // only.
                                _grid_RectList[end_range].Fill = (dayTimePeriods.Count() < MaxPeriodDay) ? _data_brush : _unused_brush;
                                _grid_RectList[end_range].brush_index = -1;
                            }
                            else
                            {
                                dayTL.Duration = dayTL.Duration + 30;
                                _grid_RectList[end_range].Fill = (dayTimePeriods.Count() < MaxPeriodDay) ? _data_brush : _unused_brush;
                            }
                            _grid_RectList[end_range].InvokePropertyModify();
                        }
                        else if (_grid_RectList[end_range].Selected == RECT_MODE.UNDEFINED)
                        {
                            if (begin_range != -1)
                            {
                                int end_time_min = dayTL.Start + dayTL.Duration;
                                Log.DebugFormat("TRACE", "SEL-{0:D2}: {1:D2}~{2:D2} --> {3:D2}:{4:D2}~{5:D2}:{6:D2} ... {7} min.", 
                                                    _index, begin_range, end_range-1, dayTL.Start/60, dayTL.Start%60, end_time_min/60, end_time_min%60,
                                                    dayTL.Duration);

                                _index++;

                                dayTimePeriods.Add(dayTL);
                            }
                            begin_range = -1;
                        }
                    }

                    if (begin_range != -1)
                    {
                        int end_time_min = dayTL.Start + dayTL.Duration;
                        Log.DebugFormat("TRACE", "SEL-{0:D2}: {1:D2}~{2:D2} --> {3:D2}:{4:D2}~{5:D2}:{6:D2} ... {7} min.", 
                                            _index, begin_range, _max_index, dayTL.Start/60, dayTL.Start%60, end_time_min/60, end_time_min%60,
                                            dayTL.Duration);

                        _index++;
                        dayTimePeriods.Add(dayTL);
                    }
                }

                if (dayTimePeriods.Count() != 0)
                {
                    Log.DebugFormat("TRACE", "==> List<DayTimePeriod> count: {0}", dayTimePeriods.Count());
                }

                // Collects the cells of the requested color. The list stays null unless some cell
                // carries that index.
                if (nFindBrushID >= 0)
                {
                    foreach (FSRectangle item in _grid_RectList)
                    {
                        if (item.brush_index == nFindBrushID)
                        {
                            sel_rect_list = GetScheduleItemList(type, nGridID, nFindBrushID);
                        }
                    }
                }
            }
            #endregion

            return new ValueTuple<List<GtSettings.TimePeriod>, List<FSRectangle>>(dayTimePeriods, sel_rect_list);
        }

        /// <summary>
        /// Returns the cells carrying a given color index, in column order. A negative index
        /// returns an empty list.
        /// </summary>
        public List<FSRectangle> GetScheduleItemList(schedule_type type, int nGridID, int nFindBrushID)
        {
            ObservableCollection<FSRectangle> _grid_RectList = GetScheduleGridRectList(type, nGridID);

            List<FSRectangle> sel_rect_list = new List<FSRectangle>();
            if (nFindBrushID >= 0)
            {
                foreach (FSRectangle item in _grid_RectList)
                {
                    if (item.brush_index == nFindBrushID)
                    {
                        sel_rect_list.Add(item);
                    }
                }
            }

            return sel_rect_list;
        }
        
        /// <summary>
        /// Sums the period minutes over all seven days and compares the total with a full week.
        /// Because this recomputes periods, it also repaints and renumbers the cells.
        /// </summary>
        public bool IsScheduleEnableAllTimes(schedule_type type)
        {
            long iTotalTimes = 0;
            for (int _grid = 1; _grid <= 7; _grid++)
            {
                var tmp = GetTimePeriodAndSelectList(type, _grid, -1);
                List<GtSettings.TimePeriod> day_time_periods = tmp.Item1;

                foreach (GtSettings.TimePeriod item in day_time_periods)
                {
                    iTotalTimes = iTotalTimes + item.Duration;
                }
            }

            return ( iTotalTimes >= lTotalTimesWeek_Min );
        }

        /// <summary>
        /// Debug trace of one GPS column. Bluetooth columns and non-positive column numbers are
        /// skipped.
        /// </summary>
        public void _DumpAllScheduleData(schedule_type type, int grid)
        {
            if ((type != schedule_type.GPS) || (grid <= 0))
                return;

            ObservableCollection<FSRectangle> _grid_RectList = GetScheduleGridRectList(type, grid);
            foreach (FSRectangle _item in _grid_RectList)
            {
                _DumpScheduleData(grid, _item);
            }
        }

        /// <summary>
        /// Logs one cell with its state, description, interval and the name of the brush it uses.
        /// Brushes are matched by Equals against this class's own brush fields, and an unmatched
        /// fill or empty cell logs "xxx".
        /// </summary>
        private void _DumpScheduleData(int nGrid, FSRectangle item)
        {
            string _fill   = "xxx";
            string _selected = "xxx";
            
            if (item.Selected != RECT_MODE.UNDEFINED)
            {
                if (DEV_IS_G2S_G6S)
                {
                    if (item.Fill.Equals(_disable_data_rect_brush))
                        _fill = "_disable_data_rect_brush";
                    else if (item.Fill.Equals(_drag_sel_rect_brush))
                        _fill = "_drag_sel_rect_brush";
                    else if (item.Fill.Equals(_last_sel_rect_brush))
                        _fill = "_last_sel_rect_brush";
                    else if (item.Fill.Equals(_data_rect_brush))
                        _fill = "_data_rect_brush";
                    else if (item.Fill.Equals(_G2S_data_rect_brush_arr[0]))
                        _fill = "_G2S_data_rect_brush_arr[0]";
                    else if (item.Fill.Equals(_G2S_data_rect_brush_arr[1]))
                        _fill = "_G2S_data_rect_brush_arr[1]";
                    else if (item.Fill.Equals(_G2S_data_rect_brush_arr[2]))
                        _fill = "_G2S_data_rect_brush_arr[2]";
                    else if (item.Fill.Equals(_G2S_data_rect_brush_arr[3]))
                        _fill = "_G2S_data_rect_brush_arr[3]";
                    else if (item.Fill.Equals(_delete_sel_rect_brush))
                        _fill = "_delete_sel_rect_brush";
                    else if (item.Fill.Equals(_unused_rect_brush_gray))
                        _fill = "_unused_rect_brush_gray";
                }
                else
                {
                    if (item.Fill.Equals(_disable_data_rect_brush))
                        _fill = "_disable_data_rect_brush";
                    else if (item.Fill.Equals(_drag_sel_rect_brush))
                        _fill = "_drag_sel_rect_brush";
                    else if (item.Fill.Equals(_last_sel_rect_brush))
                        _fill = "_last_sel_rect_brush";
                    else if (item.Fill.Equals(_data_rect_brush))
                        _fill = "_data_rect_brush";
                    else if (item.Fill.Equals(_delete_sel_rect_brush))
                        _fill = "_delete_sel_rect_brush";
                    else if (item.Fill.Equals(_unused_rect_brush_gray))
                        _fill = "_unused_rect_brush_gray";
                }

                if (item.Selected == RECT_MODE.SELECTED)
                    _selected = "SELECTED";
                else if (item.Selected == RECT_MODE.HAS_DATA)
                    _selected = "HAS_DATA";
            }

            // A blank trace line separates runs of cells whose state or interval differs from the
            // cell logged just before.
            if (prevSelected != item.Selected || prevLogInterval != item.interval_min )
            {
                Log.DebugFormat("TRACE", "");
                prevSelected = item.Selected;
                prevLogInterval = item.interval_min;

            }
            if (item.Selected == RECT_MODE.HAS_DATA || item.Selected == RECT_MODE.SELECTED)
            {
                Log.DebugFormat("TRACE", "Grid:{0}-[{1}], brush_index:{2} --> {3} \"{4}\" BRUSH: {5} (interval:{6} min)",
                                   nGrid, item.Index, item.brush_index, _selected, item.Description, _fill, item.interval_min);
            }
        }


        /// <summary>
        /// Clears the seven day labels of one schedule and raises their notifications through
        /// InvokeSelectTime.
        /// </summary>
        public void ClearSelectTimeRange(schedule_type type)
        {
            if (type == schedule_type.GPS)
            {
                ScheduleGrid1_Time = "";
                ScheduleGrid2_Time = "";
                ScheduleGrid3_Time = "";
                ScheduleGrid4_Time = "";
                ScheduleGrid5_Time = "";
                ScheduleGrid6_Time = "";
                ScheduleGrid7_Time = "";
            }
            else
            {
                BT_ScheduleGrid1_Time = "";
                BT_ScheduleGrid2_Time = "";
                BT_ScheduleGrid3_Time = "";
                BT_ScheduleGrid4_Time = "";
                BT_ScheduleGrid5_Time = "";
                BT_ScheduleGrid6_Time = "";
                BT_ScheduleGrid7_Time = "";
            }

            InvokeSelectTime(type);
        }

        /// <summary>
        /// Returns the localized day name for the column and the time text for a cell range. Range
        /// 13 to 14 gives "06:30~07:30", since the end is the end cell's start plus 30 minutes. A
        /// column outside 1..7 gives a null day name.
        /// </summary>
        private ValueTuple<string, string> _GetTimeInfo(schedule_type type, int grid_id, int bgn_rect_id, int end_rect_id)
        {
            int min = (bgn_rect_id * 30) % 60;
            int hour = ((bgn_rect_id * 30) - min) / 60;
            int min_end = ((end_rect_id * 30) + 30) % 60;
            int hour_end = (((end_rect_id * 30) + 30) - min_end) / 60;

            string _szTime = string.Format("{0:D2}:{1:D2}~{2:D2}:{3:D2}", hour, min, hour_end, min_end);

            string _dayOfWeek = null;
            if ( ( type == schedule_type.GPS ) || ( type == schedule_type.BT ) )
            {
                switch (grid_id)
                {
                    case(1): 
                        _dayOfWeek = App.L10String("dlgHWSettingSunday");
                        break;
                    case(2): 
                        _dayOfWeek = App.L10String("dlgHWSettingMonday");
                        break;
                    case(3): 
                        _dayOfWeek = App.L10String("dlgHWSettingTuesday");
                        break;
                    case(4): 
                        _dayOfWeek = App.L10String("dlgHWSettingWednesday");
                        break;
                    case(5): 
                        _dayOfWeek = App.L10String("dlgHWSettingThursday");
                        break;
                    case(6): 
                        _dayOfWeek = App.L10String("dlgHWSettingFriday");
                        break;
                    case(7): 
                        _dayOfWeek = App.L10String("dlgHWSettingSaturday");
                        break;
                }
            }

            return new ValueTuple<string, string>(_dayOfWeek, _szTime);
        }

        /// <summary>
        /// Shows the time text for a range in its day label. For GPS it also fills the range label
        /// and log fields from the first cell's interval and can mark the range as the current
        /// selection. A -1 argument clears the range label instead.
        /// </summary>
        public void UpdateSelectTimeInfo(schedule_type type, int nGridID, int nBgnRectID, int nEndRectID, bool bUpdateSelectedMode = false)
        {
            if (nGridID == -1 || nBgnRectID == -1 || nEndRectID == -1)
            {
                ScheduleItemTimeRange = " ";
                InvokePropertyChanged("ScheduleItemTimeRange");
                return;
            }

            if (nBgnRectID > nEndRectID)
            {
                int tmp_rect_id = nBgnRectID;
                nBgnRectID = nEndRectID;
                nEndRectID = tmp_rect_id;
            }

            ObservableCollection<FSRectangle> _grid_RectList = GetScheduleGridRectList(type, nGridID);
            FSRectangle _bgn_rectObj = _grid_RectList[nBgnRectID];
            FSRectangle _end_rectObj = _grid_RectList[nEndRectID];

            // The first cell's interval stands for the whole range.
            int nLogInterval = _bgn_rectObj.interval_min;

            var tmp = _GetTimeInfo(type, nGridID, _bgn_rectObj.Index, _end_rectObj.Index);
            string _dayOfWeek = tmp.Item1;
            string _szTime    = tmp.Item2;

            if ( type == schedule_type.GPS )
            {
                switch (nGridID)
                {
                    case (1): ScheduleGrid1_Time = _szTime; break;
                    case (2): ScheduleGrid2_Time = _szTime; break;
                    case (3): ScheduleGrid3_Time = _szTime; break;
                    case (4): ScheduleGrid4_Time = _szTime; break;
                    case (5): ScheduleGrid5_Time = _szTime; break;
                    case (6): ScheduleGrid6_Time = _szTime; break;
                    case (7): ScheduleGrid7_Time = _szTime; break;
                }
                ScheduleItemTimeRange = string.Format("{0}  {1}", _dayOfWeek, _szTime);
                // Hour is set before minutes, and each setter pushes its value into SELECTED
                // cells. An interval of 90 sets hour 1 and minutes 30, and the cells keep 60
                // because a non-zero hour wins.
                ScheduleItemLogHourValue = nLogInterval / 60;
                ScheduleItemLogMinValue  = nLogInterval % 60;
                // 20200625: for G2S and G6S series
                Log.DebugFormat("TRACE", "UpdateSelectTimeInfo() --> Time Period ... {0} (interval:{1} min.)", ScheduleItemTimeRange, nLogInterval);

                if (bUpdateSelectedMode)
                {
                    // The selection is kept only on G2S/G6S. Other models just repaint the cells.
                    ResetScheduleItemData(type, nGridID, DEV_IS_G2S_G6S, nBgnRectID, nEndRectID, _szTime);
                }
            }
            else
            {
                switch (nGridID)
                {
                    case (1): BT_ScheduleGrid1_Time = _szTime; break;
                    case (2): BT_ScheduleGrid2_Time = _szTime; break;
                    case (3): BT_ScheduleGrid3_Time = _szTime; break;
                    case (4): BT_ScheduleGrid4_Time = _szTime; break;
                    case (5): BT_ScheduleGrid5_Time = _szTime; break;
                    case (6): BT_ScheduleGrid6_Time = _szTime; break;
                    case (7): BT_ScheduleGrid7_Time = _szTime; break;
                }
            }


            InvokeSelectTime(type);
        }

        /// <summary>
        /// GPS only. It turns every SELECTED cell of the week back into HAS_DATA and repaints all
        /// cells. When a range is given and kept, it then marks that range SELECTED with its "#
        /// time #" text and the current interval, so at most one range is selected at a time.
        /// </summary>
        public void ResetScheduleItemData(schedule_type type, int nGridID, bool bKeepSelMode, int nBgnRectID = -1, int nEndRectID = -1, string description = "")
        {
            if ( type == schedule_type.GPS )
            {
                //-------------------------------------------------------------
                for (int _grid = 1; _grid <= 7; _grid++)
                {
                    var _grid_RectList = GetScheduleGridRectList(type, _grid);
                    foreach (FSRectangle item in _grid_RectList)
                    {
                        if (item.Selected == RECT_MODE.SELECTED)
                        {
                            item.Selected = RECT_MODE.HAS_DATA;

                            if ((type == schedule_type.GPS) && (DEV_IS_G2S_G6S))
                            {
                                item.Fill = ( item.brush_index < 0 ) ? _nodata_rect_brush : _G2S_data_rect_brush_arr[item.brush_index];
                            }
                            else
                            {
                                item.Fill = _data_rect_brush;
                            }
                        }
                        else if (item.Selected == RECT_MODE.HAS_DATA)
                        {
                            if ((type == schedule_type.GPS) && (DEV_IS_G2S_G6S))
                            {
                                item.Fill = ( item.brush_index < 0 ) ? _nodata_rect_brush : _G2S_data_rect_brush_arr[item.brush_index];
                            }
                            else
                            {
                                item.Fill = _data_rect_brush;
                            }
                        }
                        else
                        {
                            item.Fill = _nodata_rect_brush;
                        }
                        item.InvokePropertyModify();
                    }
                }

                //-------------------------------------------------------------
                if (nGridID != -1 && bKeepSelMode && nBgnRectID != -1 && nEndRectID != -1)
                {
                    // A missing description is rebuilt from the range indexes.
                    var _grid_RectList = GetScheduleGridRectList(type, nGridID);

                    if (string.IsNullOrEmpty(description))
                    {
                        var tmp = _GetTimeInfo(type, nGridID, nBgnRectID, nEndRectID);
                        string _szTime = tmp.Item2;
                        description = _szTime;
                    }

                    for (int _rect_id = nBgnRectID; _rect_id <= nEndRectID; ++_rect_id)
                    {
                        FSRectangle rectObj = _grid_RectList[_rect_id];
                        rectObj.Selected = RECT_MODE.SELECTED;
                        rectObj.Description = string.Format("# {0} #", description);                            
                        rectObj.Fill = _last_sel_rect_brush;
                        rectObj.interval_min = (ScheduleItemLogHourValue != 0) ? (ScheduleItemLogHourValue * 60) : ScheduleItemLogMinValue;

                        rectObj.InvokePropertyModify();
                    }
                }

                // Refreshes PageSchedule_IsVisibleScheduleLogInterval, which shows the log row
                // only while a selection exists.
                InvokePropertyChanged("PageSchedule_IsVisibleScheduleLogInterval");
            }
        }


        /// <summary>
        /// Returns true as soon as any cell of the week holds data or a selection, and false for an
        /// empty schedule.
        /// </summary>
        public bool IsAnyScheduleRectExist(schedule_type type)
        {
            int _min_index;
            int _max_index;
            if (type == schedule_type.GPS)
            {
                _min_index = SCHEDULE_MIN_INDEX_BOUND;
                _max_index = SCHEDULE_MAX_INDEX_BOUND;
            }
            else
            {
                _min_index = BT_SCHEDULE_MIN_INDEX_BOUND;
                _max_index = BT_SCHEDULE_MAX_INDEX_BOUND;
            }

            for (int _grid = 1; _grid <= 7; _grid++)
            {
                ObservableCollection<FSRectangle> _grid_RectList = GetScheduleGridRectList(type, _grid);
                for (int _rect_id = _min_index; _rect_id <= _max_index; ++_rect_id)
                {
                    if ( ( _grid_RectList[_rect_id].Selected == RECT_MODE.HAS_DATA ) || 
                         ( _grid_RectList[_rect_id].Selected == RECT_MODE.SELECTED))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Maps a schedule type and a day column 1..7 to its cell collection. Any type other than
        /// GPS uses the Bluetooth columns, and a column outside 1..7 returns null.
        /// </summary>
        public ObservableCollection<FSRectangle> GetScheduleGridRectList(schedule_type type, int nGridID)
        {
            if ( type == schedule_type.GPS )
            {
                switch (nGridID)
                {
                    case 1: return ScheduleGrid1_RectList;
                    case 2: return ScheduleGrid2_RectList;
                    case 3: return ScheduleGrid3_RectList;
                    case 4: return ScheduleGrid4_RectList;
                    case 5: return ScheduleGrid5_RectList;
                    case 6: return ScheduleGrid6_RectList;
                    case 7: return ScheduleGrid7_RectList;
                }
            }
            else
            {
                switch (nGridID)
                {
                    case 1: return BT_ScheduleGrid1_RectList;
                    case 2: return BT_ScheduleGrid2_RectList;
                    case 3: return BT_ScheduleGrid3_RectList;
                    case 4: return BT_ScheduleGrid4_RectList;
                    case 5: return BT_ScheduleGrid5_RectList;
                    case 6: return BT_ScheduleGrid6_RectList;
                    case 7: return BT_ScheduleGrid7_RectList;
                }
            }

            return null;
        }
        #region shedule_column_grid_BackUp
        /// <summary>
        /// Snapshots one column for a drag. The snapshot list holds the same cell objects, not
        /// copies of them.
        /// </summary>
        private void _BackupScheduleGridRectList(schedule_type type, int nGridID)
        {
            if ( type == schedule_type.GPS )
            {
                switch (nGridID)
                {
                    case 1: ScheduleGrid1_RectList_BAK = new List<FSRectangle>(ScheduleGrid1_RectList); break;
                    case 2: ScheduleGrid2_RectList_BAK = new List<FSRectangle>(ScheduleGrid2_RectList); break;
                    case 3: ScheduleGrid3_RectList_BAK = new List<FSRectangle>(ScheduleGrid3_RectList); break;
                    case 4: ScheduleGrid4_RectList_BAK = new List<FSRectangle>(ScheduleGrid4_RectList); break;
                    case 5: ScheduleGrid5_RectList_BAK = new List<FSRectangle>(ScheduleGrid5_RectList); break;
                    case 6: ScheduleGrid6_RectList_BAK = new List<FSRectangle>(ScheduleGrid6_RectList); break;
                    case 7: ScheduleGrid7_RectList_BAK = new List<FSRectangle>(ScheduleGrid7_RectList); break;
                }
            }
            else
            {
                switch (nGridID)
                {
                    case 1: BT_ScheduleGrid1_RectList_BAK = new List<FSRectangle>(BT_ScheduleGrid1_RectList); break;
                    case 2: BT_ScheduleGrid2_RectList_BAK = new List<FSRectangle>(BT_ScheduleGrid2_RectList); break;
                    case 3: BT_ScheduleGrid3_RectList_BAK = new List<FSRectangle>(BT_ScheduleGrid3_RectList); break;
                    case 4: BT_ScheduleGrid4_RectList_BAK = new List<FSRectangle>(BT_ScheduleGrid4_RectList); break;
                    case 5: BT_ScheduleGrid5_RectList_BAK = new List<FSRectangle>(BT_ScheduleGrid5_RectList); break;
                    case 6: BT_ScheduleGrid6_RectList_BAK = new List<FSRectangle>(BT_ScheduleGrid6_RectList); break;
                    case 7: BT_ScheduleGrid7_RectList_BAK = new List<FSRectangle>(BT_ScheduleGrid7_RectList); break;
                }
            }

            // For GPS, taking the snapshot also drops the current range selection across the week
            // before the drag changes cells.
            if (type == schedule_type.GPS)
            {
                ResetScheduleItemData(type, -1, false);
            }
        }

        /// <summary>
        /// Returns a new list over the snapshot, or null when no drag snapshot exists for that
        /// column. ScheduleDragResize relies on that null to do nothing.
        /// </summary>
        private List<FSRectangle> _CopyScheduleGridRectListFmBackup(schedule_type type, int nGridID)
        {
            List<FSRectangle> shedule_column_grid_bkup = null;
            if ( type == schedule_type.GPS )
            {
                switch (nGridID)
                {
                    case 1: shedule_column_grid_bkup = ScheduleGrid1_RectList_BAK; break;
                    case 2: shedule_column_grid_bkup = ScheduleGrid2_RectList_BAK; break;
                    case 3: shedule_column_grid_bkup = ScheduleGrid3_RectList_BAK; break;
                    case 4: shedule_column_grid_bkup = ScheduleGrid4_RectList_BAK; break;
                    case 5: shedule_column_grid_bkup = ScheduleGrid5_RectList_BAK; break;
                    case 6: shedule_column_grid_bkup = ScheduleGrid6_RectList_BAK; break;
                    case 7: shedule_column_grid_bkup = ScheduleGrid7_RectList_BAK; break;
                }

            }
            else
            {
                switch (nGridID)
                {
                    case 1: shedule_column_grid_bkup = BT_ScheduleGrid1_RectList_BAK; break;
                    case 2: shedule_column_grid_bkup = BT_ScheduleGrid2_RectList_BAK; break;
                    case 3: shedule_column_grid_bkup = BT_ScheduleGrid3_RectList_BAK; break;
                    case 4: shedule_column_grid_bkup = BT_ScheduleGrid4_RectList_BAK; break;
                    case 5: shedule_column_grid_bkup = BT_ScheduleGrid5_RectList_BAK; break;
                    case 6: shedule_column_grid_bkup = BT_ScheduleGrid6_RectList_BAK; break;
                    case 7: shedule_column_grid_bkup = BT_ScheduleGrid7_RectList_BAK; break;
                }

            }

            if (shedule_column_grid_bkup == null)
                return null;

            // A fresh list lets callers reorder or replace entries without touching the stored
            // snapshot.
            return new List<FSRectangle>(shedule_column_grid_bkup);
        }
        #endregion
        /// <summary>
        /// Writes one day's periods into the outgoing settings. Each start in minutes is split into
        /// hour and minute (390 gives 6:30) and passed with duration and interval to SetPeriod.
        /// </summary>
        private void _modify_to_dev_setting_schedule(schedule_type type, int nGridID, GtSettings new_setting)
        {
            var tmp = GetTimePeriodAndSelectList(type, nGridID, -1);
            List<GtSettings.TimePeriod> day_time_periods = tmp.Item1;

            DayOfWeek dayOfWeek = periodType[nGridID-1];
            int _idx = 0;
            foreach (GtSettings.TimePeriod item in day_time_periods)
            {
                Log.DebugFormat("TRACE", "&&& SEL-{0}: --> {1:D2}:{2:D2} ... {3} min.", 
                                  _idx, item.Start/60, item.Start%60, item.Duration);
                _idx++;
                if ( type == schedule_type.GPS )
                {
                    new_setting.Feature0.Schedule.SetPeriod(dayOfWeek, item.Start / 60, item.Start % 60, item.Duration, item.Variation );
                }
                else
                {
                    new_setting.Feature4.BluetoothSchedule.SetPeriod(dayOfWeek, item.Start / 60, item.Start % 60, item.Duration, item.Variation );
                }
            }
        }


        /// <summary>
        /// Copies the secure text into an unmanaged Unicode buffer, builds a managed string from
        /// it, and zeroes and frees the buffer in finally, even when the copy fails.
        /// </summary>
        public string ToPlainString(SecureString secureStr)
        {
            IntPtr bstr = IntPtr.Zero;
            try
            {
                bstr = Marshal.SecureStringToGlobalAllocUnicode(secureStr);
                return Marshal.PtrToStringUni(bstr);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(bstr);
            }
        }

        /// <summary>
        /// Builds a SecureString one character at a time from plain text. An empty string gives an
        /// empty secure string.
        /// </summary>
        public SecureString ToSecureString(string plainStr)
        {
            SecureString secStr = new SecureString();
            secStr.Clear();
            foreach (char c in plainStr.ToCharArray())
            {
                secStr.AppendChar(c);
            }
            return secStr;
        }

        public bool IsEmpty(SecureString ss)
        {
            IntPtr valuePtr = IntPtr.Zero;
            try
            {
                valuePtr = Marshal.SecureStringToBSTR(ss);
                // A BSTR stores its length in bytes in the four bytes just before the text, so a
                // zero prefix means an empty string.
                int length = Marshal.ReadInt32(valuePtr, -4);
                if (length == 0) {
                    return true;
                } else {
                    return false;
                }
            }
            finally
            {
                if (valuePtr != IntPtr.Zero)
                    Marshal.ZeroFreeBSTR(valuePtr);
            }
        }

        public bool IsEqualTo(SecureString ss1, SecureString ss2)
        {
            IntPtr valuePtr1 = IntPtr.Zero;
            IntPtr valuePtr2 = IntPtr.Zero;

            try
            {
                valuePtr1 = Marshal.SecureStringToBSTR(ss1);
                valuePtr2 = Marshal.SecureStringToBSTR(ss2);
                // Compares the byte-length prefixes, then the bytes one by one. Both buffers are
                // zeroed and freed in finally on every return path.
                int length1 = Marshal.ReadInt32(valuePtr1, -4);
                int length2 = Marshal.ReadInt32(valuePtr2, -4);
                if (length1 == length2) {
                    for (int i=0; i<length1; i++) {
                        byte val1 = Marshal.ReadByte(valuePtr1, i);
                        byte val2 = Marshal.ReadByte(valuePtr2, i);
                        if (val1 != val2) {
                            return false;
                        }
                    }
                } else {
                    return false;
                }
                return true;
            } finally {
                if (valuePtr2 != IntPtr.Zero)
                    Marshal.ZeroFreeBSTR(valuePtr2);

                if (valuePtr1 != IntPtr.Zero)
                    Marshal.ZeroFreeBSTR(valuePtr1);
            }
        }
    }
}
