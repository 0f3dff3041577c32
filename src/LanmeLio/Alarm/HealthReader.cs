using System;
using System.Text.RegularExpressions;
using System.Linq;
using BatteryAnalyzer;
using LanmeLio.Kit;

namespace LanmeLio.Alarm
{
    /// <summary>
    /// Battery health, taken from the same collector and analysis as Battery Analyzer,
    /// so the two programmes agree about what they are looking at.
    /// </summary>
    internal sealed class HealthInfo
    {
        /// <summary>Whether a report could be taken at all. Leaves nothing else on
        /// the object worth showing when false.</summary>
        public bool Present { get; set;       }

        /// <summary>The collector reported an uninterruptible power supply instead of
        /// a battery.</summary>
        public bool IsUps { get; set;       }

        /// <summary>Percentage of design capacity still achievable when fully charged -
        /// the direct answer to how worn the battery is.</summary>
        public double? HealthPct { get; set;      }

        /// <summary>Design capacity in watt-hours.</summary>
        public double? DesignWh { get; set;      }

        /// <summary>Full-charge capacity in watt-hours.</summary>
        public double? FullWh { get; set;      }

        /// <summary>Charge-discharge cycles, where the hardware tracks them.</summary>
        public int? Cycles { get; set;      }

        public string PartNumber { get; set; }

        /// <summary>What Windows calls the cell's chemistry - for example LION.</summary>
        public string Chemistry { get; set;       }

        /// <summary>How far below design capacity the battery has fallen, or null when
        /// the health figure isn't known.</summary>
        public double? WearPct
        {
            // Never below zero; a health of 87.5 gives 12.5 wear.
            get { return HealthPct == null ? (double?) null : Math.Max(0, 100 - HealthPct.Value); }
        }

        /// <summary>A plain word for the health figure, judged on the rounded percentage.</summary>
        public string Verdict
        {
            get
            {
                if (HealthPct == null) return null;
                // Rounded to one decimal first, so 89.96 counts as 90 and Excellent.
                double v = Math.Round(HealthPct.Value, 1);
                if (v >= 90) return "Excellent";
                if (v >= 80) return "Good";
                if (v >= 65) return "Worn";
                return "Replace soon";
            }
        }

        public Tone Tone
        {
            get
            {
                if (HealthPct == null) return Tone.Neutral;
                double v = Math.Round(HealthPct.Value, 1);
                // Same bounds as Verdict: Excellent and Good both show as Good.
                if (v >= 80) return Tone.Good;
                if (v >= 65) return Tone.Warn;
                return Tone.Bad;
            }
        }

        /// <summary>Health at or below eighty percent of design capacity.</summary>
        public bool HighWear
        {
            // Unrounded and inclusive, so exactly 80 is high wear while Verdict calls it Good.
            get { return HealthPct != null && HealthPct.Value <= 80; }
        }

        /// <summary>Why no health figure could be given, when that is known.</summary>
        public string Note { get; set; }
    }

    internal static class HealthReader
    {
        public static HealthInfo Collect()
        {
            HealthInfo h = new HealthInfo();
            BatteryData data;
            try
            {
                data = LiveCollector.Collect();
            }
            catch (Exception e)
            {
                // Any failure of the collector is logged and leaves Present false with a Note.
                KitProgram.LogError(e);
                h.Note = "Windows didn't return the battery details.";
                return h;
            }

            // Nothing here needs the machine name or the serial numbers, so they are
            // dropped as soon as the data is collected.
            data.ComputerName = null;
            foreach (BatteryUnit u in data.Units) u.SerialNumber = null;

            // A UPS is not the battery of this machine; its figures are not shown as such.
            if (data.Ups != null)
            {
                h.IsUps = true;
                // Present stays false for a UPS and when there is no battery data; only the UPS
                // case sets a flag.
                return h;
            }
            if (!data.HasBatteryData) return h;

            AnalysisResult a = Analyzer.Analyze(data, DateTime.Now);
            // Present is true from here on, even if the health figure is thrown out below.
            h.Present = true;
            h.HealthPct    = a.HealthPercent == null ? (double?) null : Math.Round(a.HealthPercent.Value, 1);

            // A reading of zero or below, or far above a hundred, comes from bad
            // figures and is not shown at all.
            if (h.HealthPct == null || h.HealthPct.Value <= 0 || h.HealthPct.Value > 130)
                h.HealthPct = null;

            // Nothing means more than full.
            if (h.HealthPct != null && h.HealthPct.Value > 100) h.HealthPct = 100;
            // Milliwatt-hours to watt-hours at one decimal: 57020 becomes 57.0.
            if (a.DesignMWh != null)  h.DesignWh = Math.Round(a.DesignMWh.Value / 1000.0, 1);
            if (a.FullMWh != null)    h.FullWh   = Math.Round(a.FullMWh.Value   / 1000.0, 1);
            h.Cycles   = a.CycleCount;

            // The battery name is whatever the firmware reported; only something
            // shaped like a part number is kept.
            h.PartNumber = PartNumber(a.BatteryName);

            // Chemistry comes from the first unit only.
            if (data.Units.Count > 0)
                h.Chemistry = data.Units[0].Chemistry;
            return h;
        }

        /// <summary>The battery name, if it looks like a part number: four to twenty-four
        /// characters, both letters and digits, and nothing but letters, digits,
        /// dashes, underscores and spaces.</summary>
        private static string PartNumber(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            string t = name.Trim();
            if (t.Length < 4 || t.Length > 24) return null;
            if (!t.Any(char.IsDigit) || !t.Any(char.IsLetter)) return null;

            // Only ASCII letters pass here, and the first character must be a letter or digit:
            // AB12-34 is kept, a name with brackets or a leading dash is not.
            if (!Regex.IsMatch(t, @"^[A-Za-z0-9][A-Za-z0-9\-_ ]*$")) return null;
            return t;
        }
    }
}
