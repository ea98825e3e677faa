using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using ObreLin.Data;
using ObreLin.Device.Dfu;
using ObreLin.Utilities;

namespace ObreLin.Device
{
    /// <summary>
    /// Manage all GT devices, singleton recommended.
    /// </summary>

    public sealed class GtDeviceManager
    {
        #region Public accessor and events

        /// <summary>
        /// Singleton accessor.
        /// </summary>
        public static GtDeviceManager Instance { get => mSingleton.Value; }

        /// <summary>
        /// Get all attached <see cref="GtDevice">device(s)</see> which has readable properties dereived from <see cref="GtDevice"/> base.
        /// </summary>
        public GtDevice[] AttachedDevices { get => mLiveDevices
                .Where(d => d is not GtDeviceUnknow)
                .ToArray(); }

        /// <summary>
        /// Get all tolerant detached <see cref="GtDevice">device(s)</see> and supposed that have not been detached
        /// originally but just been temporarily detached due to abrupt power state change or other reason.
        /// </summary>
        /// <see cref="OnDeviceAttached"/>
        /// <see cref="OnDeviceDetached"/>
        public GtDevice[] TolerantDevices { get => mTolerantDetach?.Devices.ToArray() ?? Array.Empty<GtDevice>(); }

        internal IEnumerable<GtDevice> ActiveDevices
        {
            get
            {
                var devs = AttachedDevices.ToHashSet();
                if (mTolerantDetach != null)
                {
                    foreach (var d in mTolerantDetach.Devices)
                        devs.Add(d);
                }
                return devs;
            }
        }

        /// <summary>
        /// Event of new com <see cref="GtPort">port</see> added. May add both of Windows COM port which may or
        /// may not as long as the USB driver exists.
        /// </summary>
        public event System.EventHandler<GtPortEventArgs> OnPortAdded;

        /// <summary>
        /// Event of existing com <see cref="GtPort">port</see> removed. May remove both of Windows COM port which may
        /// or may not as long as the USB adapter plugged off.
        /// </summary>
        public event System.EventHandler<GtPortEventArgs> OnPortRemoved;

        /// <summary>
        /// Event of new GT <see cref="GtDevice">device</see> attached.
        /// </summary>
        public event System.EventHandler<GtDeviceEventArgs> OnDeviceAttached;

        /// <summary>
        /// Event of existing GT <see cref="GtDevice">device</see> removed.
        /// </summary>
        public event System.EventHandler<GtDeviceEventArgs> OnDeviceDetached;

        /// <summary>
        /// Event of <see cref="GtDevice">device</see> property (such as transfer key, settings) ready to access.
        /// Equivalent to routing of <see cref="GtDevice.OnPropertyReady"/>.
        /// </summary>
        public event System.EventHandler<GtPropertyEventArgs> OnDevicePropReady;

        /// <summary>
        /// Event of device new firmware available. Does not apply to legacy model.
        /// </summary>
        public event System.EventHandler<GtNewFirmwareEventArgs> OnNewFirmwareAvailable;
        #endregion

        /// <summary>
        /// A timestamp that mark sdk open state and time, or zero if Closed.
        /// </summary>
        public long OpenTimestamp { get; private set; }

        #region Internal attributes

        readonly List<GtDevice> mLiveDevices = new();
        readonly Dictionary<GtDevice, DevLiveInfo> mLiveCache = new();
        private readonly global::ObreLin.Utilities.Handler mHandler = new();

        /// <summary>
        /// Internal GtDevice live information, mainly the cached secret key.
        /// </summary>
        internal class DevLiveInfo
        {
            /// <summary>
            /// 64-bit transfer secret key.
            /// </summary>
            public long SecretKeyLong;
        }

        ///<summary>
        /// Container of tolerant detach devices.
        /// </summary>
        class TolerantDetachment
        {
            /// <summary>
            /// Container of device of tolerant detach mechanism
            /// </summary>
            readonly Dictionary<GtDevice, TdInfo> mPool = new();

