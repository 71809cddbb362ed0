/*
 * Declares the Windows entry points the program calls in user32, gdi32, dwmapi, shell32, shcore,
 * winmm and kernel32, with the flags and sequential structs those calls marshal. Most imports are
 * public and called directly. The class-name, monitor, DPI, DWM-attribute and timer-period imports
 * are private and reached only through the helpers at the end. Each helper turns a failed call
 * into a neutral result: an empty class name, not cloaked, the caller's own rectangle, or a scale
 * of 1. FullSpeed is meant to be called in pairs, on and then off.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;

namespace WindowRecess
{
    // The Windows calls the program makes, with the constants and structs
    // they take, and a few helpers that read a window or a display.
    static class Native
    {
        /// <summary>
        /// Bits of a window's extended style, as read from GetWindowLong and combined with | in the
        /// casting code and its tests.
        /// </summary>
        public const int WS_EX_TOPMOST = 0x00000008;
        public const int WS_EX_TRANSPARENT = 0x00000020;
        public const int WS_EX_TOOLWINDOW = 0x00000080;
        public const int WS_EX_LAYERED = 0x00080000;
        public const int WS_EX_NOREDIRECTIONBITMAP = 0x00200000;
        public const int WS_EX_NOACTIVATE = 0x08000000;
        /// <summary>
        /// These two are bits of the ordinary style, not the extended one. WS_CAPTION spans two
        /// bits, 0x00800000 and 0x00400000, so a style holding only one of them does not carry the
        /// whole caption.
        /// </summary>
        public const int WS_MAXIMIZE = 0x01000000;
        public const int WS_CAPTION = 0x00C00000;

        /// <summary>
        /// Values for ShowWindow. SW_SHOWNOACTIVATE shows a window without taking the focus from
        /// the foreground window.
        /// </summary>
        public const int SW_HIDE = 0;
        public const int SW_SHOWNOACTIVATE = 4;
        /// <summary>
        /// Passed as the insert-after handle of SetWindowPos; -1 places the window above every
        /// window that is not topmost.
        /// </summary>
        public static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        public const uint SWP_NOACTIVATE = 0x0010;
        public const uint SWP_SHOWWINDOW = 0x0040;
        /// <summary>
        /// Both are 0x2 but belong to different calls: LWA_ALPHA to SetLayeredWindowAttributes,
        /// ULW_ALPHA to UpdateLayeredWindow.
        /// </summary>
        public const uint LWA_ALPHA = 0x2;
        public const uint ULW_ALPHA = 0x2;

        /// <summary>
        /// Set in THUMBNAIL.dwFlags to tell DwmUpdateThumbnailProperties which fields to read; a
        /// field whose flag is clear is ignored.
        /// </summary>
        public const uint DWM_TNP_RECTDESTINATION = 0x1;
        public const uint DWM_TNP_RECTSOURCE = 0x2;
        public const uint DWM_TNP_OPACITY = 0x4;
        public const uint DWM_TNP_VISIBLE = 0x8;
        public const uint DWM_TNP_SOURCECLIENTAREAONLY = 0x10;
        /// <summary>
        /// Private because only IsCloaked and FrameOf read these attributes.
        /// </summary>
        const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
        const int DWMWA_CLOAKED = 14;

        // GUID_CONSOLE_DISPLAY_STATE: the display going off, dimmed or on.
        public static readonly Guid ConsoleDisplayState = new Guid("6fe69556-704a-47a0-8f24-c28d936fda47");

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            /// <summary>
            /// Stores edges, not sizes, so the constructor and ToRectangle convert: Rectangle(10,
            /// 20, 30, 40) becomes Left 10, Top 20, Right 40, Bottom 60, and converts back to the
            /// same rectangle.
            /// </summary>
            public int Left, Top, Right, Bottom;
            public RECT(Rectangle r) { Left = r.Left; Top = r.Top; Right = r.Right; Bottom = r.Bottom; }
            public Rectangle ToRectangle() { return Rectangle.FromLTRB(Left, Top, Right, Bottom); }
        }

        /// <summary>
        /// The layout is sequential, so the field order must match what DWM reads. The two bools
        /// marshal as 4-byte Win32 BOOLs by default.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct THUMBNAIL
        {
            public uint dwFlags;
            public RECT rcDestination;
            public RECT rcSource;
            public byte opacity;
            public bool fVisible;
            public bool fSourceClientAreaOnly;
        }

        /// <summary>
        /// Filled from a power-setting broadcast. Data holds the first four bytes of the setting's
        /// value, which is enough for a single int value.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct POWERBROADCAST_SETTING
        {
            public Guid PowerSetting;
            public uint DataLength;
            public int Data;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT { public int X, Y; public POINT(Point p) { X = p.X; Y = p.Y; } }

        [StructLayout(LayoutKind.Sequential)]
        public struct SIZE { public int Cx, Cy; public SIZE(Size s) { Cx = s.Width; Cy = s.Height; } }

        [StructLayout(LayoutKind.Sequential)]
        public struct BLENDFUNCTION { public byte BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat; }

        /// <summary>
        /// The fields add up to 40 bytes: three ints, two shorts and six more ints. biSize is
        /// expected to hold that size when the header goes to CreateDIBSection.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct BITMAPINFOHEADER
        {
            public int biSize, biWidth, biHeight;
            public short biPlanes, biBitCount;
            public int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant;
        }

        /// <summary>
        /// cbSize must be set to the struct's 8 bytes before GetLastInputInfo. dwTime is on the
        /// same tick scale as GetTickCount.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct LASTINPUTINFO { public uint cbSize, dwTime; }

        [StructLayout(LayoutKind.Sequential)]
        public struct SYSTEM_POWER_STATUS
        {
            public byte ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
            public int BatteryLifeTime, BatteryFullLifeTime;
        }

        /// <summary>
        /// The callback returns false to stop EnumWindows early. The delegate must stay referenced
        /// until EnumWindows returns.
        /// </summary>
        public delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "FindWindowW", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindow(string cls, string title);
        [DllImport("user32.dll")]
        public static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);
        [DllImport("user32.dll")]
        public static extern bool EnumWindows(EnumWindowsProc proc, IntPtr lParam);
        [DllImport("user32.dll")]
        public static extern bool IsWindowVisible(IntPtr hwnd);
        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
        /// <summary>
        /// Returns the 32-bit style value, which is how the style and extended-style bits above are
        /// read.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
        public static extern int GetWindowLong(IntPtr hwnd, int index);
        [DllImport("user32.dll")]
        public static extern IntPtr GetWindow(IntPtr hwnd, uint cmd);
        [DllImport("user32.dll")]
        public static extern bool IsIconic(IntPtr hwnd);
        [DllImport("user32.dll", EntryPoint = "GetClassNameW", CharSet = CharSet.Unicode)]
        static extern int GetClassName(IntPtr hwnd, StringBuilder name, int max);
        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hwnd, int cmd);
        [DllImport("user32.dll")]
        public static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int w, int h, uint flags);
        [DllImport("user32.dll")]
        public static extern bool SetLayeredWindowAttributes(IntPtr hwnd, uint key, byte alpha, uint flags);
        [DllImport("user32.dll")]
        public static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr dcDst, ref POINT at, ref SIZE size,
            IntPtr dcSrc, ref POINT from, uint key, ref BLENDFUNCTION blend, uint flags);
        /// <summary>
        /// The sign bit of the returned short is set while the key is down, so a negative result
        /// means pressed.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern short GetAsyncKeyState(int key);
        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        public static extern bool PrintWindow(IntPtr hwnd, IntPtr hdc, uint flags);
        [DllImport("user32.dll")]
        public static extern bool GetLastInputInfo(ref LASTINPUTINFO info);
        [DllImport("user32.dll")]
        public static extern IntPtr RegisterPowerSettingNotification(IntPtr recipient, ref Guid setting, int flags);
        [DllImport("user32.dll")]
        public static extern bool UnregisterPowerSettingNotification(IntPtr handle);
        [DllImport("user32.dll")]
        public static extern bool DestroyIcon(IntPtr icon);
        /// <summary>
        /// Private: only ScaleOf turns a rectangle into a monitor.
        /// </summary>
        [DllImport("user32.dll")]
        static extern IntPtr MonitorFromRect(ref RECT rect, uint flags);

        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateCompatibleDC(IntPtr hdc);
        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPINFOHEADER info, uint usage,
            out IntPtr bits, IntPtr section, uint offset);
        [DllImport("gdi32.dll")]
        public static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);
        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr obj);
        [DllImport("gdi32.dll")]
        public static extern bool DeleteDC(IntPtr hdc);

        [DllImport("dwmapi.dll")]
        public static extern int DwmRegisterThumbnail(IntPtr dest, IntPtr source, out IntPtr thumb);
        [DllImport("dwmapi.dll")]
        public static extern int DwmUpdateThumbnailProperties(IntPtr thumb, ref THUMBNAIL props);
        [DllImport("dwmapi.dll")]
        public static extern int DwmUnregisterThumbnail(IntPtr thumb);
        [DllImport("dwmapi.dll")]
        public static extern int DwmFlush();
        [DllImport("dwmapi.dll")]
        public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
        /// <summary>
        /// The two overloads differ only in the out type, so one import reads a RECT and the other
        /// an int. The size argument must match the type being read.
        /// </summary>
        [DllImport("dwmapi.dll")]
        static extern int DwmGetWindowAttribute(IntPtr hwnd, int attr, out RECT value, int size);
        [DllImport("dwmapi.dll")]
        static extern int DwmGetWindowAttribute(IntPtr hwnd, int attr, out int value, int size);

        [DllImport("shell32.dll")]
        public static extern int SHQueryUserNotificationState(out int state);
        /// <summary>
        /// shcore.dll is not present on every Windows version, which is why ScaleOf catches the
        /// load and entry-point failures.
        /// </summary>
        [DllImport("shcore.dll")]
        static extern int GetDpiForMonitor(IntPtr monitor, int type, out uint dpiX, out uint dpiY);
        [DllImport("winmm.dll")]
        static extern uint timeBeginPeriod(uint ms);
        [DllImport("winmm.dll")]
        static extern uint timeEndPeriod(uint ms);
        /// <summary>
        /// Wraps to 0 after 2^32 ms. Differences taken in uint stay right across one wrap.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern uint GetTickCount();
        [DllImport("kernel32.dll")]
        public static extern bool GetSystemPowerStatus(out SYSTEM_POWER_STATUS status);

        public static string ClassOf(IntPtr hwnd)
        {
            // GetClassName returns the count of characters copied and 0 on failure, so a failure
            // gives "". Names longer than 255 characters are cut short.
            var sb = new StringBuilder(256);
            return GetClassName(hwnd, sb, sb.Capacity) > 0 ? sb.ToString() : "";
        }

        // A window the shell keeps out of sight (another virtual desktop, a
        // suspended app) is cloaked; where DWM cannot tell, it is not.
        public static bool IsCloaked(IntPtr hwnd)
        {
            int cloaked;
            // cloaked is read only when the call returns 0 (S_OK). Any error counts as not
            // cloaked.
            return DwmGetWindowAttribute(hwnd, DWMWA_CLOAKED, out cloaked, sizeof(int)) == 0 && cloaked != 0;
        }

        // The visible frame, without the invisible resize borders.
        public static Rectangle FrameOf(IntPtr hwnd, Rectangle rect)
        {
            RECT r;
            // On any error the caller's rectangle comes back unchanged, so the caller passes the
            // plain window rectangle as the fallback.
            return DwmGetWindowAttribute(hwnd, DWMWA_EXTENDED_FRAME_BOUNDS, out r, Marshal.SizeOf(typeof(RECT))) == 0
                ? r.ToRectangle() : rect;
        }

        // The display's effective DPI over 96; 1 where it cannot be read.
        public static float ScaleOf(Rectangle area)
        {
            try
            {
                var r = new RECT(area);
                uint x, y;
                // The nearest-monitor default maps a rectangle lying off every display to the
                // closest display, so a zero handle means the call itself failed.
                IntPtr mon = MonitorFromRect(ref r, 2); // MONITOR_DEFAULTTONEAREST
                // Type 0 asks for the effective DPI, and only the horizontal value is used. At 144
                // DPI the result is 1.5; at 120 DPI it is 1.25.
                if (mon != IntPtr.Zero && GetDpiForMonitor(mon, 0, out x, out y) == 0 && x > 0) return x / 96f;
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
            // Also reached when the monitor lookup or the DPI call fails, or reports an x of 0.
            return 1f;
        }

        // A 1 ms timer resolution while the play runs keeps its short sleeps short.
        public static void FullSpeed(bool on)
        {
            // Each timeEndPeriod(1) undoes one earlier timeBeginPeriod(1). Unbalanced calls leave
            // the system timer resolution raised.
            if (on) timeBeginPeriod(1); else timeEndPeriod(1);
        }
    }
}
