/*
 * Holds the shared look and small helpers of the windows. Theme builds one set of pixel-sized
 * fonts for a DPI, and S and F scale 96-DPI lengths to it. Palette gives fixed colours and maps
 * each Tone to a fill, a text colour, a pale background and a border. Native asks user32 for the
 * scroll bar width at a given DPI. Txt formats clock times, durations and watts with the invariant
 * culture. Links opens a URL and tells the person when that fails, and SiteLinks builds addresses
 * on the site with a query made from a dictionary.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Text;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    /// <summary>The fonts and the scale for one DPI. Sizes are given in 96-DPI units.</summary>
    internal sealed class Theme : IDisposable
    {
        /// <summary>
        /// The installed family names are read once, when the type is first used. This field is
        /// declared before Family and IconFamily, so the static initializers fill it first and both
        /// can search it.
        /// </summary>
        private static readonly string[] Installed = new InstalledFontCollection().Families.Select(f => f.Name).ToArray();
        // The layouts are made for Segoe UI; where it is missing, a sans serif of like widths.
        private static readonly string Family = new[] { "Segoe UI", "Arial", "Liberation Sans", "Nimbus Sans" }.FirstOrDefault(n => Installed.Contains(n))
            ?? FontFamily.GenericSansSerif.Name;
        /// <summary>
        /// Stays null when neither icon font is installed; the constructor then leaves Icons null.
        /// </summary>
        private static readonly string IconFamily = new[] { "Segoe Fluent Icons", "Segoe MDL2 Assets" }.FirstOrDefault(n => Installed.Contains(n));

        public Theme(int dpi)
        {
            // Dpi must be set before any font is made, because Make and F read it; at 144 DPI,
            // Body's 14 becomes a 21-pixel font.
            Dpi = dpi;
            Body = Make(14, FontStyle.Regular);
            BodyBold = Make(14, FontStyle.Bold);
            Small = Make(12.5, FontStyle.Regular);
            SmallBold = Make(12.5, FontStyle.Bold);
            Label = Make(11.5, FontStyle.Bold);
            CardTitle = Make(16.5, FontStyle.Bold);
            Big = Make(26, FontStyle.Bold);
            Huge = Make(54, FontStyle.Bold);
            // Without an icon font, Icons stays null. Callers must check it, and Dispose skips it.
            if (IconFamily != null) Icons = new Font(IconFamily, F(14), FontStyle.Regular, GraphicsUnit.Pixel);
        }

        public int Dpi { get; private set; }
        public Font Body { get; private set; }
        public Font BodyBold { get; private set; }
        public Font Small { get; private set; }
        public Font SmallBold { get; private set; }
        /// <summary>The capitals of section labels such as "BATTERY NOW".</summary>
        public Font Label { get; private set; }
        public Font CardTitle { get; private set; }
        public Font Big { get; private set; }
        public Font Huge { get; private set; }
        /// <summary>The icon font for the Glyphs code points; null where none is installed.</summary>
        public Font Icons { get; private set; }

        /// <summary>
        /// The int product is divided as a double and rounded half to even; S(22) at 120 DPI is
        /// 27.5, which rounds to 28.
        /// </summary>
        public int S(int v) { return (int)Math.Round(v * Dpi / 96.0); }
        /// <summary>
        /// Keeps the fraction, for font sizes given in pixels.
        /// </summary>
        public float F(double v) { return (float)(v * Dpi / 96.0); }

        private Font Make(double px, FontStyle style) { return new Font(Family, F(px), style, GraphicsUnit.Pixel); }

        public void Dispose()
        {
            // Every font of this theme is freed, so a control still painting with this Theme must
            // have been given another one first.
            foreach (var f in new[] { Body, BodyBold, Small, SmallBold, Label, CardTitle, Big, Huge, Icons })
                if (f != null) f.Dispose();
        }
    }

    internal static class Palette
    {
        public static readonly Color Page = Color.FromArgb(243, 245, 248);
        public static readonly Color Card = Color.White;
        public static readonly Color Text = Color.FromArgb(17, 24, 39);
        public static readonly Color Muted = Color.FromArgb(75, 85, 99);
        public static readonly Color Faint = Color.FromArgb(134, 142, 156);
        public static readonly Color Border = Color.FromArgb(221, 226, 233);
        public static readonly Color Track = Color.FromArgb(234, 237, 242);
        public static readonly Color Green = Color.FromArgb(22, 163, 74);
        public static readonly Color GreenSoft = Color.FromArgb(225, 246, 232);
        public static readonly Color GreenLine = Color.FromArgb(150, 214, 172);
        public static readonly Color Amber = Color.FromArgb(217, 119, 6);
        public static readonly Color Red = Color.FromArgb(220, 38, 38);
        public static readonly Color Indigo = Color.FromArgb(79, 70, 229);
        public static readonly Color IndigoSoft = Color.FromArgb(238, 240, 255);
        public static readonly Color GreySoft = Color.FromArgb(244, 246, 249);

        /// <summary>The tone's full colour: fills, bars, accents.</summary>
        public static Color Of(Tone t)
        {
            switch (t)
            {
                case Tone.Good: return Green;
                case Tone.Warn: return Amber;
                case Tone.Bad: return Red;
                case Tone.Info: return Indigo;
                // Any other tone gets a slate grey.
                default: return Color.FromArgb(100, 116, 139);
            }
        }

        /// <summary>The tone's text colour, dark enough to read on white and on Soft.</summary>
        public static Color Ink(Tone t)
        {
            switch (t)
            {
                case Tone.Good: return Color.FromArgb(21, 128, 61);
                case Tone.Warn: return Color.FromArgb(180, 83, 9);
                case Tone.Bad: return Color.FromArgb(185, 28, 28);
                case Tone.Info: return Color.FromArgb(67, 56, 202);
                default: return Color.FromArgb(71, 85, 105);
            }
        }

        /// <summary>The tone's pale background.</summary>
        public static Color Soft(Tone t)
        {
            switch (t)
            {
                case Tone.Good: return GreenSoft;
                case Tone.Warn: return Color.FromArgb(255, 246, 229);
                case Tone.Bad: return Color.FromArgb(254, 237, 237);
                case Tone.Info: return IndigoSoft;
                default: return GreySoft;
            }
        }

        /// <summary>The tone's border on a Soft background.</summary>
        public static Color Line(Tone t)
        {
            switch (t)
            {
                case Tone.Good: return GreenLine;
                case Tone.Warn: return Color.FromArgb(246, 205, 140);
                case Tone.Bad: return Color.FromArgb(248, 170, 170);
                case Tone.Info: return Color.FromArgb(199, 205, 250);
                default: return Border;
            }
        }
    }

    /// <summary>Which mark Ui.Mark draws.</summary>
    internal enum MarkStyle { Alarm }

    internal static class Native
    {
        [DllImport("user32.dll")]
        private static extern int GetSystemMetricsForDpi(int index, uint dpi);

        /// <summary>The width of a vertical scroll bar at this DPI.</summary>
        public static int ScrollBarWidth(int dpi)
        {
            try
            {
                // Index 2 is SM_CXVSCROLL. A result of 0 or less falls through to the estimate
                // below.
                int w = GetSystemMetricsForDpi(2 /* SM_CXVSCROLL */, (uint)dpi);
                if (w > 0) return w;
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
            // Used where the call is missing or gives no width: the system's width is scaled as if
            // it were in 96-DPI units, so 17 at 144 DPI is 25.5, which rounds to 26.
            return (int)Math.Round(SystemInformation.VerticalScrollBarWidth * dpi / 96.0);
        }
    }

    /// <summary>Times, durations and rates as the windows show them.</summary>
    internal static class Txt
    {
        public static string Clock(DateTime t) { return t.ToString("HH:mm", CultureInfo.InvariantCulture); }

        /// <summary>Minutes after midnight as HH:mm; 1320 is "22:00".</summary>
        public static string ClockMinutes(int minutes)
        {
            // The second modulo brings negative input into range: -60 gives -60 + 1440 = 1380,
            // shown as "23:00", and 1500 wraps to 60, shown as "01:00".
            int m = ((minutes % 1440) + 1440) % 1440;
            return (m / 60).ToString("00", CultureInfo.InvariantCulture) + ":" + (m % 60).ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>A time estimate: "about 5 min", "about 2 h 10 min", "more than a day".</summary>
        public static string About(double minutes)
        {
            // The day limit is checked first, so 1440 or more never reaches Minutes; 0.5 gives
            // "less than a minute".
            if (minutes >= 24 * 60) return "more than a day";
            if (minutes < 1) return "less than a minute";
            return "about " + Minutes(minutes);
        }

        /// <summary>A duration: "0 min", "45 min", "3 h 20 min", "14 h".</summary>
        public static string Minutes(double minutes)
        {
            // Negatives become 0, then the value is rounded half to even. So 59.6 becomes 60 and
            // shows as "1 h", 200 gives "3 h 20 min", and 840 gives "14 h".
            int m = (int)Math.Round(Math.Max(0, minutes));
            if (m < 60) return m + " min";
            return m / 60 + " h" + (m % 60 != 0 ? " " + m % 60 + " min" : string.Empty);
        }

        /// <summary>A power rate without its sign (the label says which way): "12.5 W".</summary>
        public static string Watts(double watts)
        {
            // The sign is dropped, so -12.46 and 12.46 both give "12.5 W".
            return Math.Abs(watts).ToString("0.0", CultureInfo.InvariantCulture) + " W";
        }
    }

    internal static class Links
    {
        /// <summary>Opens the URL in the browser; a failure is told to the person and logged.</summary>
        public static void Open(IWin32Window owner, string url)
        {
            try
            {
                // The using disposes the returned Process handle at once, and it also accepts a
                // null result without throwing.
                using (Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })) { }
            }
            catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException || ex is System.IO.FileNotFoundException)
            {
                // Only the three listed exception types are caught and reach this point. The
                // message repeats the URL so the person can open it by hand.
                KitProgram.LogError(ex);
                MessageBox.Show(owner, "The link couldn't be opened. You can open it in your browser:\n\n" + url,
                    AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }

    /// <summary>Addresses on the maker's site.</summary>
    internal static class SiteLinks
    {
        public const string Site = "https://lanmelio.com";

        /// <summary>The page's address with the arguments as its query, in their order.</summary>
        public static string Go(string page, Dictionary<string, string> args = null)
        {
            var sb = new StringBuilder(Site).Append('/').Append(page.TrimStart('/'));
            char sep = '?';
            if (args != null)
                foreach (var kv in args)
                {
                    // Pairs with a null or empty value are skipped, so sep stays '?' until the
                    // first kept pair. With maker "X Y" and an empty model, the result ends
                    // "?maker=X%20Y".
                    if (string.IsNullOrEmpty(kv.Value)) continue;
                    sb.Append(sep).Append(Uri.EscapeDataString(kv.Key)).Append('=').Append(Uri.EscapeDataString(kv.Value));
                    sep = '&';
                }
            return sb.ToString();
        }

        public static Dictionary<string, string> Query(string key, string value)
        {
            return new Dictionary<string, string> { { key, value } };
        }

        /// <summary>The laptop's maker and model, where known.</summary>
        public static Dictionary<string, string> Machine(LanmeLio.Alarm.MachineInfo m)
        {
            var d = new Dictionary<string, string>();
            // A null machine gives an empty dictionary, so Go adds no query.
            if (m == null) return d;
            // Trim runs only after the emptiness check, so a maker of only spaces is stored as an
            // empty value, which Go then leaves out.
            if (!string.IsNullOrEmpty(m.Manufacturer)) d["maker"] = m.Manufacturer.Trim();
            if (!string.IsNullOrEmpty(m.Model)) d["model"] = m.Model.Trim();
            return d;
        }
    }
}