            /// <summary>
            /// The tolerant detach device container info class
            /// </summary>
            class TdInfo
            {
                internal int DetachCount;
                internal long DetachTimestamp;
                internal CancellationTokenSource DelayedCancelSrc;
                internal int AttachCount;
                internal long AttachTimestamp;
                internal int MaxWaitAattachTimeout;
                internal Action<object> OnAttachCallback;
                internal object OnAttachParam;
                internal bool AutoRemove;

                internal void SetDetachNow()
                {
                    DetachCount += 1;
                    DetachTimestamp = DateTime.Now.Ticks;
                    DelayedCancelSrc?.Cancel();
                    DelayedCancelSrc = new CancellationTokenSource();
                }

                internal void SetAttachNow()
                {
                    AttachCount += 1;
                    AttachTimestamp = DateTime.Now.Ticks;
                    DelayedCancelSrc?.Cancel();
                }
            }

            public IEnumerable<GtDevice> Devices => mPool.Keys;

            /// <summary>
            /// Whether the <paramref name="device"/> exists in tolerant detach container.
            /// </summary>
            /// <param name="device"></param>
            public bool Contains(GtDevice device)
            {
                return Contains(device, out _);
            }

            /// <summary>
            /// Whether the <paramref name="find"/> exists in tolerant detach container, and pointer the existing <paramref name="device"/>.
            /// </summary>
            public bool Contains(GtDevice find, out GtDevice device)
            {
                lock (mPool)
                {
                    device = mPool.Keys.FirstOrDefault(d => d.Equals(find));
                    return device is not null || Contains(find.Port, out device);
                }
            }

            public bool Contains(UsbComPort port, out GtDevice device)
            {
                lock (mPool)
                {
                    device = mPool.Keys.FirstOrDefault(d => port.Equals(d.Port));
                    return device is not null;
                }
            }

            public void Add(GtDevice device, System.Action<object> onCbAttach, int maxTimeout, bool autoRemove)
            {
                lock (mPool)
                {
                    Remove(device);

                    var cbdetach = new TdInfo
                    {
                        OnAttachCallback = onCbAttach,
                        OnAttachParam = null,
                        MaxWaitAattachTimeout = maxTimeout,
                        AutoRemove = autoRemove
                    };
                    mPool.Add(device, cbdetach);
                }
            }

            public void Remove(GtDevice device)
            {
                Remove(device, out _);
            }

            private bool Remove(GtDevice device, out TdInfo detach)
            {
                lock (mPool)
                {
                    if (mPool.TryGetValue(device, out detach))
                    {
                        mPool.Remove(device);
                        detach?.DelayedCancelSrc?.Cancel();
                        return true;
                    }
                }
                return false;
            }

            public void Reset()
            {
                lock (mPool)
                {
                    foreach (var d in mPool.Keys)
                    {
                        mPool[d]?.DelayedCancelSrc?.Cancel();
                    }
                    mPool.Clear();
                }
            }

            internal void OnDetachAndWait(GtDevice device, Handler handler, Action timeoutProc, int delayMs = 0)
            {
                TdInfo detach;
                lock (mPool)
                {
                    if (mPool.TryGetValue(device, out detach))
                    {
                        var toProc = new Action(() =>
                        {
                            if (detach.AutoRemove)
                                Remove(device);
                            timeoutProc?.Invoke();
                        });
                        detach.SetDetachNow();
                        Log.D(TAG, $"Tolerant detach on {device.PortName}, count={detach.DetachCount}");
                        delayMs = Math.Max(Math.Max(delayMs, detach.MaxWaitAattachTimeout), 5000);
                        handler.Post(toProc, delayMs, detach.DelayedCancelSrc.Token);
                    }
                }
            }

