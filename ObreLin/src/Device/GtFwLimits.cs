/*
 * Holds one firmware's packet limits and acknowledgement format as values set once in the
 * constructor; an acknowledgement without checksum marks the firmware as legacy.
 */
namespace ObreLin.Device
{
    /// <summary>
    /// 执行 XF 的通信限制
    /// </summary>
    struct GtFwLimits
    {
        /// <summary>
        /// 发送命令包的最大长度
        /// </summary>
        public readonly int MaxCmdPacketLength;
        /// <summary>
        /// 接收数据包的最大长度
        /// </summary>
        public readonly int MaxDataPacketLength;
        public readonly int RespAckLength;
        public readonly bool RespChecksum;
        public bool IsLegacy { get { return !RespChecksum; } }

        /// <summary>
        /// With both optional arguments omitted, the limit has a 3-byte acknowledgement without
        /// checksum, so it counts as legacy.
        /// </summary>
        public GtFwLimits(int cmdLen, int dataLen, int ackLen = 3, bool ackCrc = false)
        {
            MaxCmdPacketLength = cmdLen;
            MaxDataPacketLength = dataLen;
            RespAckLength = ackLen;
            RespChecksum = ackCrc;
        }
    } // struct GtFwLimits
}
