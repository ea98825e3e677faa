/*
 * Wraps a fixed-size byte store for one device, read and written at absolute positions, plus a
 * small JSON side file holding the last download anchor. In production mode the store is an
 * in-memory buffer of 0xFF bytes; otherwise it is a file in the cache directory named after the
 * device ID and padded to the capacity. The anchor config is loaded lazily on first use of
 * LastDownloadAnchor and saved only by Dispose.
 */
namespace ObreLin.Device
{
    using System;
    using System.IO;
    using global::ObreLin.Utilities;
    using Newtonsoft.Json;


    /// <summary>
    /// This class wraps a stream object to provide accessor for our device cache.
    /// </summary>
    /// <remarks>
    /// For better I/O performance, its internal stream object will be constructed in memory
    /// for release product and in file for alpha/beta product respectively.
    /// </remarks>
    class GtCache : IDisposable
    {
        public readonly string DeviceID;
        public readonly int Capacity;

        private bool mIsDisposed = false;
        private Stream mFileStream;
        private Config mConfig = null;

        /// <summary>
        /// Empty for the in-memory store, so Config.Load cannot build a JSON path and the anchor is
        /// then kept only in memory.
        /// </summary>
        public string Name => mFileStream is FileStream fileStream ? fileStream.Name : "";

        public GtCache(string devId, int fixedSize)
        {
            if (string.IsNullOrEmpty(devId) || fixedSize <= 0)
            {
                throw new ArgumentException();
            }
            DeviceID = devId;
            Capacity = fixedSize;
            if (ObreLin.IsProductionMode)
            {
                mFileStream = new MemoryStream(EmptyBuffer(fixedSize));
            }
            else
            {
                mFileStream = OpenCacheFile(devId, fixedSize);
            }
        }


        #region IDisposable overrides

        /// <summary>
        /// Returns a new array of the given length set to defValue, 0xFF by default; zero skips the
        /// fill because a new array already holds zeros.
        /// </summary>
        public static byte[] EmptyBuffer(int length, int defValue = 0xFF)
        {
            var bytes = new byte[length];
            if (defValue != 0)
            {
                bytes.Fill((byte)defValue);
            }
            return bytes;
        }

        /// <summary>
        /// Saves the config, if it was ever loaded, before closing the stream; the flag makes a
        /// second call a no-op.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!mIsDisposed)
            {
                if (disposing)
                {
                    mConfig?.Save();
                    mFileStream.Dispose();
                }
                mConfig = null;
                mIsDisposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion


        #region Properties

        public int LastDownloadAnchor
        {
            get
            {
                // Load is given the .dat path and swaps the extension to .json, so the anchor file
                // sits beside the cache file.
                mConfig ??= Config.Load(Name);
                return mConfig.LastAnchor;
            }
            set
            {
                mConfig ??= Config.Load(Name);
                mConfig.LastAnchor = value;
            }
        }
        #endregion


        #region Public methods

        public void ReadBytes(int position, byte[] bytes)
            => ReadBytes(position, bytes, 0, bytes.Length);

        public void ReadBytes(int position, byte[] bytes, int offset, int length)
        {
            // Seeks only when the stream is not already at the target, so back-to-back calls at
            // consecutive positions skip the seek.
            if (mFileStream.Position != position)
            {
                mFileStream.Seek(position, SeekOrigin.Begin);
            }
            mFileStream.Read(bytes, offset, length);
        }

        public void WriteBytes(int position, byte[] bytes)
            => WriteBytes(position, bytes, 0, bytes.Length);

        public void WriteBytes(int position, byte[] bytes, int offset, int length)
        {
            if (mFileStream.Position != position)
            {
                // Writing past Capacity throws for the memory store, whose MemoryStream wraps a
                // fixed array, but extends the file store.
                mFileStream.Seek(position, SeekOrigin.Begin);
            }
            mFileStream.Write(bytes, offset, length);
        }
        #endregion


        #region Non-public methods & glue classes


        private static string GetFilePath(string deviceId, bool cacheOrConfig, bool mkdir = true)
        {
            var dir = ObreLin.GetPath(AppDirectory.CACHE);
            // True selects deviceId.dat, false deviceId.json, both in the cache directory, which
            // is created if missing.
            var name = deviceId + (cacheOrConfig ? ".dat" : ".json");
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            return Path.Combine(dir, name);
        }

        


        private static Stream OpenCacheFile(string devId, int fixedSize)
        {
            var filePath = GetFilePath(devId, true);
            var fileInfo = new FileInfo(filePath);
            var fileStream = fileInfo.Open(FileMode.OpenOrCreate, FileAccess.ReadWrite);

            // A file at least fixedSize long is reused as is; a shorter one is overwritten from
            // offset 0 in 4096-byte blocks of 0xFF, then trimmed. For fixedSize 10000, three
            // blocks write 12288 bytes and SetLength cuts the file to 10000.
            if (fileStream.Length < fixedSize)
            {
                var size = fixedSize;
                var buf = EmptyBuffer(4096);
                while (size > 0)
                {
                    fileStream.Write(buf, 0, buf.Length);
                    size -= buf.Length;
                }
                fileStream.Flush();
                fileStream.SetLength(fixedSize);
                fileStream.Seek(0, SeekOrigin.Begin);
            }
            return fileStream;
        }

        /// <summary>
        /// Extend a FilsStream object so that it can store some additional properties,
        /// such as this.LastDownloadAnchor.
        /// </summary>
        internal static Config GetConfig(string devId) => Config.Load(GetFilePath(devId, false));

        /// <summary>
        /// Only the public LastAnchor property reaches the JSON file; mJsonPath and the dirty flag
        /// are private fields and are not serialized.
        /// </summary>
        internal class Config
        {
            private string mJsonPath;
            /// <summary>
            /// -1 is the value when the JSON file is missing or unreadable.
            /// </summary>
            private int mLastAnchor = -1;
            private bool mIsDirty = false;

            public int LastAnchor
            {
                get => mLastAnchor;
                set
                {
                    mLastAnchor = value;
                    mIsDirty = true;
                }
            }

            public Config()
            {
            }

            private Config(string path)
            {
                mJsonPath = path;
            }

            public static Config Load(string path)
            {
                var jsonPath = "";
                try
                {
                    jsonPath = Path.Combine(Path.GetDirectoryName(path),
                        Path.GetFileNameWithoutExtension(path) + ".json");
                    // Any failure, such as a missing or malformed file, falls through to a fresh
                    // Config; if the path itself could not be built, jsonPath stays empty and Save
                    // later writes nothing.
                    var config = JsonConvert.DeserializeObject<Config>(File.ReadAllText(jsonPath));
                    config.mJsonPath = jsonPath;
                    return config;
                }
                catch (Exception)
                {
                    return new Config(jsonPath);
                }
            }

            /// <summary>
            /// Writes only when LastAnchor has been assigned on this object or force is true; write
            /// errors are swallowed, leaving any old file in place.
            /// </summary>
            public void Save(bool force = false)
            {
                if (string.IsNullOrEmpty(mJsonPath))
                    return;
                
                try
                {
                    if (force || mIsDirty)
                    {
                        File.WriteAllText(mJsonPath, JsonConvert.SerializeObject(this));
                    }
                }
                catch (Exception)
                { 
                }
            }

        }

        #endregion
    }
}
