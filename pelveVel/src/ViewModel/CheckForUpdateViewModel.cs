/*
 * Provides the text and layout values for a dialog that compares the firmware on a connected
 * device with an available firmware package. Callers assign the public device and fwInfo fields,
 * and the text properties read them on every get. No change notification is raised for either
 * field, so both must be set before the view binds. LabelWidth picks a label width from the
 * running culture's LCID.
 */
using ObreLin;
using ObreLin.Device;
using System;
using System.Windows;

namespace pelveVel.ViewModel {
    class CheckForUpdateViewModel : ViewModelBase {

        public GtDevice device;
        public GtFirmware.Manifest fwInfo;

        public CheckForUpdateViewModel() {
            Log.D(TAG, "CheckForUpdateViewModel()");
        }

        //////////////////////////////////////////////
        //
        //  For L10N - Resize Window
        //
        public double LabelWidth {
            get {
                var app = Application.Current as App;

                int nLCID = app.Culture.LCID;
                switch (nLCID) {
                    case (int)AppConstants.LCIDDef.Japanese:
                        return 180;
                    case (int)AppConstants.LCIDDef.German:
                        return 167.0;
                    case (int)AppConstants.LCIDDef.French:
                        return 167.0;
                    case (int)AppConstants.LCIDDef.Chinese_Taiwan:
                        return 167.0;

                    case (int)AppConstants.LCIDDef.English_US:

                    case (int)AppConstants.LCIDDef.Spanish:
                    case (int)AppConstants.LCIDDef.Portuguese:
                        break;
                }
                // Japanese gets 180. Every other listed culture, and any unlisted one, ends up at
                // 167, because the cases that break fall through to here.
                return 167.0;
            }
        }

        //////////////////////////////////////////////
        //
        //  firmware version text
        //
        public String DevFirmwareInfo {
            get {
                // The ?. chain yields null when device is null, so a missing device takes this
                // branch and formats an empty version.
                if (string.IsNullOrEmpty(device?.DeviceInfo.Description)) {
                    return String.Format(App.L10String("dlgDevFirmwareVer"), device?.DeviceInfo.FirmwareVersion);
                } else {
                    // The localized text supplies placeholder {0} for the version, and the
                    // appended " ... {1}" adds the description. For example, version 1.2 with
                    // description beta yields the localized line followed by " ... beta".
                    return String.Format(App.L10String("dlgDevFirmwareVer") + " ... {1}", device?.DeviceInfo.FirmwareVersion, device?.DeviceInfo.Description);
                }
            }
        }

        public String NewFirmwareInfo {
            get {
                if (string.IsNullOrEmpty(fwInfo?.Description)) {
                    return String.Format(App.L10String("dlgNewFirmwareVer"), fwInfo?.Version);
                } else {
                    return String.Format(App.L10String("dlgNewFirmwareVer") + " ... {1}", fwInfo?.Version, fwInfo?.Description);
                }
            }
        }
    }
}
