using System;
using System.Collections.Generic;

namespace LanmeLio.Alarm
{
    /// <summary>
    /// The decision maker, and the only place the rules live. It gets a battery reading
    /// and works out what should be showing on the screen.
    ///
    /// The rules it follows:
    ///   * Each alert is a level the person picked, not a popup thing happening.
    ///   * An alert, once dealt with, is gone. It only comes back once the charge has
    ///     moved away from that level, or the power source has changed.
    ///   * At most one alert is up at a time.
    /// </summary>
    internal sealed class AlertEngine
    {
        /// <summary>How much the charge has to move away before a level comes back.</summary>
        public const int Hysteresis = 3;

        /// <summary>How far down a level has to go before leaving it arms it again, so a
        /// charge just short of full carries on saying full.</summary>
        public const int FullRearmPercent = 90;

        /// <summary>How long it has to sit not rising before an arm-up says it looks stuck
        /// rather than just about to reach its level.</summary>
        public static readonly TimeSpan StallTime = TimeSpan.FromMinutes(10);

        /// <summary>How long the snooze option puts it off for.</summary>
        public static readonly TimeSpan SnoozeTime = TimeSpan.FromMinutes(5);

        /// <summary>How long the charge has to sit holding still, somewhere in the
        /// middle, before that counts as held on purpose rather than after a blip.</summary>
        public static readonly TimeSpan HoldTime = TimeSpan.FromMinutes(3);

        private readonly Func<List<Level>> levelSource;
        /// <summary>
        /// A level missing from here counts as armed; only a false entry holds one back.
        /// </summary>
        private readonly Dictionary<string, bool> armed = new Dictionary<string, bool>();
        /// <summary>
        /// Each level's Signature as Sync last saw it; a level whose signature differs is judged
        /// afresh.
        /// </summary>
        private readonly Dictionary<string, string> signatures =
            new Dictionary<string, string>();

        private PowerReading last;
        /// <summary>
        /// Last time the charge rose, or the stall clock was restarted by a first reading, an
        /// unplug or a power change.
        /// </summary>
        private DateTime lastRise = DateTime.MinValue;
        private DateTime? heldSince;
        private int? heldPercent;
        private bool started;
        /// <summary>
        /// Numbers raised alerts from 1 upwards; a reminder after a snooze keeps its number.
        /// </summary>
        private int seq;

        public AlertEngine(Func<List<Level>> levels)
        {
            levelSource = levels;
        }

        /// <summary>What is up right now, if anything.</summary>
        public ActiveAlert Current { get; private set; }

        /// <summary>When alerting is switched off until. Empty means it is on.</summary>
        public DateTime? PausedUntil { get; private set; }

        /// <summary>The last reading seen, if there has been one.</summary>
        public PowerReading Last { get { return last; } }

        /// <summary>The level the charge held at when it plateaued, if it has.</summary>
        public int? HeldPercent { get { return heldPercent; } }

        /// <summary>An alert has come up on the screen.</summary>
        public event Action<ActiveAlert, bool> Raised;       // alert, repeat?

        /// <summary>An alert left the screen.</summary>
        public event Action<ActiveAlert, ClearReason> Cleared;

        /// <summary>Put off until the snooze comes round.</summary>
        public event Action<ActiveAlert> Snoozed;

        /// <summary>Pausing on or off.</summary>
        public event Action PauseChanged;

        // ---- Reading ----------------------------------------------------------

        public bool IsArmed(string id)
        {
            bool v;
            // A level never seen yet counts as armed.
            return !armed.TryGetValue(id, out v) || v;
        }

        public bool IsPaused(DateTime now)
        {
            // The pause is over at the exact moment it ends, the same test Tick and Evaluate use.
            return PausedUntil != null && now < PausedUntil.Value;
        }

        // ---- Driving ----------------------------------------------------------

