/*
 * Presents one waypoint of a route as a list row and a tooltip. Its getters turn the waypoint's
 * time, position, altitude, speed, course, battery, satellites, accuracy, timezone and country
 * into display text, using "-" where a value is absent or zero. Hidden, Marker, Landmark and
 * MarkLocation read and write bits of the waypoint's Flags directly, and the row's text brush,
 * marker brush and marker visibility are derived from them. Only MarkLocation raises its own
 * change notification, so after other changes callers use InvokeUpdateWpUI to refresh the derived
 * bindings. The parent route item supplies the device ID and the waypoint sequence.
 */
using ObreLin.Data;
using pelveVel.Model;
using pelveVel.Utils;
using pelveVel.View;
using System.Windows;
using System.Windows.Media;
using System;
using System.Linq;

namespace pelveVel.ViewModel
{
    public class WPointListViewDataItem : ViewModelBase
    {
        public WPointListViewDataItem(RouteListViewDataItem item, GtWaypoint wpParam)
        {
            route_item = item;
            wp = wpParam;
            IsDirty = false;
        }

        /// <summary>
        /// Parent route item whose routeDB and DeviceID feed the distance and device-specific
        /// getters.
        /// </summary>
        public RouteListViewDataItem route_item;

        public GtWaypoint wp;

        public GtMapMarker marker;

        /// <summary>
        /// The parent route collects the waypoints of items with this flag set and later clears it.
        /// </summary>
        public bool IsDirty {get; set;}

        /// <summary>
        /// With the local-time setting off, the full date with a four-digit year is returned. With
        /// it on, the app's default time string loses its first two characters and gains a leading
        /// apostrophe.
        /// </summary>
        public string DisplayTime
        {
            get
            {
                var app = (App)Application.Current;
                if (!app.AppSettingProfile.IsWpDispTimeUsingLocalTime)
                    return wp.FixedLocalTime.ToString("yyyy/MM/dd  HH:mm:ss");
                return string.Format("'{0}", wp.FixedLocalTime.ToTimeString(AppUtils.TimeFormat.DEFAULT, 0).Substring(2));
            }
        }

        /// <summary>
        /// Either setting gives the same two-digit-year text with a leading apostrophe.
        /// </summary>
        public string DisplayTimeShort
        {
            get
            {
                var app = (App)Application.Current;
                if (!app.AppSettingProfile.IsWpDispTimeUsingLocalTime)
                    return string.Format("'{0}", wp.FixedLocalTime.ToString("yy/MM/dd  HH:mm:ss"));
                return string.Format("'{0}", wp.FixedLocalTime.ToString("yy/MM/dd  HH:mm:ss"));
            }
        }

        /// <summary>
        /// The expanded selection panel uses the longer DisplayTime.
        /// InvokeUpdateWpUI_ForLeftRightPanelChange re-announces this value when the panel changes.
        /// </summary>
        public string WpListViewItemTime
        {
            get
            {
                var app = (App)Application.Current;
                return app.AppSettingProfile.IsSelectPanelExpand ? DisplayTime : DisplayTimeShort;
            }
        }

        public string Longitude
        {
            get
            {
                return wp.Longitude.ToCoordinateString(AppUtils.UnitSuffix.ABBR);
            }
        }

        public string Latitude
        {
            get
            {
                return wp.Latitude.ToCoordinateString(AppUtils.UnitSuffix.ABBR);
            }
        }

        public double? Altitude
        {
            get
            {
                return wp.Altitude;
            }
        }

        public string TipAltitudeIncUnit
        {
            get
            {
                // Returns "-" when the waypoint has no altitude; otherwise the value is formatted
                // with the abbreviated unit.
                double d = wp?.Altitude ?? 0;
                if (!wp.HasAltitude)
                    return "-";
                return d.ToDistanceString(AppUtils.UnitSuffix.ABBR, "#,#0 ", true, "#0.## ", true);
            }
        }

        /// <summary>
        /// Finds the waypoint just before wp by a linear scan of the parent route and measures from
        /// it. For route [A, B, C] with wp = C the distance is B to C. For the first waypoint,
        /// prev_wp stays the first point and the distance is 0. If wp is not in the route, the last
        /// waypoint is used. The result is multiplied by 1000 before formatting.
        /// </summary>
        public string TipDistanceIncUnit
        {
            get
            {

                GtWaypoint prev_wp = (route_item.routeDB.Waypoints.Count() > 0) ? route_item.routeDB.Waypoints.First() : null;
                foreach (var item in route_item.routeDB.Waypoints)
                {
                    if (wp.Equals(item))
                        break;
                    prev_wp = item;
                }
                double dist = GpxPoint.GetDistance(prev_wp.Latitude, prev_wp.Longitude, wp.Latitude, wp.Longitude);
                return (dist * 1000.0).ToDistanceString( AppUtils.UnitSuffix.ABBR, "#0.# ", false, "#0.## ", true);
            }
        }

