/*
 * Holds display state for the firmware-upgrade dialog: culture-dependent widths, the connected
 * device, the new firmware's manifest and the update-check setting. Callers assign device and
 * fwInfo directly, then call InvokeMessage so the bound view re-reads both version texts, which
 * are rebuilt from localized templates on every read.
 */
using System;
using System.Windows;

using ObreLin;
using ObreLin.Device;
using ObreLin.Utilities;

namespace pelveVel.ViewModel
{
    class FWUpgradeViewModel : ViewModelBase
    {
        public FWUpgradeViewModel()
        {
            Log.D("DEV", "FWUpgradeViewModel()");
            // Copied from the app's setting profile at construction; the plain property raises no
            // change notification.
            EnableUpdateFWCheck = ((App)App.Current).AppSettingProfile.EnableUpdateFWCheck;
        }

        /// <summary>
        /// Width per UI culture; cultures not listed get 130.
        /// </summary>
        public double LabelWidth
        {
            get
            {
                switch (((App)App.Current).Culture.LCID)
                {
                    case 0x0000040c: return 170;    // fr_FR
                    case 0x00000407: return 165;    // de_DE
                    case 0x00000411: return 200;    // ja_JP
                    case 0x00000404: return 80;     // zh_TW
                    case 0x00000409:                // en_US
                    default: return 130;
                }
            }
        }

        /// <summary>
        /// Width per UI culture; cultures not listed get 160.
        /// </summary>
        public double ProgressWidth
        {
            get
            {
                switch (((App)App.Current).Culture.LCID)
                {
                    case 0x0000040c: return 120;    // fr_FR
                    case 0x00000407: return 125;    // de_DE
                    case 0x00000411: return 90;     // ja_JP
                    case 0x00000404: return 220;    // zh_TW
                    case 0x00000409:                // en_US
                    default: return 160;
                }
            }
        }

        /// <summary>
        /// Public fields, so assigning them notifies nothing, which is why InvokeMessage exists.
        /// </summary>
        public GtDevice device;
        public ObreLin.Device.GtFirmware.Manifest fwInfo;

        public string	DevFirmwareInfo
        {
            get
            {
                // The localized text is the format string. The doubled braces leave a literal {1}
                // after the ellipsis, which receives the description, while any {0} in the
                // localized text receives the version. A null device makes the description null
                // and picks the short form.
                if (!String.IsNullOrEmpty(device?.DeviceInfo.Description))
                    return String.Format($"{App.L10String("dlgDevFirmwareVer")} ... {{1}}",
								         device?.DeviceInfo.FirmwareVersion,
                                         device?.DeviceInfo.Description);
                else
                    return String.Format($"{App.L10String("dlgDevFirmwareVer")}",
                                         device?.DeviceInfo.FirmwareVersion);
            }
        }

        public string	NewFirmwareInfo
        {
            get
            {
                // Same scheme with the manifest's version and description; a null fwInfo gives the
                // short form with a null version.
                if (!String.IsNullOrEmpty(fwInfo?.Description))
                    return String.Format($"{App.L10String("dlgNewFirmwareVer")} ... {{1}}",
                                         fwInfo?.Version, fwInfo?.Description);
                else
                    return String.Format($"{App.L10String("dlgNewFirmwareVer")}",
                                         fwInfo?.Version);
            }
        }

        public void InvokeMessage()
        {
            InvokePropertyChanged("DevFirmwareInfo");
            InvokePropertyChanged("NewFirmwareInfo");
        }

        public bool EnableUpdateFWCheck { get; set; }

    } // #end of class FWUpgradeViewModel

}
