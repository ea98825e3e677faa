/*
 * Defines play states and a map cursor contract: the cursor attaches to and detaches from a GMap
 * control, holds a waypoint and raises property and mouse-move notifications.
 */
using GMap.NET.WindowsPresentation;
using System.ComponentModel;
using System.Windows.Input;

namespace pelveVel.View
{
    public enum PlayState
    {
        STOP,
        PAUSED,
        PLAYING,
    }

    public interface IMapPlayCursor : INotifyPropertyChanged
    {
        event MouseEventHandler OnEventMouseMove;

        bool IsAdded { get; }
        PlayState State { get; set; }
        GtMapWaypoint MapWaypoint { get; set; }

        void AddToMap(GMapControl gMap);
        void RemoveFromMap();
        void ToggleState();
    }
}