        public void Update(PowerReading r)
        {
            if (r == null) return;
            DateTime now = r.Time;

            if (!r.HasBattery)
            {
                // Nothing to look at. Any alert that is up stops mattering, and
                // putting a picture up in that state just tells somebody off for
                // something the machine can't do anything about.
                if (Current != null) Clear(ClearReason.NoBattery);
                // Kept even without a battery, so the next reading with one restarts both the
                // stall clock and the hold.
                last = r;
                return;
            }

            // True only when the previous reading had a battery, so a first reading, or one after
            // a poll with no battery, counts as a fresh start.
            bool hadBattery = last != null && last.HasBattery;
            bool newSession  = hadBattery && last.OnAc != r.OnAc;     // plugged or unplugged
            // The stall clock keeps running only while plugged in with the charge level or
            // falling; any rise, unplug or power change restarts it.
            if (!hadBattery || !r.OnAc || newSession || r.Percent > last.Percent)
                lastRise = now;

            // Must run before the re-arm loop and the checks on Current, which read heldPercent
            // through MovedBack.
            TrackHold(r, !hadBattery || newSession);
            last = r;

            List<Level> levels = levelSource();

            if (!started)
            {
                started = true;
                // With initial set every level starts armed; the loop below then holds back arm-up
                // levels already met while not charging.
                Sync(levels, r, now, true);

                // Started up with the battery already past an arm-up level and not
                // charging: that alert is history, not something that just happened,
                // so it is disarmed quietly instead. Unplugging and coming back is a
                // genuine change and arms it again.
                foreach (Level l in levels)
                    if (l.Enabled && l.Dir == AlertDir.High && !r.Charging && Met(l, r, now))
                        armed[l.Id] = false;
            }
            else
            {
                Sync(levels, r, now, false);

                foreach (Level l in levels)
                {
                    if (IsArmed(l.Id)) continue;
                    // A power change re-arms every disarmed level, even one still met; otherwise
                    // the charge has to move back past the level.
                    if (!newSession && !MovedBack(l, r)) continue;
                    armed[l.Id] = true;
                }
            }

            if (Current != null)
            {
                Level l = Current.Level;
                // A power change in the alert's own direction ends it first. A snoozed alert keeps
                // the percent it was raised or reminded with.
                if (l.Dir == AlertDir.High && !r.OnAc)
                    Clear(ClearReason.Unplugged);
                else if (l.Dir == AlertDir.Low && r.OnAc)
                    Clear(ClearReason.PluggedIn);
                else if (MovedBack(l, r))
                    Clear(ClearReason.Recovered);
                else if (!Current.Snoozed)
                    Current.Percent = r.Percent;
            }

            // Can raise a new alert in the same call that cleared one.
            Evaluate(now);
        }

        public void Tick(DateTime now)
        {
            if (PausedUntil != null && now >= PausedUntil.Value)
            {
                PausedUntil = null;
                if (PauseChanged != null) PauseChanged();
            }

            if (Current != null && Current.SnoozedUntil != null &&
                now >= Current.SnoozedUntil.Value)
            {
                Current.SnoozedUntil = null;
                // A snooze running out raises the same alert again as a repeat, with the latest
                // charge when there is a battery.
                Current.Reminders++;
                if (last != null && last.HasBattery) Current.Percent = last.Percent;
                if (Raised != null) Raised(Current, true);
            }

            Evaluate(now);
        }

        /// <summary>The settings changed while this is running. Picks the new levels up
        /// straight away rather than waiting for the next beat.</summary>
        public void SettingsChanged(DateTime now)
        {
            // Before the first battery reading there is nothing to judge against; the first Update
            // syncs everything.
            if (last == null || !last.HasBattery || !started) return;
            // Not initial, so a level added or edited while already met stays disarmed until left
            // and reached again.
            Sync(levelSource(), last, now, false);
            Evaluate(now);
        }

        /// <summary>Put the alert away and let it ride. The level stays disarmed until
        /// the charge has moved away from it or the power source changes.</summary>
        public void Dismiss(DateTime now)
        {
            // The level was disarmed when the alert was raised, so clearing is enough to keep it
            // away.
            if (Current != null) Clear(ClearReason.Dismissed);
        }

        public void Snooze(DateTime now)
        {
            // Snoozing an alert that is already snoozed does not push the reminder back.
            if (Current == null || Current.Snoozed) return;
            Current.SnoozedUntil = now + SnoozeTime;
            if (Snoozed != null) Snoozed(Current);
        }

