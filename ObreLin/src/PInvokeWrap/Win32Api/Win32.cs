/*
 * The kernel32, gdi32 and user32 declarations that the library (COM port access, GDI helpers)
 * and the program (bitmaps, tooltip window placement) call.
 */
namespace ObreLin.PInvokeWrap.Win32Api
{
    using System;
    using System.Runtime.InteropServices;
    using Microsoft.Win32.SafeHandles;

    public static class Win32
    {
        /// <summary>
        /// These are the pointer values -1 and -2. HWND_NOTOPMOST is meant for SetWindowPos's
        /// insert-after argument.
        /// </summary>
        public static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
        public static readonly IntPtr HWND_NOTOPMOST = new IntPtr(-2);

        #region kernel32

        [Flags]
        public enum FileAccess : uint
        {
            /// <summary>
            /// These are access-mask bits for CreateFile; combining both opens the handle for
            /// reading and writing.
            /// </summary>
            GenericRead = 0x80000000,
            GenericWrite = 0x40000000,
        }

        [Flags]
        public enum FileShare : uint
        {
            None = 0,
        }

        [Flags]
        public enum FileAttribute : uint
        {
            None = 0,
        }

        [Flags]
        public enum PurgeFlag : uint
        {
            NONE = 0,
            /// <summary>
            /// TXCLEAR drops queued output and RXCLEAR drops queued input; OR them together to
            /// empty both queues.
            /// </summary>
            TXCLEAR = 0x0004,
            RXCLEAR = 0x0008,
        }

        public enum StopBits : byte { One = 0, OnePointFive = 1, Two = 2 }

        public enum Parity : byte { None = 0, Odd = 1, Even = 2, Mark = 3, Space = 4 }

        public enum DtrControl { Disable = 0, Enable = 1, Handshake = 2 }

        public enum RtsControl { Disable = 0, Enable = 1, Handshake = 2, Toggle = 3 }

        /// <summary>
        /// All values are milliseconds. A total timeout is the multiplier times the byte count plus
        /// the constant; for example, a multiplier of 10 and a constant of 100 give 300 ms for a
        /// 20-byte read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct COMMTIMEOUTS
        {
            public uint ReadIntervalTimeout;
            public uint ReadTotalTimeoutMultiplier;
            public uint ReadTotalTimeoutConstant;
            public uint WriteTotalTimeoutMultiplier;
            public uint WriteTotalTimeoutConstant;
        }

        /// <summary> The native DCB; its flags live in one bit field, exposed as properties. </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct DCB
        {
            /// <summary>
            /// The native calls read this size, which the constructor sets.
            /// </summary>
            public uint DCBlength;
            public uint BaudRate;
            /// <summary>
            /// The native bit field holds fBinary at bit 0, fOutxCtsFlow at bit 2, fOutxDsrFlow at
            /// bit 3, fDtrControl at bits 4-5 and fRtsControl at bits 12-13. Each property changes
            /// only its own bits, so a DCB filled by GetCommState can be edited and passed back to
            /// SetCommState.
            /// </summary>
            private uint mFlags;
            private ushort wReserved;
            public ushort XonLim;
            public ushort XoffLim;
            public byte ByteSize;
            public Parity Parity;
            public StopBits StopBits;
            public byte XonChar;
            public byte XoffChar;
            public byte ErrorChar;
            public byte EofChar;
            public byte EvtChar;
            private ushort wReserved1;

            /// <summary>
            /// Marshal.SizeOf gives the unmanaged size. This constructor runs only for new DCB();
            /// default(DCB) leaves DCBlength at 0.
            /// </summary>
            public DCB()
            {
                DCBlength = (uint)Marshal.SizeOf(typeof(DCB));
            }

            public bool Binary { get => GetBits(0, 1) != 0; set => SetBits(0, 1, value ? 1u : 0u); }
            public bool OutxCtsFlow { get => GetBits(2, 1) != 0; set => SetBits(2, 1, value ? 1u : 0u); }
            public bool OutxDsrFlow { get => GetBits(3, 1) != 0; set => SetBits(3, 1, value ? 1u : 0u); }
            public DtrControl DtrControl { get => (DtrControl)GetBits(4, 2); set => SetBits(4, 2, (uint)value); }
            public RtsControl RtsControl { get => (RtsControl)GetBits(12, 2); set => SetBits(12, 2, (uint)value); }

            /// <summary>
            /// Shifts the field down and masks off count bits. For example, mFlags 0x2000 with
            /// shift 12 and count 2 gives 2, which is RtsControl.Handshake.
            /// </summary>
            private uint GetBits(int shift, int count) => (mFlags >> shift) & ((1u << count) - 1);

            private void SetBits(int shift, int count, uint value)
            {
                // For shift 4 and count 2 the mask is 0x30. The old bits are cleared and the new
                // value is masked, so a too-wide value cannot spill into neighbouring flags: value
                // 5 becomes 0x50 & 0x30 = 0x10.
                var mask = ((1u << count) - 1) << shift;
                mFlags = (mFlags & ~mask) | ((value << shift) & mask);
            }
        }

        /// <summary>
        /// On failure this returns an invalid SafeFileHandle, and SetLastError lets
        /// Marshal.GetLastWin32Error report why. The FileMode values 1 to 5 match the native
        /// creation dispositions.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern SafeFileHandle CreateFile(string fileName, FileAccess desiredAccess, FileShare shareMode,
            IntPtr securityAttributes, System.IO.FileMode creationDisposition, FileAttribute flagsAndAttributes, IntPtr templateFile);

        /// <summary>
        /// This and the following comm calls take a raw IntPtr rather than the SafeFileHandle.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool SetupComm(IntPtr hFile, int inQueue, int outQueue);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool SetCommTimeouts(IntPtr hFile, ref COMMTIMEOUTS timeouts);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetCommState(IntPtr hFile, ref DCB dcb);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool SetCommState(IntPtr hFile, ref DCB dcb);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool PurgeComm(IntPtr hFile, PurgeFlag flags);

        #endregion

        #region gdi32

        public enum TernaryRasterOperations : uint
        {
            /// <summary>
            /// Copies source pixels to the destination unchanged.
            /// </summary>
            SRCCOPY = 0x00CC0020,
        }

        [DllImport("gdi32.dll")]
        public static extern IntPtr SelectObject(IntPtr hdc, IntPtr hObject);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateCompatibleDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        public static extern bool BitBlt(IntPtr hdc, int x, int y, int cx, int cy, IntPtr hdcSrc, int x1, int y1,
            TernaryRasterOperations rop);

        /// <summary>
        /// The colour is a COLORREF (0x00BBGGRR), and the brush must be released with DeleteObject.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateSolidBrush(uint color);

        /// <summary>
        /// A type of 0 fills up to a border of the given colour. A type of 1 fills the area that
        /// already has that colour.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern bool ExtFloodFill(IntPtr hdc, int x, int y, uint color, uint type);

        #endregion

        #region user32

        [Flags]
        public enum WindowPosFlags : uint
        {
            /// <summary>
            /// Moves or resizes the window without activating it.
            /// </summary>
            SWP_NOACTIVATE = 0x0010,
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// Fills the rectangle in screen coordinates; Right and Bottom lie just outside the window.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool GetWindowRect(IntPtr hWnd, ref RECT rect);

        [DllImport("user32.dll")]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy,
            WindowPosFlags flags);

        #endregion
    }
}
