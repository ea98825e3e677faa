/*
 * Stand-in for the GMap.NET map control (which no reachable registry serves); it draws no map tiles.
 * A point in whole pixels, local to the control or global on the projected map.
 */
namespace GMap.NET
{
    public struct GPoint
    {
        public GPoint(long x, long y)
        {
            X = x;
            Y = y;
        }

        public long X { get; set; }

        public long Y { get; set; }

        public override string ToString() => $"{{X={X}, Y={Y}}}";
    }
}
