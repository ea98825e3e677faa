/*
 * Keeps editable copies of a GtDeviceInfo's fields as bindable properties, with change
 * notifications, and checks them against the known devices in devInfoList. InitialDeviceInfo loads
 * a device into the properties, or clears the device-specific ones. UpdateDeviceInfo writes the
 * properties back into a device object. Setting DeviceID looks the ID up in devInfoList: a match
 * fills every field and locks the alias, and no match clears the fields and unlocks it. Setting
 * DeviceModel clears the ID and alias when they belong to a known device of another model.
 * devInfoList must be assigned before these setters can do any lookup.
 */
using System;
using System.Collections.Generic;
using ObreLin;
using ObreLin.Data;
using pelveVel;
using ObreLin.Device;

namespace pelveVel.ViewModel
{
    class ImportGPXAttrViewModel : ViewModelBase
    {
        public GtDeviceInfo devInfo;
        public IEnumerable<GtDeviceInfo> devInfoList;
        /// <summary>
        /// Each entry pairs a display string with its model value. The first entry is the fallback
        /// for both lookup helpers and the starting DeviceModel.
        /// </summary>
        public static (string, GtModel)[] modelTypes = {
        ("GT120", GtModel.GT120),
        ("GT600", GtModel.GT600),
        ("GT120B", GtModel.GT120B),
        ("GT600B", GtModel.GT600B),
        ("G2S"  , GtModel.G2S),
        ("G6S"  , GtModel.G6S),
        };

        private string _deviceModel = modelTypes[0].Item1;
        private string _deviceID = "";
        private string _aliasName = "";

        public ImportGPXAttrViewModel()
        {
            Log.D("DBG", "ImportGPXAttrViewModel()");
        }

        /// <summary>
        /// Linear search by display string; an unlisted string such as "XYZ" yields the first
        /// entry's model, GT120.
        /// </summary>
        private GtModel _GetModelValue(string devModel)
        {
            foreach (var item in modelTypes)
            {
                if (devModel.Equals(item.Item1))
                {
                    return item.Item2;
                }
            }

            return modelTypes[0].Item2;
        }

        /// <summary>
        /// Reverse of _GetModelValue; a model not in modelTypes maps to the first entry's string,
        /// "GT120".
        /// </summary>
        private string _GetModelString(GtModel devModelVal)
        {
            foreach (var item in modelTypes)
            {
                if (devModelVal.Equals(item.Item2))
                {
                    return item.Item1;
                }
            }

            return modelTypes[0].Item1;
        }

        /// <summary>
        /// A non-null device is copied field by field. A null device clears only the
        /// device-specific fields and keeps DeviceModel and DeviceID.
        /// </summary>
        public void InitialDeviceInfo(GtDeviceInfo devInfoParam)
        {
            if (devInfoParam != null)
            {
                devInfo = devInfoParam;

                Manufacturer = devInfo.Manufacturer;
                InvokePropertyChanged("Manufacturer");

                string str = _GetModelString(devInfo.Model);
                // DeviceModel and DeviceID are assigned only when they differ, because their
                // setters run lookups and can clear fields or call back into this method.
                if (!DeviceModel.Equals(str))
                {
                    DeviceModel = _GetModelString(devInfo.Model);
                    InvokePropertyChanged("DeviceModel");
                }

                if (!DeviceID.Equals(devInfo.DeviceID))
                {
                    DeviceID = devInfo.DeviceID;
                    InvokePropertyChanged("DeviceID");
                }

                // An empty alias falls back to the device Name.
                AliasName = string.IsNullOrEmpty(devInfo.Alias) ? devInfo.Name : devInfo.Alias;
                InvokePropertyChanged("AliasName");

                SerialNumber = devInfo.SerialNumber;
                InvokePropertyChanged("SerialNumber");

                HardwareInfo = devInfo.HardwareVersion;
                InvokePropertyChanged("HardwareInfo");

                FirmwareInfo = devInfo.FirmwareVersion;
                InvokePropertyChanged("FirmwareInfo");
            }
            else
            {
                devInfo = null;

                Manufacturer = "";
                InvokePropertyChanged("Manufacturer");

                // The alias is cleared only if it equals the alias-or-name of some known device,
                // so an alias typed by the user survives.
                if (AliasName != null && devInfoList != null)
                {
                    string devNamestr = "";

                    foreach (var item in devInfoList)
                    {
                        devNamestr = string.IsNullOrEmpty(item.Alias) ? item.Name : item.Alias;
                        if (AliasName.Equals(devNamestr))
                        {
                            AliasName = "";
                            InvokePropertyChanged("AliasName");
                            break;
                        }
                    }
                }

                SerialNumber = "";
                InvokePropertyChanged("SerialNumber");

                HardwareInfo = "";
                InvokePropertyChanged("HardwareInfo");

                FirmwareInfo = "";
                InvokePropertyChanged("FirmwareInfo");
            }
        }

