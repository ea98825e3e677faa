/*
 * Wraps Windows SetupAPI so callers can list the installed devices of a setup class and read their
 * identity strings. A DeviceInfoSet opens the device list and owns its handle, and its enumerator
 * yields one SP_DEVINFO_DATA per device until SetupDiEnumDeviceInfo fails. Each element is then
 * passed, with the same set, to the static helpers, which fill fixed 2048-byte buffers and turn
 * the result into managed strings. The set must stay open while its elements are in use, because
 * the helpers pass its handle back to SetupAPI.
 */
using ObreLin.PInvokeWrap.Win32Api;
using ObreLin.Utilities;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace ObreLin.PInvokeWrap.SetupApi
{
    public static class SetupApi
    {
        #region PInvokes
        /// <summary>
        /// CharSet.Auto selects the wide-character entry points on current Windows, which matches
        /// the UTF-16 decoding done in the helpers.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Auto)]
        static extern IntPtr SetupDiGetClassDevs(
          ref Guid classGuid,
          [MarshalAs(UnmanagedType.LPTStr)] string enumerator,
          IntPtr hwndParent,
          DiClassFlags flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

        /// <summary>
        /// Returns false once memberIndex is past the last device, and the enumerator relies on
        /// that to stop.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        static extern Boolean SetupDiEnumDeviceInfo(
            IntPtr deviceInfoSet,
            UInt32 memberIndex,
            SP_DEVINFO_DATA deviceInfoData);

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern Boolean SetupDiGetDeviceInstanceId(
            IntPtr deviceInfoSet,
            SP_DEVINFO_DATA deviceInfoData,
            StringBuilder deviceInstanceId,
            UInt32 deviceInstanceIdSize,
            out UInt32 requiredSize);

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern Boolean SetupDiGetDeviceRegistryProperty(
            IntPtr deviceInfoSet,
            SP_DEVINFO_DATA deviceInfoData,
            DiRegProp property,
            out UInt32 propertyRegDataType,
            byte[] propertyBuffer,
            UInt32 propertyBufferSize,
            out UInt32 requiredSize);

        #endregion
        #region Helper functions
        /// <summary>
        /// Reads a string property into a 2048-byte buffer and decodes it as UTF-16, using the byte
        /// count that SetupAPI reports in requiredSize.
        /// </summary>
        public static string GetDevRegPropertyStr(DeviceInfoSet devInfoSet, SP_DEVINFO_DATA devInfoData, DiRegProp property)
        {
            byte[] buf = new byte[2048];
            bool ok = SetupDiGetDeviceRegistryProperty(devInfoSet, devInfoData, property, out UInt32 stringType, buf, 2048u, out UInt32 requiredSize);
            if (!ok && requiredSize > buf.Length)
            {
                buf = new byte[requiredSize];
                SetupDiGetDeviceRegistryProperty(devInfoSet, devInfoData, property, out stringType, buf, (UInt32)buf.Length, out requiredSize);
            }
            // Trim the terminating zero (or double zero)
            if (requiredSize >= 2 && buf[requiredSize - 1] == 0) requiredSize -= 2;
            // For example, "COM3" is reported as 10 bytes, four characters plus a two-byte
            // terminator; the last byte is zero, so 2 bytes are dropped and 8 bytes decode to the
            // four characters.
            return Encoding.Unicode.GetString(buf, 0, (int)requiredSize);
        }
        /// <summary>
        /// Reads a multi-string property such as hardware IDs, then passes the whole buffer to
        /// ByteUtils.MultiSzToStrings, which splits it on its zero terminators.
        /// </summary>
        public static string[] GetDevRegPropertyMultiStr(DeviceInfoSet devInfoSet, SP_DEVINFO_DATA devInfoData, DiRegProp property)
        {
            byte[] buf = new byte[2048];
            SetupDiGetDeviceRegistryProperty(devInfoSet, devInfoData, property, 
                out UInt32 stringType, buf, (UInt32)buf.Length, out UInt32 requiredSize);
            return ByteUtils.MultiSzToStrings(buf);
        }
        /// <summary>
        /// The StringBuilder capacity of 2048 characters matches the size passed to SetupAPI, and
        /// ToString returns the text the call wrote.
        /// </summary>
        public static string GetDeviceInstanceId(DeviceInfoSet devInfoSet, SP_DEVINFO_DATA devInfoData)
        {
            StringBuilder sb = new StringBuilder(2048);
            SetupDiGetDeviceInstanceId(devInfoSet, devInfoData, sb, 2048u, out UInt32 requiredSize);
            return sb.ToString();
        }
        #endregion
        #region Well-known GUIDs
        /// <summary>
        /// Setup class GUIDs, passed as classGuid to the DeviceInfoSet constructor to limit the
        /// list to one device class.
        /// </summary>
        public static readonly Guid GUID_DEVCLASS_USB = new Guid(0x36FC9E60U, 0xC465, 0x11CF, 0x80, 0x56, 0x44, 0x45, 0x53, 0x54, 0x00, 0x00);
        public static readonly Guid GUID_DEVCLASS_PORTS = new Guid(0x4D36E978U, 0xE325, 0x11CE, 0xBF, 0xC1, 0x08, 0x00, 0x2B, 0xE1, 0x03, 0x18);
        #endregion

        /// <summary>
        /// Sequential layout keeps the fields in the native order that SetupAPI expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class SP_DEVINFO_DATA
        {
            public UInt32 cbSize;
            public Guid ClassGuid;
            public UInt32 DevInst;
            public IntPtr Reserved;
        };

        /// <summary>
        /// The flags combine with bitwise OR; for example, DIGCF_PRESENT | DIGCF_ALLCLASSES gives
        /// 0x6.
        /// </summary>
        [Flags]
        public enum DiClassFlags : uint
        {
            DIGCF_DEFAULT = 0x00000001,
            DIGCF_PRESENT = 0x00000002,
            DIGCF_ALLCLASSES = 0x00000004,
            DIGCF_PROFILE = 0x00000008,
            DIGCF_DEVICEINTERFACE = 0x00000010,
        }

        /// <summary>
        /// SafeHandle calls ReleaseHandle when the set is disposed or finalized, provided the
        /// handle is not invalid.
        /// </summary>
        public class DeviceInfoSet : SafeHandle
        {
            /// <summary>
            /// The base class starts the handle at INVALID_HANDLE_VALUE with ownership, then the
            /// SetupDiGetClassDevs result replaces it; if the call fails, IsInvalid stays true and
            /// nothing is released.
            /// </summary>
            public DeviceInfoSet(Guid classGuid, string enumType, DiClassFlags flags) : base(Win32.INVALID_HANDLE_VALUE, true)
            {
                handle = SetupDiGetClassDevs(ref classGuid, enumType, IntPtr.Zero, flags);
            }
            public override bool IsInvalid => handle == Win32.INVALID_HANDLE_VALUE;
            /// <summary>
            /// Lets the set be passed straight to the extern methods, which take an IntPtr.
            /// </summary>
            public static implicit operator IntPtr(DeviceInfoSet deviceInfoSet) => deviceInfoSet.handle;
            /// <summary>
            /// Lazily yields a freshly allocated element for each index, starting at 0, so an
            /// element stays valid after the loop moves on.
            /// </summary>
            public IEnumerable<SP_DEVINFO_DATA> GetDeviceInfoEnumerator()
            {
                uint memberIndex = 0u;
                while (true)
                {
                    SP_DEVINFO_DATA devInfoData = new SP_DEVINFO_DATA();
                    // SetupAPI checks cbSize against the structure size, so it is filled in before
                    // every enumeration call.
                    devInfoData.cbSize = (UInt32)Marshal.SizeOf(devInfoData);
                    if (!SetupDiEnumDeviceInfo(handle, memberIndex, devInfoData)) yield break;
                    yield return devInfoData;
                    memberIndex ++;
                }
            }
            /// <summary>
            /// Destroys the list only when the handle is valid, and returns true in every case so
            /// SafeHandle never treats the release as failed.
            /// </summary>
            protected override bool ReleaseHandle()
            {
                if(!IsInvalid)
                {
                    SetupDiDestroyDeviceInfoList(handle);
                    SetHandleAsInvalid();
                    GC.SuppressFinalize(this);
                }
                return true;
            }
        }

        /// <summary>
        /// Property codes passed as the property argument of the helpers; each value selects one
        /// registry property.
        /// </summary>
        [Flags]
        public enum DiRegProp : uint
        {
            SPDRP_DEVICEDESC = 0x00000000,
            SPDRP_HARDWAREID = 0x00000001,
            SPDRP_COMPATIBLEIDS = 0x00000002,
            SPDRP_UNUSED0 = 0x00000003,
            SPDRP_SERVICE = 0x00000004,
            SPDRP_UNUSED1 = 0x00000005,
            SPDRP_UNUSED2 = 0x00000006,
            SPDRP_CLASS = 0x00000007,
            SPDRP_CLASSGUID = 0x00000008,
            SPDRP_DRIVER = 0x00000009,
            SPDRP_CONFIGFLAGS = 0x0000000A,
            SPDRP_MFG = 0x0000000B,
            SPDRP_FRIENDLYNAME = 0x0000000C,
            SPDRP_LOCATION_INFORMATION = 0x0000000D,
            SPDRP_PHYSICAL_DEVICE_OBJECT_NAME = 0x0000000E,
            SPDRP_CAPABILITIES = 0x0000000F,
            SPDRP_UI_NUMBER = 0x00000010,
            SPDRP_UPPERFILTERS = 0x00000011,
            SPDRP_LOWERFILTERS = 0x00000012,
            SPDRP_BUSTYPEGUID = 0x00000013,
            SPDRP_LEGACYBUSTYPE = 0x00000014,
            SPDRP_BUSNUMBER = 0x00000015,
            SPDRP_ENUMERATOR_NAME = 0x00000016,
            SPDRP_SECURITY = 0x00000017,
            SPDRP_SECURITY_SDS = 0x00000018,
            SPDRP_DEVTYPE = 0x00000019,
            SPDRP_EXCLUSIVE = 0x0000001A,
            SPDRP_CHARACTERISTICS = 0x0000001B,
            SPDRP_ADDRESS = 0x0000001C,
            SPDRP_UI_NUMBER_DESC_FORMAT = 0x0000001D,
            SPDRP_DEVICE_POWER_DATA = 0x0000001E,
            SPDRP_REMOVAL_POLICY = 0x0000001F,
            SPDRP_REMOVAL_POLICY_HW_DEFAULT = 0x00000020,
            SPDRP_REMOVAL_POLICY_OVERRIDE = 0x00000021,
            SPDRP_INSTALL_STATE = 0x00000022,
            SPDRP_LOCATION_PATHS = 0x00000023,
            SPDRP_BASE_CONTAINERID = 0x00000024,
        }
    }
}