            internal void OnReAttach(GtDevice device, Handler handler, GtDevice newAttachInstance)
            {
                lock (mPool)
                {
                    if (mPool.TryGetValue(device, out var detach))
                    {
                        detach.SetAttachNow();
                        Log.D(TAG, $"Tolerant re-attach device={newAttachInstance.DeviceInfo} on {newAttachInstance.PortName}, " +
                            $"count={detach.AttachCount}, ticks={detach.AttachTimestamp-detach.DetachTimestamp}");
                        if (detach.AutoRemove)
                            Remove(device);
                        handler.Post(arg =>
                        {
                            detach.OnAttachCallback(arg);
                            arg.Detached(); // One time attach call only!
                        }, newAttachInstance);
                    }
                }
            }
        }

        TolerantDetachment mTolerantDetach;
        #endregion

        private const string TAG = "DEVMGR";
        private GtDeviceManager()
        {
        }

        private UsbComMonitor mUsbComMon = null;

        private bool mIsOpen = false;
        private static readonly string USB_VIDPID_GT120B = "VID_0DF7&PID_0920";
        private static readonly string USB_VIDPID_GT120 = "VID_0DF7&PID_0900";
        private static readonly string[] USB_VIDPID = new[] { USB_VIDPID_GT120B, USB_VIDPID_GT120 };
        private static readonly Lazy<GtDeviceManager> mSingleton = new(() => new GtDeviceManager());

        #region Public APIs and events
        /// <summary>
        /// Open manager operation. Any APIs should be called only after <paramref name="Open"/> return true
        /// </summary>
        public bool Open()
        {
            Close();
            Log.D(TAG, "Open");
            if (mUsbComMon == null)
            {
                mUsbComMon = new UsbComMonitor(mHandler, false);
            }
            OpenTimestamp = DateTime.UtcNow.Ticks;
            mUsbComMon.OnPortChanged -= OnPortChanged;
            mUsbComMon.OnPortChanged += OnPortChanged;
            mIsOpen = mUsbComMon.Open(USB_VIDPID);
            mTolerantDetach ??= new();
            mFwAvilChecker ??= new();
            return mIsOpen;
        }

        /// <summary>
        /// Closes manager operation.
        /// </summary>
        public void Close()
        {
            if (mIsOpen)
            {
                Log.D(TAG, "Close");
                mUsbComMon.OnPortChanged -= OnPortChanged;
                mUsbComMon.Close();
                mLiveDevices.RemoveAll(d => {
                    d.Detached();
                    return true;
                });
                mTolerantDetach.Reset();
                mFwAvilChecker.Reset();
                mFwAvilCheckerCancel?.Cancel();
                mIsOpen = false;
                OpenTimestamp = 0;
            }
        }

        /// <summary>
        /// Calling that method to close an <see cref="GtPort"/> port operation manually, if the port is working but its
        /// relevant device (that has <see cref="GtDevice.PortName">the same port name</see>) is absent.
        /// Usually not necessary.
        /// </summary>
        /// <param name="removed">true: remove the serial port and therefore cleanup all memory data of the relevant
        /// device, this is the default.</param>
        /// <remarks>
        /// <para>
        /// If <paramref name="removed"/> is true, the event <see cref="OnDeviceDetached"/> may fired instantly
        /// or after certain delay while tolerant functionality is enabled.
        /// </para>
        /// </remarks>
        /// <exception cref="Exception">Leave exceptions from <see cref="GtPort.Close"/> unprocessed.</exception>
        public void ClosePort(GtDevice device, bool removed = true)
        {
            ClosePort(device, removed ? UsbComPort.Flag.REMOVAL : 0);
        }

        internal void ClosePort(GtDevice device, UsbComPort.Flag flags = UsbComPort.Flag.NONE)
        {
            Log.D(TAG, $"ClosePort, device={device}, flags={flags}");
            device.Port.Close();
            if ((flags & UsbComPort.Flag.ABSENT) != 0)
                mUsbComMon.CheckUpdate();
            if ((flags & UsbComPort.Flag.REMOVAL) != 0)
            {
                // Try to remove mem cache
                mLiveDevices.Remove(device);
                RemoveDevLiveInfo(device);
            }
        }

