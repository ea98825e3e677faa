/*
 * Holds descriptive fields for a device and converts them to and from JSON with Newtonsoft.Json.
 * Equality and hashing both compare the compact JSON text, so two instances are equal when every
 * public field serializes identically, and the hash stays consistent with Equals.
 */
using ObreLin.Device;
using Newtonsoft.Json;

namespace pelveVel.Model
{
    public class GtDeviceMetaInfo
    {
        public string Manufacturer;
        public GtModel Model;
        public string DeviceID;
        public string Name;
        public string Alias;
        public string SerialNumber;
        public string HWVersion;
        public string FWVersion;
        public string SWVersion;
        public string Description;

        public GtDeviceMetaInfo()
        {
        }

        /// <summary>
        /// Returns null instead of throwing when the text cannot be deserialized, so callers must
        /// check the result for null.
        /// </summary>
        public static GtDeviceMetaInfo CreateFromJson(string json)
        {
            try
            {
                return JsonConvert.DeserializeObject<GtDeviceMetaInfo>(json);
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Builds a new instance and fills it through Copy(from), which assigns each field in turn.
        /// </summary>
        public GtDeviceMetaInfo Copy()
        {
            GtDeviceMetaInfo copy = new GtDeviceMetaInfo();
            copy.Copy(this);
            return copy;
        }

        public void Copy(GtDeviceMetaInfo from)
        {
            this.Manufacturer = from.Manufacturer;
            this.Model = from.Model;
            this.DeviceID = from.DeviceID;
            this.Name = from.Name;
            this.Alias = from.Alias;
            this.SerialNumber = from.SerialNumber;
            this.HWVersion = from.HWVersion;
            this.FWVersion = from.FWVersion;
            this.SWVersion = from.SWVersion;
            this.Description = from.Description;
        }

        public override bool Equals(object obj)
        {
            // The same reference is equal without serializing; otherwise a null or other type
            // gives false.
            if (this != obj)
            {
                GtDeviceMetaInfo right = obj as GtDeviceMetaInfo;
                return ((right != null) && (this.ToJson() == right.ToJson()));
            }
            return true;
        }

        public override int GetHashCode()
        {
            return this.ToJson().GetHashCode();
        }

        public override string ToString()
        {
            return ToJson();
        }

        /// <summary>
        /// Pretty selects indented output, while Equals, GetHashCode and ToString use the compact
        /// default.
        /// </summary>
        public string ToJson(bool pretty = false)
        {
            return JsonConvert.SerializeObject(this, pretty ? Newtonsoft.Json.Formatting.Indented : Newtonsoft.Json.Formatting.None);
        }
    }
}
