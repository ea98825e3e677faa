using System.Runtime.InteropServices;

namespace ObreLin.Device.g2s
{
    /// <summary>
    /// Schedule parameter table, kept in the sector after MY_CONF_T: one entry per 15 minutes
    /// of the week (7 x 24 x 4), in the same order as the schedule bits.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct MY_SCH_TAB_T
    {
        internal const int SCH_PARAM_COUNT = 7 * 24 * 4;
        internal const uint SCH_VALID_TAG = 0x20220712u;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SCH_PARAM_COUNT, ArraySubType = UnmanagedType.Struct)]
        internal MY_SCH_PARAM_T[] u16ScheduleParameter;

        internal uint u32ValidTag; // see SCH_VALID_TAG

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct MY_SCH_PARAM_T
        {
            internal uint u32LogInterval; // log interval (seconds) in this quarter hour
            internal byte u8BtAdvInterval; // BLE advertising interval in this quarter hour

            /// <summary> Not written (erased flash) or never set. </summary>
            internal bool IsEmpty => u32LogInterval == 0 || u32LogInterval == uint.MaxValue;
        }
    }
}
