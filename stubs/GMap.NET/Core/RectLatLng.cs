/*
 * Stand-in for the GMap.NET map control (which no reachable registry serves); it draws no map tiles.
 * A geographic rectangle: Lat/Lng is its top-left (north-west) corner, HeightLat runs south and
 * WidthLng runs east. A rectangle that was never assigned is Empty.
 */
namespace GMap.NET
{
    public struct RectLatLng
    {
        public static readonly RectLatLng Empty = new RectLatLng();

        private bool mNotEmpty;

        public RectLatLng(double lat, double lng, double widthLng, double heightLat)
        {
            Lat = lat;
            Lng = lng;
            WidthLng = widthLng;
            HeightLat = heightLat;
            mNotEmpty = true;
        }

        public static RectLatLng FromLTRB(double leftLng, double topLat, double rightLng, double bottomLat) =>
            new RectLatLng(topLat, leftLng, rightLng - leftLng, topLat - bottomLat);

        public double Lat { get; }

        public double Lng { get; }

        public double WidthLng { get; }

        public double HeightLat { get; }

        public bool IsEmpty => !mNotEmpty;

        public double Left => Lng;

        public double Top => Lat;

        public double Right => Lng + WidthLng;

        public double Bottom => Lat - HeightLat;

        /// <summary>True when <paramref name="rect"/> lies wholly inside this rectangle.</summary>
        public bool Contains(RectLatLng rect) =>
            rect.Left >= Left && rect.Right <= Right && rect.Top <= Top && rect.Bottom >= Bottom;

        public override string ToString() => $"{{Left={Left}, Top={Top}, Right={Right}, Bottom={Bottom}}}";
    }
}
