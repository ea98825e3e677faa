/*
 * Tracks a playback position on a shared timeline of routes supplied by an IMapPlayDataSource, and
 * shows it on a GMap control as a set of sub-cursors. Each move (the MapWaypoint setter, MoveTo,
 * MoveNext, Reset) resolves a tick index and picks the highlighted point: the one on the route
 * being followed, or else the tick's first point. It then rebuilds the sub-cursors so each device
 * keeps one. Adding to or removing from SubCursors is what places, unhooks and disposes
 * sub-cursors. Changes made on a sub-cursor flow back into State or MapWaypoint, and the two
 * updating flags stop those echoes from re-entering.
 */
using GMap.NET;
using GMap.NET.WindowsPresentation;
using ObreLin.Data;
using pelveVel.ViewModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Windows.Media;

namespace pelveVel.View
{
    public class GtMapPlayCursor : IMapPlayCursor, INotifyPropertyChanged, IDisposable
    {
        private const bool CURSOR_PER_DEVICE = true;

        /// <summary>
        /// Items must be added and removed only through this collection, because
        /// SubCursors_CollectionChanged does the map placement, event unhooking and disposal.
        /// </summary>
        public ObservableCollection<GtMapSubCursor> SubCursors { get; } = new ObservableCollection<GtMapSubCursor>();

        public bool IsAdded { get; private set; }


        PlayState mState;

        public PlayState State
        {
            get => mState;
            set
            {
                // Transitions that GtMapCursorExtension.CanState rejects are dropped silently,
                // with no event and no change to any sub-cursor.
                if (GtMapCursorExtension.CanState(mState, value))
                {
                    // Raised so that the State change events the sub-cursors fire during the loop
                    // are ignored by SubCursor_OnPropertyChanged instead of setting State again.
                    mIsStateUpdating = true;

                    mState = value;

                    foreach (var c in SubCursors)
                    {
                        c.State = value;
                    }

                    OnPropertyChanged();
                    mIsStateUpdating = false;
                }
            }
        }

        /// <summary>
        /// A value of -1 means there is no position; MoveTo sets it together with mMapPoint.
        /// </summary>
        public int TimelineTickIndex { get; private set; } = -1;

        public GtMapRoute Route => mMapPoint.Container;

        GtMapWaypoint mMapPoint;

        public GtMapWaypoint MapWaypoint
        {
            get => mMapPoint;
            set
            {
                // Ignored while MoveTo is writing the position, so a sub-cursor echoing its own
                // change cannot recurse. The value is never stored directly: MoveTo stores the
                // data source's point at the resolved tick, which may belong to another route.
                if (mMapPoint != value && !mIsPointUpdating)
                {
                    // The position is cleared for an empty value, or when the move fails and the
                    // timeline has no ticks. A failed move on a non-empty timeline keeps the
                    // previous position.
                    if (value.IsEmpty || (!MoveTo(value) && TimelineTickCount == 0))
                    {
                        mMapPoint = default;
                        TimelineTickIndex = -1;
                    }
                }
            }
        }

        public IMapPlayDataSource DataSource { get; private set; }

        public int TimelineTickCount => DataSource.TimelineTickCount;

        bool mIsStateUpdating;

        bool mIsPointUpdating;

        bool mIsDisposed;

        bool IsSelfUpdating => mIsStateUpdating || mIsPointUpdating;


        GMapControl mMapControl;


        /// <summary>
        /// When no waypoint is given, the route's first one is used, and First throws if the route
        /// has none. The point is built with rough timestamp 0 and the shared data source.
        /// </summary>
        public GtMapPlayCursor(GtMapRoute onRoute, GtWaypoint onWaypoint = null)
            : this(new GtMapWaypoint(
                onWaypoint ?? onRoute.Waypoints.First(),
                onRoute,
                roughTs: 0L), source: null)
        {
        }

        public GtMapPlayCursor(GtMapWaypoint seekTo, IMapPlayDataSource source = null)
        {
            // With no source passed in, the cursor uses the PlayDataSource of the shared
            // MapViewModel.
            DataSource = source ?? ViewModelBase.SharedVM.Get<MapViewModel>().PlayDataSource;

            if (seekTo.IsEmpty)
            {
                // An empty seek starts at the first point of tick 0, and only when the timeline
                // has ticks.
                if (DataSource.TimelineTickCount > 0)
                {
                    MapWaypoint = DataSource.GetDataAtTimelineTick(0).First();
                }
            }
            else
            {
                MapWaypoint = seekTo;
            }

            // Subscribed after the first move. Sub-cursors created there are not on a map yet, and
            // AddToMap places them later.
            SubCursors.CollectionChanged += SubCursors_CollectionChanged;
        }

