/*
 * Holds a route as a sequence of waypoints, or only as a summary (time range, count, distance)
 * when it was built without points. Most values are worked out from Waypoints on first read and
 * cached in the m* fields. Assigning Waypoints clears those caches, and it also clears the stored
 * time range unless the summary constructor asked to keep it. A stored value takes precedence over
 * a derived one: a non-zero timestamp, a non-default local time, a non-NaN distance, a count other
 * than -1 or flags that have a value. AddWaypoints merges points by GtWaypoint equality (device
 * row and timestamp) and keeps them sorted by time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ObreLin.Utilities;


namespace ObreLin.Data
{
    public class GtRoute
    {
        /// <summary>
        /// NaN means the distance has not been computed; the Distance getter fills it on first
        /// read.
        /// </summary>
        private double                      mDistance = double.NaN;
        private GtDeviceInfo                mDeviceInfo;
        private GtWaypoint[]                mNormalStWaypoints;
        private IEnumerable<GtWaypoint>     mWaypoints;
        /// <summary>
        /// -1 means the points have not been counted yet.
        /// </summary>
        private int                         mWaypointCount = -1;
        private GtWaypointFlag?             mFirstWaypointFlags;
        private GtWaypointFlag?             mLastWaypointFlags;
        private DateTimeOffset              mStartFixedLocalTime, mEndFixedLocalTime;
        private long                        mStartTimestamp, mEndTimestamp;
        /// <summary>
        /// Set only by the summary constructor's keepTime and cleared by ResetTimeRange. While it
        /// is true, assigning Waypoints keeps the stored start and end timestamps.
        /// </summary>
        private bool                        mIsKeepTimeRange;

        //----------

        public bool IsEmpty => !(Waypoints?.Any() ?? false);
        public string DateGroupID { get; }

        /// <summary>
        /// Uses the stored timestamp when it is non-zero, otherwise the first point in sequence
        /// order, otherwise default(DateTime). The first point is the earliest only if the points
        /// are sorted by time, as AddWaypoints leaves them.
        /// </summary>
        public DateTime StartTime
        {
            get
            {
                if (mStartTimestamp != 0)
                    return DateTimeOffset.FromUnixTimeMilliseconds(mStartTimestamp).UtcDateTime;

                return mWaypoints?.Any() ?? false 
                        ? mWaypoints.First().Time
                        : default;
            }
        }

        public DateTime EndTime
        {
            get
            {
                if (mEndTimestamp != 0)
                    return DateTimeOffset.FromUnixTimeMilliseconds(mEndTimestamp).UtcDateTime;

                return mWaypoints?.Any() ?? false 
                        ? mWaypoints.Last().Time
                        : default;
            }
        }

        /// <summary>
        /// The stored value wins unless it is default; otherwise this is the first point's local
        /// time.
        /// </summary>
        public DateTimeOffset StartFixedLocalTime
        {
            get
            {
                if (mStartFixedLocalTime != default)
                    return mStartFixedLocalTime;

                return mWaypoints?.Any() ?? false 
                        ? mWaypoints.First().FixedLocalTime
                        : default;
            }
            internal set => mStartFixedLocalTime = value;
        }

        public DateTimeOffset EndFixedLocalTime
        {
            get
            {
                if (mEndFixedLocalTime != default)
                    return mEndFixedLocalTime;

                return mWaypoints?.Any() ?? false 
                        ? mWaypoints.Last().FixedLocalTime
                        : default;
            }
            internal set => mEndFixedLocalTime = value;
        }

        /// <summary>
        /// Unlike StartTime, this returns 0 rather than a default date when there is no stored
        /// value and no points.
        /// </summary>
        public long StartTimestamp
        {
            get
            {
                if (mStartTimestamp == 0 && (mWaypoints?.Any() ?? false))
                    return mWaypoints.First().Timestamp;

                return mStartTimestamp;
            }
            set => mStartTimestamp = value;
        }

        public long EndTimestamp
        {
            get
            {
                if (mEndTimestamp == 0 && (mWaypoints?.Any() ?? false))
                    return mWaypoints.Last().Timestamp;

                return mEndTimestamp;
            }
            set => mEndTimestamp = value;
        }
        /// <summary>
        /// Stays -1 until the summary constructor sets it or an assigned sequence supplies it from
        /// its first point.
        /// </summary>
        public long SessionID { get; private set; } = -1;
        public GtDeviceInfo DeviceInfo
        {
            // When no owner was given, this falls back to the first point's Owner, which
            // CreateFrom does not fill in.
            get => mDeviceInfo ?? (mDeviceInfo = mWaypoints?.FirstOrDefault()?.Owner);
            private set => mDeviceInfo = value;
        }

        /// <summary>
        /// Adds up the great-circle distances between consecutive non-hidden points, so a hidden
        /// point between A and C is skipped and A to C is measured directly. Example: visible
        /// points 100 m and then 250 m apart give 350. The result is cached until Waypoints is
        /// assigned again.
        /// </summary>
        public double Distance
        {
            get
            {
                if (!double.IsNaN(mDistance))
                    return mDistance;

                var dist = 0d;
                if (mWaypoints != null)
                {
                    GtWaypoint prev = null;
                    foreach (var curr in NormalWaypoints)
                    {
                        // On the first point prev is null, so that point adds 0.
                        dist += prev?.DistanceTo(curr) ?? 0;
                        prev = curr;
                    }
                }
                return mDistance = dist;
            }
            set => mDistance = value;
        }
        
        /// <summary>
        /// Null when Waypoints is null. The filter runs again on every enumeration.
        /// </summary>
        public IEnumerable<GtWaypoint> NormalWaypoints => Waypoints?.Where(p => !p.IsHidden);

        public GtWaypoint[] NormalStaticWaypoints
        {
            // The snapshot array is built once. Only assigning Waypoints or this setter replaces
            // it; changes made to the underlying sequence do not.
            get => mNormalStWaypoints ?? (mNormalStWaypoints = NormalWaypoints?.ToArray() ?? Array.Empty<GtWaypoint>());
            set => mNormalStWaypoints = value;
        }

        public IEnumerable<GtWaypoint> Waypoints
        {
            get => mWaypoints;
            set
            {
                mWaypoints = value;
                mDeviceInfo = null;
                mDistance = double.NaN;
                mWaypointCount = -1;
                mNormalStWaypoints = null;
                // The value must not be null. An empty sequence keeps the previous SessionID.
                SessionID = value.FirstOrDefault()?.SessionID ?? SessionID;

                // Without the keep flag, the stored range is dropped so the getters derive it from
                // the new points.
                if (!mIsKeepTimeRange)
                    mStartTimestamp = mEndTimestamp = 0;
            }
        }

        public int WaypointCount 
        {
            // Counts once and caches the result; Count() enumerates the whole sequence when it is
            // lazy.
            get => mWaypointCount == -1 ? (mWaypointCount = mWaypoints?.Count() ?? 0) : mWaypointCount;
            set => mWaypointCount = value;
        }

        public GtWaypointFlag? FirstWaypointFlags
        {
            // The first point's Flags apply unless flags were set explicitly.
            get => !mFirstWaypointFlags.HasValue && (mWaypoints?.Any() ?? false) ? mWaypoints.First().Flags : mFirstWaypointFlags;
            set => mFirstWaypointFlags = value;
        }

        public GtWaypointFlag? LastWaypointFlags
        {
            get => !mLastWaypointFlags.HasValue && (mWaypoints?.Any() ?? false) ? mWaypoints.Last().Flags : mLastWaypointFlags;
            set => mLastWaypointFlags = value;
        }

        public object Tag { get; set; }

        public GtRoute(IEnumerable<GtWaypoint> points, GtDeviceInfo owner = null)
        {
            Waypoints = points;
            // The owner is assigned after the points because assigning Waypoints clears
            // mDeviceInfo. Passing a null owner leaves the getter to fall back to the first point.
            DeviceInfo = owner;
        }

        /// <summary>
        /// Builds a summary route without points, so IsEmpty is true and every getter returns the
        /// values stored here. DateGroupID is set only by this constructor and stays null on the
        /// other.
        /// </summary>
        public GtRoute(GtDeviceInfo owner, string dateGroup, long sessID, long startTimestamp, long endTimestamp,
                       int pointCount, double distance, bool keepTime = true)
        {
            DeviceInfo       = owner;
            DateGroupID      = dateGroup ?? "";
            SessionID        = sessID;
            
            StartTimestamp   = startTimestamp;
            EndTimestamp     = endTimestamp;
            WaypointCount    = pointCount;
            Distance         = distance;
            // Set last; the setters above do not read it. It decides whether a later assignment of
            // Waypoints keeps this time range.
            mIsKeepTimeRange = keepTime;
        }

        /// <summary>
        /// Distinct keeps the first of any equal pair, so an existing point wins over a new one
        /// with the same device row and timestamp. OrderBy is stable. Example: existing points at
        /// t=1000 and t=2000 plus new points at 2000 and 1500 give 1000, 1500, 2000, where the 2000
        /// point comes from the existing list.
        /// </summary>
        public void AddWaypoints(IEnumerable<GtWaypoint> points)
        {
            var newList = Waypoints != null ? new List<GtWaypoint>(Waypoints) : new List<GtWaypoint>();

            newList.AddRange(points);

            Waypoints = newList.Distinct().OrderBy(w => w.Timestamp).ToList();
        }

        /// <summary>
        /// Does nothing on an empty route. Otherwise it clears the stored timestamps and flags so
        /// they are derived from the points, and stops keeping the range on later assignments.
        /// Stored local times are left unchanged.
        /// </summary>
        public void ResetTimeRange()
        {
            if (!IsEmpty)
            {
                mIsKeepTimeRange = false;
                StartTimestamp = EndTimestamp = 0;
                FirstWaypointFlags = LastWaypointFlags = default;
            }
        }

        /// <summary>
        ///     Get string representation of current object for debugging purpose.
        /// </summary>
        public override string ToString()
        {
            // Reading Distance and WaypointCount here may compute and cache them.
            return $"{{SessID={SessionID}, DateGroup={DateGroupID}, StartTime={StartTime}, EndTime={EndTime}, " +
                   $"Count={WaypointCount}, Distance={Distance}, IsEmpty={IsEmpty}}}";
        }
    }
}
