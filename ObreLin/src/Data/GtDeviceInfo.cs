/*
 * Describes one device as a row of the Devices table, used both as an EF entity and through raw
 * SQL that creates the table. The string properties never return null and fall back to an empty
 * string, so the NOT NULL text columns receive "" when a value was never set. A shared Empty
 * instance stands for "no device", and IsValid rejects it as well as any record not yet given a
 * RowID. Copy and the copy constructor duplicate every stored field, and CompareVersions orders
 * dotted version strings numerically.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.SQLite;
using System.Linq;
using ObreLin.Device;
using ObreLin.Utilities;

namespace ObreLin.Data
{
    [Table(TABLE_NAME)]
    public class GtDeviceInfo
    {
        [Flags]
        public enum Flag
        {
            FLAG_NONE   = 0,
            /// <summary>
            /// This is bit 0. IsHidden tests only this bit, so any other bits set in Flags do not
            /// affect it.
            /// </summary>
            FLAG_HIDDEN = 1 << 0,
        }
        //-----------------------------------
        internal static readonly GtDeviceInfo Empty = new GtDeviceInfo(GtModel.UNKNOWN);
        
        internal const string TABLE_NAME = "Devices";

        private string mDeviceID;
        private string mName;
        private string mAlias;
        private string mSerialNumber;
        private string mFirmwareVersion;
        private string mHardwareVersion;
        private string mManufacturer;
        private string mDescription;
        private string mExtraInfo;

        //-----------------------------------

        [Key]
        public long RowID { get; set; }

        /// <summary>
        /// The unique index mirrors the UNIQUE constraint and IDX_Devices in the creation SQL. Two
        /// rows therefore cannot share a DeviceID, and this includes two rows whose DeviceID was
        /// left empty.
        /// </summary>
        [Index(IsUnique = true)] 
        public string DeviceID
        {
            get => mDeviceID ?? "";
            set => mDeviceID = value;
        }

        public string BluetoothAddress => DeviceID.ToBluetoothAddress();
        public Flag Flags { get; set; }
        public GtModel Model { get; set; }
        public string Name
        {
            get => mName ?? "";
            set => mName = value;
        }
        public string Alias
        {
            get => mAlias ?? "";
            set => mAlias = value;
        }
        public string SerialNumber
        {
            get => mSerialNumber ?? "";
            set => mSerialNumber = value;
        }
        public string FirmwareVersion
        {
            get => mFirmwareVersion ?? "";
            set => mFirmwareVersion = value;
        }
        public string HardwareVersion
        {
            get => mHardwareVersion ?? "";
            set => mHardwareVersion = value;
        }
        public string Manufacturer
        {
            get => mManufacturer ?? "";
            set => mManufacturer = value;
        }
        public string Description
        {
            get => mDescription ?? "";
            set => mDescription = value;
        }
        public string ExtraInfo
        {
            get => mExtraInfo ?? "";
            set => mExtraInfo = value;
        }
        public int Capacity { get; set; }
        /// <summary>
        /// This is a reference check against the shared sentinel. A copy of Empty is still invalid,
        /// because its RowID is 0.
        /// </summary>
        public bool IsValid => this != Empty && RowID != 0;
        public bool IsHidden => (Flags & Flag.FLAG_HIDDEN) != 0;
        public bool IsBleModel => Model.IsBluetoothSupported();

        //------------------------------------

        public GtDeviceInfo() : this(GtModel.UNKNOWN)
        {
        }
        
        public GtDeviceInfo(GtModel model)
        {
            Model = model;
            // The default name is the enum member's name; for example, GtModel.UNKNOWN gives
            // "UNKNOWN".
            Name = model.ToString();
        }

        public GtDeviceInfo(GtDeviceInfo src)
        {
            Copy(src);
        }

        public void Copy(GtDeviceInfo src)
        {
            // A copy onto itself is skipped. Because values are read through the getters, null
            // text fields arrive in the target as empty strings.
            if (this != src)
            {
                Flags               = src.Flags;
                Model               = src.Model;
                RowID               = src.RowID;
                DeviceID            = src.DeviceID;
                Name                = src.Name;
                Alias               = src.Alias;
                Capacity            = src.Capacity;
                SerialNumber        = src.SerialNumber;
                FirmwareVersion     = src.FirmwareVersion;
                HardwareVersion     = src.HardwareVersion;
                Manufacturer        = src.Manufacturer;
                Description         = src.Description;
                ExtraInfo           = src.ExtraInfo;
            }
        }

        /// <summary>
        ///     Get string representation of this object for debugging purpose.
        /// </summary>
        public override string ToString()
        {
            return $"{{Model={Model}, ID={DeviceID}, SN={SerialNumber}, FwVer={FirmwareVersion}, HwVer={HardwareVersion}, " +
                   $"Cap={Capacity}, RowID={RowID}, IsValid={IsValid}}}";
        }

        /// <summary>
        /// Returns a negative, zero or positive value like a comparer. The value is the raw
        /// difference of the first unequal part, not -1 or 1.
        /// </summary>
        public static int CompareVersions(string ver1, string ver2)
        {
            // Each dot-separated part is parsed as an integer, and non-numeric parts count as 0,
            // so "1.a" equals "1.0".
            var arrVer1 = ver1.Split('.').Select(s => int.TryParse(s, out var v) ? v : 0).ToArray();
            var arrVer2 = ver2.Split('.').Select(s => int.TryParse(s, out var v) ? v : 0).ToArray();

            var n = Math.Min(arrVer1.Length, arrVer2.Length);
            for (var i = 0; i < n; i++)
            {
                // The order is numeric, not textual: "1.10" against "1.9" gives 10 - 9 = 1.
                var comp = arrVer1[i] - arrVer2[i];
                if (comp != 0)
                    return comp;
            }
            // When all shared parts are equal, the longer string is greater. So "1.2.0" against
            // "1.2" returns 1, even though the extra part is zero.
            return arrVer1.Length - arrVer2.Length;
        }

        //------------ SQL related ----------------

        internal static IEnumerable<string> SqlCreationStatements => new[]
        {
            @"CREATE TABLE IF NOT EXISTS Devices (RowID INTEGER PRIMARY KEY, Flags INTEGER NOT NULL, " +
            @"DeviceID TEXT NOT NULL UNIQUE, Model INTEGER NOT NULL, Name TEXT NOT NULL, Alias TEXT, " +
            @"Capacity INTEGER NOT NULL, SerialNumber TEXT NOT NULL, FirmwareVersion TEXT, HardwareVersion TEXT, " +
            @"Manufacturer TEXT, Description TEXT, ExtraInfo TEXT)",

            @"CREATE UNIQUE INDEX IDX_Devices ON Devices(DeviceID)"
        };
    }
}
