/*
 * Finds firmware updates for connected devices by merging manifest lists from the application's
 * embedded resources and a local firmware folder, keeping the newest entry for each model and
 * hardware pair. A per-model firmware.json in the local folder overrides that merged choice.
 * GetFirmware turns a manifest's file into a file, pack or http URI. It reads the file and checks
 * its SHA-1 when a checksum is given or the image is requested, and caches results that have
 * content. Failures at each stage become empty arrays or null rather than exceptions.
 */
using ObreLin.Data;
using ObreLin.Utilities;
using ObreLin.Utilities.Crypto;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Resources;

namespace ObreLin.Device.Dfu
{
    internal class GtFirmwareChecker
    {
        private const string TAG = "DFC";
        private const string FIRMWARE_DIR_NAME = "firmware";
        private const string FIRMWARE_M_INF_NAME = "firmwares.json";
        private const string FIRMWARE_S_INF_NAME = "firmware.json";
        /// <summary>
        /// Root for local manifests: firmwares.json sits directly in it, and per-model overrides
        /// sit in subfolders named after model and hardware.
        /// </summary>
        private string mLocalFolder;

        private JsonSerializerSettings mJsonSettings = null;
        /// <summary>
        /// Loaded firmware keyed by manifest; only results with non-null Content are stored, and
        /// Reset empties it.
        /// </summary>
        private ConcurrentDictionary<GtFirmware.Manifest, GtFirmware> mCache = new ConcurrentDictionary<GtFirmware.Manifest, GtFirmware>();

        public GtFirmwareChecker()
        {
            mLocalFolder = Path.Combine(ObreLin.AppDataFolder, FIRMWARE_DIR_NAME);
        }

        public void Reset()
        {
            mCache.Clear();
        }

