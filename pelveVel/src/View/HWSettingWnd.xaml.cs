/*
 * Edits an attached logger's hardware settings through HWSettingViewModel. The caller sets
 * m_Device before showing the window. OnLoaded unlocks a locked device through PasswordDlg, reads
 * the settings again from the device when it is open (falling back to those cached at attach),
 * and hands them to the view model, which fills the pages and the two schedule grids. The grids
 * are edited with the mouse: a left drag on an empty cell draws a block, on a block's edge it
 * resizes the block and inside it moves the block; a right click offers to delete the block.
 * OK runs UpdateDevice (alias, password token, SetSettingsAsync), or a settings reset through
 * ClearLogWnd when that box is ticked.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObreLin;
using ObreLin.Device;
using pelveVel.Model;
using pelveVel.ViewModel;

namespace pelveVel.View
{
    /// <summary>
    /// HWSettingWnd.xaml 的互動邏輯
    /// </summary>
    public partial class HWSettingWnd : Window
    {
        /// <summary>
        /// Must be assigned before the window is shown, because OnLoaded reads it without a null
        /// check.
        /// </summary>
        public GtDevice m_Device = null;

        public MessageBoxResult exit_result = MessageBoxResult.Cancel;

        // Size of one day column of a schedule grid, as laid out by ScheduleGridStyle.
        private const double SCHEDULE_GRID_WIDTH = 36;
        private const double SCHEDULE_GRID_HEIGHT = 336;

        private ScheduleLayoutInfo layout_info = new ScheduleLayoutInfo();
        private schedule_type drag_type;
        private schedule_type popmenu_type;
        private bool IsDeviceUpdating;

        private HWSettingViewModel ViewModel
        {
            get { return (HWSettingViewModel)DataContext; }
        }

        public HWSettingWnd()
        {
            InitializeComponent();

            // Work is deferred to Loaded so the caller can set m_Device between construction and
            // Show.
            Loaded += OnLoaded;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            Log.DebugFormat("APPLOG", "HWSettingWnd::OnLoaded()");

            if (m_Device.IsLocked)
            {
                var password_dlg = new PasswordDlg()
                {
                    Owner = this,
                    device = m_Device,
                    image_style = dialog_mode.HW_SETTING,
                    Title = $"{App.L10String("btnHWSettingTip")} - {App.L10String("dlgPassword")}",
                };
                password_dlg.ShowDialog();
                if (password_dlg.exit_result != MessageBoxResult.OK)
                {
                    Close();
                    return;
                }
            }

            var vm = new HWSettingViewModel();
            vm.m_Device = m_Device;
            vm.DeviceModel = m_Device.Model;
            vm.DeviceType = m_Device.DeviceInfo.Model.ToString();
            vm.DeviceID = m_Device.DeviceInfo.DeviceID;
            vm.DeviceName = string.IsNullOrEmpty(m_Device.DeviceInfo.Alias) ? m_Device.DeviceInfo.Name : m_Device.DeviceInfo.Alias;
            // Only the old models' settings format has no high-accuracy flag.
            vm.DEV_IS_HI_ACCURACY_ENABLE = !m_Device.Model.IsOldModel();

            // The zone saved by the last UpdateDevice, else the local one.
            var timezones = TimeZoneInfo.GetSystemTimeZones();
            AppDeviceInfo appinfo = App.Current.AppSettingProfile.GetAppDeviceInfo(vm.DeviceID, true);
            vm.TimeZoneItem = timezones.FirstOrDefault(tz => tz.DisplayName == appinfo.TimeZoneDisplayName)
                              ?? timezones.FirstOrDefault(tz => tz.Id == TimeZoneInfo.Local.Id) ?? TimeZoneInfo.Local;

            GtSettings settings = m_Device.Settings;
            if (m_Device.IsOpen)
            {
                var (status, dev_settings) = await m_Device.GetSettingsAsync();
                Log.DebugFormat("APPLOG", "HWSettingWnd::GetSettingsAsync() ... RESULT: {0}", status);
                if (status == GtStatus.ERR_NONE && dev_settings != null)
                    settings = dev_settings;
            }

            // A null value makes the view model report msgRdSettingError and keep nothing.
            vm.Settings = settings;
            if (settings == null)
            {
                Close();
                return;
            }

            // The battery boxes offer fixed steps; pick the highest step not above the device's value.
            vm.BatteryMediumItem = vm.itemBatteryMed[Math.Max(0, Array.FindIndex(vm.valueBatteryMed, v => v <= vm.GoodBatteryThreshold))];
            vm.BatteryLowItem = vm.itemBatteryLow[Math.Max(0, Array.FindIndex(vm.valueBatteryLow, v => v <= vm.MedBatteryThreshold))];

            vm.ResetAllScheduleContent(schedule_type.GPS, SCHEDULE_GRID_WIDTH, SCHEDULE_GRID_HEIGHT);
            vm.ResetAllScheduleContent(schedule_type.BT, SCHEDULE_GRID_WIDTH, SCHEDULE_GRID_HEIGHT);

            TimeZoneComboBox.ItemsSource = timezones;
            BatteryMediumComboBox.ItemsSource = vm.itemBatteryMed;
            BatteryLowComboBox.ItemsSource = vm.itemBatteryLow;

            Title = Title + ": " + vm.DeviceName;
            DataContext = vm;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Prevent closing while the settings are being written.
            if (IsDeviceUpdating)
                e.Cancel = true;
        }

        private async void OkBtn_Click(object sender, RoutedEventArgs e)
        {
            Log.D("APPLOG", "[ACTION] --> HWSettingWnd::OkBtn_Click()");

            if (ViewModel == null)
                return;

            if (ViewModel.IsResetToDefaultSetting)
            {
                var reset_dlg = new ClearLogWnd()
                {
                    Owner = this,
                    m_Device = m_Device,
                    bResetSetting = true,
                };
                reset_dlg.ShowDialog();
                exit_result = reset_dlg.exit_result;
                Close();
                return;
            }

            if (ViewModel.IsEnablePwd &&
                (ViewModel.IsEmpty(PwdEnterTxt.SecurePassword) || !ViewModel.IsEqualTo(PwdEnterTxt.SecurePassword, PwdConfirmTxt.SecurePassword)))
            {
                MessageBox.Show(App.L10String("msgMakeSurePassword"), Title, MessageBoxButton.OK);
                return;
            }

            if ((ViewModel.IsScheduleControl && !ViewModel.IsAnyScheduleRectExist(schedule_type.GPS)) ||
                (ViewModel.IsBT_ScheduleControl && !ViewModel.IsAnyScheduleRectExist(schedule_type.BT)))
            {
                MessageBox.Show(App.L10String("msgNoScheduleSegError"), Title, MessageBoxButton.OK);
                return;
            }

            IsDeviceUpdating = true;
            OkBtn.IsEnabled = false;
            CancelBtn.IsEnabled = false;
            UpdateMsg.Text = App.L10String("msgWaitUpdateSetting");

            bool ret = false;
            try
            {
                ret = await ViewModel.UpdateDevice(PwdEnterTxt.SecurePassword);
            }
            catch (Exception ex)
            {
                Log.DebugFormat("APPLOG", "@@@ UpdateDevice FAIL ({0})... @@@", ex.Message);
            }

            IsDeviceUpdating = false;
            OkBtn.IsEnabled = true;
            CancelBtn.IsEnabled = true;

            if (!ret)
            {
                UpdateMsg.Text = App.L10String("msgWrDevSettingError");
                return;
            }

            exit_result = MessageBoxResult.OK;
            if (ViewModel.IsClearDeviceLog_1 || ViewModel.IsClearDeviceLog_2)
            {
                var clear_dlg = new ClearLogWnd()
                {
                    Owner = this,
                    m_Device = m_Device,
                };
                clear_dlg.ShowDialog();
            }
            else
            {
                MessageBox.Show(App.L10String("msgUpdateSettingSuccess"), Title, MessageBoxButton.OK);
            }
            Close();
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            Log.D("APPLOG", "[ACTION] --> HWSettingWnd::CancelBtn_Click()");

            Close();
        }

        #region Schedule grids.
        /// <summary>
        /// Returns the schedule (GPS or Bluetooth), the day (1 = Sunday) and the half-hour cell
        /// under the mouse for one day column.
        /// </summary>
        private (schedule_type type, int grid_id, int rect_id, Point pt) HitScheduleGrid(object sender, MouseEventArgs e)
        {
            var column = (ItemsControl)sender;
            int grid_id = Convert.ToInt32(column.Tag);
            schedule_type type = ReferenceEquals(column.ItemsSource, ViewModel.GetScheduleGridRectList(schedule_type.GPS, grid_id)) ? schedule_type.GPS : schedule_type.BT;
            int count = (type == schedule_type.GPS) ? HWSettingViewModel.SCHEDULE_RECT_TOTAL_COUNT : HWSettingViewModel.BT_SCHEDULE_RECT_TOTAL_COUNT;

            Point pt = e.GetPosition(column);
            int rect_id = Math.Max(0, Math.Min(count - 1, (int)(pt.Y * count / SCHEDULE_GRID_HEIGHT)));
            return (type, grid_id, rect_id, pt);
        }

        private void ScheduleGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var (type, grid_id, rect_id, pt) = HitScheduleGrid(sender, e);
            var rect_list = ViewModel.GetScheduleGridRectList(type, grid_id);
            if (rect_list.Count == 0 || !rect_list[rect_id].IsEnable)
                return;

            var rect = rect_list[rect_id];
            int bgn_rect_id = rect_id;
            int end_rect_id = rect_id;

            // On an empty cell a new block is drawn from here; drag_rect_id is the fixed end.
            layout_info.cur_edit_mode = ScheduleEditType.RESIZE_MODE;
            layout_info.drag_rect_id = rect_id;
            if (rect.Selected != RECT_MODE.UNDEFINED)
            {
                var range = ViewModel.GetScheduleSelTimeRange(type, grid_id, rect);
                bgn_rect_id = range.Item2.Index;
                end_rect_id = range.Item3.Index;
                if (rect_id == bgn_rect_id && ViewModel.InUpResizeRectObj(range.Item2, pt, 3))
                    layout_info.drag_rect_id = end_rect_id;
                else if (rect_id == end_rect_id && ViewModel.InDownResizeRectObj(range.Item3, pt, 3))
                    layout_info.drag_rect_id = bgn_rect_id;
                else
                    layout_info.cur_edit_mode = ScheduleEditType.MOVE_MODE;     // drag_rect_id follows the mouse
            }

            // The block may grow or move up to its neighbours but not over them.
            int bound = bgn_rect_id - 1;
            while (bound >= 0 && rect_list[bound].Selected == RECT_MODE.UNDEFINED)
                bound--;
            layout_info.move_bound_bgn_rect_id = bound;
            bound = end_rect_id + 1;
            while (bound < rect_list.Count && rect_list[bound].Selected == RECT_MODE.UNDEFINED)
                bound++;
            layout_info.move_bound_end_rect_id = bound;

            // A new G2S/G6S block needs a brush index of its own, so it does not merge with a
            // neighbour; the view model renumbers the blocks when the drag ends.
            int init_brush_index = -1;
            if (type == schedule_type.GPS && ViewModel.DEV_IS_G2S_G6S && rect.Selected == RECT_MODE.UNDEFINED)
            {
                int up_brush = (layout_info.move_bound_bgn_rect_id >= 0) ? rect_list[layout_info.move_bound_bgn_rect_id].brush_index : -1;
                int down_brush = (layout_info.move_bound_end_rect_id < rect_list.Count) ? rect_list[layout_info.move_bound_end_rect_id].brush_index : -1;
                init_brush_index = Enumerable.Range(0, 3).First(b => b != up_brush && b != down_brush);
            }

            drag_type = type;
            layout_info.drag_grid_id = grid_id;
            layout_info.move_block_bgn_rect_id = bgn_rect_id;
            layout_info.move_block_end_rect_id = end_rect_id;
            ViewModel.ScheduleDragStart(type, grid_id, bgn_rect_id, end_rect_id, init_brush_index);

            ((ItemsControl)sender).CaptureMouse();
            e.Handled = true;
        }

        private void ScheduleGrid_MouseMove(object sender, MouseEventArgs e)
        {
            if (layout_info.cur_edit_mode == ScheduleEditType.NONE_MODE)
                return;

            var (type, grid_id, rect_id, _) = HitScheduleGrid(sender, e);
            if (type != drag_type || grid_id != layout_info.drag_grid_id)
                return;

            int min_rect_id = layout_info.move_bound_bgn_rect_id + 1;
            int max_rect_id = layout_info.move_bound_end_rect_id - 1;
            int bgn_rect_id, end_rect_id;
            if (layout_info.cur_edit_mode == ScheduleEditType.RESIZE_MODE)
            {
                rect_id = Math.Max(min_rect_id, Math.Min(max_rect_id, rect_id));
                bgn_rect_id = Math.Min(layout_info.drag_rect_id, rect_id);
                end_rect_id = Math.Max(layout_info.drag_rect_id, rect_id);
            }
            else
            {
                int offset = rect_id - layout_info.drag_rect_id;
                offset = Math.Max(min_rect_id - layout_info.move_block_bgn_rect_id, Math.Min(max_rect_id - layout_info.move_block_end_rect_id, offset));
                layout_info.drag_rect_id += offset;
                bgn_rect_id = layout_info.move_block_bgn_rect_id + offset;
                end_rect_id = layout_info.move_block_end_rect_id + offset;
            }

            if (bgn_rect_id == layout_info.move_block_bgn_rect_id && end_rect_id == layout_info.move_block_end_rect_id)
                return;

            ViewModel.ScheduleDragResize(type, grid_id, layout_info.move_block_bgn_rect_id, layout_info.move_block_end_rect_id, bgn_rect_id, end_rect_id);
            layout_info.move_block_bgn_rect_id = bgn_rect_id;
            layout_info.move_block_end_rect_id = end_rect_id;
        }

        private void ScheduleGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (layout_info.cur_edit_mode == ScheduleEditType.NONE_MODE)
                return;

            layout_info.cur_edit_mode = ScheduleEditType.NONE_MODE;
            ((ItemsControl)sender).ReleaseMouseCapture();

            ViewModel.ScheduleDragFinish(drag_type, layout_info.drag_grid_id, layout_info.move_block_bgn_rect_id, layout_info.move_block_end_rect_id);
            // Selects the block: its time range and, on G2S/G6S, its log interval are shown for editing.
            ViewModel.UpdateSelectTimeInfo(drag_type, layout_info.drag_grid_id, layout_info.move_block_bgn_rect_id, layout_info.move_block_end_rect_id, true);
            e.Handled = true;
        }

        private void ScheduleGrid_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            var (type, grid_id, rect_id, _) = HitScheduleGrid(sender, e);
            var rect_list = ViewModel.GetScheduleGridRectList(type, grid_id);
            if (layout_info.cur_edit_mode != ScheduleEditType.NONE_MODE || rect_list.Count == 0 ||
                !rect_list[rect_id].IsEnable || rect_list[rect_id].Selected == RECT_MODE.UNDEFINED)
                return;

            var range = ViewModel.GetScheduleSelTimeRange(type, grid_id, rect_list[rect_id]);
            popmenu_type = type;
            layout_info.popmenu_grid_id = grid_id;
            layout_info.popmenu_rect_id = rect_id;
            layout_info.popmenu_block_bgn_rect_id = range.Item2.Index;
            layout_info.popmenu_block_end_rect_id = range.Item3.Index;
            ViewModel.ScheduleDeleteStart(type, grid_id, layout_info.popmenu_block_bgn_rect_id, layout_info.popmenu_block_end_rect_id);

            var del_item = new MenuItem() { Header = App.L10String("btnHWSettingMenuDel") };
            del_item.Click += ScheduleDelete_Click;
            var menu = new ContextMenu() { PlacementTarget = (UIElement)sender };
            menu.Items.Add(del_item);
            menu.Closed += ScheduleMenu_Closed;
            menu.IsOpen = true;
            e.Handled = true;
        }

        private void ScheduleDelete_Click(object sender, RoutedEventArgs e)
        {
            // popmenu_rect_id set to -1 tells ScheduleMenu_Closed that the block is gone.
            layout_info.popmenu_rect_id = -1;
            ViewModel.ScheduleDeleteFinish(popmenu_type, layout_info.popmenu_grid_id, layout_info.popmenu_block_bgn_rect_id, layout_info.popmenu_block_end_rect_id);
            ViewModel.ClearSelectTimeRange(popmenu_type);
        }

        private void ScheduleMenu_Closed(object sender, RoutedEventArgs e)
        {
            if (layout_info.popmenu_rect_id == -1)
                return;

            layout_info.popmenu_rect_id = -1;
            ViewModel.ScheduleDeleteTerminate(popmenu_type, layout_info.popmenu_grid_id, layout_info.popmenu_block_bgn_rect_id, layout_info.popmenu_block_end_rect_id);
        }
        #endregion
    }
}
