/*
 * Presents several route list items as one group row for the view. It forwards shared settings to
 * every member and rolls their statistics up into tooltip strings. The list is seeded by the
 * constructor and grown by AddRoute, and most getters read its first or last element, so it is
 * expected to hold at least one item. A combine flag read from the app settings at construction
 * decides whether color, optimize level and check state live in each item's own fields or in its
 * _Group fields; getters and setters both follow that choice. Statistics are recomputed on every
 * read, and InvokeUpdateRouteUI tells bindings to read them again.
 */
using System.Collections.Generic;
using System.Windows.Media;
using ObreLin.Device;
using ObreLin.Data;
using System.Windows;
using System.Windows.Controls;
using pelveVel.Utils;
using pelveVel.View;
using System;
using System.Linq;
using pelveVel.Model;

namespace pelveVel.ViewModel
{
    public class RouteListView_GroupItem : ViewModelBase
    {
        /// <summary>
        /// Copied once from CombineScheduledWps in the constructor. Later changes to that setting
        /// don't reach an existing group, so its getters and setters keep using the same set of
        /// fields.
        /// </summary>
        private bool isNeedCombined = false;
        public bool GetIsComnined()
        {
            return isNeedCombined;
        }

        /// <summary>
        /// Members in insertion order. The first member supplies start-side values and the display
        /// mode, and the last supplies end-side values. GetRouteList hands out this same list, so
        /// callers can change it directly.
        /// </summary>
        private List<RouteListViewDataItem> route_item_list = new List<RouteListViewDataItem>();

        /// <summary>
        /// Sets the back reference on the seed item. The seed keeps its existing _Group values,
        /// which in combined mode become the group's color, level and check state.
        /// </summary>
        public RouteListView_GroupItem (RouteListViewDataItem route_item)
        {
            GroupMapRouteData = null;

            route_item.GroupItem = this;
            route_item_list.Add(route_item);

            isNeedCombined = ((App)Application.Current).AppSettingProfile.CombineScheduledWps;
        }

        /// <summary>
        /// Aligns the new member with the group by copying the current group values into its _Group
        /// fields, then appends it and returns the new count. The values come from the first member
        /// through the mode-dependent getters. For example, adding to a one-item group returns 2,
        /// and the new item takes item 0's state.
        /// </summary>
        public int AddRoute (RouteListViewDataItem route_item)
        {
            route_item.GroupItem = this;

            route_item.IsChecked_Group = this.IsChecked;
            route_item.OptLevel_Group = this.OptLevel;
            route_item.RouteColor_Group = this.RouteColor;
            route_item.RouteBrush_Group = this.RouteBrush;

            route_item_list.Add(route_item);

            return route_item_list.Count;
        }

        public List<RouteListViewDataItem> GetRouteList
        {
            get { return route_item_list; }
        }

        /// <summary>
        /// Read from the first member only; TimeRange uses it to choose the label format.
        /// </summary>
        public DISPLAY_MODE DisplayMode { get { return route_item_list[0].DisplayMode; } }

        public string DeviceID
        {
            // Unlike most getters here, this one guards the empty case and returns an empty
            // string.
            get { return (route_item_list.Count > 0) ? route_item_list[0].DeviceID : ""; }
        }

        public string DeviceName
        {
            get { return route_item_list[0].DeviceName; }
            // Writes to every member so they all report the same name.
            set 
            { 
                foreach (RouteListViewDataItem item in route_item_list)
                    item.DeviceName = value;
            }
        }

        public string RouteIdentifyName
        {
            get
            {
                if (route_item_list.Count == 0)
                    return "";
                else
                    return route_item_list[0].RouteIdentifyName;
            }
        }

        public GtMapRoute GroupMapRouteData { get; set; }

        public System.DateTime StartTime
        {
            get { return route_item_list[0].StartTime; }
        }

