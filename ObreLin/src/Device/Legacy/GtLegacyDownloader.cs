/*
 * Downloads point records from a legacy device through a native reader and turns them into stored
 * waypoints. StartDownloadAsync starts two long-running tasks that share one concurrent queue.
 * DownloadRecords starts the native read and then waits on an end event. OnDeviceMessage enqueues
 * each progress callback, and ParseRecordQueue drains the queue, converts and batches points into
 * the database, and sets the end event when an end or error item arrives. The parser stamps
 * mProgTimestamp after each ordinary item, and the waiter checks that stamp to stop a stalled
 * download. Both tasks write LastStatus, which is returned with Waypoints.
 */
using ObreLin.Data;
using Gt100Api = ObreLin.PInvokeWrap.Gt100Api;
using ObreLin.Utilities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace ObreLin.Device.Legacy
{
    internal class GtLegacyDownloader : IDisposable
    {

        #region - Private members -

        private const string TAG = "DlnV1";

        /// <summary>
        /// Max timeout while no progress update
        /// </summary>
        private const int MAX_NOPROG_TIMEOUT = 60 * 1000;

        bool mIsDisposed = false;
        bool mIsDownloading = false;
        IntPtr mDevHandle = Gt100Api.GtLegacy.INVALID_HANDLE_VALUE;
        IProgress<ProgItem<GtWaypoint>> mProgress;
        long mDeviceDbID = 0;
        long mProgTimestamp = 0L;
        int mTotalDlRecords = 0;
        public GtStatus LastStatus { get; private set; }

        /// <summary>
        /// Manual reset keeps the event signalled once set, so both the waiting loop in
        /// DownloadRecords and WaitingForDownloadEnd see the end.
        /// </summary>
        EventWaitHandle mEndEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
        public List<GtWaypoint> Waypoints { get; } = new List<GtWaypoint>();
        ConcurrentQueue<QueueItem> mParseQueue;

        #endregion // Private Members

        /// <summary>
        /// The handle is only stored; it is passed to the native ReadData call when a download
        /// starts.
        /// </summary>
        public GtLegacyDownloader(IntPtr handle)
        {
            mDevHandle = handle;
        }

        public async Task<(GtStatus, List<GtWaypoint>)> StartDownloadAsync(GtDevice device, IProgress<ProgItem<GtWaypoint>> progress, CancellationTokenSource cancelSource)
        {
            // Only one download may run per instance; a second call gets ERR_BUSY and an empty
            // list without touching the running one.
            if (mIsDownloading)
            {
                Log.D(TAG, $"StartDownloadAsync failed! In progress!");
                return (GtStatus.ERR_BUSY, new List<GtWaypoint>());
            }

            Log.D(TAG, $"StartDownloadAsync, device={device.DeviceID}");
            var cancelToken = cancelSource.Token;

            // Create a queue for parser
            var queue = new ConcurrentQueue<QueueItem>();
            // Publishing the queue here lets OnDeviceMessage start enqueuing callbacks; until then
            // it is null and callbacks are dropped.
            mParseQueue = queue;
            mProgress = progress;

            mTotalDlRecords = 0;
            mIsDownloading = true;
            var startTimestamp = DateTime.Now.Ticks;
            try
            {
                // Cleared before the tasks start, so an event left signalled by an earlier run
                // doesn't end this wait at once.
                mEndEvent.Reset();

                // Create a task for downloader
                var downloadTask = Task.Factory.StartNew(DownloadRecords, new TaskParam(device, queue, cancelToken), cancelToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);

                // Create a task for record parser
                var parseTask = Task.Factory.StartNew(ParseRecordQueue, new TaskParam(device, queue, cancelToken), cancelToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);

                // Waiting for end
                await Task.WhenAll(downloadTask, parseTask);

                return (LastStatus, Waypoints);
            }
            catch (Exception ex)
            {
                Log.E(TAG, $"StartDownloadAsync fail", ex);
                // Cancelling the shared source also stops whichever task is still running,
                // including the parser's polling loop.
                cancelSource.Cancel();
                // An error already recorded by a task is kept; only ERR_NONE is replaced by the
                // status mapped from the exception.
                if (LastStatus == GtStatus.ERR_NONE)
                {
                    LastStatus = Utils.ToGtStatus(ex, device); // unknown error
                }
                return (LastStatus, Waypoints);
            }
            finally
            {
                // Nulling the queue makes late native callbacks no-ops after the download ends.
                mParseQueue = null;
                mIsDownloading = false;
                double timeSpent = TimeSpan.FromTicks(DateTime.Now.Ticks - startTimestamp).TotalSeconds;
                Log.D(TAG, $"StartDownloadAsync< status={LastStatus}, waypoints={Waypoints.Count}, spend={timeSpent:F1}s");
            }
        }

        void DownloadRecords(object param)
        {
            var pm = (TaskParam)param;

            // Start download thread
            var error = Gt100Api.GtLegacy.ReadData(mDevHandle, true);
            // A failed start means no progress callbacks will arrive, which the else branch
            // handles.
            LastStatus = Gt100Api.GtLegacy.ToStatus(error);
            Log.D(TAG, $"DownloadRecords, Dll:ReadData() status={LastStatus}({error})");

            // Waiting for progress update. Ends while cancel called or no progress update timeout
            if (LastStatus == GtStatus.ERR_NONE)
            {
                // The predicate holds while less than MAX_NOPROG_TIMEOUT ms have passed since the
                // parser last stamped mProgTimestamp; the Interlocked read pairs with the
                // Interlocked write in the parser.
                var waitRet = Utils.WaitingLoop(mEndEvent, pm.CancelToken, 20*1000, () =>
                {
                    var timestamp = Interlocked.Read(ref mProgTimestamp);
                    return TimeSpan.FromTicks(DateTime.Now.Ticks - timestamp).TotalMilliseconds < MAX_NOPROG_TIMEOUT;
                });

                // The parser may already have set an error status; the wait result only replaces
                // ERR_NONE.
                if ((LastStatus == GtStatus.ERR_NONE) && (waitRet != GtStatus.ERR_NONE))
                {
                    LastStatus = waitRet;
                }

                // export if available
                if (Waypoints.Count != 0 && GtDownloader.IsCsvEnabled)
                    GtDownloader.ExportCsvFile(pm.Device.DeviceID, Waypoints, false);
            }
            else
            {
                mEndEvent.Set();
                // The error item makes the parser reach its end branch and leave its loop, since
                // no real end item will come.
                pm.Queue.Enqueue(QueueItem.AsError(error)); // Put a flag
            }

            Log.D(TAG, $"DownloadRecords< status={LastStatus}");
        }

        void ParseRecordQueue(object param)
        {
            var pm = (TaskParam)param;
            var db = GtDbManager.Instance.NewDbContext;
            var waypoints = new List<GtWaypoint>();
            int totalDlRecs = 0;
            int count = 0;

            // Fills mDeviceDbID, which every converted waypoint and the final database updates
            // use.
            GtDeviceExtension.EnsureDbConsistency(pm.Device, db, out mDeviceDbID);

            Log.D(TAG, $"ParseRecordQueue");

            GtWaypoint parentWpt = null;
            var lastWpt = db.GetLastWaypoint(mDeviceDbID);
            // Pending flags and the last session id are passed by ref into ToWaypoint below and
            // written back after the loop.
            var pendingFlags = db.GetDownloadPendingFlag(mDeviceDbID);
            var lastSessionId = db.GetMaxSessionID(mDeviceDbID);

            var viewWpts = new List<GtWaypoint>();
            if (lastWpt != null)
            {
                viewWpts.Add(lastWpt);
            }

            // TryDequeue doesn't block, so this loop polls until an end item breaks it or the
            // token is cancelled.
            while (!pm.CancelToken.IsCancellationRequested)
            {
                if (pm.Queue.TryDequeue(out var item))
                {
                    // The first positive total is kept, so later items that carry another total
                    // don't change the progress scale.
                    if (item.Progress.nTotal > 0 && mTotalDlRecords == 0)
                    {
                        mTotalDlRecords = item.Progress.nTotal;
                    }

                    totalDlRecs++;

                    // Convert to waypoint model
                    if ((item.Progress.pt.nStatus & Gt100Api.GtLegacy.SGTPOINT_STATUS.SGTPOINT_STATUS_CACHED) == 0)
                    {
                        // Points flagged as cached are skipped; each converted point becomes the
                        // parent for the next one.
                        var wpt = Gt100Api.GtLegacy.ToWaypoint(item.Progress.pt, parentWpt, viewWpts, ref lastSessionId, ref pendingFlags);
                        if (wpt != null)
                        {
                            wpt.DevRowID = mDeviceDbID;
                            parentWpt = wpt;

                            Waypoints.Add(wpt);
                            waypoints.Add(wpt);
                            count++;
                        }
                    }

                    // Check end status
                    var isErrorEnded = ((int)item.Error) < 0;
                    // GT_ACTION_ENDED marks a normal end, while any negative code marks a failure;
                    // both end the loop.
                    var isAbnormalEnded = (item.Error == Gt100Api.GtLegacy.GT_ERROR.GT_ACTION_ENDED) || isErrorEnded;
                    if (isAbnormalEnded)
                    {
                        // Update 'last' status
                        if (isErrorEnded)
                        {
                            LastStatus = Gt100Api.GtLegacy.ToStatus(item.Error);
                            Log.E(TAG, $"ParseRecordQueue error! status={LastStatus}({item.Error})");
                        }
                        else
                        {
                            // Reset flag if this is was end flag
                            item.Progress.nCurrent = mTotalDlRecords;
                        }
                    }

                    // report progress
                    var threshold = Math.Min((mTotalDlRecords / 16000 + 1) * 32, 128);
                    // Threshold grows with the total: 40000 records give (2+1)*32 = 96, and 100000
                    // give 7*32 = 224, capped to 128. Reports and saves happen every threshold
                    // records and always on the end item.
                    if (((item.Progress.nCurrent % threshold) == 0) || isAbnormalEnded)
                    {
                        var prog = new ProgItem<GtWaypoint>(item.Progress.nCurrent, 0, mTotalDlRecords);
                        mProgress?.Report(prog);

                        // Store to DB
                        db.AddWaypointItems(waypoints, true);
                        waypoints.Clear();
                    }

                    if (isAbnormalEnded)
                    {
                        // Error items built by AsError carry -1 here and skip this;
                        // DownloadRecords has already set the event for them.
                        if (item.Progress.nCurrent >= 0)
                        {
                            mEndEvent.Set();
                        }
                        Log.D(TAG, $"Parser ending");
                        break;
                    }

                    // Written with Interlocked because the download thread reads it and a long
                    // write is not guaranteed atomic on every platform.
                    Interlocked.Exchange(ref mProgTimestamp, DateTime.Now.Ticks);
                }
            }

            // Update pending flag if any
            GtDownloader.DB_UpdatePendingFlags(db, pendingFlags, mDeviceDbID);

            // Update view-first count for parent waypoint
            GtDownloader.DB_UpdateWaypoints(db, viewWpts);

            db.Dispose();
            Log.D(TAG, $"ParseRecordQueue< count=({count},{totalDlRecs},{mTotalDlRecords})");
        }

        /// <summary>
        /// Waiting for all downloading process end, until timeout
        /// </summary>
        /// <param name="timeoutMs"></param>
        /// <returns></returns>
        internal GtStatus WaitingForDownloadEnd(int timeoutMs)
        {
            // ERR_BAD_STATE is returned when no download is running or the event is already
            // disposed.
            var status = GtStatus.ERR_BAD_STATE;

            Log.D(TAG, $"WaitingForDownloadEnd timeout={timeoutMs}, downloading={mIsDownloading}");
            if (mIsDownloading && mEndEvent != null)
            {
                status = Utils.WaitingLoop(mEndEvent, timeoutMs);
            }
            Log.D(TAG, $"WaitingForDownloadEnd< status={status}");
            return status;
        }

        public void OnDeviceMessage(Gt100Api.GtLegacy.GT_ERROR error, Gt100Api.GtLegacy.GT_CALLBACK_TYPE type, IntPtr pData)
        {
            // do nothing while disposed or wrong type
            if (mIsDisposed || type != Gt100Api.GtLegacy.GT_CALLBACK_TYPE.GT_CALLBACK_TYPE_READ_PROGRESS)
                return;

            // On a negative error or a null pointer an empty progress is queued, so its current
            // count is 0 and the error still reaches the parser.
            var sgtProg = (error >= 0) && (pData != IntPtr.Zero)
                ? Marshal.PtrToStructure<Gt100Api.GtLegacy.SGTPROGRESS>(pData)
                : new Gt100Api.GtLegacy.SGTPROGRESS(); // Set to Empty (in fact, whenever error is downloading error)
            
            mParseQueue?.Enqueue(new QueueItem(sgtProg, error));
        }

        #region - Constructor / Destructor / Initialize / Dispose -

        /// <summary>
        /// Only the end event is released; the device handle is left to its owner.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!mIsDisposed)
            {
                if (disposing)
                {
                    mEndEvent.Dispose();
                    mEndEvent = null;
                }
                mIsDisposed = true;
            }
        }

        public void Dispose()
        {
            // 不要更改此代码。请将清理代码放入“Dispose(bool disposing)”方法中
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        #endregion

        /// <summary>
        /// One callback snapshot: the error code with the progress and point copied out of native
        /// memory.
        /// </summary>
        struct QueueItem
        {
            public Gt100Api.GtLegacy.GT_ERROR Error;
            public Gt100Api.GtLegacy.SGTPROGRESS Progress;

            public QueueItem(Gt100Api.GtLegacy.SGTPROGRESS sgtprog, Gt100Api.GtLegacy.GT_ERROR error)
            {
                Error = error;
                Progress = sgtprog;
            }

            /// <summary>
            /// Both counts set to -1 mark an item made here rather than by the device, which the
            /// parser uses to avoid setting the end event again.
            /// </summary>
            internal static QueueItem AsError(Gt100Api.GtLegacy.GT_ERROR error)
            {
                return new QueueItem(new Gt100Api.GtLegacy.SGTPROGRESS()
                {
                    pt = new Gt100Api.GtLegacy.SGTPOINT(),
                    nCurrent = -1,
                    nTotal = -1
                }, error);
            }
        }

        /// <summary>
        /// Bundles what each task needs into one object for the state argument of StartNew.
        /// </summary>
        struct TaskParam
        {
            public GtDevice Device;
            public ConcurrentQueue<QueueItem> Queue;
            public CancellationToken CancelToken;

            public TaskParam(GtDevice device, ConcurrentQueue<QueueItem> queue, CancellationToken cancelToken)
            {
                Device = device;
                Queue = queue;
                CancelToken = cancelToken;
            }
        }
    }
}
