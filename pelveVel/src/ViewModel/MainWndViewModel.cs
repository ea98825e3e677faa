/*
 * Backs the main window of a track viewer: a device tree, a list of route groups, a waypoint list
 * and the routes and markers drawn on the shared MapViewModel. PrepareViewModelData builds the
 * tree from the database and the setting profile and hooks the map's marker and play-cursor
 * events. QueryAllRouteDataAsync reads routes per device and time range through
 * AddNewRouteListWiewItem, then PrepareAndRedrawRouteListView groups them by day, week or month.
 * That call then runs UpdateWpointListView and UpdateRouteOnMap. The route and waypoint
 * collections, the system tree node and the route cache are static and shared with the static
 * helpers, while per-route colors, levels and check states persist in AppSettingProfile. A query
 * that starts while another is running only stores its parameters, and the running query loops to
 * serve it.
 */
using GMap.NET.WindowsPresentation;
using ObreLin.Data;
using ObreLin.Device;
using ObreLin.Utilities;
using pelveVel.Model;
using pelveVel.Utils;
using pelveVel.View;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data.Entity;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ObreLin;

namespace pelveVel.ViewModel
{
    /// <summary>
    /// Bindings are refreshed through InvokePropertyChanged. Many layout properties are plain
    /// auto-properties that only reach the view when UpdateSelectPanelLayout or another Invoke
    /// method raises their names after they are assigned.
    /// </summary>
    public class MainWndViewModel : ViewModelBase
    {
        /// <summary>
        /// Initial value for the five route-list column visibility flags below. It is copied into
        /// each instance's fields when the instance is created, so a later change only affects view
        /// models built afterwards.
        /// </summary>
        public static bool ENABLE_ROUTE_EXPAND = false;

        /// <summary>
        /// Read once, when the class is first used, from the running App. The App and its loaded
        /// profile must therefore exist before any member of this class is touched, and every
        /// static and instance method shares this one profile object.
        /// </summary>
        static SettingProfile AppSettingProfile = ((App) Application.Current).AppSettingProfile;
        /// <summary>
        /// Stays null until PrepareViewModelData has finished. UpdateRouteOnMap checks for null
        /// before logging memory use, while QueryAllRouteDataAsync hands it to the route cache as
        /// it is.
        /// </summary>
        static MemoryUsageInfo memUsageInfo = null;
        /// <summary>
        /// Root tree node that holds one child per device, except course models. It is null until
        /// PrepareViewModelData creates it, and GetDeviceNodeByDeviceID and GetAllDeviceNodeItem
        /// read it without a null check, so they need that call to have run first.
        /// </summary>
        static TreeDataNodeItem mSystemGroupNode = null;

        /// <summary>
        /// Single path from this view model to the window. Payloads are EventArgs&lt;EVENT_TYPE,
        /// object&gt; for waypoint focus, status bar refresh, device plug in and out, and new
        /// firmware. Every raise first checks that a handler is attached.
        /// </summary>
        public event EventHandler MainWnd_EventHandleObject;

        public Mutex sync_obj = new Mutex();

        /// <summary>
        /// Ordered table of the 21 marker styles, published for callers that pick a style by
        /// position.
        /// </summary>
        public GStyleMarkType[] mapMarkStyle = new GStyleMarkType[]
        {
            GStyleMarkType.ARROW,
            GStyleMarkType.BLUE_DOT,
            GStyleMarkType.BLUE_PUSHPIN,
            GStyleMarkType.GREEN_DOT,
            GStyleMarkType.GREEN_PUSHPIN,
            GStyleMarkType.YELLOW_DOT,
            GStyleMarkType.YELLOW_PUSHPIN,
            GStyleMarkType.LIGHTBLUE,
            GStyleMarkType.LIGHTBLUE_DOT,
            GStyleMarkType.LIGHTBLUE_PUSHPIN,
            GStyleMarkType.ORANGE,
            GStyleMarkType.ORANGE_DOT,
            GStyleMarkType.PINK,
            GStyleMarkType.PINK_DOT,
            GStyleMarkType.PINK_PUSHPIN,
            GStyleMarkType.PURPLE,
            GStyleMarkType.PURPLE_DOT,
            GStyleMarkType.PURPLE_PUSHPIN,
            GStyleMarkType.RED,
            GStyleMarkType.RED_DOT,
            GStyleMarkType.RED_PUSHPIN,
        };

        /// <summary>
        /// Creates the tree, route and waypoint collections, assigning the static ones anew, so
        /// every instance replaces the lists seen by the static helpers. The date range starts at
        /// the fixed begin date and ends at the close of today.
        /// </summary>
        public MainWndViewModel ()
        {
            Log.D(TAG, "MainWndViewModel()");

            DeviceTreeView_ItemTree = new ObservableCollection<TreeDataNodeItem>();

            // The route cache list is reset together with the route lists, so no cached route from
            // an earlier list survives.
            RouteCacheDataItem.QueryDbItemsCacheList = new List<RouteCacheDataItem>();
            RouteListView_QueryDbItems = new List<RouteListViewDataItem>();
            RouteListView_GroupItemList = new ObservableCollection<RouteListView_GroupItem>();

            WPointListView_ItemList = new ObservableCollection<WPointListViewDataItem>();

            // The backing field already holds true, so this assignment passes the equality check
            // in the setter and starts no query.
            IsAllTimeRange = true;
            ValidateStartDate = new DateTime(2000, 1, 1);
            // These go through the setters. Each one differs from the DateTime.Now value its field
            // was given, so each assignment also starts QueryAllRouteDataAsync with the still
            // empty device list.
            SelectBgnDateTime = new DateTime(2021, 7, 1);
            SelectEndDateTime = ValidateEndDate;

            // The setter ignores the value and always selects day mode, so this makes day grouping
            // the starting mode.
            DisplayDayMode = true;
            InvokePropertyChanged("DisplayDayMode");

            // The property reads and writes the profile itself, so this assignment writes back the
            // value that is already stored and changes nothing.
            IsIncludeHide = AppSettingProfile.IsIncludeHide;

            // The command wraps the async handler. The window passed as the command parameter
            // decides whether DoIncludeHideClick does anything.
            OnIncludeHideClick = new DelegateCommand<Window>(
                async (Window) => { await DoIncludeHideClick(Window); }
            );
        }

        /// <summary>
        /// Re-reads the unit-dependent headers and refreshes every route group's row. Waypoint rows
        /// are refreshed only for checked groups, because only their rows are loaded into the
        /// waypoint list.
        /// </summary>
        public void MeasureUnitChanged ()
        {
            InvokePropertyChanged("RouteListDistanceColumnHeader");

            foreach (var item in RouteListView_GroupItemList)
            {
                item.InvokeUpdateRouteUI();

                InvokePropertyChanged("WpListSpeedColumnHeader");

                if (item.IsChecked)
                {
                    foreach (var route_item in item.GetRouteList)
                    {
                        foreach (var wp_item in route_item.WptListViewItems)
                        {
                            wp_item.InvokeUpdateWpUI();
                        }
                    }
                }
            }
        }

        public double SelectPanelWidth
        {
            get; set;
        }

        public double SelectPanelMaxWidth { get; set; }
        public double DeviceTreeMaxHeight { get; set; }
        public string LeftPanelExpandBtnTooltip { get; set; }

        /// <summary>
        /// Chosen by the LCID of the App's current culture. Two of the listed LCIDs get 12-point
        /// headers, and every other culture, listed or not, gets 11.
        /// </summary>
        public double ListHeaderFontSize
        {
            get
            {
                switch (((App) Application.Current).Culture.LCID)
                {
                    case 1036:
                        {
                            return 11.0;
                        }

                    case 1031:
                        {
                            return 11.0;
                        }

                    case 1041:
                        {
                            return 12.0;
                        }

                    case 1028:
                        {
                            return 12.0;
                        }

                    case 1033:
                        {
                            return 11.0;
                        }
                }

                return 11.0;
            }
        }

        /// <summary>
        /// Static because it only reads the profile. When IsWpDispTimeUsingLocalTime is on, the
        /// localized local-time label is used, otherwise the waypoint-time label.
        /// UpdateWpListHeaderUI and UpdateIsCombineScheduledUI raise its name after the setting
        /// changes.
        /// </summary>
        public static string ListTimeColumnHeader
        {
           get
            {
                if (((App)Application.Current).AppSettingProfile.IsWpDispTimeUsingLocalTime == false)
                {
                    return App.L10String("uiWPointTime");
                }
                else
                {
                    return App.L10String("LocalTime");
                }
            }
        }

        /// <summary>
        /// The visibility flags in this block all follow one pattern: the setter stores the value
        /// and notifies unconditionally, with no equality check, so assigning the same value still
        /// raises PropertyChanged.
        /// </summary>
        bool _is_time_duration_visible = MainWndViewModel.ENABLE_ROUTE_EXPAND;
        public bool IsTimeDurationVisible
        {
            get => _is_time_duration_visible;
            set
            {
                _is_time_duration_visible = value;
                InvokePropertyChanged("IsTimeDurationVisible");
            }
        }

        bool _is_speed_min_visible = MainWndViewModel.ENABLE_ROUTE_EXPAND;
        public bool IsSpeedAvgVisible
        {
            get => _is_speed_min_visible;
            set
            {
                _is_speed_min_visible = value;
                InvokePropertyChanged("IsSpeedAvgVisible");
            }
        }

        bool _is_speed_max_visible = MainWndViewModel.ENABLE_ROUTE_EXPAND;
        public bool IsSpeedMaxVisible
        {
            get => _is_speed_max_visible;
            set
            {
                _is_speed_max_visible = value;
                InvokePropertyChanged("IsSpeedMaxVisible");
            }
        }
		
        bool _is_altitude_min_visible = MainWndViewModel.ENABLE_ROUTE_EXPAND;
        public bool IsAltitudeMinVisible
        {
            get => _is_altitude_min_visible;
            set
            {
                _is_altitude_min_visible = value;
                InvokePropertyChanged("IsAltitudeMinVisible");
            }
        }

        bool _is_altitude_max_visible = MainWndViewModel.ENABLE_ROUTE_EXPAND;
        public bool IsAltitudeMaxVisible
        {
            get => _is_altitude_max_visible;
            set
            {
                _is_altitude_max_visible = value;
                InvokePropertyChanged("IsAltitudeMaxVisible");
            }
        }
        /// <summary>
        /// Column widths are written by the view and have no notifying setters.
        /// UpdateSelectPanelLayout raises all of them at once after a layout pass.
        /// </summary>
        public double RouteDevNameWidth { get; set; }
        public double RouteTimeRangeWidth { get; set; }
        public double RouteTimeDurationWidth { get; set; }
        public double RouteTotalDistWidth { get; set; }
        public double RouteTotalWpWidth { get; set; }
        public double RouteSpeedAvgWidth { get; set; }
        public double RouteSpeedMaxWidth { get; set; }
        public double RouteAltitudeMinWidth { get; set; }
        public double RouteAltitudeMaxWidth { get; set; }

        /*
         ******* WptListView
        */
        public string WpListSpeedColumnHeader
        {
            get
            {
                // Formats a zero speed with the abbreviated unit and keeps the second
                // space-separated token. For example, if the formatted text is "0.0 km/h", the
                // header becomes "km/h". This relies on the unit following the first space.
                string speed_txt = AppUtils.ToSpeedString(0.0, AppUtils.UnitSuffix.ABBR).Split(' ')[1];
                return speed_txt;
            }
        }

        /// <summary>
        /// Starts as "HDOP". QueryAllRouteDataAsync replaces it with "HDOP" when any queried device
        /// passes IS_NEW_GT_DEVICE, and with "EHPE" otherwise.
        /// </summary>
        string _wp_list_accuracy_header = "HDOP";
        public string WpListAccuracyColumnHeader
        {
            get => _wp_list_accuracy_header;
            set
            {
                _wp_list_accuracy_header = value;
                InvokePropertyChanged("WpListAccuracyColumnHeader");
            }
        }

        bool _is_timezone_visible = true;
        public bool IsTimezoneVisible
        {
            get => _is_timezone_visible;
            set
            {
                _is_timezone_visible = value;
                InvokePropertyChanged("IsTimezoneVisible");
            }
        }

        bool _is_country_visible = true;
        public bool IsCountryVisible
        {
            get => _is_country_visible;
            set
            {
                _is_country_visible = value;
                InvokePropertyChanged("IsCountryVisible");
            }
        }

        bool _is_altitude_visible = true;
        public bool IsAltitudeVisible
        {
            get => _is_altitude_visible;
            set
            {
                _is_altitude_visible = value;
                InvokePropertyChanged("IsAltitudeVisible");
            }
        }

        bool _is_distance_visible = true;
        public bool IsDistanceVisible
        {
            get => _is_distance_visible;
            set
            {
                _is_distance_visible = value;
                InvokePropertyChanged("IsDistanceVisible");
            }
        }

        bool _is_course_visible = true;
        public bool IsCourseVisible
        {
            get => _is_course_visible;
            set
            {
                _is_course_visible = value;
                InvokePropertyChanged("IsCourseVisible");
            }
        }

        bool _is_battery_visible = true;
        public bool IsBatteryVisible
        {
            get => _is_battery_visible;
            set
            {
                _is_battery_visible = value;
                InvokePropertyChanged("IsBatteryVisible");
            }
        }

        bool _is_satellites_visible = true;
        public bool IsSatellitesVisible
        {
            get => _is_satellites_visible;
            set
            {
                _is_satellites_visible = value;
                InvokePropertyChanged("IsSatellitesVisible");
            }
        }

        bool _is_satellites_qualified_visible = true;
        public bool IsSatellitesQualifiedVisible
        {
            get => _is_satellites_qualified_visible;
            set
            {
                _is_satellites_qualified_visible = value;
                InvokePropertyChanged("IsSatellitesQualifiedVisible");
            }
        }

        bool _is_accuracy_visible = true;
        public bool IsAccuracyVisible
        {
            get => _is_accuracy_visible;
            set
            {
                _is_accuracy_visible = value;
                InvokePropertyChanged("IsAccuracyVisible");
            }
        }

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

        /// <summary>
        /// Raises every width and size property in one pass, so the view re-reads the values the
        /// panel layout code has just assigned without one notification per assignment.
        /// </summary>
        public void UpdateSelectPanelLayout ()
        {
            InvokePropertyChanged("SelectPanelWidth");
            InvokePropertyChanged("SelectPanelMaxWidth");
            InvokePropertyChanged("DeviceTreeMaxHeight");
            InvokePropertyChanged("RouteDevNameWidth");
            InvokePropertyChanged("RouteTimeRangeWidth");
            InvokePropertyChanged("RouteTimeDurationWidth");
            InvokePropertyChanged("RouteTotalDistWidth");
            InvokePropertyChanged("RouteTotalWpWidth");
            InvokePropertyChanged("RouteSpeedAvgWidth");
            InvokePropertyChanged("RouteSpeedMaxWidth");
            InvokePropertyChanged("RouteAltitudeMinWidth");
            InvokePropertyChanged("RouteAltitudeMaxWidth");
            InvokePropertyChanged("WpListViewItemTimeWidth");
            InvokePropertyChanged("WpTimezoneWidth");
            InvokePropertyChanged("WpCountryWidth");
            InvokePropertyChanged("WpLatitudeWidth");
            InvokePropertyChanged("WpLongitudeWidth");
            InvokePropertyChanged("WpAltitudeWidth");
            InvokePropertyChanged("WpDistanceWidth");
            InvokePropertyChanged("WpSpeedValueWidth");
            InvokePropertyChanged("WpCourseWidth");
            InvokePropertyChanged("WpBatteryWidth");
            InvokePropertyChanged("WpSatellitesWidth");
            InvokePropertyChanged("WpSatellitesQualifiedWidth");
            InvokePropertyChanged("WpAccuracyWidth");
        }

        /// <summary>
        /// The unit is chosen from the profile's IsMetricOrDefault on every read. The setter
        /// ignores the value it is given and only notifies, so any assignment forces the header to
        /// be read again.
        /// </summary>
        public string RouteListDistanceColumnHeader
        {
            get
            {
                if (App.Current.AppSettingProfile.IsMetricOrDefault)
                {
                    return App.L10String("UnitAbbr_KM");
                }
                else
                {
                    return App.L10String("UnitAbbr_Mile");
                }
            }

            set
            {
                InvokePropertyChanged("RouteListDistanceColumnHeader");
            }
        }

        string _application_message;
        /// <summary>
        /// A new message is stored only when it is non-null and differs from the current one: for
        /// null, value?.Equals gives null, which is not equal to false, so a null assignment is
        /// ignored. On a change it also refreshes the message color and the selection count before
        /// notifying the text itself.
        /// </summary>
        public string ProductMessage
        {
            get => _application_message;
            set
            {
                if (value?.Equals(_application_message) == false)
                {
                    _application_message = value;
                    InvokePropertyChanged("MessageFgBrush");
                    InvokeSelectCountMessage();
                    InvokePropertyChanged("ProductMessage");
                }
            }
        }

        /// <summary>
        /// Width, in pixels, of the selected-track message, chosen per culture LCID. Cultures that
        /// are not listed fall back to 240.
        /// </summary>
        public int SelTrackMsgWidth
        {
            get
            {
                switch (((App) Application.Current).Culture.LCID)
                {
                    case 1036:
                        {
                            return (265);
                        }

                    case 1031:
                        {
                            return (250);
                        }

                    case 1041:
                        {
                            return (200);
                        }

                    case 1028:
                        {
                            return (150);
                        }

                    case 1033:
                        {
                            return (240);
                        }

                    default:
                        {
                            return (240);
                        }
                }
            }
        }

        /// <summary>
        /// Text is "checked/total" over the route groups. For example, 2 checked out of 5 gives
        /// "2/5". With no groups at all the text is empty.
        /// </summary>
        public string GroupSelCount
        {
            get
            {
                var sel_count = 0;
                if (RouteListView_GroupItemList.Count == 0)
                {
                    return ("");
                }
                else
                {
                    foreach (var item in RouteListView_GroupItemList)
                    {
                        if (item.IsChecked)
                        {
                            sel_count++;
                        }
                    }
                    return (string.Format("{0}/{1}", sel_count, RouteListView_GroupItemList.Count));
                }
            }
        }

        /// <summary>
        /// Gray when the route list is empty and dark red otherwise, matching the empty and
        /// non-empty cases of GroupSelCount.
        /// </summary>
        public System.Windows.Media.Brush GroupSelCountTxtColor
        {
            get
            {
                if (RouteListView_GroupItemList.Count == 0)
                {
                    return (Brushes.Gray);
                }
                else
                {
                    return (Brushes.DarkRed);
                }
            }
        }

        /// <summary>
        /// Raises both selection-count properties together, because the text and its color depend
        /// on the same group list.
        /// </summary>
        public void InvokeSelectCountMessage()
        {
            InvokePropertyChanged("GroupSelCount");
            InvokePropertyChanged("GroupSelCountTxtColor");
        }

        /// <summary>
        /// Plain fields with no notification. MessageFgBrush reads them, and it is re-read only
        /// when ProductMessage changes, so a message set after a mode flag changes picks up the new
        /// color.
        /// </summary>
        public bool IsImportMode = false;
        public bool IsQueryMode = false;

        /// <summary>
        /// PrepareAndRedrawRouteListView sets both flags while it rebuilds the lists, and
        /// SetWpFocusAndBringUpMapWndToTop clears the waypoint flag just before it raises a focus
        /// event, so selection handlers can tell rebuild noise from user selection.
        /// </summary>
        public bool IgnoreRouteSelectionChangedEvent;
        public bool IgnoreWPointSelectionChangedEvent;

        /// <summary>
        /// Import mode takes priority over query mode, so if both flags are set the message is dark
        /// red.
        /// </summary>
        public Brush MessageFgBrush
        {
            get
            {
                if (IsImportMode)
                {
                    return (Brushes.DarkRed);
                }

                if (IsQueryMode)
                {
                    return (Brushes.DarkBlue);
                }

                return (Brushes.Black);
            }
        }
		
       
        public double MemoryUsageValue { get; set; }
        public string DeviceFWVersion { get; set; }

