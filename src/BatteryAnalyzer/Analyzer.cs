/*
 * Turns parsed battery data into an analysis result. Analyze sums capacities across battery units
 * into health and wear and maps health to a status band. It also estimates runtimes for fixed
 * power profiles, interprets the live power state, and fits a linear wear trend to the capacity
 * history. Warnings and a recommendation text are produced last. The steps run in a fixed order
 * because later ones read fields set by earlier ones. ApplyOnline can be called afterwards to
 * replace the replacement link. ReportException carries the kind of failure for unreadable report
 * input.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BatteryAnalyzer
{
    internal static class Analyzer
    {
        /// <summary>
        /// Only counts strictly above this value trigger the warning and the extra recommendation
        /// sentence, so exactly 800 cycles does not.
        /// </summary>
        public const int HighCycleCount = 800;
        /// <summary>
        /// Share of full-charge energy counted as usable for runtime estimates. For example, 50,000
        /// mWh is 50 Wh, of which 46 Wh is usable.
        /// </summary>
        public const double UsableFraction = 0.92;
        /// <summary>
        /// FallbackUrl joins these two parts into a shop link when no online lookup supplies one.
        /// </summary>
        public const string SiteBase = "https://battery-shop.example";
        public const string Utm = "utm_source=analyzer";

        /// <summary>
        /// Gives the display label for a status. Unknown and any value outside the four named bands
        /// fall to "Unknown".
        /// </summary>
        public static string StatusLabel(HealthStatus s)
        {
            switch (s)
            {
                case HealthStatus.Excellent: return "Excellent";
                case HealthStatus.Good: return "Good";
                case HealthStatus.Worn: return "Worn";
                case HealthStatus.ReplaceSoon: return "Replace soon";
                default: return "Unknown";
            }
        }

        /// <summary>
        /// Gives the lower-case machine code for a status, following the same order and fallback as
        /// StatusLabel.
        /// </summary>
        public static string StatusCode(HealthStatus s)
        {
            switch (s)
            {
                case HealthStatus.Excellent: return "excellent";
                case HealthStatus.Good: return "good";
                case HealthStatus.Worn: return "worn";
                case HealthStatus.ReplaceSoon: return "replace_soon";
                default: return "unknown";
            }
        }

        /// <summary>
        /// Null health gives Unknown. Otherwise the value is rounded to one decimal before the
        /// inclusive lower bounds are tested. So 89.96 rounds to 90.0 and is Excellent, while 79.94
        /// rounds to 79.9 and is Worn.
        /// </summary>
        public static HealthStatus Classify(double? health)
        {
            if (health == null) return HealthStatus.Unknown;
            double h = Math.Round(health.Value, 1);
            if (h >= 90.0) return HealthStatus.Excellent;
            if (h >= 80.0) return HealthStatus.Good;
            if (h >= 65.0) return HealthStatus.Worn;
            return HealthStatus.ReplaceSoon;
        }

        /// <summary>
        /// A null or blank query gives the site home with the tracking parameter. Any other query
        /// is trimmed and escaped with EscapeDataString, so spaces and '&amp;' cannot break the
        /// query string.
        /// </summary>
        public static string FallbackUrl(string query)
        {
            if (string.IsNullOrWhiteSpace(query))
            {
                return SiteBase + "/?" + Utm;
            }
            return SiteBase + "/search?q=" + Uri.EscapeDataString(query.Trim()) + "&" + Utm;
        }

        /// <summary>
        /// Throws if data is null. The value of now is stored as the generation time, and
        /// AnalyzeHistory also uses it to anchor projections and to choose their wording.
        /// </summary>
        public static AnalysisResult Analyze(BatteryData data, DateTime now)
        {
            if (data == null) throw new ArgumentNullException("data");
            var r = new AnalysisResult();
            r.Data = data;
            r.GeneratedAt = now;

            // The totals include every unit that has that one value. The health sums include only
            // units that have both values, so a unit missing one side cannot skew the ratio. For
            // example, unit A at 50,000/45,000 plus unit B with design 40,000 and no full value
            // gives DesignMWh 90,000, FullMWh 45,000 and health 90%.
            long totalSpec = 0, totalFull = 0, healthSpec = 0, healthFull = 0;
            bool anySpec = false, anyFull = false, anyHealth = false;
            foreach (var u in data.Units)
            {
                // Zero or negative capacities count as missing.
                bool haveSpec = u.DesignCapacityMWh != null && u.DesignCapacityMWh.Value > 0;
                bool haveFull = u.FullChargeCapacityMWh != null && u.FullChargeCapacityMWh.Value > 0;
                if (haveSpec) { totalSpec += u.DesignCapacityMWh.Value; anySpec = true; }
                if (haveFull) { totalFull += u.FullChargeCapacityMWh.Value; anyFull = true; }
                if (haveSpec && haveFull)
                {
                    healthSpec += u.DesignCapacityMWh.Value;
                    healthFull += u.FullChargeCapacityMWh.Value;
                    anyHealth = true;
                }
                // Keeps the largest non-negative cycle count over all units. The ?? seeds the
                // maximum with the first value found, and negative counts are skipped.
                if (u.CycleCount != null && u.CycleCount.Value >= 0)
                {
                    r.CycleCount = Math.Max(r.CycleCount ?? u.CycleCount.Value, u.CycleCount.Value);
                }
            }
            if (anySpec) r.DesignMWh = totalSpec;
            if (anyFull) r.FullMWh = totalFull;
            // The override is used only when no unit has both capacities, so measured values
            // always win over it.
            if (anyHealth) r.HealthPercent = healthFull * 100.0 / healthSpec;
            else if (data.HealthPercentOverride != null) r.HealthPercent = data.HealthPercentOverride.Value;

            // Health is rounded to two decimals. Wear is clamped at 0, so a health of 103.5 gives
            // wear 0 rather than -3.5.
            if (r.HealthPercent != null)
            {
                r.HealthPercent = Math.Round(r.HealthPercent.Value, 2);
                r.WearPercent = Math.Max(0, Math.Round(100.0 - r.HealthPercent.Value, 2));
            }
            // A null HealthPercent gives Unknown here. BuildRecommendation relies on this, because
            // every other status implies that health exists.
            r.Status = Classify(r.HealthPercent);

            // Runtimes are added only when full capacity is known, in the order of Profiles.
            // Minutes are usable Wh divided by watts, times 60; for example, 46 Wh at 8 W gives
            // 345 minutes.
            if (r.FullMWh != null)
            {
                double full = r.FullMWh.Value / 1000.0;
                double usable = full * UsableFraction;
                r.UsableWh = usable;
                foreach (var p in Profiles)
                {
                    var est = new RuntimeEstimate();
                    est.Profile = p.Name;
                    est.Watts = p.Watts;
                    est.Minutes = usable / p.Watts * 60.0;
                    r.Runtimes.Add(est);
                }
            }

            // Gets the summed full capacity so that it can derive charge percent, remaining energy
            // and time to full. The result is null when the data has no live state.
            r.Live = AnalyzeLive(data.Live, r.FullMWh);
            if (data.Recovered)
            {
                r.Warnings.Add("Some parts of the report were damaged; results are based on the readable values.");
            }
            if (r.HealthPercent != null && r.HealthPercent.Value < 50.0)
            {
                r.Warnings.Add("Health is below 50%: the battery holds less than half of its design capacity.");
            }
            if (r.Live != null && r.Live.Critical)
            {
                r.Warnings.Add(r.Live.IsSnapshot ? "The report flags the battery level as critical." : "Windows reports the battery as CRITICAL.");
            }
            // Any non-empty condition other than "Normal" (trimmed, case-insensitive) is reported
            // word for word.
            if (!string.IsNullOrEmpty(data.Condition) && !string.Equals(data.Condition.Trim(), "Normal", StringComparison.OrdinalIgnoreCase))
            {
                r.Warnings.Add("macOS reports the battery condition as \"" + data.Condition.Trim() + "\".");
            }
            // Must run before the zero-cycle check below, which reads r.History, and before
            // BuildRecommendation, which reads r.Trend.
            AnalyzeHistory(r, now);

            // A 0 that contradicts the measurements usually means "not reported"
            if (r.CycleCount != null && r.CycleCount.Value == 0
                && ((r.HealthPercent != null && r.HealthPercent.Value < 95.0) || r.History.Any(p => p.HealthPercent < 95.0)))
            {
                // History points with a zero cycle count are cleared as well, but only zeros;
                // other counts stay as reported.
                r.CycleCount = null;
                foreach (var pt in r.History)
                {
                    if (pt.CycleCount == 0) pt.CycleCount = null;
                }
            }
            // Set after the clearing, so a discarded 0 counts as not reported.
            r.CycleCountReported = r.CycleCount != null;
            if (r.CycleCount != null && r.CycleCount.Value > HighCycleCount)
            {
                r.Warnings.Add(Fmt.F("High cycle count: {0} cycles (more than {1}). Most laptop batteries are rated for 300-1000 cycles.", r.CycleCount.Value, HighCycleCount));
            }

            r.LaptopModel = LaptopModelText(data);
            // A blank friendly name becomes null rather than an empty string.
            r.LaptopName = string.IsNullOrWhiteSpace(data.LaptopFriendlyName) ? null : data.LaptopFriendlyName.Trim();
            // Unit values are passed in unit order to Fmt.FirstNonEmpty. The battery name also
            // seeds the fallback replacement link, so a null name gives the home link.
            r.BatteryName = Fmt.FirstNonEmpty(data.Units.Select(u => u.Id).ToArray());
            r.Manufacturer = Fmt.FirstNonEmpty(data.Units.Select(u => u.Manufacturer).ToArray());
            r.ReplacementUrl = FallbackUrl(r.BatteryName);
            // Built last because it reads Status, HealthPercent, WearPercent, CycleCount, Live and
            // Trend.
            r.Recommendation = BuildRecommendation(r);
            return r;
        }

        /// <summary>
        /// The online result is stored even when it is null. A part URL wins over a search URL, and
        /// with neither the FallbackUrl link stays. The recommendation text is not rebuilt here.
        /// </summary>
        public static void ApplyOnline(AnalysisResult r, OnlineResult online)
        {
            r.Online = online;
            if (online == null) return;
            if (online.Part != null && !string.IsNullOrEmpty(online.Part.Url))
            {
                r.ReplacementUrl = online.Part.Url;
            }
            else if (!string.IsNullOrEmpty(online.SearchUrl))
            {
                r.ReplacementUrl = online.SearchUrl;
            }
        }

        /// <summary>
        /// Explicit flags in the state take priority over inference from the Win32 status code. A
        /// missing code becomes 0, which matches none of the tested codes.
        /// </summary>
        public static LiveAnalysis AnalyzeLive(LiveState s, long? fullMWh)
        {
            if (s == null) return null;
            var l = new LiveAnalysis();
            l.IsSnapshot = s.IsSnapshot;
            l.IsSimulated = s.IsSimulated;

            int w32 = s.Win32BatteryStatus ?? 0;
            // Codes 6 to 9 mean charging. Code 1 means discharging, and so do codes 4 and 5 (low,
            // critical) unless power is known to be online.
            bool charging = s.Charging ?? (w32 >= 6 && w32 <= 9);
            bool discharging = s.Discharging
                ?? (w32 == 1 || ((w32 == 4 || w32 == 5) && s.PowerOnline != true));
            // If both flags end up true, charging wins.
            if (charging && discharging) discharging = false;
            bool? onAc = s.PowerOnline;
            // AC is inferred as on when charging or for codes 2 and 3, and as off when
            // discharging. Otherwise it stays null.
            if (onAc == null && (charging || w32 == 2 || w32 == 3)) onAc = true;
            else if (onAc == null && discharging) onAc = false;
            l.IsCharging = charging;
            l.IsDischarging = discharging;
            l.OnAc = onAc;
            // The level is critical if the flag says so or the code is 5 or 9.
            l.Critical = (s.Critical ?? false) || w32 == 5 || w32 == 9;

            long? remaining = s.RemainingCapacityMWh;
            l.ChargePercent = s.ChargePercent;
            // Percent is derived from remaining energy, capped at 100. For example, 30,000 of
            // 45,000 mWh gives 66.67, which rounds to 67.
            if (l.ChargePercent == null && remaining != null && fullMWh != null && fullMWh.Value > 0)
            {
                l.ChargePercent = (int)Math.Round(Math.Min(100.0, remaining.Value * 100.0 / fullMWh.Value));
            }
            // The reverse step derives remaining energy from the percent. For example, 40% of
            // 45,000 mWh gives 18,000 mWh.
            if (remaining == null && l.ChargePercent != null && fullMWh != null)
            {
                remaining = (long)Math.Round(fullMWh.Value * l.ChargePercent.Value / 100.0);
            }
            l.RemainingMWh = remaining;

            // State text is chosen in priority order: charging, discharging, on AC, then the Win32
            // code text. On AC the battery is "Fully charged" for code 3 or at 99% or more, and
            // "not charging" otherwise.
            if (charging) l.State = "Charging";
            else if (discharging) l.State = "Discharging (on battery)";
            else if (onAc == true) l.State = (w32 != 3 && (l.ChargePercent == null || l.ChargePercent.Value < 99)) ? "On AC power, not charging" : "Fully charged (on AC power)";
            else l.State = Win32StatusText(w32) ?? "Unknown";

            // Rates are in mW, so dividing by 1000 gives watts. Time to empty is remaining over
            // rate, times 60; for example, 30,000 mWh at 10,000 mW gives 180 minutes.
            if (discharging && s.DischargeRateMW != null && s.DischargeRateMW.Value > 0)
            {
                l.PowerWatts = s.DischargeRateMW.Value / 1000.0;
                l.PowerDirection = "discharge";
                if (remaining != null && remaining.Value > 0)
                {
                    l.TimeToEmptyMinutes = remaining.Value / (double)s.DischargeRateMW.Value * 60.0;
                }
            }
            else if (charging && s.ChargeRateMW != null && s.ChargeRateMW.Value > 0)
            {
                // Time to full uses the missing energy, clamped at 0. For example, 45,000 − 30,000
                // = 15,000 mWh at 30,000 mW gives 30 minutes.
                l.PowerWatts = s.ChargeRateMW.Value / 1000.0;
                l.PowerDirection = "charge";
                if (remaining != null && fullMWh != null)
                {
                    l.TimeToFullMinutes = Math.Max(0L, fullMWh.Value - remaining.Value) / (double)s.ChargeRateMW.Value * 60.0;
                }
            }
            // The Windows runtime estimate is kept only while discharging and only when it is
            // positive.
            if (discharging && s.WindowsRunTimeMinutes != null && s.WindowsRunTimeMinutes.Value > 0)
            {
                l.WindowsEstimateMinutes = s.WindowsRunTimeMinutes.Value;
            }
            if (s.VoltageMV != null && s.VoltageMV.Value > 0)
            {
                l.VoltageV = s.VoltageMV.Value / 1000.0;
            }
            return l;
        }

        /// <summary>
        /// Codes not listed, such as 0 or 10, return null, which AnalyzeLive turns into "Unknown".
        /// </summary>
        private static string Win32StatusText(int status)
        {
            switch (status)
            {
                case 1: return "Discharging";
                case 2: return "On AC power";
                case 3: return "Fully charged";
                case 4: return "Low";
                case 5: return "Critical";
                case 6: return "Charging";
                case 7: return "Charging (high)";
                case 8: return "Charging (low)";
                case 9: return "Charging (critical)";
                case 11: return "Partially charged";
                default: return null;
            }
        }

        /// <summary>
        /// Avoids repeating the manufacturer when the product already starts with it, ignoring
        /// case. "Maker" with "MAKER Book 14" gives the product alone, and "Maker" with "Book 14"
        /// gives "Maker Book 14". A blank product gives the manufacturer, or null.
        /// </summary>
        private static string LaptopModelText(BatteryData d)
        {
            string m = d.SystemManufacturer == null ? null : d.SystemManufacturer.Trim();
            string p = d.SystemProduct == null ? null : d.SystemProduct.Trim();
            if (string.IsNullOrEmpty(p)) return string.IsNullOrEmpty(m) ? null : m;
            if (string.IsNullOrEmpty(m) || p.StartsWith(m, StringComparison.OrdinalIgnoreCase)) return p;
            return m + " " + p;
        }

        /// <summary>
        /// Picks the date that projections count from: now in live mode, then the report time, then
        /// the End of the newest history point, then now. It must be called after History is
        /// filled.
        /// </summary>
        private static DateTime AnchorDate(AnalysisResult r, DateTime now)
        {
            if (r.Data.Mode == "live") return now;
            if (r.Data.ReportTime != null) return r.Data.ReportTime.Value;
            if (r.History.Count > 0) return r.History[r.History.Count - 1].End;
            return now;
        }

        private static void AnalyzeHistory(AnalysisResult r, DateTime now)
        {
            var raw = new List<HistoryEntry>();
            int ignored = 0;
            foreach (var e in r.Data.History.OrderBy(x => x.Start))
            {
                // Drops entries with non-positive capacities or a full charge under 20% of design.
                // For example, design 50,000 with full 9,000 is under 10,000 and is dropped.
                if (e.DesignCapacityMWh <= 0 || e.FullChargeCapacityMWh <= 0 || e.FullChargeCapacityMWh < e.DesignCapacityMWh * 0.2)
                {
                    ignored++;
                    continue;
                }
                raw.Add(e);
            }
            // Removes interior dips below 60% of both neighbours; the first and last entries are
            // never removed. Walking backwards means that after a removal the next check compares
            // against the already-filtered neighbour. For example, 40,000, 20,000, 41,000 loses
            // its middle entry, since 20,000 is under both 24,000 and 24,600.
            for (int i = raw.Count - 2; i >= 1; i--)
            {
                long c = raw[i].FullChargeCapacityMWh;
                if (c < raw[i - 1].FullChargeCapacityMWh * 0.6 && c < raw[i + 1].FullChargeCapacityMWh * 0.6)
                {
                    raw.RemoveAt(i);
                    ignored++;
                }
            }
            // The count covers both filters.
            r.IgnoredHistoryEntries = ignored;

            foreach (var e in raw)
            {
                var p = new HistoryPoint();
                p.Start = e.Start;
                // An End before Start is clamped to Start. The point's Date is the midpoint of the
                // interval.
                p.End = e.End < e.Start ? e.Start : e.End;
                p.Date = p.Start.AddTicks((p.End - p.Start).Ticks / 2);
                p.DesignMWh = e.DesignCapacityMWh;
                p.FullMWh = e.FullChargeCapacityMWh;
                p.HealthPercent = e.FullChargeCapacityMWh * 100.0 / e.DesignCapacityMWh;
                p.CycleCount = e.CycleCount;
                r.History.Add(p);
            }

            // Trend is always set, and both projections start as "not enough data". Each early
            // return below keeps those defaults.
            var trend = new TrendInfo();
            r.Trend = trend;
            trend.Anchor = AnchorDate(r, now);
            trend.To80 = NoData(80.0);
            trend.To65 = NoData(65.0);

            int n = r.History.Count;
            // Fewer than three points is too few for a fit.
            if (n < 3)
            {
                trend.Message = n == 0 ? "No capacity history in this data source." : Fmt.F("Not enough data: {0} history {1}, at least 3 are needed.", n, n == 1 ? "entry" : "entries");
                return;
            }
            DateTime t0 = r.History[0].Date;
            double spanDays = (r.History[n - 1].Date - t0).TotalDays;
            // The span is measured between the first and last midpoints and must be at least 14
            // days.
            if (spanDays < 14.0)
            {
                trend.Message = "Not enough data: the history covers less than two weeks.";
                return;
            }
            // Ordinary least squares of health against days since the first point. The slope is
            // (nΣxy − ΣxΣy) / (nΣxx − (Σx)²).
            double sx = 0, sy = 0, sxx = 0, sxy = 0;
            foreach (var pt in r.History)
            {
                double x = (pt.Date - t0).TotalDays;
                double y = pt.HealthPercent;
                sx += x; sy += y; sxx += x * x; sxy += x * y;
            }
            double denom = n * sxx - sx * sx;
            if (Math.Abs(denom) < 1e-9)
            {
                trend.Message = "Not enough data: all history entries have the same date.";
                return;
            }
            // Worked example: days 0, 30 and 60 with health 90, 89 and 88 give a slope of −1/30
            // per day. After the sign flip that is about 1.015% per month.
            double slopePerDay = (n * sxy - sx * sy) / denom;
            // Fmt.DaysPerMonth is 365.2425 / 12, the mean Gregorian month. The sign is flipped so that
            // wear is positive.
            double perMonth = -slopePerDay * Fmt.DaysPerMonth;
            // Only the stored value is rounded to three decimals. The projections use the
            // unrounded rate.
            trend.WearPerMonthPercent = Math.Round(perMonth, 3);
            // Overall health is preferred, with the newest history point as the fallback.
            double current = r.HealthPercent ?? r.History[n - 1].HealthPercent;
            // A rate of 0.01% per month or less, or a rising trend, counts as not declining. Then
            // Available is false and no future date is projected.
            bool declining = perMonth > 0.01;
            trend.Available = declining;
            trend.Message = declining
                ? Fmt.F("Average wear {0:0.00}% of design capacity per month.", perMonth)
                : "Not enough data to project: the history shows no declining trend.";
            trend.To80 = Project(r, 80.0, current, perMonth, declining, trend.Anchor, now);
            trend.To65 = Project(r, 65.0, current, perMonth, declining, trend.Anchor, now);
        }

        /// <summary>
        /// The default projection, with no date and not already reached.
        /// </summary>
        private static Projection NoData(double target)
        {
            var p = new Projection();
            p.TargetPercent = target;
            p.Text = "not enough data";
            return p;
        }

        /// <summary>
        /// The already-reached check comes first, so a target at or above current health is
        /// reported even without a declining trend.
        /// </summary>
        private static Projection Project(AnalysisResult r, double target, double current, double perMonth, bool declining, DateTime anchor, DateTime now)
        {
            var p = new Projection();
            p.TargetPercent = target;
            if (current <= target)
            {
                p.AlreadyReached = true;
                DateTime? crossing = FindCrossing(r.History, target);
                p.Date = crossing;
                p.Text = crossing == null ? Fmt.F("already below {0:0}%", target) : "already reached (around " + Fmt.MonthYear(crossing.Value) + ")";
                return p;
            }
            if (!declining)
            {
                p.Text = "not enough data";
                return p;
            }
            // For example, current 85, target 80 and 0.5% per month give 10 months, or about 304
            // days after the anchor. Over 240 months keeps MonthsFromAnchor but sets no date.
            double months = (current - target) / perMonth;
            p.MonthsFromAnchor = Math.Round(months, 1);
            if (months > 240)
            {
                p.Text = "not within the next 20 years at the current rate";
                return p;
            }
            p.Date = anchor.AddDays(months * Fmt.DaysPerMonth);
            // The wording counts from today when the anchor lies within 31 days of now, in either
            // direction, and from the report date otherwise.
            bool recent = Math.Abs((now - anchor).TotalDays) <= 31.0;
            p.Text = recent
                ? Fmt.F("~{0} (in about {1})", Fmt.MonthYear(p.Date.Value), Fmt.Months(months))
                : Fmt.F("~{0} (about {1} after the report date)", Fmt.MonthYear(p.Date.Value), Fmt.Months(months));
            return p;
        }

        /// <summary>
        /// Scans from the newest pair backwards and so returns the most recent downward crossing,
        /// by linear interpolation. For example, 82% at day 0 and 78% at day 40 with target 80 give
        /// frac 0.5, so day 20. It returns null when no adjacent pair crosses the target.
        /// </summary>
        private static DateTime? FindCrossing(List<HistoryPoint> points, double target)
        {
            for (int i = points.Count - 1; i > 0; i--)
            {
                var before = points[i - 1];
                var after = points[i];
                if (before.HealthPercent >= target && after.HealthPercent < target)
                {
                    double frac = (before.HealthPercent - target) / (before.HealthPercent - after.HealthPercent);
                    return before.Date.AddTicks((long)((after.Date - before.Date).Ticks * frac));
                }
            }
            return null;
        }

        /// <summary>
        /// One base sentence is chosen by status, then conditional sentences are appended. The 0.0
        /// defaults never reach the text of a known status, since only Unknown can lack health.
        /// </summary>
        private static string BuildRecommendation(AnalysisResult r)
        {
            var sb = new System.Text.StringBuilder();
            double h = r.HealthPercent ?? 0.0;
            double wear = r.WearPercent ?? 0.0;
            switch (r.Status)
            {
                case HealthStatus.Excellent:
                    sb.Append(Fmt.F("The battery is in excellent condition and still holds {0:0.0}% of its design capacity. No replacement is needed. To slow down wear, avoid keeping it at 100% for days, keep the laptop away from heat and use the manufacturer's charge-limit (conservation) mode if it has one.", h));
                    break;
                case HealthStatus.Good:
                    sb.Append(Fmt.F("The battery is in good condition with normal wear ({0:0.0}% of the capacity is lost). Runtime is a little shorter than when it was new, but a replacement is not needed yet. Check it again in a few months.", wear));
                    break;
                case HealthStatus.Worn:
                    sb.Append(Fmt.F("The battery is noticeably worn: it holds only {0:0.0}% of its design capacity, so a full charge lasts about {1:0}% less than when it was new. It still works, but plan a replacement in the coming months, especially if you often work unplugged.", h, wear));
                    break;
                case HealthStatus.ReplaceSoon:
                    sb.Append(Fmt.F("The battery has lost {0:0.0}% of its design capacity and should be replaced soon. Runtime is much shorter than when it was new, and the laptop may shut down unexpectedly under heavy load or in the cold.", wear));
                    break;
                default:
                    sb.Append("There is not enough information to assess the battery health (the design or full-charge capacity is missing). On a Windows laptop, create a full report with \"" + ReportException.CreateCommand + "\" and analyze it with --report.");
                    break;
            }
            if (r.CycleCount != null && r.CycleCount.Value > HighCycleCount)
            {
                sb.Append(Fmt.F(" The cycle count ({0}) is above {1}, beyond the rated lifespan of most laptop batteries, so capacity may drop faster from now on.", r.CycleCount.Value, HighCycleCount));
            }
            if (r.HealthPercent != null && r.HealthPercent.Value < 50.0)
            {
                sb.Append(" Because health is below 50%, also check the battery for swelling (a lifted touchpad or a bulging bottom cover) and stop using it if you see any.");
            }
            // Only a real live reading adds this. A snapshot's critical flag appears only among
            // the warnings.
            if (r.Live != null && r.Live.Critical && !r.Live.IsSnapshot)
            {
                sb.Append(" Windows currently reports a critical battery level: connect the charger.");
            }
            if (r.Status == HealthStatus.Good || r.Status == HealthStatus.Worn)
            {
                // The 65% date is added only for Good or Worn, with an available trend, a dated
                // projection, and the target not yet reached.
                if (r.Trend != null && r.Trend.Available && r.Trend.To65 != null && r.Trend.To65.Date != null && !r.Trend.To65.AlreadyReached)
                {
                    sb.Append(" At the current rate of wear it will drop to 65% around " + Fmt.MonthYear(r.Trend.To65.Date.Value) + ".");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Average power draw in watts for each usage type. The array order sets the order of the
        /// runtime list.
        /// </summary>
        private static readonly RuntimeProfile[] Profiles = new[]
        {
            new RuntimeProfile("Reading & idle", 5.0),
            new RuntimeProfile("Web browsing", 8.0),
            new RuntimeProfile("Office work", 10.0),
            new RuntimeProfile("Video streaming", 9.0),
            new RuntimeProfile("Video calls", 14.0),
            new RuntimeProfile("Photo & code builds", 25.0),
            new RuntimeProfile("Gaming / heavy load", 45.0),
        };
    }

    /// <summary>
    /// Carries the kind of report-reading failure. The exception message is the details text, not
    /// the friendly text.
    /// </summary>
    internal sealed class ReportException : Exception
    {
        public ReportException(ReportProblem problem, string details)
            : base(details)
        {
            Problem = problem;
        }

        public ReportException(ReportProblem problem, string details, Exception inner)
            : base(details, inner)
        {
            Problem = problem;
        }

        public ReportProblem Problem { get; private set; }

        public string FriendlyReason { get { return Friendly(Problem); } }

        /// <summary>
        /// Maps each problem to a snake_case code, with "unreadable" for any unlisted value.
        /// </summary>
        public string Code
        {
            get
            {
                switch (Problem)
                {
                    case ReportProblem.NotFound: return "not_found";
                    case ReportProblem.Folder: return "folder";
                    case ReportProblem.AccessDenied: return "access_denied";
                    case ReportProblem.Empty: return "empty";
                    case ReportProblem.TooLarge: return "too_large";
                    case ReportProblem.Binary: return "binary";
                    case ReportProblem.Damaged: return "damaged";
                    case ReportProblem.NotBatteryReport: return "not_a_battery_report";
                    case ReportProblem.Unrecognized: return "unrecognized_format";
                    case ReportProblem.NoBatteryData: return "no_battery_data";
                    default: return "unreadable";
                }
            }
        }

        /// <summary>
        /// User-facing sentence for each problem, with a generic read failure as the fallback.
        /// </summary>
        public static string Friendly(ReportProblem problem)
        {
            switch (problem)
            {
                case ReportProblem.NotFound: return "The file could not be found. It may have been moved or deleted.";
                case ReportProblem.Folder: return "A folder was chosen instead of a report file.";
                case ReportProblem.AccessDenied: return "Windows did not allow the file to be opened.";
                case ReportProblem.Empty: return "The file is empty.";
                case ReportProblem.TooLarge: return "The file is far too large to be a battery report.";
                case ReportProblem.Binary: return "The file is not a text report (it looks like a program, picture or archive).";
                case ReportProblem.Damaged: return "The file looks damaged or incomplete.";
                case ReportProblem.NotBatteryReport: return "The file is not a battery report.";
                case ReportProblem.Unrecognized: return "The file is not in a format the analyzer knows.";
                case ReportProblem.NoBatteryData: return "The report contains no battery data. It was probably created on a desktop PC.";
                default: return "The file could not be read.";
            }
        }

        public const string Headline = "This file isn't a battery report we can read";
        /// <summary>
        /// Command quoted in the Unknown-status recommendation for creating a full report.
        /// </summary>
        public const string CreateCommand = "powercfg /batteryreport /xml /output battery-report.xml";
    }
}
