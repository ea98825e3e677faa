/*
 * Converts a device already probed as GtDeviceUnknow into a GtDeviceV1 by copying its state,
 * filling missing memory usage and settings with defaults, and taking over its transfer agent.
 * Once attached, it fetches post properties through that agent unless that is already done or the
 * library is in production mode.
 */
using System;
using System.Threading.Tasks;

using ObreLin;
using ObreLin.Device.v2;
using ObreLin.PInvokeWrap.Gt100Api;
using ObreLin.Utilities;

namespace ObreLin.Device.Legacy {
    internal class GtDeviceV1: GtDevice {
        internal GtDeviceV1(GtDeviceUnknow from) {
            DeviceInfo = from.DeviceInfo;
            MemoryUsage = from.MemoryUsage ?? new GtMemUsage();
            Settings = from.Settings ?? from.mXferAgent.mXfer.DefaultSettings();
            IsLocked = from.IsLocked;
            IsRtcTimeSynced = from.IsRtcTimeSynced;
            mXferAgent = from.mXferAgent;
            mXferAgent.Device = this;
            // Clearing the source's agent leaves this object as its only owner, so the old object
            // can no longer drive the same agent.
            from.mXferAgent = null;
            OnAttached();
        }

        protected override async void OnAttached() {
            base.OnAttached();
            if (!mIsExtraInfoDone && !ObreLin.IsProductionMode) {
                await GetPostPropertiesAsync();
            }
        }

        // overrides

        protected override async ValueTask<GtStatus> GetPostPropertiesAsync() {
            // The fetch runs only when CheckRunable reports ERR_NONE; any other status is returned
            // without touching IsBusy.
            GtStatus finalStatus = CheckRunable(false, nameof(GetPostPropertiesAsync));
            if (GtStatus.ERR_NONE == finalStatus) {
                IsBusy = true;

                RenewCancellableIfAny();
                finalStatus = await mXferAgent.GetPostPropertiesAsync(mCancellationSource);

                IsBusy = false;
            }
            return finalStatus;
        }
    }
}