        public System.DateTime EndTime
        {
            // Taken from the last member rather than from the latest end time, so it matches the
            // group's end only when members were added in time order.
            get { return route_item_list[route_item_list.Count - 1].EndTime; }
        }

        public string TipStartTime
        {
            get { return AppUtils.ToTimeString(_TipGroupStartTimeDepIncHide.FixedLocalTime); }
        }
        public string TipEndTime
        {
            get { return AppUtils.ToTimeString(_TipGroupEndTimeDepIncHide.FixedLocalTime); }
        }

        /// <summary>
        /// Picks the waypoint whose time starts the tooltip range. When hidden points are excluded,
        /// the first member that is not fully hidden supplies its own start waypoint. If hidden
        /// points are included, or every member is hidden, it falls back to the first raw waypoint
        /// of the first member.
        /// </summary>
        public GtWaypoint _TipGroupStartTimeDepIncHide
        {
            get
            {
                bool bIncludeHide = ((App)Application.Current).AppSettingProfile.IsIncludeHide;
                bool bUseLocalTime = ((App)Application.Current).AppSettingProfile.IsWpDispTimeUsingLocalTime;
                if (!bIncludeHide)
                {
                    foreach (RouteListViewDataItem routeItem in route_item_list)
                    {
                        if (!routeItem.AllHide)
                            return routeItem.StartWaypoint_DepIncHide;
                    }
                }
               
                return route_item_list[0].routeDB.Waypoints.First();
            }
        }

        /// <summary>
        /// Mirror of the start lookup: scans members from the end for one that is not fully hidden,
        /// otherwise takes the last raw waypoint of the last member.
        /// </summary>
        public GtWaypoint _TipGroupEndTimeDepIncHide
        {
            get
            {
                bool bIncludeHide = ((App)Application.Current).AppSettingProfile.IsIncludeHide;
                bool bUseLocalTime = ((App)Application.Current).AppSettingProfile.IsWpDispTimeUsingLocalTime;
                if (!bIncludeHide)
                {
                    for (int i = route_item_list.Count - 1; i >= 0; i--)
                    {
                        RouteListViewDataItem routeItem = route_item_list[i];
                        if (!routeItem.AllHide)
                            return routeItem.EndWaypoint_DepIncHide;
                    }
                }

                return route_item_list[route_item_list.Count - 1].routeDB.Waypoints.Last();
            }
        }

        /// <summary>
        /// Adds each member's own start-to-end span, so gaps between members are not counted. For
        /// example, members covering 30 and 15 minutes with an hour between them give 45 minutes.
        /// </summary>
        public string TipTimeDuration
        {
            get {
                TimeSpan timeDuration = new TimeSpan();
                foreach (RouteListViewDataItem routeItem in route_item_list)
                {
                    timeDuration += (routeItem.EndWaypoint_DepIncHide.FixedLocalTime - routeItem.StartWaypoint_DepIncHide.FixedLocalTime);
                }
                
                return AppUtils.ToDurationString (timeDuration);
            }
        }

        public string TipSpeedAvgIncUnit
        {
            get {
                long totalDurationS = 0;
                foreach (RouteListViewDataItem routeItem in route_item_list)
                {
                    // Each member's span is cut to whole seconds before it is summed, so a span of
                    // 90.7 s adds 90.
                    totalDurationS += ((routeItem.EndWaypoint_DepIncHide.FixedLocalTime.Ticks - routeItem.StartWaypoint_DepIncHide.FixedLocalTime.Ticks) / TimeSpan.TicksPerSecond);
                }

                if (totalDurationS <= 0) return "-"; // cannot be zero

                // TotalDistance is multiplied by 1000 in metric mode, otherwise by FEET_PER_MILE /
                // FEET_PER_METER. For example, a metric TotalDistance of 2.5 becomes 2500, and
                // over 1000 s that passes 2.5 to ToSpeedString.
                double dispDistInMeters = ((App)Application.Current).AppSettingProfile.IsMetricOrDefault ? TotalDistance * 1000 : (TotalDistance * FEET_PER_MILE / FEET_PER_METER);
                return AppUtils.ToSpeedString (dispDistInMeters/totalDurationS, AppUtils.UnitSuffix.ABBR, "#0.## ", true);
            }
        }

