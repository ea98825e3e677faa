using GMap.NET;
using System;
using System.Linq;

namespace pelveVel.View
{
    // GtMapTypes
    using GtWaypoint = ObreLin.Data.GtWaypoint;

    #region Wrapped Types
    public struct GtMapWaypoint : IEquatable<GtMapWaypoint>
    {
        private GtWaypoint mWaypoint;

        public GtWaypoint Waypoint
        {
            get => mWaypoint;
            set {
                if (value != null && Container?.Waypoints.Contains(value) != false)
                {
                    mWaypoint = value;
                }
            }
        }

        /// <summary>
        /// A container that holds this waypoint and provides access to other waypoints.
        /// </summary>
        public GtMapRoute Container { get; }

        /// <summary>
        /// Raw time of waypoint, it is at millisec level.
        /// </summary>
        public long Timestamp => mWaypoint?.Timestamp ?? 0;

        /// <summary>
        /// Timestamp divided by a granularity (1000 by default).
        /// This gives us a rough timestamp to compare two waypoints, if
        /// the rough timestamp of two waypoints are the same, we can assert that they are
        /// from the same timestamp.
        /// </summary>
        public long TimestampRough { get; internal set; }

        public DateTimeOffset FixedLocalTime => mWaypoint?.FixedLocalTime ?? new DateTimeOffset();

        public PointLatLng Position => GtMapHelps.toPointLatLng(Waypoint);
        
        public bool IsEmpty => mWaypoint == null;

        public GtMapWaypoint(GtWaypoint wpoint, GtMapRoute container = null, long roughTs = 0)
        {
            this.mWaypoint = wpoint;
            this.Container = container;
            this.TimestampRough = roughTs > 0 ? roughTs : GtMapExtersion.GetRoughTimestamp(wpoint);
        }

        public override bool Equals(object obj)
        {
            if (obj is GtMapWaypoint)
            {
                var other = (GtMapWaypoint)obj;
                return Equals(other);
            }
            return false;
        }

        public bool Equals(GtMapWaypoint other)
        {
            var w1 = Waypoint;
            var c1 = Container;
            var w2 = other.Waypoint;
            var c2 = other.Container;
            return w1 == w2 && c1 == c2;
        }

        public override int GetHashCode()
        {
            return (Waypoint, Container).GetHashCode();
        }

        public static bool operator ==(GtMapWaypoint left, GtMapWaypoint right) => left.Equals(right);
        
        public static bool operator !=(GtMapWaypoint left, GtMapWaypoint right) => !left.Equals(right);
    }
    #endregion // Wrapped Types


    public static class GtMapExtersion
    {
        public static long GetRoughTimestamp(this GtWaypoint wpoint, int granularity = 1000) 
            => wpoint.Timestamp / granularity;
        public static long GetRoughTimestamp(this GtMapWaypoint wpoint, int granularity = 1000) 
            => wpoint.Waypoint.GetRoughTimestamp(granularity);
    }
}
