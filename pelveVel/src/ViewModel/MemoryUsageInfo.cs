using System;
using System.Runtime.InteropServices;
using ObreLin;

namespace pelveVel.ViewModel
{
    /// <summary>
    /// Memory figures for the route cache: the bytes the program's managed heap holds and the
    /// percentage of the machine's physical memory in use, which the cache keeps below
    /// SettingProfile.MaxMemUsagePercentageForCache.
    /// </summary>
    public class MemoryUsageInfo
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct MEMORYSTATUSEX
        {
            public uint dwLength;
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

        /// <param name="collect">collect garbage first, so freed cache items are counted out</param>
        /// <param name="log">write the figures to the log</param>
        public (long usedBytes, uint percent) GetMemoryUsed(bool collect, bool log)
        {
            long used = GC.GetTotalMemory(collect);
            var status = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX)) };
            uint percent = GlobalMemoryStatusEx(ref status) ? status.dwMemoryLoad : 0;
            if (log)
                Log.DebugFormat("MEMORY", "managed heap: {0:N0} bytes, memory load: {1}%", used, percent);
            return (used, percent);
        }
    }
}
