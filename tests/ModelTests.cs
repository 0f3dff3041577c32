/*
 * Unit tests for the alarm model, with time driven by a ManualClock so every step is
 * deterministic. EngineTests run AlarmCore through a short step language and record the events it
 * raises as one string per scenario. Other classes cover quiet hours, how settings load and save,
 * the per-day CSV history store, period statistics, charging hints, minutes-to-level estimates and
 * slope tracking. SimulationTests run scripts through the exe and check its alert log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LanmeLio.Alarm;
using Xunit;

public class EngineTests
{
    // Steps, one a space: "20d" battery 20% unplugged, "80a" plugged in and charging, "80i" plugged
    // in and not charging (each reading one minute after the last); "+5m" moves the clock;
    // D dismiss, S snooze, P pause/resume, T tick, N no battery.
    // Events: R:id raised, r:id reminder, C:reason cleared, Z snoozed, P pause changed.
    static string Run(string levels, string steps)
    {
        // Low20 and High80 are on in a fresh AlarmSettings, so every level is first turned off and
        // then only the listed ones are enabled.
        var s = new AlarmSettings { Low20 = false, High80 = false };
        foreach (string l in levels.Split(','))
        {
            if (l == "low20") s.Low20 = true;
            else if (l == "high80") s.High80 = true;
            else if (l == "high90") s.High90 = true;
            else if (l == "full100") s.Full100 = true;
            else if (l.StartsWith("custom")) { s.CustomOn = true; s.CustomPercent = int.Parse(l.Substring(6)); }
        }
        var clock = new ManualClock { Now = new DateTime(2024, 5, 2, 12, 0, 0) };
        var core = new AlarmCore(s, clock, false, null);
        var ev = new List<string>();
        core.AlertRaised += (a, rem) => ev.Add((rem ? "r:" : "R:") + a.Level.Id + (a.Stalled ? "/stalled" : "") + (a.ReportedFull ? "/reported" : ""));
        core.AlertCleared += (a, why) => ev.Add("C:" + why);
        core.AlertSnoozed += a => ev.Add("Z");
        core.PauseChanged += () => ev.Add("P");
        foreach (string w in steps.Split(' '))
        {
            switch (w[0])
            {
                case '+': clock.Now += SimDriver.ParseDuration(w.Substring(1), 0); break;
                case 'D': core.Dismiss(); break;
                case 'S': core.Snooze(); break;
                case 'P': core.TogglePause(); break;
                case 'T': core.Tick(clock.Now); break;
                // Every reading or N step first advances the clock one minute. So in "97a +10m
                // 97a" the two readings are 11 minutes apart.
                case 'N': clock.Now = clock.Now.AddMinutes(1); core.Feed(PowerReading.NoBattery(clock.Now)); break;
                default:
                    clock.Now = clock.Now.AddMinutes(1);
                    char k = w[w.Length - 1];
                    // The last character selects the power state: 'd' is unplugged, 'a' is plugged
                    // in and charging, and any other character is plugged in and not charging. The
                    // digits before it are the percent.
                    core.Feed(new PowerReading { Time = clock.Now, HasBattery = true, Percent = int.Parse(w.Substring(0, w.Length - 1)), OnAc = k != 'd', Charging = k == 'a' });
                    break;
            }
        }
        return string.Join(" ", ev);
    }

    /// <summary>
    /// Trace of row 1: 20d raises low20 and D dismisses it. 19d, 22d and 20d stay silent because 22
    /// is only 2 points above 20. 23d re-arms the level, and the next 20d raises it again.
    /// </summary>
    [Theory]
    // Arming and hysteresis: a dismissed level comes back only 3 points away, or on a power change.
    [InlineData("low20", "25d 20d D 19d 22d 20d 23d 20d", "R:low20 C:Dismissed R:low20")]
    [InlineData("high80", "80a D 78a 80a 77a 80a", "R:high80 C:Dismissed R:high80")]
    [InlineData("high80", "80a D 80d 80a", "R:high80 C:Dismissed R:high80")]
    [InlineData("low20", "25d 20d 20a 20d", "R:low20 C:PluggedIn R:low20")]
    [InlineData("high80", "78a 81a 81d", "R:high80 C:Unplugged")]
    [InlineData("low20", "20d N", "R:low20 C:NoBattery")]
    // Started already past an arm-up level and not charging: history, not news.
    [InlineData("high80", "96i 96i", "")]
    [InlineData("high80", "96i 96d 96a", "R:high80")]
    // Full: at 100, reported full short of it, stalled, and back only below 90.
    [InlineData("full100", "99a 100a", "R:full100")]
    [InlineData("full100", "96a 96i", "R:full100/reported")]
    [InlineData("full100", "97a +10m 97a", "R:full100/stalled")]
    [InlineData("full100", "97a +8m 97a", "")]
    [InlineData("full100", "99a 100i D 91i 100i 90i 100i", "R:full100 C:Dismissed R:full100")]
    // A charge held by the laptop's own limit keeps an arm-up level where it is.
    [InlineData("high80", "80a D 80i 76i 80a", "R:high80 C:Dismissed R:high80")]
    [InlineData("high80", "80a D 80i +3m 80i 76i 80a", "R:high80 C:Dismissed")]
    // Snooze comes back once, as a reminder; pause holds alerts back and clears the one up.
    [InlineData("high80", "80a S +4m T S +1m T", "R:high80 Z r:high80")]
    [InlineData("low20", "25d P 19d +60m T", "P P R:low20")]
    [InlineData("low20", "20d P", "R:low20 C:Paused P")]
    [InlineData("low20", "25d P P 19d", "P P R:low20")]
    // One alert at a time: the highest arm-up or lowest arm-down level, and a higher one replaces it.
    [InlineData("high80,high90", "79a 91a 91a", "R:high90")]
    [InlineData("high80,high90", "79a 80a 90a", "R:high80 C:Replaced R:high90")]
    [InlineData("low20,custom30", "35d 15d 16d", "R:low20")]
    [InlineData("low20,custom30", "35d 30d 20d", "R:custom C:Replaced R:low20")]
    public void Rules(string levels, string steps, string expected)
    {
        // Stalled rows: 97a held for 11 minutes raises full100/stalled, while 9 minutes ("+8m")
        // raises nothing.
        Assert.Equal(expected, Run(levels, steps));
    }

    [Fact]
    public void SettingsChangeDropsTheAlertOfALevelTurnedOff()
    {
        var s = new AlarmSettings();
        var core = new AlarmCore(s, new ManualClock { Now = new DateTime(2024, 5, 2, 12, 0, 0) }, false, null);
        var ev = new List<ClearReason>();
        core.AlertCleared += (a, why) => ev.Add(why);
        // Default settings have High80 on, so one reading of 80% while charging opens the first
        // high80 alert.
        core.Feed(new PowerReading { Time = core.Clock.Now, HasBattery = true, Percent = 80, OnAc = true, Charging = true });
        Assert.Equal("high80#1", core.Engine.Current.LogId);
        s.High80 = false;
        // ApplySettings has to run after the change. Only then is the open alert of the
        // now-disabled level dropped, with exactly one Disabled event.
        core.ApplySettings();
        Assert.Null(core.Engine.Current);
        Assert.Equal(ClearReason.Disabled, Assert.Single(ev));
    }
}

public class SettingsTests
{
    [Theory]
    [InlineData(1320, 420, "23:00", true)]
    [InlineData(1320, 420, "06:59", true)]
    [InlineData(1320, 420, "07:00", false)]
    [InlineData(1320, 420, "21:59", false)]
    [InlineData(480, 1020, "12:00", true)]
    [InlineData(480, 1020, "17:00", false)]
    public void QuietHours(int from, int to, string at, bool quiet)
    {
        // From and to are minutes of the day, so 1320 to 420 is 22:00 to 07:00, wrapping midnight.
        // The from minute counts as quiet and the to minute does not, as the 07:00 and 17:00 rows
        // show.
        var s = new AlarmSettings { QuietOn = true, QuietFrom = from, QuietTo = to };
        DateTime now = DateTime.Parse("2024-05-02 " + at);
        Assert.Equal(quiet, s.InQuietHours(now));
        s.QuietOn = false;
        Assert.False(s.InQuietHours(now));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("\u0001\u0002 garbage == \uFFFD\nLow20=maybe\nSoundRepeats=many\nCustomPercent=85%\nQuietFrom=22:00")]
    public void BadOrMissingFileGivesDefaults(string content)
    {
        string path = Path.Combine(Path.GetTempPath(), "alarm-test-" + Guid.NewGuid() + ".txt");
        if (content != null) File.WriteAllText(path, content);
        // In the null row the file is never created, so Load must fall back to the defaults.
        var s = AlarmSettings.Load(path);
        Assert.True(s.Low20 && s.High80 && s.Notify && s.Sound && s.Popup);
        Assert.False(s.High90 || s.Full100 || s.CustomOn || s.QuietOn);
        Assert.Equal(new object[] { 85, "chime", 3, 1320, 420 }, new object[] { s.CustomPercent, s.SoundName, s.SoundRepeats, s.QuietFrom, s.QuietTo });
        File.Delete(path);
    }

    [Fact]
    public void SavedSettingsLoadBack()
    {
        // The folder in this path does not exist yet, so Save has to create it.
        string path = Path.Combine(Path.GetTempPath(), "alarm-test-" + Guid.NewGuid(), "settings.txt");
        var s = new AlarmSettings { Low20 = false, Full100 = true, CustomOn = true, CustomPercent = -5, Sound = false, SoundName = "foghorn", SoundRepeats = 99, QuietOn = true, QuietFrom = 2000, QuietTo = 90, CloseExplained = true };
        s.Save(path);
        var t = AlarmSettings.Load(path);
        // Levels are compared by Signature, so every enabled level and its percent must survive
        // the round trip, including the out-of-range custom value.
        Assert.Equal(s.Levels().Select(l => l.Signature), t.Levels().Select(l => l.Signature));
        Assert.Equal(new object[] { false, "foghorn", 99, true, 2000, 90, true }, new object[] { t.Sound, t.SoundName, t.SoundRepeats, t.QuietOn, t.QuietFrom, t.QuietTo, t.CloseExplained });
        Assert.Equal(AlertDir.Low, t.Levels()[4].Dir);
        Directory.Delete(Path.GetDirectoryName(path), true);
    }
}

public class HistoryAndStatsTests
{
    static readonly DateTime Day = new DateTime(2024, 5, 2);

    [Fact]
    public void StoreKeepsOneSampleAMinuteAndSkipsBadLines()
    {
        string dir = Path.Combine(Path.GetTempPath(), "alarm-hist-" + Guid.NewGuid());
        var h = new HistoryStore(dir);
        // The second sample falls in the same minute as the first and is dropped, so 56 never
        // appears in the loaded history.
        h.Append(new Sample(Day.AddHours(10).AddSeconds(10), 55, true, true));
        h.Append(new Sample(Day.AddHours(10).AddSeconds(50), 56, true, true));
        h.Append(new Sample(Day.AddHours(10).AddMinutes(1), 57, false, false));
        // Appended lines with too few fields, an impossible time and a truncated tail must all be
        // skipped when loading.
        File.AppendAllText(Path.Combine(dir, "2024-05-02.csv"), "1002,5\n2561,50,1\n10");
        File.WriteAllText(Path.Combine(dir, "2024-03-01.csv"), "1000,50,0\n");
        // A new store instance proves the samples are read back from disk rather than kept in
        // memory.
        var got = new HistoryStore(dir).Load(Day);
        Assert.Equal(new[] { "10:00 55 True True", "10:01 57 False False" },
            got.Select(x => x.Time.ToString("HH:mm") + " " + x.Percent + " " + x.OnAc + " " + x.Charging));
        // Pruning against the current day removes the older day's file and leaves only today's.
        h.Prune(Day);
        Assert.Single(Directory.GetFiles(dir));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void PeriodStatsCountPluggedAboveEightyLowAndSessions()
    {
        var list = new List<Sample>();
        for (int m = 0; m < 10; m++) list.Add(new Sample(Day.AddMinutes(m), 15, false, false));       // 10 min low
        for (int m = 10; m < 20; m++) list.Add(new Sample(Day.AddMinutes(m), 85, true, false));      // 10 min above 80, plugged
        list.Add(new Sample(Day.AddMinutes(80), 85, true, false));                                    // asleep 60 min on the charger
        // Each sample covers one minute. The 60 minutes with no samples between minute 20 and
        // minute 80, at 85% on the charger, count as asleep above 80 and also as plugged above 80.
        // The sample at minute 80 adds one more plugged minute.
        var s = PeriodStats.Compute(list, Day, Day.AddDays(1));
        Assert.Equal(10, s.Below20Minutes);
        Assert.Equal(10 + 60 + 1, s.Above80PluggedMinutes);
        Assert.Equal(60, s.AsleepAbove80Minutes);
        Assert.Equal(1, s.Sessions);
        Assert.Equal(new int?[] { 15, 85 }, new[] { s.Min, s.Max });
        // A window with no samples must report HasData as false.
        Assert.False(PeriodStats.Compute(list, Day.AddDays(1), Day.AddDays(2)).HasData);
    }
}

public class InsightTests
{
    // A reading a minute for the given minutes, plugged in, the charge moving by step each minute.
    [Theory]
    [InlineData(30, false, 0, 15, null, "StuckLow")]
    [InlineData(30, false, 0, 14, null, "None")]
    [InlineData(60, false, 0, 20, null, "None")]
    [InlineData(70, false, -0.5, 15, null, "Draining")]
    [InlineData(70, false, -0.5, 15, 70, "None")]
    [InlineData(45, true, -0.25, 15, null, "Draining")]
    [InlineData(70, true, -0.25, 15, null, "None")]
    public void Hints(int start, bool charging, double step, int minutes, int? held, string expected)
    {
        var ins = new Insights();
        DateTime t0 = new DateTime(2024, 5, 2, 12, 0, 0);
        // This feeds minutes+1 readings. Math.Round uses banker's rounding, so 70 - 0.5*15 = 62.5
        // becomes 62.
        for (int m = 0; m <= minutes; m++)
            ins.Update(new PowerReading { Time = t0.AddMinutes(m), HasBattery = true, OnAc = true, Charging = charging, Percent = (int)Math.Round(start + step * m) }, held);
        // A flat 30% held for 15 minutes without charging gives StuckLow, while 14 minutes gives
        // None. Passing a held limit of 70 turns the 70% drain into None.
        Assert.Equal(expected, ins.Hint.ToString());
    }
}

public class RateTests
{
    /// <summary>
    /// The optional rate is set before the single reading is fed. Charging is true only on AC below
    /// 100%.
    /// </summary>
    static AlarmCore Core(DateTime now, int pct, bool ac, int? secondsLeft, RateInfo rate)
    {
        var core = new AlarmCore(new AlarmSettings(), new ManualClock { Now = now }, false, null);
        if (rate != null) core.SetRate(rate);
        core.Feed(new PowerReading { Time = now, HasBattery = true, Percent = pct, OnAc = ac, Charging = ac && pct < 100, SecondsLeft = secondsLeft });
        return core;
    }

    [Theory]
    // 20% of 38 Wh at 22.8 W takes 20 minutes; a rate older than 90 s or pointing away is not used.
    [InlineData(60, true, 80, 22.8, 0, 20.0)]
    [InlineData(60, true, 80, 22.8, 91, null)]
    [InlineData(60, true, 80, -5.0, 0, null)]
    [InlineData(50, false, 40, null, 0, 12.0)]  // 3600 s left at 50% scaled to 40%
    [InlineData(60, false, 80, null, 0, null)]  // never reaches a higher level unplugged
    [InlineData(60, true, 60, null, 0, 0.0)]
    public void MinutesTo(int pct, bool ac, int target, double? watts, int rateAgeSeconds, double? expected)
    {
        DateTime now = new DateTime(2024, 5, 2, 12, 0, 0);
        var rate = watts == null ? null : new RateInfo { Time = now.AddSeconds(-rateAgeSeconds), Watts = watts, FullWh = 38 };
        // Seconds-left is given only when unplugged: 3600 s at 50% scales to 3600*10/50 = 720 s,
        // or 12 minutes, for the drop to 40%.
        var core = Core(now, pct, ac, ac ? (int?)null : 3600, rate);
        double? got = core.MinutesTo(target);
        // Results are rounded to one decimal before comparing. A rate 91 s old is rejected because
        // it is older than 90 s.
        Assert.Equal(expected, got.HasValue ? Math.Round(got.Value, 1) : (double?)null);
    }

    [Fact]
    public void TrackedSlopeLastsUntilTheChargeStopsMoving()
    {
        var rt = new RateTracker();
        DateTime t = new DateTime(2024, 5, 2, 10, 0, 0);
        foreach (var p in new[] { Tuple.Create(0, 50), Tuple.Create(3, 51), Tuple.Create(9, 53) })
            rt.Add(new PowerReading { Time = t.AddMinutes(p.Item1), HasBattery = true, OnAc = true, Charging = true, Percent = p.Item2 });
        // The charge moved 3 points in 9 minutes, a slope of 0.333 per minute.
        Assert.Equal(0.333, rt.Slope(t.AddMinutes(10)).Value, 3);
        // Ten minutes later, with no change since minute 9, the slope is gone.
        Assert.Null(rt.Slope(t.AddMinutes(20)));
        // An unplugged reading ends the tracked slope straight away.
        rt.Add(new PowerReading { Time = t.AddMinutes(10), HasBattery = true, OnAc = false, Percent = 53 });
        Assert.Null(rt.Slope(t.AddMinutes(10)));
    }
}

// A script through the Alarm's own exe, as a child process with a data folder of its own.
public class SimulationTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "alarm-sim-" + Guid.NewGuid());

    public void Dispose() { Directory.Delete(dir, true); }

    int Run(string script, out string log)
    {
        Directory.CreateDirectory(dir);
        string s = Path.Combine(dir, "script.txt"), l = Path.Combine(dir, "alert.log");
        File.WriteAllText(s, script);
        // The old log is deleted so each run reads only its own lines. File.Delete does not throw
        // when the file is missing.
        File.Delete(l);
        int code;
        // Every path is quoted, and the data folder is a subfolder that is reused across calls
        // within one test.
        AlarmExe.Run("--simulate \"" + s + "\" --alert-log \"" + l + "\" --background --data-dir \"" + Path.Combine(dir, "data") + "\"", out code);
        log = File.ReadAllText(l);
        return code;
    }

    [Fact]
    public void ScriptRaisesAndClearsAlertsAndItsSettingsLast()
    {
        string log;
        // Sound is turned off before the 80% reading, so the alert lists only the notification and
        // the pop-up.
        Assert.Equal(0, Run("+1m 79 ac charging\n+1m set sound off\n+1m 80\n+1m unplug\n+1m end\n", out log));
        Assert.Contains("ALERT  high80#1 at 80% (charging) \"Unplug: battery at 80%\" -> notification, pop-up", log);
        Assert.Contains("CLEAR  high80#1 reason=unplugged", log);
        Assert.Contains("END    script finished; no alert open", log);
        // The second run reuses the same data folder, and its alert again leaves out sound.
        Assert.Equal(0, Run("+1m 19 dc\n+1m end\n", out log));
        Assert.Contains("ALERT  low20#1 at 19% (on battery) \"Plug in: battery at 19%\" -> notification, pop-up", log);
    }

    [Fact]
    public void MalformedScriptExitsWithTwo()
    {
        string log;
        Assert.Equal(2, Run("+5x plug\n", out log));
        Assert.Contains("ERROR  script: line 1: bad duration '5x'", log);
    }
}
