/*
 * Opens a COM port by name through Win32 and configures it: buffer sizes, read and write timeouts,
 * 8N1 framing at 115200 baud. Reads and writes then go through a FileStream over that handle. When
 * a write or buffer purge throws an IOException, the port is closed, and the code waits up to 10
 * seconds for PortAttachedBackAction to signal that the USB device is back. It then reopens the
 * port, runs ReopenAfterRelay, and repeats the failed step once. Two ports are equal when their
 * names match, ignoring case.
 */
using System;
using System.IO;
using System.Threading;
using ObreLin.PInvokeWrap.Win32Api;
using Microsoft.Win32.SafeHandles;

namespace ObreLin.Device
{
    public class UsbComPort : IEquatable<UsbComPort>, IDisposable
    {
        private const string TAG = "COM";

        [Flags]
        internal enum Flag
        {
            NONE = 0b0000,
            ABSENT = 0b0001,
            REMOVAL = 0b0010,
        }

        private SafeFileHandle mPortHandle;
        private FileStream mPortStream;
        private bool mIsDisposed;
        /// <summary>
        /// Auto-reset event, so each signal from PortAttachedBackAction releases exactly one wait
        /// in RetryAfterReopen.
        /// </summary>
        private EventWaitHandle mAttachEvent = new EventWaitHandle(false, EventResetMode.AutoReset);

        /// <summary>
        /// While IsCtrlByExternal is set, IsOpen reports IsOpenByExternal instead of the handle's
        /// state.
        /// </summary>
        internal bool IsCtrlByExternal, IsOpenByExternal;

        public string PortName { get; }
        public string HardwardId { get; }
        public string InstanceId { get; }
        public bool IsPresent { get; internal set; }
        /// <summary>
        /// Without external control, the port counts as open only when a handle exists and is
        /// neither invalid nor closed.
        /// </summary>
        public bool IsOpen
        {
            get
            {
                return IsCtrlByExternal ?
                    IsOpenByExternal :
                    mPortHandle is { IsInvalid: false, IsClosed: false };
            }
        }

        /// <summary>
        /// Null hardware or instance IDs are stored as empty strings.
        /// </summary>
        public UsbComPort(string name, string hwId, string instId, bool isPresent = false)
        {
            PortName = name;
            HardwardId = hwId ?? "";
            InstanceId = instId ?? "";
            IsPresent = isPresent;
        }

