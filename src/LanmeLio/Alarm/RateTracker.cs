using System;
using System.Collections.Generic;

namespace LanmeLio.Alarm
{
    /// <summary>
    /// Works out how quickly the battery is charging, from the readings coming in.
    /// The figure is how much the charge level actually moved across a stretch of
    /// time, which is the number somebody means when they ask how quickly it's
    /// charging. A single reading never produces a figure - it has nothing to
    /// measure a change against.
    /// </summary>
    internal sealed class RateTracker
    {
        /// <summary>
        /// A repeated percent is not added, so each point after the first marks when the level
        /// moved.
        /// </summary>
        private readonly List<KeyValuePair<DateTime, int>> points =
            new List<KeyValuePair<DateTime, int>>();
        /// <summary>
        /// Null means no history; the first battery reading always restarts it.
        /// </summary>
        private bool? plugged;

        /// <summary>Add the latest reading. The history is restarted from scratch
        /// whenever the power source changes or a poll has no battery at all, so an
        /// old figure it can no longer trust is thrown out without waiting for it to
        /// age out the usual forty minutes.</summary>
        public void Add(PowerReading r)
        {
            if (r == null || !r.HasBattery)
            {
                points.Clear();
                plugged = null;
                return;
            }
            if (plugged != r.OnAc)
            {
                points.Clear();
                plugged = r.OnAc;
            }
            if (points.Count == 0 || points[points.Count - 1].Value != r.Percent)
                points.Add(new KeyValuePair<DateTime, int>(r.Time, r.Percent));
            // Points over 40 minutes old go, but at least two stay.
            while (points.Count > 2 && (r.Time - points[0].Key).TotalMinutes > 40)
                points.RemoveAt(0);
        }

        /// <summary>Percentage points per minute right now, or null when there isn't a
        /// trustworthy reading - not enough points, the stretch being measured is too
        /// short or moved too little to beat the reporting granularity, or the level
        /// has not moved for longer than the rate would explain.
        /// Measured from the second reading on rather than the very first, since the
        /// first point after a restart may not mark when the level really changed.</summary>
        public double? Slope(DateTime now)
        {
            // Three points are needed because the first one is left out.
            if (points.Count < 3) return null;
            KeyValuePair<DateTime, int> a = points[1], b = points[points.Count - 1];
            double minutes = (b.Key - a.Key).TotalMinutes;
            int delta = b.Value - a.Value;

            // The level only ever moves a whole percentage at a time, so at least two
            // minutes and two points of change are needed before a rate means anything.
            if (minutes < 2 || Math.Abs(delta) < 2) return null;
            double rate = delta / minutes;

            // Measured from when the level last moved. If it has sat still for much
            // longer than the rate would allow, the rate no longer applies.
            double sinceChange = (now - b.Key).TotalMinutes;
            // 50 at 10:00, 51 at 10:03 and 53 at 10:09 give 2 points over 6 minutes, 0.33 a
            // minute; that figure lasts until 2.5 / 0.33 + 3 = 10.5 minutes after 10:09. A falling
            // level gives a negative rate.
            if (sinceChange > 2.5 / Math.Abs(rate) + 3) return null;

            return rate;
        }

    }
}
