/*
 * Kinds of events stored in the Events table (Events.What).
 */
namespace ObreLin.Data
{
    public enum GtEventType
    {
        NONE = 0,
        /// <summary> the device's settings, as GtSettings JSON in Description </summary>
        SETTINGS = 1,
    }
}