        public void AddToMap(GMapControl gmap)
        {
            // Only sub-cursors that exist now are added here. Later ones are placed by the
            // collection handler, using the stored mMapControl.
            if (!IsAdded)
            {
                foreach (var c in SubCursors)
                {
                    c.ZIndex = 65534;

                    c.AddToMap(gmap);
                }

                mMapControl = gmap;
                IsAdded = true;
            }
        }

        public void RemoveFromMap()
        {
            if (IsAdded)
            {
                // Removing the sub-cursors goes through the handler, which takes each one off the
                // map and disposes it.
                if (SubCursors.Any())
                {
                    // The items are copied first because the collection cannot change while it is
                    // being enumerated. They are removed one at a time because Clear raises a
                    // Reset event with no OldItems, so nothing would be unhooked or disposed.
                    SubCursors.ToList().ForEach(s => SubCursors.Remove(s));
                }

                IsAdded = false;
            }
        }

        public void Reset(bool toHead = true)
        {
            // Sub-cursors of routes that the data source no longer lists are dropped before
            // repositioning.
            var allRoutes = DataSource.Routes.ToArray();
            Array.ForEach(
                SubCursors.Where(c => !allRoutes.Contains(c.Route)).ToArray(),
                c => SubCursors.Remove(c));

            if (DataSource.TimelineTickCount == 0)
            {
                MapWaypoint = default;
            }
            else
            {
                // With toHead false, the cursor tries to stay on the same waypoint if the data
                // source still has it. Otherwise it falls through to tick 0. If the found point
                // equals the current one, the setter skips it and the sub-cursors are not rebuilt.
                if (!toHead)
                {
                    if (DataSource.FindWaypoint(MapWaypoint.Waypoint, out var hlPoint))
                    {
                        MapWaypoint = hlPoint;
                        return;
                    }
                }

                MapWaypoint = DataSource.GetDataAtTimelineTick(0).First();
            }
        }

        public void ToggleState() => State = GtMapCursorExtension.Toggle(State);

        public GtMapWaypoint[] GetWaypoints(int tickIndex)
        {
            // Returns an empty array once Dispose has cleared DataSource.
            if (DataSource == null) { return Array.Empty<GtMapWaypoint>(); }

            return DataSource.GetDataAtTimelineTick(tickIndex);
        }

        /// <summary>
        /// From -1 this moves to tick 0. At the last tick it returns false, because MoveTo rejects
        /// an index equal to TimelineTickCount.
        /// </summary>
        public bool MoveNext() => MoveTo(TimelineTickIndex + 1);

        public bool MoveTo(int tickIndex) => MoveTo(tickIndex, MapWaypoint.Container);

        /// <summary>
        /// Looks ahead one tick without moving. It prefers the point whose container is the current
        /// Route by reference and otherwise takes the tick's first point, the same rule MoveTo
        /// uses.
        /// </summary>
        public bool NextWaypoint(out GtMapWaypoint nextPoint)
        {
            var tickIndex = TimelineTickIndex + 1;

            if (tickIndex < TimelineTickCount)
            {
                var hlRoute = Route;
                var points = DataSource.GetDataAtTimelineTick(tickIndex);
                var index = Array.FindIndex(points, p => ReferenceEquals(p.Container, hlRoute));

                nextPoint = index >= 0 ? points[index] : points.First();
                return true;
            }

            nextPoint = default;
            return false;
        }

        bool MoveTo(GtMapWaypoint point)
        {
            // A point without a container, or whose tick index falls outside the timeline, makes
            // the move return false.
            if (point.Container != null)
            {
                var tickIndex = DataSource.GetTimelineTickIndex(point);

                if (MoveTo(tickIndex, point.Container))
                {
                    return true;
                }
            }

            return false;
        }

        bool MoveTo(int tickIndex, GtMapRoute hlRoute)
        {
            // Example: with 10 ticks, index 10 or -1 returns false. It also refuses while another
            // move is in progress.
            if (tickIndex < 0 || tickIndex >= TimelineTickCount || mIsPointUpdating)
            { return false; }

            var tlPoints = DataSource.GetDataAtTimelineTick(tickIndex);
            var hlPointIndex = Array.FindIndex(tlPoints, p => ReferenceEquals(p.Container, hlRoute));
            var hlPoint = hlPointIndex >= 0 ? tlPoints[hlPointIndex] : tlPoints.First();

            // The index and point are set before the event so listeners read a consistent
            // position. The flag stays raised through the sub-cursor rebuild so that their
            // MapWaypoint events are ignored.
            mIsPointUpdating = true;
            TimelineTickIndex = tickIndex;
            mMapPoint = hlPoint;
            OnPropertyChanged(nameof(MapWaypoint));

            ChangeSubCursorPerDeviceMode(tickIndex, tlPoints, hlPoint);

            mIsPointUpdating = false;

            return true;
        }

