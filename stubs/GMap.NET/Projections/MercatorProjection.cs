/*
 * Stand-in for the GMap.NET map control (which no reachable registry serves); it draws no map tiles.
 * Spherical (web) Mercator on 256-pixel tiles: the whole map is 256 * 2^zoom pixels square, with
 * (0, 0) at 180°W and the northern limit of about 85.0511°.
 */
using System;

namespace GMap.NET.Projections
{
    public class MercatorProjection : PureProjection
    {
        public static readonly MercatorProjection Instance = new MercatorProjection();

        private const double EARTH_RADIUS = 6378137;   // metres, WGS84 semi-major axis;
        private const double TILE_SIZE = 256;
        private const double MAX_LAT = 85.05112878;
        private const double MAX_LNG = 180;

        private static double MapSize(double zoom) => TILE_SIZE * Math.Pow(2, zoom);

        public override double GetGroundResolution(int zoom, double lat)
        {
            lat = Clip(lat, -MAX_LAT, MAX_LAT);
            return Math.Cos(lat * Math.PI / 180) * 2 * Math.PI * EARTH_RADIUS / MapSize(zoom);
        }

        internal override void FromLatLngToPixel(double lat, double lng, double zoom, out double x, out double y)
        {
            lat = Clip(lat, -MAX_LAT, MAX_LAT);
            lng = Clip(lng, -MAX_LNG, MAX_LNG);
            double size = MapSize(zoom);
            double sinLat = Math.Sin(lat * Math.PI / 180);
            x = (lng + 180) / 360 * size;
            y = (0.5 - Math.Log((1 + sinLat) / (1 - sinLat)) / (4 * Math.PI)) * size;
        }

        internal override PointLatLng FromPixelToLatLng(double x, double y, double zoom)
        {
            double size = MapSize(zoom);
            double lng = x / size * 360 - 180;
            double lat = 90 - 360 * Math.Atan(Math.Exp((y / size - 0.5) * 2 * Math.PI)) / Math.PI;
            return new PointLatLng(Clip(lat, -MAX_LAT, MAX_LAT), Clip(lng, -MAX_LNG, MAX_LNG));
        }

        private static double Clip(double value, double min, double max) => Math.Min(Math.Max(value, min), max);
    }
}
