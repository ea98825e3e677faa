/*
 * Holds enums for map style, tile provider, zoom fitting and marker kinds.
 */
using System;

namespace pelveVel.ViewModel
{
    public enum MapType
    {
        NORMAL = 0,
        TERRAIN,
        SATELLITE,
        SATHYBRID,
    }

    public enum MapSource
    {
        GOOGLE = 0,
        BING,
    }

    [Flags]
    public enum MapZoomFit
    {
        NONE = 0,
        ROUTES = 1,
        MARKERS = 2,

        /// <summary>
        /// Flag values combine bitwise, so ALL is 1 | 2 = 3.
        /// </summary>
        ALL = ROUTES | MARKERS
    }

    [Flags]
    public enum MarkKind
    {
        NONE = 0,
        ENDPOINTS = 1,
        LANDMARKS = 2,
        USERMARKS = 4,

        /// <summary>
        /// ALL here is 1 | 2 | 4 = 7, every defined kind.
        /// </summary>
        ALL = ENDPOINTS | LANDMARKS | USERMARKS
    }
}
