using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace BatteryAnalyzer
{
    // ------------------------------------------------------------------
    // Glyphs: the characters emitted into the text reports and charts.
    // ------------------------------------------------------------------
    internal static class Glyph
    {
        /// <summary>Filled cell of the ASCII bar charts ("render") and of the
        /// text-report history bars.</summary>
        public const char Block = '█';

        /// <summary>Unfilled cell of the ASCII bar charts.</summary>
        public const char Shade = '░';

        public const char HLine   = '─';
        public const char VLine   = '│';
        public const char Corner  = '└';
        public const char AxisTick = '┤';

        /// <summary>Empty-history placeholder in the text report ("no data yet").</summary>
        public const char Dot = '·';

        /// <summary>Separator between "current → design" sizes in text and JSON.</summary>
        public const string Arrow = "→";

        /// <summary>Unknown-value placeholder in text and HTML.</summary>
        public const string EmDash = "—";

        /// <summary>Title separator: "LanmeLio · Battery Health Report".</summary>
        public const string Middot = "·";

        /// <summary>Unicode block elements for the sparklines. Index 0 is a
        /// space and 1..8 are the "lower N/8 blocks" ramp.</summary>
        public static readonly char[] Eighths = {
            ' ', '▁', '▂', '▃', '▄', '▅', '▆', '▇', '█'
        };

    }

    // ------------------------------------------------------------------
    // Small display helpers.
    // ------------------------------------------------------------------
    internal static class Fmt
    {
        public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Average Gregorian month in days.</summary>
        public const double DaysPerMonth = 30.436875;

        public static string F(string format, params object[] args)
            => string.Format(Inv, format, args);

        /// <summary>Milliwatt-hours rendered in the unit people actually read on a laptop.</summary>
        public static string Wh(long mWh) => F("{0:0.00} Wh", mWh / 1000.0);
        public static string WattHours(double wh) => F("{0:0.00} Wh", wh);
        /// <summary>Cuts text to at most max characters, ending a cut one with "…".</summary>
        public static string Short(string text, int max)
            => text.Length <= max ? text : text.Substring(0, max - 1) + "\u2026";
        /// <summary>
        /// The invariant N0 format groups with commas: 45250 gives "45,250 mWh".
        /// </summary>
        public static string MWh(long mWh)  => F("{0:N0} mWh", mWh);
        public static string Pct(double value) => F("{0:0.0}%", value);
        public static string Watts(double w) => F("{0:0.0} W", w);
        public static string Volts(double v) => F("{0:0.00} V", v);

        /// <summary>Runtime minutes to a human span. Non-finite or negative
        /// input is reported as unavailable instead of silently becoming 0.</summary>
        public static string Duration(double minutes)
        {
            if (double.IsNaN(minutes) || double.IsInfinity(minutes) || minutes < 0d) return "n/a";
            // Rounds half away from zero: 125.5 gives 126, shown as "2 h 6 min"; 59.4 gives "59
            // min".
            long total = (long)Math.Round(minutes, MidpointRounding.AwayFromZero);
            long h = total / 60, m = total % 60;
            return h == 0 ? F("{0} min", m) : F("{0} h {1} min", h, m);
        }

        /// <summary>Whole months, rounded; under one reads as "less than a month".</summary>
        public static string Months(double months)
        {
            // Negative input also reads as "less than a month". For example, 1.5 gives "2 months".
            int total = (int)Math.Round(months, MidpointRounding.AwayFromZero);
            if (total < 1) return "less than a month";
            return total == 1 ? "1 month" : F("{0} months", total);
        }

        public static string MonthYear(DateTime d) => d.ToString("MMM yyyy", Inv);
        public static string Date(DateTime d) => d.ToString("yyyy-MM-dd", Inv);
        public static string DateTimeText(DateTime d) => d.ToString("yyyy-MM-dd HH:mm", Inv);
        public static string Iso(DateTime d) => d.ToString("yyyy-MM-dd'T'HH:mm:ss", Inv);
        public static string IsoWithOffset(DateTime d) => d.ToString("yyyy-MM-dd'T'HH:mm:sszzz", Inv);
        public static string Number(double value, string format) => value.ToString(format, Inv);

        /// <summary>Chemistry code to prose. Unknown codes are data, not a guess.</summary>
        public static string ChemistryName(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return null;
            // Separators are stripped before matching, so "Li-ion", "li ion" and "LI_ION" all
            // match "LIION".
            string s = code.Trim().ToUpperInvariant().Replace("-", "").Replace(" ", "").Replace("_", "");
            switch (s)
            {
                case "LIP": case "LIPO": case "LIPOLY": case "LIPOLYMER": case "LITHIUMPOLYMER":
                    return "Lithium polymer";
                case "LION": case "LIION": case "LII": case "LI": case "LITHIUMION":
                    return "Lithium-ion";
                case "LIFEPO4": case "LIFE": case "LITHIUMIRONPHOSPHATE":
                    return "Lithium iron phosphate";
                case "NIMH": case "NICKELMETALHYDRIDE":
                    return "Nickel-metal hydride";
                case "NICD": case "NICKELCADMIUM":
                    return "Nickel-cadmium";
                case "PBAC": case "LEADACID":
                    return "Lead-acid";
                case "ZNAR": case "ZINCAIR":
                    return "Zinc-air";
                default:
                    return null;
            }
        }

        /// <summary>Public code first, prose second for non-self-evident codes only, e.g. "LIP (lithium polymer)" — never merged as a false chemistry.</summary>
        public static string ChemistryText(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return null;
            string prose = ChemistryName(code);
            if (prose == null) return code.Trim();
            string c = code.Trim();
            // Prose is appended only when it adds something. "LIPO" gives "LIPO (lithium
            // polymer)", while "Lithium-ion" stays "Lithium-ion".
            return LettersOnly(prose) == LettersOnly(c) ? c : c + " (" + prose.ToLowerInvariant() + ")";
        }

        private static string LettersOnly(string s)
        {
            var sb = new StringBuilder(s.Length);
            foreach (var ch in s) if (char.IsLetterOrDigit(ch)) sb.Append(char.ToLowerInvariant(ch));
            return sb.ToString();
        }

        public static string FormatName(string format) => format switch
        {
            "powercfg-xml"  => "powercfg battery report, XML",
            "powercfg-html" => "powercfg battery report, HTML",
            "powercfg-text" => "powercfg battery report, text",
            "upower"        => "Linux upower",
            "macos"         => "macOS system_profiler",
            "wmi"           => "WMI",
            "wmi+powercfg-xml" => "WMI + powercfg battery report",
            _ => format ?? "unknown",
        };

        /// <summary>First non-empty, non-whitespace value in order; null if none.</summary>
        public static string FirstNonEmpty(params string[] values)
        {
            foreach (string v in values)
                if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
            return null;
        }

        /// <summary>
        /// Bound and sanitize a string that came from an untrusted environment
        /// before it reaches any report, HTML or terminal sink. Every C0 control
        /// character (including TAB, CR, LF, ESC) and DEL/C1 becomes a space so
        /// a malformed or hostile battery string (an ESC ANSI sequence, a fake
        /// line, an oversized name) cannot change terminal color, move the
        /// cursor, or forge log lines. Returns null when s is null or blank.
        /// </summary>
        public static string SafeText(string s, int maxLength)
        {
            if (s == null) return null;
            var sb = new StringBuilder(Math.Min(s.Length, maxLength));
            foreach (char c in s)
            {
                // The cap applies before trimming, so the result can be shorter than maxLength.
                if (sb.Length >= maxLength) break;
                // C0 controls, DEL, and C1 controls.
                if (c < 0x20 || (c >= 0x7f && c <= 0x9f)) sb.Append(' ');
                else sb.Append(c);
            }
            string t = sb.ToString().Trim();
            // Blank input and input made only of control characters both yield null, which callers
            // use with ??.
            return t.Length == 0 ? null : t;
        }

        /// <summary>
        /// Greedy word wrap that packs as many whole words as fit on each line,
        /// measured in characters. A word longer than the width gets a line of
        /// its own and is NEVER split, so a long serial number stays on one line.
        /// </summary>
        public static List<string> Wrap(string text, int width)
        {
            var lines = new List<string>();
            if (string.IsNullOrEmpty(text)) return lines;
            var cur = new StringBuilder();
            // Only spaces split words, and runs of spaces collapse. Tabs and newlines stay inside
            // words.
            foreach (string word in text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // For example, with width 10, "ab cdefghijklmno x" gives "ab", "cdefghijklmno",
                // "x". A width of 0 or less puts every word on its own line.
                if (cur.Length > 0 && cur.Length + 1 + word.Length > width)
                {
                    lines.Add(cur.ToString());
                    cur.Length = 0;
                }
                if (cur.Length > 0) cur.Append(' ');
                cur.Append(word);
            }
            if (cur.Length > 0) lines.Add(cur.ToString());
            return lines;
        }
    }
}
