/*
 * Drives legacy loggers through the native GtLegacy library, using one handle opened by
 * GtLegacyManager. Every device call first checks that the handle is valid and then converts the
 * native error to GtStatus. Results are mirrored into the shared GtDevice: memory usage, settings,
 * info and lock state, with settings also written to the database row. Downloads are handed to a
 * GtLegacyDownloader that exists only while DoDownloadAsync runs. The native callback forwards
 * messages to it. mCsLock serializes most native calls.
 */
using ObreLin.Data;
using Gt100Api = ObreLin.PInvokeWrap.Gt100Api;
using ObreLin.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;

namespace ObreLin.Device.Legacy
{
    /// <summary>
    /// For legacy logger devices : GT-600, GT-600R, GT-300P
    /// </summary>
    internal class GtXfAccessV1 : IGtAccess
    {
        #region - Private members -

        #region > Internal static methods <
        private const string TAG = "XFR1";

        #endregion

        public GtDevice Device { get; set; }


        #endregion // Private members

        /// <summary>
        /// The unlock state has three values, where null means unknown. It is null before settings
        /// are read and again after Close. Each assignment also sets Device.IsLocked: true gives
        /// unlocked, false gives locked, and null gives not locked.
        /// </summary>
        internal bool? IsUnlocked
        {
            get => mIsUnlockedNull;
            private set
            {
                mIsUnlockedNull = value;
                Device.IsLocked = mIsUnlockedNull == null ? false : !mIsUnlockedNull.Value;
            }
        }
        private bool? mIsUnlockedNull;

        internal GtMemUsage MemUsage
        {
            get => Device.MemoryUsage;
            // A null value is ignored, so a failed read never clears the cached memory usage.
            set { if (value != null) { Device.MemoryUsage = value; } }
        }

