using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using LanmeLio.Kit;

namespace LanmeLio.Alarm
{
    /// <summary>One thing to remember about the day: when it happened, what the charge
    /// was, and whether power was connected. Machine state not secrets, no
    /// serial numbers, machine name, or any identifying detail.</summary>
    internal struct Sample
    {
        public DateTime Time;
        public int Percent;
        public bool OnAc;
        public bool Charging;

        public Sample(DateTime time, int percent, bool onAc, bool charging)
        { Time = time; Percent = percent; OnAc = onAc; Charging = charging; }
    }

    /// <summary>
    /// Keeps battery history in one small CSV per day, so the history page
    /// has something to draw a line from.
    ///
    /// The file holds the handful of facts a chart needs and nothing identifying -
    /// no machine name, no serial - only the time, the charge, and whether it was
    /// plugged in and charging.
    ///
    /// <para>Written through <see cref="File.AppendAllText(string, string, Encoding)"/> rather
    /// than holding a handle open, so a file is never kept locked between writes.</para>
    /// </summary>
    internal sealed class HistoryStore : IHistory
    {
        /// <summary>
        /// Prune deletes files whose date is more than this many days before the day it is given.
        /// </summary>
        public const int KeepDays = 30;

        private static readonly CultureInfo C = CultureInfo.InvariantCulture;

        private readonly string dir;
        /// <summary>
        /// Starts empty on every new store, so the first sample after construction is always
        /// written, even in a minute already on disk.
        /// </summary>
        private DateTime lastMinute = DateTime.MinValue;

        // What the last Load read off disk, kept in memory and handed back until it
        // is released or asked for from further back than it covers. Append and
        // Clear keep it in step with the files.
        private List<Sample> cache;
        /// <summary>
        /// The earliest time the cache covers; a Load from earlier reads the files again.
        /// </summary>
        private DateTime cacheFrom;

        public HistoryStore(string dir) { this.dir = dir; }

        /// <summary>Add a reading to the day it happened on. At most one sample a minute
        /// is written; further calls within the same minute are ignored. Timestamps are
        /// truncated to the minute before they're compared and stored, so what's in the
        /// file matches the comparison that decided whether to write it at all.
        /// </summary>
        public void Append(Sample s)
        {
            DateTime minute = Minute(s.Time);
            // With the clock set back, samples are dropped until it passes the last written
            // minute.
            if (minute <= lastMinute) return;
            lastMinute = minute;
            s.Time = minute;

            // Time as HHmm, the charge, and flags: 1 plugged in, 2 charging.
            string line = minute.ToString("HHmm", C) + ","
                        + s.Percent.ToString(C) + ","
                        + ((s.OnAc ? 1 : 0) | (s.Charging ? 2 : 0)).ToString(C) + "\n";
            try
            {
                Directory.CreateDirectory(dir);
                // Named by the sample's own day, so a sample just after midnight lands in the new
                // day's file.
                File.AppendAllText(Path.Combine(dir, minute.ToString("yyyy-MM-dd", C) + ".csv"),
                                   line, Encoding.ASCII);
            }
            catch (IOException) { }             // disk trouble doesn't get to take the battery
            catch (UnauthorizedAccessException) { }

            // Samples only ever arrive newer than the last, so adding this one to the
            // end keeps the cache in order without reading the files again.
            if (cache != null) cache.Add(s);
        }

