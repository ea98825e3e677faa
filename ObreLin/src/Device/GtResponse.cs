/*
 * Holds a request's result status and a buffer sized to the expected reply length.
 */
namespace ObreLin.Device
{
    public class GtResponse
    {
        public GtStatus Status;
        public readonly byte[] Data;
        public int Length;
        public int ExpectedLength;

        public GtResponse(int expLen)
        {
            ExpectedLength = expLen;
            Data = new byte[expLen];
        }
    }
}