        public void Pause(DateTime now, TimeSpan span)
        {
            // A zero or negative span ends at once: the next Evaluate lifts the pause and fires
            // PauseChanged again.
            PausedUntil = now + span;
            // The level stays disarmed, so the alert does not come back when the pause ends unless
            // the charge moves back or the power source changes.
            if (Current != null) Clear(ClearReason.Paused);
            if (PauseChanged != null) PauseChanged();
        }

        public void ResumeAlerts(DateTime now)
        {
            // Resuming without a pause does nothing and fires no event.
            if (PausedUntil == null) return;
            PausedUntil = null;
            if (PauseChanged != null) PauseChanged();
            Evaluate(now);
        }

        // ---- Where the next beat needs to be ----------------------------------

        public DateTime? NextDue(DateTime now)
        {
            // Null means no timed beat is needed; readings alone drive the engine.
            DateTime? due = null;

            // The snooze coming round and the pause coming off are moments the engine
            // already knows about, so the next beat is asked for right then.
            if (PausedUntil != null) due = PausedUntil.Value;
            if (Current != null && Current.SnoozedUntil != null)
                due = Min(due, Current.SnoozedUntil.Value);

            // Near full and still charging, the stall deadline is the moment an
            // arm-up level may become met without the charge moving at all.
            if (last != null && last.HasBattery && last.OnAc && last.Charging && last.Percent >= 97)
            {
                DateTime deadline = lastRise + StallTime;
                // One second past the deadline, so the stall time has fully run out when the beat
                // arrives.
                if (deadline > now) due = Min(due, deadline.AddSeconds(1));
            }

            return due;
        }

        // ---- Testing ----------------------------------------------------------

        /// <summary>Whether a level is met. Arm up wants plugged in and at or above the
        /// mark, arm down wants unplugged and at or below it.</summary>
        public bool Met(Level l, PowerReading r, DateTime now)
        {
            if (r == null || !r.HasBattery) return false;

            if (l.Dir == AlertDir.Low)
                return !r.OnAc && r.Percent <= l.Percent;

            if (!r.OnAc) return false;

            bool stuck = FullOrStalled(r, now);
            // A full level needs 100, or a charge stuck short of it.
            if (l.IsFull)
                return r.Percent >= 100 || stuck;

            // Plugged in at 85 and not charging, an 80 level is not met, because below 95 nothing
            // counts as stuck.
            if (r.Percent >= l.Percent)
                return r.Charging || stuck;
            return false;
        }

        /// <summary>Plugged in near full and either no longer charging, or charging but
        /// not having risen for too long.</summary>
        public bool FullOrStalled(PowerReading r, DateTime now)
        {
            // Below 95 is never stuck. At 95 or more, not charging means reported full; charging
            // at 97 or more with no rise for StallTime means stalled, such as charging at 98 with
            // the last rise ten minutes ago.
            if (r == null || !r.HasBattery || !r.OnAc || r.Percent < 95) return false;
            if (!r.Charging) return true;
            return r.Percent >= 97 && now - lastRise >= StallTime;
        }

        /// <summary>Whether the charge has moved away from a level. Arm down has to climb
        /// Hysteresis points above it; arm up has to fall Hysteresis points below it.</summary>
        private bool MovedBack(Level l, PowerReading r)
        {
            // A low level at 20 comes back at 23, a level at 80 at 77, a full level at 90.
            if (l.Dir == AlertDir.Low)
                return r.Percent >= l.Percent + Hysteresis;

            // A full alert only comes back once the charge has dropped well away from full.
            if (l.IsFull)
                return r.Percent <= FullRearmPercent;

            // While the charge is held on purpose and still plugged in, an arm-up
            // level stays where it is.
            if (heldPercent != null && r.OnAc)
                return false;

            return r.Percent <= l.Percent - Hysteresis;
        }

        /// <summary>Notices the charge sitting still, plugged in and not charging, somewhere
        /// in the middle for long enough to count as held on purpose.</summary>
        private void TrackHold(PowerReading r, bool newSession)
        {
            // Cleared on unplugging or a new session; once set, heldPercent otherwise stays even
            // after the charge moves again.
            if (newSession || !r.OnAc)
            {
                heldSince = null;
                heldPercent = null;
                if (!r.OnAc) return;
            }

            // Only plugged in, not charging, between 50 and 94 counts; after HoldTime heldPercent
            // follows the current charge on each reading.
            if (!r.Charging && r.Percent >= 50 && r.Percent < 95)
            {
                if (heldSince == null) heldSince = r.Time;
                else if (r.Time - heldSince.Value >= HoldTime) heldPercent = r.Percent;
            }
            else heldSince = null;
        }

