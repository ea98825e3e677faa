/*
 * Kinds of waypoints, as stored in Waypoints.Flags. MASK_HIDDEN is the highest bit, so
 * "Flags < MASK_HIDDEN" selects the points that are not hidden. A row with Timestamp 0 holds the
 * flags still pending for the next download.
 */
using System;

namespace ObreLin.Data
{
    [Flags]
    public enum GtWaypointFlag : long
    {
        NORMAL          = 0,
        /// <summary> 记录开始 (按键) </summary>
        START           = 1 << 0,
        /// <summary> 记录结束 (按键) </summary>
        STOP            = 1 << 1,
        /// <summary> 兴趣点 (按键) </summary>
        LANDMARK        = 1 << 2,
        /// <summary> 计划开始 </summary>
        SCHD_START      = 1 << 3,
        /// <summary> 计划结束 </summary>
        SCHD_STOP       = 1 << 4,
        /// <summary> 开机 </summary>
        BOOT_           = 1 << 5,

        // 程序标记的点
        USER_CUSTOM     = 1 << 8,
        SOS             = 1 << 9,
        Event           = 1 << 10,
        User            = 1 << 11,
        Alarm           = 1 << 12,
        AutoDetect      = 1 << 13,
        AutoOrientation = 1 << 14,
        Flag_FOR_USER_ANCHORED_MASK = 1 << 15,

        MASK_HIDDEN     = 1 << 30,
    }
}