        /// <summary>
        /// An already open port returns true and is not reconfigured. Any failure while opening or
        /// configuring is logged, the partial state is closed, and false is returned.
        /// </summary>
        public bool Open()
        {
            var isOpen = IsOpen;
            Log.D(TAG, $"Open {PortName}, isopen={isOpen}");

            if (!isOpen)
            {
                try
                {
                    // The \\.\ device-namespace path names the port directly. FileShare.None asks
                    // for exclusive access to it.
                    mPortHandle = Win32.CreateFile(
                       $@"\\.\{PortName}",
                        Win32.FileAccess.GenericRead | Win32.FileAccess.GenericWrite,
                        Win32.FileShare.None,
                        IntPtr.Zero,
                        FileMode.Open,
                        Win32.FileAttribute.None,
                        IntPtr.Zero);

                    // An invalid handle is turned into an exception from the last Win32 error,
                    // which the catch below handles like any other failure.
                    if (mPortHandle.IsInvalid)
                    {
                        System.Runtime.InteropServices.Marshal.ThrowExceptionForHR(
                                    System.Runtime.InteropServices.Marshal.GetHRForLastWin32Error());
                    }

                    var pHandle = mPortHandle.DangerousGetHandle();
                    Win32.SetupComm(pHandle, 4100, 4100); // Set Buffer Size (4K bytes)

                    // Under Win32 semantics, the total read timeout is the multiplier times the
                    // bytes requested plus the constant: a 100-byte read waits up to 1×100+3000 =
                    // 3100 ms. A 100-byte write waits up to 2×100+2500 = 2700 ms.
                    var timeouts = new Win32.COMMTIMEOUTS()
                    {
                        ReadIntervalTimeout = 0,
                        ReadTotalTimeoutConstant = 3000,
                        ReadTotalTimeoutMultiplier = 1,
                        WriteTotalTimeoutMultiplier = 2,
                        WriteTotalTimeoutConstant = 2500
                    };
                    Win32.SetCommTimeouts(pHandle, ref timeouts);
                    mPortStream = new FileStream(mPortHandle, FileAccess.ReadWrite);
                    SetBaudRate(115200);
                }
                catch (Exception ex)
                {
                    Log.E(TAG, "Open fail!", ex);
                    Close();
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Disposes the stream before the handle and ignores exceptions from each, so both
        /// disposals are always attempted; the fields keep their disposed objects.
        /// </summary>
        public void Close()
        {
            Log.D(TAG, $"Close {PortName}, isopen={IsOpen}");

            try
            {
                mPortStream?.Dispose();
            }
            catch (Exception)
            { }
            try
            {
                mPortHandle?.Dispose();
            }
            catch (Exception)
            { }
            Log.D(TAG, "Close<");
        }

        /// <summary>
        /// Marks the port as not present and closes it if it was open.
        /// </summary>
        internal void setAbsent()
        {
            var isOpen = IsOpen;
            Log.D(TAG, $"setAbsent {PortName}, isopen={isOpen}");
            IsPresent = false;

            if (isOpen)
            {
                Close();
            }
        }

        /// <summary>
        /// Reads the current DCB and overrides the framing and flow-control fields, with DTR and
        /// RTS enabled, before writing it back with the given baud rate.
        /// </summary>
        private void SetBaudRate(uint baud)
        {
            var nHandle = mPortHandle.DangerousGetHandle();
            var dcb = new Win32.DCB();
            Win32.GetCommState(nHandle, ref dcb);
            dcb.Binary = true; //don't support non-binary mode
            dcb.ByteSize = 8;
            dcb.StopBits = Win32.StopBits.One;
            dcb.Parity = Win32.Parity.None;
            dcb.OutxCtsFlow = false;
            dcb.OutxDsrFlow = false;
            dcb.DtrControl = Win32.DtrControl.Enable;
            dcb.RtsControl = Win32.RtsControl.Enable;
            dcb.BaudRate = baud;
            Win32.SetCommState(nHandle, ref dcb);
        }

        /// <summary>
        /// Acts only on an open port; otherwise it returns false and the caller rethrows its
        /// exception.
        /// </summary>
        private bool RetryAfterReopen(Action redo)
        {
            if (IsOpen)
            {
                Log.D(TAG, "Reopen");
                Close();

                // Wait USB attach back (up to 10 seconds...)
                var res = mAttachEvent.WaitOne(10000, true);
                Log.D(TAG, $"Reattch signalled={res}");

                // The port is reopened whether or not the wait was signalled, which the logged
                // result shows.
                if (Open())
                {
                    // ReopenAfterRelay runs before the failed step is repeated; if the repeated
                    // step throws, its exception propagates out of the caller's catch block.
                    ReopenAfterRelay?.Invoke();
                    redo?.Invoke();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns a new delegate on each read; calling it releases a pending reattach wait, or the
        /// next one if none is waiting.
        /// </summary>
        internal Action<object> PortAttachedBackAction => (param) =>
            {
                mAttachEvent.Set();
            };

        internal Action ReopenAfterRelay { get; set; }

        /// <summary>
        /// Flushes pending stream output, then purges the requested buffers; with both flags false,
        /// PurgeComm gets NONE.
        /// </summary>
        public void ClearBuffers(bool inBuf, bool outBuf, bool failReopen = true)
        {
            try
            {
                mPortStream?.Flush();
                if (mPortHandle != null)
                {
                    var flag = Win32.PurgeFlag.NONE;
                    if (inBuf) flag |= Win32.PurgeFlag.RXCLEAR;
                    if (outBuf) flag |= Win32.PurgeFlag.TXCLEAR;
                    Win32.PurgeComm(mPortHandle.DangerousGetHandle(), flag);
                }
            }
            catch (IOException)
            {
                // The retry passes failReopen false, so a reopen happens at most once per call.
                if (failReopen && RetryAfterReopen(() => ClearBuffers(inBuf, outBuf, false)))
                {
                    return;
                }
                throw;
            }
        }

        /// <summary>
        /// Writes and flushes; on IOException, retries once after a reopen, just as ClearBuffers
        /// does.
        /// </summary>
        public void Write(byte[] data, int length, int offset = 0, bool failReopen = true)
        {
            try
            {
                mPortStream.Write(data, offset, length);
                mPortStream.Flush();
            }
            catch (IOException)
            {
                if (failReopen && RetryAfterReopen(() => Write(data, length, offset, false)))
                {
                    return;
                }
                throw;
            }
        }

        /// <summary>
        /// Performs a single stream read, which may return fewer bytes than requested; no retry or
        /// reopen happens here.
        /// </summary>
        public int Read(byte[] data, int length, int offset = 0)
        {
            var cnt = mPortStream.Read(data, offset, length);
            return cnt;
        }

        /// <summary>
        /// Reads until the requested count, clipped to the buffer space after offset, has arrived.
        /// It returns that count, the bytes read so far on timeout, or -1008 on cancellation; other
        /// exceptions are logged and rethrown.
        /// </summary>
        public int ReadAll(byte[] data, int length, int offset = 0, int timeoutMs = -1,
            CancellationToken cancelToken = default)
        {
            var restLen = Math.Min(data.Length - offset, length);
            var readLen = 0;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // Cancellation and timeout are checked only between reads, and each read is itself
                // bounded by the port's timeouts; with a negative timeoutMs, only cancellation or
                // a full read ends the loop.
                while (restLen > 0)
                {
                    if (cancelToken.IsCancellationRequested)
                    {
                        throw new OperationCanceledException();
                    }
                    else if (timeoutMs >= 0 && sw.ElapsedMilliseconds > timeoutMs)
                    {
                        throw new TimeoutException();
                    }

                    var thisCnt = mPortStream.Read(data, offset + readLen, restLen);
                    readLen += thisCnt;
                    restLen -= thisCnt;
                }
                return readLen;
            }
            catch (OperationCanceledException)
            {
                Log.E(TAG, $"ReadAll fail, {nameof(OperationCanceledException)}");
                return -1008;
            }
            catch (TimeoutException)
            {
                Log.E(TAG, $"ReadAll fail, {nameof(TimeoutException)}");
                // A timeout returns the partial count, so callers must compare it with the length
                // they asked for.
                return readLen;
            }
            catch (Exception ex)
            {
                Log.E(TAG, "ReadAll fail, Exception", ex);
                throw;
            }
            finally
            {
                sw.Stop();
            }
        }

        /// <summary>
        /// Requires the exact UsbComPort type, so a derived-class instance never equals a
        /// UsbComPort here.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || obj.GetType() != typeof(UsbComPort))
            {
                return false;
            }

            return Equals((UsbComPort)obj);
        }

        /// <summary>
        /// Two ports are equal when they are the same instance or their PortNames match ordinally,
        /// ignoring case; for example, "com3" equals "COM3".
        /// </summary>
        public bool Equals(UsbComPort other)
        {
            return (other != null && (ReferenceEquals(other, this) ||
                    String.Equals(PortName, other.PortName, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Uses the same case-insensitive comparer as Equals, so ports that compare equal hash
        /// alike.
        /// </summary>
        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(PortName);
        }

        public override string ToString()
        {
            return $"{{{nameof(PortName)}={PortName}, {nameof(IsPresent)}={IsPresent}, {nameof(InstanceId)}={InstanceId}}}";
        }

        /// <summary>
        /// Runs only once. Closing the port and disposing the event happen only when disposing is
        /// true, but the references are cleared on both paths.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!mIsDisposed)
            {
                if (disposing)
                {
                    if (IsOpen) Close();
                    mAttachEvent.Dispose();
                }

                mPortHandle = null;
                mPortStream = null;
                mAttachEvent = null;
                ReopenAfterRelay = null;
                mIsDisposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
