/*
 * Small helpers shared by the SDK: file system entries, values, structs and arrays, waiting, and the
 * mapping of exceptions onto GtStatus.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using ObreLin.Device;

namespace ObreLin.Utilities
{
    public static class Utils
    {
        #region File system
        /// <summary> Deletes a file or a whole folder; a missing entry is no error </summary>
        public static void DeleteFsEntry(this string path)
        {
            // Folders are checked first and deleted with all their content; when the path is
            // neither a folder nor a file nothing happens.
            if (Directory.Exists(path))
                Directory.Delete(path, true);
            else if (File.Exists(path))
                File.Delete(path);
        }

        /// <summary>
        /// Only the top level of dir is searched; the pattern takes the * and ? wildcards and
        /// matches files and folders alike, and each match goes through DeleteFsEntry, so matching
        /// folders are removed with their content. A missing dir returns without doing anything.
        /// </summary>
        public static void DeleteFsEntries(string dir, string pattern)
        {
            if (!Directory.Exists(dir)) return;
            foreach (var entry in Directory.GetFileSystemEntries(dir, pattern))
                DeleteFsEntry(entry);
        }

        public static void MoveFsEntry(string from, string to)
        {
            // Any path that is not an existing folder is treated as a file, so a missing source
            // ends in File.Move's exception.
            if (Directory.Exists(from))
                Directory.Move(from, to);
            else
                File.Move(from, to);
        }

        /// <summary> path, or path with " (n)" added before the extension, that does not exist yet </summary>
        public static string GetUniqueFsEntry(string path, bool isFile)
        {
            var dir = Path.GetDirectoryName(path);
            // Only files have their extension split off: a folder "data.v1" becomes "data.v1 (1)",
            // while a file "log.txt" becomes "log (1).txt".
            var name = isFile ? Path.GetFileNameWithoutExtension(path) : Path.GetFileName(path);
            var ext = isFile ? Path.GetExtension(path) : "";
            var result = path;
            // Both checks run so a new name never meets an existing file or folder. Example: with
            // "log.txt" and "log (1).txt" present, i=1 gives "log (1).txt", which exists, and i=2
            // gives "log (2).txt", which is returned.
            for (int i = 1; File.Exists(result) || Directory.Exists(result); i++)
                result = Path.Combine(dir, $"{name} ({i}){ext}");
            return result;
        }

        /// <summary>
        /// Copies from the stream's current position to its end; the stream itself is left open.
        /// </summary>
        public static byte[] ReadAllBytes(this Stream stream)
        {
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }
        #endregion

        #region Values
        public static T CoerceIn<T>(this T value, T min, T max) where T : IComparable<T>
        {
            // min is tested first, so 15 in [0, 10] gives 10 and -3 gives 0; when min exceeds max,
            // values below min give min and all others give max.
            if (value.CompareTo(min) < 0) return min;
            if (value.CompareTo(max) > 0) return max;
            return value;
        }

        /// <summary>
        /// Every exception from func is swallowed and fallback returned, default(T) when none is
        /// given; for example RunNoThrows(() =&gt; int.Parse(s), -1) gives -1 for text that is not
        /// a number.
        /// </summary>
        public static T RunNoThrows<T>(Func<T> func, T fallback = default)
        {
            try
            {
                return func();
            }
            catch (Exception)
            {
                return fallback;
            }
        }
        #endregion

        #region Structs and arrays
        /// <summary> A struct whose fixed-size (ByValArray) array fields are allocated </summary>
        public static T NewStruct<T>() where T : struct
        {
            // Marshalling a zeroed buffer creates each ByValArray field with its SizeConst length,
            // where default(T) would leave those fields null.
            return BytesToStruct<T>(new byte[Marshal.SizeOf(typeof(T))]);
        }

        public static byte[] StructToBytes<T>(T value) where T : struct
        {
            var bytes = new byte[Marshal.SizeOf(typeof(T))];
            // Pinned so the garbage collector cannot move the buffer while StructureToPtr writes
            // into it; false is passed because the fresh buffer holds no earlier structure to
            // free.
            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                Marshal.StructureToPtr(value, handle.AddrOfPinnedObject(), false);
            }
            finally
            {
                // Runs even when marshalling throws, so the pin is never left behind.
                handle.Free();
            }
            return bytes;
        }

        /// <summary> len -1 means the struct size; a shorter input leaves the rest zero </summary>
        public static T BytesToStruct<T>(byte[] data, int offset = 0, int len = -1) where T : struct
        {
            var size = Marshal.SizeOf(typeof(T));
            var bytes = new byte[size];
            // Copies the smallest of the struct size, len and the bytes left after offset.
            // Example: a 16-byte struct, a 10-byte array and offset 4 with len -1 give min(16, 6)
            // = 6 copied bytes and ten zero bytes.
            Array.Copy(data, offset, bytes, 0, Math.Min(len < 0 ? size : Math.Min(len, size), data.Length - offset));
            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                return (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
            }
            finally
            {
                handle.Free();
            }
        }

        public static bool IsFilled<T>(this T[] array, T value, int offset = 0, int count = -1)
        {
            // count -1 checks from offset to the end; otherwise offset..offset+count-1. An empty
            // range gives true. Example: {5, 5, 7} with value 5 and count 2 gives true, with count
            // -1 gives false.
            var end = count < 0 ? array.Length : offset + count;
            // The default comparer copes with null items and uses the type's own Equals.
            var cmp = EqualityComparer<T>.Default;
            for (int i = offset; i < end; i++)
                if (!cmp.Equals(array[i], value)) return false;
            return true;
        }

        public static bool IsFilled(this byte[] array, byte value, int offset = 0, int count = -1)
        {
            return IsFilled<byte>(array, value, offset, count);
        }

        public static void Fill<T>(this T[] array, T value)
        {
            Fill(array, 0, array.Length, value);
        }

        public static void Fill<T>(T[] array, int offset, int count, T value)
        {
            // No range check of its own: a range past the end writes the items before it and then
            // throws IndexOutOfRangeException.
            for (int i = offset; i < offset + count; i++)
                array[i] = value;
        }

        public static int IndexOfArray(byte[] array, byte[] pattern)
        {
            // Tries each start position in turn and returns the first full match. Example: pattern
            // {2, 3} in {1, 2, 3, 2, 3} gives 1. An empty pattern gives 0, and a pattern longer
            // than the array gives -1 because the loop never runs.
            for (int i = 0; i <= array.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && array[i + j] == pattern[j]) j++;
                if (j == pattern.Length) return i;
            }
            return -1;
        }
        #endregion

        #region Status
        /// <summary>
        /// The cases are tried from top to bottom, so their order matters: wrapper exceptions are
        /// unwrapped first, keeping the device, and ObjectDisposedException has to come before
        /// InvalidOperationException, from which it derives. OperationCanceledException also covers
        /// TaskCanceledException.
        /// </summary>
        public static GtStatus ToGtStatus(this Exception e, GtDevice device = null)
        {
            switch (e)
            {
                // For an AggregateException with several inner exceptions only InnerException, the
                // first, decides.
                case AggregateException ae when ae.InnerException != null: return ToGtStatus(ae.InnerException, device);
                case TargetInvocationException te when te.InnerException != null: return ToGtStatus(te.InnerException, device);
                case GtException ge: return ge.Status;
                case OperationCanceledException _: return GtStatus.ERR_CANCELED;
                case TimeoutException _: return GtStatus.ERR_DEVICE_IO;
                case System.Net.WebException _: return GtStatus.ERR_NOT_CONNECTED;
                case System.Net.Http.HttpRequestException _: return GtStatus.ERR_NOT_CONNECTED;
                // One IOException gives three results: ERR_DEVICE_DETACHED when a device is given
                // and no longer attached, ERR_DEVICE_IO when it is attached, ERR_FILE_IO when no
                // device is given.
                case IOException _ when device != null && !device.IsAttached: return GtStatus.ERR_DEVICE_DETACHED;
                case IOException _ when device != null: return GtStatus.ERR_DEVICE_IO;
                case IOException _: return GtStatus.ERR_FILE_IO;
                // With a device, refused access is read as the port being held elsewhere, hence
                // ERR_BUSY.
                case UnauthorizedAccessException _: return device != null ? GtStatus.ERR_BUSY : GtStatus.ERR_DENIED;
                case DbException _: return GtStatus.ERR_DATABASE;
                case ArgumentException _: return GtStatus.ERR_BAD_PARAM;
                case NotSupportedException _: return GtStatus.ERR_NOT_SUPPORT;
                case NotImplementedException _: return GtStatus.ERR_NOT_SUPPORT;
                case ObjectDisposedException _: return GtStatus.ERR_NOT_OPEN;
                case InvalidOperationException _: return GtStatus.ERR_BAD_STATE;
                default: return GtStatus.ERR_UNKNOWN;
            }
        }

        public static GtStatus ToGtStatusPort(this Exception e, UsbComPort port)
        {
            // These checks look only at e itself; a wrapped exception goes on to ToGtStatus, which
            // unwraps it without a device. An absent port turns I/O, access and timeout errors
            // into ERR_DEVICE_DETACHED; a present port turns IOException into ERR_DEVICE_IO, and
            // access errors then map to ERR_DENIED.
            if (port != null && !port.IsPresent && (e is IOException || e is UnauthorizedAccessException || e is TimeoutException))
                return GtStatus.ERR_DEVICE_DETACHED;
            return port != null && e is IOException ? GtStatus.ERR_DEVICE_IO : ToGtStatus(e);
        }
        #endregion

        #region Waiting
        /// <summary> true when the delay ran out, false when it was cancelled </summary>
        public static async Task<bool> Delay(int delayMs, CancellationToken token)
        {
            try
            {
                // A delayMs of -1 waits until cancelled; a token that is already cancelled gives
                // false at once.
                await Task.Delay(delayMs, token);
                return true;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
        }

        /// <summary>
        /// Waits for the event, checking every pollMs whether to go on waiting. ERR_NONE once the
        /// event is set, ERR_CANCELED on cancel, ERR_DEVICE_IO when keepWaiting says to give up.
        /// </summary>
        public static GtStatus WaitingLoop(EventWaitHandle ev, CancellationToken token, int pollMs, Func<bool> keepWaiting)
        {
            // WaitAny returns the lowest index when several handles are set, so a set event wins
            // over a cancel that comes at the same moment.
            var handles = new[] { ev, token.WaitHandle };
            while (true)
            {
                // A timeout returns WaitHandle.WaitTimeout, which is neither 0 nor 1, so
                // keepWaiting is asked; with keepWaiting null the loop waits until the event or
                // the cancel.
                var i = WaitHandle.WaitAny(handles, pollMs);
                if (i == 0) return GtStatus.ERR_NONE;
                if (i == 1) return GtStatus.ERR_CANCELED;
                if (keepWaiting != null && !keepWaiting()) return GtStatus.ERR_DEVICE_IO;
            }
        }

        public static GtStatus WaitingLoop(EventWaitHandle ev, int timeoutMs)
        {
            // A timeout gives ERR_DEVICE_IO; a timeoutMs of -1 waits without limit.
            return ev.WaitOne(timeoutMs) ? GtStatus.ERR_NONE : GtStatus.ERR_DEVICE_IO;
        }
        #endregion
    }
}
