using System.Runtime.InteropServices;
using ObreLin.Utilities;

namespace ObreLin.Device.v1
{
    /// <summary>
    /// A command that the logger hands to its GPS receiver at start-up (80 bytes): cData[0] is the
    /// length of the command that follows, 0 = none.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct SSiRFCmd
    {
        internal const int DATA_SIZE = 80;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = DATA_SIZE)]
        internal byte[] cData;

        private const byte GPS_FACTORY_RESET = 0x80;
        private const byte GPS_POWER_MODE = 0x97;
        private const byte GPS_MOTION_DETECT = 0xA6;

        /// <summary> Cold start of the receiver with its stored data cleared. </summary>
        internal void InitFactoryReset() => Set(GPS_FACTORY_RESET, 0x01);

        /// <summary> Power mode: duty-cycled (trickle) or full power; no command when off. </summary>
        internal void InitTricklePower(bool enabled)
        {
            if (enabled)
                Set(GPS_POWER_MODE, 0x01, 200 >> 8, 200 & 0xFF);
            else
                (cData ??= new byte[DATA_SIZE]).Fill((byte)0);
        }

        internal void InitMotionDetection() => Set(GPS_MOTION_DETECT, 0x01);

        private void Set(params byte[] command)
        {
            cData ??= new byte[DATA_SIZE];
            cData.Fill((byte)0);
            cData[0] = (byte)command.Length;
            command.CopyTo(cData, 1);
        }
    }
}
