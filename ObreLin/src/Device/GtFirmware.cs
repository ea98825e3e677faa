using System;
using Newtonsoft.Json;

namespace ObreLin.Device
{
    /// <summary>
    /// A firmware image and the manifest that describes it (firmwares.json / firmware.json).
    /// </summary>
    public class GtFirmware
    {
        public Manifest Info { get; }

        /// <summary> The image, or null while only the manifest is known. </summary>
        public byte[] Content { get; }

        public GtFirmware(Manifest info, byte[] content = null)
        {
            Info = info;
            Content = content;
        }

        public override string ToString() => $"{{Info={Info}, Size={Content?.Length ?? 0}}}";

        /// <summary>
        /// One manifest entry; read from JSON with snake_case names.
        /// </summary>
        public class Manifest
        {
            public string Version { get; set; } = "";
            public GtModel Model { get; set; }
            public string Hardware { get; set; } = "";
            /// <summary> Image file, relative to <see cref="BasePath"/>, or a pack:// or http(s) URL. </summary>
            public string File { get; set; } = "";
            /// <summary> SHA-1 of the image in hex, or empty. </summary>
            public string Checksum { get; set; } = "";
            public string Description { get; set; } = "";
            [JsonIgnore]
            public string BasePath { get; set; } = "";
            [JsonIgnore]
            public Uri Source { get; set; }

            public override string ToString() => $"{{Model={Model}, Hw={Hardware}, Ver={Version}, File={File}}}";
        }
    }
}
