/*
 * Reads and writes this device generation's settings as one fixed-size SConfigData block in flash
 * at the start of the config region, and leaves the rest of the protocol to GtXfAccessV1Raw. A
 * read fills Device.Settings, Device.mRawConfig and the alias. A write programs the sector,
 * refreshes those caches and the live password key, then restarts the device and waits for it to
 * attach again.
 */
using System.Runtime.InteropServices;
using ObreLin.Device.v2;
using ObreLin.Utilities;

namespace ObreLin.Device
{
    /// <summary>
    /// Second generation (USB VID_0DF7&amp;PID_0920): answers carry a checksum, the record count is
    /// asked for, and the settings are a <see cref="SConfigData"/> at the start of the config region.
    /// </summary>
    internal class GtXfAccessV2 : GtXfAccessV1Raw
    {
        private const string TAG = "XFR2";
        private const int RESTART_TIMEOUT = 55000;

        public GtXfAccessV2(GtDevice device) : base(device)
        {
            // The limit values are passed as they are to GtFwLimits.
            mLimit = new GtFwLimits(64, 1024, 3, true);
        }

        public override GtSettings DefaultSettings()
        {
            return SConfigData.DefaultSettings;
        }

        public override GtStatus DoGetSettings(out GtSettings settings)
        {
            settings = null;
            var status = CheckRunable(GtMode.CONFIG, nameof(DoGetSettings));
            if (status != GtStatus.ERR_NONE)
                return status;

            // The read is exactly the marshalled size of SConfigData, so BytesToStruct gets a
            // buffer that matches the struct layout.
            var buffer = new byte[Marshal.SizeOf(typeof(SConfigData))];
            if ((status = DoFlashRead(mMemConfig.ConfigRegion.Location, buffer, 0, buffer.Length)) == GtStatus.ERR_NONE)
            {
                // If the first 16 bytes are all 0xff, the region is treated as holding no config.
                // Defaults are returned and the cached raw config is cleared instead of decoding
                // those bytes.
                if (buffer.IsFilled(0xff, 0, 16))
                {
                    settings = DefaultSettings();
                    Device.mRawConfig = null;
                }
                else
                {
                    var config = Utils.BytesToStruct<SConfigData>(buffer);
                    settings = config.DecodeDeviceSettings(Device.Model, mMemConfig.FwVersionFull);
                    Device.mRawConfig = config;
                    Device.DeviceInfo.Alias = settings.Feature4.AliasName;
                }
                Device.Settings = settings;
            }
            Log.D(TAG, $"DoGetSettings< status={status}, config={settings}");
            return status;
        }

        public override GtStatus DoSetSettings(GtSettings settings)
        {
            Log.D(TAG, $"DoSetSettings, config={settings}");
            var status = CheckRunable(GtMode.CONFIG, nameof(DoSetSettings));
            if (status != GtStatus.ERR_NONE)
                return status;

            // Encoding uses the model and full firmware version, as decoding does, so the same
            // pair governs both directions.
            var config = SConfigData.EncodeDeviceSettings(settings, Device.Model, mMemConfig.FwVersionFull);
            var payload = Utils.StructToBytes(config);
            if ((status = DoFlashProgramSector(mMemConfig.ConfigRegion.Location, payload, 0, payload.Length)) == GtStatus.ERR_NONE)
            {
                Device.mRawConfig = config;
                // A copy is cached so later edits to the caller's object do not change
                // Device.Settings.
                Device.Settings = settings.Copy();

                var liveInfo = GtDeviceManager.Instance.GetDevLiveInfo(Device);
                if (liveInfo != null)
                    liveInfo.SecretKeyLong = config.u32PasswordCrc;

                // The returned status becomes the restart's status, so a successful write can
                // still report failure if the device does not come back within 55 seconds. The
                // alias is only applied in the callback after the device reattaches.
                status = DoRestart(newAttachInstance =>
                {
                    Device.DeviceInfo.Alias = settings.Feature4.AliasName;
                }, RESTART_TIMEOUT, out _);
            }
            Log.D(TAG, $"DoSetSettings< status={status}");
            return status;
        }
    }
}
