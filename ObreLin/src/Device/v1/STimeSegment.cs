using System.Net;
using System.Runtime.InteropServices;

namespace ObreLin.Device.v1
{
    /// <summary>
    /// One logging period of a day in <see cref="SFlashCommand"/> (16 bytes). Start equal to stop
    /// means the period is unused; the 16-bit values are stored big-endian.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct STimeSegment
    {
        internal byte cStartHour;
        internal byte cStartMinute;
        internal byte cStopHour;
        internal byte cStopMinute;
        internal ushort wSleepTime;      // log interval - 1 (seconds)
        internal byte cVSleepTime;       // log interval - 1 when over wVelocityScale
        internal ushort wVelocityScale;  // speed that switches to cVSleepTime, 0 = off
        internal byte cKeepPowerTime;    // 5 = GPS sleeps between fixes (sleep algorithm)
        internal byte cIncMotionTimeH;   // time to wait for motion (seconds), high byte
        internal byte cIncMotionTimeL;   // low byte
        internal byte MaxNoGCount;       // fixes to try before giving up
        internal byte FlashHours;        // hours between flash maintenance
        internal byte GSensorOnCmd;      // 8 = motion sensor on
        internal byte cReserved;

        internal const byte KEEP_POWER_SLEEP = 5;
        internal const byte GSENSOR_ON = 8;
        private const int DEFAULT_INTERVAL = 5;

        internal void Initialize(GtModel model, int fwVer, bool bSleepAlgorithm, bool bMotionDetect)
        {
            cStartHour = cStartMinute = cStopHour = cStopMinute = 0;
            wSleepTime = (ushort)IPAddress.HostToNetworkOrder((short)(DEFAULT_INTERVAL - 1));
            cVSleepTime = 0;
            wVelocityScale = 0;
            cKeepPowerTime = bSleepAlgorithm ? KEEP_POWER_SLEEP : (byte)0;
            cIncMotionTimeH = (byte)((DEFAULT_INTERVAL * 3) >> 8);
            cIncMotionTimeL = (byte)(DEFAULT_INTERVAL * 3);
            MaxNoGCount = (byte)(120 / DEFAULT_INTERVAL + 2);
            FlashHours = (byte)(model == GtModel.GT200 || model == GtModel.GT200e_GT300 || model == GtModel.GT600 ? 24 : 12);
            GSensorOnCmd = bMotionDetect ? GSENSOR_ON : (byte)0;
            cReserved = 0;
        }
    }
}
