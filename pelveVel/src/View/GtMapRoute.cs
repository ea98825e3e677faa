/*
 * Draws a device's track on a GMap map. The track is built from one route or from several
 * subroutes of the same device, and each subroute gets its own GtLine, so separate subroutes are
 * never joined by a stroke. On being added, the gadget computes its bounding rectangle and posts a
 * job that projects every vertex to pixels relative to Position. UpdateVisual then rebuilds any
 * cleared line caches for the current Outline and passes everything to the DrawingCanvas.
 * Statistics are computed lazily on first read and cached behind NaN or zero sentinels, and
 * setters override them. Redraws are posted to the current SynchronizationContext.
 */
using GMap.NET;
using GMap.NET.WindowsPresentation;
using ObreLin.Data;
using ObreLin.Utilities;
using pelveVel.Model;
using pelveVel.Utils;
using pelveVel.View;
using pelveVel.View.View;
using static pelveVel.ViewModel.MapSettings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace pelveVel.View
{
    public class GtMapRoute : GtMapGadget
    {
        /// <summary>
        /// Equals 3600 * 1000 timestamp units; in SOLID_AUTO_DASH, consecutive vertices whose
        /// timestamps differ by at least this much are joined by a dashed stroke.
        /// </summary>
        private const int DASHLINE_MIN_TIME_INTERVAL = 3600 * 1000;
        /// <summary>
        /// One colour slot per PlayState name; its length never changes after construction.
        /// </summary>
        private readonly Color[] mPlayStateColors = new Color[Enum.GetNames(typeof(PlayState)).Length];
        /// <summary>
        /// NaN means not computed yet; this field and the next four stat fields use the same
        /// sentinel.
        /// </summary>
        private double mDistance = double.NaN;
        private double mMaxAltitude = double.NaN;
        private double mMinAltitude = double.NaN;
        private double mAvgSpeed = double.NaN;
        private double mMaxSpeed = double.NaN;
        /// <summary>
        /// A zero TimeSpan means not computed, so a track whose real duration is zero is summed
        /// again on every read.
        /// </summary>
        private TimeSpan mDuration;
        private GtMapMarker[] mLandmarks;
        private LineStyle mOutline = LineStyle.SOLID_AUTO_DASH;
        /// <summary>
        /// One line per kept subroute, in SubRoutes order; the copy constructor shares this same
        /// list, so vertex pixels and caches are shared between copies.
        /// </summary>
        private readonly List<GtLine> mSegmentLines = new List<GtLine>();
        private VisualPolyline mVisualPolyline = null;
        /// <summary>
        /// Stays -1 until UpdateVisual first sees OuterRect fully inside the view, then holds that
        /// zoom level for the bitmap-cache decision.
        /// </summary>
        private int mInitFullViewZoomLevel = -1;

        private GtMapDistanceMeter mDistanceMeasurer = null;

        public Color Color
        {
            // Both accessors rely on mVisualPolyline, which every constructor sets.
            get => mVisualPolyline.StrokeColor;
            set
            {
                this.mVisualPolyline.StrokeColor = value;
                this.InvalidateVisual();
                OnPropertyChanged(nameof(Color));
            }
        }

        public Color[] PlayStateColors
        {
            get => mPlayStateColors;
            set
            {
                if (value == null)
                {
                    // A null array resets every slot to the default Color value.
                    ObreLin.Utilities.Utils.Fill(mPlayStateColors, new Color());
                }
                else
                {
                    // A longer input is truncated; a shorter one overwrites only the leading slots
                    // and leaves the rest as they were.
                    int copyLen = Math.Min(value.Length, mPlayStateColors.Length);
                    Array.Copy(value, mPlayStateColors, copyLen);
                }
                OnPropertyChanged(nameof(PlayStateColors));
            }
        }

        /// <summary>
        /// Assigned in OnAddedToMap from all vertex geo points; empty until the gadget is added.
        /// </summary>
        public RectLatLng OuterRect { get; private set; }

        public GtRoute Route { get; }

        /// <summary>The track this gadget draws; GtMapMarker checks that a waypoint's Parent is its Track.</summary>
        public GtMapRoute MapTrack => this;

        public GtRoute Track => Route;

        public GtRoute[] SubRoutes { get; }

        public GtDeviceInfo DeviceInfo => Route.DeviceInfo;

        public string DeviceID => DeviceInfo.DeviceID;

        public long StartTimestamp => Route.StartTimestamp;

        public long EndTimestamp => Route.EndTimestamp;

        public DateTime StartTime => Route.StartTime;

        public DateTimeOffset StartFixedLocalTime => Route.StartFixedLocalTime;

        public DateTime EndTime => Route.EndTime;

        public DateTimeOffset EndFixedLocalTime => Route.EndFixedLocalTime;

        public TimeSpan Duration
        {
            // Sums each subroute's last-minus-first waypoint time, so gaps between subroutes are
            // excluded: subroutes spanning 10:00–10:30 and 12:00–12:20 give 50 minutes, not 140.
            // Each subroute needs at least one waypoint, or Last() throws.
            get => (mDuration == default(TimeSpan) ? (mDuration = SubRoutes.Aggregate(default(TimeSpan),
                    (timespan, r) =>
                    {
                        var wps = r.NormalStaticWaypoints;
                        return (timespan + (wps.Last().Time - wps.First().Time));
                    })) : mDuration);
            set
            {
                mDuration = value;
                OnPropertyChanged("Duration");
            }
        }


        public double Distance
        {
            get
            {
                if (double.IsNaN(mDistance))
                {
                    // Summed per subroute, so the jump between the end of one subroute and the
                    // start of the next is not counted.
                    mDistance = SubRoutes.Sum(r => r.Distance);
                }
                return mDistance;
            }
            set
            {
                mDistance = value;
                OnPropertyChanged(nameof(Distance));
            }
        }

        public double MaxAltitude
        {
            get
            {
                if (double.IsNaN(mMaxAltitude))
                {
                    // Waypoints without altitude count as 0, so the maximum is at least 0 whenever
                    // any waypoint lacks altitude.
                    mMaxAltitude = Waypoints.Max(w => w.HasAltitude ? w.Altitude.Value : 0);
                }
                return mMaxAltitude;
            }
            set
            {
                mMaxAltitude = value;
                OnPropertyChanged(nameof(MaxAltitude));
            }
        }

        public double MinAltitude
        {
            get
            {
                if (double.IsNaN(mMinAltitude))
                {
                    // Missing altitudes count as 0 here too, so the minimum is at most 0 whenever
                    // any waypoint lacks one.
                    mMinAltitude = Waypoints.Min(w => w.HasAltitude ? w.Altitude.Value : 0);
                }
                return mMinAltitude;
            }
            set
            {
                mMinAltitude = value;
                OnPropertyChanged(nameof(MinAltitude));
            }
        }

        public double AvgSpeed
        {
            get
            {
                if (double.IsNaN(mAvgSpeed))
                {
                    // Plain double division: a zero duration gives infinity, or NaN when the
                    // distance is also zero, and NaN makes the value recompute on every read.
                    mAvgSpeed = Distance / Duration.TotalSeconds;
                }
                return mAvgSpeed;
            }
            set
            {
                mAvgSpeed = value;
                OnPropertyChanged(nameof(AvgSpeed));
            }
        }

        public double MaxSpeed
        {
            get
            {
                if (double.IsNaN(mMaxSpeed))
                {
                    // Waypoints without speed count as 0.
                    mMaxSpeed = Waypoints.Max(w => w.HasSpeed ? w.Speed.Value : 0);
                }
                return mMaxSpeed;
            }
            set
            {
                mMaxSpeed = value;
                OnPropertyChanged(nameof(MaxSpeed));
            }
        }

        // Landmark.
        public GtMapMarker[] Landmarks
        {
            get
            {
                if (mLandmarks == null)
                {
                    // A waypoint qualifies if it has START or LANDMARK set; the first waypoint is
                    // included even with neither flag.
                    var typeMask = GtWaypointFlag.START | GtWaypointFlag.LANDMARK;
                    var firstPt = Waypoints.FirstOrDefault();
                    mLandmarks = Waypoints.Where(p => (p.Flags & typeMask) != 0 || p == firstPt)
                        .Select(p =>
                        {
                            // The first waypoint is passed as such so that it gets a route-start
                            // icon rather than a flag-based one.
                            var gsType = GetGsMarkType(p, p == firstPt);
                            return new GtMapMarker(p, this, gsType, false);
                        }).ToArray();
                }
                return mLandmarks;
            }
        }

        /// <summary>
        /// For a combined track this is the concatenated waypoints of all kept subroutes, as stored
        /// in the GtRoute built by the constructor.
        /// </summary>
        public GtWaypoint[] Waypoints => Route.NormalStaticWaypoints;


        public LineStyle Outline
        {
            get => mOutline;
            set
            {
                if (value != mOutline)
                {
                    // The caches must be cleared before the redraw; otherwise UpdateVisual would
                    // keep pieces built for the old style, since it rebuilds only invalid caches.
                    this.mSegmentLines.ForEach(l => l.ComposParts = default(GtLine.Compos));
                    mOutline = value;
                    InvalidateVisual(true);
                    OnPropertyChanged(nameof(Outline));
                }
            }
        }

        public GtMapDistanceMeter DistanceMeasurer
        {
            get => mDistanceMeasurer;
            set
            {
                // The tooltip is rebuilt only when a different instance, or null, is assigned.
                bool hasChanged = (mDistanceMeasurer != value);
                mDistanceMeasurer = value;
                if (hasChanged)
                {
                    InvalidateTooltip();
                }
            }
        }

        public GtMapRoute(GtRoute route, Color color, LineStyle style = LineStyle.SOLID_AUTO_DASH)
            : this(new[] { route }, color, style)
        {}

        public GtMapRoute(IEnumerable<GtRoute> subroutes, Color color, LineStyle style = LineStyle.SOLID_AUTO_DASH)
        {
            // At least one subroute is required: First() throws on an empty sequence, and the
            // final Position line needs a line with at least one vertex.
            if (subroutes.Count() > 1)
            {
                var route1 = subroutes.First();
                var devInfo = route1.DeviceInfo;
                var allWaypoints = new List<GtWaypoint>();
                // Keeps only subroutes whose device ID matches the first one, sorted by start
                // timestamp, with duplicates removed by Distinct.
                SubRoutes = subroutes.Where(r => r.DeviceInfo.DeviceID == devInfo.DeviceID).OrderBy(r => r.StartTimestamp).Distinct().ToArray();
                foreach (var r in SubRoutes)
                {
                    var wps = r.NormalStaticWaypoints;
                    allWaypoints.AddRange(wps);
                    AddSegmentLine(wps);
                }
                // The combined route owns all waypoints in subroute order, while the lines stay
                // split per subroute.
                Route = new GtRoute(allWaypoints, devInfo);
            }
            else
            {
                SubRoutes = subroutes.ToArray();
                Route = subroutes.First();
                var wps = Route.NormalStaticWaypoints;
                AddSegmentLine(wps);
            }
            // The first vertex of the first line becomes the origin; CalcLocalPoints stores every
            // pixel point as an offset from it.
            Position = mSegmentLines[0].Points[0].GeoPoint;
            this.mOutline = style;
            this.mVisualPolyline = new VisualPolyline(mSegmentLines, color);
            Shape = new DrawingCanvas();
        }

        /// <summary>
        /// Builds a second gadget over the same route data. It shares the segment lines with the
        /// source and gets its own polyline and canvas. Landmarks and statistics are not copied and
        /// are recomputed lazily.
        /// </summary>
        public GtMapRoute(GtMapRoute source)
        {
            this.SubRoutes = source.SubRoutes;
            this.Route = source.Route;
            this.mSegmentLines = source.mSegmentLines;
            this.Position = source.Position;
            this.mOutline = source.mOutline;
            this.mVisualPolyline = new VisualPolyline(mSegmentLines, source.Color);
            this.Shape = new DrawingCanvas();
            this.RelatedGadget = source;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // Markers are disposed only on an explicit dispose, but the references are dropped in
            // both cases.
            if (disposing && mLandmarks != null)
            {
                foreach (var lm in mLandmarks)
                {
                    lm.Dispose();
                }
            }
            mLandmarks = null;
            RelatedGadget = null;
        }

        private void AddSegmentLine(GtWaypoint[] waypoints)
        {
            // GdiPoint stays at its default until CalcLocalPoints projects the vertices after the
            // gadget is added to a map.
            var vPoints = new GtVertex[waypoints.Length];
            for (int j = 0; j < waypoints.Length; j++)
            {
                var w = waypoints[j];
                vPoints[j] = new GtVertex() { Waypoint = w, GeoPoint = new PointLatLng(w.Latitude, w.Longitude) };
            }
            mSegmentLines.Add(new GtLine() { Points = vPoints });
        }

        // DrawingVisual in Shape is bitmap-cached, it is suitable for big route.
        private bool isGoodForBitmapCache
        {
            // True when the whole route is in view, when it has never been fully in view, or when
            // the zoom is below twice the first full-view zoom and more than two levels under the
            // maximum. With a first full-view zoom of 8 and a maximum of 18, zoom 15 qualifies and
            // zoom 16 does not.
            get
            {
                var curZoom = (int)this.Map.Zoom;
                var maxZoom = this.Map.MaxZoom;
                return (this.Map.ViewArea.Contains(OuterRect)
                    || mInitFullViewZoomLevel == -1
                    || curZoom < 2 * mInitFullViewZoomLevel && curZoom < maxZoom - 2);
            }
        }

        private static GtLine.Compos FactoryLineCompose(LineStyle style, GtVertex[] vPoints)
        {
            // Vertices are filtered through DistinctContinue with the pixel-only comparer before
            // any piece is built; an empty result makes First() below throw in the dash mode.
            var uniqPts = vPoints.DistinctContinue(GtVertex.GdiPointEqualityComparer).ToList();
            GtLine.Compos ret = new GtLine.Compos();
            if (style == LineStyle.SOLID)
            {
                ret.SolidLines = new List<List<Point>>(1)
                {
                    uniqPts.Select(p => p.GdiPoint).ToList()
                };
            }
            else if (style == LineStyle.SOLID_AUTO_DASH)
            {
                // Starting prevPt at the first vertex gives a zero gap on the first pass, so that
                // vertex always lands in the initial solid list.
                var prevPt = uniqPts.First();
                var solidPolyline = new List<List<Point>>();
                var dashPolyline = new List<List<Point>>();
                List<Point> segPoints = new List<Point>();
                List<Point> dashedPoints = null;
                solidPolyline.Add(segPoints);
                foreach (var currPt in uniqPts)
                {
                    // Compares the gap between consecutive vertices only. For example, with
                    // timestamps t, t+1000, t+4000000 and t+4001000 this yields solid [p0,p1],
                    // dashed [p1,p2] and solid [p2,p3].
                    bool isDashed = (currPt.Waypoint.Timestamp - prevPt.Waypoint.Timestamp >= DASHLINE_MIN_TIME_INTERVAL);
                    if (isDashed)
                    {
                        if (dashedPoints == null)
                        {
                            segPoints = null;       // Close polyline.
                            // A dashed run starts at the previous point so that it joins the solid
                            // piece it follows.
                            dashedPoints = new List<Point> { prevPt.GdiPoint };
                            dashPolyline.Add(dashedPoints);
                        }
                        dashedPoints.Add(currPt.GdiPoint);
                    }
                    else
                    {
                        if (segPoints == null)          // Open polyline.
                        {
                            dashedPoints = null;
                            segPoints = new List<Point>();
                            // Each new solid run likewise starts at the last dashed point, so
                            // pieces share endpoints with no visible breaks.
                            segPoints.Add(prevPt.GdiPoint);
                            solidPolyline.Add(segPoints);
                        }
                        segPoints.Add(currPt.GdiPoint);
                    }
                    prevPt = currPt;
                }
                ret.SolidLines = solidPolyline;
                ret.DashLines = dashPolyline;
            }
            else
            {
                // Any other style keeps only the point list, with no connecting strokes.
                ret.StepPoints = uniqPts.Select(p => p.GdiPoint).ToList();
            }
            return ret;
        }

        private void UpdateLocalPoints(bool visual)
        {
            // Pixel positions depend on the map, so nothing is projected before the gadget is
            // added.
            if (!IsAdded)
            {
                return;
            }
            mVisualPolyline.Rect = CalcLocalPoints(this.mSegmentLines);
            // Cached pieces hold the old pixel points, so they are cleared after every
            // reprojection.
            mSegmentLines.ForEach(l => l.ComposParts = default(GtLine.Compos));     // Invalidate Path.
            if (visual)
            {
                UpdateVisual();
            }
        }

        private void UpdateVisual(bool reset = false)
        {
            if (this.Shape == null)
            {
                return;
            }
            var curZoom = (int)this.Map.Zoom;
            // Records the zoom at which the whole route first fits in the view;
            // isGoodForBitmapCache compares later zooms against it.
            if (mInitFullViewZoomLevel == -1)
            {
                if (this.Map.ViewArea.Contains(OuterRect))
                {
                    mInitFullViewZoomLevel = curZoom;
                }
            }
            mSegmentLines.ForEach(segLine =>
            {
                if (!segLine.ComposParts.IsValid())     // Update Path.
                {
                    segLine.ComposParts = GtMapRoute.FactoryLineCompose(Outline, segLine.Points);
                }
            });
            ((DrawingCanvas)Shape).UpdateVisual(mVisualPolyline, curZoom, this.isGoodForBitmapCache, reset);
        }

        public void InvalidateVisual(bool reset = false)
        {
            if (this.Map != null && this.IsAddedOn(this.Map))
            {
                // Must run on a thread that has a SynchronizationContext, such as the UI thread,
                // because Current is used directly. The actual redraw happens later on that
                // context.
                SynchronizationContext.Current.Post((p) => UpdateVisual((bool)p), reset);
            }
        }

        private static RectLatLng GetMinOuterRect(IEnumerable<PointLatLng> points)
        {
            // The names are reversed: maxLng ends as the smallest longitude and minLng as the
            // largest, so FromLTRB receives left, top (largest lat), right and bottom (smallest
            // lat).
            double maxLng = double.MaxValue;
            double maxLat = double.MinValue;
            double minLng = double.MinValue;
            double minLat = double.MaxValue;
            foreach (var p in points)
            {
                if (p.Lng < maxLng)
                {
                    maxLng = p.Lng;
                }
                if (p.Lat > maxLat)
                {
                    maxLat = p.Lat;
                }
                if (p.Lng > minLng)
                {
                    minLng = p.Lng;
                }
                if (p.Lat < minLat)
                {
                    minLat = p.Lat;
                }
            }
            // No points leaves the starting values in place and yields RectLatLng.Empty.
            return (maxLng != Double.MaxValue && minLng != Double.MinValue && maxLat != Double.MinValue && minLat != Double.MaxValue
                ? RectLatLng.FromLTRB(maxLng, maxLat, minLng, minLat)
                : RectLatLng.Empty);
        }

        private static GStyleMarkType GetGsMarkType(GtWaypoint waypoint, bool firstPoint)
        {
            GtWaypointFlag flags = waypoint.Flags;
            // A custom mark type is used only when its number is a defined GStyleMarkType;
            // otherwise the flags decide.
            if ((flags & GtWaypointFlag.USER_CUSTOM) != 0)
            {
                int orgType = waypoint.UsersMarkType;
                if (Enum.IsDefined(typeof(GStyleMarkType), orgType))
                {
                    return (GStyleMarkType)orgType;
                }
            }
            return GtMapRoute.GetGsMarkType(flags, firstPoint);
        }

        private static GStyleMarkType GetGsMarkType(GtWaypointFlag flags, bool firstPoint)
        {
            if (firstPoint)
            {
                // The first point gets ROUTE_START2 if it carries the START flag and ROUTE_START
                // otherwise.
                return ((flags & GtWaypointFlag.START) == 0) ? GStyleMarkType.ROUTE_START : GStyleMarkType.ROUTE_START2;
            }
            // For other points START outranks SOS, which outranks LANDMARK, so a point with both
            // SOS and LANDMARK shows the yellow pushpin.
            if ((flags & GtWaypointFlag.START) != 0)
            {
                return GStyleMarkType.GREEN_PUSHPIN;
            }
            else if ((flags & GtWaypointFlag.SOS) != 0)
            {
                return GStyleMarkType.YELLOW_PUSHPIN;
            }
            else if ((flags & GtWaypointFlag.LANDMARK) != 0)
            {
                return GStyleMarkType.ROUTE_LANDMARK;
            }
            return GStyleMarkType.NONE;
        }

        /// <summary>
        /// Scans every waypoint by geographic distance; returns -1 when there are none, and on ties
        /// the earliest index wins.
        /// </summary>
        public int NearestWaypointIndex(PointLatLng position)
        {
            int rNearestIdx = -1;
            double leastDist = double.MaxValue;
            for (int i = 0; i < this.Waypoints.Length; ++i)
            {
                var w = this.Waypoints[i];
                double dist = GtLocationUtils.Distance(position.Lat, position.Lng, w.Latitude, w.Longitude);
                if (dist < leastDist)
                {
                    leastDist = dist;
                    rNearestIdx = i;
                }
            }
            return rNearestIdx;
        }

        internal int NearestWaypointIndex(System.Windows.Point pointOfMap, GtVertex[] vertexes = null)
        {
            int rNearestIdx = -1;
            if (vertexes == null)
            {
                vertexes = mSegmentLines.SelectMany(l => l.Points).ToArray();
            }
            if (vertexes.Length != 0)
            {
                // The map point is shifted into the same origin-relative space as GdiPoint before
                // comparing.
                var vOri = this.Map.FromLatLngToLocal(this.Position);
                var realPos = new Point(pointOfMap.X - vOri.X, pointOfMap.Y - vOri.Y);
                double leastDist = double.MaxValue;
                int idx = 0;
                for (int i = 0; i < vertexes.Length; ++i)
                {
                    var v = vertexes[i].GdiPoint;
                    // Squared length orders candidates the same as true distance, so no square
                    // root is needed.
                    double dist = (realPos - v).LengthSquared;
                    if (dist < leastDist)
                    {
                        leastDist = dist;
                        rNearestIdx = idx;
                    }
                    ++idx;
                }
            }
            return rNearestIdx;
        }

        /// <summary>
        /// Snaps both positions to their nearest vertices, swaps the indexes so they ascend, and
        /// returns every vertex between them inclusive. With incSides the original positions are
        /// added at the ends when they differ from the snapped vertices. An empty list means there
        /// are no vertices. The snapping relies on GdiPoint, so projection must already have run.
        /// </summary>
        public List<PointLatLng> GetRangePositions(PointLatLng posFrom, PointLatLng posEnd, bool incSides)
        {
            var ranges = new List<PointLatLng>();
            var ptFrom = this.Map.ToPointOfMap(posFrom);
            var ptEnd = this.Map.ToPointOfMap(posEnd);
            var allVertexes = this.mSegmentLines.SelectMany(l => l.Points).ToArray();
            int ptIdx1 = this.NearestWaypointIndex(ptFrom, allVertexes);
            int ptIdx2 = this.NearestWaypointIndex(ptEnd, allVertexes);
            if (ptIdx1 != -1 && ptIdx2 != -1)
            {
                if (ptIdx1 > ptIdx2)
                {
                    var tmp = ptIdx2;
                    ptIdx2 = ptIdx1;
                    ptIdx1 = tmp;
                }
                if (incSides && posFrom != allVertexes[ptIdx1].GeoPoint)
                {
                    ranges.Add(posFrom);
                }
                for (int i = ptIdx1; i <= ptIdx2; ++i)
                {
                    ranges.Add(allVertexes[i].GeoPoint);
                }
                if (incSides && posEnd != allVertexes[ptIdx2].GeoPoint)
                {
                    ranges.Add(posEnd);
                }
            }
            return ranges;
        }

        public override string ToString()
        {
            return $"{{DevID={DeviceID}, StartTime={StartTime} }}";
        }

        protected override void OnAddedToMap()
        {
            base.OnAddedToMap();
            // Uses geographic points, so the bounds are known before any pixel projection.
            var ptAll = this.mSegmentLines.SelectMany(l => l.Points, (l, v) => v.GeoPoint).ToArray();
            this.OuterRect = GetMinOuterRect(ptAll);
            SynchronizationContext.Current.Post((p) => { UpdateLocalPoints(true); }, null);
        }

        protected override void OnRemovedFromMap()
        {
            if (this.Shape is DrawingCanvas canvas)
            {
                // The polyline is detached from the canvas before the base class removes the
                // shape.
                canvas.RemoveVisual(mVisualPolyline);
            }
            base.OnRemovedFromMap();

            // Remove members
            this.DistanceMeasurer?.RemoveFromMap();
            // Setting this to null also triggers the tooltip refresh in the setter.
            this.DistanceMeasurer = null;
        }

        protected override void OnMapZoomLevelChanged()
        {
            // Pixel positions depend on zoom, so every zoom change reprojects the vertices and
            // redraws.
            SynchronizationContext.Current.Post((p) => { UpdateLocalPoints(true); }, null);
        }

        protected override UIElement OnCreateTooltip(out bool asTooltip)
        {
            asTooltip = true;
            var ballon = new BallonToolTip();
            ballon.TitleText = App.L10String("Track");
            ballon.TitleVisibility = Visibility.Visible;
            ballon.IconSource = new BitmapImage(new Uri("pack://application:,,,/Resources/Images/route2.png"));
            ballon.IconVisibility = Visibility.Visible;
            // Content is filled by the same method used for later refreshes, so both paths produce
            // identical text.
            this.OnUpdateTooltip(ballon);
            return ballon;
        }

        protected override void OnUpdateTooltip(UIElement uiElement)
        {
            var ballon = uiElement as BallonToolTip;
            var sb = new StringBuilder();

            sb.AppendFormat(App.L10String("TimeStartFmt"), AppUtils.ToTimeString(this.StartFixedLocalTime, AppUtils.TimeFormat.DEFAULT, 0)).AppendLine();
            sb.AppendFormat(App.L10String("TimeEndFmt"), AppUtils.ToTimeString(this.EndFixedLocalTime, AppUtils.TimeFormat.DEFAULT, 0)).AppendLine();
            sb.AppendFormat(App.L10String("TimeDurationFmt"), AppUtils.ToDurationString(this.Duration)).AppendLine();
            sb.AppendLine();
            sb.AppendFormat(App.L10String("SpeedAvgFmt"), AppUtils.ToSpeedString(this.AvgSpeed, AppUtils.UnitSuffix.ABBR, "#0.## ", true)).AppendLine();
            sb.AppendFormat(App.L10String("SpeedMaxFmt"), AppUtils.ToSpeedString(this.MaxSpeed, AppUtils.UnitSuffix.ABBR, "#0.## ", true)).AppendLine();
            sb.AppendFormat(App.L10String("AltitudeMaxFmt"), AppUtils.ToDistanceString(this.MaxAltitude, AppUtils.UnitSuffix.ABBR, "#0 ", true, "#0.## ", true)).AppendLine();
            sb.AppendFormat(App.L10String("AltitudeMinFmt"), AppUtils.ToDistanceString(this.MinAltitude, AppUtils.UnitSuffix.ABBR, "#0 ", true, "#0.## ", true)).AppendLine();
            sb.AppendFormat(App.L10String("DistanceFmt"), AppUtils.ToDistanceString(this.Distance, AppUtils.UnitSuffix.ABBR, "#0.# ", false, "#0.## ", true)).AppendLine();
            sb.AppendLine();
            var devInfo = this.DeviceInfo;
            if (devInfo != null)
            {
                var modsStr = devInfo.Model.ToString();
                var devName = string.IsNullOrWhiteSpace(devInfo.Alias) ? devInfo.Name : devInfo.Alias;
                // When the chosen name equals the model text, the device ID is shown instead, so
                // the line never reads as the model repeated twice.
                if (devName == modsStr)
                    devName = devInfo.DeviceID;
                sb.AppendFormat(App.L10String("LogByFmt"), $"{devInfo.Model} ({devName})");
                sb.AppendLine();
            }
            // TrimEnd drops the trailing blank lines added after each section.
            ballon.ContentText = sb.ToString().TrimEnd();
        }

        protected override void Shape_OnMouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (this.Shape is System.Windows.Shapes.Path p)
            {
                p.Opacity = 0.95;
            }
            // The raise on enter must be matched by the drop on leave; otherwise ZIndex drifts by
            // 10000 per unmatched event.
            this.ZIndex += 10000;
        }

        protected override void Shape_OnMouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (this.Shape is System.Windows.Shapes.Path p)
            {
                p.Opacity = 0.7;
            }
            this.ZIndex -= 10000;
        }

        /// <summary>
        /// Projects every vertex to a pixel point relative to Position and writes it into the
        /// vertex array in place, which works because the array elements are structs. It then
        /// returns the bounding box of those points.
        /// </summary>
        private Rect CalcLocalPoints(List<GtLine> segLines)
        {
            double maxX = System.Double.MaxValue;
            double maxY = System.Double.MaxValue;
            double minX = System.Double.MinValue;
            double minY = System.Double.MinValue;
            var vOri = this.Map.FromLatLngToLocal(this.Position);
            foreach (var segLine in segLines)
            {
                var vLine = segLine.Points;
                for (int i = 0, c = vLine.Length; i < c; ++i)
                {
                    var gp = this.Map.FromLatLngToLocal(vLine[i].GeoPoint);
                    // Offset origin is the route's first point (saves GDI memory while zooming).
                    Point pt = new Point(gp.X - vOri.X, gp.Y - vOri.Y);
                    vLine[i].GdiPoint = pt;
                    // As in GetMinOuterRect the names are reversed: maxX and maxY track the
                    // smallest values, minX and minY the largest.
                    if (pt.X < maxX)
                    {
                        maxX = pt.X;
                    }
                    if (pt.X > minX)
                    {
                        minX = pt.X;
                    }
                    if (pt.Y < maxY)
                    {
                        maxY = pt.Y;
                    }
                    if (pt.Y > minY)
                    {
                        minY = pt.Y;
                    }
                }
            }
            var size = new System.Windows.Size(System.Math.Abs(minX - maxX), System.Math.Abs(minY - maxY));
            // For relative points (0,0), (30,-20) and (10,40), the box starts at (0,-20) and
            // measures 30 by 60.
            return new System.Windows.Rect(new System.Windows.Point(maxX, maxY), size);
        }
    }
}
