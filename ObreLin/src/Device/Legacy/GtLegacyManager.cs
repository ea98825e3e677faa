/*
 * Owns the single object that initializes the old native DLL and routes its callbacks to
 * per-handle C# delegates. InitDll registers one shared delegate with the DLL. Each callback looks
 * up its handle in mClients and forwards to the delegate stored by Open. Open and Close run under
 * mDllApiLock, and Open is refused while any handle is registered, so only one device is served at
 * a time. mClients also has its own lock, because callbacks read it outside mDllApiLock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using ObreLin;
using ObreLin.PInvokeWrap.Gt100Api;
using Gt100Api = ObreLin.PInvokeWrap.Gt100Api;

namespace ObreLin.Device.Legacy {
    /*
     * 老裝置的  DLL 介己邏輯不好，控制不易，所以必需使用特別的控制流程
     * 整個 DLL 都卡在 Lock() 中，只能等 DLL 傳 callback 回到 C# 中才能知道 lock 由誰擁有
     * 
     * 流程探討:
     * 1) DLL InvokeMethod 進入後第一個鎖(獲得的)的一定是正確的鎖擁有者(不一定是同一個 thread，可能是多執行緒)
     * 2) DLL Lock() 成功後第一件事情是回呼通知上一層(C#)知道 Lock成功了
     * 3) 整個 InvokeMethod 流程中，所有通過 Lock() 的 thread都會互斥
     * 4) 只要 DLL 回到 C# 不要在 callback 中呼叫 Dll，就可以確保沒有兩個裝置同時要用單一 DLL
     * 
     * 自訂流程:
     * 1) 不能(也不需要)同時操作數個裝置(DLL只能取得一個Lock)
     * 2) 必需等 DLL 的 Callback 看到lock被設定才可以解開讓下一個 DLL InvokeMethod 進入
     * 3) 舊的 Open 已經 API 已經會 block 等到取得 lock 了，沒有額外需要呼叫 WaitLock
     */
    sealed internal class GtLegacyManager {
        const string TAG = "LegacyMgr";
        /// <summary>
        /// Keyed by the native handle from Open. An entry is added on a successful open and removed
        /// on Close.
        /// </summary>
        private Dictionary<IntPtr, DevCallback> mClients; // all opened device info mappings
        /// <summary>
        /// Kept in a field so the delegate handed to the DLL stays referenced for the manager's
        /// lifetime. A delegate collected by the garbage collector would leave the DLL holding a
        /// dangling function pointer.
        /// </summary>
        private Gt100Api.GtLegacy.SGTCALLBACK.CALL_AP mMainCallback; // The callback function of all devices

        public static GtLegacyManager Instance {
            get { return sSingleton.Value; }
        }

        public bool IsDllInited {
            get; private set;
        }

        private readonly object mDllApiLock = new object();

        private GtLegacyManager() {
            IsDllInited = InitDll();
        }

        private bool InitDll() {
            if (null == mClients) {
                mClients = new Dictionary<IntPtr, DevCallback>();
            }

            Gt100Api.GtLegacy.SGTINIT gtInit = new Gt100Api.GtLegacy.SGTINIT {
                bNoAutoPortDetect = true, // 不搜尋 Port, 因為DLL不支援熱插拔，連接埠一但改變連接的檯面，，DLL結果不知道
                szAppDataPath = Path.Combine(ObreLin.GetPath(AppDirectory.CACHE), "legacy"),
                callback = new Gt100Api.GtLegacy.SGTCALLBACK()
            };
            // Takes only the mClients lock, not mDllApiLock, which Open and Close hold across
            // their whole native call.
            mMainCallback = new Gt100Api.GtLegacy.SGTCALLBACK.CALL_AP(delegate (IntPtr pThis, IntPtr hFrom, Gt100Api.GtLegacy.GT_ERROR error, Gt100Api.GtLegacy.GT_CALLBACK_TYPE dwType, IntPtr pData) {
                DevCallback devCallback;
                bool found;
                lock (mClients) {
                    found = mClients.TryGetValue(hFrom, out devCallback);
                }
                // An unknown handle and a delegate that returns false both give 0. Only a found
                // delegate returning true gives 1.
                return found
                        && devCallback(error, dwType, pData) ? 1 : 0;
            });
            try {
                gtInit.callback.m_pThis = IntPtr.Zero;
                gtInit.callback.m_pCall = mMainCallback;
                Gt100Api.GtLegacy.GT_ERROR err = Gt100Api.GtLegacy.InitEx(ref gtInit);
                if (Log.IsEnabled && err == Gt100Api.GtLegacy.GT_ERROR.GT_OK) {
                    Gt100Api.GtLegacy.SetDebugLogPath(gtInit.szAppDataPath);
                }
                return (err == Gt100Api.GtLegacy.GT_ERROR.GT_OK);
            } catch (Exception ex) {
                Log.E(TAG, "Gt100Dll Init failed!", ex);
                return false;
            }
        }

        public bool Open(string comPort, out IntPtr handle, DevCallback devCallback) {
            bool isOpened = false;
            lock (mDllApiLock) {
                // IsServiceable ignores its argument and only checks that no handle is registered,
                // so a second Open fails even for another port.
                if (!IsServiceable(comPort)) {
                    Log.W(TAG, "Open denied! Only one device can be served at a time!");
                    handle = Gt100Api.GtLegacy.INVALID_HANDLE_VALUE;
                    return false;
                }

                Log.D(TAG, "Trying open OLD device... (waiting for DLL return)");

                // The native call is made inside mDllApiLock, so no other Open or Close can
                // interleave while it waits.
                handle = Gt100Api.GtLegacy.Open(comPort);
                Log.D(TAG, string.Format("Open< {0}, handle=0x{1:X}", comPort, handle.ToInt32()));

                if (handle != Gt100Api.GtLegacy.INVALID_HANDLE_VALUE) {
                    lock (mClients) {
                        mClients[handle] = devCallback;
                    }
                    isOpened = true;
                }
            }
            return isOpened;
        }

        public void Close(IntPtr handle) {
            lock (mDllApiLock) {
                // Handles that were never registered are ignored, so a repeated Close or a Close
                // after a failed Open never reaches the DLL.
                if (mClients.ContainsKey(handle)) {
                    Gt100Api.GtLegacy.GT_ERROR err = Gt100Api.GtLegacy.Close(handle);
                    Log.D(TAG, string.Format("Close, handle=0x{0:X}, error={1}", handle.ToInt32(), err));

                    lock (mClients) {
                        mClients.Remove(handle);
                    }
                }
            }
        }

        private bool IsServiceable(object nameOrHandle) {
            return mClients.Count == 0;
        }

        /// <summary>
        /// Lazy runs the constructor, and so InitDll, once, on the first access to Instance.
        /// </summary>
        private static readonly Lazy<GtLegacyManager> sSingleton = new Lazy<GtLegacyManager>(() => new GtLegacyManager());
    }
}