        /// <summary>
        /// Scans every waypoint of every member, skipping those without a speed and, unless hidden
        /// points are included, the hidden ones. The starting value of -1 marks that no waypoint
        /// qualified, which yields "-".
        /// </summary>
        public string TipSpeedMaxIncUnit
        {
            get
            {
                bool includeHide = ((App)Application.Current).AppSettingProfile.IsIncludeHide;
                double maxSpeedInMS = -1d;
                foreach (RouteListViewDataItem routeItem in route_item_list)
                {
                    foreach (var gpsPoint in routeItem.routeDB.Waypoints)
                    {
                        if (!gpsPoint.HasSpeed)
                            continue;
                        if (!includeHide && gpsPoint.IsHidden)
                            continue;
                        if (gpsPoint.Speed > maxSpeedInMS)
                            maxSpeedInMS = (double)gpsPoint.Speed;
                    }
                }

                if (maxSpeedInMS == -1) return "-";
                return AppUtils.ToSpeedString (maxSpeedInMS, AppUtils.UnitSuffix.ABBR, "#0.## ", true);
            }
        }

        /// <summary>
        /// Same scan as the speed maximum but over altitude. The starting value of -9999 signals
        /// that no waypoint qualified.
        /// </summary>
        public string TipAltitudeMaxIncUnit
        {
            get
            {
                bool includeHide = ((App)Application.Current).AppSettingProfile.IsIncludeHide;
                double maxAlti = -9999;
                foreach (RouteListViewDataItem routeItem in route_item_list)
                {
                    foreach (var gpsPoint in routeItem.routeDB.Waypoints)
                    {
                        if (!gpsPoint.HasAltitude)
                            continue;
                        if (!includeHide && gpsPoint.IsHidden)
                            continue;
                        if (gpsPoint.Altitude > maxAlti)
                            maxAlti = (double)gpsPoint.Altitude;
                    }
                }

                if (maxAlti == -9999) return " - ";
                return AppUtils.ToDistanceString (maxAlti, AppUtils.UnitSuffix.ABBR, "#,#0 ", true, "#0.## ", true);
            }
        }

        /// <summary>
        /// Minimum counterpart starting at 9999; if that value is left untouched, no waypoint had a
        /// usable altitude and "-" is returned.
        /// </summary>
        public string TipAltitudeMinIncUnit
        {
            get
            {
                bool includeHide = ((App)Application.Current).AppSettingProfile.IsIncludeHide;
                double minAlti = 9999;
                foreach (RouteListViewDataItem routeItem in route_item_list)
                {
                    foreach (var gpsPoint in routeItem.routeDB.Waypoints)
                    {
                        if (!gpsPoint.HasAltitude)
                            continue;
                        if (!includeHide && gpsPoint.IsHidden)
                            continue;
                        if (gpsPoint.Altitude < minAlti)
                            minAlti = (double)gpsPoint.Altitude;
                    }
                }

                if (minAlti == 9999) return "-";
                return AppUtils.ToDistanceString (minAlti, AppUtils.UnitSuffix.ABBR, "#,#0 ", true, "#0.## ", true);
            }
        }

        /// <summary>
        /// Uses the same metric/imperial scaling as the average speed before formatting.
        /// </summary>
        public string TipTotalDistIncUnit
        {
            get {
                double dispDistInMeters = ((App)Application.Current).AppSettingProfile.IsMetricOrDefault ? TotalDistance * 1000 : (TotalDistance * FEET_PER_MILE / FEET_PER_METER);
                return AppUtils.ToDistanceString (dispDistInMeters, AppUtils.UnitSuffix.ABBR, "#0.# ", false, "#0.## ", true);
            }
        }

