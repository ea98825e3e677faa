/*
 * Stand-in for the GMap.NET map control (which no reachable registry serves); it draws no map tiles.
 * Event types of the map control.
 */
namespace GMap.NET
{
    public delegate void PositionChanged(PointLatLng point);

    public delegate void MapZoomChanged();

    /// <summary>Raised when the view has been (re)drawn; the stand-in loads no tiles, so the time is 0.</summary>
    public delegate void TileLoadComplete(long elapsedMilliseconds);
}