        private void ChangeSubCursorPerRouteMode(int tickIndex, IEnumerable<GtMapWaypoint> tlPoints, GtMapWaypoint hlPoint)
        {
            var list = new List<GtMapSubCursor>();

            foreach (var tlPoint in tlPoints)
            {
                var tlRoute = tlPoint.Container;
                var cursor = SubCursors.FirstOrDefault(sc => ReferenceEquals(sc.Route, tlRoute));

                if (cursor == null)
                {
                    cursor = CreateSubCursor(tlPoint);
                }
                else
                {
                    cursor.MapWaypoint = tlPoint;
                }

                list.Add(cursor);
            }

            var hlTickTimestamp = hlPoint.TimestampRough;
            var routes = SubCursors.Select(sc => sc.Route).ToList();

            foreach (var r in DataSource.Routes.Except(routes).ToList())
            {
                if (DataSource.FindWaypointNear(hlPoint.Waypoint, r, tickIndex, -1, out var point))
                {
                    list.Add(CreateSubCursor(point));
                }
            }

            foreach (var rmCursor in SubCursors.Except(list)
                .Where(sc => sc.Route.Waypoints.Last().GetRoughTimestamp(DataSource.TimelineGrainUnit) < hlTickTimestamp)
                .ToList())
            {
                var lw = rmCursor.Route.Waypoints.Last();

                rmCursor.MapWaypoint = new GtMapWaypoint(lw, rmCursor.Route, lw.GetRoughTimestamp(DataSource.TimelineGrainUnit));

                list.Add(rmCursor);

                if (this.State == PlayState.PLAYING && rmCursor.IsLastPosition)
                {
                    rmCursor.IsOverPlaying = true;
                }
            }

            foreach (var keepCsr in SubCursors.Except(list).Where(sc => sc.MapWaypoint.TimestampRough > hlTickTimestamp).ToList())
            {
                list.Add(keepCsr);
                if (DataSource.FindWaypointNear(hlPoint.Waypoint, keepCsr.Route, tickIndex, -1, out var point))
                {
                    keepCsr.MapWaypoint = point;
                }
                else
                {
                    SubCursors.Remove(keepCsr);
                }
            }
        }

        /// <summary>
        /// Keeps at most one sub-cursor per device. Points at the tick reuse or create their
        /// route's cursor. Devices with no cursor get one at the route point found near the
        /// highlighted waypoint. Cursors of routes that ended earlier are parked at their last
        /// waypoint. Cursors ahead in time are pulled back, or removed when nothing is found.
        /// </summary>
        private void ChangeSubCursorPerDeviceMode(int tickIndex, IEnumerable<GtMapWaypoint> tlPoints, GtMapWaypoint hlPoint)
        {
            var list = new List<GtMapSubCursor>();

            foreach (var tlPoint in tlPoints)
            {
                var tlRoute = tlPoint.Container;
                var cursor = SubCursors.FirstOrDefault(sc => ReferenceEquals(sc.Route, tlRoute));

                if (cursor == null)
                {
                    cursor = CreateSubCursor(tlPoint);
                }
                else
                {
                    cursor.MapWaypoint = tlPoint;
                }

                list.Add(cursor);

                // Cursors of other routes on the same device are removed, which disposes them
                // through the collection handler.
                SubCursors.Where(sc => !ReferenceEquals(sc.Route, tlRoute) && sc.Route.DeviceID == tlRoute.DeviceID)
                    .ToList().ForEach(s => this.SubCursors.Remove(s));
            }

            var cursorRoutes = SubCursors.Select(sc => sc.Route).ToList();
            var cursorDevIds = cursorRoutes.Select(sc => sc.DeviceID).ToList();
            var ncursorRoutes = DataSource.Routes.Except(cursorRoutes).Where(r => !cursorDevIds.Contains(r.DeviceID)).ToList();
            var ncursorPoints = new List<GtMapWaypoint>();

            foreach (var r in ncursorRoutes)
            {
                if (DataSource.FindWaypointNear(hlPoint.Waypoint, r, tickIndex, -1, out var point))
                {
                    ncursorPoints.Add(point);
                }
            }

            // Keeps the latest point per device. Example: if routes r1 and r2 of device A give
            // points at timestamps 100 and 200, only r2's point gets a cursor.
            ncursorPoints = ncursorPoints.OrderByDescending(p => p.Timestamp).GroupBy(p => p.Container.DeviceID).Select(g => g.First()).ToList();

            list.AddRange(ncursorPoints.Select(CreateSubCursor));

            var hlTickTimestamp = hlPoint.TimestampRough;

            // Example: a route whose last waypoint has rough timestamp 50, with the highlighted
            // tick at 80, is parked on that last waypoint.
            foreach (var rmCursor in SubCursors.Except(list)
                .Where(sc => sc.Route.Waypoints.Last().GetRoughTimestamp(DataSource.TimelineGrainUnit) < hlTickTimestamp)
                .ToList())
            {
                var lw = rmCursor.Route.Waypoints.Last();

                rmCursor.MapWaypoint = new GtMapWaypoint(lw, rmCursor.Route, lw.GetRoughTimestamp(DataSource.TimelineGrainUnit));

                list.Add(rmCursor);

                // A parked cursor is flagged as over-playing only during playback, and only once
                // it reports being at its last position.
                if (this.State == PlayState.PLAYING && rmCursor.IsLastPosition)
                {
                    rmCursor.IsOverPlaying = true;
                }
            }

            // A cursor left ahead of the highlighted time is moved to the nearest found waypoint,
            // or dropped when none is found.
            foreach (var keepCsr in SubCursors.Except(list).Where(sc => sc.MapWaypoint.TimestampRough > hlTickTimestamp).ToList())
            {
                list.Add(keepCsr);
                if (DataSource.FindWaypointNear(hlPoint.Waypoint, keepCsr.Route, tickIndex, -1, out var point))
                {
                    keepCsr.MapWaypoint = point;
                }
                else
                {
                    SubCursors.Remove(keepCsr);
                }
            }
        }

