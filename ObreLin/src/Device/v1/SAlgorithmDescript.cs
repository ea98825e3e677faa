/*
 * Lays out four time segments in a packed block for marshalling. Initialize hands the model,
 * firmware version and the sleep-algorithm and motion-detection switches to each segment it
 * covers.
 */
using System.Runtime.InteropServices;

namespace ObreLin.Device.v1
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct SAlgorithmDescript
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4, ArraySubType = UnmanagedType.Struct)]
        internal STimeSegment[] TimeSegment;

        internal void Initialize(GtModel model, int fwVer, bool bSleepAlgorithm, bool bMotionDetect)
        {
            // GTPT, GTDT and GTDTs initialize only segments 0 and 1, while every other model
            // initializes all four.
            int num = ((model == GtModel.GTPT || model == GtModel.GTDT || model == GtModel.GTDTs) ? 2 : 4);
            for (int i = 0; i < num; i++)
            {
                TimeSegment[i].Initialize(model, fwVer, bSleepAlgorithm, bMotionDetect);
            }
        }
    }
}
