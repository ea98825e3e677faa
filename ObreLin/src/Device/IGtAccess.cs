/*
 * Contract for one logger generation. Open and Close bind it to a USB port, and
 * SetCancellationTokenSource supplies cancellation for later downloads. Each Do* call reports a
 * GtStatus and passes its data through out parameters or the returned tuple.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using ObreLin.Data;
using ObreLin.Utilities;

namespace ObreLin.Device
{
    /// <summary>
    /// Device access of one generation of loggers; <see cref="GtXferAgent"/> runs its blocking Do*
    /// methods off the caller's thread.
    /// </summary>
    internal interface IGtAccess
    {
        GtDevice Device { get; set; }

        bool Open(UsbComPort port);
        void Close(UsbComPort port);
        void SetCancellationTokenSource(CancellationTokenSource src);

        /// <summary>
        /// An implementation that has no raw request channel may return null here and from
        /// CreateRequest.
        /// </summary>
        GtResponse SendRequest(GtRequest request);
        GtRequest CreateRequest(bool cmd, byte[] data, int expectAckLen, int maxRetry);

        GtStatus DoGetDeviceInfo(out GtDeviceInfo info);
        GtStatus DoGetMemoryUsage(out GtMemUsage info);
        GtStatus DoGetAccSensorValue(out Vector3 vector);
        GtStatus DoGetSettings(out GtSettings settings);
        GtStatus DoSetSettings(GtSettings settings);
        GtStatus DoRemoveSettings(bool restart = true);
        GtSettings DefaultSettings();

        /// <summary>
        /// The returned list goes with the status, so it can hold partly downloaded waypoints when
        /// the status is not ERR_NONE.
        /// </summary>
        ValueTask<(GtStatus, List<GtWaypoint>)> DoDownloadAsync(bool removeAfter, IProgress<ProgItem<GtWaypoint>> progress);
        GtStatus DoRemoveRecords(IProgress<ProgItem> progress);
        GtStatus DoReset(IProgress<ProgItem> progress);
        GtStatus DoUnlockDevice(string password);
        GtStatus DoUpdateFirmware(GtFirmware firmware, IProgress<ProgItem> progress);
    }
}
