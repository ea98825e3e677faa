/*
 * The SDK's folders (ObreLin.GetPath) and the production-mode flags (ObreLin.ProductionFlags).
 */
using System;

namespace ObreLin
{
    public enum AppDirectory
    {
        DATA,
        CACHE,
        DATABASE,
    }

    [Flags]
    public enum MassProdFlag
    {
        NONE = 0,
    }
}
