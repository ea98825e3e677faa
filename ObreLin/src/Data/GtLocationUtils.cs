/*
 * Geodesy helpers: great-circle distance and coordinate text.
 */
using System;
using System.Globalization;

namespace ObreLin.Data
{
    public enum GtCoordFormat
    {
        /// <summary> degrees:minutes:seconds </summary>
        DMS,
    }

    public static class GtLocationUtils
    {
        private const double EARTH_RADIUS = 6371008.8;  // m, mean radius

        /// <summary> Haversine distance in metres </summary>
        public static double Distance(double lat1, double lon1, double lat2, double lon2)
        {
            double rad(double deg) => deg * Math.PI / 180;
            var dLat = rad(lat2 - lat1);
            var dLon = rad(lon2 - lon1);
            var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                    Math.Cos(rad(lat1)) * Math.Cos(rad(lat2)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            return 2 * EARTH_RADIUS * Math.Asin(Math.Min(1, Math.Sqrt(a)));
        }

        /// <summary> "25:2:2.27" (degrees:minutes:seconds), the sign kept on the degrees </summary>
        public static string ToCoordString(double value, GtCoordFormat format)
        {
            var v = Math.Abs(value);
            var deg = Math.Floor(v);
            var min = Math.Floor((v - deg) * 60);
            var sec = ((v - deg) * 60 - min) * 60;
            return string.Format(CultureInfo.InvariantCulture, "{0}{1}:{2}:{3:0.00}", value < 0 ? "-" : "", deg, min, sec);
        }
    }
}
