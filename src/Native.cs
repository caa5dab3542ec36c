/*
 * Declares the Win32 constants, struct layouts and P/Invoke entry points from shell32, kernel32,
 * user32 and gdi32 as static members of one class, with the values Windows defines for them. The
 * structs use sequential layout so their fields map in order onto the native structures.
 */
using System;
using System.Runtime.InteropServices;

namespace TaskbarObvofen
{
    /// <summary>
    /// The Win32 calls the overlay, the metrics and the auto-hide make, with Windows' own values.
    /// </summary>
    static class Native
    {
        /// <summary>
        /// HRESULT success code, returned by SHQueryUserNotificationState when it has filled pquns.
        /// </summary>
        public const int S_OK = 0;

        public const int SW_HIDE = 0;
        public const int SW_SHOWNOACTIVATE = 4;

        /// <summary>
        /// Passed as hWndInsertAfter to SetWindowPos, -1 lifts the window above all non-topmost
        /// windows. Together with SWP_NOSIZE, SWP_NOMOVE and SWP_NOACTIVATE, the call changes only
        /// the z-order, without moving, resizing or taking focus.
        /// </summary>
        public static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        public const uint SWP_NOSIZE = 0x0001;
        public const uint SWP_NOMOVE = 0x0002;
        public const uint SWP_NOACTIVATE = 0x0010;

        /// <summary>
        /// For UpdateLayeredWindow with ULW_ALPHA, a BLENDFUNCTION of AC_SRC_OVER and AC_SRC_ALPHA
        /// blends the source bitmap by its own per-pixel alpha, which Windows expects to be
        /// premultiplied.
        /// </summary>
        public const byte AC_SRC_OVER = 0x00;
        public const byte AC_SRC_ALPHA = 0x01;
        public const int ULW_ALPHA = 0x00000002;

        /// <summary>
        /// Only three states are named here. SHQueryUserNotificationState hands back a plain int,
        /// so any other value it returns has no member in this enum.
        /// </summary>
        public enum QUERY_USER_NOTIFICATION_STATE
        {
            QUNS_BUSY = 2,
            QUNS_RUNNING_D3D_FULL_SCREEN = 3,
            QUNS_PRESENTATION_MODE = 4,
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT { public int X, Y; }

        [StructLayout(LayoutKind.Sequential)]
        public struct SIZE { public int CX, CY; }

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT { public int Left, Top, Right, Bottom; }

        [StructLayout(LayoutKind.Sequential)]
        public struct BLENDFUNCTION
        {
            public byte BlendOp;
            public byte BlendFlags;
            public byte SourceConstantAlpha;
            public byte AlphaFormat;
        }

        /// <summary>
        /// A class rather than a struct, so it marshals by reference; [In, Out] on
        /// GlobalMemoryStatusEx copies the filled fields back into the same instance.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class MEMORYSTATUSEX
        {
            /// <summary>
            /// GlobalMemoryStatusEx fails unless dwLength holds the structure size before the call;
            /// this initializer sets it on every new instance.
            /// </summary>
            public uint dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
            /// <summary>
            /// Percentage of physical memory in use, 0 to 100.
            /// </summary>
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        [DllImport("shell32.dll")]
        public static extern int SHQueryUserNotificationState(out int pquns);

        /// <summary>
        /// The three totals are cumulative counts in 100 ns units, and kernel time includes idle
        /// time. A CPU figure therefore comes from the differences between two calls, not from one
        /// reading.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern bool GetSystemTimes(out long idleTime, out long kernelTime, out long userTime);

        [DllImport("kernel32.dll")]
        public static extern bool GlobalMemoryStatusEx([In, Out] MEMORYSTATUSEX buffer);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

        /// <summary>
        /// A DC from GetDC has to be handed back with ReleaseDC for the same hWnd.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        /// <summary>
        /// pptSrc is the origin inside hdcSrc. crKey is only read when ULW_COLORKEY is among the
        /// flags.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool UpdateLayeredWindow(IntPtr hWnd, IntPtr hdcDst, ref POINT pptDst, ref SIZE psize,
            IntPtr hdcSrc, ref POINT pptSrc, int crKey, ref BLENDFUNCTION pblend, int dwFlags);

        /// <summary>
        /// CharSet.Unicode binds to FindWindowW; a null class or window name matches any.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindow(string className, string windowName);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindowEx(IntPtr parent, IntPtr childAfter, string className, string windowName);

        [DllImport("user32.dll")]
        public static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

        [DllImport("user32.dll")]
        public static extern bool DestroyIcon(IntPtr hIcon);

        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateCompatibleDC(IntPtr hdc);

        /// <summary>
        /// SelectObject returns the object it replaced. GDI will not delete a bitmap while it is
        /// still selected into a DC.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr obj);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteDC(IntPtr hdc);
    }
}
