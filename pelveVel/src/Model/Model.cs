/*
 * Holds waypoint and route helper records, per-device and per-route option records, and
 * SettingProfile, which is the only type with behaviour. The SettingProfile constructor writes a
 * defaulted file only when none exists. Loaded values come from Read, which deserializes a fresh
 * instance, clamps the cache percentage and resets the column layout of profiles below version 2;
 * the caller must keep the object Read returns. GetAppDeviceInfo, RemoveAppDeviceInfo and Save all
 * lock on AppDeviceInfoList, so device entries are not added or removed while the profile is being
 * serialized. SetDataIsRecentlyImported links database routes to stored route entries through the
 * text key built by RouteIdentifyName.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Converters;
using System.ComponentModel;
using System.Runtime;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using ObreLin;
using ObreLin.Data;
using ObreLin.Utilities;
using GMap.NET;
using GMap.NET.WindowsPresentation;
using System.Diagnostics.Eventing.Reader;

namespace pelveVel.Model
{
    /// <summary>
    /// store user's option 'Optimization Threshold Value' when export waypoints selected
    /// </summary>
    class OptWaypoint
    {
        public ObreLin.Data.GtWaypoint raw_pt;
        /// <summary>
        /// The constructor does not set bRemain, so every new wrapper starts with it false until
        /// other code marks it.
        /// </summary>
        public bool bRemain;

        public OptWaypoint(ObreLin.Data.GtWaypoint pt) { raw_pt = pt; }

    }

    class sWayPoint
    {
        public double dLatitude;
        public double dLongitude;
        public double dAltitude;
        public long lSpeed;
        public long tGpsTime;
        public bool bValidate;
        public long dwType;

        /// <summary>
        /// A new point starts with its time at -1 rather than 0 and with bValidate false, so an
        /// unfilled point never carries a real-looking zero time.
        /// </summary>
        public sWayPoint() { dLatitude = dLongitude = dAltitude = 0.0; lSpeed = 0; tGpsTime = -1; bValidate = false; dwType = 0;}
    }

        class simp_pt
        {
            public double x;
            public double y;
            public simp_pt() { x = y = 0.0; }
        }

        class stack_obj
        {
            public int anchor;
            public int floater;
            /// <summary>
            /// prev_obj refers to another stack_obj, so instances can be chained one to the next;
            /// the field starts null.
            /// </summary>
            public stack_obj prev_obj;

        }

    public class GroupDefine
    {
        public string GroupUniqueID;        //should be unique throughout the system
        public string DeviceID;

        /// <summary>
        /// Both ids start as empty strings, not null, so string comparisons on a new instance never
        /// meet null.
        /// </summary>
        public GroupDefine()
        {
            GroupUniqueID = "";
            DeviceID = "";
        }
    }

    public class AppRouteInfo
    {
        public bool IsChecked;
        public bool IsChecked_Group;
        public bool IsInitialized;
        public bool IsScheduledRoute;
        public bool IsDataModify;
        public string RouteIdentifyName;
        public string ColorName;
        public string ColorName_Group;
        /// <summary>
        /// Both optimisation levels default to AppDataModel.WAYPOINTPOINT_DEFAULT_LEVEL here and
        /// again in the constructor, so a change of default is made in that constant, not in either
        /// place.
        /// </summary>
        public int OptLevel = AppDataModel.WAYPOINTPOINT_DEFAULT_LEVEL;
        public int OptLevel_Group = AppDataModel.WAYPOINTPOINT_DEFAULT_LEVEL;
        /// <summary>
        /// A new entry counts as recently imported until other code clears the flag;
        /// SetDataIsRecentlyImported only ever sets it to true.
        /// </summary>
        public bool IsRecentlyImported = true;

        //default value for class constructure
        public AppRouteInfo()
        {
            IsChecked = false;
            IsChecked_Group=false;
            IsInitialized=false;
            IsScheduledRoute=false;
            IsDataModify=false;
            // RouteIdentifyName is the key that SetDataIsRecentlyImported compares with the text
            // from SettingProfile.RouteIdentifyName, so a stored value must keep exactly that
            // format to be matched.
            RouteIdentifyName = ColorName = ColorName_Group = "";
            OptLevel = OptLevel_Group = AppDataModel.WAYPOINTPOINT_DEFAULT_LEVEL;
            IsRecentlyImported = true;
        }
    }

    /// <summary>
    /// For store each device's user setting
    /// </summary>
    public class AppDeviceInfo
    {
        /// <summary>
        /// XmlSerializer writes these public fields as elements of each device entry; DeviceID is
        /// the key that GetAppDeviceInfo and RemoveAppDeviceInfo search by.
        /// </summary>
        public string DeviceID = "";
        public string PrivateToken = "";
        public string TimeZoneDisplayName = "";
        public string AliasName = "";

        public bool IsEnablePwd;

        /// <summary>
        /// Holds the UTC offset in ticks; GetAppDeviceInfo fills it from the local zone's base
        /// offset, so UTC+8 gives 8 × 36,000,000,000 = 288,000,000,000 ticks.
        /// </summary>
        public long ScheduleTimeSpanTick;
        public bool ScheduleDayLightSaving;
        /// <summary>
        /// Until assigned, this is DateTime.MinValue.
        /// </summary>
        public DateTime LastDownloadTime;       //the last time for downloading device data
        /// <summary>
        /// Until assigned, this is device_style.NONE, the enum's zero value.
        /// </summary>
        public device_style Style;              //data source is connected device or imported file
        /// <summary>
        /// Day, week and month entries are kept in separate lists, and each list is matched only
        /// against routes of its own grouping in SetDataIsRecentlyImported.
        /// </summary>
        public List<AppRouteInfo> RouteColorInfoDayList = new List<AppRouteInfo>();
        public List<AppRouteInfo> RouteColorInfoWeekList = new List<AppRouteInfo>();
        public List<AppRouteInfo> RouteColorInfoMonthList = new List<AppRouteInfo>();
        /// <summary>
        /// String.Format with no arguments returns the text as given, so the default is the colour
        /// name Lime.
        /// </summary>
        public string MapCursorColor = String.Format("Lime");
    }

    /// <summary>
    ///     每次使用者更動設定後, 會在儲存時將目前介面設定值儲存為目前使用中的Profile, 下次開啟時會無條件
    /// 讀入上次設定值.
    ///     儲存方式以XML形式hardcode儲存在%AppData%\DorveTo\i-gotU_GPS\setting_profile.xml.
    ///     目前只支援字串, 數值及Enum的成員變數
    /// </summary>
    public class SettingProfile : INotifyPropertyChanged
    {
        //Define for layout controls
        public static double DEFAULT_SELECT_PANEL_WIDTH = 398;
        /// <summary>
        /// Panel and column defaults are public static and not readonly, so other code can change
        /// them at run time; the Reset methods copy whatever values they hold when called.
        /// </summary>
        public static double EXPAND_SELECT_PANEL_WIDTH = 1010;

        //For RouteListView()
        public static double DEFAULT_ROUTE_DEV_NAME_WIDTH = 130;
        public static double DEFAULT_ROUTE_TIME_RANGE_WIDTH = 125;
        public static double DEFAULT_ROUTE_TIME_DURATION_WIDTH = 105;
        public static double DEFAULT_ROUTE_TOTAL_DIST_WIDTH = 55;
        public static double DEFAULT_ROUTE_TOTAL_WP_WIDTH = 61;
        public static double DEFAULT_ROUTE_SPEED_AVG_WIDTH = 145;
        public static double DEFAULT_ROUTE_SPEED_MAX_WIDTH = 135;
        public static double DEFAULT_ROUTE_ALTITUDE_MIN_WIDTH = 110;
        public static double DEFAULT_ROUTE_ALTITUDE_MAX_WIDTH = 110;

        //Table -- for WPointListView()
        //  [NumNo           TimeStamp       (Timezone)  (CountryCode)   Latitude    Longitude   Altitude    Distance    Speed   (Course C%)   (Battery %)  (Satellites Q/A) (Accuracy)]
        //  [1  2012/2/17 (Tue) 17:26:14(UTC+8)     Taiwan 25.0949390 121.2370213 413.12   0.002 0.00    0.00  100    4    0    3.0   ]
        public static double DEFAULT_WP_DISPLAY_TIME_SHORT_WIDTH = 164;
        public static double DEFAULT_WP_TIMEZONE_WIDTH = 130;
        public static double DEFAULT_WP_COUNTRY_WIDTH = 90;
        public static double DEFAULT_WP_LATITUDE_WIDTH = 72;
        public static double DEFAULT_WP_LONGITUDE_WIDTH = 74;
        public static double DEFAULT_WP_ALTITUDE_WIDTH = 100;
        public static double DEFAULT_WP_DISTANCE_WIDTH = 85;
        public static double DEFAULT_WP_SPEED_VALUE_WIDTH = 59;
        public static double DEFAULT_WP_COURSE_WIDTH = 58;
        public static double DEFAULT_WP_BATTERY_WIDTH = 110;
        public static double DEFAULT_WP_SATELLITES_WIDTH = 118;
        public static double DEFAULT_WP_SATELLITES_QUALIFIED_WIDTH = 113;
        public static double DEFAULT_WP_ACCURACY_WIDTH = 48;

        //For Linkage of WPointListView and WPointListViewFull pair
        public static double DEFAULT_WP_EXPAND_DISPLAY_TIME_SHORT_WIDTH = (DEFAULT_WP_DISPLAY_TIME_SHORT_WIDTH + 45);
        public static double DEFAULT_WP_EXPAND_TIMEZONE_WIDTH = DEFAULT_WP_TIMEZONE_WIDTH;
        public static double DEFAULT_WP_EXPAND_COUNTRY_WIDTH = DEFAULT_WP_COUNTRY_WIDTH;
        public static double DEFAULT_WP_EXPAND_LATITUDE_WIDTH = (DEFAULT_WP_LATITUDE_WIDTH + 5);
        public static double DEFAULT_WP_EXPAND_LONGITUDE_WIDTH = (DEFAULT_WP_LONGITUDE_WIDTH +5);
        public static double DEFAULT_WP_EXPAND_ALTITUDE_WIDTH = DEFAULT_WP_ALTITUDE_WIDTH;
        public static double DEFAULT_WP_EXPAND_DISTANCE_WIDTH = DEFAULT_WP_DISTANCE_WIDTH;
        public static double DEFAULT_WP_EXPAND_SPEED_VALUE_WIDTH = (DEFAULT_WP_SPEED_VALUE_WIDTH +45);
        public static double DEFAULT_WP_EXPAND_COURSE_WIDTH = DEFAULT_WP_COURSE_WIDTH;
        public static double DEFAULT_WP_EXPAND_BATTERY_WIDTH = DEFAULT_WP_BATTERY_WIDTH;
        public static double DEFAULT_WP_EXPAND_SATELLITES_WIDTH = DEFAULT_WP_SATELLITES_WIDTH;
        public static double DEFAULT_WP_EXPAND_SATELLITES_QUALIFIED_WIDTH = DEFAULT_WP_SATELLITES_QUALIFIED_WIDTH;
        public static double DEFAULT_WP_EXPAND_ACCURACY_WIDTH = DEFAULT_WP_ACCURACY_WIDTH;



        /// <summary>
        /// Read resets the whole column layout of any profile whose ProfileVersionNum is below this
        /// value; InitLayoutProperty stamps this value into ProfileVersionNum.
        /// </summary>
        private static double NEW_PROFILE_VERSION = 2;

        public double mainWndX { get; set; }
        public double mainWndY { get; set; }
        public double mainWndWidth { get; set; }
        public double mainWndHeight { get; set; }

        public bool IsSelectPanelExpand { get; set; }
        public double SelectPanelWidth { get; set; }

        /// <summary>
        /// The constructor sets this to 0, and XmlSerializer builds instances through that
        /// constructor. A file with no version element therefore reads as 0 and is treated as an
        /// old profile.
        /// </summary>
        public double ProfileVersionNum { get; set; }

        //For RouteListView() Layout adjust
        public double RouteDevNameWidth { get; set; }
        public double RouteTimeRangeWidth { get; set; }
        public double RouteTimeDurationWidth { get; set; }
        public double RouteTotalDistWidth { get; set; }
        public double RouteTotalWpWidth { get; set; }
        public double RouteSpeedAvgWidth { get; set; }
        public double RouteSpeedMaxWidth { get; set; }
        public double RouteAltitudeMinWidth { get; set; }
        public double RouteAltitudeMaxWidth { get; set; }

        //For WPointListView() Layout adjust
        public double WpListViewItemTimeWidth { get; set; }
        public double WpTimezoneWidth { get; set; }
        public double WpCountryWidth { get; set; }
        public double WpLatitudeWidth { get; set; }
        public double WpLongitudeWidth { get; set; }
        public double WpAltitudeWidth { get; set; }
        public double WpDistanceWidth { get; set; }
        public double WpSpeedValueWidth { get; set; }
        public double WpCourseWidth { get; set; }
        public double WpBatteryWidth { get; set; }
        public double WpSatellitesWidth { get; set; }
        public double WpSatellitesQualifiedWidth { get; set; }
        public double WpAccuracyWidth { get; set; }

        //For WPointListViewFull() Layout adjust
        public double WpExpandListViewItemTimeWidth { get; set; }
        public double WpExpandTimezoneWidth { get; set; }
        public double WpExpandCountryWidth { get; set; }
        public double WpExpandLatitudeWidth { get; set; }
        public double WpExpandLongitudeWidth { get; set; }
        public double WpExpandAltitudeWidth { get; set; }
        public double WpExpandDistanceWidth { get; set; }
        public double WpExpandSpeedValueWidth { get; set; }
        public double WpExpandCourseWidth { get; set; }
        public double WpExpandBatteryWidth { get; set; }
        public double WpExpandSatellitesWidth { get; set; }
        public double WpExpandSatellitesQualifiedWidth { get; set; }
        public double WpExpandAccuracyWidth { get; set; }

        public bool IsTimezoneVisible { get; set; }                 //only enable in WPointListViewFull()
        public bool IsCountryVisible { get; set; }                  //only enable in WPointListViewFull()
        public bool IsAltitudeVisible { get; set; }
        public bool IsDistanceVisible { get; set; }
        public bool IsCourseVisible { get; set; }
        public bool IsBatteryVisible { get; set; }
        public bool IsSatellitesVisible { get; set; }
        public bool IsSatellitesQualifiedVisible { get; set; }
        public bool IsAccuracyVisible { get; set; }


        /// <summary>
        ///     Check if the SW for device could be updated. This flag is disable once 
        /// Hardware and software upgrade are in progress
        /// </summary>
        public bool EnableUpdateFWCheck { get { return true; } set { } }

        /// <summary>
        /// If there are two waypoints with the same geolocation, after summation we could remove one of them.
        /// This option has no effect on raw data downloaded from the device
        /// </summary>
        public bool EnableWPointsOptimize { get { return true; } set { } }


        /// <summary>
        ///     程式啟動若已插上裝置, 遇此旗標被設定TRUE時會觸發使用者介面進入自動下載模式, 反之要再由使用者自己
        /// 手動啟動下載. 若App在啟動過後有新的裝置進來, 不受此旗標影響
        /// </summary>
        public bool LaunchPlugInDevice { get; set; }

        /// <summary>
        ///     設定使用者下載地圖線軌完成時是否要清除裝置中儲存的歷史資料. 多數情況當勾選時會詢問使用者
        /// 是否確定要清除, 但一律回答No的流程爆量Bug頻繁, 故有此開關
        /// </summary>
        public bool ClearDataAfterDownload { get; set; }

        /// <summary>
        /// 選擇在地圖上顯示目前已經規劃好的每個綠色裝置其規劃的行程起點
        /// </summary>
        public bool ShowStartIconOnMap { get; set; }

        public bool CombineScheduledWps { get; set; }

        /// <summary>
        /// Switch waypoint localTime <--> UtcTime instead of hardcoded codes
        /// </summary>
        public bool IsWpDispTimeUsingLocalTime { get { return true; } set { } }



        /// <summary>
        /// Software upgrade check
        /// </summary>
        public bool EnableUpdateSWCheck { get; set; }

        /// <summary>
        ///     If the option is TRUE, the map will be displayed on screen even the main window 
        /// is not in focus. More wasteful on CPU, so set the switch.
        /// </summary>
        public bool MapAlwaysOverMainWnd { set; get; }

        /// <summary> Need to exclude trajectory with level 10 only </summary>
        public bool IsIncludeHide { get; set; }

        /// <summary>
        /// 可以分割成兩群種種設定??  ScheduledDevices與RecentDevices......
        /// Sheet, MapCursor, RouteList info, etc. Settings for each device are derived from this.
        /// Recently-used-devices hold the elements
        /// </summary>
        public List<AppDeviceInfo> AppDeviceInfoList { get; set; }
        #region GetUserDeviceInfo
        /// <summary>
        /// Looks the device up by exact, case-sensitive equality on DeviceID and returns the shared
        /// entry itself, so changes made through it go into the next Save. If nothing matches and
        /// bAddNew is true, a new entry is appended, seeded with the local time zone's display name
        /// and base UTC offset and with daylight saving off. If nothing matches and bAddNew is
        /// false, the result is null.
        /// </summary>
        public AppDeviceInfo GetAppDeviceInfo(String DeviceID, bool bAddNew = true)
        {
            // Takes the same lock as RemoveAppDeviceInfo and Save, so a search or insert cannot
            // interleave with a removal or with serialization of the list.
            lock (AppDeviceInfoList)
            {
                AppDeviceInfo FindAppDevInfo = null;
                foreach (AppDeviceInfo devInfo in AppDeviceInfoList)
                {
                    // Entries with a null DeviceID are skipped by this check rather than compared.
                    if (devInfo.DeviceID != null && devInfo.DeviceID.Equals(DeviceID))
                    {
                        FindAppDevInfo = devInfo;
                        break;
                    }
                }
                if (FindAppDevInfo == null & bAddNew)
                {
                    FindAppDevInfo = new AppDeviceInfo();
                    FindAppDevInfo.DeviceID = DeviceID;
                    FindAppDevInfo.TimeZoneDisplayName = TimeZoneInfo.Local.DisplayName;
                    FindAppDevInfo.ScheduleTimeSpanTick = TimeZoneInfo.Local.BaseUtcOffset.Ticks;
                    FindAppDevInfo.ScheduleDayLightSaving = false;

                    AppDeviceInfoList.Add(FindAppDevInfo);
                }
                return FindAppDevInfo;
            }
        }
        /// <summary>
        /// Removes only the first entry whose DeviceID matches and returns true, or returns false
        /// when none match. Returning straight after Remove ends the foreach before the changed
        /// list is enumerated again, which a List enumerator would reject with an exception.
        /// </summary>
        public bool RemoveAppDeviceInfo(String DeviceID)
        {
            lock (AppDeviceInfoList)
            {
                foreach (AppDeviceInfo devInfo in AppDeviceInfoList)
                {
                    if (devInfo.DeviceID != null && devInfo.DeviceID.Equals(DeviceID))
                    {
                        AppDeviceInfoList.Remove(devInfo);
                        return true;
                    }
                }
                return false;
            }
        }
        #endregion
        public bool IsSystemNodeExpanded { get; set; }

        public List<(string Name, string Token, bool IsPublic)> UserGroups { get; set; }
        //TreeView group name / tokens
        public List<GroupDefine> UserGroupPairList { get; set; }

        public bool? IsDebugEnabled { get; set; }

        public bool? IsDeviceDebugEnabled { get; set; }

        public bool? IsDebugMenuEnabled { get; set; }

        /// <summary>
        /// A null IsDebugEnabled reads as false.
        /// </summary>
        public bool IsDebugEnabledOrDefault => IsDebugEnabled.GetValueOrDefault();

        public event PropertyChangedEventHandler PropertyChanged;

        public event EventHandler OnMetricUnitChanged;

        private bool? mIsMetric;

        public bool? IsMetric
        {
            get => mIsMetric;
            set
            {
                // Null and unchanged values are ignored, so once this flag is set it cannot be put
                // back to null through the setter, and listeners hear only real changes;
                // OnMetricUnitChanged fires before PropertyChanged.
                if (!value.HasValue || value.Equals(mIsMetric)) return;
                mIsMetric = value;
                OnMetricUnitChanged?.Invoke(this, EventArgs.Empty);
                OnPropertyChanged(nameof(IsMetric));
            }
        }

        /// <summary>
        /// When IsMetric was never set, the current Windows region decides; for example, a United
        /// States region gives false.
        /// </summary>
        public bool IsMetricOrDefault => IsMetric ?? RegionInfo.CurrentRegion.IsMetric;

        public string Language { get; set; }

        public string MapSettingsJson { get; set; }

        public string CheckUpdateAltUrl { get; set; }

        /// <summary>
        /// XmlIgnore keeps this out of the file, so every loaded profile starts with it true.
        /// </summary>
        [XmlIgnore]
        public bool IsAlwaysSave { get; set; } = true;

        /// <summary>
        /// Default Setting for i-gotU_GPS 
        /// </summary>
        public static uint MEM_UPPER_USAGE_PERCENTAGE_FOR_CACHE = 95;
        /// <summary>
        /// Read uses these three values to fix MaxMemUsagePercentageForCache: 0 becomes the default
        /// of 90, and any other value is clamped to the range 75 to 95.
        /// </summary>
        public static uint MEM_DEFAULT_USAGE_PERCENTAGE_FOR_CACHE = 90;
        public static uint MEM_LOWER_USAGE_PERCENTAGE_FOR_CACHE = 75;

        /// <summary>
        /// 0 in a loaded file stands for a value the user never specified; Read replaces it.
        /// </summary>
        public uint MaxMemUsagePercentageForCache { get; set; }



        private const string _UserSettingsFilename = "setting_profile.xml";
        /// <summary>
        /// Set once in the constructor; both Save and Read use this path.
        /// </summary>
        private string _DefaultSettingPath;

        private static readonly Dictionary<int, XmlSerializer> _SerializerCache = new Dictionary<int, XmlSerializer>();

        /// <summary>
        /// When the file already exists, the constructor loads nothing: the lists stay null and the
        /// other options keep their type defaults, so callers take the populated profile from the
        /// value Read returns. Only when the file is absent does it fill in defaults and write them
        /// out.
        /// </summary>
        public SettingProfile() {

            // SpecialFolder.ApplicationData is the user's roaming application-data folder; the
            // subfolder is fixed here, and only the file name is a constant.
            String DefaultFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DorveTo\\i-gotU_GPS");
            _DefaultSettingPath = Path.Combine(DefaultFolder, _UserSettingsFilename);

            ProfileVersionNum = 0;

            if (!File.Exists(_DefaultSettingPath))
            {
                //First time to initialize
                Init();
                Save();
            }
        }

        /// <summary>
        /// Setup the initial values for user profile
        /// </summary>
        private void Init()
        {
            // EnableUpdateFWCheck, EnableWPointsOptimize and IsWpDispTimeUsingLocalTime have
            // getters that always return true and setters that discard the value, so these
            // assignments, like any value for them in a loaded file, have no effect.
            EnableUpdateFWCheck = true;
            EnableWPointsOptimize = true;
            LaunchPlugInDevice = true;
            ClearDataAfterDownload = false;
            ShowStartIconOnMap = false;
            CombineScheduledWps = true;
            IsWpDispTimeUsingLocalTime = true;
            EnableUpdateSWCheck = true;
            MapAlwaysOverMainWnd = true;
            IsIncludeHide = true;
            IsSystemNodeExpanded = true;
            // InitLayoutProperty also sets ProfileVersionNum to the current version, so Read never
            // resets the layout of a freshly created profile.
            InitLayoutProperty();

            // Fresh empty lists replace any existing ones, so calling Init discards every stored
            // device and group.
            AppDeviceInfoList = new List<AppDeviceInfo>();

            UserGroups = new List<(String Name, String Token, bool IsPublic)>();

            UserGroupPairList = new List<GroupDefine>();

            MaxMemUsagePercentageForCache = MEM_DEFAULT_USAGE_PERCENTAGE_FOR_CACHE;  //value that real computer memory used/ this value
        }
        private void InitLayoutProperty()
        {
            // The version is stamped first. Read calls this method for old profiles, so afterwards
            // the object counts as current, and the next Save records the new version.
            ProfileVersionNum = NEW_PROFILE_VERSION;

            //RouteListview Layout
            ResetRouteListView_AllFieldWidth();

            //WPointListView/Full Layout
            ResetWPointListView_AllFieldWidth();

            // Unlike the other two resets, this one also restores column visibility: time zone and
            // country are hidden, and all other optional columns are shown.
            ResetWPointListView_Full_AllFieldWidthAndVisibleToDefault();
        }

        /// <summary>
        /// Public, so one list's widths can be reset without touching the other lists or the stored
        /// version number.
        /// </summary>
        public void ResetRouteListView_AllFieldWidth()
        {
            RouteDevNameWidth = DEFAULT_ROUTE_DEV_NAME_WIDTH;
            RouteTimeRangeWidth = DEFAULT_ROUTE_TIME_RANGE_WIDTH; 
            RouteTimeDurationWidth = DEFAULT_ROUTE_TIME_DURATION_WIDTH; 
            RouteTotalDistWidth = DEFAULT_ROUTE_TOTAL_DIST_WIDTH; 
            RouteTotalWpWidth = DEFAULT_ROUTE_TOTAL_WP_WIDTH; 
            RouteSpeedAvgWidth = DEFAULT_ROUTE_SPEED_AVG_WIDTH; 
            RouteSpeedMaxWidth = DEFAULT_ROUTE_SPEED_MAX_WIDTH; 
            RouteAltitudeMinWidth = DEFAULT_ROUTE_ALTITUDE_MIN_WIDTH; 
            RouteAltitudeMaxWidth = DEFAULT_ROUTE_ALTITUDE_MAX_WIDTH; 
        }
        public void ResetWPointListView_AllFieldWidth()
        {
            WpListViewItemTimeWidth = DEFAULT_WP_DISPLAY_TIME_SHORT_WIDTH;
            WpTimezoneWidth = DEFAULT_WP_TIMEZONE_WIDTH;
            WpCountryWidth = DEFAULT_WP_COUNTRY_WIDTH;
            WpLatitudeWidth = DEFAULT_WP_LATITUDE_WIDTH;
            WpLongitudeWidth = DEFAULT_WP_LONGITUDE_WIDTH;
            WpAltitudeWidth = DEFAULT_WP_ALTITUDE_WIDTH;
            WpDistanceWidth = DEFAULT_WP_DISTANCE_WIDTH;
            WpSpeedValueWidth = DEFAULT_WP_SPEED_VALUE_WIDTH;
            WpCourseWidth = DEFAULT_WP_COURSE_WIDTH;
            WpBatteryWidth = DEFAULT_WP_BATTERY_WIDTH;
            WpSatellitesWidth = DEFAULT_WP_SATELLITES_WIDTH;
            WpSatellitesQualifiedWidth = DEFAULT_WP_SATELLITES_QUALIFIED_WIDTH;
            WpAccuracyWidth = DEFAULT_WP_ACCURACY_WIDTH;
        }
        public void ResetWPointListView_Full_AllFieldWidthAndVisibleToDefault()
        {
            WpExpandListViewItemTimeWidth = DEFAULT_WP_EXPAND_DISPLAY_TIME_SHORT_WIDTH;
            WpExpandTimezoneWidth = DEFAULT_WP_EXPAND_TIMEZONE_WIDTH;
            WpExpandCountryWidth = DEFAULT_WP_EXPAND_COUNTRY_WIDTH;
            WpExpandLatitudeWidth = DEFAULT_WP_EXPAND_LATITUDE_WIDTH;
            WpExpandLongitudeWidth = DEFAULT_WP_EXPAND_LONGITUDE_WIDTH;
            WpExpandAltitudeWidth = DEFAULT_WP_EXPAND_ALTITUDE_WIDTH;
            WpExpandDistanceWidth = DEFAULT_WP_EXPAND_DISTANCE_WIDTH;
            WpExpandSpeedValueWidth = DEFAULT_WP_EXPAND_SPEED_VALUE_WIDTH;
            WpExpandCourseWidth = DEFAULT_WP_EXPAND_COURSE_WIDTH;
            WpExpandBatteryWidth = DEFAULT_WP_EXPAND_BATTERY_WIDTH;
            WpExpandSatellitesWidth = DEFAULT_WP_EXPAND_SATELLITES_WIDTH;
            WpExpandSatellitesQualifiedWidth = DEFAULT_WP_EXPAND_SATELLITES_QUALIFIED_WIDTH;
            WpExpandAccuracyWidth = DEFAULT_WP_EXPAND_ACCURACY_WIDTH;

            IsTimezoneVisible = false;
            IsCountryVisible = false;
            IsAltitudeVisible = true;
            IsDistanceVisible = true;
            IsCourseVisible = true;
            IsBatteryVisible = true;
            IsSatellitesVisible = true;
            IsSatellitesQualifiedVisible = true;
            IsAccuracyVisible = true;
        }
        /// <summary>
        /// Builds the per-route key. The time is first converted to local time, so a DateTime of
        /// kind Utc or Unspecified is shifted by the local offset while a Local one stays as it is.
        /// It is then formatted with hyphens in place of colons, so 09:05:03 becomes 09-05-03.
        /// AppRouteInfo.RouteIdentifyName must hold this same text for a route to be matched.
        /// </summary>
        public static string RouteIdentifyName(DateTime bgnTime)
        {
            return (bgnTime.ToLocalTime().ToString("yyyy-MM-dd HH-mm-ss"));
        }
        /// <summary>
        /// Marks stored route entries of one device as recently imported, for the routes the
        /// database returns within the bgnTime..endTime range and the level range. GetAppDeviceInfo
        /// is called with its default bAddNew, so a missing device entry is created. Flags are only
        /// ever set to true, never cleared; routes with no matching entry are skipped, and nothing
        /// is saved here.
        /// </summary>
        public async Task SetDataIsRecentlyImported(GtDbContext dbContext, GtDeviceInfo devInfo, DateTime bgnTime, DateTime endTime)
        {
            AppDeviceInfo app_dev_info = GetAppDeviceInfo(devInfo.DeviceID);

            List<pelveVel.Model.AppRouteInfo> colorList = app_dev_info.RouteColorInfoDayList;
            // Each grouping is queried separately, with the device's RowID, the given time range
            // and the minimum and maximum query levels from AppDataModel.
            List<ObreLin.Data.GtRoute> routes = await ObreLin.Data.GtDbUtils.GetRoutesAsync(dbContext, GtDbUtils.DateGroup.DAY, devInfo.RowID, new Range<DateTime>(bgnTime, endTime), new Range<int>(AppDataModel.WAYPOINTPOINT_QUERY_MIN_LEVEL, AppDataModel.WAYPOINTPOINT_QUERY_MAX_LEVEL));

            foreach (GtRoute p in routes)
            {
                String IdName = RouteIdentifyName(p.StartTime);
                foreach (pelveVel.Model.AppRouteInfo wi in colorList)
                {
                    // Matching is by exact string equality of the keys; only the first matching
                    // entry is marked, and then the inner loop stops.
                    if (wi.RouteIdentifyName.Equals(IdName))
                    {
                        wi.IsRecentlyImported = true;
                        break;
                    }
                }
            }

            // The same matching repeats for the week list against week-grouped routes.
            colorList = app_dev_info.RouteColorInfoWeekList;
            routes = await ObreLin.Data.GtDbUtils.GetRoutesAsync(dbContext, GtDbUtils.DateGroup.WEEK, devInfo.RowID, new Range<DateTime>(bgnTime, endTime), new Range<int>(AppDataModel.WAYPOINTPOINT_QUERY_MIN_LEVEL, AppDataModel.WAYPOINTPOINT_QUERY_MAX_LEVEL));
            foreach (GtRoute p in routes)
            {
                String IdName = RouteIdentifyName(p.StartTime);
                foreach (pelveVel.Model.AppRouteInfo wi in colorList)
                {
                    if (wi.RouteIdentifyName.Equals(IdName))
                    {
                        wi.IsRecentlyImported = true;
                        break;
                    }
                }
            }

            // Month grouping comes last; its list is compared only with month-grouped routes.
            colorList = app_dev_info.RouteColorInfoMonthList;
            routes = await ObreLin.Data.GtDbUtils.GetRoutesAsync(dbContext, GtDbUtils.DateGroup.MONTH, devInfo.RowID, new Range<DateTime>(bgnTime, endTime), new Range<int>(AppDataModel.WAYPOINTPOINT_QUERY_MIN_LEVEL, AppDataModel.WAYPOINTPOINT_QUERY_MAX_LEVEL));
            foreach (GtRoute p in routes)
            {
                String IdName = RouteIdentifyName(p.StartTime);
                foreach (pelveVel.Model.AppRouteInfo wi in colorList)
                {
                    if (wi.RouteIdentifyName.Equals(IdName))
                    {
                        wi.IsRecentlyImported = true;
                        break;
                    }
                }
            }
        }
        public void Save() {

            //Xml file should remove some nullable value
            XmlAttributeOverrides overrides = new XmlAttributeOverrides();
            XmlAttributes attrs = new XmlAttributes();
            attrs.XmlIgnore = true;
            int overridesKey = 0;
            if (!IsDebugEnabled.HasValue)
            {
                attrs.XmlElements.Add(new XmlElementAttribute("IsDebugEnabled"));
                overrides.Add(typeof(SettingProfile), "IsDebugEnabled", attrs);
                overridesKey |= 1;
            }
            if (!IsDeviceDebugEnabled.HasValue)
            {
                attrs.XmlElements.Add(new XmlElementAttribute("IsDeviceDebugEnabled"));
                overrides.Add(typeof(SettingProfile), "IsDeviceDebugEnabled", attrs);
                overridesKey |= 2;
            }
            if (!IsDebugMenuEnabled.HasValue)
            {
                attrs.XmlElements.Add(new XmlElementAttribute("IsDebugMenuEnabled"));
                overrides.Add(typeof(SettingProfile), "IsDebugMenuEnabled", attrs);
                overridesKey |= 4;
            }
            if (String.IsNullOrEmpty(CheckUpdateAltUrl))
            {
                attrs.XmlElements.Add(new XmlElementAttribute("CheckUpdateAltUrl"));
                overrides.Add(typeof(SettingProfile), "CheckUpdateAltUrl", attrs);
                overridesKey |= 8;
            }

            // A profile that was never initialised or loaded has a null list. Init then resets
            // every option to its default, not just the list, before anything is written.
            if (AppDeviceInfoList == null)
            {
                Init();
            }
            // Write setting to file
            lock (AppDeviceInfoList)
            {
                // Makes up to two write attempts, and the first success breaks out. Exceptions are
                // logged with the attempt number and never reach the caller, so the log is the
                // only record of a failed save.
                for (int i = 0; (i < 2); i++)
                {
                    try
                    {
                        // On a new machine the profile's folder does not exist yet.
                        Directory.CreateDirectory(Path.GetDirectoryName(_DefaultSettingPath));
                        // StreamWriter on a path replaces the whole file, so the output reflects
                        // only this object's current values.
                        using (StreamWriter writer = new StreamWriter(_DefaultSettingPath))
                        {
                            // The serializer is built with the overrides from above, so which
                            // elements are written depends on the values at the moment of saving.
                            XmlSerializer serializer;
                            lock (_SerializerCache)
                            {
                                if (!_SerializerCache.TryGetValue(overridesKey, out serializer))
                                {
                                    serializer = new XmlSerializer(typeof(SettingProfile), overrides);
                                    _SerializerCache[overridesKey] = serializer;
                                }
                            }
                            serializer.Serialize(writer, this);
                        }
                        break;
                        // End using program file
                    }
                    catch (Exception e)
                    {
                        Log.DebugFormat("DEVLOG", "SettingProfile::Save()[{0}] ... @@@ EXCEPTION: {1} @@@", i, e.Message);
                    }
                }
            }
        } // End Save()

        // Read from Setting Profile, return null if setting profile doesn't exist
        public SettingProfile Read() {
            // Deserializes a new SettingProfile from the file and returns it; this instance is not
            // updated, so the caller must keep the returned object. After a failed parse, this
            // object's values are written back through Save and the read is tried again. If the
            // second attempt also fails, the result is null.
            for (int i = 0; (i < 2); i++)
            {
                try
                {
                    using (StreamReader reader = new StreamReader(_DefaultSettingPath))
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(SettingProfile));

                        // The serializer builds the object through the public constructor, which
                        // sets the path and version 0 before the file's values are applied. The
                        // cache percentage is then fixed: 0 becomes 90, 50 becomes 75 and 120
                        // becomes 95.
                        SettingProfile setting_profile = serializer.Deserialize(reader) as SettingProfile;

                        //v1.0.2207.127: For compatibility issue, old data (created before cache control flags exist) should be revised
                        if (setting_profile.MaxMemUsagePercentageForCache == 0)
                            setting_profile.MaxMemUsagePercentageForCache = MEM_DEFAULT_USAGE_PERCENTAGE_FOR_CACHE;			// We use 0 for the value that user doesn't specify, need to transfer to default value
                        else if (setting_profile.MaxMemUsagePercentageForCache < MEM_LOWER_USAGE_PERCENTAGE_FOR_CACHE)
                            setting_profile.MaxMemUsagePercentageForCache = MEM_LOWER_USAGE_PERCENTAGE_FOR_CACHE;
                        else if (setting_profile.MaxMemUsagePercentageForCache > MEM_UPPER_USAGE_PERCENTAGE_FOR_CACHE)
                            setting_profile.MaxMemUsagePercentageForCache = MEM_UPPER_USAGE_PERCENTAGE_FOR_CACHE;
                        
                        // For example, a profile stored as version 0 or 1 gets every list-view
                        // width and visibility reset to defaults, and its version raised to 2.
                        if (setting_profile.ProfileVersionNum < NEW_PROFILE_VERSION)
                        {
                            //Initialize waypoint_view layout
                            setting_profile.InitLayoutProperty();
                        }

                        return setting_profile;
                    }
                    // End of using
                }
                catch (Exception e)
                {
                    // A parse failure is logged, and the using block closes the reader before
                    // Save rewrites the file.
                    Log.DebugFormat("DEVLOG", "SettingProfile::Read()[{0}] ... @@@ EXCEPTION: {1} @@@", i, e.Message);
                }
                // End of try_catch
                // Fail to read the file, we should save a new setting file for app
                Save();
            }
            // Reached only after both attempts have failed to parse.
            return null;
        } // End Read

        /// <summary>
        /// CallerMemberName supplies the property name when a setter calls this with no argument; a
        /// null name raises nothing.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            if (name != null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }

    } // End SettingProfile

    /// <summary>
    /// The underlying type is uint because several of these values exceed int.MaxValue.
    /// </summary>
    public enum GpxColor : uint {
        Black = 0xFF000000,
        DarkRed = 0xFF8B0000,
        DarkGreen = 0xFF006400,
        DarkYellow = 0xFF8B8B00,
        DarkBlue = 0xFF00008B,
        DarkMagenta = 0xFF8B008B,
        DarkCyan = 0xFF008B8B,
        LightGray = 0xFFD3D3D3,
        DarkGray = 0xFFA9A9A9,
        Red = 0xFFFF0000,
        Green = 0xFF008000,
        Yellow = 0xFFFFFF00,
        Blue = 0xFF0000FF,
        Magenta = 0xFFFF00FF,
        Cyan = 0xFF00FFFF,
        White = 0xFFFFFFFF,
        Transparent = 0x00FFFFFF
    }

    /// <summary>
    /// SPEC v0.9.7 of GPX defined five types of information
    /// </summary>
    public enum GpxObjectType
    {
        /// <summary>
        /// None is the zero value, so an unset GpxObjectType reads as None.
        /// </summary>
        None,
        Attributes,
        Metadata,
        WayPoint,
        Route,
        Track
    }

}//namespace

/// Enumeration for an object within  QueryResultSidePanel, Use to seperate which type is clicked
public enum NODE_TYPE
{
    /// <summary>
    /// This enum and the ones after it are declared outside the namespace, so code uses them
    /// without qualifying them with pelveVel.Model.
    /// </summary>
    SYSTEM_GROUP = 0,
    GROUP,
    DEVICE
}

/// <summary>
/// data source is connected device or imported file
/// </summary>
public enum device_style
{
    /// <summary>
    /// NONE is the zero value, which is what an AppDeviceInfo's Style holds until it is assigned.
    /// </summary>
    NONE = 0,
    DOWNLOAD_DEV,
    IMPORT_FILE
}
public enum PROCESS_WP_TYPE
{
    SET_HIDE = 0,
    SET_VISIBLE,
    DELETE_DATA
}
public enum RECT_MODE
{
    UNDEFINED = 0,
    SELECTED,
    HAS_DATA,
}
public enum DISPLAY_MODE
{
    /// <summary>
    /// Numbered 0 to 2 in the order day, week, month, with QUERY_UNDEF following at 3; inserting a
    /// member earlier shifts the numbers after it.
    /// </summary>
    QUERY_DAY = 0,
    QUERY_WEEK,
    QUERY_MONTH,
    QUERY_UNDEF
}
public enum EXPORT_DATA_FMT
{
    CSV_FMT = 0,
    GPX_FMT
}
public enum EVENT_TYPE
{
    /// <summary>
    /// Members are numbered from 0 in declaration order, so reordering them changes their
    /// underlying values.
    /// </summary>
    DEVICE_PLUG_IN=0,
    DEVICE_PLUG_OUT,
    NEW_FIRMWARE_AVAILABLE,
    FOCUS_WPOINT_LISTVIEW_ITEM,
    UPDATE_STATUS_BAR
}
public enum ScheduleEditType
{
    NONE_MODE = 0,
    RESIZE_MODE,
    MOVE_MODE
}
public enum ProcessState
{
    CHECKING_UPDATE=0,
    DOWNLOAD_SW,
    UPDATE_SW
}

/// <summary>
/// Declared without public, so this enum is internal to the assembly. Each member's number is
/// written out, so reordering or inserting members leaves the others' values unchanged.
/// </summary>
enum bt_enable_mode
{
    ALWAYS_OFF = 0,
    ALWAYS_ON = 1,
    MANUAL_CTRL = 2,     //FW define.....
    SCHEDULE_CTRL = 3
}

public enum dialog_mode
{
    NONE = 0,
    DOWNLOAD_DATA,
    CLEAR_LOG,
    HW_SETTING
}

/// <summary>
/// Record hardware setting state
/// </summary>
enum HWSetting_type
{
    /// <summary>
    /// Internal like bt_enable_mode; PAGE_BASE is the zero value, so an unset HWSetting_type reads
    /// as PAGE_BASE.
    /// </summary>
    PAGE_BASE = 0,
    PAGE_SCHEDULE,
    PAGE_BT,
    PAGE_UPDATE_FINISH
}

/// <summary>
/// Also internal; ALL is the zero value, so an unset schedule_type reads as ALL.
/// </summary>
enum  schedule_type
{
    ALL = 0,
    GPS,
    BT
}