        internal GtSettings Settings
        {
            get => Device.Settings;
            // Lock state is only derived from settings when it is unknown or security is off. For
            // example, security enabled with IsUnlocked null gives false, so the device is locked.
            // A later read with security still enabled keeps a true value that DoUnlockDevice set.
            set
            {
                if (value != null)
                {
                    Device.Settings = value;

                    // Only update whenever security is disabled. Otherwise, trust user instead
                    if (IsUnlocked == null || value.Feature0.Security.IsEnabled == false)
                        IsUnlocked = !value.Feature0.Security.IsEnabled;

                    // Update to DB if device is cached
                    if (Device.DeviceInfo.RowID != 0)
                    {
                        // The context is disposed right after the single write, so each settings
                        // change opens its own short-lived database context.
                        using (var db = GtDbManager.Instance.NewDbContext)
                        {
                            db.SetDeviceSettings(Device.DeviceInfo.RowID, value);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The handle starts invalid and Close resets it. IsAccessable compares against this value,
        /// so an invalid handle means not open.
        /// </summary>
        private IntPtr mDevHandle = Gt100Api.GtLegacy.INVALID_HANDLE_VALUE;
        /// <summary>
        /// Monitor locks are reentrant, so Open can call Close while it holds this lock without
        /// deadlocking.
        /// </summary>
        private readonly object mCsLock = new object();

        #region - Constructor / Destructor / Initialize / Dispose -

        public GtXfAccessV1(GtDevice device)
        {
            Device = device;
        }

        #endregion

        #region - Public methods -

        /// <summary>
        /// The port is marked as externally controlled because the native library opens it.
        /// GtDownloadInvoke is registered as the device callback. If the open succeeds but the port
        /// is no longer present, Close runs at once. When the handle is valid, Close clears
        /// IsOpenByExternal, so the method returns false.
        /// </summary>
        public bool Open(UsbComPort port)
        {
            Log.D(TAG, $"Open, port={port.PortName}");

            lock (mCsLock)
            {
                var portName = port.PortName;
                port.IsCtrlByExternal = true;
                port.IsOpenByExternal = GtLegacyManager.Instance.Open(portName, out mDevHandle, GtDownloadInvoke);

                if (port.IsOpenByExternal && !port.IsPresent)
                    Close(port);
            }
            return port.IsOpenByExternal;
        }

        /// <summary>
        /// Forward device messages to the active downloader
        /// </summary>
        private bool GtDownloadInvoke(Gt100Api.GtLegacy.GT_ERROR error, Gt100Api.GtLegacy.GT_CALLBACK_TYPE type, IntPtr pData)
        {
            // Messages are only taken while a download is running and not cancelled; otherwise
            // false tells the library they were not handled. The check reads mCancellationSource
            // whenever a downloader exists, so SetCancellationTokenSource must be called before a
            // download.
            if (mDownloader != null && !mCancellationSource.IsCancellationRequested)
            {
                mDownloader.OnDeviceMessage(error, type, pData);
                return true;
            }
            return false;
        }

        public void Close(UsbComPort port)
        {
            Log.D(TAG, $"Close");

            lock (mCsLock)
            {
                // A null log name makes the check silent, because closing a port that is not open
                // is expected.
                if (IsAccessable(null))
                {
                    // Make sure download end before disconnection.
                    mDownloader?.WaitingForDownloadEnd(60 * 1000);

                    // The native close only happens after a running download has ended or the 60
                    // second wait has passed.
                    GtLegacyManager.Instance.Close(mDevHandle);
                    mDevHandle = Gt100Api.GtLegacy.INVALID_HANDLE_VALUE;
                    port.IsOpenByExternal = false;

                    // reset all properties
                    IsUnlocked = null;
                }
            }
        }

        private bool IsAccessable(string logName)
        {
            // Only the handle is checked. An error is logged only when a non-empty name is given.
            var isOk = (mDevHandle != Gt100Api.GtLegacy.INVALID_HANDLE_VALUE);
            if ((isOk == false) && (logName != null) && (logName.Length > 0))
            {
                Log.E(TAG, $"{logName}< fail! Device not open yet!");
            }
            return isOk;
        }

        /// <summary>
        /// This is non-null only while DoDownloadAsync runs. It also serves as the busy flag and as
        /// the target for native messages.
        /// </summary>
        GtLegacyDownloader mDownloader;
        public void SetCancellationTokenSource(CancellationTokenSource src)
        {
            mCancellationSource = src;
        }
        CancellationTokenSource mCancellationSource;

        /// <summary>
        /// Send Request to device
        /// </summary>
        /// <param name="request">Request</param>
        /// <returns></returns>
        public GtResponse SendRequest(GtRequest request)
        {
            return null; // no support
        }

        /// <summary>
        /// Create Request on certain type of devices
        /// </summary>
        /// <param name="cmd">If is command request</param>
        /// <param name="data">Payload data</param>
        /// <param name="expectAckLen">Expect length of response</param>
        /// <param name="maxRetry">Max times of resend</param>
        /// <returns></returns>
        public GtRequest CreateRequest(bool cmd, byte[] data, int expectAckLen, int maxRetry)
        {
            return null; // no support
        }

        /// <summary>
        /// Get device's brief info. OEM binding specific
        /// </summary>
        /// <returns></returns>
        public GtStatus DoGetDeviceInfo(out GtDeviceInfo info)
        {
            info = null;
            Log.D(TAG, $"DoGetDeviceInfo");
            lock (mCsLock)
            {
                if (!IsAccessable("DoGetDeviceInfo"))
                {
                    return GtStatus.ERR_NOT_OPEN;
                }

                // Memory is read first because its capacity feeds ToDeviceInfo. If that read
                // fails, GetDevInfo is skipped and the memory status is returned.
                var status = DoGetMemoryUsageEx(out var memInfo, out var recSize, out var memCapSize);

                if (status == GtStatus.ERR_NONE)
                {
                    var devInfo = new Gt100Api.GtLegacy.SGTDEVINFO();
                    var error = Gt100Api.GtLegacy.GetDevInfo(mDevHandle, ref devInfo);
                    status = Gt100Api.GtLegacy.ToStatus(error);

                    if (status == GtStatus.ERR_NONE)
                    {
                        // Settings are then re-read and their status ignored. The Settings setter
                        // updates lock state and writes to the database, using the RowID of the
                        // info just stored.
                        info = Gt100Api.GtLegacy.ToDeviceInfo(devInfo, memCapSize);
                        this.Device.DeviceInfo = info;
                        Device.MemoryUsage = memInfo;
                        Device.IsRtcTimeSynced = devInfo.bRTCWorking;

                        // Update info that might not exists in DB
                        DoGetSettingsEx(false, out var settings);
                    }
                    Log.D(TAG, $"DoGetDeviceInfo< status={status}({error}), info={info}");
                }
                return status;
            }
        }

        /// <summary>
        /// Get device's memory information
        /// </summary>
        /// <returns></returns>
        public GtStatus DoGetMemoryUsage(out GtMemUsage info)
        {
            lock (mCsLock)
            {
                return DoGetMemoryUsageEx(out info, out var recSize, out var memCapSize);
            }
        }

        /// <summary>
        /// This helper takes no lock itself. DoGetMemoryUsage and DoGetDeviceInfo call it while
        /// holding mCsLock. All three out values stay null or 0 on failure.
        /// </summary>
        GtStatus DoGetMemoryUsageEx(out GtMemUsage info, out int recSize, out int memCapSize)
        {
            info = null;
            recSize = 0;
            memCapSize = 0;

            Log.D(TAG, $"DoGetMemoryUsageEx");
            if (!IsAccessable("DoGetMemoryUsageEx"))
            {
                return GtStatus.ERR_NOT_OPEN;
            }

            Gt100Api.GtLegacy.SGTMEMINFO memInfo = new Gt100Api.GtLegacy.SGTMEMINFO();
            var error = Gt100Api.GtLegacy.GetMemInfo(mDevHandle, ref memInfo);
            var status = Gt100Api.GtLegacy.ToStatus(error);

            if (status == GtStatus.ERR_NONE)
            {
                info = Gt100Api.GtLegacy.ToMemUsage(memInfo);
                // The record size and capacity are cast to int for the callers.
                recSize = (int)memInfo.recordSize;
                memCapSize = (int)memInfo.memoryCapacity;
                MemUsage = info;
            }

            Log.D(TAG, $"DoGetMemoryUsageEx< status={status}({error}), info={info}, recSize={recSize}, memCap={memCapSize}");
            return status;
        }

        /// <summary>
        /// Device does not support this
        /// </summary>
        /// <returns></returns>
        public GtStatus DoGetAccSensorValue(out Vector3 vector)
        {
            // Returns a zero vector with ERR_NOT_SUPPORT.
            vector = new Vector3();
            return GtStatus.ERR_NOT_SUPPORT;
        }

        /// <summary>
        /// Get configuration from device
        /// </summary>
        /// <returns></returns>
        public GtStatus DoGetSettings(out GtSettings settings)
        {
            lock (mCsLock)
            {
                return DoGetSettingsEx(false, out settings);
            }
        }

        /// <summary>
        /// The refresh flag is passed as it is to native GetConfig; every shown caller passes
        /// false.
        /// </summary>
        GtStatus DoGetSettingsEx(bool refresh, out GtSettings settings)
        {
            settings = null;
            Log.D(TAG, $"DoGetSettingsEx, refresh={refresh}");
            if (!IsAccessable("DoGetSettingsEx"))
            {
                return GtStatus.ERR_NOT_OPEN;
            }

            var config = new Gt100Api.GtLegacy.SGTCONFIG();
            var error = Gt100Api.GtLegacy.GetConfig(mDevHandle, ref config, refresh);
            var status = Gt100Api.GtLegacy.ToStatus(error);

            if (status == GtStatus.ERR_NONE)
            {
                settings = Gt100Api.GtLegacy.ToSettings(config);
                // Assigning through the Settings property, not the field, applies the lock-state
                // rule and the database write.
                Settings = settings;
            }

            Log.D(TAG, $"DoGetSettingsEx< status={status}({error}), config={settings}");
            return status;
        }

        /// <summary>
        /// Set configuration to device
        /// </summary>
        /// <returns></returns>
        public GtStatus DoSetSettings(GtSettings settings)
        {
            Log.D(TAG, $"DoSetSettings, config={settings}");
            GtStatus status;
            Gt100Api.GtLegacy.GT_ERROR error;
            lock (mCsLock)
            {
                if (!IsAccessable("DoSetSettings"))
                {
                    return GtStatus.ERR_NOT_OPEN;
                }

                // On success the caller's own object is cached, not a copy, and the device's
                // extra-info flag is reset.
                var newConfig = Gt100Api.GtLegacy.ConvertConfig(settings);
                error = Gt100Api.GtLegacy.SetConfig(mDevHandle, ref newConfig);
                status = Gt100Api.GtLegacy.ToStatus(error);

                if (GtStatus.ERR_NONE == status)
                {
                    Settings = settings;
                    this.Device.mIsExtraInfoDone = false;
                }
            }
            Log.D(TAG, $"DoSetSettings< status={status}({error})");
            return status;
        }

        /// <summary>
        /// Remove configuration from device
        /// </summary>
        /// <returns></returns>
        public GtStatus DoRemoveSettings(bool restart = true)
        {
            Log.D(TAG, $"DoRemoveSettings");
            GtStatus status;
            Gt100Api.GtLegacy.GT_ERROR error;

            lock (mCsLock)
            {
                if (!IsAccessable("DoRemoveSettings"))
                {
                    return GtStatus.ERR_NOT_OPEN;
                }
                error = Gt100Api.GtLegacy.ResetConfig(mDevHandle);
                status = Gt100Api.GtLegacy.ToStatus(error);

                if (GtStatus.ERR_NONE == status)
                {
                    // After the native reset, settings are read back, so the cache, lock state and
                    // database row reflect what the device now holds.
                    DoGetSettingsEx(false, out var settings);
                }
            }
            Log.D(TAG, $"DoRemoveSettings< status={status}({error})");
            return status;
        }

        /// <summary>
        /// Get the default settings
        /// </summary>
        /// <returns></returns>
        public virtual GtSettings DefaultSettings()
        {
            var settings = new GtSettings();
            // The log interval is 5 for GT600 and 6 for every other model. Feature4 is marked
            // unsupported, unlike Features 1 to 3.
            settings.Feature0.LogInterval = Device.Model == GtModel.GT600 ? 5 : 6;
            settings.Feature0.IsLedEnabled = true;
            settings.Feature0.IsButtonEnabled = true;
            settings.Feature1.IsSupported = true;
            settings.Feature2.IsSupported = true;
            settings.Feature3.IsSupported = true;
            settings.Feature3.IsMotionSensorEnabled = true;
            settings.Feature3.IsGpsOnChargingEnabled = false;
            settings.Feature4.IsSupported = false;
            return settings;
        }

        /// <summary>
        /// Do download waypoints from device. Has cache-hit optimization
        /// </summary>
        /// <param name="removeAfter">Remove logs after download</param>
        /// <param name="progress">Progress report</param>
        public async ValueTask<(GtStatus, List<GtWaypoint>)> DoDownloadAsync(bool removeAfter, IProgress<ProgItem<GtWaypoint>> progress)
        {
            // A second call while a download is running returns ERR_BUSY with an empty list and
            // does not touch the running downloader.
            if (mDownloader != null)
            {
                return (GtStatus.ERR_BUSY, new List<GtWaypoint>());
            }
            try
            {
                // While the downloader exists, GtDownloadInvoke forwards native callback messages
                // to it.
                mDownloader = new GtLegacyDownloader(mDevHandle);

                return await mDownloader.StartDownloadAsync(Device, progress, mCancellationSource);
            }
            catch (Exception ex)
            {
                Log.E(TAG, $"DoDownloadAsync failed!", ex);
                // After an exception, the downloader's last status and the waypoints it had
                // collected so far are returned, so partial results are not lost.
                return (mDownloader.LastStatus, mDownloader.Waypoints);
            }
            finally
            {
                // Disposing and clearing the downloader in finally stops callback forwarding and
                // lets the next download start.
                mDownloader.Dispose();
                mDownloader = null;
            }
        }

        /// <summary>
        /// Clear records on device
        /// </summary>
        /// <returns></returns>
        public GtStatus DoRemoveRecords(IProgress<ProgItem> progress)
        {
            // Progress is not reported. Passing true makes a successful clear fire
            // OnPostPropertyReady.
            return DoRemoveRecordsEx(true);
        }

        GtStatus DoRemoveRecordsEx(bool postReady)
        {
            Log.D(TAG, $"DoRemoveRecordsEx, post={postReady}");
            if (!IsAccessable("DoRemoveRecordsEx"))
            {
                return GtStatus.ERR_NOT_OPEN;
            }

            var error = Gt100Api.GtLegacy.ClearRecords(mDevHandle);
            var status = Gt100Api.GtLegacy.ToStatus(error);

            if (status == GtStatus.ERR_NONE)
            {
                // Memory usage is refreshed after clearing so OnPostPropertyReady sees the emptied
                // memory. If that read fails, memInfo is null.
                DoGetMemoryUsageEx(out var memInfo, out _, out _);
                if (postReady)
                {
                    Device.OnPostPropertyReady(memInfo, Settings);
                }
            }
            Log.D(TAG, $"DoRemoveRecordsEx< status={status}({error})");
            return status;
        }

        /// <summary>
        ///  Do factory reset
        /// </summary>
        /// <returns></returns>
        public GtStatus DoReset(IProgress<ProgItem> progress)
        {
            Log.D(TAG, $"DoReset");
            // Settings are removed first; records are only cleared if that succeeds.
            // OnPostPropertyReady is suppressed in the inner clear, so it fires once at the end
            // with the cached memory usage and settings.
            var status = DoRemoveSettings(true);
            if (status == GtStatus.ERR_NONE)
            {
                status = DoRemoveRecordsEx(false);
            }
            if (status == GtStatus.ERR_NONE)
            {
                Device.OnPostPropertyReady(MemUsage, Settings);
            }
            Log.D(TAG, $"DoReset< status={status}");

            return status;
        }

        /// <summary>
        /// Unlock device for configuration actions (eg. Settings, Factory Reset, Clear Logs, etc.)
        /// </summary>
        /// <param name="password"></param>
        /// <returns></returns>
        public GtStatus DoUnlockDevice(string password)
        {
            // Unlocking is decided locally against the cached settings, so settings must have been
            // read first. Security off unlocks whatever the password is. Security on with a wrong
            // password sets IsUnlocked false, so Device.IsLocked becomes true and ERR_AUTH_FAIL is
            // returned.
            IsUnlocked = !Settings.Feature0.Security.IsEnabled || (password == Settings.Feature0.Security.Password);
            if (!IsUnlocked.Value)
            {
                return GtStatus.ERR_AUTH_FAIL;
            }
            return GtStatus.ERR_NONE;
        }

        #region > Firmware <

        public GtStatus DoUpdateFirmware(GtFirmware firmware, IProgress<ProgItem> progress)
        {
            // Firmware update is reported as not supported.
            return GtStatus.ERR_NOT_SUPPORT;
        }
        #endregion

        #endregion // Public methods
    }
}
