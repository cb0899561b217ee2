/*
 * Defines two latitude/longitude holder classes with identical fields, and a disposable wrapper
 * around a native window handle that also keeps static API and coordinate slots. Disposing
 * destroys the native window only when a handle has been set.
 */
using System;
using System.Runtime.InteropServices;

namespace DrarazoCLI
{
    public class CDrarazoLatlng
    {
        public double lat;
        public double lng;
        public byte bReal;
    }

    public class tDrarazoLatlng
    {
        public double lat;
        public double lng;
        public byte bReal;
    }

    public class DrarazoWndCLI : IDisposable
    {
        public static CDrarazoApiCLI g_drarazoCli;
        private static tDrarazoLatlng m_tll;
        private static CDrarazoLatlng m_Latlng;
        private string _caption = "Sample Custom ClassName Window";
        private int _iDrarazoVer;
        private int _iAppID;
        private string _ClassName;
        private unsafe HWND__* _hWnd;
        private static GCHandle _windowProcHandle;

        /// <summary>
        /// Runs the parameterless constructor first, then overrides the default caption.
        /// </summary>
        public DrarazoWndCLI(string caption)
            : this()
        {
            _caption = caption;
        }

        public DrarazoWndCLI()
        {
        }

        private unsafe void DestroyNativeWindow()
        {
            // A null handle means no window exists, so DestroyWindow is skipped.
            if (_hWnd != null)
            {
                Module1.DestroyWindow(_hWnd);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only the disposing path destroys the window; calling with false does nothing.
            if (disposing)
            {
                DestroyNativeWindow();
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
