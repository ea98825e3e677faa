using System.Runtime.InteropServices;

namespace ObreLin.Device.v2
{
    /// <summary>
    /// One log record (record type 0x000C): the RTC when it was written, then a few position entries.
    /// Erased (0xFF) entries are unused.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct SRecordData
    {
        internal const int ENTRIES_PER_RECORD = 4;

        /// <summary> Low nibble of <see cref="SPosition.cMessageType"/>. </summary>
        internal enum TypeFlagL4 : byte
        {
            REC_TAG_NONE = 0,
            REC_TAG_START = 1,
            REC_TAG_STOP = 2,
            REC_TAG_PUSH2LOG = 3,
            REC_TAG_SCHD_START = 4,
            REC_TAG_SCHD_STOP = 5,
            REC_TAG_BOOT = 6,
        }

        internal ushort u16RecType;
        internal ushort u16RtcH; // RTC ticks (1/32768 s), high 16 bits
        internal uint u32RtcL;   // RTC ticks, low 32 bits

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = ENTRIES_PER_RECORD, ArraySubType = UnmanagedType.Struct)]
        internal SPosition[] pos;

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct SPosition
        {
            // bit7: not a position, bit6: no fix, bits 0-3: TypeFlagL4
            internal byte cMessageType;
            // satellites in view (high nibble), satellites over the signal threshold (low nibble)
            internal byte cMSVs_QCN;
            // year - 2000
            internal byte cYY;
            // month (low nibble), battery level / 10 (high nibble)
            internal byte cMM;
            // day (5 bits), hour (5 bits), minute (6 bits)
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            internal byte[] cDDHHMM;
            // milliseconds of the minute
            internal ushort u16UTCSecond;
            internal int i32Latitude;  // degrees x 1e7
            internal int i32Longitude; // degrees x 1e7
            internal int i32Altitude;  // metres x 100
            internal ushort u16Speed;  // m/s x 100
            internal ushort u16Course; // degrees x 100
            internal ushort u16EHPE;   // metres x 10
        }
    }
}