        public int TipNumberTrack { get { return route_item_list.Count(); } }


        /// <summary>
        /// Sums each member's OriginalWPoints. The "#,#" format groups thousands, so 12345 becomes
        /// 12,345, and a total of 0 prints as an empty string.
        /// </summary>
        public string TipOriginalWPoints
        {
            get
            {
                int totalWPs = 0;
                foreach (RouteListViewDataItem routeItem in route_item_list)
                {
                    totalWPs += routeItem.OriginalWPoints;
                }
                return string.Format("{0:#,#}", totalWPs);
            }
        }

        /// <summary>
        /// Appends the localized uiRouteIncHide note when hidden points count toward the total.
        /// </summary>
        public string TipTotalWPoints
        {
            get {
                if (((App)Application.Current).AppSettingProfile.IsIncludeHide)
                {
                    return string.Format ("{0:#,#}  ({1})", TotalWPoints, App.L10String ("uiRouteIncHide"));
                }
                return string.Format("{0:#,#}", TotalWPoints);
            }
        }

        /// <summary>
        /// Builds a compact label from the first member's start and the last member's end. It uses
        /// fixed local times when the setting asks for them, and ToLocalTime of StartTime and
        /// EndTime otherwise. Each mode drops the parts the two ends share. For example, a range on
        /// one day from 09:15 to 11:40 prints the start as yy MM/dd 09h followed by ~11h.
        /// </summary>
        public string TimeRange {
            get {
                bool inLocalTime = ((App)Application.Current).AppSettingProfile.IsWpDispTimeUsingLocalTime;
                System.DateTime strTime = inLocalTime ? route_item_list[0].StartFixedLocalTime : StartTime.ToLocalTime ();
                System.DateTime endTime = inLocalTime ? route_item_list[route_item_list.Count-1].EndFixedLocalTime : EndTime.ToLocalTime ();
                switch (DisplayMode)
                {
                    // Week and month views compare year, month, day, hour and minute in turn. They
                    // differ only when the months differ within one year, where the month view
                    // adds the @ prefix.
                    case DISPLAY_MODE.QUERY_WEEK:
                        if (strTime.Year == endTime.Year)
                        {
                            if (strTime.Month == endTime.Month)
                            {
                                if (strTime.Day == endTime.Day)
                                {
                                    if (strTime.Hour == endTime.Hour) {

                                        if (strTime.Minute == endTime.Minute) 
                                            return string.Format("'{0}", strTime.ToString("yy MM/dd HH:mm"));
                                        return string.Format ("'{0}~{1}", strTime.ToString ("yy MM/dd HH:mm"), endTime.ToString ("mm"));
                                    }
                                    return string.Format ("'{0}h~{1}h", strTime.ToString ("yy MM/dd HH"), endTime.ToString ("HH"));
                                }
                                return string.Format ("'{0}~{1}", strTime.ToString ("yy MM/dd"), endTime.ToString ("dd"));
                            }
                            return string.Format ("'{0}~{1}", strTime.ToString ("yy MM/dd"), endTime.ToString ("MM/dd"));
                        }
                        // The ends fall in different years, so both carry their full year.
                        return string.Format ("@ '{0}~'{1}", strTime.ToString ("yy MM/dd"), endTime.ToString ("yy MM/dd"));
                    
                    case DISPLAY_MODE.QUERY_MONTH:
                        if (strTime.Year == endTime.Year)
                        {
                            if (strTime.Month == endTime.Month)
                            {
                                if (strTime.Day == endTime.Day)
                                {
                                    if (strTime.Hour == endTime.Hour) {
                                        if (strTime.Minute == endTime.Minute) 
                                            return string.Format("'{0}", strTime.ToString("yy MM/dd HH:mm"));
                                        return string.Format ("'{0}~{1}", strTime.ToString ("yy MM/dd HH:mm"), endTime.ToString ("mm"));
                                    } 
                                    return string.Format ("'{0}h~{1}h", strTime.ToString ("yy MM/dd HH"), endTime.ToString ("HH"));
                                }
                                return string.Format ("'{0}~{1}", strTime.ToString ("yy MM/dd"), endTime.ToString ("dd"));
                            }
                            return string.Format ("@ '{0}~{1}", strTime.ToString ("yy MM/dd"), endTime.ToString ("MM/dd"));
                        }
                        return string.Format ("@ '{0}~'{1}", strTime.ToString ("yy MM/dd"), endTime.ToString ("yy MM/dd"));
                    
                    // The day view compares only hour and minute, so ends on different days but in
                    // the same hour still print as a single-hour range.
                    default: // QUERY_DAY
                        if (strTime.Hour == endTime.Hour) {
                            if (strTime.Minute == endTime.Minute) 
                                return string.Format("'{0}", strTime.ToString("yy MM/dd HH:mm"));
                            return string.Format ("'{0}~{1}", strTime.ToString ("yy MM/dd HH:mm"), endTime.ToString ("mm"));
                        }
                        return string.Format ("'{0}h~{1}h", strTime.ToString ("yy MM/dd HH"), endTime.ToString ("HH"));
                }
            }
        }

