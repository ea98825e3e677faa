using System.Runtime.InteropServices;

namespace ObreLin.Device.v1
{
    /// <summary>
    /// Password block of <see cref="SFlashCommand"/> (256 bytes): the password in UTF-16,
    /// cPasswordLen in bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct SSecurity
    {
        internal const int MAX_PASSWORD_BYTES = 253;

        internal byte cVersion;
        internal byte cSwitch;      // 0x80 = password on
        internal byte cPasswordLen;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_PASSWORD_BYTES)]
        internal byte[] cPassword;
    }
}
