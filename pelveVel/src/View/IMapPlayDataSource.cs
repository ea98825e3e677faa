/*
 * Supplies routes on a timeline of discrete ticks: timestamps map to tick granularity, each tick
 * index yields its waypoints, and lookups find a waypoint's tick or a matching waypoint.
 */
using System.Collections.Generic;
using ObreLin.Data;

namespace pelveVel.View
{
    public interface IMapPlayDataSource
    {
        IEnumerable<GtMapRoute> Routes { get; }

        int TimelineGrainUnit { get; }
        int TimelineTickCount { get; }

        long ToTimelineTickGranularity(long timestamp);
        GtMapWaypoint[] GetDataAtTimelineTick(int index);

        int GetTimelineTickIndex(GtMapWaypoint point);
        bool FindWaypoint(GtWaypoint point, out GtMapWaypoint tlPoint);
        bool FindWaypointNear(GtWaypoint point, GtMapRoute route, int atTickIndex, int offset, out GtMapWaypoint tlPoint);
    }
}