        /// <summary>Everything on record from a point in time on, oldest first.</summary>
        public List<Sample> Load(DateTime from)
        {
            // Served from memory when the cache starts no later than asked.
            if (cache != null && from >= cacheFrom)
                return cache.Where(x => x.Time >= from).ToList();

            List<Sample> all = new List<Sample>();
            try
            {
                if (Directory.Exists(dir))
                {
                    DateTime day = from.Date;
                    // Reads from the starting day through tomorrow, or through the last sample's
                    // day if later, and never more than 34 days from the start.
                    while (day <= DateTime.Today.AddDays(1) || day <= lastMinute.Date)
                    {
                        string path = Path.Combine(dir, day.ToString("yyyy-MM-dd", C) + ".csv");
                        if (File.Exists(path)) ReadDay(path, day, all);
                        if (day > from.Date.AddDays(32)) break;       // never looping forever on a bad clock
                        day = day.AddDays(1);
                    }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }

            // A file can hold lines out of order after the clock was changed: sort
            // rather than assume they are in order.
            all.Sort(delegate (Sample a, Sample b) { return a.Time.CompareTo(b.Time); });
            cache = all;
            cacheFrom = from;
            // The first day's file can hold times before from.
            return all.Where(x => x.Time >= from).ToList();
        }

        /// <summary>Let go of anything <see cref="Load"/> read off disk, so it does not
        /// sit in memory once the history page no longer needs it.</summary>
        public void ReleaseCache() { cache = null; }

        /// <summary>Take every day's file off disk, and empty what is cached in memory.</summary>
        public void Clear()
        {
            try
            {
                if (Directory.Exists(dir))
                    foreach (string file in Directory.GetFiles(dir, "*.csv")) File.Delete(file);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            // Emptied but kept, so a Load no earlier than its start returns nothing without
            // reading disk. lastMinute is not reset.
            if (cache != null) cache.Clear();
        }

        /// <summary>Delete every day's file older than <see cref="KeepDays"/> days, judged by
        /// the date in its name.</summary>
        public void Prune(DateTime now)
        {
            try
            {
                if (!Directory.Exists(dir)) return;
                // With today as day D, the file for D-30 stays and D-31 is deleted; names that
                // don't parse as dates are left alone.
                DateTime cutoff = now.Date.AddDays(-KeepDays);
                foreach (string file in Directory.GetFiles(dir, "*.csv"))
                {
                    DateTime day;
                    if (DateTime.TryParseExact(Path.GetFileNameWithoutExtension(file),
                                               "yyyy-MM-dd", C, DateTimeStyles.None, out day)
                        && day < cutoff)
                        File.Delete(file);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>Read one day's file into memory. A bad line is skipped rather than
        /// losing the day over it - a file can end in a half-written line if the
        /// machine stopped at the wrong moment.</summary>
        private static void ReadDay(string path, DateTime day, List<Sample> list)
        {
            foreach (string raw in File.ReadAllLines(path, Encoding.ASCII))
            {
                string[] parts = raw.Split(',');
                // The time must be exactly four digits; fields past the third are ignored.
                if (parts.Length < 3 || parts[0].Length != 4) continue;
                int hhmm, pct, flags;
                // NumberStyles.None rejects signs, spaces and decimals.
                if (!int.TryParse(parts[0], NumberStyles.None, C, out hhmm) ||
                    !int.TryParse(parts[1], NumberStyles.None, C, out pct) ||
                    !int.TryParse(parts[2], NumberStyles.None, C, out flags)) continue;

                int h = hhmm / 100, m = hhmm % 100;
                if (h > 23 || m > 59 || pct < 0 || pct > 100) continue;

                // The date comes from the file name, the time from the line.
                list.Add(new Sample(day.AddHours(h).AddMinutes(m), pct,
                                    (flags & 1) != 0, (flags & 2) != 0));
            }
        }

        /// <summary>Minute boundary helper</summary>
        public static DateTime Minute(DateTime t)
        {
            // Drops seconds and smaller but keeps Kind.
            return new DateTime(t.Year, t.Month, t.Day, t.Hour, t.Minute, 0, t.Kind);
        }
    }

    /// <summary>
    /// Keeps history in memory only, with the same one-a-minute thinning
    /// <see cref="HistoryStore"/> uses, and hands it back the same way.
    /// </summary>
    internal sealed class MemoryHistory : IHistory
    {
        public MemoryHistory(IEnumerable<Sample> initial)
        {
            // Initial samples are taken as given, neither sorted nor thinned.
            if (initial != null) samples.AddRange(initial);
        }

        readonly List<Sample> samples = new List<Sample>();

        public void Append(Sample s)
        {
            s.Time = HistoryStore.Minute(s.Time);
            // Compared against the last stored sample, so same-minute and older ones are dropped.
            if (samples.Count > 0 && samples[samples.Count - 1].Time >= s.Time) return;
            samples.Add(s);
            // Trims in batches: past 15000 samples only the newest 12000 stay, about eight days at
            // one a minute.
            if (samples.Count > 15000) samples.RemoveRange(0, samples.Count - 12000);
        }

        public List<Sample> Load(DateTime from)
        {
            return samples.Where(x => x.Time >= from).ToList();
        }

        public void Clear() { samples.Clear(); }
        /// <summary>
        /// Nothing is cached here.
        /// </summary>
        public void ReleaseCache() { }
    }
}
