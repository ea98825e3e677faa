/*
 * Status codes returned by the SDK calls and carried by GtException. ERR_NONE (0) is success;
 * every failure is negative. The last group holds the statuses of the program's update checker.
 */
namespace ObreLin
{
    /// <summary> SDK 调用返回状态码 </summary>
    public enum GtStatus
    {
        ERR_NONE = 0,
        ERR_UNKNOWN = -1,
        ERR_NOT_INIT = -2,
        ERR_NOT_OPEN = -3,
        ERR_NOT_READY = -4,
        ERR_NOT_CONNECTED = -5,
        ERR_NOT_AVAILABLE = -6,
        ERR_NOT_SUPPORT = -7,
        ERR_INCOMPATIBLE = -8,
        ERR_CANCELED = -9,
        ERR_BUSY = -10,
        ERR_BAD_STATE = -11,
        ERR_BAD_PARAM = -12,
        ERR_BAD_ACK = -13,
        ERR_DEVICE_IO = -14,
        ERR_DEVICE_DETACHED = -15,
        ERR_FILE_IO = -16,
        ERR_DATABASE = -17,
        ERR_DENIED = -18,
        ERR_AUTH_FAIL = -19,
        ERR_INTERNAL = -20,

        // 软件更新 (UpdateChecker)
        ErrContentsEmpty = -100,
        ErrOntaRelUpdateFileEach = -101,
        ErrFileOpenParsing = -102,
        ErrDataVerifyFailed = -103,
        ErrGtClosedLibManually = -104,
        ErrTimedout = -105,
    }
}