        /// <summary>Work out which levels have been raised, cleared, put right or turned
        /// off, and see whether anything that was being shown has to change.</summary>
        private void Sync(List<Level> levels, PowerReading r, DateTime now, bool initial)
        {
            foreach (Level l in levels)
            {
                string sig = l.Signature;
                string old;
                // Unchanged levels are skipped, so their armed state survives a settings change.
                if (signatures.TryGetValue(l.Id, out old) && old == sig) continue;
                signatures[l.Id] = sig;

                // A level that came in new is judged against what the battery is
                // doing now, so one that is already met waits until it is left
                // and reached again.
                armed[l.Id] = initial || !l.Enabled || !Met(l, r, now);

                // The alert on screen goes if its level was turned off or its mark or direction
                // changed.
                if (Current != null && Current.Level.Id == l.Id &&
                    (!l.Enabled || l.Percent != Current.Level.Percent ||
                                  l.Dir != Current.Level.Dir))
                    Clear(ClearReason.Disabled);
            }
        }

        /// <summary>What should be showing - at most one alert alive at a time, and at most
        /// one per direction.</summary>
        private void Evaluate(DateTime now)
        {
            if (last == null || !last.HasBattery || !started) return;
            // A pause that has run out is lifted here too, so Update alone ends it without waiting
            // for Tick.
            if (PausedUntil != null && now < PausedUntil.Value) return;
            if (PausedUntil != null)
            {
                PausedUntil = null;
                if (PauseChanged != null) PauseChanged();
            }

            List<Level> met = new List<Level>();
            foreach (Level l in levelSource())
                if (l.Enabled && IsArmed(l.Id) && Met(l, last, now)) met.Add(l);

            if (met.Count == 0) return;

            // One alert per direction: arm-up wins where both are met, the highest
            // arm-up level or the lowest arm-down level is the one shown.
            bool highWins = met.Exists(delegate(Level l) { return l.Dir == AlertDir.High; });
            // Ties keep whichever level comes first in the list.
            Level pick = null;
            foreach (Level l in met)
            {
                if ((l.Dir == AlertDir.High) != highWins) continue;
                if (pick != null && (highWins ? l.Percent <= pick.Percent : l.Percent >= pick.Percent))
                    continue;
                pick = l;
            }

            // Every met level in the chosen direction is disarmed, not only the one shown, so a
            // lower one met at the same time does not follow it. With 80 and full both met at 100,
            // full shows and both are disarmed. Met levels in the other direction stay armed.
            foreach (Level l in met)
                if (l.Dir == pick.Dir) armed[l.Id] = false;

            // Only one alert is shown at a time.
            if (Current != null) Clear(ClearReason.Replaced);

            ActiveAlert a = new ActiveAlert();
            a.Level = pick;
            a.Percent = last.Percent;
            a.OnAc = last.OnAc;
            a.Charging = last.Charging;
            a.RaisedAt = now;
            a.Seq = ++seq;

            // A full alert raised short of a hundred says whether the machine reported
            // itself full or the charge stalled on the way there.
            if (pick.IsFull && last.Percent < 100)
            {
                // Not charging means reported full, charging means stalled; at 100 both stay
                // false.
                a.ReportedFull = !last.Charging;
                a.Stalled = last.Charging;
            }

            Current = a;
            if (Raised != null) Raised(a, false);
        }

        private void Clear(ClearReason reason)
        {
            ActiveAlert gone = Current;
            // Current is empty before Cleared fires, so a handler sees no alert up.
            Current = null;
            if (gone != null && Cleared != null) Cleared(gone, reason);
        }

        private static DateTime? Min(DateTime? a, DateTime b)
        {
            // A null bound means none yet, so b wins.
            return a == null || b < a.Value ? b : a.Value;
        }
    }
}