        bool _is_enable_download = true;
        public bool IsEnableDownload
        {
            get => _is_enable_download;
            set
            {
                _is_enable_download = value;
                InvokePropertyChanged("IsEnableDownload");
            }
        }

        bool _is_device_plugin;
        public bool IsDevicePlugIn
        {
            get => _is_device_plugin;
            set
            {
                _is_device_plugin = value;
                InvokePropertyChanged("IsDevicePlugIn");
            }
        }

        /// <summary>
        /// Backed entirely by the profile, with no local field. The setter writes only on a change
        /// and neither notifies nor queries. The include-hide command flushes edits and redraws the
        /// lists afterwards.
        /// </summary>
        public bool IsIncludeHide
        {
            get => (((App) Application.Current) != null) && AppSettingProfile.IsIncludeHide;
            set
            {
                if (AppSettingProfile.IsIncludeHide != value)
                {
                    AppSettingProfile.IsIncludeHide = value;
                }
            }
        }

        /// <summary>
        /// A change re-runs the whole query, because whether consecutive scheduled routes merge
        /// into one group is decided while AddNewRouteListWiewItem reads the routes.
        /// </summary>
        public bool IsCombineScheduled
        {
            get => (((App) Application.Current) != null) && AppSettingProfile.CombineScheduledWps;
            set
            {
                if (AppSettingProfile.CombineScheduledWps != value)
                {
                    AppSettingProfile.CombineScheduledWps = value;
                    QueryAllRouteDataAsync();
                }
            }
        }

        /// <summary>
        /// The focus group is the checked group with the earliest StartTime that lies before now.
        /// For example, checked groups starting at 08:00 and 06:00 today give the 06:00 group. With
        /// no checked group, or only future ones, null is passed on and UpdateWpointListView picks
        /// its own focus.
        /// </summary>
        async Task<WPointListViewDataItem> _RedrawWpointListView (bool bForce)
        {
            RouteListView_GroupItem focus_group_item = null;
            if (RouteListView_GroupItemList.Count != 0)
            {
                DateTime min_wp_time = DateTime.Now;
                foreach (var group_item in RouteListView_GroupItemList)
                {
                    if (group_item.IsChecked && group_item.StartTime < min_wp_time)
                    {
                        min_wp_time = group_item.StartTime;
                        focus_group_item = group_item;
                    }
                }
            }

            var to_wp_item = await UpdateWpointListView(focus_group_item, bForce);
            return (to_wp_item);
        }

        public void UpdateWpListHeaderUI ()
        {
            InvokePropertyChanged("ListTimeColumnHeader");
        }

        /// <summary>
        /// When the profile shows the start icon, no marks are disabled. Otherwise the route
        /// endpoint marks are disabled on the map.
        /// </summary>
        public void IsShowStartIconOnMapUI ()
        {
            var mapVM = SharedVM.Get<MapViewModel>();
            bool IsShowStartIconOnMap = ((App) Application.Current).AppSettingProfile.ShowStartIconOnMap;
            mapVM.Settings.DisabledMarks = IsShowStartIconOnMap ? MarkKind.NONE : MarkKind.ENDPOINTS;
        }

        public void UpdateIsCombineScheduledUI ()
        {
            InvokePropertyChanged("ListTimeColumnHeader");
            InvokePropertyChanged("IsCombineScheduled");
        }

        public ICommand OnIncludeHideClick { get; }

        /// <summary>
        /// Pending waypoint edits are written to the database before the pools are cleared, because
        /// clearing first would drop them. The group list is then rebuilt with the new hide filter
        /// before distances are recomputed, since the rebuild replaces the list the distance loop
        /// walks.
        /// </summary>
        async Task DoIncludeHideClick (Window window)
        {
            if (window != null)
            {
                Log.D(TAG, "MainWndViewModel::DoIncludeHideClick()");
                Log.DebugFormat(TAG, "             IsIncludeHide: {0}", (IsIncludeHide ? "ON" : "OFF"));

                await UpdateViewModelDataAndDB(GetAllModifyPoolData());
                ClearAllModifyPoolData();

                await PrepareAndRedrawRouteListView(null, true);
                foreach (var route_group_item in RouteListView_GroupItemList)
                {
                    route_group_item.ReCalculateDistance(true);
                    route_group_item.InvokeUpdateRouteUI();
                }
            }
        }

        /// <summary>
        /// IsAllTimeRange and IsSelTimeRange share this one field, and each setter raises both
        /// names. A query starts only on an actual change. For example, switching from a selected
        /// range to all time runs QueryAllRouteDataAsync over the all-time span.
        /// </summary>
        bool _is_all_time_range = true;
        public bool IsAllTimeRange
        {
            get => _is_all_time_range;
            set
            {
                if (_is_all_time_range != value)
                {
                    _is_all_time_range = value;
                    InvokePropertyChanged("IsAllTimeRange");
                    InvokePropertyChanged("IsSelTimeRange");

                    if (_is_all_time_range)
                    {
                        QueryAllRouteDataAsync();
                    }
                }
            }
        }

        /// <summary>
        /// Setting this to true when the field is currently true, meaning all time, flips the field
        /// to false and queries the selected range. Setting it to a value it already has changes
        /// nothing.
        /// </summary>
        public bool IsSelTimeRange
        {
            get => !_is_all_time_range;
            set
            {
                if (_is_all_time_range == value)
                {
                    _is_all_time_range = !value;
                    InvokePropertyChanged("IsSelTimeRange");
                    InvokePropertyChanged("IsAllTimeRange");

                    if (!_is_all_time_range)
                    {
                        QueryAllRouteDataAsync();
                    }
                }
            }
        }

        /// <summary>
        /// Lower bound offered for date selection; the constructor sets it to 1 January 2000.
        /// </summary>
        public DateTime ValidateStartDate { get; set; }

        DateTime _validateTime;
        public DateTime ValidateEndDate
        {
            // Each read recomputes from the clock: today's midnight plus one day minus one second.
            // For example, any time on 5 March gives 5 March 23:59:59.
            get
            {
                _validateTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
                _validateTime = _validateTime.AddDays(1).AddSeconds(-1);

                return ( _validateTime );
            }
            set
            {
                _validateTime = value;
            }
        }

        DateTime _selectBgnDate = DateTime.Now;
        public DateTime SelectBgnDateTime
        {
            get => _selectBgnDate;
            set
            {
                // Equality is checked on the UTC file time, to 100 ns. Any real change re-runs the
                // query with the last device list.
                if (_selectBgnDate.ToFileTimeUtc() != value.ToFileTimeUtc())
                {
                    _selectBgnDate = value;
                    InvokePropertyChanged("SelectBgnDateTime");

                    QueryAllRouteDataAsync();
                }
            }
        }

        DateTime _selectEndDate = DateTime.Now;
        public DateTime SelectEndDateTime
        {
            get => _selectEndDate;
            set
            {
                if (_selectEndDate.ToFileTimeUtc() != value.ToFileTimeUtc())
                {
                    _selectEndDate = value;
                    InvokePropertyChanged("SelectEndDateTime");
                    QueryAllRouteDataAsync();
                }
            }
        }

        /// <summary>
        /// _query_mode is the grouping selected for the next fetch. _prev_query_mode is set to it
        /// only when a fetch actually reads the database, and it is reset to QUERY_UNDEF at the
        /// start of every query.
        /// </summary>
        DISPLAY_MODE _query_mode = DISPLAY_MODE.QUERY_UNDEF;
        DISPLAY_MODE _prev_query_mode = DISPLAY_MODE.QUERY_UNDEF;
        /// <summary>
        /// The value written is ignored: any assignment selects day mode, radio-button style, and
        /// all three mode properties are re-read. These setters never query; the mode commands do
        /// that.
        /// </summary>
        public bool DisplayDayMode
        {
            get => _query_mode == DISPLAY_MODE.QUERY_DAY;
            set
            {
                _query_mode = DISPLAY_MODE.QUERY_DAY;
                InvokePropertyChanged("DisplayDayMode");
                InvokePropertyChanged("DisplayWeekMode");
                InvokePropertyChanged("DisplayMonthMode");
            }
        }

        public bool DisplayWeekMode
        {
            get => _query_mode == DISPLAY_MODE.QUERY_WEEK;
            set
            {
                _query_mode = DISPLAY_MODE.QUERY_WEEK;
                InvokePropertyChanged("DisplayWeekMode");
                InvokePropertyChanged("DisplayDayMode");
                InvokePropertyChanged("DisplayMonthMode");
            }
        }

        public bool DisplayMonthMode
        {
            get => _query_mode == DISPLAY_MODE.QUERY_MONTH;
            set
            {
                _query_mode = DISPLAY_MODE.QUERY_MONTH;
                InvokePropertyChanged("DisplayMonthMode");
                InvokePropertyChanged("DisplayDayMode");
                InvokePropertyChanged("DisplayWeekMode");
            }
        }

        /// <summary>
        /// The tree belongs to the instance. The three lists below are static, so static helpers
        /// such as DeleteRouteList_GroupItem and RemoveDeviceCacheDataAndInfo edit the same
        /// collections that the view binds to.
        /// </summary>
        public ObservableCollection<TreeDataNodeItem> DeviceTreeView_ItemTree { get; set; }
        public static List<RouteListViewDataItem> RouteListView_QueryDbItems { get; set; }
        public static ObservableCollection<RouteListView_GroupItem> RouteListView_GroupItemList { get; set; }
        public static ObservableCollection<WPointListViewDataItem> WPointListView_ItemList { get; set; }

        /// <summary>
        /// Each read of the property logs and builds a new command object. Help can always execute.
        /// </summary>
        public ICommand OnHelpClick
        {
            get
            {
                Log.D(TAG, "### OnHelpClick() ... BTN click");

                return new DelegateCommand<Window>(
                    DoHelpAction,
                    CanHelpExecute
                );
            }
        }

        /// <summary>
        /// Shows the help dialog modally, owned by the window passed as the command parameter. A
        /// null window does nothing.
        /// </summary>
        private void DoHelpAction (Window window)
        {
            if (window != null)
            {
                Log.D(TAG, "MainWndViewModel::DoHelpAction() - WND: " + window.ToString());
                new HelpAbout() { Owner = window }.ShowDialog();
            }
        }

        public bool CanHelpExecute(Window window)
        {
            return (true);
        }

        /// <summary>
        /// Each read builds a new command whose action awaits DoDayModeAction with the window
        /// parameter.
        /// </summary>
        public ICommand OnDayModeClick
        {
            get
            {
                return new DelegateCommand<Window>(
                    async (Window) => { await DoDayModeAction(Window); },
                    CanDayModeExecute
                );
            }
        }

        /// <summary>
        /// Does nothing when the last completed fetch already used day grouping. For example,
        /// clicking Day twice re-queries only the first time, while a query that is still running
        /// has reset the previous mode, so a click during it always passes this check.
        /// </summary>
        private async Task DoDayModeAction (Window window)
        {
            if ((window != null) && (_prev_query_mode != DISPLAY_MODE.QUERY_DAY))
            {
                Log.DebugFormat(TAG, "MainWndViewModel::DoDayModeAction() ... IsIncludeHide: {0}", (IsIncludeHide ? "ON" : "OFF"));

                _query_mode = DISPLAY_MODE.QUERY_DAY;
                await QueryAllRouteDataAsync(_queryDevices);
            }
        }

        public bool CanDayModeExecute(Window window)
        {
            return (true);
        }

        public ICommand OnWeekModeClick
        {
            get
            {
                return new DelegateCommand<Window>(
                    async (Window) => { await DoWeekModeAction(Window); },
                    CanWeekModeExecute
                );
            }
        }

        /// <summary>
        /// Same guard as DoDayModeAction, for week grouping; the re-query reuses the last device
        /// list.
        /// </summary>
        private async Task DoWeekModeAction (Window window)
        {
            if ((window != null) && (_prev_query_mode != DISPLAY_MODE.QUERY_WEEK))
            {
                Log.DebugFormat(TAG, "MainWndViewModel::DoWeekModeAction() ... IsIncludeHide: {0}", (IsIncludeHide ? "ON" : "OFF"));

                _query_mode = DISPLAY_MODE.QUERY_WEEK;
                await QueryAllRouteDataAsync(_queryDevices);
            }
        }

        public bool CanWeekModeExecute(Window window)
        {
            return (true);
        }

        public ICommand OnMonthModeClick
        {
            get
            {
                return new DelegateCommand<Window>(
                    async (Window) => { await DoMonthModeAction (Window); },
                    CanMonthModeExecute
                );
            }
        }

        /// <summary>
        /// Same guard as DoDayModeAction, for month grouping; the re-query reuses the last device
        /// list.
        /// </summary>
        private async Task DoMonthModeAction(Window window)
        {
            if ((window != null) && (_prev_query_mode != DISPLAY_MODE.QUERY_MONTH))
            {
                Log.DebugFormat(TAG, "MainWndViewModel::DoMonthModeAction() ... IsIncludeHide: {0}", (IsIncludeHide ? "ON" : "OFF"));

                _query_mode = DISPLAY_MODE.QUERY_MONTH;
                await QueryAllRouteDataAsync(_queryDevices);
            }
        }

        public bool CanMonthModeExecute(Window window)
        {
            return (true);
        }

        /// <summary>
        /// Linear, case-sensitive search of the system group's direct children only; user groups
        /// are not searched. Returns null when no device ID matches.
        /// </summary>
        public static TreeDataNodeItem GetDeviceNodeByDeviceID (string deviceID)
        {
            foreach (var sub_node in mSystemGroupNode.NodeItems)
            {
                if (deviceID.Equals(sub_node.DevInfo.DeviceID))
                {
                    return (sub_node);
                }
            }

            return (null);
        }

        /// <summary>
        /// Returns a new list, so callers can keep or iterate it while the tree's own collection
        /// changes.
        /// </summary>
        public List<TreeDataNodeItem> GetAllDeviceNodeItem
        {
            get
            {
                var node_list = (mSystemGroupNode.NodeItems).ToList();
                return ( node_list );
            }
        }

        /// <summary>
        /// Returns (false, null) when the system node or devInfo is null. A new child is created
        /// when the ID is unknown. A known node is filled in only when it has no DevInfo. Otherwise
        /// the existing node is returned with added false and its plug-in flag untouched. The
        /// display name is the alias when it is non-empty, and the device name otherwise.
        /// </summary>
        public (bool node_added, TreeDataNodeItem dev_node_item) AddDeviceToSystemNode (GtDeviceInfo devInfo, bool download_fm_device)
        {
            bool bAdded = false;
            TreeDataNodeItem deviceNode = null;

            if ( mSystemGroupNode != null && devInfo != null)
            {
                Log.DebugFormat(TAG, "View --> MainWndViewModel::AddDeviceToTreeIfNoExist() ... {0}", devInfo.ToString());
                Log.DebugFormat(TAG, "DEV_NAME:  {0}", devInfo.Name);
                Log.DebugFormat(TAG, "DEV_ALIAS: {0}", (string.IsNullOrEmpty(devInfo.Alias) ? "" : devInfo.Alias));
                Log.DebugFormat(TAG, "DEV_ID:    {0}", devInfo.DeviceID);

                deviceNode = GetDeviceNodeByDeviceID(devInfo.DeviceID);


                if (deviceNode == null)
                {
                    bAdded = true;

                    deviceNode = new TreeDataNodeItem()
                    {
                        Parent = mSystemGroupNode,
                        NodeName = ((string.IsNullOrEmpty(devInfo.Alias) == false) ? devInfo.Alias : devInfo.Name),
                        DevInfo = devInfo,
                        IsPlugIn = download_fm_device,
                    };

                    mSystemGroupNode.NodeItems.Add(deviceNode);
                    mSystemGroupNode.InvokeUpdateUI();
                }
                else
                {
                    if (deviceNode.DevInfo == null)
                    {
                        bAdded = true;
                        deviceNode.NodeName = ((string.IsNullOrEmpty(devInfo.Alias) == false) ? devInfo.Alias : devInfo.Name);
                        deviceNode.DevInfo = devInfo;
                        deviceNode.IsPlugIn = download_fm_device;
                    }
                }
            }

            return ( (bAdded, deviceNode) );
        }

        /// <summary>
        /// Async void, so callers cannot await it. The 500 ms sleep runs on a pool thread, and the
        /// rest resumes on the caller's context; when queued through the dispatcher, that is the UI
        /// thread. The waypoint-ignore flag is cleared first so the window handles the focus event
        /// that follows.
        /// </summary>
        public async void  SetWpFocusAndBringUpMapWndToTop(ExternalMapWnd externMapWnd, WPointListViewDataItem focus_wp_item)
        {
            Log.DebugFormat(TAG, ">>> SetWpFocusAndBringUpMapWndToTop() ... THREAD: {0}", Thread.CurrentThread.ManagedThreadId);

            if ( (MainWnd_EventHandleObject != null) && (focus_wp_item != null))
            {
                await Task.Factory.StartNew(() => { Thread.Sleep(500); });

                IgnoreWPointSelectionChangedEvent = false;

                Log.DebugFormat(TAG, "(1) ~~> SetWpFocus - wp_item: {0}", focus_wp_item.DisplayTime);
                MainWnd_EventHandleObject(this, new EventArgs<EVENT_TYPE, object>(EVENT_TYPE.FOCUS_WPOINT_LISTVIEW_ITEM, new ParamArgs<(GtMapPlayCursor map_cursor, WPointListViewDataItem wp_item)>((null, focus_wp_item))));

                if (externMapWnd != null)
                {
                    Log.DebugFormat(TAG, "(2) ~~> BringUpMapWndToTop...");
                    externMapWnd.Activate();
                }
            }

            Log.DebugFormat(TAG, "<<< SetWpFocusAndBringUpMapWndToTop() <<<");
        }

        /// <summary>
        /// Hooks the map's marker and play-cursor events, rebuilds the waypoint rows, and queues
        /// the focus at ApplicationIdle so it runs only after the dispatcher has worked through
        /// pending work such as layout.
        /// </summary>
        public void ReConstructMapViewAndWpData (ExternalMapWnd externMapWnd)
        {
            Log.DebugFormat(TAG, "### MainWndViewModel::ReConstructMapViewAndWpData >>>");

            MapViewModel mapVM = SharedVM.Get<MapViewModel>();

            lock (mapVM)
            {
                mapVM.MapMarkers.CollectionChanged += OnMapMarkersChanged;
                mapVM.PropertyChanged += (s, arg) =>
                {
                    if (arg.PropertyName == "PlayCursor")
                    {
                        OnMapPlayCursorChanged();
                    }
                };
            }

            WPointListViewDataItem to_wp_item = ReConstructWpData();

            if ((MainWnd_EventHandleObject != null) && (to_wp_item != null))
            {
                // The trailing object array becomes the second delegate argument, so the call
                // receives externMapWnd and to_wp_item in that order.
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action<ExternalMapWnd, WPointListViewDataItem>(SetWpFocusAndBringUpMapWndToTop), externMapWnd, new object[] { to_wp_item });
            }

            Log.DebugFormat(TAG, "### MainWndViewModel::ReConstructMapViewAndWpData <<<");
        }

        /// <summary>
        /// Returns the row with the smallest waypoint timestamp, or null when the list is empty,
        /// and refreshes every row for the new panel layout. The start-icon setting is applied
        /// after the lock is released.
        /// </summary>
        public WPointListViewDataItem ReConstructWpData ()
        {
            WPointListViewDataItem to_wp_item;

            lock (WPointListView_ItemList)
            {
                to_wp_item = (WPointListView_ItemList.Count() == 0 ? null : WPointListView_ItemList.First());

                foreach (var wp_item in WPointListView_ItemList)
                {
                    // to_wp_item starts as the first row, so it is non-null whenever this loop
                    // body runs, and a later row replaces it only when its timestamp is strictly
                    // earlier.
                    if (wp_item.wp.Timestamp < to_wp_item.wp.Timestamp)
                    {
                        to_wp_item = wp_item;
                    }

                    wp_item.InvokeUpdateWpUI_ForLeftRightPanelChange();
                }
            }

            IsShowStartIconOnMapUI();
            return (to_wp_item);
        }