        /// <summary>
        /// Reuses devInfo, or creates one if none is loaded, and returns that same instance, so the
        /// caller and this view model share it. SerialNumber is not written back.
        /// </summary>
        public GtDeviceInfo UpdateDeviceInfo()
        {
            if (devInfo == null)
            {
                devInfo = new GtDeviceInfo();
            }

            devInfo.Manufacturer = Manufacturer;
            devInfo.Model = _GetModelValue(DeviceModel);
            devInfo.DeviceID = DeviceID;
            devInfo.Alias = AliasName;
            devInfo.HardwareVersion = HardwareInfo;
            devInfo.FirmwareVersion = FirmwareInfo;

            return devInfo;
        }

        public string Manufacturer { get; set; }
        /// <summary>
        /// If no known device has both the new model and the current ID, the ID is cleared when it
        /// matches any known device, and the alias when it matches any known alias. For example, ID
        /// "A1", known only as a GT600, is cleared when GT120 is chosen.
        /// </summary>
        public string DeviceModel
        {
            get { return _deviceModel; }
            set
            {
                _deviceModel = value;
                InvokePropertyChanged("DeviceModel");

                if (devInfoList != null)
                {
                    bool checkID_Alias = false;
                    GtModel devModelVal = _GetModelValue(_deviceModel);
                    // Snapshots are taken because setting DeviceID to "" runs
                    // InitialDeviceInfo(null), which may already reset AliasName before the alias
                    // loop runs.
                    string tmpDevAlias = AliasName;
                    string tmpDevID = _deviceID;

                    foreach (var item in devInfoList)
                    {
                        if ((item.Model == devModelVal) && string.Equals(item.DeviceID, tmpDevID))
                        {
                            checkID_Alias = true;
                            break;
                        }
                    }

                    if (checkID_Alias == false)
                    {
                        foreach (var item in devInfoList)
                        {
                            if (string.Equals(item.DeviceID, tmpDevID))
                            {
                                DeviceID = "";
                                InvokePropertyChanged("DeviceID");
                                break;
                            }
                        }

                        foreach (var item in devInfoList)
                        {
                            // Compares only item.Alias, not the Name fallback used in
                            // InitialDeviceInfo.
                            if (string.Equals(item.Alias, tmpDevAlias))
                            {
                                AliasName = "";
                                InvokePropertyChanged("AliasName");
                                break;
                            }
                        }
                    }
                }

                Log.DebugFormat("DBG", "DeviceModel: {0}", DeviceModel);
                Log.DebugFormat("DBG", "DeviceID:    {0}", DeviceID);
                Log.DebugFormat("DBG", "AliasName:   {0}", AliasName);
            }
        }

        public bool IsDeviceNameIDExist
        {
            // True when the ID is non-empty and the alias has a non-whitespace character; the
            // IsNullOrWhiteSpace test already covers the empty case.
            get { return !(string.IsNullOrEmpty(DeviceID)) && !(string.IsNullOrEmpty(AliasName)) && !(string.IsNullOrWhiteSpace(AliasName)); }
        }
        public string DeviceID
        {
            get { return _deviceID; }
            set
            {
                _deviceID = value;
                // The value is trimmed before any comparison; null stays null.
                _deviceID = _deviceID?.Trim();
                InvokePropertyChanged("DeviceID");
                InvokePropertyChanged("IsDeviceNameIDExist");

                if (devInfoList != null)
                {
                    // The first known device whose ID matches supplies every field, and alias
                    // editing is disabled because the alias comes from that device.
                    foreach (var item in devInfoList)
                    {
                        if (item.DeviceID.Equals(_deviceID))
                        {
                            InitialDeviceInfo(item);
                            AliasNameEnable = false;
                            InvokePropertyChanged("AliasNameEnable");
                            return;
                        }
                    }
                }
                // Reached when there is no list or no match: the device-derived fields are cleared
                // and the alias becomes editable.
                InitialDeviceInfo(null);
                AliasNameEnable = true;
                InvokePropertyChanged("AliasNameEnable");
            }
        }
        public string AliasName
        {
            get { return _aliasName; }
            set
            {
                _aliasName = value;
                InvokePropertyChanged("AliasName");
                // IsDeviceNameIDExist depends on the alias, so its change is raised here too.
                InvokePropertyChanged("IsDeviceNameIDExist");
            }
        }
        public bool AliasNameEnable { get; set; }

        public string SerialNumber { get; set; }
        public string HardwareInfo { get; set; }
        public string FirmwareInfo { get; set; }

    }
}