        internal bool OpenPort(GtDevice device)
        {
            var port = device.Port;
            var exist = CheckPortAttached(port, true);
            Log.D(TAG, $"OpenPort, device={device}, exist={exist}, isopen={port.IsOpen}");
            var ret = exist && port.Open();
            Log.D(TAG, $"OpenPort< {ret}");
            return ret;
        }

        /// <summary>
        /// Check whether a <see cref="GtPort"/> is the USB VID_0DF7&amp;PID_0920, that is the 2nd generation product of GT120,
        /// which support higher performance such as.
        /// </summary>
        /// <param name="port">Target port to check, may be null.</param>
        /// <returns>True if matched.</returns>
        public bool Is2ndGeneration(UsbComPort port)
        {
            return port?.HardwardId == USB_VIDPID_GT120B;
        }

        /// <summary>
        /// Check whether port, especially serial port, attaches path in system exiting, in another word, whether it
        /// has been removed from system due to lost device conncection.
        /// <para>See "Area Mainboard" in README.</para>
        /// </summary>
        /// <param name="port">Port object to check.</param>
        /// <param name="recheck">Whether do extreme checking work in case that detecting result not meeting
        /// your expecation. May slow the running.</param>
        /// <remarks>
        /// <para>
        /// Normally, we won't check it by ourselves because the PnP enumeration is handled automatically.
        /// If it seems troublesome or buggy, try this to doublecheck status.
        /// </para>
        /// <para>
        /// BUGS: no-PnP bug on Windows may occur since the hub chip's mechanical issue. In other words,
        /// <see cref="OnPortRemoved"/> and <see cref="OnDeviceDetached"/> may not be trigged after your unplug
        /// USB adapter. But usually <see cref="GtDevice.DeviceInfo"/> remains acessible.
        /// So we double check alive of serial port if possible.
        /// </para>
        /// </remarks>
        public bool CheckPortAttached(UsbComPort port, bool recheck)
        {
            return mUsbComMon?.CheckAttached(port, recheck) ?? false;
        }

        public async void CheckFirmwareUpdate(bool redo)
        {
            var devs = AttachedDevices;
            var cond = devs.Length != 0 && mFwAvilChecker is not null;
            Log.D(TAG, $"CheckFirmwareUpdate, cond={cond}");
            if (cond)
            {
                if (devs.Any(d => d.IsBusy)) 
                {
                    Log.W(TAG, "CheckFirmwareUpdate abort, some device is busy!");
                    return;
                }

                var chks = redo ? devs : devs.Where(d => d.LastCheckUpdateTime == default);
                var result = await mFwAvilChecker.CheckUpdateLocalAsync(chks);
                foreach (var ev in result)
                {
                    Log.D(TAG, $"OnNewFirmwareAvailable, device={ev.Device}, new FW={ev.Info}");
                    OnNewFirmwareAvailable?.Invoke(this, ev);
                }
            }
        }

        /// <summary>
        /// Remove internal cache data all related/stored in the specified device ID.
        /// </summary>
        /// <param name="deviceID">Formatted GT device ID string in hex digits</param>
        public void RemoveDeviceCache(string deviceID)
        {
            if (deviceID.Length == 0)
                return;

            var cache = ObreLin.GetPath(AppDirectory.CACHE);
            Utils.DeleteFsEntries(cache, deviceID + ".*");

            // Try remove legacy cache
            var ids = deviceID.Split('-');
            if (ids.Length >= 2 && ((GtModel)Convert.ToInt32(ids[0])).IsOldModel(out var old))
            {
                string gth;
                try
                {
                    var gtn = Convert.ToInt32(ids[1]);
                    gth = $"{(int)old}_{gtn}";
                }
                catch (Exception)
                {
                    gth = deviceID;
                }

                Utils.DeleteFsEntry(Path.Combine(cache, "legacy", "gt_raw", gth));
            }
        }
        #endregion

