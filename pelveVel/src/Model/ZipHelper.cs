/*
 * Packs named byte arrays into a zip archive built in memory, writes it to a file and returns its
 * bytes, and unpacks a zip file or a zip byte array into a dictionary keyed by each entry's full
 * path. Errors while the archive is being built or read are logged under the "OSCAR" tag and not
 * thrown. ZipData still writes and returns the buffer as it stands after such an error, and
 * UnzipData returns the entries read before it. Errors outside the archive work, such as opening
 * the input file or writing the output file, reach the caller.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

using ObreLin;

namespace pelveVel.Model
{
    public class ZipHelper
    {
        public static byte[] ZipData(string WriteZipPathName, Dictionary<string, byte[]> data)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                try
                {
                    // The archive's central directory is only written into ms when the ZipArchive
                    // is disposed, so ms.ToArray must run after this using block ends.
                    using (var ziparchive = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Update))
                    {
                        // Each key becomes one entry with that name and the default compression; a
                        // key such as "logs/a.txt" gives an entry inside a "logs" folder.
                        foreach (var item in data.Keys)
                        {
                            // The entry stream is closed before the next entry is created.
                            using (Stream stream = ziparchive.CreateEntry(item).Open())
                            {
                                byte[] buffer = data[item];
                                stream.Write(buffer, 0, buffer.Length);
                            }
                        }
                    }
                }
                catch (System.Exception exp)
                {
                    Log.DebugFormat("OSCAR", "@@@ ZipData memory buffer to file: \"{0}\" FAIL ({1}: {2})... @@@", WriteZipPathName, exp.HResult, exp.Message);
                }
                byte[] bytedata = ms.ToArray();
                // Sits outside the try, so a failing write throws to the caller; an existing file
                // at the path is overwritten.
                File.WriteAllBytes(WriteZipPathName, bytedata);
                return bytedata;
            }
        }

        public static Dictionary<string, byte[]> UnzipData(string ReadZipPathName)
        {
            Dictionary<string, byte[]> dict = new Dictionary<string, byte[]>();

            // Opening the file sits outside the try, so a missing or locked file throws to the
            // caller, while errors in reading the archive are only logged.
            using (FileStream fs = new FileStream(ReadZipPathName, FileMode.Open, FileAccess.Read))
            {
                try
                {
                    using (var ziparchive = new System.IO.Compression.ZipArchive(fs, System.IO.Compression.ZipArchiveMode.Read))
                    {
                        ziparchive.Entries.ToList().ForEach(entry =>
                        {
                            // An entry with an empty Name is a folder entry, whose FullName ends
                            // in '/'; it holds no data and is skipped.
                            if (string.IsNullOrEmpty(entry.Name))
                                return;

                            using (var stream = entry.Open())
                            using (var ms = new MemoryStream())
                            {
                                stream.CopyTo(ms);
                                // Keyed by FullName, so the folder path is kept, as in
                                // "logs/a.txt". Two entries with the same FullName make Add throw
                                // ArgumentException, which the catch logs, and the dictionary
                                // keeps the entries read before it.
                                dict.Add(entry.FullName, ms.ToArray());
                            }
                        });
                    }
                }
                catch (System.Exception exp)
                {
                    Log.DebugFormat("OSCAR", "@@@ UnzipData \"{0}\" FAIL ({1}: {2})... @@@", ReadZipPathName, exp.HResult, exp.Message);
                }
            }
            return dict;
        }

        public static Dictionary<string, byte[]> UnzipData(byte[] zip)
        {
            Dictionary<string, byte[]> dict = new Dictionary<string, byte[]>();

            // A null array throws from the MemoryStream constructor, before the try, and so
            // reaches the caller.
            using (MemoryStream ms = new MemoryStream(zip))
            {
                try
                {
                    using (var ziparchive = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Read))
                    {
                        ziparchive.Entries.ToList().ForEach(entry =>
                        {
                            if (string.IsNullOrEmpty(entry.Name))
                                return;

                            using (var stream = entry.Open())
                            using (var entryMs = new MemoryStream())
                            {
                                stream.CopyTo(entryMs);
                                dict.Add(entry.FullName, entryMs.ToArray());
                            }
                        });
                    }
                }
                catch (System.Exception exp)
                {
                    Log.DebugFormat("OSCAR", "@@@ UnzipData memory buffer FAIL ({0}: {1})... @@@", exp.HResult, exp.Message);
                }
            }
            return dict;
        }
    }
}
