/*
 * Wraps one device route for a route list view: it keeps the route data in routeDB, its waypoint
 * list items, display colors and optimization levels for the route and for its group, and derived
 * figures such as total distance and visible waypoint count. The visibility summaries AllHide and
 * AllVisible are computed lazily from the hidden flags of routeDB's waypoints and cached until
 * forced, and each recomputation asks the owning group item to refresh its UI. Edited waypoints
 * are tracked through the IsDirty flag of each item in WptListViewItems. Several getters read
 * application settings for hidden-point inclusion and metric units on every call.
 */
using ObreLin;
using ObreLin.Data;
using pelveVel.Model;
using pelveVel.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace pelveVel.ViewModel
{
    public class RouteListViewDataItem : ViewModelBase
    {
        /// <summary>
        /// Route and group start with the same color and optimization level. routeDB is not set
        /// here, so getters that read it need it assigned first.
        /// </summary>
        public RouteListViewDataItem(
            string dev_id,
            string dev_name,
            DateTime bgn_time,
            DateTime end_time,
            Color route_color)
        {
            RouteDataForMap = null;
            DeviceID = dev_id;
            DeviceName = dev_name;
            StartTime = bgn_time;
            EndTime = end_time;
            RouteColor = route_color;
            RouteColor_Group = route_color;
            IsNewGroup = true;
            IsScheduledRoute = false;
            OptLevel = AppDataModel.WAYPOINTPOINT_QUERY_MIN_LEVEL;
            OptLevel_Group = AppDataModel.WAYPOINTPOINT_QUERY_MIN_LEVEL;
            DataIsUpdatedInDB = false;
        }

        public RouteListView_GroupItem GroupItem { get; set; }

        /// <summary>
        /// Without a group item the application's CombineScheduledWps setting decides; otherwise
        /// the group's answer is used.
        /// </summary>
        public bool GetIsComnined()
        {
            if (GroupItem == null)
                return ((App)Application.Current).AppSettingProfile.CombineScheduledWps;
            return GroupItem.GetIsComnined();
        }

        public string DeviceID;

        public GtRoute routeDB;

        public List<WPointListViewDataItem> marker_wp_list = new List<WPointListViewDataItem>();
        public List<WPointListViewDataItem> WptListViewItems = new List<WPointListViewDataItem>();

        public GtRoute RouteDataForMap { get; set; }

        public bool IsNewGroup {  get; set; }

        public bool IsScheduledRoute { get; set; }

        public bool IsNewGtDevice = true;

        private double _total_distance = -1;
        private double _total_distance_dep_unit = -1;
        /// <summary>
        /// Starts as the opposite of the current unit setting, so a first read of TotalDistance
        /// under that same setting performs the conversion.
        /// </summary>
        private bool _distance_is_metric = !App.Current.AppSettingProfile.IsMetricOrDefault;

        /// <summary>
        /// Collects the waypoints of dirty items in list order. RemoveModifyPoolWpointList clears
        /// those marks, so it belongs after the collected points are handled; otherwise they are
        /// collected again on the next call.
        /// </summary>
        public List<GtWaypoint> GetModifyPoolWpointList()
        {
            var mod_list = new List<GtWaypoint>();
            foreach (var item in WptListViewItems)
            {
                if (item.IsDirty)
                    mod_list.Add(item.wp);
            }
            return mod_list;
        }

        public void RemoveModifyPoolWpointList()
        {
            foreach (var item in WptListViewItems)
            {
                item.IsDirty = false;
            }
        }

        public DISPLAY_MODE DisplayMode { get; set; }

        public string DeviceName { get; set; }

        public String RouteIdentifyName
        {
            get { return SettingProfile.RouteIdentifyName(StartTime); }
        }

        public System.DateTime StartTime { get; set; }

        public System.DateTime EndTime { get; set; }

        /// <summary>
        /// Requires a routeDB with at least one waypoint, since Linq First and Last throw on an
        /// empty sequence.
        /// </summary>
        public System.DateTime StartFixedLocalTime
        {
            get
            {
                return routeDB.Waypoints.First().FixedLocalTime.DateTime;
            }
        }

        public System.DateTime EndFixedLocalTime
        {
            get
            {
                return routeDB.Waypoints.Last().FixedLocalTime.DateTime;
            }
        }

        /// <summary>
        /// Returns the first waypoint that is shown under the include-hidden setting. If every
        /// waypoint is hidden, it falls back to the first one anyway.
        /// </summary>
        public GtWaypoint StartWaypoint_DepIncHide
        {
            get
            {
                bool is_inc_hide = ((App)Application.Current).AppSettingProfile.IsIncludeHide;
                foreach (var item in routeDB.Waypoints)
                {
                    if (is_inc_hide || (!item.IsHidden))
                        return item;
                }
                return routeDB.Waypoints.First();
            }
        }

        /// <summary>
        /// Same lookup as the start, scanning from the end; with all points hidden, the last
        /// waypoint is returned.
        /// </summary>
        public GtWaypoint EndWaypoint_DepIncHide
        {
            get
            {
                bool is_inc_hide = ((App)Application.Current).AppSettingProfile.IsIncludeHide;
                for (int i = routeDB.Waypoints.Count() - 1; i >=0; i--)
                {
                    var item = routeDB.Waypoints.ElementAt(i);
                    if (is_inc_hide || (!item.IsHidden))
                        return item;
                }
                return routeDB.Waypoints.Last();
            }
        }

        private Color _route_color;
        public Color RouteColor
        {
            get { return _route_color; }
            // Rebuilding the brush keeps RouteBrush in step with the color, but only RouteColor is
            // announced, so RouteBrush bindings get no notification from this setter.
            set
            {
                _route_color = value;
                RouteBrush = new SolidColorBrush(_route_color);
                InvokePropertyChanged("RouteColor");
            }
        }

        private Color _route_color_group;
        public Color RouteColor_Group
        {
            get { return _route_color_group; }
            set
            {
                _route_color_group = value;
                RouteBrush_Group = new SolidColorBrush(_route_color_group);
                InvokePropertyChanged("RouteColor_Group");
            }
        }

        public Brush RouteBrush { get; set; }

        public Brush RouteBrush_Group { get; set; }

        public bool IsChecked { get; set; }

        public bool IsChecked_Group { get; set; }

        public bool IsDataRecentlyUpdated { get; set; }

        public bool DataIsUpdatedInDB { get; set; }

        public double GetRawTotalDistanceM()
        {
            return _total_distance;
        }

        /// <summary>
        /// The stored value is in meters. The getter converts it to kilometres, or through feet to
        /// miles, according to the current unit setting, then caches the result and the unit.
        /// Example: 12000 m reads as 12 under metric. For a zero or negative distance the unit flag
        /// is left mismatched, so the conversion repeats on every read. The setter resets the flag
        /// so the next read converts.
        /// </summary>
        public double TotalDistance
        {
            get {
                var curUnitMetric = App.Current.AppSettingProfile.IsMetricOrDefault;
                if (_distance_is_metric != curUnitMetric)
                {
                    double m = _total_distance;
                    if (curUnitMetric)
                        _total_distance_dep_unit = m / 1000.0;
                    else
                    {
                        var feet = m * FEET_PER_METER;
                        _total_distance_dep_unit = feet / FEET_PER_MILE;
                    }
                    _distance_is_metric = (_total_distance > 0) ? curUnitMetric : !curUnitMetric;
                }
                return _total_distance_dep_unit;
            }
            set {
                _total_distance = value;
                _distance_is_metric = !App.Current.AppSettingProfile.IsMetricOrDefault;
            }
        }

        public int OriginalWPoints { get; set; }

        /// <summary>
        /// Counts all waypoints when hidden points are included, when Waypoints is null or when the
        /// cached all-visible flag is set. Returns 0 when the cached all-hidden flag is set, and
        /// otherwise counts the non-hidden waypoints. The cached flags are read as stored, not
        /// refreshed.
        /// </summary>
        public int TotalWPoints
        {
            get {
                if (((App)Application.Current).AppSettingProfile.IsIncludeHide || (routeDB.Waypoints == null) || _all_visible)
                    return routeDB.WaypointCount;
                if (_all_hide) 
                    return 0;
                int cnt = 0;
                foreach (var item in routeDB.Waypoints)
                {
                    if (!item.IsHidden)
                        ++cnt;
                }
                return cnt;
            }
        }

        public int OptLevel { get; set; }

        public int OptLevel_Group { get; set; }

        /// <summary>
        /// Once true, the AllHide and AllVisible getters stop rescanning the waypoints.
        /// </summary>
        private bool _already_update_visible_hide = false;

        private bool _all_visible = false;

        private bool _all_hide = false;

        /// <summary>
        /// Lets a caller that already knows the state set both flags without a scan and marks them
        /// current.
        /// </summary>
        public void SetAllHideVisibleFlag(bool isAllHide, bool isAllVisible)
        {
            _already_update_visible_hide = true;
            _all_hide = isAllHide;
            _all_visible = isAllVisible;
        }

        /// <summary>
        /// Does nothing without a group item, leaving the stored flags unchanged. An empty route
        /// yields AllHide false and AllVisible true. Each recomputation calls the group's
        /// InvokeUpdateRouteUI, so a forced update also refreshes the group's route UI.
        /// </summary>
        public void UpdateAllHideVisibleFlag(bool bForceUpdate)
        {
            if (GroupItem == null) return;
            if (!this._already_update_visible_hide || bForceUpdate)
            {
                this._all_hide = (routeDB.Waypoints.Count() != 0);

                // 表示物件のリストをチェックして、ALLHideフラグを判定する。
                foreach (var item in routeDB.Waypoints)
                {
                    if (!item.IsHidden)
                    {
                        _all_hide = false;
                        break;
                    }
                }

                _all_visible = true;
                foreach (var item in routeDB.Waypoints)
                {
                    if (item.IsHidden)
                    {
                        _all_visible = false;
                        break;
                    }
                }

                GroupItem.InvokeUpdateRouteUI();

                _already_update_visible_hide = true;
            }
        }

        /// <summary>
        /// Reading either flag can run the scan and trigger a group UI refresh the first time.
        /// </summary>
        public bool AllHide
        {
            get {
                UpdateAllHideVisibleFlag(false);
                return _all_hide; 
            }
        }

        public bool AllVisible
        {
            get {
                UpdateAllHideVisibleFlag(false);
                return _all_visible; 
            }
        }
    }
}
