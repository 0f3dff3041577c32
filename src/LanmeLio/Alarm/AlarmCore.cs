/*
 * Keeps the alarm's live state and passes each battery reading through it. Feed stores the
 * reading, adds it to the rate tracker, lets the alert engine evaluate it, updates insights with
 * the engine's held percentage, and then raises Changed. The engine's events are forwarded through
 * this object's own events, so listeners can subscribe here. User actions such as applying
 * settings, dismissing, snoozing and pausing act on the engine at the injected clock's current
 * time and raise Changed. The query methods derive charge estimates and upcoming alerts from the
 * latest reading.
 */
using System;
using System.Collections.Generic;
using LanmeLio.Kit;

namespace LanmeLio.Alarm {
    internal sealed class AlarmCore {
        /// <summary>
        /// Collects every fed reading; MinutesTo falls back to its slope when no fresh wattage is
        /// usable.
        /// </summary>
        readonly RateTracker rates = new RateTracker();

        public AlarmCore(AlarmSettings settings, IClock clock, bool demo, IHistory history) {
            Settings = settings;
            Clock = clock;
            IsDemo = demo;
            History = history;
            // The engine gets a delegate instead of a list, so it reads the levels from the
            // settings each time it asks for them.
            Engine = new AlertEngine(() => Settings.Levels());
            Insights = new Insights();
            // Until the first Feed, the reading reports no battery and HasReading stays false.
            Reading = PowerReading.NoBattery(clock.Now);
            // Each engine event is re-raised on the matching event here; the null-conditional
            // invoke does nothing when no one has subscribed.
            Engine.Raised += (a, r) => AlertRaised?.Invoke(a, r);
            Engine.Cleared += (a, reason) => AlertCleared?.Invoke(a, reason);
            Engine.Snoozed += a => AlertSnoozed?.Invoke(a);
            Engine.PauseChanged += () => PauseChanged?.Invoke();
        }

        public AlarmSettings Settings { get; private set; }
        public IClock Clock { get; private set; }
        public bool IsDemo { get; private set; }
        public AlertEngine Engine { get; private set; }
        public Insights Insights { get; private set; }
        public IHistory History { get; private set; }

        public PowerReading Reading { get; private set; }
        public bool HasReading { get; private set; }
        public bool EverHadBattery { get; private set; }
        public RateInfo Rate { get; private set; }
        public HealthInfo Health { get; private set; }
        /// <summary>
        /// Set from outside; SetHealth clears it once data arrives.
        /// </summary>
        public bool HealthLoading { get; set; }
        public MachineInfo Machine { get; private set; }
        /// <summary>Hook for persisting settings on change.</summary>
        public Action<AlarmSettings> Saver { get; set; }

        public event Action Changed;
        public event Action HistoryChanged;
        public event Action HealthChanged;
        public event Action<ActiveAlert, bool> AlertRaised;
        public event Action<ActiveAlert, ClearReason> AlertCleared;
        public event Action<ActiveAlert> AlertSnoozed;
        public event Action PauseChanged;

        public void Feed(PowerReading r) {
            Reading = r;
            HasReading = true;
            if (r.HasBattery) EverHadBattery = true;
            rates.Add(r);
            Engine.Update(r);
            // Runs after Engine.Update so that Insights gets the held percentage the engine
            // computed for this reading.
            Insights.Update(r, Engine.HeldPercent);
            RaiseChanged();
        }

        public void SetRate(RateInfo r) { Rate = r; RaiseChanged(); }
        public void SetHealth(HealthInfo h) { Health = h; HealthLoading = false; HealthChanged?.Invoke(); }
        public void SetMachine(MachineInfo m) { Machine = m; HealthChanged?.Invoke(); }

        public void Tick(DateTime now) { Engine.Tick(now); }
        public DateTime? NextDue(DateTime now) { return Engine.NextDue(now); }

        public void ApplySettings() {
            // Persists first, then lets the engine re-evaluate its alerts against the new settings
            // at the current time.
            if (Saver != null) Saver(Settings);
            Engine.SettingsChanged(Clock.Now);
            RaiseChanged();
        }

        public void Dismiss() { Engine.Dismiss(Clock.Now); RaiseChanged(); }
        public void Snooze() { Engine.Snooze(Clock.Now); RaiseChanged(); }
        public void TogglePause() {
            if (Engine.IsPaused(Clock.Now)) Engine.ResumeAlerts(Clock.Now);
            else Engine.Pause(Clock.Now, TimeSpan.FromHours(1));
            RaiseChanged();
        }

