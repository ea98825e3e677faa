/*
 * Packages one outgoing device request together with its transfer options. The payload is copied
 * into a new array, so later changes to the caller's buffer do not reach the request. Cancellation
 * is optional: without a token source, IsCanceled stays false and Cancel does nothing.
 */
using System;
using System.Threading;

namespace ObreLin.Device
{
    public class GtRequest
    {
        public const int TIMEOUT_INFINITE = -1;
        public const int DEFAULT_RX_TIMEOUT = 2000;
        public const int DEFAULT_TX_TIMEOUT = 2000;
        public const int DEFAULT_REQ_TIMEOUT = 3000;

        public readonly byte[] Data;
        public readonly int MaxPacketLength;
        public int ExpectedAckLength;
        public int MinExpectedAckLength;
        public int MaxRetryTimes;
        public int ResponseDelayMs;
        /// <summary>
        /// Starts at DEFAULT_REQ_TIMEOUT; neither constructor changes it.
        /// </summary>
        public int Timeout = DEFAULT_REQ_TIMEOUT;
        public bool IsIgnoreCheck;
        public bool IsNoAckPreamble;
        public bool IsNoAckExpected;
        public readonly CancellationTokenSource CancellationTokenSource;

        public GtRequest(byte[] data, int maxPktLen, int expectAckLen = -1, int maxRetry = 3, CancellationTokenSource cancelSource = null)
            : this(data, 0, data.Length, maxPktLen, expectAckLen, maxRetry, cancelSource)
        { }

        public GtRequest(byte[] data, int offset, int length, int maxPktLen, int expectAckLen = -1, int maxRetry = 3, CancellationTokenSource cancelSource = null)
        {
            // The copy is clipped to the bytes available after offset; for example, a 10-byte
            // array with offset 4 and length 10 copies 6 bytes.
            var theLen = Math.Min(data.Length - offset, length);
            Data = new byte[theLen];
            Array.Copy(data, offset, Data, 0, theLen);
            MaxPacketLength = maxPktLen;
            MaxRetryTimes = maxRetry;
            // The default of -1 is stored as given; this class does not interpret it.
            ExpectedAckLength = expectAckLen;
            CancellationTokenSource = cancelSource;
        }

        public bool IsCanceled => CancellationTokenSource?.IsCancellationRequested ?? false;

        public void Cancel()
        {
            CancellationTokenSource?.Cancel();
        }
    }
}