        private GtMapSubCursor CreateSubCursor(GtMapWaypoint mpoint)
        {
            // A new sub-cursor starts in the parent's State. Its handlers are wired here and
            // unwired by the collection handler on removal. Adding it places it on the map when
            // the parent is already added.
            var c = new GtMapSubCursor(mpoint, State);
            c.PropertyChanged += SubCursor_OnPropertyChanged;
            c.OnEventMouseMove += SubCursor_OnEventMouseMove;

            SubCursors.Add(c);

            return c;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!this.mIsDisposed)
            {
                if (disposing)
                {
                    // Dispose managed state (managed objects).
                    RemoveFromMap();
                    // Covers a cursor that was never added, where RemoveFromMap does nothing. The
                    // handler is unsubscribed only afterwards so that these removals still dispose
                    // each sub-cursor.
                    SubCursors.ToList().ForEach(s => SubCursors.Remove(s));

                    SubCursors.CollectionChanged -= SubCursors_CollectionChanged;
                }

                // Set large fields to null.
                this.DataSource = null;
                this.mMapControl = null;
                this.mIsDisposed = true;
            }
        }

        public void SetPlayStateColors(string deviceId, Color[] stateColors)
        {
            // Goes to the shared MapViewModel rather than this cursor's DataSource.
            ViewModelBase.SharedVM.Get<MapViewModel>().SetPlayStateColors(deviceId, stateColors);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public event MouseEventHandler OnEventMouseMove;

        protected void OnPropertyChanged([CallerMemberName]string name = "")
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        void SubCursors_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (GtMapSubCursor c in e.OldItems)
                {
                    c.RemoveFromMap();
                    c.PropertyChanged -= this.SubCursor_OnPropertyChanged;
                    c.OnEventMouseMove -= this.SubCursor_OnEventMouseMove;
                    c.Dispose();
                }
            }

            // New items are placed only while the parent is on a map. Otherwise AddToMap places
            // them later.
            if (e.NewItems != null && IsAdded)
            {
                foreach (GtMapSubCursor c in e.NewItems)
                {
                    c.ZIndex = 65534;
                    c.AddToMap(mMapControl);
                }
            }
        }

        void SubCursor_OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var cursor = (GtMapSubCursor)sender;

            // Only changes made on the sub-cursor itself are passed up. Assigning State or
            // MapWaypoint on the parent then fans the change back out to every sub-cursor.
            if (!IsSelfUpdating)
            {
                if (e.PropertyName == nameof(State))
                {
                    State = cursor.State;
                }
                else if (e.PropertyName == nameof(MapWaypoint))
                {
                    MapWaypoint = cursor.MapWaypoint;
                }
            }
        }

        /// <summary>
        /// Re-raised with the parent as sender, so listeners see this cursor rather than the
        /// sub-cursor.
        /// </summary>
        void SubCursor_OnEventMouseMove(object sender, MouseEventArgs e) => this.OnEventMouseMove?.Invoke(this, e);
    }
}
