/*
 * Saves and loads a gateway's paired-device list as XML, either to a file path or to memory. The
 * list object holds two parallel collections: one entry type carries alias, Bluetooth address,
 * password flag and token, and the other carries only alias and address. Every write and read goes
 * through XmlSerializer for the whole object. Writers and readers catch exceptions, log them, and
 * return null or nothing instead of rethrowing. Readers reset the version number when a stored one
 * is older than the current version.
 */
using ObreLin;
using ObreLin.Device;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace pelveVel.Model
{
    //-------------------------------------------------------------------------
    public class GW1DevListFile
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
        private static double NEW_GW1_DEVLIST_ATTR_VERSION;// Version the adds extra HW Attribute Extra Data
        #endregion // Member Variables (Private)


        #region Public Properties
        //---------------------------------------------------------------------
        /// <summary>
        /// Created version of GPS Attribute.
        /// To Be Use for Future Migration.
        /// </summary>
        public double AttributeVersionNum { get; set; }

        /// <summary>
        /// Null when no element is present in the XML, so callers should check it before use; the
        /// serializer fills it element by element when present.
        /// </summary>
        public List<DevBasInfo> DevBasInfoList { get; set; }
        /// <summary>
        /// Serialized separately from DevBasInfoList; nothing here keeps the two lists the same
        /// length or order.
        /// </summary>
        public List<DevDatInfo> DevDatInfoList { get; set; }
        #endregion // Public Properties

        #region Constructors
        //---------------------------------------------------------------------
        public GW1DevListFile()
        {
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
            // The version constant is never assigned, so it holds the default 0, and this sets the
            // stored version to 0.
            AttributeVersionNum = NEW_GW1_DEVLIST_ATTR_VERSION;
        }

        #endregion // Private Methods

        #region Public Methods
        //---------------------------------------------------------------------
        /// <summary>
        /// Write Devies Attribute list into gps, including gps backup name.
        /// </summary>
        /// <param name="WriteAttributePathName">full path</param>
        public void WriteToFile(string WriteAttributePathName)
        {
            try
            {
                XmlAttributeOverrides overrides = new XmlAttributeOverrides();
                // Creates or overwrites the file at this path; errors in opening or serializing
                // are logged, not thrown.
                using (StreamWriter writer = new StreamWriter(WriteAttributePathName))
                {
                    // Uses the same type mapping as the readers, so a file written here can be
                    // loaded by ReadFmFile.
                    XmlSerializer deviceSerializer = new XmlSerializer(typeof(GW1DevListFile));
                    deviceSerializer.Serialize(writer, this);
                }

            }
            catch (Exception ex)
            {
                //Catch anything
                Log.DebugFormat("ZED", "GW1DevListFile::Save() ... @@@ EXCEPTION: {0} @@@", ex.Message);
            }
        }

        /// <summary>
        /// Write Devies Attribute list into the gps memory content.
        /// </summary>
        /// <returns>Memory stream or Null</returns>
        public MemoryStream WriteToMem()
        {
            try
            {
                XmlAttributeOverrides overrides = new XmlAttributeOverrides();
                MemoryStream myStream = new MemoryStream();
                {
                    XmlSerializer deviceSerializer = new XmlSerializer(typeof(GW1DevListFile));
                    // Writes the whole object as XML into the memory stream, including both device
                    // lists and the version number.
                    deviceSerializer.Serialize(myStream, this);
                    myStream.Position = 0;
                    return myStream;
                }

            }
            catch (Exception ex)
            {
                //Catch anything
                Log.DebugFormat("ZED", "GW1DevListFile::Save() ... @@@ EXCEPTION: {0} @@@", ex.Message);
                // A null result means serialization failed, and the exception message has already
                // gone to the debug log.
                return null;
            }
        }
        //---------------------------------------------------------------------
        /// <summary>
        /// Read Devies Attribute list from gps, including gps backup name.
        /// </summary>
        /// <param name="ReadAttributePathName">full path</param>
        /// <returns>File obj or Null</returns>
        public static GW1DevListFile ReadFmFile(string ReadAttributePathName)
        {
            try
            {
                // Opens the path for reading; the XML must have this class as its root element.
                using (StreamReader streamReader = new StreamReader(ReadAttributePathName))
                {
                    XmlSerializer deviceSerializer = new XmlSerializer(typeof(GW1DevListFile));
                    GW1DevListFile gwAttr = deviceSerializer.Deserialize(streamReader) as GW1DevListFile;
                    // Since the current version is 0, only a negative stored version causes the
                    // reset.
                    if (gwAttr.AttributeVersionNum < NEW_GW1_DEVLIST_ATTR_VERSION)
                    {
                        gwAttr.InitExtendProperty();
                    }
                    // A root element of another type makes the as-cast null, and the version check
                    // then throws into the catch, so null is returned.
                    return gwAttr;
                }
            }
            catch (Exception ex)
            {
                //Catch anything
                Log.DebugFormat("ZED", "GW1DevListFile::Read() ... @@@ EXCEPTION: {0} @@@", ex.Message);
            }
            // Reached only after a caught exception, so null always means the file could not be
            // turned into a list object.
            return null;
        }
        /// <summary>
        /// Read Devies Attribute list from gps memory content.
        /// </summary>
        /// <param name="buffer">memory content</param>
        /// <returns>File obj or Null</returns>
        public static GW1DevListFile ReadFmMem(byte[] buffer)
        {
            // Reads the XML bytes from the buffer in the same format that WriteToMem and
            // WriteToFile produce.
            using (MemoryStream streamReader = new MemoryStream(buffer))
            {
                try
                {
                    XmlSerializer deviceSerializer = new XmlSerializer(typeof(GW1DevListFile));
                    // Same steps as ReadFmFile, only the source differs, so both readers give the
                    // same result for the same XML bytes.
                    GW1DevListFile gwAttr = deviceSerializer.Deserialize(streamReader) as GW1DevListFile;
                    if (gwAttr.AttributeVersionNum < NEW_GW1_DEVLIST_ATTR_VERSION)
                    {
                        gwAttr.InitExtendProperty();
                    }
                    return gwAttr;
                }
                catch (Exception ex)
                {
                    //Catch anything
                    Log.DebugFormat("ZED", "GW1DevListFile::ReadMem() ... @@@ EXCEPTION: {0} @@@", ex.Message);
                }
            }
            // Returned after any caught deserialization or cast failure, matching ReadFmFile's
            // contract.
            return null;
        }
        #endregion // Public Methods
    }

    /// <summary>
    /// Public fields are serialized by XmlSerializer as elements; fields left unset keep the
    /// empty-string or false defaults when their elements are absent.
    /// </summary>
    public class DevBasInfo
    {
        public string AliasName = "";
        public string BTAddress = "";
        public bool IsPwdValid = false;
        public string PrivateToken = "";
    }
    /// <summary>
    /// Holds only the alias and Bluetooth address, without the password flag or token stored in the
    /// other entry type.
    /// </summary>
    public class DevDatInfo
    {
        public string AliasName = "";
        public string BTAddress = "";
    }
}