        public string SpeedValue
        {
            get
            {
                // The list column shows the speed without a unit; TipSpeedIncUnit formats the same
                // value with the abbreviated unit.
                if (wp.HasSpeed)
                    return ((double)wp.Speed.Value).ToSpeedString(AppUtils.UnitSuffix.NONE, "#0.## ", true);
                return "-";
            }
        }

        public string TipSpeedIncUnit
        {
            get
            {
                if (wp.HasSpeed)
                    return ((double)wp.Speed.Value).ToSpeedString(AppUtils.UnitSuffix.ABBR, "#0.## ", true);
                return "-";
            }
        }

        public string TipCourse
        {
            get
            {
                if (wp.HasCourse)
                    return ((double)wp.Course.Value).ToCourseString(AppUtils.UnitSuffix.ABBR, "0");
                return "-";
            }
        }

        public string TipTimeHeader
        {
            get { return MainWndViewModel.ListTimeColumnHeader; }
        }

        /// <summary>
        /// Returns 20 only when the device node is found and its model is Quecpoc_F or Quecpoc_W;
        /// otherwise 0.
        /// </summary>
        public int TipForBatteryHeight
        {
            get
            {
                var node = MainWndViewModel.GetDeviceNodeByDeviceID(route_item.DeviceID);
                if (node != null)
                {
                    if ((node.DevInfo.Model == ObreLin.Device.GtModel.Quecpoc_F) ||
                        (node.DevInfo.Model == ObreLin.Device.GtModel.Quecpoc_W))
                        return 20;
                }
                return 0;
            }
        }

        /// <summary>
        /// Reports an upper bound ten above the battery value, capped at 100: 45 gives "&lt; 55 %",
        /// 90 or more gives "&lt; 100 %", and negative values give "-".
        /// </summary>
        public string TipBatteryIncPercentage
        {
            get
            {
                if (wp.Battery >= 90)
                    return string.Format("< 100 %");
                if (wp.Battery >= 0)
                    return string.Format("< {0} %", wp.Battery + 10);
                return "-";
            }
        }

        public string TipTimezone
        {
            get
            {
                if (!string.IsNullOrEmpty(wp.TimezoneID))
                    return wp.TimezoneID;
                return "-";
            }
        }

        /// <summary>
        /// Keeps only the part after the last slash, so "Europe/Paris" becomes "Paris". An ID
        /// without a slash is returned whole, because LastIndexOf yields -1 and the substring
        /// starts at 0.
        /// </summary>
        public string Timezone
        {
            get
            {
                if (!string.IsNullOrEmpty(wp.TimezoneID))
                    return wp.TimezoneID.Substring(wp.TimezoneID.LastIndexOf('/') + 1);
                return "-";
            }
        }

        public string TipCountry
        {
            get
            {
                if (!string.IsNullOrEmpty(wp.CountryID))
                    return wp.CountryID.ToCountryString();
                return "-";
            }
        }

        /// <summary>
        /// The width depends only on the culture LCID: 120 for French or German, 90 for Japanese or
        /// Traditional Chinese, 115 otherwise. The Quecpoc branch returns the same values as the
        /// general switch.
        /// </summary>
        public int TipHeadWidth
        {
            get
            {
                var node = MainWndViewModel.GetDeviceNodeByDeviceID(route_item.DeviceID);
                var culture = ((App)Application.Current).Culture;
                if (node != null)
                {
                    if ((node.DevInfo.Model == ObreLin.Device.GtModel.Quecpoc_F) ||
                        (node.DevInfo.Model == ObreLin.Device.GtModel.Quecpoc_W))
                    {
                        switch (culture.LCID)
                        {
                        case 1036: // French
                            return 120;
                        case 1031: // German
                            return 120;
                        case 1041: // Japanese
                            return 90;
                        case 1028: // Chinese (Traditional)
                            return 90;
                        default:
                            return 115;
                        }
                    }
                }

                switch (culture.LCID)
                {
                case 1036: // French
                    return 120;
                case 1031: // German
                    return 120;
                case 1041: // Japanese
                    return 90;
                case 1028: // Chinese (Traditional)
                    return 90;
                default:
                    return 115;
                }
            }
        }

        public string TipSatellites
        {
            get
            {
                // A count of zero is shown as "-", as are zero qualified satellites and zero
                // accuracy below.
                if (wp.Satellites == 0)
                    return "-";
                return string.Format("{0}", wp.Satellites);
            }
        }

        public string TipSatelliteQualified
        {
            get
            {
                if (wp.QualifiedSatellites == 0)
                    return "-";
                return string.Format("{0}", wp.QualifiedSatellites);
            }
        }

