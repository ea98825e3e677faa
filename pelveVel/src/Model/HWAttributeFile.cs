/*
 * Keeps a logger's attributes in an XML file and rebuilds them from it. Save first turns the
 * non-XML HWSettings object into camel-case JSON in DeviceAttrJson, then writes every public
 * property with XmlSerializer. Read deserializes the file and leaves HWSettings unset, so a caller
 * needing the settings object passes DeviceAttrJson to CreateFromJson, which uses the same JSON
 * settings. Both Save and Read log failures and do not rethrow; Read then returns null.
 */
#region Using Directives

using System;
using System.IO;
using Newtonsoft.Json;
using System.Xml.Serialization;
using ObreLin;
using ObreLin.Device;
using Newtonsoft.Json.Serialization;
#endregion

namespace pelveVel.Model
{
    //-------------------------------------------------------------------------
    public class HWAttributeFile
    {
        #region Member Variables (Public)
        //---------------------------------------------------------------------
        // Values should be the TargetGPS settings including all mods/changes.
        //---------------------------------------------------------------------
        [XmlIgnore]
        public GtSettings HWSettings;
        #endregion // Member Variables (Public)

        #region Member Variables (Private)
        //---------------------------------------------------------------------
        private static double NEW_ATTRIBUTE_VERSION = 0;  // Version the adds extra HW Attribute Extra Data
        /// <summary>
        /// Shared by Save and CreateFromJson so the JSON written and the JSON parsed use the same
        /// camel-case names; for example, a property named DeviceName would appear as deviceName.
        /// </summary>
        private static JsonSerializerSettings sJsonSettings = new JsonSerializerSettings() { ContractResolver = new DefaultContractResolver() { NamingStrategy = new CamelCaseNamingStrategy() } };
        #endregion // Member Variables (Private)


        #region Public Properties
        //---------------------------------------------------------------------
        /// <summary>
        /// Created version of GPS Attribute.
        /// To Be Use for Future Migration.
        /// </summary>
        public double AttributeVersionNum { get; set; }

        /// <summary>
        /// Like the other public properties, it becomes an XML element in the saved file, while
        /// HWSettings is carried only inside DeviceAttrJson.
        /// </summary>
        public GtModel DeviceModel { get; set; }
        /// <summary>
        /// Alias Name
        /// </summary>
        public string DeviceName { get; set; }

        public string DeviceID { get; set; }

        public bool IsEnableDevicePwd { get; set; }

        public string DevicePrivateToken { get; set; }

        /// <summary>
        /// Holds the JSON copy of HWSettings that Save refreshes just before writing, so a value
        /// set here by hand is overwritten on the next Save.
        /// </summary>
        public string DeviceAttrJson { get; set; }
        #endregion // Public Properties

        #region Constructors
        //---------------------------------------------------------------------
        public HWAttributeFile()
        {
            // Makes a file read without an IsEnableDevicePwd element load as false.
            IsEnableDevicePwd = false;
        }
        #endregion // Constructors

        #region Private Methods
        //---------------------------------------------------------------------
        private void Init()
        {
            InitExtendProperty();
        }

        private void InitExtendProperty()
        {
            // Sets the stored version to the current one; Read calls this only when the file's
            // version is older.
            AttributeVersionNum = NEW_ATTRIBUTE_VERSION;
        }

        #endregion // Private Methods

        #region Public Methods
        //---------------------------------------------------------------------
        /// <summary>
        /// Write common Attribute into gps, including gps name and pwd.
        /// </summary>
        /// <param name="WriteAttributePathName">full path</param>
        public void Save(string WriteAttributePathName)
        {
            try
            {
                XmlAttributeOverrides overrides = new XmlAttributeOverrides();
                // Must run before serialization, because HWSettings is marked XmlIgnore and only
                // reaches the file through this string; a null HWSettings is written as the JSON
                // text null.
                DeviceAttrJson = JsonConvert.SerializeObject(HWSettings, Newtonsoft.Json.Formatting.None, sJsonSettings);
                // Creates the file or replaces an existing one at this path; if opening or writing
                // fails, the exception is only logged and the method returns normally.
                using (StreamWriter writer = new StreamWriter(WriteAttributePathName))
                {
                    // The plain type mapping is used, so the XML layout matches the one that
                    // Read uses.
                    XmlSerializer deviceSerializer = new XmlSerializer(typeof(HWAttributeFile));
                    deviceSerializer.Serialize(writer, this);
                }

            }
            catch (Exception ex)
            {
                //Catch anything
                Log.DebugFormat("ZED", "HWAttributeFile::Save() ... @@@ EXCEPTION: {0} @@@", ex.Message);
            }
        }




        //---------------------------------------------------------------------
        /// <summary>
        /// From Atr file read common Attribute, including gps name and pwd.
        /// </summary>
        /// <param name="ReadAttributePathName">full path</param>
        /// <returns>File obj or Null</returns>
        public static HWAttributeFile Read(string ReadAttributePathName)
        {
            try
            {
                using (StreamReader streamReader = new StreamReader(ReadAttributePathName))
                {
                    XmlSerializer deviceSerializer = new XmlSerializer(typeof(HWAttributeFile));
                    HWAttributeFile gwAttr = deviceSerializer.Deserialize(streamReader) as HWAttributeFile;
                    // With the current version at 0, only a stored negative version triggers the
                    // reset; files written by Save store 0 and pass unchanged.
                    if (gwAttr.AttributeVersionNum < NEW_ATTRIBUTE_VERSION)
                    {
                        gwAttr.InitExtendProperty();
                    }
                    // If the root element is not this type, the as-cast yields null and the
                    // version check throws, which the catch below turns into a null return.
                    return gwAttr;
                }
            }
            catch (Exception ex)
            {
                //Catch anything
                Log.DebugFormat("ZED", "HWAttributeFile::Read() ... @@@ EXCEPTION: {0} @@@", ex.Message);
            }
            return null;
        }


        /// <summary>
        /// Rebuilds a settings object from the text in DeviceAttrJson using the shared camel-case
        /// settings; any parse failure yields null instead of an exception.
        /// </summary>
        public static GtSettings CreateFromJson(string json)
        {
            try
            {
                return JsonConvert.DeserializeObject<GtSettings>(json, sJsonSettings);
            }
            catch (Exception)
            {
                return null;
            }
        }
        #endregion // Public Methods
    }
}
