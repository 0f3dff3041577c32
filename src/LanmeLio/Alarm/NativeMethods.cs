/*
 * Declares the Win32 functions, constants and NOTIFYICONDATA layout used for the tray icon, power
 * notifications, sounds, DPI and window placement, plus small wrappers around some of the calls.
 * The constants carry Windows' numeric values, so they must match the system headers exactly.
 * DpiAt catches a missing DLL or entry point and falls back to 96. UserNotificationState and
 * RoundCorners treat a failed call as a default instead of reporting it.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace LanmeLio.Alarm
{
    // The Win32 calls the Alarm makes, with Windows' own names and values, and the few helpers that
    // wrap them. Off Windows the exe's .config maps these DLL names to the stand-in in stubs/winapi.
    internal static class NativeMethods
    {
        public const int WM_SETTINGCHANGE = 0x001A;
        public const int WM_MOUSEACTIVATE = 0x0021;
        public const int WM_CONTEXTMENU = 0x007B;
        public const int WM_DISPLAYCHANGE = 0x007E;
        public const int WM_POWERBROADCAST = 0x0218;
        public const int WM_DPICHANGED = 0x02E0;
        /// <summary>
        /// Returned from WM_MOUSEACTIVATE so that a click doesn't activate the window.
        /// </summary>
        public const int MA_NOACTIVATE = 3;

        /// <summary>
        /// These PBT_ codes arrive as the wParam of WM_POWERBROADCAST. For PBT_POWERSETTINGCHANGE,
        /// the lParam points at the setting's data, which is sent only for GUIDs registered with
        /// RegisterPowerSettingNotification.
        /// </summary>
        public const int PBT_APMSUSPEND = 0x0004;
        public const int PBT_APMRESUMESUSPEND = 0x0007;
        public const int PBT_APMPOWERSTATUSCHANGE = 0x000A;
        public const int PBT_APMRESUMEAUTOMATIC = 0x0012;
        public const int PBT_POWERSETTINGCHANGE = 0x8013;
        /// <summary>
        /// Tells RegisterPowerSettingNotification that the recipient is a window handle, so
        /// notifications arrive as WM_POWERBROADCAST messages.
        /// </summary>
        public const int DEVICE_NOTIFY_WINDOW_HANDLE = 0;
        public static readonly Guid GUID_BATTERY_PERCENTAGE_REMAINING = new Guid("a7ad8041-b45a-4cae-87a3-eecbb468a9e1");
        public static readonly Guid GUID_ACDC_POWER_SOURCE = new Guid("5d3e9a59-e9d5-4b00-a6bd-ff34ff516548");

        /// <summary>
        /// These are Shell_NotifyIcon operations; NIM_SETVERSION reads uVersion to choose which
        /// callback messages the icon sends.
        /// </summary>
        public const int NIM_ADD = 0, NIM_MODIFY = 1, NIM_DELETE = 2, NIM_SETVERSION = 4;
        /// <summary>
        /// These uFlags bits say which NOTIFYICONDATA fields a call uses; a field whose flag is not
        /// set is ignored.
        /// </summary>
        public const int NIF_MESSAGE = 0x01, NIF_ICON = 0x02, NIF_TIP = 0x04, NIF_INFO = 0x10;
        public const int NIN_SELECT = 0x0400, NIN_KEYSELECT = 0x0401;
        public const int NIN_BALLOONHIDE = 0x0403, NIN_BALLOONTIMEOUT = 0x0404, NIN_BALLOONUSERCLICK = 0x0405;

        /// <summary>
        /// The values SHQueryUserNotificationState reports, and so the values UserNotificationState
        /// returns.
        /// </summary>
        public const int QUNS_BUSY = 2, QUNS_RUNNING_D3D_FULL_SCREEN = 3, QUNS_PRESENTATION_MODE = 4,
            QUNS_ACCEPTS_NOTIFICATIONS = 5, QUNS_QUIET_TIME = 6, QUNS_APP = 7;

        /// <summary>
        /// With SND_MEMORY, the sound argument points at a whole WAV image in memory, and with
        /// SND_ASYNC that memory must stay valid until playback ends. SND_NODEFAULT keeps the
        /// default sound from playing when the requested one can't be found.
        /// </summary>
        public const uint SND_ASYNC = 0x0001, SND_NODEFAULT = 0x0002, SND_MEMORY = 0x0004, SND_ALIAS = 0x00010000;

        public const int WS_EX_TOPMOST = 0x00000008, WS_EX_TOOLWINDOW = 0x00000080, WS_EX_NOACTIVATE = 0x08000000;
        public const int CS_DROPSHADOW = 0x00020000;
        public const int SM_CXSMICON = 49;
        /// <summary>
        /// The error GetCurrentPackageFullName returns when the process runs without package
        /// identity.
        /// </summary>
        public const int APPMODEL_ERROR_NO_PACKAGE = 15700;

        /// <summary>
        /// Field order, types and ByValTStr sizes mirror the native struct, so reordering or
        /// resizing them breaks Shell_NotifyIcon; cbSize must be set to the marshalled size before
        /// each call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct NOTIFYICONDATA
        {
            public int cbSize;
            public IntPtr hWnd;
            public int uID;
            public int uFlags;
            public int uCallbackMessage;
            public IntPtr hIcon;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
            public int dwState;
            public int dwStateMask;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
            public int uVersion;   // shares its place with uTimeout
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
            public int dwInfoFlags;
            public Guid guidItem;
            public IntPtr hBalloonIcon;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT { public int X, Y; }

        /// <summary>
        /// Returns the same message number for the same string in every process, or 0 on failure.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int RegisterWindowMessage(string lpString);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")]
        public static extern int GetWindowThreadProcessId(IntPtr hWnd, out int processId);
        /// <summary>
        /// Lets the given process take the foreground, which a process that isn't in the foreground
        /// can't otherwise do.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool AllowSetForegroundWindow(int processId);
        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);
        /// <summary>
        /// The returned handle must later go to UnregisterPowerSettingNotification; zero means the
        /// registration failed.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr RegisterPowerSettingNotification(IntPtr hRecipient, ref Guid powerSettingGuid, int flags);
        [DllImport("user32.dll")]
        public static extern bool UnregisterPowerSettingNotification(IntPtr handle);
        [DllImport("user32.dll")]
        public static extern bool DestroyIcon(IntPtr hIcon);
        [DllImport("user32.dll")]
        public static extern uint GetDpiForWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        public static extern uint GetDpiForSystem();
        [DllImport("user32.dll")]
        public static extern int GetSystemMetricsForDpi(int index, uint dpi);
        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromPoint(POINT pt, int flags);
        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, int flags);

        /// <summary>
        /// Passing -1 for both sizes asks Windows to trim the process's working set.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern bool SetProcessWorkingSetSize(IntPtr process, IntPtr minimumSize, IntPtr maximumSize);
        /// <summary>
        /// Called with a length of 0, it reports the length it needs, or returns
        /// APPMODEL_ERROR_NO_PACKAGE when there is no package.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetCurrentPackageFullName(ref int packageFullNameLength, StringBuilder packageFullName);

        [DllImport("shell32.dll", EntryPoint = "Shell_NotifyIconW")]
        public static extern bool Shell_NotifyIcon(int message, ref NOTIFYICONDATA data);
        [DllImport("shell32.dll")]
        private static extern int SHQueryUserNotificationState(out int state);

        /// <summary>
        /// There are two imports of PlaySoundW: one passes an alias name as a string, the other
        /// passes a pointer to sound data for SND_MEMORY.
        /// </summary>
        [DllImport("winmm.dll", EntryPoint = "PlaySoundW", CharSet = CharSet.Unicode)]
        public static extern bool PlaySoundAlias(string sound, IntPtr module, uint flags);
        [DllImport("winmm.dll", EntryPoint = "PlaySoundW")]
        public static extern bool PlaySoundMemory(IntPtr sound, IntPtr module, uint flags);

        [DllImport("shcore.dll")]
        private static extern int GetDpiForMonitor(IntPtr monitor, int dpiType, out uint dpiX, out uint dpiY);
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hWnd, int attribute, ref int value, int size);

        // What the user is doing (QUNS_*); a failed query counts as accepting notifications.
        public static int UserNotificationState()
        {
            int state;
            // Zero is S_OK; any other result falls back to QUNS_ACCEPTS_NOTIFICATIONS.
            return SHQueryUserNotificationState(out state) == 0 ? state : QUNS_ACCEPTS_NOTIFICATIONS;
        }

        // The effective DPI of the monitor nearest the point; 96 where shcore or the call is missing
        // (before Windows 8.1) or it fails.
        public static int DpiAt(int x, int y)
        {
            try
            {
                IntPtr mon = MonitorFromPoint(new POINT { X = x, Y = y }, 2);   // MONITOR_DEFAULTTONEAREST
                uint dx, dy;
                // Type 0 asks for the effective DPI, and the dx > 0 check keeps a zero reading
                // from being returned.
                if (GetDpiForMonitor(mon, 0, out dx, out dy) == 0 && dx > 0) return (int)dx;   // MDT_EFFECTIVE_DPI
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
            // 96 is the DPI at 100% scaling.
            return 96;
        }

        // Windows 11's rounded corners for a borderless window; earlier versions refuse the
        // attribute and keep square corners.
        public static void RoundCorners(IntPtr hWnd)
        {
            int round = 2;   // DWMWCP_ROUND
            // The HRESULT is ignored: where the attribute is refused, the corners simply stay
            // square.
            DwmSetWindowAttribute(hWnd, 33 /* DWMWA_WINDOW_CORNER_PREFERENCE */, ref round, sizeof(int));
        }

        // Top of the topmost band, without moving, sizing or activating the window.
        public static void SetWindowPosTopmost(IntPtr hWnd)
        {
            // The flags keep the current position, size and activation, so only the z-order
            // changes.
            SetWindowPos(hWnd, new IntPtr(-1) /* HWND_TOPMOST */, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0010);   // SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE
        }
    }
}
