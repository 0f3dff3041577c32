/*
 * Tests for the battery analyzer command. Report mode gets a battery-report XML built in memory,
 * or damaged variants of it: good input must print health, runtime, trend and links with exit 0,
 * and bad input must give a problem code with exit 2. Online lookup runs against a port with
 * nothing listening, or against a python catalog stub from the stubs folder. Live and monitor
 * modes start the exe as a child process, with the stubs folder as working directory and
 * POWER_SUPPLY_DIR pointing at a fake battery folder. Analyze, AnalyzeLive and ParseResponse are
 * also called directly on hand-built data.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using BatteryAnalyzer;
using Xunit;

public class AnalyzerTests : IDisposable
{
    /// <summary>
    /// CodeBase is a file URI, and LocalPath turns it into a path. That path is used both to launch
    /// the analyzer as a process and to search upward for the stubs folder.
    /// </summary>
    static readonly string Exe = new Uri(typeof(Analyzer).Assembly.CodeBase).LocalPath;
    readonly string dir = Path.Combine(Path.GetTempPath(), "analyzer-tests-" + Guid.NewGuid().ToString("N"));

    public AnalyzerTests() { Directory.CreateDirectory(dir); }
    public void Dispose() { Directory.Delete(dir, true); }

    /// <summary>
    /// With a design capacity of 57000 and a full charge of 48000, health is 48000/57000 = 84.2%,
    /// matching the "Health: 84.2% Good" line that ReportPrintsHealthTrendAndRecommendation
    /// expects.
    /// </summary>
    const string Battery = "<Battery><Id>5B10W13930</Id><Manufacturer>SMP</Manufacturer><Chemistry>LiP</Chemistry>"
        + "<DesignCapacity>57000</DesignCapacity><FullChargeCapacity>48000</FullChargeCapacity><CycleCount>310</CycleCount></Battery>";

    /// <summary>
    /// Builds a complete report with one history entry per value passed in. Entries are three
    /// months apart from a fixed start, each spanning a single day, all with a design capacity of
    /// 57000.
    /// </summary>
    static string Xml(string batteries, params int[] fullByMonth)
    {
        string history = string.Concat(fullByMonth.Select((full, i) => string.Format(
            "<HistoryEntry LocalStartDate=\"{0:yyyy-MM-dd}T00:00:00\" LocalEndDate=\"{0:yyyy-MM-dd}T23:00:00\" DesignCapacity=\"57000\" FullChargeCapacity=\"{1}\" />",
            new DateTime(2023, 6, 1).AddMonths(i * 3), full)));
        return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<BatteryReport xmlns=\"http://schemas.microsoft.com/battery/2012\">"
            + "<ReportInformation><LocalScanTime>2024-06-01T10:00:00</LocalScanTime></ReportInformation>"
            + "<SystemInformation><SystemManufacturer>LENOVO</SystemManufacturer><SystemProductName>20XW0055GE</SystemProductName></SystemInformation>"
            + "<Batteries>" + batteries + "</Batteries><History>" + history + "</History></BatteryReport>";
    }

    /// <summary>
    /// Five quarterly points. The 5000 stands far below its neighbours, and the report test expects
    /// it to be the one ignored.
    /// </summary>
    static string Report => Xml(Battery, 56000, 54000, 5000, 52000, 50000);

    /// <summary>
    /// Invokes the assembly's entry point in this process and captures stdout by swapping
    /// Console.Out. The finally block restores the old writer even when the entry point throws,
    /// which Invoke surfaces as a TargetInvocationException. The cast requires the entry point to
    /// return an int.
    /// </summary>
    static (int, string) Run(params string[] args)
    {
        TextWriter old = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try { return ((int)typeof(Analyzer).Assembly.EntryPoint.Invoke(null, new object[] { args }), output.ToString()); }
        finally { Console.SetOut(old); }
    }

    /// <summary>
    /// Binding to port 0 lets the OS choose a free port, which is released straight away. The port
    /// is free, but nothing listens on it.
    /// </summary>
    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>
    /// Each read picks a new port, giving a base URL where connections fail. That failure yields
    /// the "could not connect" lookup line.
    /// </summary>
    static string ClosedBase => "http://127.0.0.1:" + FreePort();

    /// <summary>
    /// Only stdout is redirected. An empty WorkingDirectory means the current directory, and
    /// POWER_SUPPLY_DIR is set only when a folder is given.
    /// </summary>
    static Process Start(string file, string args, string cwd = null, string powerSupply = null)
    {
        var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = cwd ?? "" };
        if (powerSupply != null) psi.EnvironmentVariables["POWER_SUPPLY_DIR"] = powerSupply;
        return Process.Start(psi);
    }

    static string Stubs
    {
        get
        {
            string d = Path.GetDirectoryName(Exe);
            while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d);
            return Path.Combine(d, "stubs");
        }
    }

    [Fact]
    public void ReportPrintsHealthTrendAndRecommendation()
    {
        string file = Path.Combine(dir, "report.xml");
        File.WriteAllText(file, Report);
        var (code, text) = Run("--report", file, "--api-base", ClosedBase);
        Assert.Equal(0, code);
        foreach (string part in new[] { "Laptop model:     LENOVO 20XW0055GE", "Health:           84.2% Good", "Cycle count:      310",
            "Gaming / heavy load (45.0 W)    59 min", "History:          4 points used, 1 ignored",
            "Down to 80%:      ~Nov 2024 (about 5 months after the report date)", "it will drop to 65% around May 2026.",
            "Online lookup:    unavailable: could not connect to the server",
            "Replacement:      https://battery-shop.example/search?q=5B10W13930&utm_source=analyzer" })
            Assert.Contains(part, text);
    }

    [Theory]
    [InlineData("empty", 2, "Code: empty")]
    [InlineData("folder", 2, "Code: folder")]
    [InlineData("missing", 2, "Code: not_found")]
    [InlineData("html", 2, "Code: not_a_battery_report")]
    [InlineData("otherxml", 2, "Code: not_a_battery_report")]
    [InlineData("binary", 2, "Code: binary")]
    [InlineData("large", 2, "Code: too_large")]
    [InlineData("text", 2, "Code: unrecognized_format")]
    [InlineData("cut", 2, "Code: damaged")]
    [InlineData("nobattery", 2, "Code: no_battery_data")]
    [InlineData("recovered", 0, "Some parts of the report were damaged")]
    public void ReportProblemsByKind(string kind, int exit, string expected)
    {
        // The file is named after its kind. "missing" has no case below, so the path never exists
        // and the analyzer reports not_found.
        string file = Path.Combine(dir, kind);
        switch (kind)
        {
            case "empty": File.WriteAllText(file, " \r\n"); break;
            case "folder": Directory.CreateDirectory(file); break;
            case "html": File.WriteAllText(file, "<!DOCTYPE html><html><head><title>Battery report</title></head></html>"); break;
            case "otherxml": File.WriteAllText(file, "<?xml version=\"1.0\"?><Catalog><Battery/></Catalog>"); break;
            case "binary": File.WriteAllBytes(file, new byte[] { 0x50, 0x4b, 3, 4, 0, 0, 0x3c }); break;
            // SetLength makes a 65 MiB file (65L << 20 bytes) without writing its content, which
            // must be rejected as too_large.
            case "large": using (var f = File.Create(file)) f.SetLength(65L << 20); break;
            case "text": File.WriteAllText(file, "Battery report\r\nDesign capacity 57,000 mWh"); break;
            // The cut ends 20 characters past "<Batteries>", in the middle of the battery element,
            // so no usable battery data survives and the result is damaged.
            case "cut": File.WriteAllText(file, Report.Substring(0, Report.IndexOf("<Batteries>") + 20)); break;
            case "nobattery": File.WriteAllText(file, Xml("", 56000, 54000)); break;
            // This cut falls inside the history instead, after the battery data. The analyzer
            // still succeeds with exit 0 and warns about damaged parts.
            case "recovered": File.WriteAllText(file, Report.Substring(0, Report.IndexOf("<History>") + 30)); break;
        }
        var (code, text) = Run("--report", file, "--api-base", ClosedBase);
        Assert.Equal(exit, code);
        Assert.Contains(expected, text);
        // Every exit-2 report failure must start its output with the shared headline.
        if (exit == 2) Assert.StartsWith(ReportException.Headline, text);
    }

    [Fact]
    public void BadApiBaseExits2()
    {
        // A query string in --api-base is rejected with exit 2 before any report is read.
        var (code, text) = Run("--api-base", "http://127.0.0.1:1/x?y=1");
        Assert.Equal(2, code);
        Assert.Contains("must not contain a query string", text);
    }

    [Fact]
    public void ApiBaseLooksUpTheCatalog()
    {
        int port = FreePort();
        string file = Path.Combine(dir, "report.xml");
        File.WriteAllText(file, Report);
        using (Process server = Start("python3", "catalog_server.py " + port, Stubs))
        {
            try
            {
                // Polls up to 50 times, 100 ms apart (about 5 seconds), until a TCP connect to the
                // stub server succeeds. The TcpClient constructor connects immediately.
                for (int i = 0; i < 50; i++)
                {
                    try { new TcpClient("127.0.0.1", port).Close(); break; }
                    catch (SocketException) { System.Threading.Thread.Sleep(100); }
                }
                // The links come on the host that was asked, so SafeUrl keeps them.
                var (code, text) = Run("--report", file, "--api-base", "http://localhost:" + port);
                Assert.Equal(0, code);
                Assert.Contains("Online lookup:    ok", text);
                Assert.Contains("Battery found:    Lenovo L18M3P71 laptop battery, 57.00 Wh http://localhost:" + port + "/battery/5b10w13930", text);
                Assert.Contains("Replacement:      http://localhost:" + port + "/part/5b10w13930", text);
            }
            finally { server.Kill(); }
        }
    }

    [Theory]
    [InlineData("full", "Full charge:      49.50 Wh")]
    [InlineData("empty", "Note:             powercfg /batteryreport: the report lists no batteries.")]
    [InlineData("none", "Note:             powercfg /batteryreport: no battery is installed (error 0x10d2).")]
    public void LiveStartReadsBatteryThroughPowercfg(string battery, string expected)
    {
        // The "none" row leaves the battery folder absent. The "empty" row creates the folder with
        // no files in it.
        string bat = Path.Combine(dir, "BAT0");
        if (battery != "none") Directory.CreateDirectory(bat);
        if (battery == "full")
        {
            File.WriteAllText(Path.Combine(bat, "energy_full_design"), "57000000\n");
            // The expected output shows 49500000 as 49.50 Wh.
            File.WriteAllText(Path.Combine(bat, "energy_full"), "49500000\n");
            File.WriteAllText(Path.Combine(bat, "model_name"), "5B10W51867\n");
        }
        using (Process p = Start("mono", "\"" + Exe + "\" --api-base " + ClosedBase, Stubs, dir))
        {
            // All of stdout is read before WaitForExit, so the child can never block on a full
            // pipe.
            string text = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
            Assert.Contains(expected, text);
        }
    }

    [Fact]
    public void MonitorPrintsALinePerReading()
    {
        // --monitor keeps printing until killed. Only the first line is read before the process is
        // killed.
        using (Process p = Start("mono", "\"" + Exe + "\" --monitor"))
        {
            string line = p.StandardOutput.ReadLine();
            p.Kill();
            Assert.Matches(@"^\d\d:\d\d:\d\d  no battery found \(WMI Win32_Battery: ", line);
        }
    }

    /// <summary>
    /// Each "day:capacity" pair is a history entry that many days after the start. In the flat
    /// 50000 row nothing declines. In the row with days 0, 5 and 10, the last entry ends on day 11,
    /// under two weeks. In the first row, three of the seven entries are ignored, as asserted.
    /// </summary>
    [Theory]
    [InlineData("0:57000 30:56000 60:30000 90:55000 120:0 150:54000 180:5000", 3, "Average wear 1.03% of design capacity per month.", "~Sep 2025 (in about 14 months)")]
    [InlineData("0:48000 60:46000 120:44000", 0, "Average wear 1.78% of design capacity per month.", "already reached (around Mar 2024)")]
    [InlineData("0:50000 30:50000 60:50000", 0, "Not enough data to project: the history shows no declining trend.", "not enough data")]
    [InlineData("0:50000 5:49000 10:48000", 0, "Not enough data: the history covers less than two weeks.", "not enough data")]
    [InlineData("0:50000 30:49000", 0, "Not enough data: 2 history entries, at least 3 are needed.", "not enough data")]
    public void HistoryIsFilteredAndTrended(string history, int ignored, string message, string to80)
    {
        var data = new BatteryData { Mode = "report" };
        DateTime start = new DateTime(2024, 1, 1);
        foreach (string[] e in history.Split(' ').Select(s => s.Split(':')))
            data.History.Add(new HistoryEntry { Start = start.AddDays(int.Parse(e[0])), End = start.AddDays(int.Parse(e[0]) + 1), DesignCapacityMWh = 57000, FullChargeCapacityMWh = long.Parse(e[1]) });
        // The report time is the end of the latest entry, so projections count from there.
        data.ReportTime = data.History.Max(e => e.End);
        AnalysisResult r = Analyzer.Analyze(data, data.ReportTime.Value);
        Assert.Equal(ignored, r.IgnoredHistoryEntries);
        Assert.Equal(message, r.Trend.Message);
        Assert.Equal(to80, r.Trend.To80.Text);
    }

    [Theory]
    [InlineData(null, null, null, 1, null, 30000L, 10000L, null, "Discharging (on battery)", 75, 180.0)]
    [InlineData(null, null, null, 6, null, 20000L, null, 20000L, "Charging", 50, 60.0)]
    [InlineData(true, true, null, null, 40, null, 5000L, 20000L, "Charging", 40, 72.0)]
    [InlineData(null, null, true, null, 100, null, null, null, "Fully charged (on AC power)", 100, null)]
    [InlineData(null, null, true, null, 80, null, null, null, "On AC power, not charging", 80, null)]
    [InlineData(null, null, null, 5, null, 41000L, null, null, "Discharging (on battery)", 100, null)]
    public void LiveStateFollowsFlagsAndRates(bool? charging, bool? discharging, bool? online, int? w32, int? percent,
        long? remaining, long? dischargeMW, long? chargeMW, string state, int charge, double? minutes)
    {
        var s = new LiveState { Charging = charging, Discharging = discharging, PowerOnline = online, Win32BatteryStatus = w32,
            ChargePercent = percent, RemainingCapacityMWh = remaining, DischargeRateMW = dischargeMW, ChargeRateMW = chargeMW };
        // In these rows, 40000 acts as the full capacity. Row 1: 30000/40000 is 75%, and 30000 at
        // 10000 mW is 180 minutes to empty. Row 3: 40% is 16000, and the missing 24000 at 20000 mW
        // is 72 minutes to full; the discharge rate is not used. Row 6: a remaining 41000 is
        // capped at 100%.
        LiveAnalysis l = Analyzer.AnalyzeLive(s, 40000);
        Assert.Equal(state, l.State);
        Assert.Equal(charge, l.ChargePercent);
        // Each row expects at most one of the two times, so the assertion compares whichever one
        // is set.
        Assert.Equal(minutes, l.TimeToEmptyMinutes ?? l.TimeToFullMinutes);
        // Critical must be true exactly when the Win32 battery status is 5.
        Assert.Equal(w32 == 5, l.Critical);
    }

    [Theory]
    [InlineData("{\"part\":{\"pn\":\"A1\",\"url\":\"https://shop.lanmelio.com/p/a1\"},\"batteries\":[]}", "https://shop.lanmelio.com/p/a1 0")]
    [InlineData("{\"part\":{\"pn\":\"A1\",\"url\":\"http://127.0.0.1:4323/p/a1\"}}", "http://127.0.0.1:4323/p/a1 0")]
    [InlineData("{\"part\":{\"pn\":\"A1\",\"url\":\"https://evil.example/p\"}}", "no url 0")]
    [InlineData("{\"part\":{\"url\":\"https://xlanmelio.com/p\"}}", "no part 0")]
    [InlineData("{\"part\":{\"url\":\"javascript:alert(1)\"}}", "no part 0")]
    [InlineData("{\"batteries\":[{\"title\":\"T\"},{\"brand\":\"B\"},5,{\"part_number\":\"P\"}]}", "no part 2")]
    [InlineData("[1]", "unexpected JSON in the response")]
    [InlineData("{\"items\":[]}", "unexpected JSON in the response (no \"batteries\" or \"part\")")]
    [InlineData("<html>", "invalid JSON in the response")]
    public void ResponseIsParsedAndUrlsFiltered(string json, string expected)
    {
        // ParseResponse is private, so it is reached through reflection. The second argument is
        // the base URI the request went to: a URL on that host is kept, while one on another host
        // comes back as "no url". In the batteries row, four entries give a count of 2.
        MethodInfo parse = typeof(OnlineLookup).GetMethod("ParseResponse", BindingFlags.NonPublic | BindingFlags.Static);
        string actual;
        try
        {
            var r = (OnlineResult)parse.Invoke(null, new object[] { json, new Uri("http://127.0.0.1:4323") });
            actual = (r.Part == null ? "no part" : r.Part.Url ?? "no url") + " " + r.Batteries.Count;
        }
        catch (TargetInvocationException ex) { actual = ex.InnerException.Message; }
        Assert.Equal(expected, actual);
    }
}
