/*
 * Device models. The legacy models (served through GtLegacy.dll) sit at 400 + the DLL's GT_MODEL
 * code, between MODEL_023Cold (exclusive) and MODEL_029Sold, so GtModelOld = model - MODEL_023Cold.
 * A DeviceID starts with the model number in four digits.
 */
namespace ObreLin.Device
{
    /// <summary> 设备型号 </summary>
    public enum GtModel
    {
        UNKNOWN = 0,

        // 第二代设备
        GT120B = 101,
        GT600B = 102,
        G2S = 103,
        G6S = 104,
        GTPT = 105,
        GTDT = 106,
        GTDTs = 107,
        MODEL_AQ9800 = 108,

        // 其他型号 (仅由程序识别)
        OTHER = 200,
        DEV_1,
        DEV_2,
        DEV_A,
        DEV_B,
        GW1,
        GS01A,
        GS31A,
        GS35A,
        GS63StarMini,
        Quecpoc_F,
        Quecpoc_W,
        GT800E,
        GT1200,
        GT1100,
        GT600A,
        SPORTIUM_G3,
        SPORTIUM_G3S,
        course,

        // 旧型号 = MODEL_023Cold + GtModelOld
        MODEL_023Cold = 400,
        GT100 = 401,
        GT200 = 402,
        GT600 = 403,
        GT500 = 404,
        GT120 = 411,
        GT200e_GT300 = 412,
        MODEL_029Sold = 499,
    }

    /// <summary> 旧型号 (GtLegacy.GT_MODEL 代码) </summary>
    public enum GtModelOld
    {
        UNKNOWN = 0,
        GT100 = 0x01,
        GT200 = 0x02,
        GT600 = 0x03,
        GT500 = 0x04,
        GT120 = 0x0B,
        GT200e_GT300 = 0x0C,
    }

    /// <summary> 设备工作模式 </summary>
    public enum GtMode
    {
        NORMAL = 0,
        CONFIG,
    }
}
