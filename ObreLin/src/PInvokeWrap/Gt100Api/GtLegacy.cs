using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Runtime.InteropServices;
using ObreLin.Data;
using ObreLin.Device;

namespace ObreLin.PInvokeWrap.Gt100Api
{
    /// <summary>
    /// 0.9.8a 對應的 P/Invoke Wrapper
    /// 
    /// 基於 Cpp 函式庫匯出的 C-Style API 
    /// </summary>
    public static class GtLegacy
    {
        #region 結構定義 / 列舉定義 / 常數定義

        #region Callback

        /// <summary>
        /// 【C#端實作及註冊】回呼類型
        ///
        ///   注：透過 GT_Initialize/GT_InitializeEx 指定
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1)]
        public struct SGTCALLBACK
        {
            /// <summary>
            /// 【參數】this_ptr
            /// </summary>
            public IntPtr m_pThis;

            /// <summary>
            /// Callback 函式
            /// </summary>
            [MarshalAs(UnmanagedType.FunctionPtr)]
            public CALL_AP m_pCall;

            /// <summary>
            /// 【實作】Callback 原型
            /// </summary>
            /// <param name="pThis">this_ptr</param>
            /// <param name="hFrom">來源 handle</param>
            /// <param name="error">錯誤代碼</param>
            /// <param name="dwType">資料類型</param>
            /// <param name="pData">資料指標</param>
            /// <returns>【回傳值，目前無意義】</returns>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            public delegate int CALL_AP(IntPtr pThis, IntPtr hFrom, GT_ERROR error, GT_CALLBACK_TYPE dwType, IntPtr pData);
        }

        /// <summary>
        /// 【API回呼】回呼類型
        /// </summary>
        public enum GT_CALLBACK_TYPE
        {
            /// <summary>
            /// [保留] 未定義
            /// </summary>
            GT_CALLBACK_TYPE_UNKNOWN = 0,

            /// <summary>
            /// 【回呼】讀取進度，pData 指向 SGTPROGRESS 記憶體
            /// </summary>
            GT_CALLBACK_TYPE_READ_PROGRESS = 1,

            /// <summary>
            /// 【回呼】狀態改變，pData 指向 enum GT_ERROR
            /// </summary>
            GT_CALLBACK_TYPE_STATUS_CHANGE
        }
        #endregion

        #region 錯誤代碼
        /// <summary>
        ///【API回呼】函式定義回傳類型
        /// </summary>
        public enum GT_ERROR
        {
            /// <summary>
            /// 【成功】執行順利  
            /// 
            ///   注：保證在完成後才回傳
            /// </summary>
            GT_OK = 0,

            /// <summary>
            /// 【成功】執行順利後取消  
            /// 
            ///   注：保證在完成後才回傳
            /// </summary>
            GT_CANCEL = 1,

            /// <summary>
            /// 【成功】部分開始
            /// </summary>
            GT_ACTION_BEGAN = 2,

            /// <summary>
            /// 【成功】部分結束
            /// </summary>
            GT_ACTION_ENDED = 3,

            /// <summary>
            /// 【成功】More data
            /// </summary>
            GT_MORE_DATA = 4,

            #region [-1, -499] 失敗
            /// <summary>
            /// [-1] 錯誤的 Handle  
            /// 
            ///   注： INVALID_HANDLE_VALUE，會儘量避免  
            ///     所以，發生後表示內部將會徹底重置
            /// </summary>
            GT_ERR_INVALID_HANDLE = -1,

            /// <summary>
            /// [-2] 目前設備不支援
            /// </summary>
            GT_ERR_NOT_SUPPORTED = -2,
            /// <summary>
            /// [-3] 找不到目標
            /// </summary>
            GT_ERR_NOT_FOUND = -3,

            /// <summary>
            /// [-4] 打開 COM port 發生錯誤
            /// </summary>
            GT_ERR_OPEN_COM = -4,
            /// <summary>
            /// [-5] 關閉 COM port 發生錯誤
            /// </summary>
            GT_ERR_CLOSE_COM = -5,

            /// <summary>
            /// [-6] 錯誤的參數
            /// </summary>
            GT_ERR_PARAMETER = -6,
            /// <summary>
            /// [-7] 忙碌中 
            /// 
            ///   注：請稍待、於忙碌完畢後再度下達指令
            /// </summary>
            GT_ERR_BUSY = -7,
            /// <summary>
            /// [-8] 設備回應異常
            /// </summary>
            GT_ERR_COMMAND = -8,
            /// <summary>
            /// [-9] 尚未初始化
            /// </summary>
            GT_ERR_INITIAL = -9,
            /// <summary>
            /// [-10] 設備讀取發生錯誤
            /// </summary>
            GT_ERR_IO_READ = -10,
            /// <summary>
            /// [-11] 設備寫入發生錯誤
            /// </summary>
            GT_ERR_IO_WRITE = -11,
            /// <summary>
            /// [-12] 無法讀取 / 建立快取資料夾
            /// </summary>
            GT_ERR_CACHE_FOLDER = -12,

            /// <summary>
            /// [-500] 未知錯誤
            /// </summary>
            GT_ERR_UNKNOWN = -500
            #endregion
        }
        #endregion

        #region 錯誤代碼 - ObreLin.Device.GtStatus 對應 Helper

        private static readonly (GT_ERROR, GtStatus)[] mErrStatusPairs = new [] {
            (GT_ERROR.GT_OK, GtStatus.ERR_NONE),
            (GT_ERROR.GT_CANCEL, GtStatus.ERR_CANCELED),
            (GT_ERROR.GT_ACTION_BEGAN, GtStatus.ERR_NONE),
            (GT_ERROR.GT_ACTION_ENDED, GtStatus.ERR_NONE),
            (GT_ERROR.GT_MORE_DATA, GtStatus.ERR_NONE),
            (GT_ERROR.GT_ERR_INVALID_HANDLE, GtStatus.ERR_BAD_STATE),
            (GT_ERROR.GT_ERR_NOT_SUPPORTED, GtStatus.ERR_NOT_SUPPORT),
            (GT_ERROR.GT_ERR_NOT_FOUND, GtStatus.ERR_NOT_READY),
            (GT_ERROR.GT_ERR_OPEN_COM, GtStatus.ERR_BAD_STATE),
            (GT_ERROR.GT_ERR_CLOSE_COM, GtStatus.ERR_NOT_OPEN),
            (GT_ERROR.GT_ERR_PARAMETER, GtStatus.ERR_BAD_PARAM),
            (GT_ERROR.GT_ERR_BUSY, GtStatus.ERR_BUSY),
            (GT_ERROR.GT_ERR_COMMAND, GtStatus.ERR_BAD_ACK),
            (GT_ERROR.GT_ERR_INITIAL, GtStatus.ERR_NOT_INIT),
            (GT_ERROR.GT_ERR_IO_READ, GtStatus.ERR_DEVICE_IO),
            (GT_ERROR.GT_ERR_IO_WRITE, GtStatus.ERR_DEVICE_IO),
            (GT_ERROR.GT_ERR_CACHE_FOLDER, GtStatus.ERR_FILE_IO),
            (GT_ERROR.GT_ERR_UNKNOWN, GtStatus.ERR_UNKNOWN)
        };

        public static GtStatus ToStatus(this GT_ERROR old)
        {
            var i = Array.FindIndex(mErrStatusPairs, entry => old == entry.Item1);
            if (i == -1)
                return GtStatus.ERR_UNKNOWN;

            return mErrStatusPairs[i].Item2;
        }
        #endregion

        #region 初始化

        /// <summary>
        /// 【框架初始化】建構 SGTINIT 結構 
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1, CharSet = CharSet.Unicode)]
        public struct SGTINIT
        {
            /// <summary>
            /// 【初始化參數】將其設定為 true 之操作將無法執行以下操作：
            /// 
            ///   1. 自動搜尋裝置
            /// </summary>
            [MarshalAs(UnmanagedType.I1)]
            public bool bNoAutoPortDetect;

            /// <summary>
            /// 【初始化參數】寫入快取資料路徑
            /// 
            ///   預設將存放至：
            /// 
            ///     1. Windows: C:\Users\AppData\Local\Temp
            /// 
            ///     2. Android: Start from /proc/self/cmdline 
            ///                 until \x00 encountered
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst=MAX_PATH+1)]
            public string szAppDataPath;

            /// <summary>
            /// 【初始化參數】回呼地址
            /// </summary>
            public SGTCALLBACK callback;
        };

        /// <summary>
        /// 【I/O 輔助】串列埠名稱最大長度
        /// </summary>
        private const int MAX_PATH = 259;


        /// <summary>
        /// 【操作設備】初始化  [初始化]
        /// 
        /// refer. 
        /// DLL_EXT GT_ERROR GT_InitEx(const SGTINIT* pInit)
        /// 
        /// args.
        /// pInit：【初始化參數】初始化參數（不可序列化）
        /// 
        /// </summary>
        [DllImport("GtLegacy.dll", EntryPoint = "GT_InitEx", CallingConvention = CallingConvention.Cdecl)]
        public static extern GT_ERROR InitEx(ref SGTINIT init);

        /// <summary>
        /// 無效的設備控制碼
        /// </summary>
        public static readonly IntPtr INVALID_HANDLE_VALUE = IntPtr.Zero;

        #endregion

        #region 操作設備 - 連線 / 斷線

        /// <summary>
        /// 【操作設備】打開 [設備連線前]
        /// 
        /// refer. 
        /// DLL_EXT GT_HANDLE_OF GT_Open(wchar_t _ref_ pName = NULL)
        /// 
        /// args.
        /// pName：串列埠名稱
        /// 
        /// [!非同步函式!]
        /// </summary>
        [DllImport("GtLegacy.dll", EntryPoint = "GT_Open", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr Open(
            [MarshalAs(UnmanagedType.LPWStr)] string comport);

        /// <summary>
        /// 【操作設備】關閉 [設備連線後]
        /// 
        /// refer. 
        /// DLL_EXT GT_ERROR GT_Close(GT_HANDLE_OF hDevice)
        /// 
        /// args.
        /// hDevice：【設備控制碼】
        /// 
        /// !!非同步函式!!
        /// </summary>
        [DllImport("GtLegacy.dll", EntryPoint = "GT_Close", CallingConvention = CallingConvention.Cdecl)]
        public static extern GT_ERROR Close(IntPtr hDevice);
        #endregion

        #region 操作設備 - 取得資訊

        /// <summary>
        /// 【設備資訊】型號列舉  [設備連線後]
        /// 
        /// refer. 
        /// DLL_EXT enum USB_MODEL ： USHORT
        /// 
        /// </summary>
        public enum GT_MODEL : ushort
        {
            MODEL_GT100 = 0x01,
            MODEL_GT200 = 0x02,
            MODEL_GT600 = 0x03,
            MODEL_GT500 = 0x04,
            MODEL_GT120 = 0x0B,
            MODEL_GT200e_GT300 = 0x0C,
        };

        /// <summary>
        /// 【設備資訊】設備資訊結構  [設備連線後]
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1)]
        public struct SGTDEVINFO
        {
            /// <summary>
            /// ASCII
            /// </summary>
            public byte cMainVer;
            /// <summary>
            /// ASCII
            /// </summary>
            public byte cSubVer;
            /// <summary>
            /// 序號
            /// </summary>
            public int lSerialID;
            /// <summary>
            /// 型號
            /// </summary>
            public GT_MODEL wModelID;
            /// <summary>
            /// 記錄點數
            /// </summary>
            public uint dwCountOfPoint;
            /// <summary>
            /// RTC 是否啟用
            /// </summary>
            [MarshalAs(UnmanagedType.I1)]
            public bool bRTCWorking;
            /// <summary>
            /// 總記憶體
            /// </summary>
            public int lTotalMemory;
            /// <summary>
            /// 已用記憶體
            /// </summary>
            public int lUsedMemory;

            public override string ToString()
            {
                return string.Format("{{model={0}, serial={1}, ver={2}.{3}, points={4}, rtc={5}, memUsed={6}, memTotal={7}}}", wModelID, lSerialID, cMainVer, cSubVer, dwCountOfPoint, bRTCWorking, lUsedMemory, lTotalMemory);
            }
        }
        /// <summary>
        /// 【操作設備】取得設備 [設備連線後]
        /// 
        /// refer. 
        /// DLL_EXT GT_ERROR GT_GetDevInfo(GT_HANDLE_OF hDevice, SGTDEVINFO* pOutInfo)
        /// 
        /// args.
        /// hDevice：【設備控制碼】
        /// 
        /// pOutInfo：【設備資訊】
        /// 
        /// !!非同步函式!!
        /// </summary>
        [DllImport("GtLegacy.dll", EntryPoint = "GT_GetDevInfo", CallingConvention = CallingConvention.Cdecl)]
        public static extern GT_ERROR GetDevInfo(IntPtr hDevice, ref SGTDEVINFO info);


        /// <summary>
        /// 【記憶體狀態】結構 [設備連線後]
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1)]
        public struct SGTMEMINFO
        {
            /// <summary>
            /// 是否開啟循環模式
            /// </summary>
            [MarshalAs(UnmanagedType.I1)]
            public bool bCycled;
            /// <summary>
            /// 每筆大小
            /// </summary>
            public uint recordSize;
            /// <summary>
            /// 已用筆數
            /// </summary>
            public uint usedRecords;
            /// <summary>
            /// 總共可用筆數
            /// </summary>
            public uint totalRecords;
            /// <summary>
            /// 已用空間
            /// </summary>
            public uint memoryUsedSize;
            /// <summary>
            /// 總空間
            /// </summary>
            public uint memoryTotalSize;
            /// <summary>
            /// 實際寫入記憶體之容量
            /// </summary>
            public uint memoryCapacity;

            public override string ToString()
            {
                return string.Format("{{cycled={0}, recSize={1}, records={2}/{3}, memory={4}/{5}, capacity={6}}}", bCycled, recordSize, usedRecords, totalRecords, memoryUsedSize, memoryTotalSize, memoryCapacity);
            }
        }
        /// <summary>
        /// 【操作設備】取得記憶體狀態 [設備連線後]
        /// 
        /// refer. 
        /// DLL_EXT GT_ERROR GT_GetMemInfo(GT_HANDLE_OF hDevice, SGTMEMINFO* devInfo)
        /// 
        /// args.
        /// hDevice：【設備控制碼】
        /// 
        /// pOutInfo：【記憶體狀態】，此記憶體位置由函式配置、外界無須管理釋放
        /// 
        /// !!非同步函式!!
        /// </summary>
        [DllImport("GtLegacy.dll", EntryPoint = "GT_GetMemInfo", CallingConvention = CallingConvention.Cdecl)]
        public static extern GT_ERROR GetMemInfo(IntPtr hDevice, ref SGTMEMINFO info);
        #endregion

        #region 操作設備 - 清除記錄 / 清除設定

        /// <summary>
        /// 【操作設備】清除 [設備連線後]
        /// 
        /// refer. 
        /// DLL_EXT GT_ERROR GT_Clear(GT_HANDLE_OF hDevice)
        /// 
        /// args.
        /// hDevice：【設備控制碼】
        /// 
        /// !!非同步函式!!
        /// </summary>
        [DllImport("GtLegacy.dll", EntryPoint = "GT_Clear", CallingConvention = CallingConvention.Cdecl)]
        public static extern GT_ERROR ClearRecords(
            IntPtr hDevice);

        /// <summary>
        /// 【操作設備】重設 [設備連線後]
        /// 
        /// refer. 
        /// DLL_EXT GT_ERROR GT_Reset(GT_HANDLE_OF hDevice)
        /// 
        /// args.
        /// hDevice：【設備控制碼】
        /// 
        /// !!非同步函式!!
        /// </summary>
        [DllImport("GtLegacy.dll", EntryPoint = "GT_Reset", CallingConvention = CallingConvention.Cdecl)]
        public static extern GT_ERROR ResetConfig(IntPtr hDevice);

        #endregion

        #region 操作設備 - 讀取記錄

        /// <summary>
        /// 【記錄點】狀態旗標
        /// </summary>
        [Flags]
        public enum SGTPOINT_STATUS
        {
            /// <summary>
            /// 無
            /// </summary>
            SGTPOINT_STATUS_NONE = 0,
            /// <summary>
            /// 標記
            /// </summary>
            SGTPOINT_STATUS_PUSH2LOG = 1,
            /// <summary>
            /// 開始記錄
            /// </summary>
            SGTPOINT_STATUS_START = 2,
            /// <summary>
            /// 停止記錄
            /// </summary>
            SGTPOINT_STATUS_STOP = 4,
            /// <summary>
            /// 已快取
            /// </summary>
            SGTPOINT_STATUS_CACHED = 0x8000,
        }

        /// <summary>
        /// 【記錄點】結構
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1)]
        public struct SGTPOINT
        {
            /// <summary>
            /// 時間，Unix time(sec)
            /// </summary>
            public long tTime;
            /// <summary>
            /// 緯度
            /// </summary>
            public double dLatitude;
            /// <summary>
            /// 經度
            /// </summary>
            public double dLongitude;
            /// <summary>
            /// 高度
            /// </summary>
            public double dAltitude;
            /// <summary>
            /// 速度
            /// </summary>
            public int lSpeed;
            /// <summary>
            /// 方向
            /// </summary>
            public int nCourse;
            /// <summary>
            /// 衛星數
            /// </summary>
            public int nSatellites;
            /// <summary>
            /// 合格衛星數
            /// </summary>
            public int nQcnSatellites;
            /// <summary>
            /// 水平誤差
            /// </summary>
            public ushort wEHPE;
            /// <summary>
            /// 距離
            /// </summary>
            public double dDistance;
            /// <summary>
            /// 狀態旗標
            /// </summary>
            public SGTPOINT_STATUS nStatus;
        }

        /// <summary>
        /// 【讀取進度】結構，GT_CALLBACK_TYPE_READ_PROGRESS 回呼使用
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1)]
        public struct SGTPROGRESS
        {
            /// <summary>
            /// 目前記錄點
            /// </summary>
            public SGTPOINT pt;
            /// <summary>
            /// 總筆數
            /// </summary>
            public int nTotal;
            /// <summary>
            /// 目前筆數
            /// </summary>
            public int nCurrent;
        }

        /// <summary>
        /// 【操作設備】從裝置讀取記錄  [設備連線後]
        /// 
        /// 根據設定快取記錄
        /// 
        /// refer. 
        /// DLL_EXT GT_ERROR GT_ReadData(GT_HANDLE_OF hDevice, bool bIncrementalRead)
        /// 
        /// args. 
        /// hDevice：【設備控制碼】
        /// 
        /// bIncrementalRead：【布林值】是否為增量讀取
        /// 
        /// !!非同步函式!!
        /// </summary>
        [DllImport("GtLegacy.dll", EntryPoint = "GT_ReadData", CallingConvention = CallingConvention.Cdecl)]
        public static extern GT_ERROR ReadData(IntPtr hDevice, 
            [MarshalAs(UnmanagedType.I1)]bool incremental);
        #endregion

        #region 操作設備 - 設定檔

        /// <summary>
        /// 【GT_GetConfig】設備設定結構 [設備連線後]
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1)]
        public struct SGTCONFIG
        {
            /// <summary>
            /// 【Feature 0】記錄間隔時間
            /// </summary>
            public int nInterval;

            /// <summary>
            /// 【Feature 0】LED 狀態
            /// </summary>
            [MarshalAs(UnmanagedType.I1)]
            public bool bEnableLED;

            /// <summary>
            /// 【Feature 0】排程記錄
            /// </summary>
            [MarshalAs(UnmanagedType.I1)]
            public bool bEnableSchedule;

            /// <summary>
            /// 【Feature 0】按鈕狀態
            /// </summary>
            [MarshalAs(UnmanagedType.I1)]
            public bool bEnableButton;

            /// <summary>
            /// 【Feature 1】除錯模式
            /// </summary>
            [MarshalAs(UnmanagedType.I1)]
            public bool bDebugMode;

            /// <summary>
            /// 【Feature 1】省電模式
            /// </summary>
            [MarshalAs(UnmanagedType.I1)]
            public bool bEnableTricklePower;

            /// <summary>
            /// 【Feature 1】智慧紀錄
            /// </summary>
            public int nVelocity;

            /// <summary>
            /// 【Feature 1】進階功能啟用狀態下的記錄間隔
            /// </summary>
            public int nVSleep;

            /// <summary>
            /// 【Feature 2】雙倍記錄
            /// </summary>
            [MarshalAs(UnmanagedType.I1)]
            public bool bDualMode;
            /// <summary>
            /// 【Feature 2】覆蓋記錄，為個人型設定
            /// </summary>
            [MarshalAs(UnmanagedType.I1)]
            public bool bCycle;

            /// <summary>
            /// 【Feature 3】靜止模式
            /// </summary>
            [MarshalAs(UnmanagedType.I1)]
            public bool bMotionDetect;

            /// <summary>
            /// 【Feature 3】充電記錄，自motionoff以後
            /// </summary>
            [MarshalAs(UnmanagedType.I1)]
            public bool bAccOn;

            /// <summary>
            /// 【Feature 0】讀取密碼
            /// </summary>
            public SGTSECURITY security;

            /// <summary>
            /// 【Schedule】時間
            /// </summary>
            public SGTSCHEDULE schedule;

        }

        /// <summary>
        /// 【GT_GetConfig】相關安全性設定結構 [設備連線後]
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1, CharSet = CharSet.Unicode)]
        public struct SGTSECURITY
        {
            /// <summary>
            /// 是否支援此 SECURITY 版本
            /// </summary>
            public byte cVersion;
            /// <summary>
            /// 是否啟用
            /// </summary>
            [MarshalAs(UnmanagedType.I1)]
            public bool bOnOff;
            /// <summary>
            /// 讀取密碼
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst=MAX_PASSWORD_LEN+1)]
            public string szPassword;
        }

        [StructLayout(LayoutKind.Sequential, Pack=1)]
        public struct SGTSCHEDULE
        {
            /// <summary>
            /// 【時間表】開始時間，註：Unix time(sec)，0 表示 1970/1/1
            /// </summary>
            public long tDestStartScheduleTimeUTC;

            /// <summary>
            /// 【時間表】
            /// 共 10080 分鐘，週日開始
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst=TOTAL_MIN_FOR_ONE_WEEK, ArraySubType=UnmanagedType.I1)]
            public bool[] bTimeTable;
        }

        /// <summary>
        /// [操作設備][設備連線後][GT_SetConfig/GT_GetConfig] ==【SGTSCHEDULE 輔助】==
        /// 一星期總分鐘數 = 24h * 60min * 7d
        /// </summary>
        private const int TOTAL_MIN_FOR_ONE_WEEK = 60 * 24 * 7;

        /// <summary>
        /// [操作設備][設備連線後][GT_SetConfig/GT_GetConfig] ==【SGTSCHEDULE 輔助】==
        /// 一天總分鐘數 = 24h * 60min
        /// </summary>
        private const int TOTAL_MIN_FOR_ONE_DAY = 60 * 24;

        /// <summary>
        /// 【GT_GetConfig】密碼最大長度
        /// </summary>
        private const int MAX_PASSWORD_LEN = 126;
        #endregion

        #region 操作設備 - 設定裝置之設定檔
        /// <summary>
        /// 【操作設備】設定設備   [設備連線後]
        /// 
        /// refer. 
        /// DLL_EXT GT_ERROR GT_SetConfig(GT_HANDLE_OF hDevice, bool refresh, SGTCONFIG* pConfigSetting)
        /// 
        /// args.
        /// hDevice：【設備控制碼】
        /// 
        /// config：【設定類型】
        /// 
        /// !!非同步函式!!
        /// </summary>
        [DllImport("GtLegacy.dll", EntryPoint = "GT_SetConfig", CallingConvention = CallingConvention.Cdecl)]
        public static extern GT_ERROR SetConfig(IntPtr hDevice, ref SGTCONFIG config);
        #endregion

        #region 操作設備 - 取得設備之設定檔

        /// <summary>
        /// 【操作設備】取得設備   [設備連線後]
        /// 
        /// refer. 
        /// DLL_EXT GT_ERROR GT_GetConfig(GT_HANDLE_OF hDevice, bool refresh, SGTCONFIG* pOutConfigSetting)
        /// 
        /// args.
        /// hDevice：【設備控制碼】
        /// 
        /// refresh：【布林值】是否強制刷新
        /// 
        /// config：【設定類型，輸出】
        /// 
        /// !!非同步函式!!
        /// </summary>
        public static GT_ERROR GetConfig(IntPtr hDevice, 
            ref SGTCONFIG config,
            bool refresh)
        {
            return GetConfigNative(hDevice, refresh, ref config);
        }

        [DllImport("GtLegacy.dll", EntryPoint = "GT_GetConfig", CallingConvention = CallingConvention.Cdecl)]
        private static extern GT_ERROR GetConfigNative(IntPtr hDevice, 
            [MarshalAs(UnmanagedType.I1)]bool refresh,
            ref SGTCONFIG config);
        #endregion

        #region 操作設備 - 未定義

        /// <summary>
        /// [操作設備] 清除快取資料 [設備連線後或前均可呼叫]
        /// 
        /// refer. 
        /// DLL_EXT GT_ERROR GT_ClearDataCache(GT_HANDLE_OF hDevice)
        /// 
        /// args.
        /// hDevice：【設備控制碼】
        /// 
        /// </summary>
        [DllImport("GtLegacy.dll", EntryPoint = "GT_ClearDataCache", CallingConvention = CallingConvention.Cdecl)]
        public static extern GT_ERROR ClearDataCache(IntPtr hDevice);

        /// <summary>
        /// [操作設備] 除錯記錄設定 [設備連線後或前均可呼叫]
        /// 
        /// refer. 
        /// DLL void SetDebugLogPath(const char* filePath);
        /// 
        /// args.
        /// filePath：【檔案，ASCII】
        /// 
        /// </summary>
        [DllImport("GtLegacy.dll", EntryPoint = "GT_SetDebugLogPath", CallingConvention = CallingConvention.Cdecl)]
        public static extern GT_ERROR SetDebugLogPath(
            [MarshalAs(UnmanagedType.LPStr)]string filePath);

        #endregion
        #endregion

        #region 操作設備 - SDK 輔助函式

        #region [P-Invoke] 排程器使用
        /// <summary>
        /// [排程器] <!SCH_GetSegmentCount> 取得段數
        /// [排程器 0.9.4I 以前] 自己算
        /// 
        /// 從 WeekDay 開始分組，相同時段則回傳 1
        /// 
        /// [參數限制] (LinearStart/LinearEnd) /
        /// :: 0 <= u < min * 60 * 24 * 7
        /// :: 0 (SUN) <= WeekDay < 6 (SAT)).
        /// </summary>
        [DllImport("GtLegacy.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SCH_GetSegmentCount(ref SGTSCHEDULE src, int weekDay);

        /// <summary>
        /// [排程器] <!SCH_GetSegmentTime> 取得段數起訖時間
        /// [排程器 0.9.4I 以前] 自己算
        /// 
        /// [參數限制] (WeekDay/Index) /
        /// :: 0 (SUN) <= WeekDay <= 6 (SAT)).
        /// :: 1 <= Index <= SCH_GetSegmentCount(WeekDay).
        /// </summary>
        [DllImport("GtLegacy.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool SCH_GetSegmentTime(ref SGTSCHEDULE src, int weekDay, int index1, ref int startHour, ref int startMin, ref int endHour, ref int endMin);

        /// <summary>
        /// [操作設備] 設定時間段  [設備連線後]
        /// 
        /// refer. 
        /// DLL void SCH_SetTimePeriodUsed(SGTSCHEDULE& target, int weekDay, int startHour, int startMin, int endHour, int endMin);
        /// 
        /// args.
        /// target：【排程時間表】
        /// 
        /// !!非同步函式!!
        /// </summary>
        [DllImport("GtLegacy.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SCH_SetTimePeriodUsed(ref SGTSCHEDULE target, int weekDay, int startHour, int startMin, int endHour, int endMin);
        #endregion

        /// <summary>
        /// 【輔助答案】PInvoke 之回傳值轉換
        /// </summary>
        /// <param name="old">原先的 PInvoke 之回傳值</param>
        /// <returns>轉換過後的結果</returns>
        public static global::ObreLin.Device.GtModel ToModel(this GtLegacy.GT_MODEL old)
        {
            switch (old)
            {
                case GT_MODEL.MODEL_GT100:
                    return global::ObreLin.Device.GtModel.GT100;
                case GT_MODEL.MODEL_GT200:
                    return global::ObreLin.Device.GtModel.GT200;
                case GT_MODEL.MODEL_GT600:
                    return global::ObreLin.Device.GtModel.GT600;
                case GT_MODEL.MODEL_GT500:
                    return global::ObreLin.Device.GtModel.GT500;
                case GT_MODEL.MODEL_GT120:
                    return global::ObreLin.Device.GtModel.GT120;
                case GT_MODEL.MODEL_GT200e_GT300:
                    return global::ObreLin.Device.GtModel.GT200e_GT300;
                default:
                    return global::ObreLin.Device.GtModel.GT100;
            }
        }

        /// <summary>
        /// 【輔助答案】PInvoke 之回傳值轉換
        /// </summary>
        /// <param name="old">原先的 PInvoke 之回傳值</param>
        /// <param name="capacity">記錄容量，原 GtInfo 資訊欄並未提供，需由呼叫端補齊</param>
        /// <returns>轉換過後的結果</returns>
        public static global::ObreLin.Data.GtDeviceInfo ToDeviceInfo(this GtLegacy.SGTDEVINFO old, int capacity)
        {
            var model = old.wModelID.ToModel();
            var deviceID = $"{(int)model:D4}-{old.lSerialID:D12}";

            // 產生型號字串
            return new GtDeviceInfo(model) { 
                DeviceID = deviceID,
                Name = $"{model}-{deviceID.Substring(deviceID.Length - 4)}",
                SerialNumber = $"{(ushort)old.wModelID:D2}{old.lSerialID:D8}",
                FirmwareVersion = $"{old.cMainVer}.{old.cSubVer}",
                Capacity = capacity
            };
        }

        public static GtMemUsage ToMemUsage(this GtLegacy.SGTMEMINFO old)
        {
            return new GtMemUsage {
                UsedRecords = (int)old.usedRecords,
                TotalRecords = (int)old.totalRecords,
                UsedSize = (int)old.memoryUsedSize,
                TotalSize = (int)old.memoryTotalSize,
                IsCycled = old.bCycled
            };
        }

        /// <summary>
        /// 【輔助答案】PInvoke 之回傳值轉換
        /// </summary>
        /// <param name="old">原先的 PInvoke 之回傳值</param>
        /// <returns>轉換過後的結果</returns>
        public static global::ObreLin.Data.GtWaypoint ToWaypoint(this GtLegacy.SGTPOINT old, GtWaypoint prvPoint, List<GtWaypoint> beUpdateWaypoints, ref long lastSessID, ref GtWaypointFlag lastPendingFlags)
        {
            GtWaypointFlag thisFlags = GtWaypointFlag.NORMAL;
            if ((old.nStatus & SGTPOINT_STATUS.SGTPOINT_STATUS_PUSH2LOG) != 0)
                thisFlags |= GtWaypointFlag.LANDMARK;
            if ((old.nStatus & SGTPOINT_STATUS.SGTPOINT_STATUS_START) != 0)
                thisFlags |= GtWaypointFlag.START;
            if ((old.nStatus & SGTPOINT_STATUS.SGTPOINT_STATUS_STOP) != 0)
                thisFlags |= GtWaypointFlag.STOP;

            /* 
             * 舊的韌體（<= 1.4.0h）開始紀錄後關閉電源，存回來的資料中都會多一筆攤位，意義為 REPORT_TO_HOME_CMD，
             * 會被解讀為停止紀錄，中間資料如果有 LANDMARK 或者 START 標記，需要保留到接下來的一個攤位
             * */
            if (old.tTime == 0 || (old.dLatitude == 0 && old.dLongitude == 0))
            {
                // 記住「開始」、「標記」，用來補償
                if ((thisFlags & GtWaypointFlag.START) != 0)
                    lastPendingFlags |= GtWaypointFlag.START;
                if ((thisFlags & GtWaypointFlag.LANDMARK) != 0)
                    lastPendingFlags |= GtWaypointFlag.LANDMARK;

                // 有「開始」後立即停止，清除標記（另透過 4.8.v1 以下 GT-200 系列機種都沒有設定「開始」而直接設定「停止」的狀況下不會套用此敘述）
                if ((lastPendingFlags & GtWaypointFlag.START) != 0 && (thisFlags & GtWaypointFlag.STOP) != 0)
                {
                    lastPendingFlags &= ~GtWaypointFlag.START;  // 不必知道「開始」了
                    thisFlags &= ~GtWaypointFlag.STOP; // 例這次的空白停止作為補償，等下一個
                }
                // 有「標記」後立即停止，清除「標記」（4.8.v1 以下 GT-200 系列機種）
                if ((lastPendingFlags & GtWaypointFlag.LANDMARK) != 0 && (thisFlags & GtWaypointFlag.STOP) != 0)
                    lastPendingFlags &= ~GtWaypointFlag.LANDMARK;
                // 記住停止有套用的話會套用到誰？
                if ((thisFlags & GtWaypointFlag.STOP) != 0)
                {
                    var applyToPoint = prvPoint ?? beUpdateWaypoints.LastOrDefault();
                    if (applyToPoint != null)
                    {
                        applyToPoint.Flags |= thisFlags & GtWaypointFlag.STOP;
                        if (!beUpdateWaypoints.Exists(t => t.Timestamp == applyToPoint.Timestamp))
                            beUpdateWaypoints.Add(applyToPoint);
                    }
                }
                return null;
            }

            // 將剔除掉的栩記得與下一次「開始」結合再作為此 Waypoint 的記錄，
            // 就可以傳承「開始/結束」、「標記」旗標的資訊
            var accumulatedFlags = thisFlags | lastPendingFlags;
            if ((accumulatedFlags & GtWaypointFlag.START) != 0) // 有發現開始了就從頭畫起
                prvPoint = null;

            var np = new GtWaypoint {
                Timestamp = old.tTime * 1000,
                Flags = accumulatedFlags,
                Latitude = old.dLatitude,
                Longitude = old.dLongitude,
                Altitude = old.dAltitude,

                Speed = old.lSpeed / 3600f,
                Course = old.nCourse,
                Distance = prvPoint == null ? 0 : GtLocationUtils.Distance(prvPoint.Latitude, prvPoint.Longitude, old.dLatitude, old.dLongitude),
                Accuracy = old.wEHPE / 100f
            };
            if ((accumulatedFlags & GtWaypointFlag.START) != 0)
                ++lastSessID;
            np.SessionID = lastSessID;
            np.Satellites = (short)old.nSatellites;
            np.QualifiedSatellites = (short)old.nQcnSatellites;

            lastPendingFlags = GtWaypointFlag.NORMAL;

            return np;
        }

        /// <summary>
        /// 【輔助答案】PInvoke 之回傳值轉換
        /// </summary>
        /// <param name="old">原先的 PInvoke 之回傳值</param>
        /// <returns>GtSettings 實例</returns>
        public static global::ObreLin.Device.GtSettings ToSettings(this GtLegacy.SGTCONFIG old)
        {
            GtSettings settings = new GtSettings();

            // Feature 0
            settings.Feature0.LogInterval = Math.Max(old.nInterval, 1);
            settings.Feature0.IsLedEnabled = old.bEnableLED;
            settings.Feature0.IsButtonEnabled = old.bEnableButton;
            settings.Feature0.Security = old.security.ToSecurity();
            settings.Feature0.Schedule = old.schedule.ToSchedule(old.bEnableSchedule);

            // Feature 1
            settings.Feature1.IsSupported = true;   // There is no flag indicates that was not supported.
            settings.Feature1.IsDebugModeEnabled = old.bDebugMode;
            settings.Feature1.IsPowerSavingEnabled = old.bEnableTricklePower;
            settings.Feature1.SmartTracking.IsEnabled = (old.nVelocity > 0);
            settings.Feature1.SmartTracking.Velocity = old.nVelocity;
            settings.Feature1.SmartTracking.Interval = old.nVSleep;

            // Feature 2
            settings.Feature2.IsSupported = true;   // There is no flag indicates that was not supported.
            settings.Feature2.IsDualModeLogEnabled = old.bDualMode;
            settings.Feature2.IsCircularLoggingEnabled = old.bCycle;

            // Feature 3
            settings.Feature3.IsSupported = true;   // There is no flag indicates that was not supported.
            settings.Feature3.IsMotionSensorEnabled = old.bMotionDetect;
            settings.Feature3.IsGpsOnChargingEnabled = old.bAccOn;

            // Feature 4
            settings.Feature4.IsSupported = false;  // Not yet supported.

            return settings;
        }

        /// <summary>
        /// 【輔助答案】PInvoke 之回傳值轉換
        /// </summary>
        /// <param name="old">原先的 PInvoke 之回傳值</param>
        /// <returns>GtSettings.Security 實例</returns>
        private static GtSettings.Security ToSecurity(this GtLegacy.SGTSECURITY old)
        {
            return new GtSettings.Security {
                IsEnabled = old.bOnOff,
                Password = old.szPassword
            };
        }
        /// <summary>
        /// 【輔助容器】PInvoke 之回傳值轉換
        /// </summary>
        /// <param name="old">原先的 PInvoke 之回傳值</param>
        /// <returns>GtSettings.Schedule 實例</returns>
        private static GtSettings.Schedule ToSchedule(this GtLegacy.SGTSCHEDULE old, bool enabled)
        {
            /* * 
             * 韌體維持時間表的內部結構為 UTC，客戶端使用 LocalTime，因此客戶端需依 DST 作出適當調整。
             * 可以使用二分搜尋尋找 DST 平移搜尋找到精確的轉移時間點，
             * 但是因為最重大的需求僅為下次發送設定，因此使用老實的作法，轉換週時間表的方式進行調整
             * */
            // Schedule
            var destTime = old.tDestStartScheduleTimeUTC != 0
                ? DateTimeOffset.FromUnixTimeSeconds(old.tDestStartScheduleTimeUTC)
                : DateTimeOffset.UtcNow;
            var utcSch = new GtSettings.Schedule(enabled, destTime);

            // 依 GT-200(minor version >= 9)、GT-600、GT-500 的內部作法收集！韌體設計者們真棒
            foreach (var t in old.ToUtcDayPeriods())
                utcSch.SetPeriod(t.Day, t.Session);

            var localStartTime = destTime.ToLocalTime();  // Adjust schedule next shifting edge here.
            var isDst = TimeZone.CurrentTimeZone.IsDaylightSavingTime(localStartTime.DateTime);

            return utcSch.ConformToOffset(localStartTime.Offset, isDst);
        }

        /// <summary>
        /// 【輔助答案】PInvoke 之回傳值轉換
        /// </summary>
        /// <param name="old">原先的 PInvoke 之回傳值</param>
        /// <returns>UTC 各星期之時段列表</returns>
        private static List<(DayOfWeek Day, GtSettings.TimePeriod Session)> ToUtcDayPeriods(this GtLegacy.SGTSCHEDULE old)
        {
            List<ValueTuple<DayOfWeek, GtSettings.TimePeriod>> result = new List<ValueTuple<DayOfWeek, GtSettings.TimePeriod>>();

            for (int i = 0; i < 7; i++)
            {
                // SCH_GetSegmentTime 的 weekday 參數為 0 SUN -> 6 SAT
                DayOfWeek thisDay = (DayOfWeek)i;

                int segmentCount = GtLegacy.SCH_GetSegmentCount(ref old, i);

                int startHour = 0;
                int startMin = 0;
                int endHour = 0;
                int endMin = 0;
                for (int j = 1; j <= segmentCount; j++) {
                    if (GtLegacy.SCH_GetSegmentTime(ref old, i, j, ref startHour, ref startMin, ref endHour, ref endMin)) {
                        var diff = (endHour * 60 + endMin) - (startHour * 60 + startMin);
                        var tp = new GtSettings.TimePeriod(startHour, startMin, diff);
                        result.Add((thisDay, tp));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// 【輔助容器】PInvoke 之回傳值轉換
        /// </summary>
        /// <param name="settings">GtSetting 實例</param>
        /// <returns>LegacyPInvoke.GT_SGTCONFIG</returns>
        public static GtLegacy.SGTCONFIG ConvertConfig(GtSettings settings)
        {
            // Config 0
            GtLegacy.SGTCONFIG old = new GtLegacy.SGTCONFIG();

            old.nInterval = Math.Max(settings.Feature0.LogInterval, 1);
            old.bEnableLED = settings.Feature0.IsLedEnabled;
            old.bEnableSchedule = settings.Feature0.Schedule.IsEnabled;
            old.bEnableButton = settings.Feature0.IsButtonEnabled;

            // Config 1
            old.bDebugMode = settings.Feature1.IsDebugModeEnabled;
            old.bEnableTricklePower = settings.Feature1.IsPowerSavingEnabled;
            old.nVelocity = (settings.Feature1.SmartTracking.IsEnabled) ? settings.Feature1.SmartTracking.Velocity : 0;
            old.nVSleep = Math.Max(settings.Feature1.SmartTracking.Interval, 1);

            // Config 2
            old.bDualMode = settings.Feature2.IsDualModeLogEnabled;
            old.bCycle = settings.Feature2.IsCircularLoggingEnabled;

            // Config 3
            old.bMotionDetect = settings.Feature3.IsMotionSensorEnabled;
            old.bAccOn = settings.Feature3.IsGpsOnChargingEnabled;

            old.security.bOnOff = settings.Feature0.Security.IsEnabled;
            old.security.szPassword = (settings.Feature0.Security.Password.Length > MAX_PASSWORD_LEN) ? settings.Feature0.Security.Password.Substring(0, MAX_PASSWORD_LEN) : settings.Feature0.Security.Password;

            // Schedule
            var calSch = settings.Feature0.Schedule.ConformToOffset(TimeSpan.Zero, false);
            old.schedule.tDestStartScheduleTimeUTC = calSch.StartTime.ToUnixTimeSeconds();
            for (DayOfWeek thisDay = DayOfWeek.Sunday; thisDay <= DayOfWeek.Saturday; thisDay++)
            {
                foreach (var t in calSch.GetPeriods(thisDay))
                {
                    var totalMin = t.Start;
                    var totalMinEnd = t.Start + t.Duration;

                    var startHour = totalMin / 60;
                    var startMin = totalMin % 60;
                    var endHour = totalMinEnd / 60;
                    var endMin = totalMinEnd % 60;

                    GtLegacy.SCH_SetTimePeriodUsed(ref old.schedule, (int)thisDay, startHour, startMin, endHour, endMin);
                }
            }

            // Returns converted legacy structure
            return old;
        }
        #endregion
    }
}
