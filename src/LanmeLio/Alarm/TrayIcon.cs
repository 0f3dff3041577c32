using System;
using System.Drawing;
using System.Windows.Forms;
using LanmeLio.Kit;
using BatteryAnalyzer;

namespace LanmeLio.Alarm
{
    // The notification-area icon, driven through Shell_NotifyIcon directly rather than NotifyIcon so it
    // can set its own balloon icon, use the version-4 callbacks and size the icon for the taskbar's DPI.
    // The artwork comes from TrayArt.Create as an icon handle; this class only owns and frees the handles.
    internal sealed class TrayIcon : IDisposable
    {
        public const int CallbackMessage = 0x8051;
        /// <summary>
        /// Registered per session and 0 on failure, which is why HandleMessage checks it is
        /// nonzero.
        /// </summary>
        private static readonly int TaskbarCreated = NativeMethods.RegisterWindowMessage("TaskbarCreated");
        private readonly Form owner;
        /// <summary>
        /// Both handles belong to this instance and are destroyed on replacement or in Dispose.
        /// </summary>
        private IntPtr icon, balloonIcon;
        private bool added, disposed;
        private string tip = string.Empty, iconKey;
        private TrayLook look = TrayLook.NoBattery;
        private int percent;

        public TrayIcon(Form owner)
        {
            this.owner = owner;
            Menu = new ContextMenuStrip();
            Menu.ShowImageMargin = false;
            Menu.Font = new Font("Segoe UI", 9f);
            // An empty message to the owner once the menu closes; it pairs with the
            // SetForegroundWindow call in ShowMenu.
            Menu.Closed += delegate { NativeMethods.PostMessage(owner.Handle, 0, IntPtr.Zero, IntPtr.Zero); };
        }

        public ContextMenuStrip Menu { get; private set; }

        // Fired on the left button (and on its second click of a double-click). Which command that
        // means is decided by the configured preference, not by this class.
        public event Action Activated;
        // Fired when the shown balloon goes away (timed out, was dismissed, or its icon was clicked).
        public event Action BalloonGone;

        public void Set(TrayLook newLook, int newPercent, string tooltip)
        {
            if (disposed) return;
            look = newLook;
            percent = newPercent;
            // szTip holds 128 characters including the terminator.
            string newTip = Fmt.Short(tooltip ?? string.Empty, 127);
            int size = IconSize();
            // The size is part of the key, so a DPI change redraws even if look and percent stay
            // the same, e.g. 80 percent at 24 px versus 32 px.
            string key = newLook + "/" + newPercent + "/" + size;
            bool artChanged = key != iconKey;
            // Nothing changed and the icon is showing: no shell call at all.
            if (!artChanged && newTip == tip && added) return;
            tip = newTip;
            if (artChanged)
            {
                IntPtr old = icon;
                icon = TrayArt.Create(size, newLook, newPercent);
                iconKey = key;
                // The new icon goes to the shell before the old handle is destroyed, so the shell
                // never holds a freed handle.
                Apply();
                if (old != IntPtr.Zero) NativeMethods.DestroyIcon(old);
            }
            else Apply();
        }

        // Repaint at the current size (DPI or theme changed underneath us).
        public void Refresh()
        {
            // Clearing the key forces new art even at an unchanged size.
            iconKey = null;
            Set(look, percent, tip);
        }

        private NativeMethods.NOTIFYICONDATA Data()
        {
            return new NativeMethods.NOTIFYICONDATA
            {
                cbSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(NativeMethods.NOTIFYICONDATA)),
                hWnd = owner.Handle, uID = 1,
                szTip = string.Empty, szInfo = string.Empty, szInfoTitle = string.Empty,
            };
        }

        private void Apply()
        {
            NativeMethods.NOTIFYICONDATA d = Data();
            d.uFlags = NativeMethods.NIF_MESSAGE | NativeMethods.NIF_ICON | NativeMethods.NIF_TIP | 0x80;   // NIF_SHOWTIP
            d.uCallbackMessage = CallbackMessage;
            d.hIcon = icon;
            d.szTip = tip;
            // If the modify fails, for example because the icon vanished, fall back to adding it
            // again.
            if (added && NativeMethods.Shell_NotifyIcon(NativeMethods.NIM_MODIFY, ref d)) return;
            added = NativeMethods.Shell_NotifyIcon(NativeMethods.NIM_ADD, ref d);
            if (added)
            {
                // Set after every successful add, since a re-added icon starts at the old version;
                // HandleMessage decodes the version-4 callback layout.
                d.uVersion = 4;   // NOTIFYICON_VERSION_4
                NativeMethods.Shell_NotifyIcon(NativeMethods.NIM_SETVERSION, ref d);
            }
        }

        public void ShowBalloon(string title, string text, bool silent)
        {
            if (disposed) return;
            if (!added) Apply();
            NativeMethods.NOTIFYICONDATA d = Data();
            d.uFlags = NativeMethods.NIF_INFO;
            d.szInfoTitle = Fmt.Short(title ?? string.Empty, 63);
            // Empty text would tear the balloon down, so a single space stands in; title and text
            // are cut to the 64- and 256-character fields.
            d.szInfo = Fmt.Short(string.IsNullOrEmpty(text) ? " " : text, 255);
            d.dwInfoFlags = 0x04 | 0x20 | (silent ? 0x10 : 0);   // NIIF_USER | NIIF_LARGE_ICON, NIIF_NOSOUND
            d.hBalloonIcon = BalloonIcon();
            NativeMethods.Shell_NotifyIcon(NativeMethods.NIM_MODIFY, ref d);
        }

