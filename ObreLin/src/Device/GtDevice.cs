/*
 * Defines the device abstraction that the manager creates for each port, with the records it
 * reports and the event arguments it raises. Every async I/O method on GtDevice follows one
 * pattern: CheckRunable gates it, IsBusy is raised, the shared cancellation source is renewed, the
 * GtXferAgent call is awaited, and IsBusy is cleared. Attached binds an agent and its accessor and
 * then opens the port, and Detached closes and disposes it. GtDeviceUnknow is the placeholder put
 * on a new port: it opens the port, waits, reads the device info and reports to GtDeviceManager as
 * recognized or unrecognized. Extension methods classify models and reconcile the in-memory device
 * row ID with the database.
 */
namespace ObreLin.Device
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using global::ObreLin.Data;
    using global::ObreLin.Device.Legacy;
    using global::ObreLin.Utilities;


    /// <summary>
    /// Plain holder of the counts reported by the device; nothing here checks that used values stay
    /// within totals.
    /// </summary>
    public class GtMemUsage
    {
        public int UsedRecords;
        public int TotalRecords;
        public int UsedSize;
        public int TotalSize;
        public bool IsCycled;

        /// <summary>
        /// Compares sizes only, not record counts; a default instance (TotalSize 0) already reports
        /// full, and so does UsedSize 4096 against TotalSize 4096.
        /// </summary>
        public bool IsFull => UsedSize >= TotalSize;

        public override string ToString()
        {
            return $"{{Records={UsedRecords}/{TotalRecords}, Size={UsedSize}/{TotalSize}, IsCycled={IsCycled}, IsFull={IsFull}}}";
        }
    }


