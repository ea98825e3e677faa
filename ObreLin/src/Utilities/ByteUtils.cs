/*
 * Byte helpers: little-endian integers (the devices' byte order), hex dumps and REG_MULTI_SZ.
 */
using System;
using System.Linq;
using System.Text;

namespace ObreLin.Utilities
{
    public static class ByteUtils
    {
        public static byte[] GetBytes(uint value) => new[] { (byte)value, (byte)(value >> 8), (byte)(value >> 16), (byte)(value >> 24) };

        public static uint ToUInt32(byte b0, byte b1, byte b2, byte b3) => (uint)(b0 | (b1 << 8) | (b2 << 16) | (b3 << 24));

        public static string ToHexString(byte[] data, int offset, int length, string separator = "", string prefix = "", string suffix = "")
        {
            if (data == null) return prefix + suffix;
            return prefix + string.Join(separator, data.Skip(offset).Take(length).Select(b => b.ToString("X2"))) + suffix;
        }

        /// <summary> UTF-16 strings, each ended by a zero char, the list ended by an empty string </summary>
        public static string[] MultiSzToStrings(byte[] data)
        {
            if (data == null) return new string[0];
            return Encoding.Unicode.GetString(data).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