        public void HideBalloon()
        {
            if (disposed || !added) return;
            NativeMethods.NOTIFYICONDATA d = Data();
            d.uFlags = NativeMethods.NIF_INFO;   // empty text = tear the balloon down
            NativeMethods.Shell_NotifyIcon(NativeMethods.NIM_MODIFY, ref d);
        }

        public bool HandleMessage(ref Message m)
        {
            if (disposed) return false;
            if (m.Msg == TaskbarCreated && TaskbarCreated != 0)
            {
                // Explorer restarted and took the notification area with it.
                added = false;
                Refresh();
                return false;
            }
            if (m.Msg != CallbackMessage) return false;
            // With version 4 the event is in the low word of lParam and the anchor point is in
            // wParam.
            int ev = (int)(m.LParam.ToInt64() & 0xFFFF);
            long wp = m.WParam.ToInt64();
            switch (ev)
            {
                case 0x0203:   // WM_LBUTTONDBLCLK
                case NativeMethods.NIN_KEYSELECT:
                case NativeMethods.NIN_SELECT:
                    if (Activated != null) Activated();
                    break;
                case NativeMethods.WM_CONTEXTMENU:
                    // The short casts keep negative coordinates on monitors left of or above the
                    // primary one.
                    ShowMenu(new Point((short)(wp & 0xFFFF), (short)((wp >> 16) & 0xFFFF)));
                    break;
                case NativeMethods.NIN_BALLOONUSERCLICK:
                    if (BalloonGone != null) BalloonGone();
                    // A click on the balloon both ends it and counts as activation.
                    if (Activated != null) Activated();
                    break;
                case NativeMethods.NIN_BALLOONTIMEOUT:
                case NativeMethods.NIN_BALLOONHIDE:
                    if (BalloonGone != null) BalloonGone();
                    break;
                default:
                    // Balloon shown, mouse moves and the like need nothing.
                    break;
            }
            m.Result = IntPtr.Zero;
            return true;
        }

        private void ShowMenu(Point p)
        {
            // A zero point is taken as no position given.
            if (p.X == 0 && p.Y == 0) p = Cursor.Position;
            // Open away from the nearest screen edges: above the point in the lower half of the
            // screen, below it in the upper half, and leftward on the right half.
            Screen s = Screen.FromPoint(p);
            bool below = p.Y > s.Bounds.Top + s.Bounds.Height / 2;
            bool right = p.X > s.Bounds.Left + s.Bounds.Width / 2;
            ToolStripDropDownDirection d = below
                ? (right ? ToolStripDropDownDirection.AboveLeft : ToolStripDropDownDirection.AboveRight)
                : (right ? ToolStripDropDownDirection.BelowLeft : ToolStripDropDownDirection.BelowRight);
            NativeMethods.SetForegroundWindow(owner.Handle);   // or the menu won't dismiss itself
            Menu.Show(p, d);
        }

        // The taskbar's DPI, which the notification-area icon has to match; the system DPI when the
        // taskbar can't be asked, and 96 where these calls don't exist.
        private static int TrayDpi()
        {
            try
            {
                IntPtr tray = NativeMethods.FindWindow("Shell_TrayWnd", null);
                // GetDpiForWindow returns 0 when it fails, which falls through to the system DPI.
                uint dpi = tray != IntPtr.Zero ? NativeMethods.GetDpiForWindow(tray) : 0;
                if (dpi == 0) dpi = NativeMethods.GetDpiForSystem();
                return dpi > 0 ? (int)dpi : 96;
            }
            catch (EntryPointNotFoundException) { return 96; }
        }

        private static int IconSize()
        {
            int dpi = TrayDpi();
            try
            {
                int cm = NativeMethods.GetSystemMetricsForDpi(NativeMethods.SM_CXSMICON, (uint)dpi);
                if (cm > 0) return cm;
            }
            catch (EntryPointNotFoundException) { }
            // At 144 DPI this gives 16 × 144 / 96 = 24 px.
            return (int)Math.Round(16 * dpi / 96.0);
        }

        private IntPtr BalloonIcon()
        {
            if (balloonIcon != IntPtr.Zero) return balloonIcon;
            int size = 32;   // a large balloon icon is SM_CXICON-sized
            try { int cm = NativeMethods.GetSystemMetricsForDpi(11 /* SM_CXICON */, (uint)TrayDpi()); if (cm > 0) size = cm; }
            catch (EntryPointNotFoundException) { }
            // GetHicon makes a handle independent of the bitmap; it is kept and reused until
            // Dispose.
            using (Bitmap b = Ui.MarkBitmap(MarkStyle.Alarm, size)) balloonIcon = b.GetHicon();
            return balloonIcon;
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            if (added)
            {
                NativeMethods.NOTIFYICONDATA d = Data();
                NativeMethods.Shell_NotifyIcon(NativeMethods.NIM_DELETE, ref d);
                added = false;
            }
            if (icon != IntPtr.Zero) NativeMethods.DestroyIcon(icon);
            if (balloonIcon != IntPtr.Zero) NativeMethods.DestroyIcon(balloonIcon);
            icon = balloonIcon = IntPtr.Zero;
            Menu.Dispose();
        }
    }
}
