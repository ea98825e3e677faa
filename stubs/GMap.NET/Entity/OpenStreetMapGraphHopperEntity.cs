/*
 * Stand-in for the GMap.NET map control (which no reachable registry serves); it draws no map tiles.
 * Named by a `using static` that imports nothing from it, so it holds no members (and must hold no
 * nested types, which that directive would import).
 */
namespace GMap.NET.Entity
{
    public static class OpenStreetMapGraphHopperEntity
    {
    }
}
