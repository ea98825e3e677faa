/*
 * How the database file fits this SDK (GtDbManager.Compatibility).
 */
namespace ObreLin.Data
{
    /// <summary> How the database file fits this SDK (GtDbManager.Compatibility) </summary>
    public enum GtCompatibility
    {
        UNKNOWN,
        NORMAL,
        /// <summary> an older database, to be migrated </summary>
        DATA_UPGRADABLE,
        /// <summary> a newer database, made by a newer SDK </summary>
        APPL_UPGRADABLE,
    }
}
