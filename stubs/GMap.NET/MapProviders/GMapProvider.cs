/*
 * Stand-in for the GMap.NET map control (which no reachable registry serves); it draws no map tiles.
 * A map source. Every provider here uses the web Mercator projection; none downloads tiles, so a
 * provider only names the map that the control labels.
 */
using GMap.NET.Projections;

namespace GMap.NET.MapProviders
{
    public abstract class GMapProvider
    {
        private readonly string mName;

        protected GMapProvider(string name)
        {
            mName = name;
        }

        public PureProjection Projection => MercatorProjection.Instance;

        public override string ToString() => mName;
    }

    public sealed class BingMap : GMapProvider
    {
        public static readonly BingMap Instance = new BingMap();

        private BingMap() : base("Bing Map") { }
    }

    public sealed class BingHybridMap : GMapProvider
    {
        public static readonly BingHybridMap Instance = new BingHybridMap();

        private BingHybridMap() : base("Bing Hybrid Map") { }
    }

    public sealed class GoogleMap : GMapProvider
    {
        public static readonly GoogleMap Instance = new GoogleMap();

        private GoogleMap() : base("Google Map") { }
    }

    public sealed class GoogleTerrainMap : GMapProvider
    {
        public static readonly GoogleTerrainMap Instance = new GoogleTerrainMap();

        private GoogleTerrainMap() : base("Google Terrain Map") { }
    }

    public sealed class GoogleHybridMap : GMapProvider
    {
        public static readonly GoogleHybridMap Instance = new GoogleHybridMap();

        private GoogleHybridMap() : base("Google Hybrid Map") { }
    }
}
