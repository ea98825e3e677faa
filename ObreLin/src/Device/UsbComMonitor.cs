/*
 * Finds the COM ports of the given USB VID/PIDs (SetupAPI, Ports class) and polls them through
 * the handler, raising OnPortChanged with the whole attached set whenever it changes. A port that
 * stays keeps its UsbComPort instance; a port that goes is marked absent.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using ObreLin.PInvokeWrap.SetupApi;
using ObreLin.Utilities;

namespace ObreLin.Device
{
    /// <summary>
    /// Keeps the list of attached COM ports for a set of VID/PID strings up to date by
    /// re-enumerating once per POLL_INTERVAL_MS on the handler, and raises OnPortChanged only when
    /// that list changes.
    /// </summary>
    internal class UsbComMonitor
    {
        private const string TAG = "USBMON";
        private const int POLL_INTERVAL_MS = 1000;

        internal class PortChangeArgs : EventArgs
        {
            public UsbComPort[] AllAttachedPorts { get; }

            public PortChangeArgs(UsbComPort[] ports)
            {
                AllAttachedPorts = ports;
            }

            public override string ToString() => $"{{Ports=[{string.Join(", ", AllAttachedPorts.Select(p => p.PortName))}]}}";
        }

        public event EventHandler<PortChangeArgs> OnPortChanged;

        /// <summary>
        /// All periodic polling runs as delayed posts on this handler.
        /// </summary>
        private readonly Handler mHandler;
        private readonly bool mIncludeAbsent;
        /// <summary>
        /// Guards mPorts, which the poll callback replaces while CheckAttached and Close may read
        /// or reset it from other threads.
        /// </summary>
        private readonly object mLock = new object();
        private string[] mVidPids = Array.Empty<string>();
        private UsbComPort[] mPorts = Array.Empty<UsbComPort>();
        /// <summary>
        /// Token of the current poll chain. Open replaces it and Close cancels it.
        /// </summary>
        private CancellationTokenSource mPollCancel;

        /// <param name="includeAbsent">Also list the ports of devices that are not plugged in.</param>
        public UsbComMonitor(Handler handler, bool includeAbsent)
        {
            mHandler = handler;
            mIncludeAbsent = includeAbsent;
        }

        public bool Open(string[] vidPids)
        {
            // Stops any earlier poll chain before the VID/PID list is replaced, so an old chain
            // cannot keep enumerating with the new list.
            Close();
            mVidPids = vidPids;
            mPollCancel = new CancellationTokenSource();
            // The first check runs synchronously so that Open's result says whether enumeration
            // worked. Its change event can fire before Open returns.
            var ok = CheckUpdate();
            Poll(mPollCancel.Token);
            return ok;
        }

        public void Close()
        {
            mPollCancel?.Cancel();
            mPollCancel = null;
            lock (mLock)
                mPorts = Array.Empty<UsbComPort>();
        }

        private void Poll(CancellationToken token)
        {
            // Each callback schedules the next one with the same token, so cancelling that token
            // is what ends the chain.
            mHandler.Post(() =>
            {
                CheckUpdate();
                Poll(token);
            }, POLL_INTERVAL_MS, token);
        }

        /// <summary>
        /// Lists the ports again and reports a change. False if they could not be listed.
        /// </summary>
        public bool CheckUpdate()
        {
            UsbComPort[] found;
            try
            {
                found = EnumeratePorts(mVidPids);
            }
            catch (Exception ex)
            {
                Log.E(TAG, "EnumeratePorts fail!", ex);
                return false;
            }

            UsbComPort[] ports;
            lock (mLock)
            {
                // Reuses an existing instance when it Equals the new entry and has the same
                // InstanceId. If a different device instance appears on COM5, it gets a fresh
                // object.
                ports = found.Select(p => mPorts.FirstOrDefault(o => o.Equals(p) && o.InstanceId == p.InstanceId) ?? p).ToArray();
                // Old instances that were not reused. These are the ports that went away or were
                // replaced.
                var removed = mPorts.Except(ports).ToArray();
                // If nothing was removed and the count is unchanged, every found port is a reused
                // instance, so there is nothing to report.
                if (removed.Length == 0 && ports.Length == mPorts.Length)
                    return true;
                foreach (var port in removed)
                    port.setAbsent();
                mPorts = ports;
            }
            Log.D(TAG, $"OnPortChanged, ports={ports.Length}");
            // Raised outside the lock, on the thread that ran CheckUpdate: the handler's thread
            // for polls, or the caller's thread for Open and CheckAttached.
            OnPortChanged?.Invoke(this, new PortChangeArgs(ports));
            return true;
        }

        public bool CheckAttached(UsbComPort port, bool recheck)
        {
            if (recheck)
                CheckUpdate();
            lock (mLock)
                return port != null && port.IsPresent && mPorts.Any(p => ReferenceEquals(p, port));
        }

        /// <summary> The COM ports whose hardware IDs hold one of <paramref name="vidPids"/>. </summary>
        protected virtual UsbComPort[] EnumeratePorts(string[] vidPids)
        {
            // With absent devices included, no flag is passed, and every device of the Ports class
            // is listed.
            var flags = mIncludeAbsent ? 0 : SetupApi.DiClassFlags.DIGCF_PRESENT;
            var ports = new List<UsbComPort>();
            using (var devInfoSet = new SetupApi.DeviceInfoSet(SetupApi.GUID_DEVCLASS_PORTS, null, flags))
            {
                if (devInfoSet.IsInvalid)
                    throw new Win32Exception(Marshal.GetLastWin32Error());

                foreach (var devInfo in devInfoSet.GetDeviceInfoEnumerator())
                {
                    var hwIds = SetupApi.GetDevRegPropertyMultiStr(devInfoSet, devInfo, SetupApi.DiRegProp.SPDRP_HARDWAREID);
                    // Case-insensitive substring match against every hardware ID. When several
                    // entries of vidPids match, the earliest one in the array wins.
                    var vidPid = vidPids.FirstOrDefault(v => hwIds.Any(h => h.IndexOf(v, StringComparison.OrdinalIgnoreCase) >= 0));
                    if (vidPid == null)
                        continue;
                    // e.g. "USB Serial Device (COM5)"
                    var name = SetupApi.GetDevRegPropertyStr(devInfoSet, devInfo, SetupApi.DiRegProp.SPDRP_FRIENDLYNAME);
                    // Devices whose friendly name carries no "(COMn)" suffix are skipped.
                    var match = Regex.Match(name, @"\((COM\d+)\)");
                    if (!match.Success)
                        continue;
                    ports.Add(new UsbComPort(match.Groups[1].Value, vidPid,
                        SetupApi.GetDeviceInstanceId(devInfoSet, devInfo), !mIncludeAbsent));
                }
            }
            return ports.ToArray();
        }
    }
}