#region GtDevice specific EventArgs

    public class GtDeviceEventArgs : EventArgs
    {
        public GtDevice Device { get; }

        /// <summary>
        /// Set at construction from local-time ticks (DateTime.Now), not UTC, and can be
        /// overwritten afterwards.
        /// </summary>
        public long Timestamp { get; set; }

        public GtDeviceEventArgs(GtDevice device)
        {
            Device = device;
            Timestamp = DateTime.Now.Ticks;
        }
    }

    public class GtPropertyEventArgs : GtDeviceEventArgs
    {
        [Flags]
        public enum Flag
        {
            MEMUSAGE = 0x00001,
            SETTINGS = 0x00002,
        }

        public Flag ReadyFlags { get; set; }

        public GtSettings Settings { get; set; }

        public GtMemUsage MemoryUsage { get; set; }

        /// <summary>
        /// ReadyFlags is built only from the non-null arguments. Usage given and settings null
        /// yields MEMUSAGE alone, with Settings left null. Both null yields 0, which
        /// OnPostPropertyReady treats as nothing to raise.
        /// </summary>
        public GtPropertyEventArgs(GtDevice device, GtMemUsage usage = null, GtSettings settings = null) :
            base(device)
        {
            if (usage != null)
            {
                MemoryUsage = usage;
                ReadyFlags |= Flag.MEMUSAGE;
            }
            if (settings != null)
            {
                Settings = settings;
                ReadyFlags |= Flag.SETTINGS;
            }
        }
    }

    public class GtNewFirmwareEventArgs : GtDeviceEventArgs
    {
        public GtFirmware.Manifest Info { get; }

        public GtNewFirmwareEventArgs(GtDevice device, GtFirmware.Manifest info) :
            base(device)
        {
            Info = info;
        }
    }

    #endregion


    /// <summary>
    /// Half-open span [Location, End). With Location 0x1000 and Size 0x100, Contains(0x10FF) is
    /// true and Contains(0x1100) is false; a zero Size contains nothing.
    /// </summary>
    internal struct GtRegion
    {
        public int Location { get; set; }
        public int Size { get; set; }
        public int End => Location + Size;
        public bool IsEmpty => Size == 0;

        public GtRegion(int loc, int size)
        {
            Location = loc;
            Size = size;
        }

        public bool Contains(int position) => position >= Location && position < End;
    }


    internal struct GtMemConfig
    {
        public int FwVersion;
        public string FwVersionFull;
        public int Capacity;
        public int PageSize;
        public int SectorSize;
        public int RecordSize;
        public int WaypointsPerRecord;
        public GtRegion ConfigRegion;
        public GtRegion RecordRegion;
        public GtRegion DfuRegion;

        // Computed properties
        public int MaxRecords => RecordSize != 0 ? RecordRegion.Size / RecordSize : 0;
        /// <summary>
        /// MaxRecords and MaxRecordsPerSector fall back to 0 when RecordSize is 0 instead of
        /// dividing by zero, and both truncate. For example, RecordRegion.Size 1048576 with
        /// RecordSize 4096 gives 256 records.
        /// </summary>
        public int MaxRecordsPerSector => RecordSize != 0 ? SectorSize / RecordSize : 0;
        /// <summary>
        /// With 256 records and WaypointsPerRecord 100 this gives 25600; it is 0 whenever
        /// RecordSize is 0.
        /// </summary>
        public int MaxWaypoints => MaxRecords * WaypointsPerRecord;
    }

    /// <summary>
    /// Abstract base class of all connected GT devices.
    /// The specific device model should derive from this class.
    /// </summary>
    public abstract class GtDevice
    {
        #region Events

        /// <summary>
        /// Raised from OnDetached with the manager instance as sender, not this device.
        /// </summary>
        public event EventHandler<GtDeviceEventArgs> OnDeviceDetached;
        /// <summary>
        /// Raised inside a UI-dispatcher call by OnPostPropertyReady, after the manager has been
        /// notified.
        /// </summary>
        public event EventHandler<GtPropertyEventArgs> OnPropertyReady;

        #endregion


        #region Public methods

        public GtDevice()
        {
        }

        /// <summary>
        /// Both report false until Attached has supplied an agent with a port.
        /// </summary>
        public bool IsOpen => Port?.IsOpen ?? false;
        public bool IsAttached => Port?.IsPresent ?? false;
        public bool IsBusy { get; internal set; }
        public bool IsLocked { get; internal set; }
        public bool IsRtcTimeSynced { get; protected internal set; }
        public bool IsBluetoothLongRangeSupported => DeviceInfo.IsBluetoothLongRangeSupported();
        public GtModel Model => DeviceInfo.Model;
        public string DeviceID => DeviceInfo.DeviceID;
        public GtMode WorkingMode { get; internal set; }
        public GtSettings Settings { get; protected internal set; }
        public GtMemUsage MemoryUsage { get; protected internal set; }
        /// <summary>
        /// Starts as GtDeviceInfo.Empty, so Model and DeviceID can be read before any query;
        /// GetDeviceInfoAsync queries again whenever the cached value is not IsValid.
        /// </summary>
        public GtDeviceInfo DeviceInfo { get; protected internal set; } = GtDeviceInfo.Empty;
        public string PortName => Port?.PortName ?? "";

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="GtDevice"/> is
        /// being cancelling any async job.
        /// </summary>
        /// <value><c>true</c> if is canceling; otherwise, <c>false</c>.</value>
        public bool IsCanceling
        {
            // Reflects only the current source; after RenewCancellableIfAny replaces it, this
            // reads false again.
            get => mCancellationSource.IsCancellationRequested;
            set
            {
                if (value)
                {
                    mCancellationSource.Cancel();
                }
                else
                {
                    // Setting false swaps in a fresh source only if the current one was cancelled;
                    // an untouched source is kept.
                    RenewCancellableIfAny();
                }
            }
        }

        #endregion


        #region Async. device I/O methods

        /// <summary>
        /// Serves the cached DeviceInfo without I/O unless refresh is set or the cache is invalid.
        /// The cache is replaced only on success, but the agent's info is returned together with
        /// any failing status. It returns null info when CheckRunable fails.
        /// </summary>
        public async ValueTask<(GtStatus status, GtDeviceInfo info)> GetDeviceInfoAsync(bool refresh = false)
        {
            GtStatus status;

            // Passes false for the lock check, so this works on a locked device; GtDeviceUnknow
            // relies on it to identify the device.
            if ((status = CheckRunable(false, nameof(GetDeviceInfoAsync))) == GtStatus.ERR_NONE)
            {
                var info = DeviceInfo;
                if (refresh || !info.IsValid)
                {
                    // IsBusy is the flag CheckRunable tests, so a second call made while this one
                    // awaits gets ERR_BUSY instead of overlapping on the port.
                    IsBusy = true;
                    // Renewing first means an earlier Cancel does not abort this new job.
                    RenewCancellableIfAny();
                    (status, info) = await mXferAgent.GetDeviceInfoAsync(mCancellationSource);
                    if (status == GtStatus.ERR_NONE)
                    {
                        DeviceInfo = info;
                    }
                    IsBusy = false;
                    return (status, info);
                }
                return (GtStatus.ERR_NONE, info);
            }
            return (status, null);
        }

        public async ValueTask<(GtStatus status, GtMemUsage memUsage)> GetMemoryUsageAsync()
        {
            GtStatus status;

            if ((status = CheckRunable(false, nameof(GetMemoryUsageAsync))) == GtStatus.ERR_NONE)
            {
                IsBusy = true;
                RenewCancellableIfAny();
                (status, var info) = await mXferAgent.GetMemoryUsageAsync(mCancellationSource);
                IsBusy = false;

                return (status, info);
            }
            return (status, null);
        }

        public async ValueTask<(GtStatus status, System.Numerics.Vector3 value)> GetAccSensorValueAsync()
        {
            GtStatus status;

            if ((status = CheckRunable(false, nameof(GetAccSensorValueAsync))) == GtStatus.ERR_NONE)
            {
                IsBusy = true;
                RenewCancellableIfAny();
                (status, var value) = await mXferAgent.GetAccSensorValueAsync(mCancellationSource);
                IsBusy = false;

                return (status, value);
            }
            // A failed precondition yields the default, zero vector.
            return (status, default);
        }

        public async ValueTask<(GtStatus status, GtSettings settings)> GetSettingsAsync()
        {
            GtStatus status;

            // Passes true, so a locked device gets ERR_DENIED before any transfer.
            if ((status = CheckRunable(true, nameof(GetSettingsAsync))) == GtStatus.ERR_NONE)
            {
                IsBusy = true;
                RenewCancellableIfAny();
                (status, var settings) = await mXferAgent.GetSettingsAsync(mCancellationSource);
                IsBusy = false;

                return (status, settings);
            }
            return (status, null);
        }

        public async ValueTask<GtStatus> SetSettingsAsync(GtSettings settings)
        {
            GtStatus status;

            if ((status = CheckRunable(true, nameof(SetSettingsAsync))) == GtStatus.ERR_NONE)
            {
                IsBusy = true;
                RenewCancellableIfAny();
                status = await mXferAgent.SetSettingsAsync(settings, mCancellationSource);
                IsBusy = false;
            }
            return status;
        }

        public async ValueTask<GtStatus> ClearSettingsAsync()
        {
            GtStatus status;

            if ((status = CheckRunable(true, nameof(ClearSettingsAsync))) == GtStatus.ERR_NONE)
            {
                IsBusy = true;
                RenewCancellableIfAny();
                status = await mXferAgent.RemoveSettingsAsync(mCancellationSource);
                IsBusy = false;
            }
            return status;
        }

        public async ValueTask<(GtStatus status, List<GtWaypoint> wpList)> DownloadAsync(IProgress<ProgItem<GtWaypoint>> progress, bool removeAfter = false)
        {
            GtStatus status;

            if ((status = CheckRunable(true, nameof(DownloadAsync))) == GtStatus.ERR_NONE)
            {
                IsBusy = true;
                RenewCancellableIfAny();
                (status, var trackList) = await mXferAgent.DownloadRecordsAsync(removeAfter, progress, mCancellationSource);
                IsBusy = false;

                Log.D(TAG, $"DownloadAsync result.status={status}");
                return (status, trackList);
            }
            return (status, null);
        }

        public async ValueTask<GtStatus> ClearRecordsAsync(IProgress<ProgItem> progress)
        {
            GtStatus status;

            if ((status = CheckRunable(true, nameof(ClearRecordsAsync))) == GtStatus.ERR_NONE)
            {
                IsBusy = true;
                RenewCancellableIfAny();
                status = await mXferAgent.RemoveRecordsAsync(progress, mCancellationSource);
                IsBusy = false;
            }
            return status;
        }

        public async ValueTask<GtStatus> ResetAsync(IProgress<ProgItem> progress)
        {
            GtStatus status;

            if ((status = CheckRunable(false, nameof(ResetAsync))) == GtStatus.ERR_NONE)
            {
                IsBusy = true;
                RenewCancellableIfAny();
                status = await mXferAgent.ResetAsync(progress, mCancellationSource);
                IsBusy = false;
            }
            return status;
        }

        public async ValueTask<GtStatus> UnlockAsync(string password)
        {
            GtStatus status;

            if ((status = CheckRunable(false, nameof(UnlockAsync))) == GtStatus.ERR_NONE)
            {
                // Returns success without I/O when not locked. This method never clears IsLocked
                // itself.
                if (!IsLocked)
                {
                    Log.I(TAG, $"UnlockAsync NOP, not locked!");
                    return GtStatus.ERR_NONE;
                }
                IsBusy = true;
                RenewCancellableIfAny();
                status = await mXferAgent.UnlockAsync(password, mCancellationSource);
                IsBusy = false;
            }
            return status;
        }

        public async ValueTask<GtStatus> UpdateFirmwareAsync(GtFirmware firmware, IProgress<ProgItem> progress)
        {
            GtStatus status;

            // Logs under a fixed name rather than nameof, so failure messages read
            // "UpdateFirmware".
            if ((status = CheckRunable(true, "UpdateFirmware")) == GtStatus.ERR_NONE)
            {
                IsBusy = true;
                RenewCancellableIfAny();
                status = await mXferAgent.UpdateFirmwareAsync(firmware, progress, mCancellationSource);
                IsBusy = false;
            }
            return status;
        }

        /// <summary>
        /// Protected and virtual so derived models can replace how the post-attach properties are
        /// fetched; it requires an unlocked device.
        /// </summary>
        protected virtual async ValueTask<GtStatus> GetPostPropertiesAsync()
        {
            GtStatus status;

            if ((status = CheckRunable(true, nameof(GetPostPropertiesAsync))) == GtStatus.ERR_NONE)
            {
                IsBusy = true;
                RenewCancellableIfAny();
                status = await mXferAgent.GetPostPropertiesAsync(mCancellationSource);
                IsBusy = false;
            }
            return status;
        }

        #endregion


        #region Non-public methods, classes and vars

        private const string TAG = "DEVICE";

        /// <summary>
        /// Null until Attached runs; Port, IsOpen and IsAttached all read through it.
        /// </summary>
        internal GtXferAgent mXferAgent;
        internal object mRawConfig;
        internal bool mIsExtraInfoDone = false;

        internal UsbComPort Port => mXferAgent?.Port;
        internal DateTimeOffset LastCheckUpdateTime { get; set; }
        /// <summary>
        /// The same source is handed to every agent call, so Cancel or IsCanceling affects
        /// whichever job is running.
        /// </summary>
        protected CancellationTokenSource mCancellationSource = new();

        /// <summary>
        /// Order matters: CreateXfAccessor reads Port, which goes through mXferAgent, so the agent
        /// must be stored first. The back-reference is set before OnAttached starts opening the
        /// port.
        /// </summary>
        internal void Attached(GtXferAgent access)
        {
            mXferAgent = access;
            access.mXfer = CreateXfAccessor();
            access.Device = this;
            // OnAttached is async void, so Attached returns before the port has finished opening.
            OnAttached();
        }

        /// <summary>
        /// Does nothing if the device was never attached; otherwise marks the port absent, so
        /// IsAttached turns false at once, before the asynchronous close.
        /// </summary>
        internal void Detached()
        {
            if (mXferAgent != null)
            {
                Port.IsPresent = false;
                OnDetached();
            }
        }

        internal bool CheckPortAttached()
        {
            var port = Port;
            // Asks the manager with recheck set, which may be slower than the normal PnP state.
            return port != null && GtDeviceManager.Instance.CheckPortAttached(port, true);
        }

        protected virtual async void OnAttached()
        {
            Log.D(TAG, $"OnAttached/{GetType().Name}, info={DeviceInfo}");
            await mXferAgent.OpenAsync();
        }

        /// <summary>
        /// Awaits the close, disposes the agent, then raises OnDeviceDetached; callers of Detached
        /// are not awaited on this.
        /// </summary>
        protected virtual async void OnDetached()
        {
            Log.D(TAG, $"OnDetached/{GetType().Name}, model={Model}");
            if (mXferAgent != null)
            {
                await mXferAgent.CloseAsync();
                mXferAgent.Dispose();
            }
            OnDeviceDetached?.Invoke(GtDeviceManager.Instance, new GtDeviceEventArgs(this));
        }

        public override bool Equals(object obj)
        {
            if (obj is GtDevice that)
            {
                if (this == that)
                {
                    return true;
                }
                // Instances with an empty DeviceID are equal only to themselves; otherwise two
                // instances with the same ID are equal.
                return DeviceID.Length != 0 && DeviceID.Equals(that.DeviceID);
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Matches Equals: an empty ID falls back to the reference hash. The hash follows
            // DeviceID, so it changes when DeviceInfo is replaced.
            return DeviceID.Length == 0 ? base.GetHashCode() : DeviceID.GetHashCode();
        }

        public override string ToString()
        {
            return $"{{Info={DeviceInfo}, Port={PortName}}}";
        }

        /// <summary>
        /// Cancel any async job associated with this <see cref="GtDevice"/>.
        /// </summary>
        /// <remarks>
        /// This method doesn't STOP the awaitable task immediately, user should
        /// enforce this method to return ASAP if event handler has noticed it.
        /// </remarks>
        public void Cancel() => mCancellationSource.Cancel();

        internal virtual IGtAccess CreateXfAccessor()
        {
            // Picks the second-generation accessor when the port's hardware ID matches the GT120B
            // VID/PID, otherwise V1; GtDeviceG2S overrides this.
            return GtDeviceManager.Instance.Is2ndGeneration(Port) ? new GtXfAccessV2(this) : new GtXfAccessV1(this);
        }

        /// <summary>
        /// Checks run in order open, busy, locked, so a locked and busy device reports ERR_BUSY.
        /// With noLock false the lock check is skipped.
        /// </summary>
        internal GtStatus CheckRunable(bool noLock, string logName)
        {
            if (!IsOpen)
            {
                Log.E(TAG, $"{logName} fail! Port not open yet!");
                return GtStatus.ERR_NOT_OPEN;
            }
            else if (IsBusy)
            {
                Log.E(TAG, $"{logName} fail! Busy!");
                return GtStatus.ERR_BUSY;
            }
            else if (noLock && IsLocked)
            {
                Log.E(TAG, $"{logName} fail! Locked!");
                return GtStatus.ERR_DENIED;
            }
            return GtStatus.ERR_NONE;
        }

        protected void RenewCancellableIfAny()
        {
            if (mCancellationSource.IsCancellationRequested)
            {
                // A cancelled source cannot be reset, so a new one is created; an uncancelled one
                // is reused.
                mCancellationSource = new CancellationTokenSource();
            }
        }

        internal void OnPostPropertyReady(GtMemUsage memUsage, GtSettings settings)
        {
            // Args are built only from the non-null values; with both null, ReadyFlags is 0 and
            // nothing is raised.
            var eParam = new GtPropertyEventArgs(this, memUsage, settings);
            if (eParam.ReadyFlags != 0)
            {
                // must be invoked in  UI thread.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    GtDeviceManager.Instance.OnDevicePropertyReady(eParam);
                    OnPropertyReady?.Invoke(this, eParam);
                });

                // Set only when both values arrive in the same call; two calls each carrying one
                // never set mIsExtraInfoDone.
                if (eParam.ReadyFlags == (GtPropertyEventArgs.Flag.MEMUSAGE | GtPropertyEventArgs.Flag.SETTINGS))
                {
                    mIsExtraInfoDone = true;
                }
            }
        }

        #endregion
    }

    /// <summary>
    /// Serves only as a temporary placeholder.
    /// </summary>
    /// <remarks>
    /// It will exchange the placeholder with the correct device instance later.
    /// </remarks>
    internal class GtDeviceUnknow : GtDevice
    {
        /// <summary>
        /// Millisecond waits: Old is used right after the manager opens, New otherwise.
        /// </summary>
        internal (int Old, int New) Delays;

        internal GtDeviceUnknow(GtXferAgent access, bool newGenDevice)
        {
            // Second-generation ports wait 1000 ms in the New case, others 500 ms.
            Delays = newGenDevice ? (500, 1000) : (500, 500);
            Attached(access);
        }

        protected override async void OnAttached()
        {
            Log.D("DEVICE", $"OnAttached/{GetType().Name}, info={DeviceInfo}");

            var devManager = GtDeviceManager.Instance;
            // True when a tolerant-detached device owned this same port, meaning it may have just
            // been restarted.
            var devMaybeJustRestartedByUs = devManager.IsTolerant(this);
            if (devMaybeJustRestartedByUs)
            {
                // In production mode this waits at least 1000 ms; otherwise it waits Delays.Old
                // (500 ms).
                await Task.Delay(ObreLin.IsProductionMode ? Math.Max(Delays.New, 1000) : Delays.Old);
            }
            await mXferAgent.OpenAsync();
            if (mXferAgent.IsOpen)
            {
                // OpenTimestamp holds UtcNow ticks from Open, so within 3 s of Open the Old delay
                // applies. Example: a second-generation device plugged in 10 s later waits 1000
                // ms. If the manager was closed, OpenTimestamp is 0 and the difference is large.
                var ms = new TimeSpan(DateTime.UtcNow.Ticks - devManager.OpenTimestamp).TotalSeconds < 3 ? Delays.Old : Delays.New;
                // Not awaited; OnAttached finishes while recognition runs in the background.
                TryRecognizeDeviceAsync(ms);
            }
            else if (devMaybeJustRestartedByUs)
            {
                Log.W("DEVICE", PortName + " is back, but unable to access!");
                // Lets the manager complete the re-attach of the old instance even though this
                // port could not be opened.
                GtDeviceManager.Instance.OnDeviceUnrecognized(this);
            }
        }

        protected override void OnDetached()
        {
            // Cancels the shared source so a pending TryRecognizeDeviceAsync delay stops before
            // the base closes the agent.
            IsCanceling = true;
            mCancellationSource.Cancel();
            base.OnDetached();
        }

        protected async void TryRecognizeDeviceAsync(int delayMs)
        {
            // Continues only when Utils.Delay returns true for this token.
            if (await Utils.Delay(delayMs, mCancellationSource.Token))
            {
                // Open state and agent are checked again because the port may have been detached
                // during the wait; refresh forces a real query.
                if (IsOpen && mXferAgent != null && (await GetDeviceInfoAsync(true)).status == GtStatus.ERR_NONE)
                {
                    GtDeviceManager.Instance.OnDeviceRecognized(this);
                }
            }
        }
    }

    public static class GtDeviceExtension
    {
        /// <summary>
        /// Range excludes MODEL_023Cold itself and includes MODEL_029Sold.
        /// </summary>
        public static bool IsOldModel(this GtModel model) => model > GtModel.MODEL_023Cold && model <= GtModel.MODEL_029Sold;

        internal static bool IsOldModel(this GtModel model, out GtModelOld oldModel)
        {
            if (IsOldModel(model))
            {
                // Maps by offset: the model one past MODEL_023Cold becomes GtModelOld value 1.
                oldModel = (GtModelOld)(model - GtModel.MODEL_023Cold);
                return true;
            }
            oldModel = GtModelOld.UNKNOWN;
            return false;
        }

        /// <summary>
        /// Excludes MODEL_AQ9800 and every model in the old range.
        /// </summary>
        public static bool IsBluetoothSupported(this GtModel model)  => model != GtModel.MODEL_AQ9800 && !IsOldModel(model);

        public static bool IsBluetoothLongRangeSupported(this GtDeviceInfo devInfo)
        {
            // Also requires the firmware version to compare at or above the literal shown.
            return IsBluetoothSupported(devInfo.Model) &&
                GtDeviceInfo.CompareVersions(devInfo.FirmwareVersion, "1.2.220512") >= 0;
        }

        /// <summary>
        /// When dbContext is null, a context is created here and disposed on return. A missing
        /// device row is inserted and DeviceInfo is replaced by the inserted item. A row with
        /// another RowID has its RowID copied into the existing DeviceInfo object instead. In both
        /// cases the current settings are written under the new row ID.
        /// </summary>
        internal static void EnsureDbConsistency(this GtDevice device, GtDbContext dbContext, out long devRowID)
        {
            using var ownedContext = dbContext == null ? GtDbManager.Instance.NewDbContext : null;
            dbContext ??= ownedContext;

            var oldDevInfo = device.DeviceInfo;
            var oldDevID = oldDevInfo.RowID;
            var dbDevInfo = dbContext.Devices.FirstOrDefault(d => d.DeviceID.Equals(oldDevInfo.DeviceID));
            var consistencyBroken = false;

            if (dbDevInfo == null)
            {
                device.DeviceInfo = GtDbUtils.AddDeviceItem(dbContext, oldDevInfo);
                consistencyBroken = true;
            }
            else
            if (dbDevInfo.RowID != oldDevInfo.RowID)
            {
                device.DeviceInfo.RowID = dbDevInfo.RowID;
                consistencyBroken = true;
            }
            // devRowID is always assigned, including when nothing changed.
            devRowID = device.DeviceInfo.RowID;

            if (consistencyBroken)
            {
                Log.D("DEVICE", $"{nameof(EnsureDbConsistency)}, devInfoDB changed! devRowID={oldDevID}->{devRowID}");
                if (device.Settings != null)
                {
                    GtDbUtils.SetDeviceSettings(dbContext, devRowID, device.Settings);
                }
            }
        }
    }

    /// <summary>
    /// Behaves as GtDeviceV2 except that it always uses the G2S accessor, whatever the port's
    /// hardware ID.
    /// </summary>
    internal class GtDeviceG2S : GtDeviceV2
    {
        public GtDeviceG2S(GtDeviceUnknow from) : base(from) { }

        internal override IGtAccess CreateXfAccessor() => new GtXfAccessG2S(this);
    }
}
