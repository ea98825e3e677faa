/*
 * Stand-in for the GMap.NET map control (which no reachable registry serves); it draws no map tiles.
 * The tile manager: the stand-in downloads and caches no tiles, so there is nothing to cancel.
 */
namespace GMap.NET
{
    public class GMaps
    {
        public static readonly GMaps Instance = new GMaps();

        private GMaps() { }

        public void CancelTileCaching() { }
    }
}