        #region Private implementations
        

        internal DevLiveInfo GetDevLiveInfo(GtDevice device)
        {
            if (!mLiveCache.TryGetValue(device, out var live))
                return null;

            return live;
        }

        private void RemoveDevLiveInfo(GtDevice device)
        {
            if (!mLiveDevices.Contains(device)) // Remove mem cache
            {
                mLiveCache.Remove(device);
            }
        }

        internal void AddTolerantDetach(GtDevice device, System.Action<object> onReattachProc, int maxTimeout = 0,
            bool autoRemove = true)
        {
            mTolerantDetach?.Add(device, onReattachProc, maxTimeout, autoRemove);
        }

        internal void RemoveTolerantDetach(GtDevice device)
        {
            mTolerantDetach?.Remove(device);
        }

        internal bool IsTolerant(GtDevice device)
        {
            if (device is GtDeviceUnknow)
                return mTolerantDetach?.Contains(device.Port, out _) ?? false; // To find old instance
            return mTolerantDetach?.Contains(device) ?? false;
        }

        internal GtFirmware GetUniformFirmware(GtFirmware.Manifest info)
        {
            return mFwAvilChecker?.GetFirmware(info, true);
        }

        internal async ValueTask<GtFirmware> GetUniformFirmwareAsync(GtFirmware.Manifest info)
        {
            return (mFwAvilChecker is not null) ? await mFwAvilChecker.GetFirmwareAsync(info, true) : null;
        }

        private void OnPortChanged(object sender, UsbComMonitor.PortChangeArgs args)
        {
            Log.D(TAG, $"OnPortChanged, args={args}");
            if (GtDbManager.Instance.Compatibility != GtCompatibility.NORMAL)
            {
                Log.W(TAG, "Ignore any port events due to DB may incompatible {compatibility}!");
                return;
            }

            var curAttachedPorts = args.AllAttachedPorts;
            var livePorts = mLiveDevices.Select(d => d.Port).ToArray();
            var portAdded = curAttachedPorts.Except(livePorts).ToArray();
            var portRemoved = mLiveDevices.Where(d => !curAttachedPorts.Contains(d.Port)).ToArray();

            foreach (var device in portRemoved)
            {
                mLiveDevices.Remove(device);
                OnPortRemoved?.Invoke(this, new GtPortEventArgs(device.Port));

                if (mTolerantDetach.Contains(device))
                {
                    mTolerantDetach.OnDetachAndWait(device, mHandler, () =>
                    {
                        Log.D(TAG, $"Delayed detach for device={device}");
                        device.Detached();
                        RemoveDevLiveInfo(device);
                        OnDeviceDetached?.Invoke(this, new GtDeviceEventArgs(device));
                    });
                }
                else
                {
                    device.Detached();
                    RemoveDevLiveInfo(device);
                    if (device is not GtDeviceUnknow)
                        OnDeviceDetached?.Invoke(this, new GtDeviceEventArgs(device));

                    if (mLiveDevices.Count == 0)
                        mFwAvilCheckerCancel?.Cancel();
                }
            }

            foreach (var port in portAdded)
            {
                OnPortAdded?.Invoke(this, new GtPortEventArgs(port));
                var newdev = new GtDeviceUnknow(new GtXferAgent(port), Is2ndGeneration(port));
                mLiveDevices.Add(newdev);
            }
        }

