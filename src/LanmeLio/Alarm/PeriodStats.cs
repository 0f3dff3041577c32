/*
 * Sums the minutes in the window [from, to) that were recorded, plugged in above 80%, asleep above
 * 80%, or below 20%, and counts plug-in sessions and the lowest and highest percent. Compute walks
 * the rows in list order and stops at the first row at or after to, so rows must be sorted by
 * time.
 */
using System;
using System.Collections.Generic;

namespace LanmeLio.Alarm {
  // Period aggregation over sampler history rows.
  internal sealed class PeriodStats {
    public const double MaxStepMinutes = 2.5;
    public double Above80PluggedMinutes { get; private set; }
    public double Below20Minutes { get; private set; }
    public double RecordedMinutes { get; private set; }
    public double AsleepAbove80Minutes { get; private set; }
    public int Sessions { get; private set; }
    public int? Min { get; private set; }
    public int? Max { get; private set; }
    public bool HasData { get { return RecordedMinutes > 0; } }

    public static PeriodStats Compute(IList<Sample> all, DateTime from, DateTime to) {
      var s = new PeriodStats();
      Sample? prev = null;
      for (int i = 0; i < all.Count; i++) {
        var r = all[i];
        if (r.Time >= to) break;

        // Earlier rows only seed prev, so plugging in at from still counts.
        if (r.Time < from) { prev = r; continue; }

        // A row counts one minute when the next row is missing, falls past to, or is more than
        // MaxStepMinutes away.
        double weight = 1.0;
        if (i + 1 < all.Count && all[i + 1].Time <= to) {
          var next = all[i + 1];
          double gap = (next.Time - r.Time).TotalMinutes;
          // A 10-minute gap between plugged 85% rows gives weight 1 plus 9 asleep minutes, so 10
          // above-80 minutes.
          if (gap <= MaxStepMinutes) weight = Math.Max(0, gap);
          else if (gap <= 1440 && r.OnAc && next.OnAc && r.Percent > 80 && next.Percent > 80) {
            s.Above80PluggedMinutes += gap - 1;
            s.AsleepAbove80Minutes += gap - 1;
          }
        }
        s.RecordedMinutes += weight;
        if (r.OnAc && r.Percent > 80) s.Above80PluggedMinutes += weight;
        if (r.Percent < 20) s.Below20Minutes += weight;
        // A session is counted on each change from unplugged to plugged.
        if (prev != null && !prev.Value.OnAc && r.OnAc) s.Sessions++;
        s.Min = s.Min.HasValue ? Math.Min(s.Min.Value, r.Percent) : r.Percent;
        s.Max = s.Max.HasValue ? Math.Max(s.Max.Value, r.Percent) : r.Percent;
        prev = r;
      }
      return s;
    }
  }
}
