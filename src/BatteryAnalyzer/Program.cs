/*
 * Reads a battery's data, either live from this machine or from a powercfg XML report, analyzes
 * it, hands the result to OnlineLookup.Run and prints it as labelled console lines. Main handles
 * --monitor first, and that path loops forever printing one short live line at a time. Otherwise
 * --api-base is checked before any data is collected. A bad base or a ReportException exits with
 * 2, and a finished run exits with 0. Print reads only the AnalysisResult and sends every labelled
 * value through Line.
 */
using System;
using System.Threading;

namespace BatteryAnalyzer
{
    /// <summary>
    /// BatteryAnalyzer.exe [--report FILE] [--api-base URL] [--monitor]: analyzes this machine's
    /// battery or a powercfg XML battery report and prints the result as plain text.
    /// </summary>
    internal static class Program
    {
        static int Main(string[] args)
        {
            // --monitor is looked for before any other option, so it wins over --report and
            // --api-base, which are then never read.
            if (Array.IndexOf(args, "--monitor") >= 0)
            {
                Monitor();
                return 0;
            }
            Uri apiBase = new Uri(OnlineLookup.DefaultApiBase);
            string baseText = Option(args, "--api-base"), error;
            // Option gives "" when --api-base is the last argument, and that is not null, so an
            // empty base still goes to TryParseBase and can fail there.
            if (baseText != null && !OnlineLookup.TryParseBase(baseText, out apiBase, out error))
            {
                Console.WriteLine(error);
                return 2;
            }
            string report = Option(args, "--report");
            BatteryData data;
            try
            {
                // Without --report the data comes from the machine itself; with it, only the named
                // file is read.
                data = report == null ? LiveCollector.Collect() : ReportParser.ParseFile(report);
                // A report that parses but lists no battery unit counts as a report error, while
                // live collection with no battery goes on to analysis.
                if (report != null && data.Units.Count == 0) throw new ReportException(ReportProblem.NoBatteryData, "The battery report lists no battery.");
            }
            catch (ReportException ex)
            {
                // The error is printed in a fixed order: the shared headline, the friendly reason,
                // the message and then the code.
                Console.WriteLine(ReportException.Headline);
                Console.WriteLine(ex.FriendlyReason);
                Console.WriteLine(ex.Message);
                Console.WriteLine("Code: " + ex.Code);
                return 2;
            }
            AnalysisResult r = Analyzer.Analyze(data, DateTime.Now);
            OnlineLookup.Run(r, apiBase);
            Print(r);
            return 0;
        }

        /// <summary>The value after name; "" when name ends the line, null when it is absent.</summary>
        static string Option(string[] args, string name)
        {
            int i = Array.IndexOf(args, name);
            // Only the first occurrence of name counts; for args {"--report"}, i is 0 and 1 < 1
            // fails, so the result is "".
            return i < 0 ? null : i + 1 < args.Length ? args[i + 1] : "";
        }

