/*
 * Checksums: CRC-32 (IEEE 802.3, as the devices check the password) and SHA-1 of images and files.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace ObreLin.Utilities.Crypto
{
    public static class CryptoUtils
    {
        /// <summary>
        /// Computes the reflected CRC-32: the register starts at all ones, and each byte is XORed
        /// in. Eight right shifts follow, each XORing in 0xEDB88320 when the dropped bit is 1, and
        /// the result is complemented. "123456789" gives 0xCBF43926, and empty input gives 0.
        /// </summary>
        public static uint CRC32(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (var b in data)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return ~crc;
        }

        public static bool VerifySHA1(byte[] data, string hex)
        {
            using (var sha1 = SHA1.Create())
                return Matches(sha1.ComputeHash(data), hex);
        }

        public static Task<bool> VerifyFileSHA1(string path, string hex)
        {
            // Hashing runs on the thread pool. A missing or unreadable file faults the task
            // instead of throwing here.
            return Task.Run(() =>
            {
                using (var sha1 = SHA1.Create())
                using (var stream = File.OpenRead(path))
                    return Matches(sha1.ComputeHash(stream), hex);
            });
        }

        private static bool Matches(byte[] hash, string hex)
        {
            // The hash becomes uppercase hex without dashes. It is compared case-insensitively
            // against the trimmed expected string; a null string never matches.
            return string.Equals(BitConverter.ToString(hash).Replace("-", ""), hex?.Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
