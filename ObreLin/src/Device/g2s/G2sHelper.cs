/*
 * Converts a schedule parameter record into a settings variation.
 */
using System;
using static ObreLin.Device.g2s.MY_SCH_TAB_T;

namespace ObreLin.Device.g2s
{
    internal static class G2sHelper
    {
        internal static GtSettings.SchVariation ToSchVariation(this MY_SCH_PARAM_T src, bool forGpsSch, GtSettings.SchVariation defValue = default(GtSettings.SchVariation))
        {
            // Picks the GPS log interval or the BT advertising interval. A non-empty record gets
            // at least 1 (0 becomes 1); an empty one returns defValue.
            int interval = (int)(forGpsSch ? src.u32LogInterval : src.u8BtAdvInterval);
            return !src.IsEmpty ? new GtSettings.SchVariation { Interval = Math.Max(interval, 1) } : defValue;
        }
    }
}
