/*
 * Runs the alarm against a simulated battery for demo runs. The constructor seeds an AlarmCore
 * with a manual clock set to 14:20 today, a week of generated history, and fixed machine and
 * health data. It then takes the charge state from the last history sample and can stage a
 * threshold crossing. A one-second WinForms timer calls Step, which advances the simulated clock
 * one minute per tick, moves the charge, resolves unattended alerts and feeds a new reading, rate
 * and history sample into the core. DemoData builds that history as per-minute samples from a list
 * of timed charging and draining segments.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.Alarm {
    /// <summary>
    /// Simulated battery for demo runs: a manual clock and a virtual battery that
    /// charges and drains one percent per tick, with unattended alerts resolved after
    /// 8 seconds by plugging or unplugging.
    /// </summary>
    internal sealed class DemoSession : IDisposable {
        /// <summary>
        /// At 22.8 W of charging, one percent (0.38 Wh) takes exactly one minute, which matches the
        /// one percent that Step adds per tick.
        /// </summary>
        const double FullWh = 38;
        readonly Timer timer;
        readonly ManualClock clock = new ManualClock();
        double pct;
        bool onAc, charging;
        /// <summary>
        /// Wall-clock time at which an unattended alert gets resolved; null while no unsnoozed
        /// alert is pending.
        /// </summary>
        DateTime? autoAt;
        /// <summary>
        /// Counts consecutive steps spent on AC without charging.
        /// </summary>
        int fullTicks;

        public DemoSession(AlarmSettings settings, bool frozen, string forcedAlert) {
            clock.Now = DateTime.Today.AddHours(14).AddMinutes(20);
            var samples = DemoData.History(clock.Now);
            Core = new AlarmCore(settings, clock, true, new MemoryHistory(samples));
            Core.SetMachine(DemoData.Machine());
            Core.SetHealth(DemoData.Health());

            // The last history sample supplies the starting charge and plug state, so the
            // generated list must not be empty.
            var last = samples[samples.Count - 1];
            pct = last.Percent; onAc = last.OnAc; charging = last.Charging;

            // A forced alert is staged by feeding one reading just short of a threshold and then
            // setting the charge past it, so the Feed below crosses it. Text with "20" or starting
            // with "low" stages the 20% low alert, "100" or "full" the full alert, and any other
            // non-empty text the 80% high alert.
            string f = (forcedAlert ?? string.Empty).ToLowerInvariant();
            if (f.Length > 0) {
                if (f.Contains("20") || f.StartsWith("low")) {
                    settings.Low20 = true;
                    Set(21, false, false); Feed();
                    Set(19, false, false);   // crosses 20
                } else if (f.Contains("100") || f.StartsWith("full")) {
                    settings.Full100 = true;
                    Set(99, true, true); Feed();
                    Set(100, true, true);    // crosses full
                } else {
                    settings.High80 = true;
                    Set(79, true, true); Feed();
                    Set(80, true, true);     // crosses 80
                }
                // Advances the clock one minute so the crossing reading gets a later timestamp
                // than the staging reading.
                clock.Now = clock.Now.AddMinutes(1);
            }
            // Runs in every case, so the core holds a current reading before the timer starts.
            Feed();

            Frozen = frozen;
            timer = new Timer();
            timer.Interval = 1000;
            timer.Tick += (s, e) => Step();
            // In a frozen session the timer is not started, so state changes only through
            // TogglePlug.
            if (!frozen) timer.Start();
        }

        public AlarmCore Core { get; private set; }
        public bool Frozen { get; private set; }

        void Set(double p, bool ac, bool ch) { pct = p; onAc = ac; charging = ch; }

        public void TogglePlug() {
            onAc = !onAc;
            // Charging happens only while plugged in and below 100%; any pending auto-resolve and
            // the full-charge count start over.
            charging = onAc && pct < 100;
            autoAt = null; fullTicks = 0;
            Feed();
            if (!timer.Enabled && !Frozen) timer.Start();
        }

        void Step() {
            clock.Now = clock.Now.AddMinutes(1);
            // Charge moves one percent per step: up to at most 100 while charging, down to no less
            // than 4 while unplugged, and unchanged on AC when full.
            if (charging) pct = Math.Min(100, pct + 1);
            else if (!onAc) pct = Math.Max(4, pct - 1);
            if (onAc && pct >= 100) charging = false;

            // Unattended alerts are resolved by plugging or unplugging so the demo keeps moving.
            var cur = Core.Engine.Current;
            // Uses the real DateTime.Now, so an alert is resolved 8 wall-clock seconds after it is
            // first seen, however many steps that takes. A low alert is answered by plugging in
            // and a high alert by unplugging.
            if (cur != null && !cur.Snoozed) {
                if (autoAt == null) autoAt = DateTime.Now.AddSeconds(8);
                else if (DateTime.Now >= autoAt.Value) {
                    autoAt = null;
                    onAc = cur.Level.Dir == AlertDir.Low;
                    charging = onAc && pct < 100;
                }
            } else autoAt = null;

            // Fully charged and left on the charger: unplug so the cycle repeats.
            if (onAc && !charging) fullTicks++; else fullTicks = 0;
            // After 16 steps on AC without charging, the battery is unplugged.
            if (fullTicks > 15) { onAc = false; fullTicks = 0; }
            // At 6% or less while unplugged, the charger is plugged back in, so a steady drain
            // turns around before the 4% floor.
            if (!onAc && pct <= 6) { onAc = true; charging = true; }

            Feed();
            // The engine ticks with simulated time after the new reading is fed, and the history
            // sample copies the reading the core now holds.
            Core.Tick(clock.Now);
            var r = Core.Reading;
            Core.AddSample(new Sample(r.Time, r.Percent, r.OnAc, r.Charging));
        }

        void Feed() {
            // Time left assumes one percent per minute; for example, 50% gives 3000 seconds. On AC
            // there is no time left.
            var r = new PowerReading {
                Time = clock.Now, HasBattery = true,
                Percent = (int)Math.Round(pct), OnAc = onAc, Charging = charging,
                SecondsLeft = onAc ? (int?)null : (int)(pct * 60)
            };
            // Watts are positive while charging, zero when idle on AC and negative while draining,
            // which is the sign MinutesTo compares with delta.
            var rate = new RateInfo {
                Time = clock.Now, FullWh = FullWh,
                RemainingWh = Math.Round(FullWh * pct / 100.0, 1),
                Watts = charging ? 22.8 : (onAc ? 0 : -12.54)
            };
            // The rate is set before the reading, so it is already fresh when Feed raises Changed.
            Core.SetRate(rate);
            Core.Feed(r);
        }

        public void Dispose() { timer.Stop(); timer.Dispose(); }
    }

    /// <summary>A plausible laptop's data for the demo machine.</summary>
    internal static class DemoData {
        public static MachineInfo Machine() {
            return new MachineInfo {
                Manufacturer = "LENOVO", Model = "20W000Q4US", Family = "ThinkPad T14 Gen 2",
                ProductCode = "20W000Q4US", ProductVersion = "ThinkPad T14 Gen 2",
                IsLaptop = true, HasBattery = true,
                OsName = "Microsoft Windows 11 Pro", OsBuild = 22631
            };
        }

        public static HealthInfo Health() {
            return new HealthInfo {
                Present = true, DesignWh = 50, FullWh = 38, HealthPct = 76,
                Cycles = 612, PartNumber = "5B10W13930", Chemistry = "LiP"
            };
        }

        /// <summary>
        /// One stretch of minutes, counted from the start of history. Rate is the percent change
        /// per minute, Cap is the ceiling for charging, and Asleep suppresses samples.
        /// </summary>
        sealed class Seg {
            public double Start, End; public bool Ac, Asleep; public double Rate; public double Cap;
        }

        /// <summary>
        /// A week of believable usage ending at "now": nights on the charger, unplugged
        /// stretches between desk time on AC, evening top-ups, and a last day that ends
        /// on the charger.
        /// </summary>
        public static List<Sample> History(DateTime now) {
            // History begins at midnight seven days before now, and every segment time is a minute
            // offset from there.
            var start = now.Date.AddDays(-7);
            var segs = new List<Seg>();
            for (int d = 0; d < 7; d++) {
                double dayStart = d * 1440;
                // Fixed arithmetic varies each day. For example, day 1 gets jitter 14 - 11 = 3
                // minutes and drain 0.26 + 6 × 0.012 = 0.332 percent per minute.
                double jitter = (d * 37) % 23 - 11;
                double drain = 0.26 + ((d * 13) % 7) * 0.012;

                Add(segs, dayStart + 0, dayStart + 465 + jitter, true, true, 0, 100);          // charged overnight
                Add(segs, dayStart + 465 + jitter, dayStart + 500 + jitter, true, false, 0, 100);  // morning
                Add(segs, dayStart + 500 + jitter, dayStart + 760 + jitter, false, false, -drain, 0);// commute
                Add(segs, dayStart + 760 + jitter, dayStart + 1050 - jitter, true, false, 1.0, 100); // desk
                // Days 0 to 5 end with an evening drain and a recharge and then sleep on AC; day 6
                // instead ends unplugged and asleep.
                if (d < 6) {
                    Add(segs, dayStart + 1050 - jitter, dayStart + 1310, false, false, -(drain + (d == 2 || d == 4 ? 0.03 : 0)), 0);
                    Add(segs, dayStart + 1310, dayStart + 1410, true, false, 1.1, 100);  // second charge
                    Add(segs, dayStart + 1410, dayStart + 1440, true, true, 0, 100);
                    continue;
                }
                Add(segs, dayStart + 1050 - jitter, dayStart + 1305, false, false, -0.27, 0);   // afternoon away
                Add(segs, dayStart + 1305, dayStart + 1360, true, false, 1.1, 80);           // short top-up, capped
                Add(segs, dayStart + 1360, dayStart + 1410, false, false, -0.20, 0);         // into the evening
                Add(segs, dayStart + 1410, dayStart + 1440, false, true, -0.004, 0);         // asleep overnight
            }
            // 10080 minutes is seven days, which is the midnight starting the current day; the
            // final segment ends one minute past now so that the loop reaches now.
            double lastMidnight = 10080;
            Add(segs, lastMidnight + 0, lastMidnight + 465, false, true, -0.004, 0);
            Add(segs, lastMidnight + 465, lastMidnight + 640, false, false, -0.28, 0);
            Add(segs, lastMidnight + 640, lastMidnight + 702, true, false, 1.0, 80);
            Add(segs, lastMidnight + 702, lastMidnight + 820, false, false, -0.36, 0);
            Add(segs, lastMidnight + 820, (now - start).TotalMinutes + 1, true, false, 1.0, 100);

            var list = new List<Sample>();
            // The level starts full and carries across segments; charging stops at the segment's
            // cap, and draining stops at 3%.
            double level = 100;
            double last = (now - start).TotalMinutes;
            foreach (var s in segs) {
                // Steps one minute at a time and never goes past now.
                for (double m = s.Start; m < s.End && m <= last; m += 1) {
                    // Charging is judged before the level moves, so the minute that reaches the
                    // cap still counts as charging.
                    bool charging = s.Ac && s.Rate > 0 && level < s.Cap;
                    if (s.Rate > 0) level = Math.Min(s.Cap, level + s.Rate);
                    else if (s.Rate < 0) level = Math.Max(3, level + s.Rate);
                    // Asleep minutes still change the level but add no sample, which leaves gaps
                    // in the history.
                    if (!s.Asleep)
                        list.Add(new Sample(start.AddMinutes(m), (int)Math.Round(level), s.Ac, charging));
                }
            }
            return list;
        }

        static void Add(List<Seg> segs, double start, double end, bool ac, bool asleep, double rate, double cap) {
            // A cap of zero or less means 100.
            segs.Add(new Seg { Start = start, End = end, Ac = ac, Asleep = asleep, Rate = rate, Cap = cap <= 0 ? 100 : cap });
        }
    }
}
