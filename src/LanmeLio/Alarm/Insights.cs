using System;
using System.Collections.Generic;

namespace LanmeLio.Alarm
{
    /// <summary>
    /// Hints about charging while plugged in, drawn from about the last quarter hour of readings.
    /// </summary>
    internal sealed class Insights
    {
        private readonly List<KeyValuePair<DateTime, int>> trail =
            new List<KeyValuePair<DateTime, int>>();

        /// <summary>When the charge was noticed sitting low, plugged in and not charging.
        /// Reset as soon as it charges again, climbs out of the low range, or comes
        /// off charge.</summary>
        private DateTime? stuckSince;

        /// <summary>What kind of hint, if any, is there to show.</summary>
        public HintKind Hint { get; private set; }

        /// <summary>The charge the hint is about.</summary>
        public int HintPercent { get; private set; }

        /// <summary>The figure a hint is about, in minutes - how long it has sat where it
        /// is, or how long the level dropped over.</summary>
        public int HintMinutes { get; private set; }

        /// <summary>How many percentage points, for <see cref="HintKind.Draining"/>.</summary>
        public int HintDrop { get; private set; }

        /// <summary>Work out the hint from the latest reading and the plateau, if there is one.</summary>
        public void Update(PowerReading r, int? heldPercent)
        {
            if (r == null || !r.HasBattery || !r.OnAc)
            {
                // Off charge. Nothing relevant about the charge process to say while
                // discharging, and none of the history is about this session any more.
                trail.Clear();
                stuckSince = null;
                Hint = HintKind.None;
                return;
            }

            trail.Add(new KeyValuePair<DateTime, int>(r.Time, r.Percent));
            // Drops the oldest point only while the next one is itself over 15 minutes old, so the
            // oldest kept point spans at least 15 minutes once there is enough history, and two
            // points always stay.
            while (trail.Count > 2 && (r.Time - trail[1].Key).TotalMinutes > 15)
                trail.RemoveAt(0);

            // "Charging" false while plugged in and the charge is still low. A short
            // blip clears itself within a sample or two; a charge that stays put for
            // a quarter of an hour is worth saying something about.
            if (!r.Charging && r.Percent < 40)
            {
                if (stuckSince == null) stuckSince = r.Time;
            }
            else stuckSince = null;

            Hint = HintKind.None;

            // StuckLow takes precedence over Draining; its minutes are truncated.
            if (stuckSince != null && (r.Time - stuckSince.Value).TotalMinutes >= 15)
            {
                Hint = HintKind.StuckLow;
                HintPercent = r.Percent;
                HintMinutes = (int) (r.Time - stuckSince.Value).TotalMinutes;
                return;
            }

            KeyValuePair<DateTime, int> oldest = trail[0];
            double minutes = (r.Time - oldest.Key).TotalMinutes;
            int drop = oldest.Value - r.Percent;

            // Falling level while plugged in and not held on purpose: the charger is
            // not keeping up. A few points going down somewhere already low, or a
            // larger drop anywhere, is enough to say.
            if (heldPercent == null && minutes >= 14 &&
                ((drop >= 3 && r.Percent < 50) || drop >= 6))
            {
                Hint = HintKind.Draining;
                HintPercent = r.Percent;
                HintDrop = drop;
                HintMinutes = (int) Math.Round(minutes);
            }
        }

    }
}
