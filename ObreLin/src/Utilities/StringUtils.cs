/*
 * String helpers: versions, and the Bluetooth address held in the DeviceID of Bluetooth models
 * ("MMMM-AABBCCDDEEFF": the model number in four digits, then the address in hex).
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using ObreLin.Data;
using ObreLin.Device;

namespace ObreLin.Utilities
{
    public enum MacAddrFormat
    {
        NONE,
        /// <summary> AABBCCDDEEFF </summary>
        PLAIN,
        /// <summary> AA:BB:CC:DD:EE:FF or AA-BB-CC-DD-EE-FF </summary>
        SEPARATED,
    }

    public static class StringUtils
    {
        public static bool IsNotEmpty(this string s) => !string.IsNullOrEmpty(s);

        public static int CompareVersions(string ver1, string ver2) => GtDeviceInfo.CompareVersions(ver1, ver2);

        /// <summary> A version made of four numbers, e.g. 1.2.3.4 </summary>
        public static bool IsVersionCode4(string s) => s != null && Regex.IsMatch(s, @"^\d+\.\d+\.\d+\.\d+$");

        public static bool IsBluetoothAddress(string s, out MacAddrFormat format)
        {
            format = MacAddrFormat.NONE;
            if (s == null) return false;
            if (Regex.IsMatch(s, @"^[0-9A-Fa-f]{12}$"))
                format = MacAddrFormat.PLAIN;
            else if (Regex.IsMatch(s, @"^[0-9A-Fa-f]{2}([:-][0-9A-Fa-f]{2}){5}$"))
                format = MacAddrFormat.SEPARATED;
            return format != MacAddrFormat.NONE;
        }

        /// <summary> The 6 address bytes, least significant (last written) first, as the radio stores them </summary>
        public static byte[] BluetoothAddressBytes(string address)
        {
            if (!IsBluetoothAddress(address, out _)) return null;
            var hex = address.Replace(":", "").Replace("-", "");
            return Enumerable.Range(0, 6).Select(i => byte.Parse(hex.Substring((5 - i) * 2, 2), NumberStyles.HexNumber)).ToArray();
        }

        /// <summary> "AA:BB:CC:DD:EE:FF" from a DeviceID ending in the address, else "" </summary>
        public static string ToBluetoothAddress(this string deviceId)
        {
            var hex = deviceId?.Split('-').Last() ?? "";
            if (!IsBluetoothAddress(hex, out var format) || format != MacAddrFormat.PLAIN) return "";
            return string.Join(":", Enumerable.Range(0, 6).Select(i => hex.Substring(i * 2, 2).ToUpperInvariant()));
        }

        /// <summary> The model number that starts a DeviceID, else UNKNOWN </summary>
        public static GtModel ToModel(string deviceId)
        {
            var m = Regex.Match(deviceId ?? "", @"^(\d{4})-");
            return m.Success && Enum.IsDefined(typeof(GtModel), int.Parse(m.Groups[1].Value)) ? (GtModel)int.Parse(m.Groups[1].Value) : GtModel.UNKNOWN;
        }
    }
}
