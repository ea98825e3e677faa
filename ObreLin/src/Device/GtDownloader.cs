/*
 * Downloads a device's stored records from flash and turns them into waypoints, using two
 * long-running tasks joined by a concurrent queue. The producer takes the saved download anchor,
 * checks it still matches flash, and finds where the written records end. It then reads the
 * sectors in between through a local cache and queues record slices, empty-range markers and a
 * final completion item. The consumer waits for the producer to publish the old anchor, parses
 * each record, drops repeated timestamps, saves new waypoints to the database at each progress
 * report and saves the new anchor periodically and at the end. Both tasks share the cancellation
 * source, LastStatus, the anchor fields and the expected record total, and a failure in either
 * cancels the other.
 */
using ObreLin.Data;
using ObreLin.Utilities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ObreLin.Device
{
    /// <summary>
    /// Per-run state lives in fields, and Reset clears it at the start of each DownloadAsync call,
    /// so one instance runs one download at a time.
    /// </summary>
    internal class GtDownloader
    {
        const string TAG = "DNL";
        /// <summary>
        /// Exporting happens only when this folder already exists; only per-device subfolders are
        /// ever created inside it.
        /// </summary>
        const string EXPORT_CSV_DIR = @"C:\GT_DATA_LOG";

        GtXfAccessV1Raw mXfer;
        GtMemConfig mMemConfig;
        IProgress<ProgItem<GtWaypoint>> mProgress;
        readonly int MAX_RECORDS_SECTOR;
        readonly int MAX_RECORDS;
        CancellationTokenSource mCancelSource;
        GtCache mCache;
        /// <summary>
        /// Anchor found by the producer and checked against flash; -1 means no usable anchor and
        /// forces a full download. The parser reads it only after mOldAnchorReady is set.
        /// </summary>
        int mOldLastDlAnchor = -1;
        /// <summary>
        /// Highest record index the parser has consumed, either by parsing a record or by skipping
        /// an empty range; SaveDlAnchor persists it.
        /// </summary>
        int mNewLastDlAnchor = -1;
        long mDeviceDbID;
        /// <summary>
        /// Expected record count for progress, summed from the read ranges by the producer and
        /// reduced when an empty tail lets the first range be abandoned.
        /// </summary>
        int mTotalDlRecords = 0;
        const int REPORT_THRESHOLD = 32;
        int mProgPosition = 0;
        /// <summary>
        /// Index in Waypoints of the last waypoint already saved and reported; -1 means nothing has
        /// been saved yet, so the next report starts at index 0.
        /// </summary>
        int mProgPrevIndex = -1;
        /// <summary>
        /// Recorded by the first CancelAll call; when true, the producer swallows its own cancel
        /// exception instead of logging and rethrowing it.
        /// </summary>
        volatile bool mIsCancelSilence = false;
        /// <summary>
        /// Volatile so the parser's spin-wait sees the producer's write without locking.
        /// </summary>
        volatile bool mOldAnchorReady = false;
        Action mDlPostAction;

        public List<GtWaypoint> Waypoints { get; } = new List<GtWaypoint>();
        public GtStatus LastStatus { get; private set; } = GtStatus.ERR_NONE;

        public GtDownloader(GtXfAccessV1Raw xfer, IProgress<ProgItem<GtWaypoint>> progress, Action postAction = null)
        {
            mXfer = xfer;
            mProgress = progress;
            mCancelSource = xfer.mCancellationSource;
            mMemConfig = xfer.mMemConfig;
            mDeviceDbID = xfer.Device.DeviceInfo.RowID;
            mDlPostAction = postAction;

            // Both limits use integer division, e.g. a 4096-byte sector with 32-byte records gives
            // 128 records per sector, and a 1 MiB record region gives 32768 records.
            MAX_RECORDS_SECTOR = mMemConfig.SectorSize / mMemConfig.RecordSize;
            MAX_RECORDS = mMemConfig.RecordRegion.Size / mMemConfig.RecordSize;
        }

        /// <summary>
        /// Must run before either task starts, because the producer and parser both read and write
        /// these fields during the run.
        /// </summary>
        void Reset()
        {
            mOldLastDlAnchor = -1;
            mOldAnchorReady = false;
            mNewLastDlAnchor = -1;
            mTotalDlRecords = 0;
            mProgPosition = 0;
            mProgPrevIndex = -1;

            LastStatus = GtStatus.ERR_NONE;
            Waypoints.Clear();
        }

        #region Downloader.

        public async ValueTask<(GtStatus, List<GtWaypoint>)> DownloadAsync()
        {
            var result = await DownloadAsync_Impl();
            // The list is copied before being handed to the background export, so the export works
            // on a snapshot even if the next download clears Waypoints. This catch sees only
            // failures in scheduling the task; ExportCsvFile catches its own write errors.
            if (result.Item2.Count > 0 && IsCsvEnabled)
            {
                try
                {
                    _ = Task.Run(() => ExportCsvFile(mXfer.Device.DeviceID,
                        new List<GtWaypoint>(result.Item2)));
                }
                catch (Exception) { }
            }
            return result;
        }

        async Task<(GtStatus, List<GtWaypoint>)> DownloadAsync_Impl()
        {
            Log.D(TAG, $"{nameof(DownloadAsync)}, device={mXfer.Device.DeviceID}");

            Reset();

            var queue = new ConcurrentQueue<RecordQueueItem>();
            var token = mCancelSource.Token;
            try
            {
                // Both tasks receive the same queue and token. If the token is already cancelled,
                // StartNew returns a cancelled task and WhenAll below throws.
                var taskDownloader = Task.Factory.StartNew(DownloadRecord, new TaskParam(queue, token),
                    token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                var taskParser = Task.Factory.StartNew(ParseRecordQueue, new TaskParam(queue, token),
                    token, TaskCreationOptions.LongRunning, TaskScheduler.Default);

                // WhenAll completes only when both tasks finish and throws if either one faulted
                // or was cancelled. The producer returns normally after a silent cancel, so only
                // real failures reach the catch.
                await Task.WhenAll(taskDownloader, taskParser);

                return (LastStatus, Waypoints);
            }
            catch (Exception ex)
            {
                Log.E(TAG, $"{nameof(DownloadAsync)} fail", ex);
                // Cancels silently so a task still running stops without adding its own error.
                // LastStatus keeps a status already set, such as a detach, and otherwise is
                // derived from the exception.
                CancelAll(true);

                if (LastStatus == GtStatus.ERR_NONE)
                    LastStatus = Utils.ToGtStatus(ex, mXfer?.Device);

                return (LastStatus, Waypoints);
            }
            finally
            {
                Log.D(TAG, $"{nameof(DownloadAsync)}< status={LastStatus}, waypoints={Waypoints.Count}");
            }
        }

        void CancelAll(bool silence)
        {
            // The lock makes the check and the cancel atomic, so only the first caller's silence
            // setting is recorded; later calls change nothing.
            lock (mCancelSource)
            {
                if (!mCancelSource.IsCancellationRequested)
                {
                    mIsCancelSilence = silence;
                    mCancelSource.Cancel();
                }
            }
        }

        void DownloadRecord(object param)
        {
            var p = (TaskParam)param;
            try
            {
                // Registers the device as tolerant of a brief detach for the duration of the
                // download. The callback closes the transfer agent and invokes the port's
                // attached-back action. The registration is removed in finally on every exit path.
                GtDeviceManager.Instance.AddTolerantDetach(mXfer.Device,
                    async (object p0) => {
                        await (p0 as GtDevice).mXferAgent.CloseAsync();
                        mXfer.Port.PortAttachedBackAction.Invoke(null);
                    }, 12000, true);

                DownloadRecord_mayThrow(p.Queue, p.CancelToken);
            }
            catch (Exception ex)
            {
                // Cleared because the cache is disposed when the using block in
                // DownloadRecord_mayThrow exits. A cancel raised after a silent CancelAll returns
                // normally, so the task ends without a fault; every other exception cancels the
                // parser and is rethrown.
                ex.Source = "Downloader";
                mCache = null;
                if (ex is GtException gtex)
                    if (gtex.Status == GtStatus.ERR_CANCELED && mIsCancelSilence)
                        return;
                    else
                        CancelAll(true);
                else
                    CancelAll(true);
                Log.E(TAG, $"{nameof(DownloadRecord)} fail, exception", ex);
                throw;
            }
            finally
            {
                GtDeviceManager.Instance.RemoveTolerantDetach(mXfer.Device);
            }
        }

        void DownloadRecord_mayThrow(ConcurrentQueue<RecordQueueItem> queue, CancellationToken cancelToken)
        {
            var deviceInfo = mXfer.Device.DeviceInfo;
            var recordSize = mMemConfig.RecordSize;

            Log.D(TAG, $"{nameof(DownloadRecord)} >>>");

            using (var cache = new GtCache(deviceInfo.DeviceID, deviceInfo.Capacity))
            {
                mCache = cache;

                // get last anchor.
                var anchorRecordIndex = cache.LastDownloadAnchor;
                // A saved anchor is trusted only if the cached record bytes at that index still
                // equal flash. If the device was erased or rewritten since then, the bytes differ
                // and the anchor drops to -1.
                if (anchorRecordIndex != -1)
                {
                    var anchorAddress = mXfer.RecordAddress(anchorRecordIndex);
                    if (!IsCachedDataMatchFlash(anchorAddress, recordSize))
                    {
                        Log.D(TAG, "Flash data changed at last anchor!");
                        anchorRecordIndex = -1; // --> trigger full download.
                    }
                }
                mOldLastDlAnchor = anchorRecordIndex;
                mOldAnchorReady = true;
                Log.D(TAG, $"{nameof(DownloadRecord)}, last anchor={anchorRecordIndex}");

                // get table data.
                var endRecordIndex = GetEndOfRecordIndex(anchorRecordIndex, cancelToken);
                Log.D(TAG, $"{nameof(GetEndOfRecordIndex)}, endRecIndex={endRecordIndex}, status={LastStatus}");

                // check whether download is cancelled.
                if (LastStatus == GtStatus.ERR_CANCELED)
                {
                    Log.D(TAG, $"Cancelled");
                    throw new GtException(GtStatus.ERR_CANCELED);
                }

                // -1 here means the scan found no blank sector end, a flash read failed, or the
                // device reported -1. The download continues with the range cases below rather
                // than stopping.
                if (endRecordIndex == -1) // unable to find end of record.
                {
                    Log.W(TAG, $"Cannt find end of record index, status={LastStatus}. Will try to Full download!");
                }

                // prepare read range(s).
                // --> start from last sector start address.
                // --> if table has wrapped, prepare two range blocks.
                var ranges = new (int, int)[2];

                int rangeCase;
                if (anchorRecordIndex == -1 && endRecordIndex == -1)
                // case-0: no proper table data, Pull ALL
                {
                    // With MAX_RECORDS = 1000, this reads the whole table as the single range (0,
                    // 1000).
                    rangeCase = 0;
                    ranges[0] = (0, MAX_RECORDS);
                    ranges[1] = (-1, -1);
                }
                else if (anchorRecordIndex == -1 || endRecordIndex == -1)
                // case-1: only one anchor, download from anchor to end of total records.
                {
                    rangeCase = 1;
                    // E.g. anchor 500 with no end gives (501, 1000) then (0, 501). No anchor with
                    // end 300 gives (300, 1000) then (0, 300). Either way the full table is
                    // covered in a circular order.
                    var anchor = anchorRecordIndex != -1 ? anchorRecordIndex + 1 : Math.Max(endRecordIndex, 0);
                    ranges[0] = (anchor, MAX_RECORDS);
                    ranges[1] = (0, anchor);
                }
                else if (anchorRecordIndex <= endRecordIndex)
                // case-2: normal, no wrapped.
                {
                    rangeCase = 2;
                    // E.g. anchor 100 and end 300 reads records 101..299; end is exclusive.
                    ranges[0] = (anchorRecordIndex + 1, endRecordIndex);
                    ranges[1] = (-1, -1);
                }
                else if (anchorRecordIndex == MAX_RECORDS - 1)
                // case-3: anchor is (MAX-1), but the end has wrapped.
                {
                    rangeCase = 3;
                    // E.g. MAX_RECORDS = 1000, anchor 999 and end 50: nothing follows the anchor
                    // before the wrap, so only 0..49 is read.
                    ranges[0] = (0, endRecordIndex);
                    ranges[1] = (-1, -1);
                }
                else
                // case-4: anchoring within table with a wrapping.
                {
                    rangeCase = 4;
                    // E.g. anchor 700 and end 50 reads 701..999 and then 0..49.
                    ranges[0] = (anchorRecordIndex + 1, MAX_RECORDS);
                    ranges[1] = (0, endRecordIndex);
                }

                // compute total downloads.
                mTotalDlRecords = ranges.Sum(r => Math.Max(r.Item2 - r.Item1, 0));
                // mTotalDlRecords is the sum of the non-negative range lengths, e.g. case 4 above
                // gives 299 + 50 = 349, and unused (-1, -1) ranges add 0.
                Log.D(TAG, $"TotalDlRecords={mTotalDlRecords}, {nameof(rangeCase)}={rangeCase}, " +
                    $"range[0]={ranges[0]}, range[1]={ranges[1]}");

                // always EN-queue 1st item for tracking the downloader (will always get DE-queued by parser).
                queue.Enqueue(new RecordQueueItem(0, null, 0));

                // process download ranges.
                var data = new byte[mMemConfig.SectorSize];
                // Becomes false at the first queued item, so the total-reset shortcut below
                // applies only when the very first sector read in range 0 is empty.
                var firstEmpty = true;
                for (int i = 0; i < ranges.Length; i++)
                {
                    (int start, int end) = ranges[i];
                    for (var index = start; index < end;)
                    {
                        // check whether download is cancelled.
                        if (cancelToken.IsCancellationRequested)
                        {
                            Log.D(TAG, $"Cancelled");
                            throw new GtException(GtStatus.ERR_CANCELED);
                        }

                        // Reads the whole sector containing this record, even when the index lies
                        // mid-sector; the slice for the wanted records is taken below.
                        var address = mXfer.RecordAddress(index);

                        // read current sector ONLY.
                        var status = ReadCacheableSector(address, data, out var empty);
                        if (status != GtStatus.ERR_NONE)
                        {
                            throw new GtException(status);
                        }

                        // Records to take from this sector: from the record's position in it to
                        // the sector end, capped by the range end. E.g. 16 per sector, index 101
                        // and end 300 give position 5 and count 11, so the next index is 112.
                        var recordIndex = index % MAX_RECORDS_SECTOR;
                        var count = Math.Min(MAX_RECORDS_SECTOR - recordIndex, end - index);
                        if (empty)
                        {
                            var nextAddress = address + mMemConfig.SectorSize;
                            // Two empty sectors in a row are taken as the end of written data in
                            // this range, so the rest of the range is skipped with one queue item
                            // and no further reads.
                            if (HasEmptySector(nextAddress)) // SPEEDUP: if downloaded/pulled NOT at boundary.
                            {
                                var startDlSect = mXfer.SectorIndexFromRecord(index);
                                var endDlSect = mXfer.SectorIndexFromRecord(end);
                                Log.D(TAG, $"[SPEEDUP] Skip empty SECTOR#{startDlSect}~SECTOR#{endDlSect} (RECO#{index}~RECO#{end})");
                                // ... re-compute total records for progress reporting when download first
                                //     that matches beginning of record (happens after anchor).
                                if (i == 0 && ranges[1].Item1 != -1 && firstEmpty)
                                {
                                    // The first range began with blank flash, so only the wrapped
                                    // range is expected. The parser gets a zero-count marker that
                                    // just re-reports progress against the new total.
                                    mTotalDlRecords = ranges[1].Item2 - ranges[1].Item1;
                                    Log.D(TAG, $"TotalDlRecords={mTotalDlRecords} (changed)");

                                    queue.Enqueue(new RecordQueueItem(0, null, 0));
                                }
                                else
                                {
                                    // ... llok forward for another continuous empty sectors.
                                    var recCount = end - index;
                                    // Tells the parser to treat the rest of the range as consumed:
                                    // its anchor moves to end - 1 and progress advances by the
                                    // skipped count.
                                    queue.Enqueue(new RecordQueueItem(index, null, recCount));
                                }
                                firstEmpty = false;
                                break; // yeah, we're FINISHED!!
                            }
                            else
                            {
                                // A single empty sector followed by data is skipped as its count
                                // of records, advancing the parser's anchor and progress without
                                // parsing.
                                var sectDl = mXfer.SectorIndexFromRecord(index);
                                Log.D(TAG, $"[SPEEDUP] Skip empty SECTOR#{sectDl} (RECO#{index}~RECO#{index + count - 1})");

                                // a lonely empty sector.
                                queue.Enqueue(new RecordQueueItem(index, null, count));
                                firstEmpty = false;
                            }
                        }
                        else
                        {
                            // copy the record buffer offset to a new smaller buffer (save memory).
                            var recordBuffer = new byte[recordSize * count];
                            // The slice is copied because the sector buffer is overwritten by the
                            // next read while the parser may still hold this item. E.g. position 5
                            // with 32-byte records starts at byte 160.
                            var offset = recordIndex * recordSize;
                            Array.Copy(data, offset, recordBuffer, 0, recordBuffer.Length);

                            var item = new RecordQueueItem(index, recordBuffer, count);
                            queue.Enqueue(item);
                            firstEmpty = false;
                        }

                        // Moving by count keeps later reads sector-aligned after a mid-sector
                        // start.
                        index += count;
                    }
                }
                // EN-queue COMPLETED.
                queue.Enqueue(RecordQueueItem.Completed());

                // run post download action
                if (mDlPostAction != null)
                {
                    // Runs on the producer thread after the completion item is queued, so the
                    // parser may still be working when this action executes.
                    Log.D(TAG, "Run post download action");
                    mDlPostAction();
                }

                Log.D(TAG, $"{nameof(DownloadRecord)} <<<");
            }
        }

        /// <summary>
        /// Returns true only if the flash read succeeds and its bytes equal the cache's bytes at
        /// the same address. On a read failure, LastStatus keeps the read status and the result is
        /// false. When flashData is given, it is left holding the flash bytes so callers can reuse
        /// them without reading again.
        /// </summary>
        bool IsCachedDataMatchFlash(int address, int length, byte[] flashData = null)
        {
            LastStatus = GtStatus.ERR_NONE;
            byte[] cacheData = GtCache.EmptyBuffer(length);
            mCache.ReadBytes(address, cacheData, 0, length);

            if (flashData == null)
                flashData = new byte[length];
            var status = mXfer.DoFlashRead(address, flashData, 0, length);
            if (status != GtStatus.ERR_NONE)
            {
                LastStatus = status;
                return false;
            }
            return cacheData.SequenceEqual(flashData);
        }

        GtStatus ReadCacheableSector(int address, byte[] outBuf, out bool bEmptySector,
            bool purgeCache = false)
        {
            GtStatus status;

            var recSize = mMemConfig.RecordSize;
            // Rounds down to the sector start and requires SectorSize to be a power of two, e.g.
            // SectorSize 0x1000 and address 0x12345 give 0x12000.
            var sectAddr = address & ~(mMemConfig.SectorSize - 1);
            bEmptySector = false;
            Log.D(TAG, $"{nameof(ReadCacheableSector)}, address={address:X}, sectAddr={sectAddr:X}, purge={purgeCache} >>");
            if (purgeCache)
            {
                if ((status = mXfer.DoFlashRead(sectAddr, outBuf, 0, outBuf.Length)) == GtStatus.ERR_NONE)
                {
                    mCache.WriteBytes(sectAddr, outBuf);
                    bEmptySector = outBuf.IsFilled<byte>(0xFF);
                }
            }
            else
            {
                // Only the first two records and the last record are compared with the cache; if
                // all three match, the whole sector is taken from the cache instead of flash.
                var firstAddr = sectAddr;
                var lastAddr = sectAddr + (MAX_RECORDS_SECTOR - 1) * recSize;

                var firstBytes = new byte[recSize * 2];
                var lastBytes = new byte[recSize];

                var cachedFirst = false;
                var cachedLast = false;
                var allEmpty = false;
                var stsFirst = GtStatus.ERR_BAD_STATE;
                var stsLast = GtStatus.ERR_BAD_STATE;

                // firstBytes always holds the flash contents after a successful read. If those two
                // records are all 0xFF, the sector counts as empty and the cache is filled with
                // 0xFF without reading the rest.
                cachedFirst = IsCachedDataMatchFlash(firstAddr, firstBytes.Length, firstBytes);
                stsFirst = LastStatus;
                if (stsFirst == GtStatus.ERR_NONE && firstBytes.IsFilled<byte>(0xFF))
                {
                    bEmptySector = true;
                    outBuf.Fill<byte>(0xFF);
                    mCache.WriteBytes(sectAddr, outBuf);
                    return GtStatus.ERR_NONE;
                }

                if (cachedFirst)
                {
                    // The last record is read only if the first two matched. Otherwise stsLast
                    // stays ERR_BAD_STATE, so that record is read again in the bulk read below.
                    cachedLast = IsCachedDataMatchFlash(lastAddr, lastBytes.Length, lastBytes);
                    stsLast = LastStatus;
                    allEmpty = stsLast == GtStatus.ERR_NONE && lastBytes.IsFilled<byte>(0xFF);
                }

                // A matching last record that is still blank means the sector may have been
                // written after it was cached, so it is re-read from flash.
                if (cachedFirst && cachedLast && !allEmpty)
                {
                    mCache.ReadBytes(sectAddr, outBuf, 0, outBuf.Length);
                    bEmptySector = outBuf.IsFilled<byte>(0xFF);
                    status = GtStatus.ERR_NONE;
                }
                else
                {
                    var flashAddr = sectAddr;
                    var flashLength = mMemConfig.SectorSize;
                    var dstOffset = 0;

                    // Parts already read are copied in and excluded from the bulk read. E.g. a
                    // 4096-byte sector with 32-byte records reads 4096 - 64 - 32 = 4000 bytes
                    // starting 64 bytes in. If the first read failed, the read starts at the
                    // sector start.
                    if (stsFirst == GtStatus.ERR_NONE)
                    {
                        Array.Copy(firstBytes, 0, outBuf, 0, firstBytes.Length);
                        flashAddr += firstBytes.Length;
                        flashLength -= firstBytes.Length;
                        dstOffset += firstBytes.Length;
                    }
                    if (stsLast == GtStatus.ERR_NONE)
                    {
                        Array.Copy(lastBytes, 0, outBuf, outBuf.Length - lastBytes.Length, lastBytes.Length);
                        flashLength -= lastBytes.Length;
                    }

                    if ((status = mXfer.DoFlashRead(flashAddr, outBuf, dstOffset, flashLength)) == GtStatus.ERR_NONE)
                    {
                        mCache.WriteBytes(sectAddr, outBuf);
                        bEmptySector = outBuf.IsFilled<byte>(0xFF);
                    }

                    // FW issue in legacy mode, flash device busy.
                    if (mXfer.mLimit.IsLegacy && mMemConfig.FwVersion <= 1304)
                        Thread.Sleep(10);
                }
            }
            // Not reached on the early empty-sector return, where LastStatus was already set to
            // ERR_NONE by IsCachedDataMatchFlash.
            LastStatus = status;
            Log.D(TAG, $"{nameof(ReadCacheableSector)}< result={status}");
            return status;
        }

        /// <summary>
        /// Probes the sector containing the address directly on flash, bypassing the cache. The
        /// result is true only when the first two records and the last record are all 0xFF. An
        /// address outside the record region, or any failed read, gives false.
        /// </summary>
        bool HasEmptySector(int address)
        {
            var recs = mMemConfig.RecordRegion;
            if (!recs.Contains(address))
                return false;

            var recSize = mMemConfig.RecordSize;

            var firstBytes = new byte[recSize * 2];
            var lastBytes = new byte[recSize];

            var sectAddr = address & ~(mMemConfig.SectorSize - 1);
            var firstAddr = sectAddr;
            var lastAddr = sectAddr + (MAX_RECORDS_SECTOR - 1) * recSize;

            var cachedFirst = false;
            var cachedLast = false;

            // check first record and its next.
            if (mXfer.DoFlashRead(firstAddr, firstBytes, 0, firstBytes.Length) == GtStatus.ERR_NONE)
                cachedFirst = firstBytes.IsFilled<byte>(0xFF);

            // check last record.
            if (cachedFirst && mXfer.DoFlashRead(lastAddr, lastBytes, 0, lastBytes.Length) == GtStatus.ERR_NONE)
                cachedLast = lastBytes.IsFilled<byte>(0xFF);

            return cachedFirst && cachedLast;
        }

        /// <summary>
        /// In production mode with a positive record limit, that limit is used as the end index
        /// without touching flash. Legacy devices are scanned. Other devices report a record count,
        /// which is returned as the end index through the reused parameter, and the command status
        /// goes to LastStatus.
        /// </summary>
        int GetEndOfRecordIndex(int anchorRecordIndex, CancellationToken cancelToken)
        {
            // special case.
            if (ObreLin.IsProductionMode && ObreLin.MaxLimitRecords > 0)
                return ObreLin.MaxLimitRecords;

            if (mXfer.mLimit.IsLegacy)
                return LookupEndOfRecordIndex(anchorRecordIndex, cancelToken);
            else
                LastStatus = mXfer.DoGetRecordCount(out anchorRecordIndex);
            return anchorRecordIndex;
        }

        /// <param name="anchorRecordIndex">比對進度起點</param>
        int LookupEndOfRecordIndex(int anchorRecordIndex, CancellationToken cancelToken)
        {
            // Scans sectors in address order and returns the index of the last record in the first
            // sector whose last record is blank. A cancel returns int.MinValue with LastStatus
            // ERR_CANCELED. A read failure returns -1 with that status, and no blank sector
            // returns -1 with ERR_NONE.
            LastStatus = GtStatus.ERR_NONE;

            var ranges = new (int, int)[2];

            var recSize = mMemConfig.RecordSize;
            var sectSize = mMemConfig.SectorSize;

            Log.D(TAG, $"{nameof(LookupEndOfRecordIndex)}, {nameof(anchorRecordIndex)}={anchorRecordIndex}");

            // Without an anchor, or with one in the first sector, the whole region is scanned from
            // its start.
            if (anchorRecordIndex == -1 || anchorRecordIndex < MAX_RECORDS_SECTOR)
            {
                ranges[0] = (mMemConfig.RecordRegion.Location,
                    mMemConfig.RecordRegion.End);
                ranges[1] = (-1, -1);
            }
            else
            {
                // ... search from lastDlAnchor.
                var lastDlSectorAddress = mXfer.RecordAddress(anchorRecordIndex) & ~(mMemConfig.SectorSize - 1);
                // Otherwise the scan starts at the anchor's sector, runs to the region end and
                // then wraps from the region start back to that sector, so recently written
                // sectors are checked first.
                ranges[0] = (lastDlSectorAddress, mMemConfig.RecordRegion.End);
                ranges[1] = (mMemConfig.RecordRegion.Location, lastDlSectorAddress);
            }

            int endIndex = -1;
            var data = new byte[recSize];

            foreach ((int start, int end) in ranges)
            {
                for (var sectorAddress = start; sectorAddress < end; sectorAddress += sectSize)
                {
                    // check whether download is cancelled.
                    if (cancelToken.IsCancellationRequested)
                    {
                        LastStatus = GtStatus.ERR_CANCELED;
                        return int.MinValue;
                    }

                    // calc address of the 'next' record.
                    var nextAddr = sectorAddress + (MAX_RECORDS_SECTOR - 1) * recSize;
                    var status = mXfer.DoFlashRead(nextAddr, data, 0, data.Length);
                    if (status == GtStatus.ERR_NONE)
                    {
                        var filled = data.IsFilled<byte>(0xFF);
                        if (!filled)
                            continue;
                        endIndex = mXfer.RecordIndexFromAddress(nextAddr);
                        return endIndex;
                    }
                    else
                    {
                        Log.W(TAG, $"{nameof(LookupEndOfRecordIndex)} fail! status={status}");
                        LastStatus = status;
                        endIndex = -1;
                        return endIndex;
                    }
                }
            }

            return endIndex;
        }

        /// <summary>
        /// One queue entry with three kinds: a record slice (Data set, Count records starting at
        /// RecordID), a skipped range (Data null, Count records), or a marker with Count 0 that
        /// only re-reports progress. Completed items have RecordID -1 and end the parser.
        /// </summary>
        class RecordQueueItem
        {
            public int RecordID;
            public int Count;
            public byte[] Data;

            public RecordQueueItem(int id, byte[] data, int count)
            {
                RecordID = id;
                Count = count;
                Data = data;
            }

            public static RecordQueueItem Completed() => new RecordQueueItem(-1, null, 0);
        }

        #endregion Downloader.

        #region Parser.

        /// <summary>
        /// Subscribes to detach events and opens its own database context for the run.
        /// EnsureDbConsistency replaces mDeviceDbID, which then becomes the row ID stamped on
        /// parsed waypoints. Any exception cancels the producer silently and is rethrown to
        /// WhenAll, and the detach handler is removed on every exit.
        /// </summary>
        void ParseRecordQueue(object param)
        {
            var p = (TaskParam)param;

            try
            {
                mXfer.Device.OnDeviceDetached += OnDeviceDetached;

                using (var db = GtDbManager.Instance.NewDbContext)
                {
                    mXfer.Device.EnsureDbConsistency(db, out mDeviceDbID);
                    ParseRecordQueue(p.Queue, db, p.CancelToken);
                }
            }
            catch (Exception ex)
            {
                ex.Source = "Parser";
                Log.E(TAG, $"{nameof(ParseRecordQueue)} fail, exception", ex);
                CancelAll(true);
                throw;
            }
            finally
            {
                mXfer.Device.OnDeviceDetached -= OnDeviceDetached;
            }
        }

        /// <summary>
        /// Sets LastStatus before cancelling, so DownloadAsync_Impl keeps ERR_DEVICE_DETACHED
        /// instead of a status derived from the later exception.
        /// </summary>
        void OnDeviceDetached(object sender, GtDeviceEventArgs e)
        {
            LastStatus = GtStatus.ERR_DEVICE_DETACHED;

            // trigger to exit the loop.
            CancelAll(true);
        }

        /// <summary>
        /// Runs until the completion item arrives or the token is cancelled. Each record is parsed
        /// with the previous waypoint, constPoints, the running session ID and the pending flags,
        /// all carried across records by reference or state. New waypoints are saved at each
        /// progress report, and the anchor and flags are saved after the loop, including after a
        /// cancel.
        /// </summary>
        void ParseRecordQueue(ConcurrentQueue<RecordQueueItem> queue, GtDbContext database, CancellationToken cancelToken)
        {
            GtWaypoint prevWaypoint = null;
            GtWaypoint lastWaypoint = null;
            // Timestamps already accepted in this run. A waypoint whose timestamp repeats is
            // dropped and does not become prevWaypoint.
            var lastWaypoints = new HashSet<long>();

            var constPoints = new List<GtWaypoint>();
            var deviceInfo = mXfer.Device.DeviceInfo;
            long lastKnownSessionID = database.GetMaxSessionID(mDeviceDbID);
            GtWaypointFlag pendingFlags = GtWaypointFlag.NORMAL;
            // The watermark counts waypoints the database reports as added. The meter is the
            // watermark value at the last anchor save.
            int saveAnchorWatermark = 0, saveAnchorMeter = 0;
            const int SAVE_ANCHOR_THRESHOLD = 64;

            // The producer sets the ready flag right after validating the anchor, before any
            // slices are queued, so this wait is short and also ends on cancel.
            while (!mOldAnchorReady && !cancelToken.IsCancellationRequested)
                Thread.Sleep(0);

            // An incremental download continues from stored state: pending flags and the last
            // stored waypoint seed parsing, so sessions and stop flags can carry over the gap.
            if (mOldLastDlAnchor != -1)
            {
                pendingFlags = database.GetDownloadPendingFlag(mDeviceDbID);
                lastWaypoint = database.GetLastWaypoint(mDeviceDbID);
                if (lastWaypoint != null)
                    constPoints.Add(lastWaypoint);
            }

            while (!(cancelToken.IsCancellationRequested)) // MUST exit loop at cancellation event!
            {
                if (!queue.TryDequeue(out var item))
                {
                    Thread.Sleep(0);
                    continue;  // ... spin!
                }

                if (item.RecordID == -1) // last entry.
                {
                    // EXIT LOOP!
                    Log.D(TAG, "Parser, Completed!");
                    break;
                }

                // A null slice advances the anchor over the skipped records and moves progress by
                // Count, capped at the total. E.g. RecordID 300 and Count 700 set the anchor to
                // 999. Count 0 only re-reports progress.
                if (item.Data == null || item.Count == 0)
                {
                    if (item.Count != 0)
                        mNewLastDlAnchor = item.RecordID + item.Count - 1;

                    mProgPosition = Math.Min(mProgPosition + item.Count, mTotalDlRecords);
                    var progress = new ProgItem<GtWaypoint>(mProgPosition, 0, mTotalDlRecords);
                    mProgress?.Report(progress);
                    continue;
                }

                for (int i = 0; i < item.Count; i++)
                {
                    // MUST exit loop at cancellation event!
                    if (cancelToken.IsCancellationRequested)
                        break;

                    var offset = i * mMemConfig.RecordSize;
                    var index = item.RecordID + i;

                    // A record whose leading bytes at this offset are all 0xFF, as checked by
                    // IsFilled, is treated as blank and not parsed; it still counts toward
                    // progress below.
                    GtWaypoint[] waypoints = Utils.IsFilled<byte>(item.Data, 0xFF, offset, 10) ? null
                        : mXfer.ParseRecords(index, item.Data, offset, prevWaypoint, constPoints,
                        ref lastKnownSessionID, ref pendingFlags);
                    if (waypoints != null)
                    {
                        foreach (var w in waypoints)
                        {
                            if (w == null)
                                continue;

                            // rectify device DB row ID.
                            w.DevRowID = mDeviceDbID;

                            // HashSet.Add returns false for a repeated timestamp, so each
                            // timestamp reaches Waypoints at most once per run.
                            if (lastWaypoints.Add(w.Timestamp))
                            {
                                Waypoints.Add(w);
                                prevWaypoint = w;
                            }
                        }
                        // Moves whenever the parser returns an array, even if every waypoint in it
                        // was null or a duplicate.
                        mNewLastDlAnchor = index; // always update last dl anchor.
                    }

                    // report every 32 records downloaded.
                    if (++mProgPosition > mTotalDlRecords)
                        mProgPosition = mTotalDlRecords; // ensure do-at-end report has no impact.
                    // Reports every 32 records and once at the total. The cap above keeps the
                    // final equality test valid when more records arrive than expected.
                    if ((mProgPosition % REPORT_THRESHOLD) == 0 ||
                        (mProgPosition == mTotalDlRecords))
                    {
                        var Qcount = Waypoints.Count;
                        var progress = new ProgItem<GtWaypoint>(mProgPosition, 0, mTotalDlRecords);
                        if (Qcount != 0)
                        {
                            // Only waypoints added since the last report are saved and attached.
                            // E.g. mProgPrevIndex 9 and 15 waypoints save indices 10..14 and then
                            // set mProgPrevIndex to 14.
                            if (mProgPrevIndex == (Qcount - 1))
                            {
                                // nothing new!
                            }
                            else
                            {
                                var addStart = mProgPrevIndex + 1;
                                var addItems = Waypoints.GetRange(addStart, Qcount - addStart);
                                saveAnchorWatermark += DB_AddWaypointItems(database, addItems);
                                progress.Items = addItems;
                                mProgPrevIndex = Qcount - 1;
                            }
                        }
                        mProgress?.Report(progress);
                    }

                    // save unit lastDlAnchor.
                    if ((saveAnchorWatermark - saveAnchorMeter) >= SAVE_ANCHOR_THRESHOLD)
                    {
                        // The anchor is saved once at least 64 waypoints have been added since the
                        // last save, e.g. batches of 40 and 30 reach 70 and trigger a save with
                        // the meter set to 70.
                        SaveDlAnchor(mNewLastDlAnchor);
                        saveAnchorMeter = saveAnchorWatermark;
                    }
                }
            }

            // Runs after completion or cancellation, so a partial download still records how far
            // parsing got.
            SaveDlAnchor(mNewLastDlAnchor);

            // update pending flags.
            DB_UpdatePendingFlags(database, pendingFlags, mDeviceDbID);

            // update waypooints with 'STOP' or 'SCHD_STOP'.
            DB_UpdateWaypoints(database, constPoints);

            Log.D(TAG, $"Parser END (cancel={cancelToken.IsCancellationRequested})");
        }


        /// <summary>
        /// In production mode nothing is written and 0 is returned. Otherwise stored waypoints of
        /// this device inside the batch's time span are removed first, so re-downloaded records
        /// replace old rows instead of duplicating them. Timestamps are Unix milliseconds, and the
        /// batch must not be empty because Min and Max throw on an empty sequence.
        /// </summary>
        int DB_AddWaypointItems(GtDbContext dbContext, IEnumerable<GtWaypoint> points)
        {
            // DON'T Save to DB !!
            if (ObreLin.IsProductionMode)
                return 0;

            var start = DateTimeOffset.FromUnixTimeMilliseconds(points.Min(p => p.Timestamp)).UtcDateTime;
            var end = DateTimeOffset.FromUnixTimeMilliseconds(points.Max(p => p.Timestamp)).UtcDateTime;
            dbContext.RemoveWaypointItems(mDeviceDbID, new Range<DateTime>(start, end));

            return dbContext.AddWaypointItems(points, true);
        }

        /// <summary>
        /// Stored pending flags are always cleared first. A non-NORMAL value is then stored as a
        /// placeholder waypoint that carries only the flags and device row ID, and the next
        /// incremental download reads it back.
        /// </summary>
        internal static void DB_UpdatePendingFlags(GtDbContext dbContext, GtWaypointFlag flags, long deviceRowID)
        {
            // DON'T Save to DB !!
            if (ObreLin.IsProductionMode)
                return;

            dbContext.ClearDownloadPendingFlag(deviceRowID);

            if (flags != GtWaypointFlag.NORMAL)
            {
                var lastWaypoint = new GtWaypoint
                {
                    Flags = flags, // start from resume point.
                    DevRowID = deviceRowID,
                };
                dbContext.AddWaypointItem(lastWaypoint);
            }
        }

        /// <summary>
        /// Writes back only the given waypoints that carry STOP or SCHD_STOP and blocks until the
        /// asynchronous update finishes; if none qualify, the database is not touched.
        /// </summary>
        internal static void DB_UpdateWaypoints(GtDbContext dbContext, IEnumerable<GtWaypoint> waypoints)
        {
            // DON'T Save to DB !!
            if (ObreLin.IsProductionMode)
                return;

            var flags = GtWaypointFlag.STOP | GtWaypointFlag.SCHD_STOP;
            var data = waypoints.Where(w => (w.Flags & flags) != 0).ToList();
            if (data.Count != 0)
                dbContext.UpdateWaypointItemsAsync(data).GetAwaiter().GetResult();
        }
        #endregion Parser.

        #region Download anchor.

        /// <param name="newDlAnchor">from last waypoint OR -1(NULL)</param>
        void SaveDlAnchor(int newDlAnchor)
        {
            // DON'T Save to DB !!
            if (ObreLin.IsProductionMode)
                return;

            Log.D(TAG, $"{nameof(SaveDlAnchor)}, anchor={newDlAnchor}, old={mOldLastDlAnchor}");
            // -1 means nothing was consumed, and an unchanged anchor needs no write; in both cases
            // the saved config is left alone.
            if ((newDlAnchor != -1) && (newDlAnchor != mOldLastDlAnchor))
            {
                var conf = GtCache.GetConfig(mXfer.Device.DeviceInfo.DeviceID);
                conf.LastAnchor = newDlAnchor;
                conf.Save(false);
            }
        }

        #endregion Download anchor.

        #region CSV log.

        /// <summary>
        /// Both conditions are checked at call time, so creating or removing the folder turns
        /// export on or off without restarting.
        /// </summary>
        internal static bool IsCsvEnabled
            => Directory.Exists(EXPORT_CSV_DIR) && !ObreLin.IsProductionMode;

        internal static void ExportCsvFile(string deviceID, IEnumerable<GtWaypoint> waypoints, bool newModel = true)
        {
            if (!Directory.Exists(EXPORT_CSV_DIR))
                return;

            Log.D(TAG, $"{nameof(ExportCsvFile)}, devID={deviceID}, points={waypoints.Count()}");

            var devDir = Path.Combine(EXPORT_CSV_DIR, deviceID);
            if (!Directory.Exists(devDir))
                Directory.CreateDirectory(devDir);

            // Local time to the second; two exports for one device within the same second write to
            // the same file, and the second overwrites the first.
            var fileName = DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv";
            var fullName = Path.Combine(devDir, fileName);

            var sb = new StringBuilder();

            try
            {
                using (var writer = new StreamWriter(fullName, false, new UTF8Encoding(false)))
                {
                    // The headers differ only in the last column name, HDOP or EHPE, and both are
                    // filled from Accuracy.
                    if (newModel)
                        writer.WriteLine("Time,Latitude,Longitude,Altitude,Speed(m/s),Course,Distance(m),Detected Satellites,Satellites(CN>22),HDOP");
                    else
                        writer.WriteLine("Time,Latitude,Longitude,Altitude,Speed(m/s),Course,Distance(m),Detected Satellites,Satellites(CN>22),EHPE");

                    foreach (GtWaypoint p in waypoints)
                    {
                        // The time is written as a quoted ="..." expression so spreadsheet
                        // programs keep the "u" format text as written instead of reinterpreting
                        // it as a date.
                        sb.Append("\"=\"\"").Append(p.Time.ToString("u")).Append("\"\"\"").Append(',');
                        sb.Append(p.Latitude.ToString(CultureInfo.InvariantCulture)).Append(',');
                        sb.Append(p.Longitude.ToString(CultureInfo.InvariantCulture)).Append(',');
                        // Missing optional values leave the cell empty while the comma is still
                        // written, so every row keeps the same column count as the header.
                        if (p.HasAltitude) sb.Append(p.Altitude.Value.ToString(CultureInfo.InvariantCulture));
                        sb.Append(',');
                        if (p.HasSpeed) sb.Append(p.Speed.Value.ToString(CultureInfo.InvariantCulture));
                        sb.Append(',');
                        if (p.HasCourse) sb.Append(p.Course.Value.ToString(CultureInfo.InvariantCulture));
                        sb.Append(',');
                        if (p.Distance != null) sb.AppendFormat(CultureInfo.InvariantCulture, "{0:F2}", p.Distance.Value);
                        sb.Append(',');
                        sb.Append(p.Satellites).Append(',');
                        sb.Append(p.QualifiedSatellites).Append(',');
                        sb.Append(p.Accuracy.ToString(CultureInfo.InvariantCulture));
                        writer.WriteLine(sb.ToString());
                        sb.Clear();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion CSV log.

        /// <summary>
        /// Carries the queue and token through StartNew's single object state argument; each task
        /// unboxes its own copy.
        /// </summary>
        struct TaskParam
        {
            public ConcurrentQueue<RecordQueueItem> Queue;
            public CancellationToken CancelToken;

            public TaskParam(ConcurrentQueue<RecordQueueItem> queue, CancellationToken cancelToken)
            {
                Queue = queue;
                CancelToken = cancelToken;
            }
        }
    }
}