        public void AddSample(Sample s) {
            if (History != null) History.Append(s);
            // Raised even when there is no history store.
            HistoryChanged?.Invoke();
        }

        public void RaiseChanged() { if (Changed != null) Changed(); }

        public RateInfo FreshRate {
            // A rate counts as fresh only if its timestamp is within 90 seconds of now, in either
            // direction.
            get { return Rate != null && Math.Abs((Clock.Now - Rate.Time).TotalSeconds) <= 90 ? Rate : null; }
        }

        /// <summary>
        /// Minutes until the battery reaches target, or null if it will not.
        /// </summary>
        public double? MinutesTo(int target) {
            var r = Reading;
            if (!r.HasBattery) return null;
            double delta = target - r.Percent;
            // A charge within half a percent of the target counts as already there.
            if (Math.Abs(delta) < 0.5) return 0;
            // A target above the charge needs active charging, and a target below needs the
            // machine off AC; otherwise the target will not be reached.
            if (delta > 0 && !r.Charging) return null;
            if (delta < 0 && r.OnAc) return null;
            var rate = FreshRate;
            // First choice is energy divided by power. For example, 60% to 80% with 38 Wh full and
            // 22.8 W gives 0.2 × 38 = 7.6 Wh, and 7.6 / 22.8 × 60 = 20 minutes. The wattage must
            // exceed 0.3 in magnitude and have the same sign as delta.
            if (rate != null && rate.Watts != null && rate.FullWh != null &&
                Math.Abs(rate.Watts.Value) > 0.3 &&
                Math.Sign(rate.Watts.Value) == Math.Sign(delta)) {
                double wh = Math.Abs(delta) / 100.0 * rate.FullWh.Value;
                return wh / Math.Abs(rate.Watts.Value) * 60;
            }
            // Second choice divides the percent delta by the tracker's slope, used only when the
            // slope points the same way.
            double? slope = rates.Slope(Clock.Now);
            if (slope != null && Math.Sign(slope.Value) == Math.Sign(delta)) return delta / slope.Value;
            // Last resort while draining scales the reported time left by the share of charge to
            // lose. For example, 3000 s at 50% with a target of 20% gives 50 × 30 / 50 = 30
            // minutes.
            if (delta < 0 && r.SecondsLeft != null && r.Percent > 0)
                return (r.SecondsLeft.Value / 60.0) * (-delta) / r.Percent;
            return null;
        }

        /// <summary>The alert most likely to fire next, for the hero line.</summary>
        public Level NextLevel() {
            var r = Reading;
            if (!r.HasBattery) return null;
            Level best = null;
            foreach (var l in Settings.Levels()) {
                // Only enabled levels that the engine currently has armed can fire next.
                if (!l.Enabled || !Engine.IsArmed(l.Id)) continue;
                bool relevant;
                // On AC, high levels above the charge qualify, and so does the full level while
                // the charge is below 100; on battery, low levels below the charge qualify.
                if (r.OnAc) relevant = l.Dir == AlertDir.High && (l.Percent > r.Percent || (l.IsFull && r.Percent < 100));
                else relevant = l.Dir == AlertDir.Low && l.Percent < r.Percent;
                if (!relevant) continue;
                if (best == null) { best = l; continue; }
                // Keeps the nearest threshold: the lowest percent while on AC, the highest while
                // draining.
                if (r.OnAc ? l.Percent < best.Percent : l.Percent > best.Percent) best = l;
            }
            return best;
        }

        /// <summary>Enabled levels whose charge is already met but that are not armed yet.</summary>
        public List<Level> WaitingLevels() {
            var list = new List<Level>();
            var r = Reading;
            if (!r.HasBattery) return list;
            foreach (var l in Settings.Levels()) {
                // Armed levels and the level of the current alert are skipped; a remaining level
                // is listed only if the engine says its condition already holds.
                if (!l.Enabled || Engine.IsArmed(l.Id)) continue;
                if (Engine.Current != null && Engine.Current.Level.Id == l.Id) continue;
                if (Engine.Met(l, r, Clock.Now)) list.Add(l);
            }
            return list;
        }
    }
}
