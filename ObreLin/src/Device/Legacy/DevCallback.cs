using System;
using Gt100Api = ObreLin.PInvokeWrap.Gt100Api;

namespace ObreLin.Device.Legacy
{
    /// <summary>
    /// Per-device receiver of the messages that GtLegacy.dll sends to its one callback.
    /// </summary>
    /// <returns>true if the message was taken.</returns>
    internal delegate bool DevCallback(Gt100Api.GtLegacy.GT_ERROR error, Gt100Api.GtLegacy.GT_CALLBACK_TYPE type, IntPtr pData);
}