        internal void OnDeviceRecognized(GtDeviceUnknow device)
        {
            var info = device.DeviceInfo;
            var onLive = mLiveDevices.First(d => d.Port.Equals(device.Port));
            var isProduct = !ObreLin.IsProductionMode;
            Log.D(TAG, $"OnDeviceRecognized, dev={device}");

            /// !!! Process for tolerant ability of unstable detach !!!
            if (mTolerantDetach.Contains(device, out var tdev))
            {
                mLiveDevices.Remove(onLive);
                Log.D(TAG, $"Pseudo detach GtDeviceUnknow for devID={device.DeviceID} on {device.PortName}");

                // Possible Firmware or serial changed
                if (!string.IsNullOrEmpty(info.FirmwareVersion) && info.FirmwareVersion != tdev.DeviceInfo.FirmwareVersion)
                {
                    if (isProduct)
                        _ = GtDbUtils.AddDeviceItem(info, true);
                }
                else
                {
                    info.RowID = tdev.DeviceInfo.RowID;
                }
                mLiveDevices.Add(tdev); // Put back to attach device list

                mTolerantDetach.OnReAttach(tdev, mHandler, device);
                return;
                /// !!! End process for tolerant ability of unstable detach !!!
            }

            // Query property ok, match device by model
            if (info.Model != GtModel.UNKNOWN)
            {
                if (Enum.IsDefined(typeof(GtModel), info.Model) && isProduct)
                    _ = GtDbUtils.AddDeviceItem(info, true);

                GtDevice dev;
                if (info.Model == GtModel.GT120B || info.Model == GtModel.GT600B) // GT120v2 and GT600v2
                {
                    dev = new GtDeviceV2(device);
                }
                else if (info.Model == GtModel.G2S || info.Model == GtModel.G6S)
                {
                    dev = new GtDeviceG2S(device);
                }
                else if (info.Model.IsOldModel())
                {
                    dev = new Legacy.GtDeviceV1(device);
                }
                else
                {
                    Log.W(TAG, $"Ignore new device with unknown model={info.Model}");
                    return;
                }

                mLiveDevices.Remove(onLive); // Replace GtDeviceUnknow with dev-det type
                mLiveDevices.Add(dev);       // Put back to attach device list
                mLiveCache[dev] = new DevLiveInfo(); // Add new mem cache entry
                OnDeviceAttached?.Invoke(this, new GtDeviceEventArgs(dev));

                if (isProduct && dev is GtDeviceV2)
                {
                    StartCheckNewFirmwareTimer();
                }
            }
        }

        internal void OnDeviceUnrecognized(GtDeviceUnknow device)
        {
            var info = device.DeviceInfo;
            if (mTolerantDetach.Contains(device, out var tdev))
            {
                var onLive = mLiveDevices.First(d => d.Port.Equals(device.Port));
                Log.D(TAG, $"OnDeviceUnrecognized, GtDeviceUnknown original devID={onLive.DeviceID} on {device.PortName}");
                mTolerantDetach.OnReAttach(tdev, mHandler, device);
            }
        }

        internal void OnDevicePropertyReady(GtPropertyEventArgs args)
        {
            if ((args.ReadyFlags & GtPropertyEventArgs.Flag.SETTINGS) != 0)
                _ = GtDbUtils.AddDeviceItem(args.Device.DeviceInfo, false);
            GtDeviceManager.Instance.OnDevicePropReady?.Invoke(this, args);
        }
        #endregion

        #region Check newer firmware
        GtFirmwareChecker mFwAvilChecker = null;
        CancellationTokenSource mFwAvilCheckerCancel;

        void StartCheckNewFirmwareTimer()
        {
            mFwAvilCheckerCancel?.Cancel();
            mFwAvilCheckerCancel = new CancellationTokenSource();
            mHandler.Post(p =>
            {
                var devs = AttachedDevices;
                if (devs.Length == 0)
                {
                    Log.W(TAG, "StartCheckNewFirmwareTimer abort! No attached device!");
                    return;
                }

                if (devs.Any(d => d.IsBusy))
                {
                    Log.D(TAG, "StartCheckNewFirmwareTimer defer 5s... (device busy)...");
                    StartCheckNewFirmwareTimer();
                    return;
                }

                CheckFirmwareUpdate(false);
            }, 0, 5000, mFwAvilCheckerCancel.Token);
        }
        #endregion
    }
}