        /// <summary>
        /// Async void and meant to run once, before the other tree members are used: it creates
        /// mSystemGroupNode and memUsageInfo. The device loop awaits the database, so the tree
        /// fills in after the caller has returned.
        /// </summary>
        public async void PrepareViewModelData ()
        {
            MapViewModel mapVM = SharedVM.Get<MapViewModel>();

            lock (mapVM)
            {
                mapVM.MapMarkers.CollectionChanged += OnMapMarkersChanged;
                mapVM.PropertyChanged += (s, arg) =>
                {
                    if (arg.PropertyName == "PlayCursor")
                    {
                        OnMapPlayCursorChanged();
                    }
                };
            }

            // The system group's label is localized. User groups added later sort after it,
            // because AddUserDefineGroup compares IDs only among GROUP nodes.
            mSystemGroupNode = new TreeDataNodeItem() { Parent = null, NodeType = NODE_TYPE.SYSTEM_GROUP, NodeName = App.L10String("uiDevTreeAllDevices") };
            List<AppDeviceInfo> new_app_dev_info_list = new List<AppDeviceInfo>();

            /*
             *** Force ALL devices under SYSTEM_GROUP, except "course".
             */
            var dev_list = await GtDbUtils.GetDeviceItemsAsync();
            foreach (var devInfo in dev_list)
            {
                Log.DebugFormat(TAG, "DEV_NAME:  {0}", devInfo.Name);
                Log.DebugFormat(TAG, "DEV_ALIAS: {0}", (string.IsNullOrEmpty(devInfo.Alias) ? "" : devInfo.Alias));
                Log.DebugFormat(TAG, "DEVICE:    {0} (MODEL: {1})", devInfo.ToString(), devInfo.Model.ToString());

                // Course-model entries are left out of the tree, and so their device info is also
                // dropped from the profile when the list is replaced below.
                if (devInfo.Model == GtModel.course)
                {
                    Log.DebugFormat(TAG, "--> SKIP");
                    continue;
                }

                var deviceNode = new TreeDataNodeItem()
                {
                    Parent = mSystemGroupNode,
                    NodeName = ((string.IsNullOrEmpty(devInfo.Alias) == false) ? devInfo.Alias : devInfo.Name),
                    DevInfo = devInfo,
                };

                mSystemGroupNode.NodeItems.Add(deviceNode);
                AppDeviceInfo app_dev_info = AppSettingProfile.GetAppDeviceInfo(devInfo.DeviceID, true);
                new_app_dev_info_list.Add(app_dev_info);
            }

            // The profile's device list is replaced with entries only for the devices just loaded,
            // and then saved. Info for devices no longer in the database is discarded at this
            // point.
            AppSettingProfile.AppDeviceInfoList.Clear();
            AppSettingProfile.AppDeviceInfoList.AddRange(new_app_dev_info_list);
            AppSettingProfile.Save();

            DeviceTreeView_ItemTree.Add(mSystemGroupNode);

            /*
             *** User groups and their devices, as the profile keeps them.
             */
            foreach (var user_group in AppSettingProfile.UserGroups)
            {
                // The third tuple field, IsPublic, is passed as is_expanded, and
                // AddUserDefineGroup keeps the profile entry unchanged when one already exists for
                // that token.
                var group_node = AddUserDefineGroup(user_group.Name, user_group.Token, user_group.IsPublic);
                foreach (var pair in AppSettingProfile.UserGroupPairList.Where(x => x.GroupUniqueID.Equals(user_group.Token)))
                {
                    // Re-adds each stored device to its group by ID. Only devices present in the
                    // system group are found, so pairs whose device is gone add nothing.
                    AddDeviceIdToGroup(group_node.UniqueID, pair.DeviceID);
                }
            }
            // Created last, so UpdateRouteOnMap skips memory logging until the tree is complete.
            memUsageInfo = new MemoryUsageInfo();
        }

        /// <summary>
        /// Collects every group's pending waypoint edits without clearing them. Callers write the
        /// list out with UpdateViewModelDataAndDB and then call ClearAllModifyPoolData.
        /// </summary>
        public List<GtWaypoint> GetAllModifyPoolData()
        {
            List<GtWaypoint> wp_modify_list = new List<GtWaypoint>();

            foreach (var group_item in RouteListView_GroupItemList)
            {
                var modify_pool_list = group_item.GetModifyPoolWpointList();
                if (modify_pool_list.Count() > 0)
                {
                    Log.DebugFormat(TAG, "--> device_name: {0}, modify_count: {1}", group_item.DeviceName, modify_pool_list.Count());
                    wp_modify_list.AddRange(modify_pool_list);
                }
            }

            return (wp_modify_list);
        }

        /// <summary>
        /// Empties each group's pending-edit pool. It should only follow a write of those edits, or
        /// the edits are lost.
        /// </summary>
        public void ClearAllModifyPoolData()
        {
            foreach (var group_item in RouteListView_GroupItemList)
            {
                group_item.RemoveModifyPoolWpointList();
            }
        }

        /// <summary>
        /// Returns -1 without opening a database context when the list is empty. Otherwise it
        /// returns the count reported by UpdateWaypointItemsAsync and disposes its own context
        /// afterwards.
        /// </summary>
        public static async Task<int> UpdateViewModelDataAndDB(List<GtWaypoint> wp_modify_db_list)
        {
            int update_db_count = -1;
            if (wp_modify_db_list.Count() > 0)
            {
                Log.DebugFormat(TAG, ">>> MainWndViewModel::UpdateViewModelDataAndDB() >>>");

                Log.DebugFormat(TAG, "    ==> CALL UpdateWaypointItemsAsync() --> WPOINTS: {0} >>>", wp_modify_db_list.Count());

                var _dbContext = GtDbManager.Instance.NewDbContext;

                update_db_count = await GtDbUtils.UpdateWaypointItemsAsync(_dbContext, wp_modify_db_list);

                _dbContext.Dispose();

                Log.DebugFormat(TAG, "        return fm: UpdateWaypointItemsAsync() ... {0}", update_db_count);
                Log.DebugFormat(TAG, "<<< MainWndViewModel::UpdateViewModelDataAndDB() <<< ... {0}", update_db_count);
            }
            return (update_db_count);
        }

        /// <summary>
        /// Removes the first info whose RouteIdentifyName matches and returns right away, so the
        /// foreach never continues over the list it has just modified. Returns false when nothing
        /// matches.
        /// </summary>
        static bool _DeleteRouteInfo(List<AppRouteInfo> appRouteInfoList, RouteListViewDataItem route_item)
        {
            foreach (var info_item in appRouteInfoList)
            {
                if (info_item.RouteIdentifyName.Equals(route_item.RouteIdentifyName))
                {
                    appRouteInfoList.Remove(info_item);
                    return (true);
                }
            }

            return (false);
        }

        /// <summary>
        /// Case-sensitive name match among top-level GROUP nodes. A null name returns null without
        /// a search.
        /// </summary>
        public TreeDataNodeItem FindUserDefineGroupByName (string group_name)
        {
            if (group_name == null)
            {
                return (null);
            }

            foreach (var tree_item in DeviceTreeView_ItemTree)
            {
                if ((tree_item.NodeType == NODE_TYPE.GROUP) && (tree_item.NodeName.Equals(group_name)))
                {
                    return (tree_item);
                }
            }

            return (null);
        }

        /// <summary>
        /// A blank or whitespace-only name is treated as null and replaced by a generated one. The
        /// localized "uiGroup" format is tried with index 1, 2, 3 and so on; each clash restarts
        /// the scan with the next index. For example, with the names for 1 and 2 taken, the result
        /// uses 3.
        /// </summary>
        public TreeDataNodeItem AddUserDefineGroup (string group_name, string unique_id, bool is_expanded)
        {
            if (group_name != null)
            {
                group_name = group_name.Trim();
                if (group_name.Length == 0)
                {
                    group_name = null;
                }
            }

            if (group_name == null)
            {
                bool byTimeUnqiue;
                int index = 1;
                do
                {
                    byTimeUnqiue = true;
                    group_name = string.Format(App.L10String("uiGroup"), index);

                    foreach (var tree_item in DeviceTreeView_ItemTree)
                    {
                        if ((tree_item.NodeType == NODE_TYPE.GROUP) && (tree_item.NodeName.Equals(group_name)))
                        {
                            index++;
                            byTimeUnqiue = false;
                            break;
                        }
                    }
                }
                while (!byTimeUnqiue);
            }

            if (unique_id == null)
            {
                // A null ID means a brand new group. Groups restored from the profile pass their
                // stored token, so the same group keeps the same ID across runs.
                unique_id = TreeDataNodeItem.NewUniqueID();
            }

            TreeDataNodeItem usrdef_group_node = new TreeDataNodeItem()
            {
                Parent = null,
                NodeType = NODE_TYPE.GROUP,
                NodeName = group_name,
                UniqueID = unique_id,
            };

            // Inserts before the first GROUP node whose UniqueID compares greater, keeping user
            // groups ordered by ID. If no insert happened, the count is unchanged and the node is
            // appended.
            int index_ctx = DeviceTreeView_ItemTree.Count;
            for (int i = 0; i < index_ctx; i++)
            {
                var tree_item = DeviceTreeView_ItemTree[i];
                if (tree_item.NodeType == NODE_TYPE.GROUP)
                {
                    if ( string.Compare(unique_id, tree_item.UniqueID) < 0 )
                    {
                        DeviceTreeView_ItemTree.Insert(i, usrdef_group_node);
                        break;
                    }
                }
            }
            if (index_ctx == DeviceTreeView_ItemTree.Count)
            {
                DeviceTreeView_ItemTree.Add(usrdef_group_node);
            }

            // The profile entry is added only when no entry with this ID exists, so restoring
            // groups at start-up does not duplicate them. The profile is not saved here.
            if (AppSettingProfile.UserGroups.Exists(x => x.Item2.Equals(usrdef_group_node.UniqueID)) == false)
            {
                AppSettingProfile.UserGroups.Add((usrdef_group_node.NodeName, usrdef_group_node.UniqueID, is_expanded));
            }

            return (usrdef_group_node);
        }

        /// <summary>
        /// Only GROUP nodes are removed. The group disappears from the tree, from the stored groups
        /// and from every stored group–device pair, all keyed by UniqueID; the profile is not saved
        /// here.
        /// </summary>
        public void RemoveGroup(TreeDataNodeItem sel_group_node)
        {
            if (sel_group_node.NodeType != NODE_TYPE.GROUP)
            {
                return;
            }

            DeviceTreeView_ItemTree.Remove(sel_group_node);
            AppSettingProfile.UserGroups.RemoveAll(x => x.Item2.Equals(sel_group_node.UniqueID));
            AppSettingProfile.UserGroupPairList.RemoveAll(x => x.GroupUniqueID.Equals(sel_group_node.UniqueID));
        }

        /// <summary>
        /// Only DEVICE nodes are handled. Every node with the same device ID, in the system group
        /// and in user groups, takes the new name, which is also stored as the alias. AddDeviceItem
        /// then writes the device info to the database.
        /// </summary>
        public void RenameAllDeviceItem (TreeDataNodeItem cur_node_item)
        {
            if (cur_node_item.NodeType != NODE_TYPE.DEVICE)
            {
                return;
            }

            string dev_id = cur_node_item.DevInfo.DeviceID;

            foreach (var tree_item in DeviceTreeView_ItemTree)
            {
                if ((tree_item.NodeType == NODE_TYPE.SYSTEM_GROUP) || (tree_item.NodeType == NODE_TYPE.GROUP))
                {
                    foreach (var node_item in tree_item.NodeItems)
                    {
                        if (dev_id.Equals(node_item.DevInfo.DeviceID))
                        {
                            node_item.NodeName = cur_node_item.NodeName;
                            node_item.DevInfo.Alias = node_item.NodeName;
                            node_item.InvokeUpdateUI();

                            Log.DebugFormat(TAG, "==> NodeName:{0} ... DEV_NAME:{1}, DEV_ALIAS:{2}", node_item.NodeName, node_item.DevInfo.Name, (string.IsNullOrEmpty(node_item.DevInfo.Alias) ? "" : node_item.DevInfo.Alias));
                        }
                    }
                }
            }

            GtDbUtils.AddDeviceItem(cur_node_item.DevInfo, false);
        }

