/*
 * Known shell folders (SHGetKnownFolderPath), used by the program for its download folder.
 */
using System;
using System.Runtime.InteropServices;

namespace ObreLin.PInvokeWrap
{
    public static class Shell32
    {
        [DllImport("shell32.dll")]
        private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint flags,
            IntPtr token, out IntPtr path);

        /// <summary>
        /// Calls SHGetKnownFolderPath with no flags and a null token, which means the current user.
        /// A failing HRESULT becomes an exception before the returned buffer is read. Otherwise the
        /// UTF-16 path is copied into a managed string.
        /// </summary>
        public static string GetKnownFolderPath(Guid knownFolder)
        {
            Marshal.ThrowExceptionForHR(SHGetKnownFolderPath(knownFolder, 0, IntPtr.Zero, out var path));
            try
            {
                return Marshal.PtrToStringUni(path);
            }
            finally
            {
                // The shell allocates the path with the COM task allocator, so it is freed here
                // even when the copy throws.
                Marshal.FreeCoTaskMem(path);
            }
        }
    }

    public static class KnownFolders
    {
        public static readonly Guid Downloads = new Guid("374DE290-123F-4565-9164-39C4925E467B");
    }
}
