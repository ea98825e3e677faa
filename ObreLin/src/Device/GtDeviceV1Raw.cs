/*
 * Upgrades a device first seen as GtDeviceUnknow into a GtDeviceV1Raw by copying its state and
 * reattaching its transfer agent; once attached, it may fetch extra properties.
 */
namespace ObreLin.Device
{
    class GtDeviceV1Raw : GtDevice
    {
        internal GtDeviceV1Raw(GtDeviceUnknow from)
        {
            this.WorkingMode = from.WorkingMode;
            // A missing memory usage is replaced with a fresh GtMemUsage.
            this.MemoryUsage = from.MemoryUsage ?? new GtMemUsage();
            this.Settings = from.Settings;
            this.IsLocked = from.IsLocked;
            this.IsRtcTimeSynced = from.IsRtcTimeSynced;
            this.mRawConfig = from.mRawConfig;
            this.DeviceInfo = from.DeviceInfo;
            Attached(from.mXferAgent);
        }

        protected override async void OnAttached()
        {
            base.OnAttached();
            // Extra properties are fetched only for an unlocked device outside production mode,
            // while mIsExtraInfoDone is false.
            if (!IsLocked && !mIsExtraInfoDone && !ObreLin.IsProductionMode)
                await GetPostPropertiesAsync();
        }
    } // class GtDeviceV1Raw
}