        /// <summary>
        /// Refreshes every tree node that shows the given device, in both the system group and user
        /// groups, without changing any data.
        /// </summary>
        public void InvokeAllDeviceNodeByDeviceID(string dev_id)
        {
            foreach (var tree_item in DeviceTreeView_ItemTree)
            {
                if ((tree_item.NodeType == NODE_TYPE.SYSTEM_GROUP) ||
                    (tree_item.NodeType == NODE_TYPE.GROUP))
                {
                    foreach (var node_item in tree_item.NodeItems)
                    {
                        if (dev_id.Equals(node_item.DevInfo.DeviceID))
                        {
                            node_item.InvokeUpdateUI();
                            Log.DebugFormat(TAG, "==> NodeName:{0} ... DEV_NAME:{1}, DEV_ALIAS:{2}", node_item.NodeName, node_item.DevInfo.Name, (string.IsNullOrEmpty(node_item.DevInfo.Alias) ? "" : node_item.DevInfo.Alias));
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Route groups carry their own copy of the device name, so a tree rename does not reach
        /// them on its own.
        /// </summary>
        public void RenameRouteDeviceItem (TreeDataNodeItem cur_node_item)
        {
            foreach (var group_item in RouteListView_GroupItemList.Where(x => x.DeviceID.Equals(cur_node_item.DevInfo.DeviceID)))
            {
                group_item.DeviceName = cur_node_item.NodeName;
                group_item.InvokeUpdateRouteUI();
            }
        }

        /// <summary>
        /// Returns the system group's devices sorted by node name, minus those already in
        /// group_item. For example, system A, B, C with group B gives A, C. Each removal is
        /// followed by a break, so the inner list is never iterated after it changes.
        /// </summary>
        public List<TreeDataNodeItem> GetNoExistDevicesInGroup (TreeDataNodeItem group_item)
        {
            Log.DebugFormat(TAG, ">>> MainWndViewModel::GetNoExistDevicesInGroup() >>>");

            List<TreeDataNodeItem> dev_list_in_system = new List<TreeDataNodeItem>();
            foreach (var tree_item in DeviceTreeView_ItemTree)
            {
                if (tree_item.NodeType == NODE_TYPE.SYSTEM_GROUP)
                {
                    foreach (var node_item in tree_item.NodeItems)
                    {
                        dev_list_in_system.Add(node_item);
                    }
                }
            }
            dev_list_in_system.Sort(delegate (TreeDataNodeItem x, TreeDataNodeItem y) { return x.NodeName.CompareTo(y.NodeName); });

            foreach (var tree_item in DeviceTreeView_ItemTree)
            {
                if (tree_item.NodeType == NODE_TYPE.GROUP)
                {
                    if (tree_item.Equals(group_item))
                    {
                        foreach (var node_item in tree_item.NodeItems)
                        {
                            foreach (var sys_item in dev_list_in_system)
                            {
                                if (sys_item.DevInfo.DeviceID.Equals(node_item.DevInfo.DeviceID))
                                {
                                    dev_list_in_system.Remove(sys_item);
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            Log.DebugFormat(TAG, "<<< MainWndViewModel::GetNoExistDevicesInGroup() <<<");
            return (dev_list_in_system);
        }

        /// <summary>
        /// Adds the device only when it is not yet in the group, so repeated calls cannot duplicate
        /// it. An unknown or already present ID does nothing.
        /// </summary>
        public void AddNewDeviceToGroup(TreeDataNodeItem group_item, string device_id)
        {
            var dev_items_no_in_group = GetNoExistDevicesInGroup(group_item);
            foreach (var sys_dev_item in dev_items_no_in_group)
            {
                if (sys_dev_item.DevInfo.DeviceID.Equals(device_id))
                {
                    _AddDevCopyToGroup(group_item.UniqueID, sys_dev_item);
                    return;
                }
            }
        }

        /// <summary>
        /// Looks only in the first SYSTEM_GROUP node; the outer break stops the search there. There
        /// is no check for a copy already in the group. Start-up restore uses this path.
        /// </summary>
        public void AddDeviceIdToGroup(string group_unique_id, string device_id)
        {
            TreeDataNodeItem sys_dev_item = null;
            foreach (var tree_item in DeviceTreeView_ItemTree)
            {
                if (tree_item.NodeType == NODE_TYPE.SYSTEM_GROUP)
                {
                    foreach (var node_item in tree_item.NodeItems)
                    {
                        if (node_item.DevInfo.DeviceID.Equals(device_id))
                        {
                            sys_dev_item = node_item;
                            break;
                        }
                    }
                    break;
                }
            }

            if (sys_dev_item != null)
            {
                _AddDevCopyToGroup(group_unique_id, sys_dev_item);
            }
        }

        /// <summary>
        /// Points every tree node of the same device at the upgraded info, then renames the tree
        /// and route groups and refreshes the status bar. The order matters, because the rename and
        /// the message both read the new info.
        /// </summary>
        public void UpdateDevInfoForSameDevID(TreeDataNodeItem upgrade_item)
        {
            string dev_id = upgrade_item.DevInfo.DeviceID;
            GtDeviceInfo new_devInfo = upgrade_item.DevInfo;

            foreach (var tree_item in DeviceTreeView_ItemTree)
            {
                if ((tree_item.NodeType == NODE_TYPE.SYSTEM_GROUP) || (tree_item.NodeType == NODE_TYPE.GROUP))
                {
                    foreach (var node_item in tree_item.NodeItems)
                    {
                        if (node_item.DevInfo.DeviceID.Equals(dev_id))
                        {
                            node_item.DevInfo = new_devInfo;
                        }
                    }
                }
            }

            RenameAllDeviceItem(upgrade_item);
            RenameRouteDeviceItem(upgrade_item);
            PrepareStatusBarMessage(upgrade_item);
        }

        /// <summary>
        /// The copy shares the system node's DevInfo object, so a later alias change through either
        /// node shows in both. The node joins the first GROUP with the given ID. A profile pair is
        /// recorded only when it is not stored yet, so restoring from the profile does not
        /// duplicate pairs.
        /// </summary>
        public void _AddDevCopyToGroup (string group_unique_id, TreeDataNodeItem sys_dev_item)
        {
            foreach (var node in DeviceTreeView_ItemTree)
            {
                if ((node.NodeType == NODE_TYPE.GROUP) && node.UniqueID.Equals(group_unique_id))
                {
                    var new_dev_item = new TreeDataNodeItem()
                    {
                        Parent = node,
                        NodeName = sys_dev_item.NodeName,
                        IsPlugIn = sys_dev_item.IsPlugIn,
                        DevInfo = sys_dev_item.DevInfo,
                    };

                    node.NodeItems.Add(new_dev_item);
                    node.InvokeUpdateUI();

                    if (AppSettingProfile.UserGroupPairList.Exists(x => x.GroupUniqueID.Equals(node.UniqueID) && x.DeviceID.Equals(new_dev_item.DevInfo.DeviceID)))
                    {
                        break;
                    }

                    var pair = new GroupDefine();
                    pair.GroupUniqueID = node.UniqueID;
                    pair.DeviceID = new_dev_item.DevInfo.DeviceID;

                    AppSettingProfile.UserGroupPairList.Add(pair);
                    break;
                }
            }
        }

        /// <summary>
        /// Removing from the system group removes the device everywhere: from the system group,
        /// from every user group, from all stored pairs, from the database, the route cache and the
        /// profile. Removing from a user group touches only that group and its pair. Each group
        /// loses at most its first matching child.
        /// </summary>
        public void RemoveDeviceFmGroup(TreeDataNodeItem tree_node, TreeDataNodeItem device_item)
        {
            List<TreeDataNodeItem> rm_list = new List<TreeDataNodeItem>();
            rm_list.Add(tree_node);

            if (tree_node.NodeType == NODE_TYPE.SYSTEM_GROUP)
            {
                foreach (var tree_item in DeviceTreeView_ItemTree)
                {
                    if (tree_item.NodeType == NODE_TYPE.GROUP)
                    {
                        rm_list.Add(tree_item);
                    }
                }
            }
            string dev_id = device_item.DevInfo.DeviceID;
            foreach (var rm_tree_item in rm_list)
            {
                foreach (var node_item in rm_tree_item.NodeItems)
                {
                    if (node_item.DevInfo.DeviceID.Equals(dev_id))
                    {
                        rm_tree_item.NodeItems.Remove(node_item);
                        rm_tree_item.InvokeUpdateUI();
                        break;
                    }
                }
            }

            // Drops the device's pairs in every group when the node is the system group; otherwise
            // only the pair belonging to tree_node.
            AppSettingProfile.UserGroupPairList.RemoveAll(x => x.DeviceID.Equals(dev_id) && ((tree_node.NodeType == NODE_TYPE.SYSTEM_GROUP) || x.GroupUniqueID.Equals(tree_node.UniqueID)));

            if (tree_node.NodeType == NODE_TYPE.SYSTEM_GROUP)
            {
                GtDbUtils.RemoveDeviceItem(dev_id, false);
                RemoveDeviceCacheDataAndInfo(dev_id);
            }
        }

        /// <summary>
        /// Ticks divided by 10e5, that is 1,000,000, counts units of 0.1 s. A query is treated as a
        /// repeat only when less than 1.0 of these units, 100 ms, has passed since the previous
        /// query ended.
        /// </summary>
        double prevQueryTimeSec = DateTime.Now.Ticks / 10e5;
        List<GtDeviceInfo> prevQueryDevices = new List<GtDeviceInfo>();
        GtDbUtils.DateGroup prevQueryMode = GtDbUtils.DateGroup.MONTH;
        DateTime prevQueryBgnTime = DateTime.Now;
        DateTime prevQueryEndTime = DateTime.Now;

        /// <summary>
        /// enter_query marks a running query. A call that arrives meanwhile stores its devices,
        /// grouping and range in the retry fields and returns; the running loop picks them up. A
        /// non-empty retryQueryDevices is what signals a pending retry.
        /// </summary>
        bool enter_query;
        List<GtDeviceInfo> retryQueryDevices = new List<GtDeviceInfo>();
        GtDbUtils.DateGroup retryQueryMode;
        DateTime retryQueryBgnTime;
        DateTime retryQueryEndTime;

        /// <summary>
        /// Moving the timestamp back 10 units, one second, and emptying the device list makes the
        /// next isSameQuery test fail, so the next query clears the lists and reads the database
        /// again.
        /// </summary>
        public void ResetQueryWptsCondition()
        {
            prevQueryTimeSec = DateTime.Now.Ticks / 10e5 - 10.0;
            prevQueryDevices = new List<GtDeviceInfo>();
        }
        /// <summary>
        /// Last device list queried. The parameterless overload and the mode commands re-run with
        /// it, and a null list passed to the full overload also falls back to it.
        /// </summary>
        List<GtDeviceInfo> _queryDevices = new List<GtDeviceInfo>();
        /// <summary>
        /// Async void, so property setters can start a query with the last device list without
        /// awaiting it.
        /// </summary>
        public async void QueryAllRouteDataAsync ()
        {
            await QueryAllRouteDataAsync(_queryDevices);
        }

        /// <summary>
        /// All time runs from 1 January 2000 to now. A selected range runs from the begin date to
        /// the end date plus 86399 s. For example, an end date of 31 July at 00:00 becomes 31 July
        /// 23:59:59.
        /// </summary>
        public async Task QueryAllRouteDataAsync(List<GtDeviceInfo> queryDevices)
        {
            DateTime bgnTime, endTime;
            if ( IsAllTimeRange )
            {
                bgnTime = new DateTime(2000, 1, 1);
                endTime = DateTime.Now;
            }
            else
            {
                bgnTime = SelectBgnDateTime;
                endTime = SelectEndDateTime.AddSeconds(86399); // 86400 - 1
            }

            await QueryAllRouteDataAsync(
                queryDevices, 
                bgnTime, endTime
            );
        }

        /// <summary>
        /// Start times are compared in local time. Week grouping relies on the DateGroupID stored
        /// with each route, and any other group value is compared like a day. For example, 31
        /// January 23:30 and 1 February 00:10 fall in different days and different months.
        /// </summary>
        bool IsSameDateGroup(GtDbUtils.DateGroup query_group, GtRoute prevRoute, GtRoute currRoute)
        {
            var prev_time = prevRoute.StartTime.ToLocalTime();
            var curr_time = currRoute.StartTime.ToLocalTime();

            switch (query_group)
            {
                case GtDbUtils.DateGroup.WEEK:
                    if (prevRoute.DateGroupID.Equals(currRoute.DateGroupID) == false)
                    {
                        return (false);
                    }
                    break;

                case GtDbUtils.DateGroup.MONTH:
                    if ( (prev_time.Year != curr_time.Year) || 
                         (prev_time.Month != curr_time.Month) )
                    {
                        return (false);
                    }
                    break;

                case GtDbUtils.DateGroup.DAY:
                default:
                    if ( (prev_time.Year != curr_time.Year) || 
                         (prev_time.Month != curr_time.Month) ||
                         (prev_time.Day != curr_time.Day) )
                    {
                        return (false);
                    }
                    break;
            }

            return ( true );
        }

        /// <summary>
        /// QUERY_UNDEF, and any other mode not listed, maps to DAY grouping.
        /// </summary>
        static GtDbUtils.DateGroup GetDateGroup (DISPLAY_MODE _query_mode)
        {
            GtDbUtils.DateGroup query_group =
                (_query_mode == DISPLAY_MODE.QUERY_WEEK) ? GtDbUtils.DateGroup.WEEK :
                (_query_mode == DISPLAY_MODE.QUERY_MONTH) ? GtDbUtils.DateGroup.MONTH : GtDbUtils.DateGroup.DAY;
            return ( query_group );
        }

        /// <summary>
        /// These four models select the "HDOP" accuracy header and set IsNewGtDevice on their route
        /// items.
        /// </summary>
        public static bool IS_NEW_GT_DEVICE (GtModel model)
        {
            return (model == GtModel.GT800E || 
                    model == GtModel.GT1200 || 
                    model == GtModel.GT1100 || 
                    model == GtModel.GT600A );
        }

        /// <summary>
        /// The static list is emptied and refilled in place rather than replaced, so every
        /// reference to it, including the view's, sees the removal. The cache entries and profile
        /// info for the device are dropped after it, and the profile is saved.
        /// </summary>
        public static void RemoveDeviceCacheDataAndInfo(string szDeviceID)
        {
            List<RouteListViewDataItem> remain_route_list = new List<RouteListViewDataItem>();

            foreach (var item in RouteListView_QueryDbItems)
            {
                if (!szDeviceID.Equals(item.DeviceID))
                {
                    remain_route_list.Add(item);
                }
            }

            RouteListView_QueryDbItems.Clear();
            RouteListView_QueryDbItems.AddRange(remain_route_list);

            RouteCacheDataItem.RemoveAllChcheItemsFmCache(szDeviceID);

            AppSettingProfile.RemoveAppDeviceInfo(szDeviceID);
            AppSettingProfile.Save();
        }

        /// <summary>
        /// Runs one database query, and then one more per retry that arrives while it works. The
        /// window stays disabled, with a wait cursor, until the route list, waypoint list and map
        /// are rebuilt. Calls made during the run only update the retry parameters and return.
        /// </summary>
        public async Task QueryAllRouteDataAsync (List<GtDeviceInfo> queryDevices, DateTime queryBgnTime, DateTime queryEndTime)
        {
            DateTime dtTime = DateTime.Now;
            double totalProcessSec = dtTime.Ticks / 10e6;
            Log.DebugFormat(TAG, ">>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>");
            Log.DebugFormat(TAG, ">>> MainWndViewModel::QueryAllRouteDataAsync() >>>");

            // Reset so that a mode click during the query passes the "same mode" guard. It takes
            // the current mode again only when a fetch really reads the database.
            _prev_query_mode = DISPLAY_MODE.QUERY_UNDEF;

            // Opened before the re-entrancy check, which is why the early-return path below
            // disposes it.
            var _dbContext = GtDbManager.Instance.NewDbContext;

            GtDbUtils.DateGroup query_group = GetDateGroup(_query_mode);
            string info_text = "";

            // The lock only guards the retry fields. A second call through the UI thread reaches
            // this point while the first call is suspended at an await, finds enter_query set, and
            // records its parameters instead of starting another fetch.
            lock (retryQueryDevices)
            {
                if (enter_query)
                {
                    Log.DebugFormat(TAG, "==========================================================================");
                    Log.DebugFormat(TAG, "@@@ MainWndViewModel::QueryAllRouteDataAsync() --> re-entrant ... SKIP... @@@");

                    //
                    // keep info
                    //
                    retryQueryDevices.Clear();
                    // A null device list means "the last list", matching what the full query does
                    // when it starts.
                    if (queryDevices == null)
                    {
                        foreach (var item in _queryDevices)
                        {
                            retryQueryDevices.Add(item);
                        }
                    } else
                    {
                        foreach (var item in queryDevices)
                        {
                            retryQueryDevices.Add(item);
                        }
                    }

                    retryQueryMode = query_group;
                    retryQueryBgnTime = queryBgnTime;
                    retryQueryEndTime = queryEndTime;

                    if (retryQueryDevices.Count == 0)
                    {
                        Log.DebugFormat(TAG, "    --> NO DEVICE");
                    }
                    else if (retryQueryDevices.Count == 1)
                    {
                        info_text = string.Format("{0}{1}:  {2} ~ {3}  ...  {4}",
                                _query_mode, (IsIncludeHide ? " (+HIDE)" : ""),
                                queryBgnTime.ToString("yyyy MM-dd"), queryEndTime.ToString("yyyy MM-dd"),
                                (string.IsNullOrEmpty(retryQueryDevices[0].Alias) ? retryQueryDevices[0].Name : retryQueryDevices[0].Alias)
                            );
                        Log.DebugFormat(TAG, "    --> {0}", info_text);
                    }
                    else
                    {
                        // Names are joined with ", " after every device but the last. For example,
                        // A, B and C give "A, B, C". The alias is used when it is non-empty, and
                        // the name otherwise.
                        var querying_devce_names = "";
                        int count = retryQueryDevices.Count();
                        foreach (var dev_item in retryQueryDevices)
                        {
                            if (count > 1)
                            {
                                querying_devce_names = (querying_devce_names + (string.IsNullOrEmpty(dev_item.Alias) ? (dev_item.Name) : dev_item.Alias) + ", ");
                            }
                            else
                            {
                                querying_devce_names += (string.IsNullOrEmpty(dev_item.Alias) ? (dev_item.Name) : dev_item.Alias);
                            }
                            count--;
                        }
                        info_text = string.Format("{0}{1}:  {2} ~ {3}  ...  {4}",
                                _query_mode, (IsIncludeHide ? " (+HIDE)" : ""),
                                queryBgnTime.ToString("yyyy MM-dd"), queryEndTime.ToString("yyyy MM-dd"),
                                querying_devce_names
                            );
                        Log.DebugFormat(TAG, "    --> {0}", info_text);
                    }
                }
            }

            // The query in progress serves the stored parameters once its current pass ends, so
            // this call only releases its context.
            if ( enter_query )
            {
                Log.DebugFormat(TAG, "==> ### KEEP INFO. & RETRY QUERY DB ###");
                Log.DebugFormat(TAG, "==========================================================================");

                _dbContext.Dispose();

                return;
            }

            // The original cursor is kept and restored at the end. The main window stays disabled
            // for the whole query, including the redraw.
            var orgCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
            Application.Current.MainWindow.IsEnabled = false;

            //
            // Query sqlite data condition
            //
            enter_query = true;
            // After this, queryDevices and _queryDevices refer to the same list, so refilling
            // queryDevices for a retry also changes the list that later parameterless queries use.
            if (queryDevices == null)
            {
                queryDevices = _queryDevices;
            } else
            {
                _queryDevices = queryDevices;
            }

            // One pass per fetch. The loop ends when no retry parameters are pending at the end of
            // a pass.
            while (true)
            {
                //
                // Reset waypoints on Map
                //
                MapViewModel mapVM = SharedVM.Get<MapViewModel>();

                // Markers and routes are cleared at the start of every pass, because
                // UpdateRouteOnMap rebuilds them only after the last pass.
                lock (mapVM)
                {
                    mapVM.MapMarkers.Clear();
                    mapVM.MapRoutes.Clear();
                }

                //
                // Write back modified waypoints to DB
                //
                await UpdateViewModelDataAndDB(GetAllModifyPoolData());

                //
                // ADD ALL route to cache pool if cache pool has enough space for saving !
                //
                RouteCacheDataItem.AddAllRouteItemsToCache(memUsageInfo, AppSettingProfile.MaxMemUsagePercentageForCache, RouteListView_QueryDbItems);

                // A repeat needs all of these: less than 100 ms since the last query ended, the
                // same grouping, an identical begin and end, and the same devices in the same
                // order. A repeat keeps the current lists and skips the fetch.
                dtTime = DateTime.Now;
                bool isSameQuery = (
                    ((dtTime.Ticks / 10e5 - prevQueryTimeSec) < 1.0) &&
                    (prevQueryMode == query_group) &&
                    (prevQueryBgnTime.ToFileTime() == queryBgnTime.ToFileTime()) &&
                    (prevQueryEndTime.ToFileTime() == queryEndTime.ToFileTime())
                    );
                if (isSameQuery) {
                    if (prevQueryDevices.Count == queryDevices.Count)
                    {
                        for (int i = 0; i < prevQueryDevices.Count; i++)
                        {
                            if (!prevQueryDevices[i].Equals(queryDevices[i]))
                            {
                                isSameQuery = false;
                                break;
                            }
                        }
                    } else
                    {
                        isSameQuery = false;
                    }
                }
                // A new condition drops the queried routes, groups and waypoint rows, so this
                // fetch rebuilds them from empty.
                if (!isSameQuery)
                {
                    RouteListView_QueryDbItems.Clear();
                    RouteListView_GroupItemList.Clear();
                    WPointListView_ItemList.Clear();
                }

                if (queryDevices.Count == 0)
                {
                    Log.DebugFormat(TAG, "    --> NO DEVICE");
                }
                else
                {
                    if (isSameQuery)
                    {
                        Log.DebugFormat(TAG, "--> MainWndViewModel::QueryAllRouteDataAsync() ... Same Query Condition ... SKIP...");
                    }
                    else if (queryBgnTime.CompareTo(queryEndTime) >= 0)
                    {
                        var title_query_wpoint = App.L10String("uiQueryWPointFmDB");
                        MessageBox.Show(string.Format(App.L10String("msgTimeIntervalError"), queryBgnTime.ToString("yyyy MM-dd"), queryEndTime.ToString("yyyy MM-dd")),
                                        title_query_wpoint, MessageBoxButton.OK, MessageBoxImage.Error);

                        Log.DebugFormat(TAG, "@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@");
                        Log.DebugFormat(TAG, "==> !!! BGN >= END DATETIME !!!");
                        Log.DebugFormat(TAG, "@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@");
                    }
                    else
                    {
                        if (queryDevices.Count == 1)
                        {
                            info_text = string.Format("{0}{1}:  {2} ~ {3}  ...  {4}",
                                _query_mode, (IsIncludeHide ? " (+HIDE)" : ""),
                                queryBgnTime.ToString("yyyy MM-dd"), queryEndTime.ToString("yyyy MM-dd"),
                                (string.IsNullOrEmpty(queryDevices[0].Alias) ? queryDevices[0].Name : queryDevices[0].Alias)
                            );
                            Log.DebugFormat(TAG, "    --> {0}", info_text);
                        }
                        else
                        {
                            var queryingDeviceNames = "";
                            int count = queryDevices.Count();
                            foreach (var dev_item in queryDevices)
                            {
                                if (count > 1)
                                {
                                    queryingDeviceNames = (queryingDeviceNames + (string.IsNullOrEmpty(dev_item.Alias) ? (dev_item.Name) : dev_item.Alias) + ", ");
                                } else
                                {
                                    queryingDeviceNames += (string.IsNullOrEmpty(dev_item.Alias) ? (dev_item.Name) : dev_item.Alias);
                                }
                                count--;
                            }
                            info_text = string.Format("{0}{1}:  {2} ~ {3}  ...  {4}",
                                _query_mode, (IsIncludeHide ? " (+HIDE)" : ""),
                                queryBgnTime.ToString("yyyy MM-dd"), queryEndTime.ToString("yyyy MM-dd"),
                                queryingDeviceNames
                            );
                        }

                        dtTime = DateTime.Now;
                        double totalGetRouteProcessSec = dtTime.Ticks / 10e6;
                        // Recorded here, where the database is actually read, so the mode buttons
                        // skip a re-query only when this grouping was fetched.
                        _prev_query_mode = _query_mode;

                        int total_track_count = 0;
                        bool is_new_gt_device = false;
                        foreach (var dev_item in queryDevices)
                        {
                            // OR-accumulated, so one new-model device among the queried ones is
                            // enough for the "HDOP" header.
                            is_new_gt_device |= IS_NEW_GT_DEVICE(dev_item.Model);

                            long devRawID = dev_item.RowID;
                            List<GtRoute> devRoutesGroups = await GtDbUtils.GetRoutesAsync(
                                _dbContext,
                                query_group,
                                devRawID,
                                new Range<DateTime>(queryBgnTime, queryEndTime),
                                new Range<int>(AppDataModel.WAYPOINTPOINT_QUERY_MIN_LEVEL, AppDataModel.WAYPOINTPOINT_QUERY_MAX_LEVEL)
                            );
                            // Holds the route count for the current device only; the progress text
                            // uses it as "index of total".
                            total_track_count = devRoutesGroups.Count;

                            int cur_track_idx = 1;
                            IsQueryMode = true;

                            int nSelTrackCountTmp = 0;
                            RouteListViewDataItem route_item_tmp = null;
                            RouteListViewDataItem prev_route_item = null;

                            foreach (var route in devRoutesGroups)
                            {
                                // A route outside the previous route's day, week or month has no
                                // previous route, so AddNewRouteListWiewItem never merges
                                // scheduled routes across date groups.
                                if ((prev_route_item != null) && (!IsSameDateGroup(query_group, prev_route_item.routeDB, route)))
                                {
                                    prev_route_item = null;
                                }

                                // Checked before each route. As soon as a retry is pending, the
                                // rest of this device's routes are skipped, and each later device
                                // also stops at its first route, so the pass ends quickly and the
                                // loop restarts with the new parameters.
                                lock (retryQueryDevices)
                                {
                                    if (retryQueryDevices.Count() > 0)
                                    {
                                        route_item_tmp = null;
                                        break;
                                    }
                                }

                                var new_route_item = await AddNewRouteListWiewItem(
                                    _dbContext, prev_route_item,
                                    cur_track_idx, total_track_count,
                                    query_group, devRawID, route
                                );

                                // Assigned even when null, which happens for a route without
                                // waypoints, so that route breaks any chain of merged scheduled
                                // routes.
                                prev_route_item = new_route_item;

                                if (new_route_item != null)
                                {
                                    // Counts checked routes that will be shown: every route when
                                    // hidden ones are included, and otherwise only routes that are
                                    // not all hidden.
                                    if (IsIncludeHide || !new_route_item.AllHide)
                                    {
                                        if (new_route_item.IsChecked)
                                        {
                                            nSelTrackCountTmp++;
                                        }
                                    }

                                    // Ends up as the route with the fewest waypoints; below, only
                                    // whether it is non-null matters, meaning at least one route
                                    // produced an item.
                                    if (route_item_tmp == null)
                                    {
                                        route_item_tmp = new_route_item;
                                    }

                                    if (route_item_tmp.routeDB.WaypointCount > new_route_item.routeDB.WaypointCount)
                                    {
                                        route_item_tmp = new_route_item;
                                    }
                                }

                                cur_track_idx++;
                            }

                            if (route_item_tmp != null)
                            {
                                string rd_info = App.L10String("statusUpdateUI");
                                string sl_info = App.L10String("statusSelectTrack");
                                // Shows the number of checked routes against the number of routes
                                // read. For example, 3 checked of 12 read gives "(… 3/12)". The
                                // 100 ms sleep on a pool thread gives the UI a chance to render
                                // the message.
                                ProductMessage = string.Format("{0} ({1} {2}/{3})", rd_info, sl_info, nSelTrackCountTmp, devRoutesGroups.Count);

                                await Task.Factory.StartNew(() => { Thread.Sleep(100); });
                            }
                            route_item_tmp = null;
                        }

                        // Set once per fetch from all queried devices, not from the last device
                        // alone.
                        WpListAccuracyColumnHeader = ( is_new_gt_device ? "HDOP" : "EHPE" );
                        Log.DebugFormat(TAG, "    --> Get all GtRoute by query condition (group DB count: {0}) ... proc time: {1}",
                            total_track_count, ((DateTime.Now.Ticks / 10e6 - totalGetRouteProcessSec)));
                    }
                }

                // Taken when the pass ends, so the 100 ms repeat window counts from the end of the
                // previous fetch.
                prevQueryTimeSec = DateTime.Now.Ticks / 10e5;

                /*
                 *** 此區段 retryQueryDevices 共用，
                 *** 主要是當對 DB 進行重新查詢操作時，使用獨立的物件執行查詢，避免因中斷查詢產生的結果物件，
                 *** 導致記憶體不足問題。
                */
                bool doRetry = false;
                // The pending parameters become the next pass's parameters, and the retry list is
                // cleared, which resets the pending signal before the next pass begins.
                lock (retryQueryDevices)
                {
                    if ( retryQueryDevices.Count() > 0 )
                    {
                        queryDevices.Clear();
                        foreach (var item in retryQueryDevices)
                        {
                            queryDevices.Add(item);
                        }

                        retryQueryDevices.Clear();

                        query_group = retryQueryMode;
                        queryBgnTime = retryQueryBgnTime;
                        queryEndTime = retryQueryEndTime;

                        doRetry = true;
                    }
                }

                if ( doRetry == false )
                {
                    break;
                }
                else
                {
                    Log.DebugFormat(TAG, "#############################");
                    Log.DebugFormat(TAG, "==> !!! RETRY TO QUERY DB !!!");
                    Log.DebugFormat(TAG, "#############################");
                }
            }

            // Cleared before the redraw, so a call made during PrepareAndRedrawRouteListView
            // starts a full query of its own instead of being stored as a retry.
            enter_query = false;

            // The conditions of the last pass are kept for the repeat test of the next query.
            prevQueryDevices = queryDevices;
            prevQueryMode = query_group;
            prevQueryBgnTime = queryBgnTime;
            prevQueryEndTime = queryEndTime;

            //
            // FillListView
            //
            await PrepareAndRedrawRouteListView(_dbContext, true);

            // The context shared by the fetch and the redraw is disposed only after both have
            // finished with it.
            _dbContext.Dispose();

            Application.Current.MainWindow.IsEnabled = true;
            Mouse.OverrideCursor = orgCursor;

            IsQueryMode = false;

            // Tells the window to refresh the status bar after the map and lists are complete.
            if (MainWnd_EventHandleObject != null)
            {
                MainWnd_EventHandleObject(this, new EventArgs<EVENT_TYPE, object>(EVENT_TYPE.UPDATE_STATUS_BAR, null));
            }

            Log.DebugFormat(TAG, "<<< MainWndViewModel::QueryAllRouteDataAsync() ... total proc time: {0} <<<", (DateTime.Now.Ticks / 10e6 - totalProcessSec));
            Log.DebugFormat(TAG, "");
        }

        /// <summary>
        /// For each route of the group whose cached copy is flagged as changed in the database, the
        /// waypoints are read again, bypassing the cache, at the group's level. The hide and
        /// visible flags are copied into the cached item, or the cache entry is dropped when
        /// nothing comes back. Scheduled flags are then derived, and distances are recalculated.
        /// </summary>
        async Task _CheckAndReQueryWPoints (GtDbContext _dbContext, RouteListView_GroupItem curr_group_item)
        {
            double totalProcessSec = DateTime.Now.Ticks / 10e6;

            bool compute_scheduled_dist = AppSettingProfile.CombineScheduledWps;
            bool bNeedReCalcDist = false;

            /*
             *** Check & ReQueryWPoints
            */
            RouteCacheDataItem cacheItem;
            foreach (var route_item_tmp in curr_group_item.GetRouteList)
            {
                cacheItem = RouteCacheDataItem.FindCacheDataItem(route_item_tmp, false);
                if ( (cacheItem != null) && cacheItem.GetRouteItem().DataIsUpdatedInDB )
                {
                    var waypoints = await QueryWaypointsAsync(
                        _dbContext, route_item_tmp, curr_group_item.OptLevel, AppDataModel.WAYPOINTPOINT_QUERY_MAX_LEVEL, 
                        true, true
                        );

                    if ((waypoints != null) && (waypoints.Count() > 0))
                    {
                        route_item_tmp.routeDB.Waypoints = waypoints;

                        // update new hide visible
                        route_item_tmp.UpdateAllHideVisibleFlag(true);
                        RouteListViewDataItem cacheItemRoute = cacheItem.GetRouteItem();
                        cacheItemRoute.SetAllHideVisibleFlag(route_item_tmp.AllHide, route_item_tmp.AllVisible);
                        cacheItemRoute.DataIsUpdatedInDB = false;
                    }
                    else
                    {
                        RouteCacheDataItem.RemoveCacheDataItem(route_item_tmp);
                    }
                }
            }

            /*
             *** Check & Update IsScheduleRoute
            */
            foreach (var route_item_tmp in curr_group_item.GetRouteList)
            {
                // GetAppRouteInfo creates and stores an info when none exists, so every route in
                // the group gets one here.
                var routeInfo = GetAppRouteInfo(route_item_tmp, null);
                if (route_item_tmp.routeDB.Waypoints.Count() != 0)
                {

                    //
                    // Preset for Schedule Track easist display.
                    //
                    var first_wp_item = route_item_tmp.routeDB.Waypoints.First();
                    var last_wp_item = route_item_tmp.routeDB.Waypoints.Last();

                    pelveVel.Model.AppDataModel.DumpGtWaypointFlag(first_wp_item.Time, first_wp_item.Flags, -10000);
                    pelveVel.Model.AppDataModel.DumpGtWaypointFlag(last_wp_item.Time, last_wp_item.Flags, -10000);

                    // A route counts as scheduled when its first waypoint has SCHD_START or its
                    // last has SCHD_STOP. This step only ever sets the flag to true and never
                    // clears it.
                    if ((first_wp_item.Flags & GtWaypointFlag.SCHD_START) != 0)
                    {
                        route_item_tmp.IsScheduledRoute = true;
                        routeInfo.IsScheduledRoute = true;
                    }
                    else if ((last_wp_item.Flags & GtWaypointFlag.SCHD_STOP) != 0)
                    {
                        route_item_tmp.IsScheduledRoute = true;
                        routeInfo.IsScheduledRoute = true;
                    }
                    else if ((first_wp_item.Flags & GtWaypointFlag.START) == 0)
                    {
                        route_item_tmp.Equals(curr_group_item.GetRouteList[0]);
                    }
                }
            }

            curr_group_item.ReCalculateDistance(bNeedReCalcDist);
        }

        /// <summary>
        /// Only items of RouteListView_QueryDbItems with IsNewGroup false may join the preceding
        /// group, and only inside the same day, week or month; every other item opens a new group.
        /// Each group is re-checked against the database when it closes, and the list, waypoints
        /// and map are then rebuilt.
        /// </summary>
        public async Task PrepareAndRedrawRouteListView (GtDbContext _dbContext, bool is_focus = true)
        {
            // Both ignore flags stay set while the lists are rebuilt and are cleared at the very
            // end, after the focus has been queued.
            IgnoreRouteSelectionChangedEvent = true;
            IgnoreWPointSelectionChangedEvent = true;

            bool bNeedReleaseDB = false;
            // A context is created only when none was passed, and only a context created here is
            // disposed below.
            if (_dbContext == null)
            {
                bNeedReleaseDB = true;
                _dbContext = GtDbManager.Instance.NewDbContext;
            }

            double totalProcessSec = DateTime.Now.Ticks / 10e6;

            bool combineScheduledWps = AppSettingProfile.CombineScheduledWps;
            RouteListView_GroupItem last_group_item = null;

            List<RouteListView_GroupItem> group_route_list = new List<RouteListView_GroupItem>();

            foreach (var route_item in RouteListView_QueryDbItems)
            {
                if (last_group_item != null)
                {
                    //
                    // Grouping by dates.
                    //
                    if (route_item.IsNewGroup == false)
                    {
                        bool isSame = true;

                        // The same date rules as IsSameDateGroup, but chosen by the current
                        // display mode. For example, in week mode the route joins when its
                        // DateGroupID equals that of the group's first route.
                        var last_dayTime = last_group_item.StartTime.ToLocalTime();
                        var route_dayTime = route_item.StartTime.ToLocalTime();

                        if (_query_mode == DISPLAY_MODE.QUERY_MONTH)
                        {
                            isSame = ((last_dayTime.Year == route_dayTime.Year) && (last_dayTime.Month == route_dayTime.Month));
                        }
                        else if (_query_mode == DISPLAY_MODE.QUERY_WEEK)
                        {
                            isSame = last_group_item.GetRouteList[0].routeDB.DateGroupID.Equals(route_item.routeDB.DateGroupID);
                        }
                        else
                        {
                            isSame = ((last_dayTime.Year == route_dayTime.Year) && (last_dayTime.Month == route_dayTime.Month) && (last_dayTime.Day == route_dayTime.Day));
                        }

                        if (isSame)
                        {
                            last_group_item.AddRoute(route_item);
                            continue;
                        }
                    }
                }

                //
                // Check & ReQuery WPoints of last_group_item in this routine ...
                //
                if (last_group_item != null)
                {
                    // Closing a group is the point where its cached routes are re-checked, because
                    // no more routes can join it.
                    await _CheckAndReQueryWPoints(_dbContext, last_group_item);
                }

                //
                // For add route_item into last_group_item...
                //
                AppRouteInfo routeInfo = GetAppRouteInfo(route_item, null);
                // Settings saved in the profile for this route are copied onto the item before the
                // group is built from it.
                route_item.OptLevel_Group = routeInfo.OptLevel_Group;
                route_item.IsChecked_Group = routeInfo.IsChecked_Group;
                route_item.RouteColor_Group = ((Color)ColorConverter.ConvertFromString(routeInfo.ColorName_Group));

                route_item.OptLevel = routeInfo.OptLevel;
                route_item.IsChecked = routeInfo.IsChecked;
                route_item.IsDataRecentlyUpdated = routeInfo.IsRecentlyImported;
                route_item.RouteColor   = ((Color) ColorConverter.ConvertFromString(routeInfo.ColorName));

                var new_group_item = new RouteListView_GroupItem(route_item);

                // Inserting at index 0 reverses the order. For example, routes read as r1, r2, r3
                // in separate groups end up listed as g3, g2, g1.
                group_route_list.Insert(0, new_group_item);
                last_group_item = new_group_item;
            }

            //
            // Check & ReQuery WPoints of last_group_item in this routine (at terminating)
            //
            if (last_group_item != null)
            {
                // The last open group has no following route to close it, so it is re-checked
                // here.
                await _CheckAndReQueryWPoints(_dbContext, last_group_item);
            }

            RouteListView_GroupItemList.Clear();

            foreach (var route_group_item in group_route_list) {
                // Groups whose routes are all hidden are left out of the list unless hidden data
                // is included. Their route settings are still synchronized from the profile.
                if (IsIncludeHide || !route_group_item.AllHide)
                {
                    RouteListView_GroupItemList.Add(route_group_item);
                }

                UpdateAppRouteInfoForGroupItems(route_group_item, true);
            }

            if (bNeedReleaseDB)
            {
               _dbContext.Dispose();
            }


            // The waypoint list is filled before the map, because UpdateRouteOnMap builds each
            // route's map data from the waypoint rows.
            var to_wp_item = await _RedrawWpointListView(false);

            UpdateRouteOnMap(null, false);

            Log.DebugFormat(TAG, "    --> PrepareAndRedrawRouteListView() ... proc time: {0}", DateTime.Now.Ticks / 10e6 - totalProcessSec);

            // Saved here so route infos created or changed during grouping persist.
            AppSettingProfile.Save();

            // Awaited so the ignore flags are cleared only after the focus call has been queued.
            // ApplicationIdle lets the dispatcher process pending work, such as layout, before the
            // focus runs.
            if (is_focus && (MainWnd_EventHandleObject != null) && (to_wp_item != null))
            {
                await Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action<ExternalMapWnd, WPointListViewDataItem>(SetWpFocusAndBringUpMapWndToTop), null, new object[] { to_wp_item });
            }

            IgnoreRouteSelectionChangedEvent = false;
            IgnoreWPointSelectionChangedEvent = false;
        }

        /// <summary>
        /// Returns a new list of the cached waypoints when a cache entry has waypoints and the
        /// query is not forced. Otherwise the database is read in pages of 90000, continuing at the
        /// index each page returns, while a page comes back full. For example, 200000 waypoints
        /// take pages of 90000, 90000 and 20000.
        /// </summary>
        public static async Task<List<GtWaypoint>> QueryWaypointsAsync(
            GtDbContext _dbContext, RouteListViewDataItem route_item, int queryMinLevel, int queryMaxLevel, bool bForceQueryDB, bool bUpdateCache = true)
        {
            double totalProcessSec = DateTime.Now.Ticks / 10e6;

            List<GtWaypoint> new_waypoints = new List<GtWaypoint>();
            IEnumerable<GtWaypoint> cache_wp_list = null;

            var cacheItem = RouteCacheDataItem.FindCacheDataItem(route_item, false);
            if ( (cacheItem != null) && !bForceQueryDB )
            {
                cache_wp_list = cacheItem.GetRouteItem().routeDB.Waypoints;
                if (cache_wp_list != null)
                {
                    //
                    // OK to use CacheItem
                    //
                    new_waypoints.AddRange(cache_wp_list);
                    return (new_waypoints);
                }
            }

            long atWptIdx = 0;
            (long next, List<GtWaypoint> items) query_result;
            do
            {
                query_result = await GtDbUtils.GetWaypointItemsAsync(
                    _dbContext,
                    route_item.DeviceID,
                    new Range<DateTime>(route_item.StartTime, route_item.EndTime),
                    new Range<int>(queryMinLevel, queryMaxLevel),
                    true, true,
                    atWptIdx, 90000
                    );

                new_waypoints.AddRange(query_result.items);

                atWptIdx = query_result.next;
            } while (query_result.items.Count >= 90000);

            // Registers the route in the cache after every database read, whether or not an entry
            // existed before.
            RouteCacheDataItem.AddCacheDataItem(route_item);

            Log.DebugFormat(TAG, "### {0}-ROUTE (opt:{1}~{2}): {3}~{4}", route_item.DeviceName, queryMinLevel, queryMaxLevel, route_item.StartTime.ToLocalTime(), route_item.EndTime.ToLocalTime());
            Log.DebugFormat(TAG, "    QUERY DB DATA (wp count:{0}) ... total proc time: {1} ***", new_waypoints.Count(), (DateTime.Now.Ticks / 10e6 - totalProcessSec));
            Log.DebugFormat(TAG, "");

            foreach (var wp_item in new_waypoints)
            {
                pelveVel.Model.AppDataModel.DumpGtWaypointFlag(wp_item.Time, wp_item.Flags, wp_item.Trim);
            }

            // Updates an entry that existed before this call and whose waypoints were not used:
            // one without waypoints, or any entry when the query was forced. An empty result drops
            // the entry.
            if (bUpdateCache && (cacheItem != null) && (cache_wp_list == null))
            {
                if (new_waypoints.Count() > 0)
                {
                    cacheItem.GetRouteItem().routeDB.Waypoints = new_waypoints;
                }
                else
                {
                    RouteCacheDataItem.RemoveCacheDataItem(route_item);
                }
            }

            return (new_waypoints);
        }

        /// <summary>
        /// Returns null for a route with no waypoints. Otherwise it returns the new item, but
        /// appends it to RouteListView_QueryDbItems only when this step produced waypoints for it.
        /// The caller keeps the returned item as the previous route for the next call.
        /// </summary>
        public async Task<RouteListViewDataItem> AddNewRouteListWiewItem(GtDbContext dbContext, RouteListViewDataItem prev_route_item, int cur_track_idx, int total_track_count, GtDbUtils.DateGroup query_group, long deviceRawID, GtRoute route)
        {
            RouteListViewDataItem new_route_item = null;
            var devInfo = route.DeviceInfo;

            if (route.WaypointCount != 0)
            {
                int route_list_count = RouteListView_QueryDbItems.Count;
                // The default color steps by three through the palette on each added route. For
                // example, with 8 names, list counts 0, 1, 2, 3 give indexes 0, 3, 6, 1.
                int color_index = ((route_list_count * 3) % mapRouteColorNames.Length);
                string newColorName = mapRouteColorNames[color_index];

                new_route_item = new RouteListViewDataItem(devInfo.DeviceID, ((string.IsNullOrEmpty(devInfo.Alias)) ? (devInfo.Name) : devInfo.Alias), route.StartTime, route.EndTime, ((Color) ColorConverter.ConvertFromString(newColorName)));
                new_route_item.DisplayMode = _query_mode;
                string rd_info = App.L10String("statusAddTrack");
                // Progress text fed with the route's local start time, its index and the device's
                // total route count.
                ProductMessage = string.Format(rd_info, new_route_item.StartTime.ToLocalTime(), cur_track_idx, total_track_count);

                //
                // Check AppRouteInfo and bind with RouteListDataItem.
                // And update UI
                //
                new_route_item.OptLevel = AppDataModel.WAYPOINTPOINT_DEFAULT_LEVEL;
                // The defaults are set before GetAppRouteInfo, so a newly created info starts from
                // the default level. The stored values then overwrite them below.
                new_route_item.OptLevel_Group = AppDataModel.WAYPOINTPOINT_DEFAULT_LEVEL;
                AppRouteInfo routeInfo = GetAppRouteInfo(new_route_item, newColorName);
                new_route_item.IsNewGtDevice = MainWndViewModel.IS_NEW_GT_DEVICE(devInfo.Model);

                new_route_item.routeDB = route;
                new_route_item.OptLevel = routeInfo.OptLevel;
                new_route_item.OptLevel_Group = routeInfo.OptLevel_Group;
                new_route_item.IsChecked = routeInfo.IsChecked;
                new_route_item.IsChecked_Group = routeInfo.IsChecked_Group;
                new_route_item.RouteColor = ((Color) ColorConverter.ConvertFromString(routeInfo.ColorName));
                new_route_item.RouteColor_Group = ((Color) ColorConverter.ConvertFromString(routeInfo.ColorName_Group));
                new_route_item.OriginalWPoints = route.WaypointCount;

                // Only on the first sight of a stored route, the endpoint flags are read from the
                // database to decide whether it is scheduled. IsInitialized is kept in the
                // profile, so later queries reuse the stored answer.
                if (routeInfo.IsInitialized == false)
                {
                    routeInfo.IsInitialized = true;

                    var routes_tmp = new List<GtRoute>();
                    routes_tmp.Add(route);
                    await GtDbUtils.GetRouteEndpointFlagsAsync(dbContext, routes_tmp);

                    var bIsScheduled = ((route.FirstWaypointFlags & GtWaypointFlag.SCHD_START) != GtWaypointFlag.NORMAL) ||
                                       ((route.LastWaypointFlags & GtWaypointFlag.SCHD_STOP) != GtWaypointFlag.NORMAL);
                    routeInfo.IsScheduledRoute = bIsScheduled;
                }

                new_route_item.IsScheduledRoute = routeInfo.IsScheduledRoute;
                new_route_item.RouteDataForMap = null;

                bool combineScheduledWps = AppSettingProfile.CombineScheduledWps;

                // Combined mode uses the group level, and otherwise the route's own level.
                int opt_level = ( combineScheduledWps ? new_route_item.OptLevel_Group : new_route_item.OptLevel );

                // Two consecutive scheduled routes are merged in combined mode: this one is marked
                // as not starting a group and takes the previous route's group level, which is
                // also stored in its info.
                if (combineScheduledWps && (prev_route_item != null) && prev_route_item.IsScheduledRoute && new_route_item.IsScheduledRoute)
                {

                    new_route_item.IsNewGroup = false;
                    opt_level = prev_route_item.OptLevel_Group;
                    new_route_item.OptLevel_Group = opt_level;
                    routeInfo.OptLevel_Group = opt_level;
                }

                List<GtWaypoint> waypoints = new List<GtWaypoint>();
                // The query is skipped only when the level is the minimum and the route already
                // holds waypoints.
                if ((opt_level != AppDataModel.WAYPOINTPOINT_QUERY_MIN_LEVEL) || (new_route_item.routeDB.Waypoints == null))
                {
                    waypoints = await QueryWaypointsAsync(dbContext, new_route_item, opt_level, AppDataModel.WAYPOINTPOINT_QUERY_MAX_LEVEL, false);
                }

                if (waypoints.Count() != 0)
                {
                    new_route_item.routeDB.Waypoints = waypoints;

                    RouteListView_QueryDbItems.Add(new_route_item);
                }
            }

            return (new_route_item);
        }

        /// <summary>
        /// Sorts ascending by start time by comparing the decimal text of each UTC file time. Text
        /// order equals numeric order while both numbers have 18 digits, which holds for times from
        /// about 1918 onward and so covers the query range starting in 2000.
        /// </summary>
        void _SortingGroupListByTime(ref List<RouteListView_GroupItem> groupList)
        {
            double totalProcessSec = DateTime.Now.Ticks / 10e6;

            groupList.Sort(delegate (RouteListView_GroupItem x, RouteListView_GroupItem y) {
                string xx = string.Format("{0}", x.StartTime.ToFileTimeUtc());
                string yy = string.Format("{0}", y.StartTime.ToFileTimeUtc());
                return xx.CompareTo(yy);
            });

            Log.DebugFormat(TAG, "    ==> _SortingGroupListByTime ... proc time: {0}",
                (DateTime.Now.Ticks / 10e6 - totalProcessSec));
        }

        /// <summary>
        /// With bForce and a focus group, that group's pending edits are written and cleared first.
        /// The rows of checked groups are then rebuilt, a focus group is chosen, and the waypoint
        /// list is refilled in start-time order. The route settings are written back to the profile
        /// infos, and the first listed row of the focus group is returned.
        /// </summary>
        public async Task<WPointListViewDataItem> UpdateWpointListView(RouteListView_GroupItem focus_group_item, bool bForce)
        {
            double totalProcessSec = DateTime.Now.Ticks / 10e6;
            Log.DebugFormat(TAG, "");
            Log.DebugFormat(TAG, ">>> MainWndViewModel::UpdateWpointListView() ... (FORCE: {0}) >>>", (bForce ? "T" : "F"));

            if ( bForce && (focus_group_item != null) )
            {
                int upd_count = await UpdateViewModelDataAndDB(focus_group_item.GetModifyPoolWpointList());
                Log.DebugFormat(TAG, "    --> return fm: UpdateViewModelDataToDB ... {0}", upd_count);

                focus_group_item.RemoveModifyPoolWpointList();
            }

            // Runs from the end of the list. Rows are rebuilt only for checked groups, and only
            // when a route has no rows yet or the call is forced, so unchecked groups keep
            // whatever rows they already had.
            for (int i = RouteListView_GroupItemList.Count - 1; i >= 0; i--)
            {
                RouteListView_GroupItem group_item = RouteListView_GroupItemList[i];
                foreach (var route_item in group_item.GetRouteList)
                {
                    if ( group_item.IsChecked && ((route_item.WptListViewItems.Count == 0) || bForce) )
                    {
                        if ( (route_item.routeDB.Waypoints == null) || bForce )
                        {
                            // Each route that needs data gets a fresh database context of its own.
                            var _dbContext = GtDbManager.Instance.NewDbContext;

                            if ( bForce )
                            {
                                // A forced reload reads the route record again for the same device
                                // and time span and takes the first result, so its start and end
                                // times follow the database.
                                GtDbUtils.DateGroup query_group = GetDateGroup(route_item.DisplayMode);
                                var query_routes = await GtDbUtils.GetRoutesAsync(
                                    _dbContext,
                                    query_group,
                                    route_item.routeDB.DeviceInfo.RowID,
                                    new Range<DateTime>(route_item.StartTime, route_item.EndTime),
                                    new Range<int>(AppDataModel.WAYPOINTPOINT_QUERY_MIN_LEVEL, AppDataModel.WAYPOINTPOINT_QUERY_MAX_LEVEL)
                                );
                                route_item.routeDB = query_routes[0];
                                route_item.StartTime = query_routes[0].StartTime;
                                route_item.EndTime = query_routes[0].EndTime;
                            }

                            List<GtWaypoint> waypoints = await QueryWaypointsAsync(_dbContext, route_item, group_item.OptLevel, AppDataModel.WAYPOINTPOINT_QUERY_MAX_LEVEL, bForce);
                            if (waypoints.Count() > 0)
                            {
                                route_item.routeDB.Waypoints = waypoints;
                            }
                        }

                        route_item.WptListViewItems.Clear();

                        if (route_item.routeDB.Waypoints != null)
                        {
                            foreach (var waypoint in route_item.routeDB.Waypoints)
                            {
                                var wp_item = new WPointListViewDataItem(route_item, waypoint);
                                // The map marker reference is cleared on the new rows;
                                // UpdateRouteOnMap and SetWptMarkerOnMap attach markers later.
                                wp_item.WpItemBrush = group_item.RouteBrush;
                                wp_item.marker = null;
                                route_item.WptListViewItems.Add(wp_item);
                            }
                        }
                    }

                    route_item.UpdateAllHideVisibleFlag(false);
                }
            }

            // Without a focus group, the earliest checked group that starts before now is taken,
            // as in _RedrawWpointListView.
            if (focus_group_item == null)
            {
                DateTime tmp_time = DateTime.Now;
                foreach (var group_item in RouteListView_GroupItemList)
                {
                    if (group_item.IsChecked && group_item.StartTime < tmp_time)
                    {
                        tmp_time = group_item.StartTime;
                        focus_group_item = group_item;
                    }
                }
            }
            else if (!focus_group_item.IsChecked)
            {
                RouteListView_GroupItem last_selected_item = null;
                bool next_focused = false;

                foreach (var route_group_item in RouteListView_GroupItemList)
                {
                    if (route_group_item.IsChecked)
                    {
                        if (next_focused)
                        {
                            focus_group_item = route_group_item;
                            break;
                        }
                        last_selected_item = route_group_item;
                    }
                    else
                    {
                        if (focus_group_item.Equals(route_group_item))
                        {
                            if (last_selected_item != null)
                            {
                                focus_group_item = last_selected_item;
                                break;
                            }
                            next_focused = true;
                        }
                    }
                }
            }

            WPointListViewDataItem to_wp_item = null;

            /*
            *** Sorting GroupItem by time ...
            */
            var list_tmp = new List<RouteListView_GroupItem>();
            foreach (var sel_group_item in RouteListView_GroupItemList)
            {
                if (sel_group_item.IsChecked)
                {
                    list_tmp.Add(sel_group_item);
                }
            }
            _SortingGroupListByTime(ref list_tmp);

            lock (WPointListView_ItemList)
            {
                WPointListView_ItemList.Clear();
                foreach (var group_item in list_tmp)
                {
                    // Reaching the focus group resets the pick, so the result is the focus group's
                    // first listed row. When that group lists no rows, the first row of the next
                    // group is taken. With no focus group, the first row overall is taken.
                    if ( (focus_group_item != null) && focus_group_item.Equals(group_item))
                    {
                        to_wp_item = null;
                    }

                    foreach (var route_item in group_item.GetRouteList)
                    {
                        foreach (var wp_item in route_item.WptListViewItems)
                        {
                            // Hidden rows are listed only when hidden data is included.
                            if (IsIncludeHide || !wp_item.Hidden)
                            {
                                if (to_wp_item == null)
                                {
                                    to_wp_item = wp_item;
                                }

                                wp_item.WpItemBrush = group_item.RouteBrush;
                                WPointListView_ItemList.Add(wp_item);
                            }
                        }
                    }
                }

                //
                // ROUTE_INFO: OptionLevel, IsChecked, IsLineColor ...
                //
                foreach (var group_item in RouteListView_GroupItemList)
                {
                    // The current state of every route is written back to its profile info,
                    // unchecked groups included; this only changes the info objects, and the
                    // profile is not saved here.
                    foreach (var route_item in group_item.GetRouteList)
                    {
                        var routeInfo = GetAppRouteInfo(route_item, null);
                        routeInfo.IsScheduledRoute = route_item.IsScheduledRoute;

                        routeInfo.OptLevel = route_item.OptLevel;
                        routeInfo.OptLevel_Group = route_item.OptLevel_Group;
                        routeInfo.IsChecked = route_item.IsChecked;
                        routeInfo.IsChecked_Group = route_item.IsChecked_Group;
                    }
                }
            }

            Log.DebugFormat(TAG, "    <<< MainWndViewModel::UpdateWpointListView()(FORCE: {0}) ... proc time: {1} <<<",
                (bForce ? "T" : "F"), (DateTime.Now.Ticks / 10e6 - totalProcessSec));

            return (to_wp_item);
        }

        /// <summary>
        /// Sets a single color for all three play states of the device's map cursor, once for each
        /// checked group of that device. The return value is that number of groups, so 0 means
        /// nothing was set.
        /// </summary>
        public int UpdateAllDevicRouteColorOnMap(string deviceID, string color_name)
        {
            int found_color_count = 0;

            MapViewModel mapVM = SharedVM.Get<MapViewModel>();

            foreach (var group_item in RouteListView_GroupItemList)
            {
                if (group_item.IsChecked && group_item.DeviceID.Equals(deviceID))
                {
                    Color cursor_color = (Color) ColorConverter.ConvertFromString(color_name);
                    Color[] play_state_colors = new Color[]
                    {
                            cursor_color, cursor_color, cursor_color
                    };

                    mapVM.SetPlayStateColors(deviceID, play_state_colors);

                    ++found_color_count;
                }
            }

            return (found_color_count);
        }

        /// <summary>
        /// A null group clears the map and rebuilds every group; otherwise only that group is
        /// rebuilt. Each route's map data is built from its visible rows. The group's old map route
        /// is disposed and replaced by one holding only checked routes. The markers are then placed
        /// again with the mark types saved before removal.
        /// </summary>
        public void UpdateRouteOnMap (RouteListView_GroupItem currGroupItem, bool bUpdateListItemUI)
        {
            double totalProcessSec = DateTime.Now.Ticks / 10e6;

            MapViewModel mapVM = SharedVM.Get<MapViewModel>();
            int wpCountInRoute = 0;

            lock (mapVM)
            {
                if (currGroupItem == null)
                {
                    mapVM.MapMarkers.Clear();
                    mapVM.MapRoutes.Clear();
                }

                foreach (var group_item in RouteListView_GroupItemList)
                {
                    if ((currGroupItem == null) || currGroupItem.Equals(group_item))
                    {
                        List<GtRoute>                                               all_routes    = new List<GtRoute>();
                        List<(WPointListViewDataItem wpItem, GStyleMarkType style)> org_markers   = new List<(WPointListViewDataItem, GStyleMarkType)>();

                        foreach (var route_item in group_item.GetRouteList)
                        {
                            // A route that was drawn before may have markers on the group's map
                            // route. Those belonging to marker rows are remembered with their type
                            // and taken off the map, and any other marker on that route is removed
                            // from the map collection.
                            if (route_item.RouteDataForMap != null)
                            {
                                lock (route_item.marker_wp_list)
                                {
                                    List<GtMapMarker> all_route_markers = new List<GtMapMarker>();
                                    foreach (var marker_item in mapVM.MapMarkers)
                                    {
                                        if (marker_item.Route.Equals(group_item.GroupMapRouteData))
                                        {
                                            all_route_markers.Add(marker_item);
                                        }
                                    }

                                    if (all_route_markers.Count > 0)
                                    {
                                        foreach (var wp_item in route_item.WptListViewItems)
                                        {
                                            if (wp_item.Marker && (wp_item.marker != null))
                                            {
                                                if (all_route_markers.Contains(wp_item.marker))
                                                {
                                                    org_markers.Add((wp_item, (GStyleMarkType)wp_item.wp.UsersMarkType));
                                                    wp_item.marker.RemoveFromMap();
                                                    all_route_markers.Remove(wp_item.marker);
                                                }
                                            }
                                        }

                                        foreach (GtMapMarker item in all_route_markers)
                                        {
                                            item.RemoveFromMap();
                                            mapVM.MapMarkers.Remove(item);
                                        }
                                    }
                                    // Every marker of the route is gone at this point.
                                    // SetWptMarkerOnMap adds rows back to this list as it places
                                    // markers again.
                                    route_item.marker_wp_list.Clear();
                                }
                            }
                            else
                            {
                                foreach (var wp_item in route_item.WptListViewItems)
                                {
                                    if (wp_item.Marker)
                                    {
                                        org_markers.Add((wp_item, (GStyleMarkType)wp_item.wp.UsersMarkType));
                                    }
                                }
                            }

                            var wpList = new List<GtWaypoint>();
                            foreach (var itm in route_item.WptListViewItems)
                            {
                                if (itm.Hidden == false)
                                {
                                    wpList.Add(itm.wp);
                                }
                            }

                            // A route whose rows are all hidden gets no map data and is left out
                            // of the group's map route.
                            if (wpList.Count == 0)
                            {
                                route_item.RouteDataForMap = null;
                            }
                            else
                            {
                                route_item.RouteDataForMap = new GtRoute(wpList);
                            }

                            if (group_item.IsChecked && (route_item.RouteDataForMap != null))
                            {
                                all_routes.Add(route_item.RouteDataForMap);
                                wpCountInRoute += route_item.RouteDataForMap.Waypoints.Count();
                            }
                        }

                        // The old map route is removed and disposed before a new one is made,
                        // because markers are created against a specific map route and must point
                        // at the new one.
                        if (group_item.GroupMapRouteData != null)
                        {
                            mapVM.MapRoutes.Remove(group_item.GroupMapRouteData);
                            group_item.GroupMapRouteData.Dispose();
                            group_item.GroupMapRouteData = null;
                        }

                        if ((all_routes.Count() != 0) || (org_markers.Count() != 0))
                        {
                            if (all_routes.Count() != 0)
                            {
                                GtMapRoute new_group_routes = new GtMapRoute(
                                    all_routes,
                                    group_item.RouteColor,
                                    MapSettings.LineStyle.SOLID_AUTO_DASH
                                );

                                // The play-cursor color comes from the device's profile entry and
                                // is used for all three play states.
                                string cursor_hex_color = ((App) Application.Current).AppSettingProfile.GetAppDeviceInfo(group_item.DeviceID, true).MapCursorColor;
                                Color cursor_color = (Color) ColorConverter.ConvertFromString(cursor_hex_color);
                                Color[] play_state_colors = new Color[]
                                {
                                    cursor_color, cursor_color, cursor_color
                                };

                                new_group_routes.PlayStateColors = play_state_colors;

                                group_item.GroupMapRouteData = new_group_routes;
                                mapVM.MapRoutes.Add(new_group_routes); 
                            }

                            // Markers are placed only for checked groups. Marker rows are restored
                            // with their saved type, landmark rows only get a blue pushpin image
                            // in the list, and other rows are placed when they match a remembered
                            // marker.
                            if (group_item.IsChecked)
                            {
                                foreach (var route_item in group_item.GetRouteList)
                                {
                                    foreach (var wp_item in route_item.WptListViewItems)
                                    {
                                        if (wp_item.Marker)
                                        {
                                            GStyleMarkType markType = (GStyleMarkType) wp_item.wp.UsersMarkType;
                                            SetWptMarkerOnMap(wp_item, markType);
                                        }
                                        else if (wp_item.Landmark)
                                        {
                                            GStyleMarkShape.LoadImages(GStyleMarkType.BLUE_PUSHPIN, out ImageSource imageSource, out ImageSource imageMask, out Point imageOffset, false);
                                            wp_item.WpMarkerSource = imageSource;
                                            wp_item.InvokeUpdateWpUI();
                                        }
                                        else
                                        {
                                            foreach (var org_marker_item in org_markers)
                                            {
                                                if (wp_item.Equals(org_marker_item.wpItem))
                                                {
                                                    SetWptMarkerOnMap(wp_item, org_marker_item.style);
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Distances are recalculated after every rebuild, whether or not the group
                        // is checked.
                        group_item.ReCalculateDistance(false);

                        if (bUpdateListItemUI)
                        {
                            group_item.InvokeUpdateRouteUI();
                        }
                    }
                }

                Log.DebugFormat(TAG, "    --> MainWndViewModel::UpdateRouteOnMap()(\"{0}\" ({1})) ... proc time: {2}", 
                    ((currGroupItem == null) ? "ALL" : currGroupItem.TimeRange),
                    ((currGroupItem == null) ? -1 : currGroupItem.GetRouteList.Count()),
                    (DateTime.Now.Ticks / 10e6 - totalProcessSec));

                // Memory logging waits until PrepareViewModelData has created memUsageInfo.
                if (memUsageInfo != null)
                {
                    memUsageInfo.GetMemoryUsed(false, true);
                    Log.DebugFormat(TAG, "CACHE 數：{0}", RouteCacheDataItem.QueryDbItemsCacheList.Count);
                    Log.DebugFormat(TAG, "***");
                }
            }
        }

        /// <summary>
        /// Looks up the route's info in the device's day, week or month list, chosen by the route's
        /// display mode, using RouteIdentifyName as the key. Empty color names are filled with
        /// defColorName, or with the first palette name when that is empty. A missing info is
        /// created from the item's current values and appended. The result is never null, and the
        /// profile is not saved.
        /// </summary>
        public static AppRouteInfo GetAppRouteInfo(RouteListViewDataItem route_item, string defColorName)
        {
            List<AppRouteInfo> appRouteInfoList = null;
            AppDeviceInfo app_dev_info = AppSettingProfile.GetAppDeviceInfo(route_item.DeviceID, true);

            switch (route_item.DisplayMode)
            {
                case DISPLAY_MODE.QUERY_DAY:
                    appRouteInfoList = app_dev_info.RouteColorInfoDayList;
                    break;

                case DISPLAY_MODE.QUERY_WEEK:
                    appRouteInfoList = app_dev_info.RouteColorInfoWeekList;
                    break;

                case DISPLAY_MODE.QUERY_MONTH:
                    appRouteInfoList = app_dev_info.RouteColorInfoMonthList;
                    break;

                default:
                    appRouteInfoList = app_dev_info.RouteColorInfoDayList;
                    break;
            }

            foreach (var item in appRouteInfoList)
            {
                if (item.RouteIdentifyName.Equals(route_item.RouteIdentifyName))
                {
                    if (string.IsNullOrEmpty(item.ColorName))
                    {
                        item.ColorName = ((string.IsNullOrEmpty(defColorName) ? mapRouteColorNames[0] : defColorName));
                    }
                    if (string.IsNullOrEmpty(item.ColorName_Group))
                    {
                        item.ColorName_Group = ((string.IsNullOrEmpty(defColorName) ? mapRouteColorNames[0] : defColorName));
                    }
                    return ( item );
                }
            }

            var new_info = new AppRouteInfo();

            new_info.RouteIdentifyName  = route_item.RouteIdentifyName;
            new_info.ColorName          = ( (string.IsNullOrEmpty(defColorName) == false) ? defColorName : mapRouteColorNames[0] );
            new_info.ColorName_Group    = ( (string.IsNullOrEmpty(defColorName) == false) ? defColorName : mapRouteColorNames[0] );

            new_info.IsScheduledRoute   = route_item.IsScheduledRoute;
            new_info.OptLevel           = route_item.OptLevel;
            new_info.OptLevel_Group     = route_item.OptLevel_Group;
            new_info.IsChecked          = route_item.IsChecked;
            new_info.IsChecked_Group    = route_item.IsChecked_Group;

            appRouteInfoList.Add(new_info);
            return (new_info);
        }

        /// <summary>
        /// In combined mode the group fields are synchronized, otherwise the plain fields. With
        /// bUsingAppInfo, the first route's stored info is copied to every route and its info, from
        /// profile to items. Without it, the group's current state is copied to the items and
        /// infos, and the color is stored as the name of the first Colors property, in
        /// GetProperties order, whose value equals the group color.
        /// </summary>
        public void UpdateAppRouteInfoForGroupItems(RouteListView_GroupItem curr_group_item, bool bUsingAppInfo)
        {
            var group_appRouteInfo = GetAppRouteInfo(curr_group_item.GetRouteList[0], null);

            bool combineScheduledWps = AppSettingProfile.CombineScheduledWps;

            var colorPropInfo = typeof(System.Windows.Media.Colors).GetProperties()
                .FirstOrDefault(p => (System.Windows.Media.Color) p.GetValue(p, null) == curr_group_item.RouteColor);

            foreach (var route_item in curr_group_item.GetRouteList)
            {
                var dev_appRouteInfo = GetAppRouteInfo(route_item, null);
                if (combineScheduledWps)
                {
                    if (bUsingAppInfo)
                    {
                        route_item.OptLevel_Group = group_appRouteInfo.OptLevel_Group;
                        route_item.IsChecked_Group = group_appRouteInfo.IsChecked_Group;
                        route_item.RouteColor_Group = (Color) ColorConverter.ConvertFromString(group_appRouteInfo.ColorName_Group);

                        dev_appRouteInfo.OptLevel_Group = group_appRouteInfo.OptLevel_Group;
                        dev_appRouteInfo.IsChecked_Group = group_appRouteInfo.IsChecked_Group;
                        dev_appRouteInfo.ColorName_Group = group_appRouteInfo.ColorName_Group;
                    }
                    else
                    {
                        route_item.OptLevel_Group = curr_group_item.OptLevel;
                        route_item.IsChecked_Group = curr_group_item.IsChecked;
                        route_item.RouteColor_Group = curr_group_item.RouteColor;

                        dev_appRouteInfo.OptLevel_Group = curr_group_item.OptLevel;
                        dev_appRouteInfo.IsChecked_Group = curr_group_item.IsChecked;
                        dev_appRouteInfo.ColorName_Group = colorPropInfo.Name;
                    }
                }
                else
                {
                    if (bUsingAppInfo)
                    {
                        route_item.OptLevel = group_appRouteInfo.OptLevel;
                        route_item.IsChecked = group_appRouteInfo.IsChecked;
                        route_item.RouteColor = (Color) ColorConverter.ConvertFromString(group_appRouteInfo.ColorName);

                        dev_appRouteInfo.OptLevel = group_appRouteInfo.OptLevel;
                        dev_appRouteInfo.IsChecked = group_appRouteInfo.IsChecked;
                        dev_appRouteInfo.ColorName = group_appRouteInfo.ColorName;
                    }
                    else
                    {
                        route_item.OptLevel = curr_group_item.OptLevel;
                        route_item.IsChecked = curr_group_item.IsChecked;
                        route_item.RouteColor = curr_group_item.RouteColor;

                        dev_appRouteInfo.OptLevel = curr_group_item.OptLevel;
                        dev_appRouteInfo.IsChecked = curr_group_item.IsChecked;
                        dev_appRouteInfo.ColorName = colorPropInfo.Name;
                    }
                }
            }
        }

        /// <summary>
        /// Async void. The order matters: the color is set, then pushed into the items and infos,
        /// then the waypoint rows are rebuilt with the new brush, and only then is this group
        /// redrawn on the map, with its list row refreshed.
        /// </summary>
        public async void UpdateRouteColor (RouteListView_GroupItem curr_group_item, string newColorName)
        {
            Log.DebugFormat(TAG, ">>> MainWndViewModel::UpdateRouteColor() >>>");

            curr_group_item.RouteColor = ((Color) ColorConverter.ConvertFromString(newColorName));
            Log.DebugFormat(TAG, "GROUP_COLOR_RGB:  {0}", curr_group_item.RouteColor.ToString());

            UpdateAppRouteInfoForGroupItems(curr_group_item, false);

            await UpdateWpointListView(curr_group_item, false);

            /*
             *** TREE =======> MAP
            */
            UpdateRouteOnMap(curr_group_item, true);

            Log.DebugFormat(TAG, "<<< MainWndViewModel::UpdateRouteColor() <<<");
        }

        /// <summary>
        /// Marks every route and row of the group as hidden or visible and dirty, and updates the
        /// related cache entries. It does not redraw; the caller must rebuild the lists and the
        /// map.
        /// </summary>
        public void SetVisibleWPointInRoute (RouteListView_GroupItem group_item, bool bVisible)
        {
            foreach (var rt_item in group_item.GetRouteList)
            {
                rt_item.SetAllHideVisibleFlag(!bVisible, bVisible);
                RouteCacheDataItem.UpdateOtherRelativeCacheDataItem(rt_item);

                foreach (var wp_item in rt_item.WptListViewItems)
                {
                    wp_item.Hidden = !bVisible;
                    wp_item.IsDirty = true;
                }
            }
        }

        /// <summary>
        /// Removes the row's marker from the map collection only when the row's Marker flag is set,
        /// and returns whether it was. The change then reaches OnMapMarkersChanged through the
        /// collection's event.
        /// </summary>
        public bool RemoveMarkerFmMap(WPointListViewDataItem wp_item)
        {
            if (wp_item.Marker)
            {
                MapViewModel mapVM = SharedVM.Get<MapViewModel>();
                lock (mapVM)
                {
                    mapVM.MapMarkers.Remove(wp_item.marker);
                }

                return (true);
            }

            return (false);
        }

        /// <summary>
        /// For a real mark type, any existing marker is taken off first. A row that already had its
        /// Marker flag keeps its stored type, so clicking the same type re-creates the marker
        /// instead of clearing it, while a different type replaces it. NOMARK clears the marker; a
        /// landmark row then falls back to the blue pushpin image.
        /// </summary>
        public void SetWptMarkerOnMap (WPointListViewDataItem wp_item, GStyleMarkType new_mark_type)
        {
            if (wp_item == null)
            {
                return;
            }

            Log.DebugFormat(TAG, ">>> MainWndViewModel::SetWptMarkerOnMap() >>>");

            MapViewModel mapVM = SharedVM.Get<MapViewModel>();

            lock (mapVM)
            {
                GtMapRoute gRouteData = wp_item.route_item.GroupItem.GroupMapRouteData;
                bool bSetNoMarker = wp_item.Marker;
                if (new_mark_type != GStyleMarkType.NOMARK)
                {
                    //-------------------------
                    // if already existed any set marker, remove it
                    //-------------------------
                    if (wp_item.marker != null)
                    {
                        GStyleMarkType markType = (GStyleMarkType) wp_item.wp.UsersMarkType;

                        //-------------------------
                        // Check if same mark type, and mark under gpsDataItem
                        // avoid to clear the pin type, when no marker switch is triggered.
                        // this condition happen when clicking on the same marker.
                        //-------------------------
                        if (new_mark_type == markType)
                        {
                            lock (wp_item.route_item.marker_wp_list)
                            {
                                wp_item.route_item.marker_wp_list.Remove(wp_item);
                            }
                            mapVM.MapMarkers.Remove(wp_item.marker);
                        }
                        else
                        {
                            bSetNoMarker = false;
                            lock (wp_item.route_item.marker_wp_list)
                            {
                                wp_item.route_item.marker_wp_list.Remove(wp_item);
                            }
                            mapVM.MapMarkers.Remove(wp_item.marker);

                            wp_item.marker = null;
                        }
                    }

                    if (bSetNoMarker)
                    {
                        new_mark_type = (GStyleMarkType) wp_item.wp.UsersMarkType;
                    }
                    else
                    {
                        wp_item.Marker = true;
                        wp_item.wp.UsersMarkType = (int) new_mark_type;
                        wp_item.IsDirty = true;
                    }

                    GStyleMarkShape.LoadImages(new_mark_type, out ImageSource imageSource, out ImageSource imageMask, out Point imageOffset, false);
                    wp_item.WpMarkerSource = imageSource;

                    if (gRouteData != null)
                    {
                        // A marker is created only when the group has a map route. A hidden row
                        // gets the marker object but is not placed on the map.
                        wp_item.marker = new GtMapMarker(wp_item.wp, gRouteData, new_mark_type, false);
                        if (!wp_item.Hidden)
                        {
                            // The row enters marker_wp_list before the marker enters MapMarkers.
                            // OnMapMarkersChanged, which runs on that collection change, can then
                            // find it there and leave the row as this method set it.
                            lock (wp_item.route_item.marker_wp_list)
                            {
                                wp_item.route_item.marker_wp_list.Add(wp_item);
                            }
                            mapVM.MapMarkers.Add(wp_item.marker);
                        }
                    } else
                    {
                        wp_item.marker = null;
                    }
                }
                else
                {
                    wp_item.Marker = false;
                    wp_item.wp.UsersMarkType = (int) new_mark_type;
                    wp_item.WpMarkerSource = null;

                    if ( wp_item.Landmark )
                    {
                        GStyleMarkShape.LoadImages(GStyleMarkType.BLUE_PUSHPIN, out ImageSource imageSource, out ImageSource imageMask, out Point imageOffset, false);
                        wp_item.WpMarkerSource = imageSource;
                    }

                    wp_item.IsDirty = true;

                    lock (wp_item.route_item.marker_wp_list)
                    {
                        wp_item.route_item.marker_wp_list.Remove(wp_item);
                    }

                    if ((gRouteData != null) && (wp_item.marker != null))
                    {
                        mapVM.MapMarkers.Remove(wp_item.marker);
                    }
                    wp_item.marker = null;
                }
            }

            // The list brush and the related cache entries are updated outside the map lock, after
            // every branch above.
            wp_item.WpItemBrush = wp_item.route_item.GroupItem.RouteBrush;
            wp_item.InvokeUpdateWpUI();

            Log.DebugFormat(TAG, "<<< MainWndViewModel::SetWptMarkerOnMap() <<<");

            RouteCacheDataItem.UpdateOtherRelativeCacheDataItem(wp_item.route_item);
        }

        /// <summary>
        /// Returns the first row of a checked group whose waypoint equals wp, or null. Rows of
        /// unchecked groups are never matched.
        /// </summary>
        public WPointListViewDataItem _GetWPointDataItem(GtWaypoint wp)
        {
            foreach (var route_group_item in RouteListView_GroupItemList)
            {
                if (route_group_item.IsChecked)
                {
                    foreach (var route_item in route_group_item.GetRouteList)
                    {
                        foreach (var wp_item in route_item.WptListViewItems)
                        {
                            if (wp_item.wp.Equals(wp))
                            {
                                return (wp_item);
                            }
                        }
                    }
                }
            }

            return (null);
        }

        /// <summary>
        /// Only markers on a checked group's map route are considered. Markers placed by the app
        /// are found through marker_wp_list, and others by their waypoint. For an added marker both
        /// matches return null; for a removed marker the matched row is returned. Null when nothing
        /// matches.
        /// </summary>
        private WPointListViewDataItem _GetMarkerDataItem (GtMapMarker map_marker, bool bAddMarker)
        {
           foreach (var route_group_item in RouteListView_GroupItemList)
            {
                if ( route_group_item.IsChecked )
                {
                    foreach (var route_item in route_group_item.GetRouteList)
                    {
                        if (map_marker.Route.Equals(route_group_item.GroupMapRouteData))
                        {
                            Log.DebugFormat(TAG, "    route: ({0}) {1}-{2}", route_group_item.GetHashCode(), route_group_item.DeviceName, route_group_item.TimeRange);

                            lock (route_item.marker_wp_list)
                            {
                                foreach (var wp_item in route_item.marker_wp_list)
                                {
                                    if (map_marker.Equals(wp_item.marker))
                                    {
                                        if (bAddMarker)
                                        {
                                            Log.DebugFormat(TAG, "    ADD --> wp_item: {0} ... MARKER FM APP (SKIP)", wp_item.DisplayTime);
                                            return (null);
                                        }

                                        Log.DebugFormat(TAG, "    REMOVE --> wp_item: {0} ... MARKER FM MAP ###", wp_item.DisplayTime);
                                        return (wp_item);
                                    }
                                }
                            }

                            foreach (var wp_item in route_item.WptListViewItems)
                            {
                                if ( map_marker.Waypoint.Equals(wp_item.wp ))
                                {
                                    if (bAddMarker)
                                    {
                                        Log.DebugFormat(TAG, "    ADD --> wp_item: {0} ... MARKER FM MAP ###", wp_item.DisplayTime);
                                        return (null);
                                    }

                                    Log.DebugFormat(TAG, "    REMOVE --> wp_item: {0} ... MARKER FM APP (SKIP)", wp_item.DisplayTime);
                                    return (wp_item);
                                }
                            }
                        }
                    }
                }
            }

            return (null);
        }

        /// <summary>
        /// Either list in the event arguments may be null depending on the change, so each is
        /// checked. A removed marker clears the matching row's marker state, stores mark type 0 and
        /// marks the row dirty for saving.
        /// </summary>
        private void OnMapMarkersChanged (object sender, NotifyCollectionChangedEventArgs e)
        {
            IEnumerable<GtMapMarker> newMarkers = e.NewItems?.Cast<GtMapMarker>();
            IEnumerable<GtMapMarker> oldMarkers = e.OldItems?.Cast<GtMapMarker>();

            if (newMarkers != null)
            {
                foreach (var map_marker in newMarkers)
                {
                    Log.DebugFormat(TAG, "    --> NEW MARKER: ({0}) {1}", map_marker.GetHashCode(), map_marker.Waypoint.FixedLocalTime);
                    var wp_item = _GetMarkerDataItem(map_marker, true);
                    if (wp_item != null)
                    {
                        wp_item.Marker = true;
                        GStyleMarkType markType = map_marker.StyleType;
                        wp_item.wp.UsersMarkType = (int) markType;

                        GStyleMarkShape.LoadImages(markType, out ImageSource imageSource, out ImageSource imageMask, out Point imageOffset, false);
                        wp_item.WpMarkerSource = imageSource;

                        wp_item.marker = map_marker;
                        lock (wp_item.route_item.marker_wp_list)
                        {
                            wp_item.route_item.marker_wp_list.Add(wp_item);
                        }

                        wp_item.IsDirty = true;
                        wp_item.InvokeUpdateWpUI();
                    }
                }

                Log.DebugFormat(TAG, "    count: {0}", newMarkers.Count());
            }

            if (oldMarkers != null)
            {
                foreach (var map_marker in oldMarkers)
                {
                    Log.DebugFormat(TAG, "    --> OLD MARKER: ({0}) {1}", map_marker.GetHashCode(), map_marker.Waypoint.FixedLocalTime);
                    var wp_item = _GetMarkerDataItem(map_marker, false);
                    if (wp_item != null)
                    {
                        wp_item.Marker = false;
                        wp_item.wp.UsersMarkType = 0;
                        wp_item.WpMarkerSource = null;

                        wp_item.marker = null;
                        lock (wp_item.route_item.marker_wp_list)
                        {
                            wp_item.route_item.marker_wp_list.Remove(wp_item);
                        }

                        wp_item.IsDirty = true;
                        wp_item.InvokeUpdateWpUI();
                    }
                }

                Log.DebugFormat(TAG, "    count: {0}", oldMarkers.Count());
            }
        }

        /// <summary>
        /// Detaches from the previous cursor before attaching to the new one, so each cursor drives
        /// focus only while it is current. A new cursor immediately focuses its waypoint; a null
        /// cursor only detaches.
        /// </summary>
        private void OnMapPlayCursorChanged ()
        {
            MapViewModel mapVM = SharedVM.Get<MapViewModel>();

            lock (mapVM)
            {
                //
                // Unregister the call back from the previous cursor first
                //
                GtMapPlayCursor curCursor = mapVM.PlayCursor;

                if (mapVM.PlayCursorOld != null)
                {
                    mapVM.PlayCursorOld.PropertyChanged -= Player_OnCursorPropertyChanged;
                }

                if (curCursor == null)
                {
                    return;
                }

                Player_OnCursorPositionChanged(curCursor, "ROUTE CHANGE");
                curCursor.PropertyChanged += Player_OnCursorPropertyChanged;
            }
        }

        /// <summary>
        /// Only cursor moves, reported as "MapWaypoint", change the focused row; "State" changes
        /// are ignored.
        /// </summary>
        private void Player_OnCursorPropertyChanged (object sender, PropertyChangedEventArgs args)
        {
            GtMapPlayCursor curCursor = (GtMapPlayCursor)sender;

            switch (args.PropertyName)
            {
                case "State":
                    {
                        break;
                    }

                case "MapWaypoint":
                    {
                        Player_OnCursorPositionChanged (curCursor, args.PropertyName);
                        break;
                    }
            }
        }

        /// <summary>
        /// Raises the focus event with the cursor and the row only when the cursor's waypoint
        /// belongs to a checked group's row.
        /// </summary>
        private void Player_OnCursorPositionChanged (GtMapPlayCursor curCursor, string propertyName)
        {
            var cursor_state = curCursor.State;

            if (MainWnd_EventHandleObject != null)
            {
                WPointListViewDataItem to_wp_item = _GetWPointDataItem(curCursor.MapWaypoint.Waypoint);
                if (to_wp_item != null)
                {
                    MainWnd_EventHandleObject(this, new EventArgs<EVENT_TYPE, object>(EVENT_TYPE.FOCUS_WPOINT_LISTVIEW_ITEM, new ParamArgs<(GtMapPlayCursor map_cursor, WPointListViewDataItem wp_item)>((curCursor, to_wp_item))));
                }
            }
        }

        /// <summary>
        /// Centers the map on the row. The tooltip opens, unpinned, only for a visible row that has
        /// a marker and when bShowTip is true.
        /// </summary>
        public void SetCenterPosition (WPointListViewDataItem wp_item, bool bShowTip)
        {
            if (wp_item == null)
            {
                return;
            }

            MapViewModel mapVM = SharedVM.Get<MapViewModel>();

            lock (mapVM)
            {
                mapVM.CenterPosition = (wp_item.wp.Latitude, wp_item.wp.Longitude);

                if (!wp_item.Hidden)
                {
                    if ((bShowTip == true) && (wp_item.marker != null))
                    {
                        wp_item.marker.MapTooltip.IsOpen = true;
                        wp_item.marker.MapTooltip.IsPinned = false;
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing for a null or hidden row, for a group without a map route, or while the map
        /// is playing. The first call creates a play cursor on the row, and later calls move the
        /// existing cursor.
        /// </summary>
        public void SetMapCursorToWPoint (WPointListViewDataItem wp_item)
        {
            GtMapRoute gRouteData = wp_item?.route_item.GroupItem.GroupMapRouteData;

            if ((wp_item == null) || (wp_item.Hidden == true) || (gRouteData == null))
            {
                return;
            }

            MapViewModel mapVM = SharedVM.Get<MapViewModel>();

            lock (mapVM)
            {
                if (IsMapPlaying() == true)
                {
                    return;
                }

                GtMapPlayCursor playCursor = mapVM.PlayCursor;
                if (playCursor == null)
                {
                    mapVM.PlayCursor = new GtMapPlayCursor(gRouteData, wp_item.wp);
                }
                else
                {
                    playCursor.MapWaypoint = new GtMapWaypoint(wp_item.wp, gRouteData, 0);
                }
            }
        }

        /// <summary>
        /// Focuses the whole group's map route, which is null when the group has nothing drawn.
        /// </summary>
        public void FocusRoute (RouteListViewDataItem route_item)
        {
            MapViewModel mapVM = SharedVM.Get<MapViewModel>();

            lock (mapVM)
            {
                mapVM.FocusRoute = route_item.GroupItem.GroupMapRouteData;
            }
        }

        /// <summary>
        /// Number of group map routes currently on the map, read under the map lock.
        /// </summary>
        public int GetRoutesCount ()
        {
            MapViewModel mapVM = SharedVM.Get<MapViewModel>();

            lock (mapVM)
            {
                return ( mapVM.MapRoutes.Count() );
            }
        }

        /// <summary>
        /// Only sets the fit mode; the map view model performs the zoom.
        /// </summary>
        public void ZoomToFitAllRoutes()
        {
            MapViewModel mapVM = SharedVM.Get<MapViewModel>();

            mapVM.ZoomFitTypes = MapZoomFit.ROUTES;
        }

        /// <summary>
        /// Number of markers currently on the map, read under the map lock.
        /// </summary>
        public int GetMarkersCount()
        {
            MapViewModel mapVM = SharedVM.Get<MapViewModel>();

            lock (mapVM)
            {
                return (mapVM.MapMarkers.Count());
            }
        }

        /// <summary>
        /// Only sets the fit mode; the map view model performs the zoom.
        /// </summary>
        public void ZoomToFitAllMarkers()
        {
            MapViewModel mapVM = SharedVM.Get<MapViewModel>();

            mapVM.ZoomFitTypes = MapZoomFit.MARKERS;
        }

        /// <summary>
        /// True only while the map reports PLAYING; SetMapCursorToWPoint uses it so clicks do not
        /// move a playing cursor.
        /// </summary>
        public bool IsMapPlaying()
        {
            MapViewModel mapVM = SharedVM.Get<MapViewModel>();

            return (mapVM.PlayState == PlayState.PLAYING);
        }

        /*
         *** RouteListView_QueryDbItems Hepler
        */
        public RouteListViewDataItem FindRouteListDataItemFmDB(string deviceID, DateTime bgnTime)
        {
            // Matches the device ID and a start time that, converted to local time, equals bgnTime
            // exactly. Returns null otherwise.
            foreach (var data_item in RouteListView_QueryDbItems)
            {
                if (data_item.DeviceID.Equals(deviceID))
                {
                    DateTime dt = data_item.StartTime;
                    DateTime localTime = dt.ToLocalTime();
                    if (localTime.Equals(bgnTime))
                    {
                        return (data_item);
                    }
                }
            }

            return (null);
        }

        /*
         *** RouteListView_GroupItemList Hepler
        */
        public static (RouteListView_GroupItem, RouteListViewDataItem) FindRouteListDataItemFmUI(string deviceID, DateTime bgnTime)
        {
            // Returns the route whose local start time equals bgnTime together with its group.
            // Without such a route, the last group of that device searched is returned with a null
            // route, or (null, null) when the device has no group. For example, a device with two
            // groups and no match returns its second group.
            RouteListView_GroupItem group_item_x = null;
            foreach (var group_item in RouteListView_GroupItemList)
            {
                if (group_item.DeviceID.Equals(deviceID))
                {
                    group_item_x = group_item;
                    foreach (var item in group_item.GetRouteList)
                    {
                        DateTime dt = item.StartTime;
                        DateTime localTime = dt.ToLocalTime();
                        if (localTime.Equals(bgnTime))
                        {
                            return ((group_item_x, item));
                        }
                    }
                }
            }

            return ((group_item_x, null));
        }


        /*
         *** RouteListView_GroupItemList Hepler
        */

        public RouteListView_GroupItem FindRouteListDataItemFmUI(string deviceID, string timeRange)
        {
            // Matches the device ID and a group RouteIdentifyName equal to timeRange; the first
            // match in list order wins.
            foreach (var group_item in RouteListView_GroupItemList)
            {
                if (group_item.DeviceID.Equals(deviceID) && group_item.RouteIdentifyName.Equals(timeRange))
                {
                    return (group_item);
                }
            }

            return (null);
        }

        /// <summary>
        /// The route's own settings come from the item, with its color stored by Colors property
        /// name, and the group settings come from the deleted info. IsInitialized and
        /// IsScheduledRoute are reset so the next query reads the endpoint flags again. The old
        /// info is removed by reference from all three mode lists, where present.
        /// </summary>
        public AppRouteInfo ReplaceAppRouteInfo (RouteListViewDataItem route_item, AppRouteInfo del_route_info)
        {
            bool combineScheduledWps = AppSettingProfile.CombineScheduledWps;

            Log.DebugFormat(TAG, "");
            Log.DebugFormat(TAG, ">>> ReplaceAppRouteInfo()");

            Log.DebugFormat(TAG, "    ### {0} ###", route_item.DisplayMode.ToString());
            Log.DebugFormat(TAG, "    NEW_ROUTE_ITEM: {0}, IDENTIFY_NAME: {1}", route_item.StartTime.ToLocalTime(), route_item.RouteIdentifyName);
            Log.DebugFormat(TAG, "    DEL_ROUTE_INFO: ---, IDENTIFY_NAME: {0}", del_route_info.RouteIdentifyName);

            var new_route_info = GetAppRouteInfo(route_item, null);

            var colorPropInfo = typeof(System.Windows.Media.Colors).GetProperties()
                .FirstOrDefault(p => (System.Windows.Media.Color) p.GetValue(p, null) == route_item.RouteColor);

            var colorPropInfoGroup = typeof(System.Windows.Media.Colors).GetProperties()
                .FirstOrDefault(p => (System.Windows.Media.Color) p.GetValue(p, null) == route_item.RouteColor_Group);

            Log.DebugFormat(TAG, "    route_item:     IsChecked: {0}, {1} (GROUP)", route_item.IsChecked, route_item.IsChecked_Group);
            Log.DebugFormat(TAG, "    route_item:     OptLevel:  {0}, {1} (GROUP)", route_item.OptLevel, route_item.OptLevel_Group);
            Log.DebugFormat(TAG, "    route_item:     ColorName: {0}, {1} (GROUP)", colorPropInfo.Name, colorPropInfoGroup.Name);
            Log.DebugFormat(TAG, "-");

            Log.DebugFormat(TAG, "    del_route_info: IsChecked: {0}, {1} (GROUP)", del_route_info.IsChecked, del_route_info.IsChecked_Group);
            Log.DebugFormat(TAG, "    del_route_info: OptLevel:  {0}, {1} (GROUP)", del_route_info.OptLevel, del_route_info.OptLevel_Group);
            Log.DebugFormat(TAG, "    del_route_info: ColorName: {0}, {1} (GROUP)", del_route_info.ColorName, del_route_info.ColorName_Group);
            Log.DebugFormat(TAG, "-");

            new_route_info.OptLevel = route_item.OptLevel;
            new_route_info.IsChecked = route_item.IsChecked;
            new_route_info.ColorName = colorPropInfo.Name;

            new_route_info.OptLevel_Group = del_route_info.OptLevel_Group;
            new_route_info.IsChecked_Group = del_route_info.IsChecked_Group;
            new_route_info.ColorName_Group = del_route_info.ColorName_Group;

            Log.DebugFormat(TAG, "    new_route_info: IsChecked: {0}, {1} (GROUP)", new_route_info.IsChecked, new_route_info.IsChecked_Group);
            Log.DebugFormat(TAG, "    new_route_info: OptLevel:  {0}, {1} (GROUP)", new_route_info.OptLevel, new_route_info.OptLevel_Group);
            Log.DebugFormat(TAG, "    new_route_info: ColorName: {0}, {1} (GROUP)", new_route_info.ColorName, new_route_info.ColorName_Group);
            new_route_info.IsInitialized = false;
            new_route_info.IsScheduledRoute = false;

            var app_dev_info = AppSettingProfile.GetAppDeviceInfo(route_item.DeviceID, true);
            app_dev_info.RouteColorInfoDayList.Remove(del_route_info);
            app_dev_info.RouteColorInfoWeekList.Remove(del_route_info);
            app_dev_info.RouteColorInfoMonthList.Remove(del_route_info);

            Log.DebugFormat(TAG, "<<< ReplaceAppRouteInfo()");

            return ( new_route_info );
        }

        /// <summary>
        /// A null list means every route of the group and is copied first, because the loop removes
        /// routes from the group's own list. Each route leaves the waypoint list, the cache and the
        /// queried list, and optionally its infos. The group is removed once no route remains.
        /// </summary>
        public static void DeleteRouteList_GroupItem(RouteListView_GroupItem group_item, List<RouteListViewDataItem> del_route_list, bool bRemoveRouteInfo)
        {
            if (del_route_list == null)
            {
                del_route_list = new List<RouteListViewDataItem>();
                del_route_list.AddRange(group_item.GetRouteList);
            }

            foreach ( var del_route_item in del_route_list )
            {
                {
                    double totalProcessSec = DateTime.Now.Ticks / 10e6;

                    // The waypoint collection is rebuilt from a copy without the route's rows
                    // instead of removing rows one by one from the bound collection.
                    var remain_list = new List<WPointListViewDataItem>(WPointListView_ItemList.Cast<WPointListViewDataItem>());
                    foreach (var del_wp_item in del_route_item.WptListViewItems)
                    {
                        remain_list.Remove(del_wp_item);
                    }

                    WPointListView_ItemList.Clear();
                    foreach (var wp_item in remain_list)
                    {
                        WPointListView_ItemList.Add(wp_item);
                    }

                    Log.DebugFormat(TAG, "... MainWndViewModel::DeleteRouteList_GroupItem() (UPDATE_UI)  ... proc time: {0} <<<",
                        (DateTime.Now.Ticks / 10e6 - totalProcessSec));
                }

                del_route_item.WptListViewItems.Clear();

                if ( bRemoveRouteInfo )
                {
                    var app_dev_info = AppSettingProfile.GetAppDeviceInfo(del_route_item.DeviceID, true);
                    _DeleteRouteInfo(app_dev_info.RouteColorInfoDayList, del_route_item);
                    _DeleteRouteInfo(app_dev_info.RouteColorInfoWeekList, del_route_item);
                    _DeleteRouteInfo(app_dev_info.RouteColorInfoMonthList, del_route_item);
                }

                RouteCacheDataItem.RemoveCacheDataItem(del_route_item);

                RouteListView_QueryDbItems.Remove(del_route_item);

                RouteCacheDataItem.UpdateOtherRelativeCacheDataItem(del_route_item);

                group_item.GetRouteList.Remove(del_route_item);
            }

            if (group_item.GetRouteList.Count == 0)
            {
                RouteListView_GroupItemList.Remove(group_item);
            }
        }

        /// <summary>
        /// Returns the attached device whose ID matches a DEVICE node, or null when the node is
        /// null, not a device, or the device is not attached.
        /// </summary>
        public GtDevice FindDeviceFmTreeDataNodeItem(TreeDataNodeItem tree_item)
        {
            if (tree_item == null || tree_item.NodeType != NODE_TYPE.DEVICE)
            {
                return (null);
            }

            foreach (var attachedDev in GtDeviceManager.Instance.AttachedDevices)
            {
                if (tree_item.DevInfo.DeviceID.Equals(attachedDev.DeviceInfo.DeviceID))
                {
                    return (attachedDev);
                }
            }

            return (null);
        }

        /// <summary>
        /// Searches every top-level node's children; system group nodes come first, so a device
        /// present in several groups returns its system node.
        /// </summary>
        public TreeDataNodeItem FindTreeDataNodeItemFmDevice(GtDevice device)
        {
            if (device == null)
            {
                return (null);
            }

            foreach (var tree_item in DeviceTreeView_ItemTree)
            {
                foreach (var dev_item in tree_item.NodeItems)
                {
                    if (dev_item.DevInfo.DeviceID.Equals(device.DeviceID))
                    {
                        return (dev_item);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Same search as FindTreeDataNodeItemFmDevice, by ID alone; returns null when no node
        /// matches.
        /// </summary>
        public TreeDataNodeItem FindTreeDataNodeItemFmDeviceId(string deviceId)
        {
            foreach (var tree_item in DeviceTreeView_ItemTree)
            {
                foreach (var dev_item in tree_item.NodeItems)
                {
                    if (dev_item.DevInfo.DeviceID.Equals(deviceId))
                    {
                        return (dev_item);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns true only when the device is attached, its memory reports cycling and its
        /// settings exist with circular logging enabled. For an attached device, the memory use is
        /// used size over total size times 100; for example, 512 of 2048 gives 25. Its live
        /// firmware version replaces the stored one, which is written back into the info.
        /// </summary>
        public bool PrepareStatusBarMessage (TreeDataNodeItem sel_item)
        {
            GtDeviceInfo dev_info = sel_item.DevInfo;

            bool isCircularLoggingEnabled = false;
            string device_fw_ver = dev_info.FirmwareVersion;
            bool bPlugIn = false;

            var dev_list = GtDeviceManager.Instance.AttachedDevices;
            List<GtDevice> DeviceList = new List<GtDevice>();

            foreach (var dev in dev_list)
            {
                if (sel_item.DevInfo.DeviceID.Equals(dev.DeviceID))
                {
                    bPlugIn = true;
                    device_fw_ver = dev.DeviceInfo.FirmwareVersion;
                    isCircularLoggingEnabled = dev.MemoryUsage.IsCycled;

                    MemoryUsageValue = ( ((double) dev.MemoryUsage.UsedSize) / ((double) dev.MemoryUsage.TotalSize) * 100.0 );
                    InvokePropertyChanged("MemoryUsageValue");

                    if ( dev.Settings != null )
                    {
                        if (dev.Settings.Feature2.IsCircularLoggingEnabled == false)
                        {
                            isCircularLoggingEnabled = false;
                        }
                    }
                    else
                    {
                        isCircularLoggingEnabled = false;
                    }

                    break;
                }
            }

            sel_item.IsPlugIn = bPlugIn;
            sel_item.InvokeUpdateUI();

            string product_msg = App.L10String("statusNameIDModel");
            ProductMessage = string.Format(product_msg, sel_item.NodeName, dev_info.Model.ToString());

            DeviceFWVersion = device_fw_ver;
            dev_info.FirmwareVersion = device_fw_ver;
            InvokePropertyChanged("DeviceFWVersion");

            return ( isCircularLoggingEnabled );
        }

        /*
         *** Event handler ...
        */
        private void _UpdatePlugInStatus(GtDevice device, bool bPlugIn)
        {
            // Only the inner loop breaks, so the first matching child in every top-level node is
            // updated, and the system and user-group copies stay in step.
            foreach (var tree_item in DeviceTreeView_ItemTree)
            {
                foreach (var dev_item in tree_item.NodeItems)
                {
                    if (dev_item.DevInfo.DeviceID.Equals(device.DeviceID))
                    {
                       dev_item.IsPlugIn = bPlugIn;
                       dev_item.InvokeUpdateUI();

                       break;
                    }
                }
            }
        }

        private void _UpdatePropReadyStatus(GtDevice device, GtPropertyEventArgs.Flag ready_flags)
        {
            foreach (var tree_item in DeviceTreeView_ItemTree)
            {
                foreach (var dev_item in tree_item.NodeItems)
                {
                    if (dev_item.DevInfo.DeviceID.Equals(device.DeviceID))
                    {
                       break;
                    }
                }
            }
        }

        public void OpenDeviceMonitor()
        {
            Log.D(TAG, "MainWndViewModel::OpenDeviceMonitor()");

            GtDeviceManager deviceManager = GtDeviceManager.Instance;

            // If Open throws, no handler is attached and the exception goes no further.
            try
            {
                deviceManager.Open();
                deviceManager.OnDeviceAttached          += OnDeviceAttached;
                deviceManager.OnDeviceDetached          += OnDeviceDetached;
                deviceManager.OnDevicePropReady         += OnDevicePropReady;
                deviceManager.OnNewFirmwareAvailable    += OnDeviceNewFirmwareAvail;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Closes the shared device manager; the handlers attached in OpenDeviceMonitor are left
        /// registered.
        /// </summary>
        public void CloseDeviceMonitor()
        {
            Log.D(TAG, "MainWndViewModel::CloseDeviceMonitor()");

            GtDeviceManager deviceManager = GtDeviceManager.Instance;
            deviceManager.Close();
        }

        /// <summary>
        /// Marks every tree node of the device as plugged in, then passes the device to the window.
        /// </summary>
        void OnDeviceAttached(object sender, GtDeviceEventArgs args)
        {
            GtDevice device = args.Device;

            Log.DebugFormat(TAG, "*** PLUG_IN ***");
            Log.DebugFormat(TAG, "MainWndViewModel::OnDeviceAttached() ... UI_THREAD: {0}", Thread.CurrentThread.ManagedThreadId);
            Log.DebugFormat(TAG, "--> DEVICE: {0}", device.ToString());

            _UpdatePlugInStatus(device, true);

            if (MainWnd_EventHandleObject != null)
            {
                MainWnd_EventHandleObject(this, new EventArgs<EVENT_TYPE, object>(EVENT_TYPE.DEVICE_PLUG_IN, new ParamArgs<GtDevice>(device)));
            }

            Log.DebugFormat(TAG, "***************");
        }

        /// <summary>
        /// Marks every tree node of the device as unplugged, then passes the device to the window.
        /// </summary>
        void OnDeviceDetached(object sender, GtDeviceEventArgs args)
        {
            GtDevice device = args.Device;

            Log.DebugFormat(TAG, "### PLUG_OUT ###");
            Log.DebugFormat(TAG, "MainWndViewModel::OnDeviceDetached() ... UI_THREAD: {0}", Thread.CurrentThread.ManagedThreadId);
            Log.DebugFormat(TAG, "--> DEVICE: {0}", device.ToString());

            _UpdatePlugInStatus(device, false);

            if (MainWnd_EventHandleObject != null)
            {
                MainWnd_EventHandleObject(this, new EventArgs<EVENT_TYPE, object>(EVENT_TYPE.DEVICE_PLUG_OUT, new ParamArgs<GtDevice>(device)));
            }

            Log.DebugFormat(TAG, "################");
        }

        /// <summary>
        /// Forwards the whole firmware event arguments to the window unchanged.
        /// </summary>
        void OnDeviceNewFirmwareAvail(object sender, GtNewFirmwareEventArgs args)
        {
            Log.DebugFormat(TAG, "&&& NEW_FIRMWARE_AVAIL &&&");
            Log.DebugFormat(TAG, "MainWndViewModel::OnDeviceNewFirmwareAvail() ... UI_THREAD: {0}", Thread.CurrentThread.ManagedThreadId);
            Log.DebugFormat(TAG, "--> DEVICE:  {0}", args.Device.ToString());
            Log.DebugFormat(TAG, "--> FW_INFO: {0}", args.Info.ToString());

            if (MainWnd_EventHandleObject != null)
            {
                MainWnd_EventHandleObject(this, new EventArgs<EVENT_TYPE, object>(EVENT_TYPE.NEW_FIRMWARE_AVAILABLE, new ParamArgs<GtNewFirmwareEventArgs>(args)));
            }
            Log.DebugFormat(TAG, "################");
        }

        /// <summary>
        /// Passes the device and its ready flags to _UpdatePropReadyStatus.
        /// </summary>
        void OnDevicePropReady(object sender, GtPropertyEventArgs args)
        {
            GtDevice device = args.Device;
            _UpdatePropReadyStatus(device, args.ReadyFlags);
        }
    }
}