        /// <summary>
        /// Tooltip header width chosen by culture LCID; any culture not listed takes the en-US
        /// width.
        /// </summary>
        public int TipHeadWidth
        {
            get
            {
                switch (((App)Application.Current).Culture.LCID)
                {
                    case 1033: return 165;  // en-US
                    case 1036: return 175;  // fr-FR
                    case 1031: return 180;  // de-DE
                    case 1041: return 140;  // ja-JP
                    case 1028: return 80;   // zh-TW
                    default: return 165;
                }
            }
        }

        /// <summary>
        /// The getter reads the first member's own color or its _Group color, depending on the
        /// combine flag. The setter pushes the value, plus a new SolidColorBrush, into the matching
        /// pair of every member so color and brush stay in step.
        /// </summary>
        public Color RouteColor
        { 
            get 
            {
                if (!isNeedCombined)
                    return route_item_list[0].RouteColor;
                else
                    return route_item_list[0].RouteColor_Group;
            } 
            set 
            {
                foreach (RouteListViewDataItem item in route_item_list)
                {
                    if (isNeedCombined)
                    {
                        item.RouteColor_Group = value;
                        item.RouteBrush_Group = new SolidColorBrush(value);
                    }
                    else
                    {
                        item.RouteColor = value;
                        item.RouteBrush = new SolidColorBrush(value);
                    }
                }

                // Only RouteColor is announced here; RouteBrush is announced by
                // InvokeUpdateRouteUI.
                InvokePropertyChanged("RouteColor");
            } 
        }

        public Brush RouteBrush
        {
            get
            {
                if (!isNeedCombined)
                    return route_item_list[0].RouteBrush;
                else
                    return route_item_list[0].RouteBrush_Group;
            }
        }

        /// <summary>
        /// Sums the stored member values. ReCalculateDistance treats a negative member value as not
        /// yet computed; until it runs, such a value is summed as it is.
        /// </summary>
        public double TotalDistance
        {
            get
            {
                double totalDistance = 0;
                foreach (RouteListViewDataItem routeItem in route_item_list)
                {                  
                    totalDistance += routeItem.TotalDistance;
                }
                return totalDistance;
            }
        }

        public int TotalWPoints
        {
            get
            {
                int totalWPoints = 0;
                foreach (RouteListViewDataItem routeItem in route_item_list)
                {
                    totalWPoints += routeItem.TotalWPoints;
                }
                return totalWPoints;
            }
        }

        /// <summary>
        /// Same first-member read and mode-dependent write as RouteColor, applied to the optimize
        /// level.
        /// </summary>
        public int OptLevel { 
            get {
                if (!isNeedCombined)
                    return route_item_list[0].OptLevel;
                else
                    return route_item_list[0].OptLevel_Group;
            } 
            set {
                foreach (RouteListViewDataItem item in route_item_list)
                {
                    if (isNeedCombined)
                    {
                        item.OptLevel_Group = value;
                    }
                    else
                    {
                        item.OptLevel = value;
                    }
                }
                InvokePropertyChanged("OptLevel");
            }
        }

