/*
 * Binds the native Timezone.dll lookup. One lazily created, process-wide instance opens a library
 * handle in its constructor. LookUp passes that handle and a coordinate to the native search and
 * receives country and zone strings in a fixed-layout struct. Close, Dispose and the finalizer
 * release the handle; afterwards IsOpen is false and LookUp fails without calling native code.
 */
using System;
using System.Runtime.InteropServices;

namespace ObreLin.Data
{
    internal class TzFindDll : IDisposable
    {
        private static readonly IntPtr INVALID_HANDLE_VALUE = IntPtr.Zero;
        /// <summary>
        /// Lazy's default mode makes creation thread-safe, so the library is initialized once per
        /// process.
        /// </summary>
        private static readonly Lazy<TzFindDll> Singleton = new Lazy<TzFindDll>(() => new TzFindDll());
        private IntPtr mHandle = INVALID_HANDLE_VALUE;
        private bool mIsDisposed;

        private TzFindDll()
        {
            Open();
        }

        public static TzFindDll Instance => Singleton.Value;

        public bool IsOpen => mHandle != INVALID_HANDLE_VALUE;

        ~TzFindDll()
        {
            Dispose(false);
        }

        public bool Open()
        {
            // The init return code is ignored. Success is judged only by whether the handle became
            // non-zero, and calling Open after Close initializes again.
            if (mHandle == INVALID_HANDLE_VALUE) TZF_InitLib(ref mHandle);
            return mHandle != INVALID_HANDLE_VALUE;
        }

        public void Close()
        {
            if (mHandle == INVALID_HANDLE_VALUE) return;
            TZF_ReleaseLib(mHandle);
            mHandle = INVALID_HANDLE_VALUE;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // Guards against releasing the handle twice when Dispose is called more than once.
            if (mIsDisposed) return;
            Close();
            mIsDisposed = true;
        }

        public bool LookUp(float lat, float lng, out ZoneInfo mainZone)
        {
            // mainZone stays default, with null strings, when the handle is closed. Only TZF_OK
            // counts as success; every other code maps to false.
            mainZone = new ZoneInfo();
            if (!IsOpen) return false;
            return TZF_LookUpOne(mHandle, lat, lng, ref mainZone) ==
                   Error.TZF_OK;
        }

        internal enum Error
        {
            TZF_OK = 0,
            TZF_E_INIT = 1,
            TZF_E_DB_NOT_FOUND = 2,
            TZF_E_DB_OPEN = 3,
            TZF_E_DB_READ = 4,
            TZF_E_DB_DATA = 5,
            TZF_E_STATE = 6,
            TZF_E_MISSED = 7,
            TZF_E_MEMORY = 8
        }

        private const int TZF_MAX_CID2_LEN = 2;

        /// <summary>
        /// Each buffer adds one slot for the terminating null, giving 3, 129 and 129.
        /// </summary>
        private const int TZF_MAX_CID2_BUF = TZF_MAX_CID2_LEN + 1;

        private const int TZF_MAX_CNAME_LEN = 128;

        private const int TZF_MAX_CNAME_BUF = TZF_MAX_CNAME_LEN + 1;

        private const int TZF_MAX_TID_LEN = 128;

        private const int TZF_MAX_TID_BUF = TZF_MAX_TID_LEN + 1;

        [DllImport("Timezone.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Error TZF_InitLib(
            [In] [Out] ref IntPtr outHandle);

        [DllImport("Timezone.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void TZF_ReleaseLib(IntPtr handle);

        [DllImport("Timezone.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Error TZF_LookUpOne(
            IntPtr handle,
            float lat,
            float lon,
            ref ZoneInfo mainZone
        );

        /// <summary>
        /// Pack = 1 with inline buffers mirrors the native struct layout. Under the default ANSI
        /// character set the three buffers are bytes, 261 in total.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct ZoneInfo
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = TZF_MAX_CID2_BUF)]
            public readonly string countryISO2;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = TZF_MAX_CNAME_BUF)]
            public readonly string countryName;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = TZF_MAX_TID_BUF)]
            public readonly string timezoneID;
        }
    }
}
