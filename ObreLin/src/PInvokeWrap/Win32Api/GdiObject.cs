/*
 * Disposable struct wrappers that release GDI handles: GdiDC deletes a device context, and
 * GdiObject deletes a GDI object after reselecting whatever Select displaced from the DC.
 */
namespace ObreLin.PInvokeWrap.Win32Api
{
    using System;

    // GDI object helper
    public struct GdiDC : IDisposable
    {
        private IntPtr mhDC;

        public GdiDC(IntPtr hDC) => mhDC = hDC;

        public static implicit operator IntPtr(GdiDC wrapper) => wrapper.mhDC;

        public void Dispose()
        {
            if (mhDC != IntPtr.Zero)
            {
                Win32.DeleteDC(mhDC);
                mhDC = IntPtr.Zero;
            }
        }
    }

    // GDI object helper
    public struct GdiObject : IDisposable
    {
        private IntPtr mObj, mhDC, mOrigObj;

        public GdiObject(IntPtr hObj)
        {
            mObj = hObj;
            mhDC = mOrigObj = IntPtr.Zero;
        }

        /// <summary>
        /// Keeps the DC and the object SelectObject returns, so Dispose can put that object back
        /// before deleting this one.
        /// </summary>
        public static GdiObject Select(IntPtr hObj, IntPtr hDC) => new(hObj)
        {
            mhDC = hDC,
            mOrigObj = Win32.SelectObject(hDC, hObj),
        };

        public static implicit operator IntPtr(GdiObject wrapper) => wrapper.mObj;

        public void Dispose()
        {
            // Restoring comes first so the object is no longer selected into the DC when it is
            // deleted.
            if (mhDC != IntPtr.Zero)
            {
                Win32.SelectObject(mhDC, mOrigObj);
                mhDC = IntPtr.Zero;
            }
            if (mObj != IntPtr.Zero)
            {
                Win32.DeleteObject(mObj);
                mObj = IntPtr.Zero;
            }
        }
    }
}
