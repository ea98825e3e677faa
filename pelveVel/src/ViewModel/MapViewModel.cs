/*
 * Holds the map screen's state: map provider choice, home/center position, the focused route, the
 * play cursor and the timeline grain, all backed by a MapSettings object loaded from and saved
 * back to the app profile as JSON. MapRouteGroup owns the route and marker collections and their
 * filtered views, and builds the play timeline from whichever routes those views show. Markers are
 * enabled or disabled from the settings' DisabledMarks flags when they enter the view and again
 * whenever those flags change. Settings must be loaded before the home position is read, which the
 * constructor does first.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Media;
using System.Windows.Data;
using GMap.NET;
using GMap.NET.MapProviders;
using pelveVel.View;
using ObreLin;
using ObreLin.Data;

namespace pelveVel.ViewModel
{
    internal class MapViewModel : ViewModelBase
    {
        internal const bool FIND_MYLOC_BY_GEO_WATCHER = false;
        internal const bool DEBUG_ROUTE_CHANGES_DISABLED = false;
        private const double DEFAULT_HOME_LAT = 25.008142;
        private const double DEFAULT_HOME_LNG = 121.483762;
        private const string DEFAULT_GOOGLE_API_KEY = "YOUR_GOOGLE_MAPS_API_KEY";
        
        private readonly MapRouteGroup mMapRouteGroup = new MapRouteGroup();

        private MapZoomFit mZoomFitTypes;
        private ValueTuple<double, double> mCenterPosition = (double.NaN, double.NaN);

        public MapSettings Settings;

        public MapType MapType
        {
            get { return Settings.MapType; }
            set { Settings.MapType = value; }
        }

        public MapSource MapSource
        {
            get { return Settings.MapSource; }
            set { Settings.MapSource = value; }
        }

        /// <summary>
        /// BING uses BingMap for ROADMAP or TERRAIN and BingHybridMap for any other type; every
        /// other source falls to the Google branch: ROADMAP gives GoogleMap, TERRAIN gives
        /// GoogleTerrainMap, anything else GoogleHybridMap.
        /// </summary>
        public GMapProvider MapProvider =>
            MapSource == MapSource.BING ? 
                MapType == MapType.NORMAL || MapType == MapType.TERRAIN ? 
                    (GMapProvider)BingMap.Instance : BingHybridMap.Instance as GMapProvider : 
                MapType == MapType.NORMAL ?
                    GoogleMap.Instance : 
                    MapType == MapType.TERRAIN ? 
                        (GMapProvider)GoogleTerrainMap.Instance : 
                        GoogleHybridMap.Instance;

        // Default Language specification in correspondence with the current UI culture
        public static LanguageType DefaultLanguage
        {
            get
            {
                // Tries the full culture name, then its language part, against each LanguageType's
                // Description attribute, e.g. "zh-TW" first, then "zh"; a name without '-' yields
                // an empty second entry that is skipped, and no match falls back to English.
                string culture = System.Globalization.CultureInfo.CurrentUICulture.Name;
                string culture2 = culture.Contains('-') ? culture.Split('-')[0] : "";
                string[] cultures = new[] { culture, culture2 };

                Type enumType = typeof (LanguageType);
                foreach (string name in cultures)
                {
                    if (string.IsNullOrEmpty(name)) continue;

                    foreach (LanguageType lang in Enum.GetValues(enumType))
                    {
                        var descs = enumType.GetField(lang.ToString())
                                            .GetCustomAttributes(typeof (System.ComponentModel.DescriptionAttribute),
                                                                 false) as System.ComponentModel.DescriptionAttribute[];
                        if (descs != null && descs.Any(a => a.Description == name)) return lang;
                    }
                }

                return LanguageType.English;
            }
        }

        public MapZoomFit ZoomFitTypes
        {
            get { return mZoomFitTypes; }
            set
            {
                mZoomFitTypes = value;
                InvokePropertyChanged("ZoomFitTypes");
            }
        }

        public ObservableCollection<GtMapRoute> MapRoutes
        {
            get => mMapRouteGroup.MapRoutes;
        }

        public ObservableCollection<GtMapMarker> MapMarkers
        {
            get => mMapRouteGroup.MapMarkers;
        }

        public IMapPlayDataSource PlayDataSource
        {
            get => mMapRouteGroup;
        }

        internal ListCollectionView MapRoutesView
        {
            get => mMapRouteGroup.MapRoutesView;
        }

        internal ListCollectionView MapMarkersView
        {
            get => mMapRouteGroup.MapMarkersView;
        }

        internal IEnumerable<GtMapRoute> SortedRoutes
        {
            get => mMapRouteGroup.SortedRoutes;
        }

        private GtMapRoute mFocusRoute;
        public GtMapRoute FocusRoute
        {
            get => mFocusRoute;
            set
            {
                // The previous focus drops to ZIndex 10 and the new one rises to 20, so the
                // focused route draws above the others; a focus route missing from MapRoutes is
                // added so it is always shown.
                GtMapRoute lastRte = mFocusRoute;
                mFocusRoute = value;
                if (lastRte != null)
                    lastRte.ZIndex = 10;
                if (value != null)
                {
                    value.ZIndex = 20;
                    if (!MapRoutes.Contains(value))
                        MapRoutes.Add(value);
                }
                InvokePropertyChanged("FocusRoute");
            }
        }

        public (double, double) CenterPosition
        {
            get
            {
                // A NaN in either part means no home was set, so the fixed default coordinates are
                // returned instead.
                if (double.IsNaN(mCenterPosition.Item1) || double.IsNaN(mCenterPosition.Item2))
                {
                    return (DEFAULT_HOME_LAT, DEFAULT_HOME_LNG);
                }

                return mCenterPosition;
            }
            set
            {
                // Pairs with a NaN are ignored; a valid center is also stored as the persisted
                // home position.
                if (!double.IsNaN(value.Item1) && !double.IsNaN(value.Item2))
                {
                    mCenterPosition = value;
                    Settings.HomePosition = value;
                    InvokePropertyChanged("CenterPosition");
                }
            }
        }

        public bool IsPlayable
        {
            // Replay needs at least two waypoints summed across the routes currently in the
            // filtered view, e.g. two routes of one point each qualify.
            get => MapRoutesView.Cast<GtMapRoute>().Sum(w => w.Waypoints.Length) >= 2;
        }

        public PlayState PlayState
        {
            get => mMapPlayCursor?.State ?? PlayState.STOP;
        }

        private GtMapPlayCursor mMapPlayCursor;
        public GtMapPlayCursor PlayCursor
        {
            get => mMapPlayCursor;
            set
            {
                // A cursor whose waypoint is null is ignored entirely; while nothing is playable
                // the cursor only recenters the map and is not stored.
                if (value != null)
                {
                    GtWaypoint pt = value.MapWaypoint.Waypoint;
                    if (pt == null) return;

                    (double, double) pos = (pt.Latitude, pt.Longitude);
                    // fixed to home position before route play started
                    if (!IsPlayable)
                    {
                        CenterPosition = pos;
                        return;
                    }

                    // During play the home position follows the cursor without raising
                    // CenterPosition.
                    Settings.HomePosition = pos;
                }

                if (value != mMapPlayCursor)
                {
                    // A new cursor is accepted only when clearing or when its route is in
                    // MapRoutes; the outgoing cursor is disposed first, then exposed through
                    // PlayCursorOld only while PlayCursor listeners run.
                    if (value == null || MapRoutes.Contains(value.Route))
                    {
                        mMapPlayCursorOld = mMapPlayCursor;
                        mMapPlayCursor?.Dispose();
                        mMapPlayCursor = value;
                        InvokePropertyChanged("PlayCursor");
                        mMapPlayCursorOld = null;
                    }
                }
            }
        }

        private GtMapPlayCursor mMapPlayCursorOld;
        public GtMapPlayCursor PlayCursorOld
        {
            get => mMapPlayCursorOld;
        }

        public int PlayTimelineGrainUnit
        {
            get => mMapRouteGroup.TimelineGrainUnit;
            set
            {
                // The group clamps the value, so the setting receives the clamped grain and a
                // notification fires only when the stored grain really changed, e.g. setting 500
                // when 1000 is stored changes nothing.
                int grainLast = PlayTimelineGrainUnit;
                mMapRouteGroup.TimelineGrainUnit = value;
                Settings.TimelineGrainUnit = mMapRouteGroup.TimelineGrainUnit;
                if (PlayTimelineGrainUnit != grainLast)
                    InvokePropertyChanged("PlayTimelineGrainUnit");
            }
        }

        public string GoogleMapsApiKey { get; set; } = DEFAULT_GOOGLE_API_KEY;

        public MapZoomFit AutoZoomFitTypes { get; set; } = MapZoomFit.ALL;

        public MapViewModel()
        {
            // Settings must exist before InitHomePosition reads HomePosition.
            LoadSettings();
            InitHomePosition();

            // disable unwanted mark with flag `IsEnabled` being false
            ((INotifyCollectionChanged)MapMarkersView).CollectionChanged += (s, e) =>
            {
                // Markers entering the filtered view get their enabled state from the current
                // DisabledMarks flags.
                if (e.Action == NotifyCollectionChangedAction.Add && e.NewItems != null)
                {
                    foreach (GtMapMarker it in e.NewItems.Cast<GtMapMarker>())
                        it.IsEnabled = IsMarkEnabled(it);
                }
            };
        }

        void InitHomePosition()
        {
            var home = Settings.HomePosition;
            
            // A (0,0) or NaN home counts as unset, leaving mCenterPosition as NaN so
            // CenterPosition returns the default.
            if ((home.Item1 == 0 && home.Item2 == 0) || (double.IsNaN(home.Item1) || double.IsNaN(home.Item2))) 
            {
                InitGeoWatcherIfAny();
                return;
            }

            mCenterPosition = home;
        }

        void InitGeoWatcherIfAny()
        {
        }

        public void SetPlayStateColors(string deviceId, Color[] stateColors)
        {
            // A null deviceId matches every route; otherwise only routes with an equal DeviceID
            // get the colors.
            foreach (GtMapRoute mr in MapRoutes.Where(r => deviceId?.Equals(r.DeviceID) ?? true))
                mr.PlayStateColors = stateColors;
        }

        bool IsMarkEnabled(GtMapMarker marker)
        {
            // Only markers of exactly GtMapMarker follow the DisabledMarks flags; subclasses keep
            // their own IsEnabled.
            if (marker.GetType() == typeof(GtMapMarker)) // target to default marks (exclude HungDeviceMarker)
            {
                var tMarkType  = marker.StyleType;
                var tDisabledMarks = Settings.DisabledMarks;
                if (tDisabledMarks.HasFlag(MarkKind.ENDPOINTS))
                {
                    if (tMarkType == GStyleMarkType.ROUTE_START ||
                        tMarkType == GStyleMarkType.ROUTE_START2)
                        return false;
                }
                if (tDisabledMarks.HasFlag(MarkKind.LANDMARKS))
                {
                    if (tMarkType == GStyleMarkType.ROUTE_LANDMARK)
                        return false;
                }
                if (tDisabledMarks.HasFlag(MarkKind.USERMARKS))
                {
                    // The user-mark check depends on every user mark style lying between USER_FLAG
                    // and USER_BED in the enum's order.
                    if (tMarkType >= GStyleMarkType.USER_FLAG &&
                        tMarkType <= GStyleMarkType.USER_BED)
                        return false;
                }
                return true;
            }

            return marker.IsEnabled;
        }

        void LoadSettings()
        {
            Settings = MapSettings.CreateFrom(App.Current.AppSettingProfile.MapSettingsJson);
            // The group clamps the grain to at least 1000 ms, so the stored value may differ from
            // the one in settings.
            mMapRouteGroup.TimelineGrainUnit = Settings.TimelineGrainUnit;
            Settings.PropertyChanged += Settings_OnPropertyChanged;
        }

        internal void SaveSettings()
        {
            App.Current.AppSettingProfile.MapSettingsJson = Settings.ToJson(false);
        }

        private void Settings_OnPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName == nameof(MapSettings.DisabledMarks))
                Settings_OnDisabledMarks();
        }

        private void Settings_OnDisabledMarks()
        {
            Log.D("MDC", $"Settings_OnDisabledMarks, off={Settings.DisabledMarks}");

            // update mark set enabled
            MapMarkers.Where(m => m.IsEnabled != IsMarkEnabled(m))
                      .ToList().ForEach(m => {
                m.IsEnabled = !m.IsEnabled;
                // Writing the same marker back to its index raises a Replace notification so bound
                // views pick up the flipped IsEnabled.
                MapMarkers[MapMarkers.IndexOf(m)] = m;
            });
        }
    }

    internal class MapRouteGroup 
        : IMapPlayDataSource
    {
        /// <summary>
        /// Timeline grain in milliseconds; each tick groups waypoints whose rough timestamps fall
        /// in the same grain.
        /// </summary>
        private int mTimeGrainMs = 1000;

        internal ListCollectionView MapRoutesView { get; private set; }
        internal ListCollectionView MapMarkersView { get; private set; }

        public ObservableCollection<GtMapRoute> MapRoutes { get; } = new ObservableCollection<GtMapRoute>();
        public ObservableCollection<GtMapMarker> MapMarkers { get; } = new ObservableCollection<GtMapMarker>();

        public IEnumerable<GtMapRoute> SortedRoutes
        {
            get => MapRoutesView.Cast<GtMapRoute>().ToList();
        }

        public IEnumerable<GtMapRoute> Routes
        {
            get => MapRoutesView.Cast<GtMapRoute>();
        }

        public int TimelineTickCount
        {
            get => TimelineTickPoints.Count;
        }

        private List<IGrouping<long, GtMapWaypoint>> mTimelineTickPoints = null;
        /// <summary>
        /// Built lazily and cached; the cache is reset when the grain changes or the routes view
        /// changes, so the next read rebuilds it.
        /// </summary>
        public List<IGrouping<long, GtMapWaypoint>> TimelineTickPoints
        {
            get 
            {
                if (mTimelineTickPoints == null)
                    mTimelineTickPoints = GetLinearGroupingPoints();
                return mTimelineTickPoints;
            }

        }

        public int TimelineGrainUnit 
        {
            get => mTimeGrainMs;
            set 
            { 
                // Grains below 1000 ms are raised to 1000, e.g. 250 becomes 1000.
                int ms = Math.Max(value, 1000);
                if (ms != mTimeGrainMs)
                {
                    mTimeGrainMs = ms;
                    mTimelineTickPoints = null; // update
                }
            }
        }

        public MapRouteGroup()
        {
            InitLiveViewOfRoutesAndMarkers();
        }

        private void InitLiveViewOfRoutesAndMarkers()
        {
            var orgRoutes = MapRoutes;
            var orgMarkers = MapMarkers;
            MapRoutesView = CollectionViewSource.GetDefaultView(orgRoutes) as ListCollectionView;
            if (MapRoutesView != null)
            {
                // 初始化時有一個明確的orgRoutes，如果再使用count，就會有過多的次數，先隔離
                IEnumerable<GtMapRoute> orgRoutesClone = MapRoutesView.Cast<GtMapRoute>();
                Predicate<GtMapRoute> notExists = newItem => orgRoutesClone.All(oldItem => newItem.Route != oldItem.Route);
                MapRoutesView.IsLiveFiltering = true;
                MapRoutesView.Filter = r => notExists((GtMapRoute) r);
            }
            MapMarkersView = CollectionViewSource.GetDefaultView(orgMarkers)  as ListCollectionView;
            if (MapMarkersView != null && MapRoutesView != null)
            {
                MapMarkersView.IsLiveFiltering = true;
                // A marker stays visible only while its Route is present in the filtered routes
                // view.
                MapMarkersView.Filter = m => MapRoutesView.Contains(((GtMapMarker) m).Route);
            }

            ((INotifyCollectionChanged)MapRoutesView).CollectionChanged += (s, e) =>
            {
                mTimelineTickPoints = null; // update timeline points
            };
        }

        public long ToTimelineTickGranularity(long timestamp)
        {
            // Integer division maps a timestamp to its tick bucket, e.g. 12345 with a 1000 ms
            // grain gives 12.
            return (timestamp /  mTimeGrainMs);
        }

        public GtMapWaypoint[] GetDataAtTimelineTick(int index)
        {
            var points = TimelineTickPoints;

            // An index outside the tick list gives an empty array rather than throwing.
            return index < 0 || index >= points.Count ? Array.Empty<GtMapWaypoint>() : points[index].ToArray();
        }

        public int GetTimelineTickIndex(GtMapWaypoint point)
        {
            var points = TimelineTickPoints;
            
            // Wraps the point in a one-item group keyed by its rough timestamp so it can be
            // compared by key against the ordered tick list.
            IGrouping<long, GtMapWaypoint> grPt = new GtMapWaypoint[] { new GtMapWaypoint(point.Waypoint, point.Container, point.GetRoughTimestamp(mTimeGrainMs))}
                                                  .GroupBy(p => p.TimestampRough).First();
            var rcIndex = points.BinarySearch(grPt, Comparer<IGrouping<long, GtMapWaypoint>>.Create((IGrouping<long, GtMapWaypoint> g1, IGrouping<long, GtMapWaypoint> g2) =>
            {
                long diff = g1.Key - g2.Key;
                if (diff > 0) return 1;
                return diff < 0 ? -1 : 0;
            }));
            // List.BinarySearch gives the tick index on a match, otherwise the bitwise complement
            // of the insertion point, which is negative.
            return rcIndex;
        }

        public bool FindWaypoint(GtWaypoint point, out GtMapWaypoint tlPoint)
        {
            return FindWaypointNear(point, null, -1, 0, out tlPoint);
        }

        public bool FindWaypointNear(GtWaypoint point, GtMapRoute route, int tickIndex, int offset, out GtMapWaypoint tlPoint)
        {
            // With tickIndex -1, as FindWaypoint passes, no tick data is returned, so the tick is
            // always located by binary search on the rough timestamp.
            bool inTick = GetDataAtTimelineTick(tickIndex).Any(mpt => mpt.Waypoint.Equals(point));
            var tickCount = TimelineTickCount;

            // instant call request case?
            if (!inTick) 
            { 
                GtMapWaypoint mpt = new GtMapWaypoint(point, route, point.GetRoughTimestamp(mTimeGrainMs));
                IGrouping<long, GtMapWaypoint> grPt = new GtMapWaypoint[] { mpt }.GroupBy(p => p.TimestampRough).First();
                tickIndex = TimelineTickPoints.BinarySearch(grPt, Comparer<IGrouping<long, GtMapWaypoint>>.Create((g1, g2) =>
                {
                    long diff = g1.Key - g2.Key;
                    if (diff > 0) return 1;
                    return diff < 0 ? -1 : 0;
                }));
            }


            // A negative index means no tick has the point's rough timestamp, and the method
            // returns false.
            if (tickIndex >= 0)
            {
                IGrouping<long, GtMapWaypoint> wpt = null;
                if (offset == 0) 
                {
                    wpt = TimelineTickPoints[tickIndex];
                }

                else if (offset > 0)
                {
                    // Steps forward counting only ticks that hold a point of route, e.g. offset 2
                    // stops at the second such tick after tickIndex.
                    for (int i = tickIndex+1; i < tickCount; ++i)
                    {
                        var t = TimelineTickPoints[i];
                        if (t.Any(g => g.Container == route))
                        {
                            if (--offset == 0)
                            {
                                wpt = t;
                                break;
                            }
                        }
                    }
                }
                else 
                {
                    // Mirrors the forward walk: offset -1 stops at the nearest earlier tick
                    // holding a point of route.
                    for (int i = tickIndex-1; i >= 0; --i)
                    {
                        var t = TimelineTickPoints[i];
                        if (t.Any(g => g.Container == route))
                        {
                            if (++offset == 0)
                            {
                                wpt = t;
                                break;
                            }
                        }
                    }
                }

                if (wpt != null)
                {
                    // Within the chosen tick, takes the first point of route, or the first point
                    // of any route when route is null.
                    tlPoint = wpt.FirstOrDefault(p => route == null || p.Container == route);
                    return tlPoint != default;
                }
            }

            tlPoint = default;
            return false;
        }

        private List<IGrouping<long, GtMapWaypoint>> GetLinearGroupingPoints()
        {
            // re-arrange waypoints into linear arrangement
            IEnumerable<GtMapRoute> mapRoutes = MapRoutesView.Cast<GtMapRoute>();
            List<GtMapWaypoint> mapPoints = new List<GtMapWaypoint>();
            foreach (GtMapRoute mr in mapRoutes)
            {
                // Within one route, waypoints sharing a rough timestamp collapse to the first of
                // them, e.g. at 1000 ms points at 12.1 s and 12.8 s become one point keyed 12.
                GtMapWaypoint[] ts = mr.Waypoints.GroupBy(w => w.GetRoughTimestamp(mTimeGrainMs))
                    .Select(g => new GtMapWaypoint(g.First(), mr, g.Key)).ToArray();
                mapPoints.AddRange(ts);
            }

            // sortby timestamp ascending
            var tickPoints = mapPoints.OrderBy(w => w.Timestamp)
                .GroupBy(w => w.TimestampRough)
               .ToList();

            return tickPoints;
        }
    }
}
