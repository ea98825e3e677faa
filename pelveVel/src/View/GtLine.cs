/*
 * Holds the data for one drawn route segment. Each vertex pairs a waypoint with its geographic
 * point and its pixel point on the map. A line caches the solid, dashed or step pieces built from
 * those pixel points. The cache counts as empty until any piece list has items, so assigning
 * default forces a rebuild.
 */
using GMap.NET;
using GMap.NET.WindowsPresentation;
using ObreLin;
using ObreLin.Data;
using ObreLin.Utilities;
using pelveVel.Utils;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;

namespace pelveVel.View
{
    internal struct GtVertex
    {
        public GtWaypoint Waypoint;
        public PointLatLng GeoPoint;
        public Point GdiPoint;

        /// <summary>
        /// Compares vertices by pixel position only, so vertices that project onto the same screen
        /// point count as equal however far apart their waypoints are in time.
        /// </summary>
        public static readonly IEqualityComparer<GtVertex> GdiPointEqualityComparer = ProjectionEqualityComparer.Create<GtVertex, Point>(d => d.GdiPoint);
    }

    class GtLine
    {
        public GtVertex[] Points;
        public Compos ComposParts;

        public struct Compos
        {
            public IReadOnlyList<IReadOnlyList<Point>> SolidLines;
            public IReadOnlyList<IReadOnlyList<Point>> DashLines;
            public IReadOnlyList<Point> StepPoints;
            public bool IsValid() => this.SolidLines?.Any() == true || this.DashLines?.Any() == true || this.StepPoints?.Any() == true;
        }
    }
}
