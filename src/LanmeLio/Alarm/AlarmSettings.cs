using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using LanmeLio.Kit;

namespace LanmeLio.Alarm
{
    /// <summary>
    /// What the person picked: the levels, how an alert reaches them and when to keep quiet.
    /// Kept as plain "name=value" lines; a file that is missing or can't be read gives the
    /// defaults, and a line that doesn't make sense keeps the default for that one setting.
    /// </summary>
    internal sealed class AlarmSettings
    {
        /// <summary>The sounds Sounds.Wave and Sounds.Play know, and their names on screen.</summary>
        public static readonly string[] SoundIds = { "chime", "bell", "ping", "windows" };
        public static readonly string[] SoundLabels = { "Chime", "Bell", "Ping", "Windows" };

        private static readonly CultureInfo C = CultureInfo.InvariantCulture;

        public bool Low20 { get; set; }
        public bool High80 { get; set; }
        public bool High90 { get; set; }
        public bool Full100 { get; set; }
        public bool CustomOn { get; set; }
        public int CustomPercent { get; set; }
        public bool Notify { get; set; }
        public bool Sound { get; set; }
        public string SoundName { get; set; }
        public int SoundRepeats { get; set; }
        public bool Popup { get; set; }
        public bool QuietOn { get; set; }
        /// <summary>Minutes after midnight.</summary>
        public int QuietFrom { get; set; }
        public int QuietTo { get; set; }
        /// <summary>The "still running in the notification area" note has been shown once.</summary>
        public bool CloseExplained { get; set; }

        public AlarmSettings()
        {
            Low20 = true;
            High80 = true;
            CustomPercent = 85;
            Notify = true;
            Sound = true;
            SoundName = "chime";
            SoundRepeats = 3;
            Popup = true;
            QuietFrom = 22 * 60;
            QuietTo = 7 * 60;
        }

        /// <summary>A custom level up to 50% warns on the way down, above it on the way up.</summary>
        public static AlertDir CustomDir(int percent)
        {
            return percent <= 50 ? AlertDir.Low : AlertDir.High;
        }

        /// <summary>The five levels, in the order the engine breaks ties by.</summary>
        public List<Level> Levels()
        {
            return new List<Level>
            {
                new Level("low20", 20, AlertDir.Low, Low20),
                new Level("high80", 80, AlertDir.High, High80),
                new Level("high90", 90, AlertDir.High, High90),
                new Level("full100", 100, AlertDir.High, Full100),
                new Level("custom", CustomPercent, CustomDir(CustomPercent), CustomOn)
            };
        }

        /// <summary>For example "alerts at 20% and 80%, quiet 22:00-07:00", or "all alerts off".</summary>
        public string EnabledSummary()
        {
            List<string> marks = Levels().Where(l => l.Enabled).OrderBy(l => l.Percent)
                .Select(l => l.IsFull ? "full" : l.Percent + "%").Distinct().ToList();
            string text = marks.Count == 0 ? "all alerts off"
                : "alerts at " + (marks.Count == 1 ? marks[0]
                    : string.Join(", ", marks.Take(marks.Count - 1)) + " and " + marks[marks.Count - 1]);
            if (QuietOn) text += ", quiet " + Txt.ClockMinutes(QuietFrom) + "-" + Txt.ClockMinutes(QuietTo);
            return text;
        }

        /// <summary>No sound or pop-up from QuietFrom up to QuietTo; the span may run past
        /// midnight, and a span that starts where it ends is empty.</summary>
        public bool InQuietHours(DateTime now)
        {
            if (!QuietOn) return false;
            int m = now.Hour * 60 + now.Minute;
            if (QuietFrom <= QuietTo) return m >= QuietFrom && m < QuietTo;
            return m >= QuietFrom || m < QuietTo;
        }

        public AlarmSettings Clone()
        {
            return (AlarmSettings)MemberwiseClone();
        }

        public static AlarmSettings Load(string path)
        {
            AlarmSettings s = new AlarmSettings();
            string[] lines;
            try { lines = File.ReadAllLines(path, Encoding.UTF8); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
            {
                return s;
            }
            foreach (string line in lines)
            {
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                string v = line.Substring(eq + 1).Trim();
                bool b = v == "true";
                int n;
                bool isNumber = int.TryParse(v, NumberStyles.AllowLeadingSign, C, out n);
                bool isBool = b || v == "false";
                switch (line.Substring(0, eq).Trim())
                {
                    case "Low20": if (isBool) s.Low20 = b; break;
                    case "High80": if (isBool) s.High80 = b; break;
                    case "High90": if (isBool) s.High90 = b; break;
                    case "Full100": if (isBool) s.Full100 = b; break;
                    case "CustomOn": if (isBool) s.CustomOn = b; break;
                    case "CustomPercent": if (isNumber) s.CustomPercent = n; break;
                    case "Notify": if (isBool) s.Notify = b; break;
                    case "Sound": if (isBool) s.Sound = b; break;
                    case "SoundName": s.SoundName = v; break;
                    case "SoundRepeats": if (isNumber) s.SoundRepeats = n; break;
                    case "Popup": if (isBool) s.Popup = b; break;
                    case "QuietOn": if (isBool) s.QuietOn = b; break;
                    case "QuietFrom": if (isNumber) s.QuietFrom = n; break;
                    case "QuietTo": if (isNumber) s.QuietTo = n; break;
                    case "CloseExplained": if (isBool) s.CloseExplained = b; break;
                }
            }
            return s;
        }

        public void Save(string path)
        {
            StringBuilder sb = new StringBuilder();
            Action<string, object> put = (name, value) => sb.Append(name).Append('=')
                .Append(value is bool ? ((bool)value ? "true" : "false") : Convert.ToString(value, C)).Append('\n');
            put("Low20", Low20); put("High80", High80); put("High90", High90); put("Full100", Full100);
            put("CustomOn", CustomOn); put("CustomPercent", CustomPercent);
            put("Notify", Notify); put("Sound", Sound); put("SoundName", SoundName); put("SoundRepeats", SoundRepeats);
            put("Popup", Popup); put("QuietOn", QuietOn); put("QuietFrom", QuietFrom); put("QuietTo", QuietTo);
            put("CloseExplained", CloseExplained);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }
    }
}
