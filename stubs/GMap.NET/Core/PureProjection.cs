/*
 * Stand-in for the GMap.NET map control (which no reachable registry serves); it draws no map tiles.
 * Maps geographic points to global pixels of the whole map at a zoom level, and back.
 */
namespace GMap.NET
{
    public abstract class PureProjection
    {
        /// <summary>Metres on the ground covered by one pixel at an integer zoom and a latitude.</summary>
        public abstract double GetGroundResolution(int zoom, double lat);

        internal abstract void FromLatLngToPixel(double lat, double lng, double zoom, out double x, out double y);

        internal abstract PointLatLng FromPixelToLatLng(double x, double y, double zoom);
    }
}