        /// <summary>
        /// Newer devices label the accuracy HDOP and others EHPE. TipAccuracy prints one decimal,
        /// so 2.46 shows as "2.5".
        /// </summary>
        public string TipAccuracyHeader
        {
            get
            {
                return route_item.IsNewGtDevice ? "HDOP" : "EHPE";
            }
        }

        public string TipAccuracy
        {
            get
            {
                if (wp.Accuracy == 0)
                    return "-";
                return string.Format("{0:F1}", wp.Accuracy);
            }
        }

        public Brush WpItemBrush { get; set; }

        public ImageSource WpMarkerSource { get; set; }

        /// <summary>
        /// Sets or clears the LANDMARK bit in wp.Flags and announces the change. Landmark writes
        /// the same bit without any notification.
        /// </summary>
        public bool MarkLocation
        {
            get { return (wp.Flags & GtWaypointFlag.LANDMARK) != 0; }
            set
            {
                if (value)
                    wp.Flags |= GtWaypointFlag.LANDMARK;
                else
                    wp.Flags &= ~GtWaypointFlag.LANDMARK;
                InvokePropertyChanged("MarkLocation");
            }
        }

        /// <summary>
        /// Apart from MarkLocation, the flag setters and the settings-dependent getters raise
        /// nothing themselves. After such changes, this re-announces the derived row and tooltip
        /// properties.
        /// </summary>
        public void InvokeUpdateWpUI()
        {
            InvokePropertyChanged("Hidden");
            InvokePropertyChanged("TextBrush");
            InvokePropertyChanged("IsShowNormal");
            InvokePropertyChanged("WpItemBrush");
            InvokePropertyChanged("IsShowMarker");
            InvokePropertyChanged("WpMarkerSource");
            InvokePropertyChanged("MarkerBrush");
            InvokePropertyChanged("WpListViewItemTime");
            InvokePropertyChanged("SpeedValue");
            InvokePropertyChanged("TipAltitudeIncUnit");
            InvokePropertyChanged("TipDistanceIncUnit");
            InvokePropertyChanged("TipSpeedIncUnit");
        }
        public void InvokeUpdateWpUI_ForLeftRightPanelChange()
        {
            InvokePropertyChanged("WpListViewItemTime");
        }
        
        /// <summary>
        /// Clearing uses the complement of MASK_HIDDEN, so the other flag bits are kept.
        /// </summary>
        public bool Hidden
        {
            get { return (wp.Flags & GtWaypointFlag.MASK_HIDDEN) != 0; }
            set {
                if (value)
                    wp.Flags |= GtWaypointFlag.MASK_HIDDEN;
                else
                    wp.Flags &= ~GtWaypointFlag.MASK_HIDDEN;
            }
        }

        /// <summary>
        /// Any set bit of Flag_FOR_USER_ANCHORED_MASK counts as a marker.
        /// </summary>
        public bool Marker
        {
            get { return (wp.Flags & GtWaypointFlag.Flag_FOR_USER_ANCHORED_MASK) != 0; }
            set
            {
                if (value)
                    wp.Flags |= GtWaypointFlag.Flag_FOR_USER_ANCHORED_MASK;
                else
                    wp.Flags &= ~GtWaypointFlag.Flag_FOR_USER_ANCHORED_MASK;
            }
        }

        public bool Landmark
        {
            // Reads wp.IsLandmark rather than testing the LANDMARK bit directly.
            get { return wp.IsLandmark; }
            set
            {
                if (value)
                    wp.Flags |= GtWaypointFlag.LANDMARK;
                else
                    wp.Flags &= ~GtWaypointFlag.LANDMARK;
            }
        }

        public Visibility IsShowNormal
        {
            get
            {
                return Visibility.Visible;
            }
        }

        /// <summary>
        /// Returns Hidden rather than Collapsed, so the marker keeps its layout space when there is
        /// neither a marker nor a landmark.
        /// </summary>
        public Visibility IsShowMarker
        {
            get
            {
                if (!Marker && !Landmark)
                    return Visibility.Hidden;
                return Visibility.Visible;
            }
        }

        /// <summary>
        /// The checks run Hidden, then Landmark, then Marker, so a hidden landmark is drawn dark
        /// gray.
        /// </summary>
        public Brush TextBrush
        {
            get
            {
                if (Hidden)
                    return Brushes.DarkGray;
                if (Landmark)
                    return Brushes.DarkBlue;
                if (Marker)
                    return Brushes.DarkRed;
                return Brushes.Black;
            }
        }

        /// <summary>
        /// Uses the same order; hidden and plain waypoints get a transparent background.
        /// </summary>
        public Brush MarkerBrush
        {
            get
            {
                if (Hidden)
                    return Brushes.Transparent;
                if (Landmark)
                    return Brushes.LightPink;
                if (Marker)
                    return Brushes.LightGreen;
                return Brushes.Transparent;
            }
        }
    }
}