        /// <summary>
        /// Returns the devices whose firmware is older than the newest available one.
        /// </summary>
        public async ValueTask<List<GtNewFirmwareEventArgs>> CheckUpdateLocalAsync(IEnumerable<GtDevice> devices)
        {
            var updatable = new List<GtNewFirmwareEventArgs>();
            // Devices that share a model and hardware version share one manifest lookup and one
            // firmware load.
            var deviceGroups = devices.GroupBy(d => (d.Model, d.DeviceInfo.HardwareVersion));
            var newests = GetManifests();

            foreach (var group in deviceGroups)
            {
                var (model, hardware) = group.Key;
                // A failure for one group is logged, and the loop goes on with the remaining
                // groups.
                try
                {
                    GtFirmware.Manifest info = GetManifestPreferred(newests, model, hardware);
                    // With loadImage false, the file is read only if the manifest carries a
                    // checksum, so it can be verified. A null result (missing file, failed load or
                    // exception) skips the group and leaves its devices' LastCheckUpdateTime
                    // unchanged.
                    GtFirmware firmware = info != null ? await GetFirmwareAsync(info, false) : null;
                    if (firmware != null)
                    {
                        foreach (var device in group)
                        {
                            // Only devices whose firmware version ranks below the manifest's are
                            // reported, but every device in the group gets its check time stamped.
                            if (GtDeviceInfo.CompareVersions(info.Version, device.DeviceInfo.FirmwareVersion) > 0)
                            {
                                updatable.Add(new GtNewFirmwareEventArgs(device, info));
                            }
                            device.LastCheckUpdateTime = DateTimeOffset.Now;
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.W(TAG, $"CheckUpdateLocalAsync fail!, exception={e}");
                }
            }
            return updatable;
        }

        private GtFirmware.Manifest[] GetManifests()
        {
            var fromApk = GetManifestsFromResource();
            var localFolderExist = Directory.Exists(mLocalFolder);
            var fromLocal = localFolderExist ? GetManifestsFromLocalFolder() : Array.Empty<GtFirmware.Manifest>();
            if (!localFolderExist)
                Log.W(TAG, $"CheckUpdateLocalAsync NOP, \"{mLocalFolder}\" not exist!");

            // Resource entries come first, so in the aggregate below a local entry with an equal
            // version replaces the resource one.
            var combined = new GtFirmware.Manifest[fromApk.Length + fromLocal.Length];
            fromApk.CopyTo(combined, 0);
            fromLocal.CopyTo(combined, fromApk.Length);

            // Keeps m1 only when it is strictly newer, so on a tie the later element wins; for
            // example, resource 1.2 followed by local 1.2 yields the local manifest.
            Func<GtFirmware.Manifest, GtFirmware.Manifest, GtFirmware.Manifest> newestOne =
                (m1, m2) => GtDeviceInfo.CompareVersions(m1.Version, m2.Version) > 0 ? m1 : m2;

            var array = combined.GroupBy(d => $"{d.Model}{d.Hardware}").Select(
                g => (g.Key, g.Aggregate(g.First(), newestOne))).Select(
                g => g.Item2).ToArray();
            return array;
        }

        private GtFirmware.Manifest[] GetManifestsFromResource()
        {
            GtFirmware.Manifest[] array;
            try
            {
                // A missing resource, bad JSON or a host without WPF all end in the catch and
                // yield an empty array.
                var uri = new Uri($"pack://application:,,,/Resources/Firmware/{FIRMWARE_M_INF_NAME}");
                var buffer = ReadResource(uri);
                array = JsonConvert.DeserializeObject<GtFirmware.Manifest[]>(Encoding.UTF8.GetString(buffer), JsonSettings);
                if (array != null)
                {
                    // File is rewritten as a pack URI, so GetFirmware uses it directly instead of
                    // joining it to a BasePath.
                    Array.ForEach(array, i => {
                        i.File = $"pack://application:,,,/Resources/Firmware/{i.File}";
                    });
                }
            }
            catch (Exception)
            {
                array = null;
            }
            return array ?? Array.Empty<GtFirmware.Manifest>();
        }

        /// <summary>
        /// The program's resource; kept apart so that a host without WPF fails only here.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static byte[] ReadResource(Uri uri) => Application.GetResourceStream(uri).Stream.ReadAllBytes();

        private GtFirmware.Manifest[] GetManifestsFromLocalFolder()
        {
            GtFirmware.Manifest[] array;
            string file = Path.Combine(mLocalFolder, FIRMWARE_M_INF_NAME);
            try
            {
                array = JsonConvert.DeserializeObject<GtFirmware.Manifest[]>(File.ReadAllText(file), JsonSettings);
                if (array != null)
                {
                    Array.ForEach(array, i => {
                        // GetFirmware later combines relative File names with this BasePath.
                        i.BasePath = mLocalFolder;
                    });
                }
            }
            catch (JsonSerializationException e)
            {
                // Malformed JSON is logged; any other failure, such as a missing firmwares.json,
                // is silent and gives an empty array.
                Log.E(TAG, "GetManifestsFromLocalFolder fail!", e);
                array = null;
            }
            catch (Exception)
            {
                array = null;
            }
            return array ?? Array.Empty<GtFirmware.Manifest>();
        }

        private GtFirmware.Manifest GetManifestPreferred(GtFirmware.Manifest[] array, GtModel model, string hardware = "")
        {
            GtFirmware.Manifest preferred = null;
            // Null hardware becomes empty and surrounding spaces are dropped; for example,
            // hardware " B2 " looks in folder <model>_B2, and empty hardware looks in a folder
            // named just <model>.
            hardware = hardware?.Trim() ?? "";
            try
            {
                string modelStr = model.ToString() + (hardware.Length == 0 ? "" : "_" + hardware);
                var path = Path.Combine(mLocalFolder, modelStr);
                string file = Path.Combine(path, FIRMWARE_S_INF_NAME);

                // An override file found here wins over the merged list without any version
                // comparison.
                if (File.Exists(file))
                {
                    preferred = JsonConvert.DeserializeObject<GtFirmware.Manifest>(File.ReadAllText(file), JsonSettings);
                    if (preferred != null)
                    {
                        preferred.BasePath = path;
                    }
                }
            }
            catch (JsonSerializationException e)
            {
                Log.E(TAG, "GetManifestPreferred fail!", e);
                preferred = null;
            }
            catch (Exception)
            {
                preferred = null;
            }
            // Fallback: the first merged manifest with the same model and a hardware string equal
            // to the trimmed one, ignoring case; null if none matches.
            return preferred ?? array.FirstOrDefault(
                n => n.Model == model && n.Hardware.Equals(hardware, StringComparison.OrdinalIgnoreCase));
        }

        private JsonSerializerSettings JsonSettings
        {
            get
            {
                // Built lazily on first use; snake_case naming means a C# property such as
                // BasePath corresponds to a JSON key such as base_path.
                if (mJsonSettings == null)
                {
                    var contractResolver = new DefaultContractResolver { NamingStrategy = new SnakeCaseNamingStrategy() };
                    mJsonSettings = new JsonSerializerSettings { ContractResolver = contractResolver };
                }
                return mJsonSettings;
            }
        }

        internal GtFirmware GetFirmware(GtFirmware.Manifest info, bool loadImage)
        {
            //先查快取
            if (mCache.TryGetValue(info, out GtFirmware output))
                return output;

            byte[] fileData = null;
            // pack and http(s) paths are already absolute URIs. Anything else is taken as relative
            // to BasePath and must exist on disk, or null is returned before any loading.
            if (info.File.StartsWith("pack://") || info.File.StartsWith("http"))
            {
                info.Source = new Uri(info.File);
            }
            else
            {
                string file = Path.Combine(info.BasePath, info.File);
                info.Source = new Uri($"file://{file}");
                if (!File.Exists(file))
                {
                    Log.E(TAG, $"Firmware ({file}) not exist!");
                    return null;
                }
            }

            // A checksum forces a read even when the image isn't requested, so checksummed
            // manifests are verified whenever they get this far.
            if (info.Checksum.Length > 0 || loadImage)
            {
                var status = LoadFirmwareFile(info.Source, info.Checksum, out var buffer);
                if (status != GtStatus.ERR_NONE)
                {
                    Log.E(TAG, $"Load firmware fail! status={status}");
                    return null;
                }
                fileData = buffer;
            }

            var firmware = new GtFirmware(info, fileData);
            // Results with null Content are not cached and are rebuilt on the next call.
            if (firmware.Content != null)
            {
                mCache.TryAdd(firmware.Info, firmware);
            }
            return firmware;
        }

        internal async ValueTask<GtFirmware> GetFirmwareAsync(GtFirmware.Manifest info, bool loadImage)
        {
            try
            {
                // GetFirmware runs on a thread-pool thread because it may read files or download
                // data; any exception becomes null.
                return await Task.Run(() => GetFirmware(info, loadImage));
            }
            catch (Exception)
            {
                return null;
            }
        }

        private GtStatus LoadFirmwareFile(Uri url, string hash, out byte[] fileData)
        {
            fileData = null;
            try
            {
                // Reads by scheme: a local path, an embedded WPF resource, or otherwise a blocking
                // WebClient download.
                if (url.Scheme == Uri.UriSchemeFile)
                {
                    fileData = File.ReadAllBytes(url.LocalPath);
                }
                else if (url.Scheme == "pack")
                {
                    fileData = ReadResource(url);
                }
                else
                {
                    var wc = new WebClient();
                    fileData = wc.DownloadData(url);
                }
                // A null or empty hash skips verification; otherwise a SHA-1 mismatch gives
                // ErrDataVerifyFailed.
                return !string.IsNullOrEmpty(hash) && !CryptoUtils.VerifySHA1(fileData, hash) ? GtStatus.ErrDataVerifyFailed : GtStatus.ERR_NONE;
            }
            catch (Exception e)
            {
                Log.E(TAG, "LoadFirmwareImage fail!", e);
                // Exceptions are mapped to a status rather than thrown.
                return e.ToGtStatus();
            }
        }
    }
}