        static void Print(AnalysisResult r)
        {
            Line("Battery", r.BatteryName);
            Line("Maker", r.Manufacturer);
            Line("Laptop model", r.LaptopModel);
            Line("Laptop name", r.LaptopName);
            Line("Design capacity", r.DesignMWh == null ? null : Fmt.Wh(r.DesignMWh.Value));
            Line("Full charge", r.FullMWh == null ? null : Fmt.Wh(r.FullMWh.Value));
            // With no health percentage, only the status label is printed.
            Line("Health", (r.HealthPercent == null ? "" : Fmt.Pct(r.HealthPercent.Value) + " ") + Analyzer.StatusLabel(r.Status));
            Line("Wear", r.WearPercent == null ? null : Fmt.Pct(r.WearPercent.Value));
            // The reported flag decides the text here, not a null check.
            Line("Cycle count", r.CycleCountReported ? Fmt.F("{0}", r.CycleCount) : "not reported");
            Line("Usable", r.UsableWh == null ? null : Fmt.WattHours(r.UsableWh.Value));
            // Each runtime gets its own indented line, with the profile and its wattage padded to
            // 32 columns.
            foreach (RuntimeEstimate e in r.Runtimes)
                Console.WriteLine(Fmt.F("  {0,-32}{1}", e.Profile + " (" + Fmt.Watts(e.Watts) + ")", Fmt.Duration(e.Minutes)));
            LiveAnalysis l = r.Live;
            Line("Live state", l == null ? null : l.State);
            // Charge, power and times are printed only when a live analysis exists; otherwise only
            // "Live state" appears, with a dash.
            if (l != null)
            {
                Line("Charge", l.ChargePercent == null ? null : Fmt.F("{0}%", l.ChargePercent));
                Line("Power", l.PowerWatts == null ? null : Fmt.Watts(l.PowerWatts.Value) + " " + l.PowerDirection);
                Line("Time to empty", l.TimeToEmptyMinutes == null ? null : Fmt.Duration(l.TimeToEmptyMinutes.Value));
                Line("Time to full", l.TimeToFullMinutes == null ? null : Fmt.Duration(l.TimeToFullMinutes.Value));
            }
            Line("History", Fmt.F("{0} points used, {1} ignored", r.History.Count, r.IgnoredHistoryEntries));
            Line("Trend", r.Trend.Message);
            Line("Down to 80%", r.Trend.To80.Text);
            Line("Down to 65%", r.Trend.To65.Text);
            foreach (string w in r.Warnings) Line("Warning", w);
            foreach (string n in r.Data.Notes) Line("Note", n);
            foreach (string s in r.Data.Sources) Line("Source", s);
            Console.WriteLine("Recommendation:");
            foreach (string line in Fmt.Wrap(r.Recommendation, 76)) Console.WriteLine("  " + line);
            Line("Online lookup", r.OnlineStatus + (r.OnlineMessage == null ? "" : ": " + r.OnlineMessage));
            if (r.Online != null)
            {
                // Trim drops the leftover space when one of the two parts comes out empty.
                if (r.Online.Part != null) Line("Part", Fmt.F("{0} {1}", r.Online.Part.PartNumber, r.Online.Part.Url).Trim());
                if (r.Online.Laptop != null) Line("Laptop found", Fmt.F("{0} {1}", r.Online.Laptop.Name, r.Online.Laptop.Url).Trim());
                foreach (OnlineBattery b in r.Online.Batteries)
                    Line("Battery found", Fmt.F("{0}{1} {2}", b.Title ?? b.PartNumber, b.CapacityWh == null ? "" : ", " + Fmt.WattHours(b.CapacityWh.Value), b.Url).Trim());
            }
            Line("Replacement", r.ReplacementUrl);
        }

        static void Line(string label, string value)
        {
            // The label and its colon are padded to 18 columns, and a null value prints as an em
            // dash.
            Console.WriteLine(Fmt.F("{0,-18}{1}", label + ":", value ?? Glyph.EmDash));
        }

        /// <summary>One line per reading until the process is stopped.</summary>
        static void Monitor()
        {
            while (true)
            {
                LiveSample s = LiveCollector.ReadSample();
                // Each sample is analyzed on its own, with nothing carried over from earlier
                // readings.
                LiveAnalysis l = Analyzer.AnalyzeLive(s.State, s.FullMWh);
                string time = DateTime.Now.ToString("HH:mm:ss", Fmt.Inv);
                Console.WriteLine(!s.Found
                    ? Fmt.F("{0}  no battery found ({1})", time, string.Join(" ", s.Notes))
                    : Fmt.F("{0}  battery found, charge {1}, {2}, power {3}, full {4}", time,
                        l.ChargePercent == null ? Glyph.EmDash : Fmt.F("{0}%", l.ChargePercent), l.State,
                        l.PowerWatts == null ? Glyph.EmDash : Fmt.Watts(l.PowerWatts.Value),
                        s.FullMWh == null ? Glyph.EmDash : Fmt.Wh(s.FullMWh.Value)));
                // Readings are five seconds apart, and the loop has no exit of its own.
                Thread.Sleep(5000);
            }
        }
    }
}