        /// <summary>
        /// Same first-member read and mode-dependent write as RouteColor, applied to the check
        /// state.
        /// </summary>
        public bool IsChecked { 
            get {
                if (!isNeedCombined)
                    return route_item_list[0].IsChecked;
                else
                    return route_item_list[0].IsChecked_Group; 
            } 
            set {
                foreach (RouteListViewDataItem item in route_item_list)
                {
                    if (isNeedCombined)
                        item.IsChecked_Group = value;
                    else
                        item.IsChecked = value;
                }
                
                InvokePropertyChanged ("IsChecked");
            } 
        }

        /// <summary>
        /// True only when every member is fully hidden; an empty list gives true.
        /// </summary>
        public bool AllHide
        {
            get {
                bool all_hide = true;
                foreach (RouteListViewDataItem item in route_item_list)
                    all_hide = all_hide && item.AllHide;
                    
                return all_hide;
            }
        }

        public bool AllVisible
        {
            get {
                bool all_visible = true;
                foreach (RouteListViewDataItem item in route_item_list)
                    all_visible = all_visible && item.AllVisible;
                    
                return all_visible;
            }
        }

        /// <summary>
        /// True when no member has any waypoint in its routeDB.
        /// </summary>
        public bool NoItems
        {
            get {
                bool no_items = true;
                foreach (RouteListViewDataItem item in route_item_list)
                    no_items = no_items && item.routeDB.Waypoints.Count() == 0;

                return no_items;
            }
        }

        /// <summary>
        /// Stops at the first member that reports database changes.
        /// </summary>
        public bool IsAnyDataUpdatedInDB
        {
            get {
                foreach (RouteListViewDataItem item in route_item_list)
                    if (item.DataIsUpdatedInDB) 
                        return true;

                return false;
            }
        }

        /// <summary>
        /// Scheduled routes, judged by the first member, use green tones and other routes use
        /// black. The paler shade marks a group that is fully hidden or has no waypoints.
        /// </summary>
        public Brush ItemTextBrush
        {
            get {
                if (route_item_list[0].IsScheduledRoute) {
                    return (AllHide || NoItems) ? Brushes.DarkSeaGreen : Brushes.Teal;
                }
                return (AllHide || NoItems) ? Brushes.DarkGray : Brushes.Black; 
            }
        }

        /// <summary>
        /// A recent import by any member switches the text to red shades, with the paler one for
        /// hidden or empty groups. Otherwise the color comes from ItemTextBrush.
        /// </summary>
        public Brush ItemTextBrushDepRecent
        {
            get {
                if (_IsRecentImport()) {
                    if (route_item_list[0].IsScheduledRoute) {
                        return (AllHide || NoItems) ? Brushes.PaleVioletRed : Brushes.DarkRed;
                    } else {
                        return (AllHide  || NoItems) ? Brushes.PaleVioletRed : Brushes.DarkRed;
                    }
                }
                return ItemTextBrush;
            }
        }

        public double RecentImportThickness { get { return (_IsRecentImport()) ? 1.5 : 1.0; } }

        public FontWeight RecentImportFont { get { return (_IsRecentImport()) ? FontWeights.ExtraBlack : FontWeights.Regular; } }

        /// <summary>
        /// True as soon as any member reports IsDataRecentlyUpdated. It drives the bold font, the
        /// thicker value and the red text.
        /// </summary>
        private bool _IsRecentImport()
        {
            foreach (RouteListViewDataItem item in route_item_list)
                if (item.IsDataRecentlyUpdated) return true;
            return false;
        }

