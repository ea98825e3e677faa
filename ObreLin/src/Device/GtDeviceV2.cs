using System.Linq;

namespace ObreLin.Device
{
    /// <summary>
    /// Device V2 instance.
    /// </summary>
    internal class GtDeviceV2 : GtDeviceV1Raw
    {
        public GtDeviceV2(GtDeviceUnknow from) : base(from) { }
    }
}
