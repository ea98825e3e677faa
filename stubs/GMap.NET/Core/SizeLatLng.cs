/*
 * Stand-in for the GMap.NET map control (which no reachable registry serves); it draws no map tiles.
 * A geographic extent in degrees: HeightLat along the meridian, WidthLng along the parallel.
 */
namespace GMap.NET
{
    public struct SizeLatLng
    {
        public SizeLatLng(double heightLat, double widthLng)
        {
            HeightLat = heightLat;
            WidthLng = widthLng;
        }

        public double HeightLat { get; set; }

        public double WidthLng { get; set; }
    }
}
