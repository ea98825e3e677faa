/*
 * Runs device operations for one COM port through an IGtAccess transport, moving each blocking
 * call onto the thread pool. Each wrapper first hands its cancellation source to the transport, so
 * the transport holds whichever source the latest call supplied. Failures are turned into a
 * GtStatus through ToGtStatusPort instead of being thrown. Settings that are read or written
 * successfully are also stored in the database via DB_Save, and some operations clear the device
 * manager's cache for the device. mXfer must be assigned before Device is set or any operation
 * runs, because those members dereference it.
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
    class GtXferAgent : IDisposable
    {
        internal UsbComPort Port { get; private set; }
        private const string TAG = "XFER";
        private GtDevice mGtDevice;
        internal IGtAccess mXfer;

        internal GtDevice Device
        {
            get { return mGtDevice; }
            // Setting Device also passes it to the transport, so both hold the same device object.
            set
            {
                mGtDevice = value;
                mXfer.Device = value;
            }
        }

        public GtXferAgent(UsbComPort port)
        {
            Port = port;
        }

        public bool IsOpen => Port?.IsOpen ?? false;

        /// <summary>
        /// Returns true at once if the port is already open; otherwise the transport opens it on a
        /// worker thread and its result is returned.
        /// </summary>
        public async ValueTask<bool> OpenAsync()
        {
            if (Port.IsOpen)
            {
                return true;
            }

            return await Task.Run(() =>
            {
                return mXfer.Open(Port);
            });
        }

        /// <summary>
        /// Does nothing when the port is not open; otherwise the transport closes the port on a
        /// worker thread.
        /// </summary>
        public async ValueTask CloseAsync()
        {
            if (Port.IsOpen)
            {
                await Task.Run(new Action(() =>
                    {
                        mXfer.Close(Port);
                    }));
            }
        }

        /// <summary>
        /// Exchanges the ports of two agents; each transport and device stays with its own agent,
        /// so afterwards each agent works on the other agent's former port.
        /// </summary>
        internal void SwapPort(GtXferAgent another)
        {
            GtXferAgent other = another;
            UsbComPort myPort = this.Port;
            UsbComPort otherPort = another.Port;
            other.Port = myPort;
            this.Port = otherPort;
        }

        /// <summary>
        /// The disposing flag is not checked, so any open port is closed through the transport and
        /// then disposed on either path.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (IsOpen)
            {
                mXfer.Close(Port);
            }
            Port?.Dispose();
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// On any exception the status comes from ToGtStatusPort and the device info is the type's
        /// default.
        /// </summary>
        public async Task<(GtStatus, GtDeviceInfo)> GetDeviceInfoAsync(CancellationTokenSource cancelTokenSource)
        {
            try
            {
                mXfer.SetCancellationTokenSource(cancelTokenSource);

                return await Task.Run(() =>
               {
                   var ret = mXfer.DoGetDeviceInfo(out var info);
                   return (ret, info);
               });
            }
            catch (Exception ex)
            {
                return (ex.ToGtStatusPort(Port), default);
            }
        }

        internal async Task<GtStatus> GetPostPropertiesAsync(CancellationTokenSource cancelTokenSource)
        {
            try
            {
                mXfer.SetCancellationTokenSource(cancelTokenSource);
                // The synchronous GetPostProperties runs on the thread pool; its exceptions are
                // already converted to a status inside it.
                return await Task.Run(new Func<GtStatus>(GetPostProperties));
            }
            catch (Exception ex)
            {
                return ex.ToGtStatusPort(Port);
            }
        }
        /// <summary>
        /// Reads memory usage and then settings, reports them to an attached device, and returns a
        /// single status; it runs synchronously and is also called after a successful unlock.
        /// </summary>
        private GtStatus GetPostProperties()
        {
            // Returns early only when a device is set and not attached; with no device set, the
            // queries still run.
            if (Device?.IsAttached == false)
            {
                return GtStatus.ERR_NOT_CONNECTED;
            }

            try
            {
                var res1 = mXfer.DoGetMemoryUsage(out var usage);
                var res2 = mXfer.DoGetSettings(out var settings);
                // The first failure wins: if memory usage returns an error, that error is
                // returned; if it succeeds and settings fail, the settings error is returned.
                var ret = res1 != GtStatus.ERR_NONE ? res1 : res2;

                // Settings are saved whenever they were read, even if the memory-usage query
                // failed.
                if (res2 == GtStatus.ERR_NONE && settings != null)
                {
                    DB_Save(settings);
                }
                // Both values are passed even if a query failed, and only to a device that is set
                // and attached.
                if (Device?.IsAttached ?? false)
                {
                    Device.OnPostPropertyReady(usage, settings);
                }
                return ret;
            }
            catch (Exception ex)
            {
                return ex.ToGtStatusPort(Port);
            }
        }

        public async Task<(GtStatus, GtMemUsage)> GetMemoryUsageAsync(CancellationTokenSource cancelTokenSource)
        {
            try
            {
                mXfer.SetCancellationTokenSource(cancelTokenSource);

                return await Task.Run(() =>
                 {
                     var stat = mXfer.DoGetMemoryUsage(out var usage);
                     return (stat, usage);
                 });
            }
            catch (Exception ex)
            {
                return (ex.ToGtStatusPort(Port), default);
            }
        }

        public async Task<(GtStatus, Vector3)> GetAccSensorValueAsync(CancellationTokenSource cancelTokenSource)
        {
            try
            {
                mXfer.SetCancellationTokenSource(cancelTokenSource);

                return await Task.Run(() =>
                {
                    var stat = mXfer.DoGetAccSensorValue(out var value);
                    return (stat, value);
                });
            }
            catch (Exception ex)
            {
                return (ex.ToGtStatusPort(Port), default);
            }
        }

        /// <summary>
        /// A successful read is saved without updating the stored alias.
        /// </summary>
        public async Task<(GtStatus, GtSettings)> GetSettingsAsync(CancellationTokenSource cancelTokenSource)
        {
            try
            {
                mXfer.SetCancellationTokenSource(cancelTokenSource);

                return await Task.Run(() =>
                {
                    var ret = mXfer.DoGetSettings(out var settings);
                    if (ret == GtStatus.ERR_NONE && settings != null)
                    {
                        DB_Save(settings);
                    }
                    return (ret, settings);
                });
            }
            catch (Exception ex)
            {
                return (ex.ToGtStatusPort(Port), null);
            }
        }

        /// <summary>
        /// After a successful write, the saved settings may also update the stored alias name.
        /// </summary>
        public async Task<GtStatus> SetSettingsAsync(GtSettings settings,
            CancellationTokenSource cancelTokenSource)
        {
            try
            {
                mXfer.SetCancellationTokenSource(cancelTokenSource);

                return await Task.Run(() =>
                {
                    var ret = mXfer.DoSetSettings(settings);
                    if (ret == GtStatus.ERR_NONE && settings != null)
                    {
                        DB_Save(settings, true);
                    }
                    return ret;
                });
            }
            catch (Exception ex)
            {
                return ex.ToGtStatusPort(Port);
            }
        }

        /// <summary>
        /// After removal, the device object's current Settings are saved, with alias update, rather
        /// than anything returned by the transport.
        /// </summary>
        public async Task<GtStatus> RemoveSettingsAsync(CancellationTokenSource cancelTokenSource)
        {
            try
            {
                mXfer.SetCancellationTokenSource(cancelTokenSource);

                return await Task.Run(() =>
                {
                    var ret = mXfer.DoRemoveSettings(true);
                    if (ret == GtStatus.ERR_NONE)
                    {
                        DB_Save(Device.Settings, true);
                    }
                    return ret;
                });
            }
            catch (Exception ex)
            {
                return ex.ToGtStatusPort(Port);
            }
        }

        /// <summary>
        /// Unlike the other wrappers, this one has no try/catch and no Task.Run, so the transport's
        /// ValueTask and any exception it raises reach the caller directly.
        /// </summary>
        public ValueTask<(GtStatus, List<GtWaypoint>)> DownloadRecordsAsync(bool removeAfter,
            IProgress<ProgItem<GtWaypoint>> progress, CancellationTokenSource cancelTokenSource)
        {
            mXfer.SetCancellationTokenSource(cancelTokenSource);
            return mXfer.DoDownloadAsync(removeAfter, progress);
        }

        /// <summary>
        /// On success, the device manager's cached data for this DeviceID is dropped.
        /// </summary>
        public async Task<GtStatus> RemoveRecordsAsync(
            IProgress<ProgItem> progress, CancellationTokenSource cancelTokenSource)
        {
            try
            {
                mXfer.SetCancellationTokenSource(cancelTokenSource);

                return await Task.Run(() =>
                {
                    var ret = mXfer.DoRemoveRecords(progress);
                    if (ret == GtStatus.ERR_NONE)
                    {
                        GtDeviceManager.Instance.RemoveDeviceCache(Device.DeviceID);
                    }
                    return ret;
                });
            }
            catch (Exception ex)
            {
                return ex.ToGtStatusPort(Port);
            }
        }

        /// <summary>
        /// On success, the device cache is dropped and the device's current Settings are saved with
        /// alias update.
        /// </summary>
        public async Task<GtStatus> ResetAsync(
            IProgress<ProgItem> progress, CancellationTokenSource cancelTokenSource)
        {
            try
            {
                mXfer.SetCancellationTokenSource(cancelTokenSource);

                return await Task.Run(() =>
                {
                    var ret = mXfer.DoReset(progress);
                    if (ret == GtStatus.ERR_NONE)
                    {
                        GtDeviceManager.Instance.RemoveDeviceCache(Device.DeviceID);
                        DB_Save(Device.Settings, true);
                    }
                    return ret;
                });
            }
            catch (Exception ex)
            {
                return ex.ToGtStatusPort(Port);
            }
        }

        /// <summary>
        /// The unlock status is the value returned; the post-properties fetch in the continuation
        /// only adds side effects.
        /// </summary>
        public async Task<GtStatus> UnlockAsync(string password, CancellationTokenSource cancelTokenSource)
        {
            try
            {
                mXfer.SetCancellationTokenSource(cancelTokenSource);

                return await Task.Run(() =>
                {
                    return mXfer.DoUnlockDevice(password);
                }).ContinueWith(task =>
                {
                    // GetResult rethrows any unlock failure, which faults the continuation and
                    // reaches the catch below; on success, post properties are fetched once,
                    // unless the device already marks its extra info as done.
                    if (task.GetAwaiter().GetResult() == GtStatus.ERR_NONE && !Device.mIsExtraInfoDone)
                    {
                        GetPostProperties();
                    }
                    return task.Result;
                }, TaskContinuationOptions.ExecuteSynchronously);
            }
            catch (Exception ex)
            {
                return ex.ToGtStatusPort(Port);
            }
        }

        /// <summary>
        /// Same success handling as ResetAsync: drop the device cache, then save the device's
        /// current Settings with alias update.
        /// </summary>
        public async ValueTask<GtStatus> UpdateFirmwareAsync(GtFirmware firmware,
            IProgress<ProgItem> progress, CancellationTokenSource cancelTokenSource)
        {
            try
            {
                mXfer.SetCancellationTokenSource(cancelTokenSource);

                return await Task.Run(() =>
                {
                    var ret = mXfer.DoUpdateFirmware(firmware, progress);
                    if (ret == GtStatus.ERR_NONE)
                    {
                        GtDeviceManager.Instance.RemoveDeviceCache(Device.DeviceID);
                        DB_Save(Device.Settings, true);
                    }
                    return ret;
                });
            }
            catch (Exception ex)
            {
                return ex.ToGtStatusPort(Port);
            }
        }

        /// <summary>
        /// Writes the settings to the database row given by Device.DeviceInfo.RowID. When asked, it
        /// also copies the alias from Feature4 into DeviceInfo and writes the device item, but only
        /// if the alias has changed. The context is disposed at the end of the using block.
        /// </summary>
        void DB_Save(GtSettings settings, bool updateAliasName = false)
        {
            using (var ctx = GtDbManager.Instance.NewDbContext)
            {
                GtDbUtils.SetDeviceSettings(ctx, Device.DeviceInfo.RowID, settings);

                if (updateAliasName && Device.DeviceInfo.Alias != settings.Feature4.AliasName)
                {
                    Device.DeviceInfo.Alias = settings.Feature4.AliasName;
                    GtDbUtils.AddDeviceItem(ctx, Device.DeviceInfo, false);
                }
            }
        }
    }
}
