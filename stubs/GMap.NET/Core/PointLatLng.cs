/*
 * Stand-in for the GMap.NET map control (which no reachable registry serves); it draws no map tiles.
 * A geographic point in degrees. A point that was never assigned is Empty; (0, 0) set on purpose is not.
 */
using System.Globalization;

namespace GMap.NET
{
    public struct PointLatLng
    {
        public static readonly PointLatLng Empty = new PointLatLng();

        private double mLat;
        private double mLng;
        private bool mNotEmpty;

        public PointLatLng(double lat, double lng)
        {
            mLat = lat;
            mLng = lng;
            mNotEmpty = true;
        }

        public bool IsEmpty => !mNotEmpty;

        public double Lat
        {
            get => mLat;
            set { mLat = value; mNotEmpty = true; }
        }

        public double Lng
        {
            get => mLng;
            set { mLng = value; mNotEmpty = true; }
        }

        /// <summary>Moves the point by a size: down (south) by HeightLat and right (east) by WidthLng.</summary>
        public static PointLatLng operator +(PointLatLng pt, SizeLatLng sz) => new PointLatLng(pt.Lat - sz.HeightLat, pt.Lng + sz.WidthLng);

        public static bool operator ==(PointLatLng a, PointLatLng b) => a.Lat == b.Lat && a.Lng == b.Lng;

        public static bool operator !=(PointLatLng a, PointLatLng b) => !(a == b);

        public override bool Equals(object obj) => obj is PointLatLng other && this == other;

        public override int GetHashCode() => mLat.GetHashCode() ^ (mLng.GetHashCode() * 397);

        public override string ToString() =>
            string.Format(CultureInfo.CurrentCulture, "{{Lat={0}, Lng={1}}}", mLat, mLng);
    }
}