        /// <summary>
        /// Colors the text by whether OptLevel reaches AppDataModel.WAYPOINTPOINT_DEFAULT_LEVEL,
        /// with muted shades for hidden or empty groups.
        /// </summary>
        public Brush ItemTextBrushDepOptimize
        {
            get {
                if (AllHide || NoItems) {
                    return (OptLevel >= (AppDataModel.WAYPOINTPOINT_DEFAULT_LEVEL)) ? Brushes.DarkGray : Brushes.BurlyWood;
                }
                return (OptLevel >= (AppDataModel.WAYPOINTPOINT_DEFAULT_LEVEL)) ? Brushes.DarkBlue : Brushes.DarkRed;
            }
        }

        /// <summary>
        /// Raises change notifications for derived values so bindings read them again. Each string
        /// must match a property name exactly, or that binding won't refresh.
        /// </summary>
        public void InvokeUpdateRouteUI()
        {
            InvokePropertyChanged("OptLevel");
            InvokePropertyChanged("RouteBrush");
            InvokePropertyChanged("TimeRange");
            InvokePropertyChanged("DeviceName");
            InvokePropertyChanged("TotalDistance");
            InvokePropertyChanged("TotalWPoints");
            InvokePropertyChanged("ItemTextBrush");
            InvokePropertyChanged("ItemTextBrushDepRecent");
            InvokePropertyChanged("ItemTextBrushDepOptimize");
            InvokePropertyChanged("TipSpeedAvgIncUnit");
            InvokePropertyChanged ("TipSpeedMaxIncUnit");
            InvokePropertyChanged ("TipAltitudeMaxIncUnit");
            InvokePropertyChanged ("TipAltitudeMinIncUnit");
            InvokePropertyChanged("TipTotalDistIncUnit");
        }

        /// <summary>
        /// Concatenates each member's modify-pool waypoints into a new list, in member order.
        /// </summary>
        public List<GtWaypoint> GetModifyPoolWpointList()
        {
            List<GtWaypoint> _wpModifyPoolList = new List<GtWaypoint>();
            foreach (RouteListViewDataItem item in route_item_list)
                _wpModifyPoolList.AddRange(item.GetModifyPoolWpointList());
            return _wpModifyPoolList;
        }

        /// <summary>
        /// Forwards the removal to every member.
        /// </summary>
        public void RemoveModifyPoolWpointList()
        {
            foreach (RouteListViewDataItem item in route_item_list)
                item.RemoveModifyPoolWpointList();
        }

        /// <summary>
        /// Recomputes a member's distance when its stored value is negative or when the update is
        /// forced. Consecutive included waypoints are joined with GpxPoint.GetDistance. When hidden
        /// points are excluded, a segment runs from the last visible point straight to the next
        /// visible one, skipping the hidden points between them. The sum is multiplied by 1000
        /// before it is stored, and a member with null waypoints gets 0.
        /// </summary>
        public void ReCalculateDistance(bool bForceUpdate)
        {
            bool includeHide = ((App)Application.Current).AppSettingProfile.IsIncludeHide;

            foreach (RouteListViewDataItem routeItem in this.GetRouteList)
            {
                if (routeItem.TotalDistance < 0 || bForceUpdate)
                {
                    double totalDistance = 0.0d;
                    if (routeItem.routeDB.Waypoints != null)
                    {
                        // Stays null until the first included waypoint, so that waypoint adds no
                        // distance.
                        GtWaypoint previousGtWp = null;
                        foreach (GtWaypoint gtWp in routeItem.routeDB.Waypoints)
                        {
                            if (includeHide || !gtWp.IsHidden)
                            {
                                if (previousGtWp != null)
                                    totalDistance += GpxPoint.GetDistance(previousGtWp.Latitude, previousGtWp.Longitude, gtWp.Latitude, gtWp.Longitude);
                                previousGtWp = gtWp;
                            }
                        }
                        totalDistance *= 1000d;
                    }

                    routeItem.TotalDistance = totalDistance;
                }
            }
        }

    }
}
