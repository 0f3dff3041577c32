/*
 * Tests that drive the alarm agent end to end, in two ways. Some build the agent in this process
 * through RunAgent, which repeats the startup sequence and uses a one-shot WinForms timer to act
 * on the agent from inside its message loop. Others run the built exe through AlarmExe.Run and
 * read back its log files, stderr and data folder. Reflection helpers read private fields and
 * raise OnClick, so a test can reach menus, windows and buttons directly. Each test instance owns
 * a fresh temp data folder, which Dispose deletes.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using LanmeLio.Alarm;
using LanmeLio.Kit;
using Xunit;

// WinForms loops and console swaps in this process must not overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The agent's jobs from its start: Agent made and run as Program.Main makes and runs it, in this
// process (under Xvfb), or the built exe.
public class AgentTests : IDisposable
{
    /// <summary>
    /// xunit builds a new instance for every test case, so the Guid gives every case its own data
    /// folder.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "alarm-agent-" + Guid.NewGuid());

    /// <summary>
    /// The existence check matters because some tests never create the folder.
    /// </summary>
    public void Dispose() { if (Directory.Exists(dir)) Directory.Delete(dir, true); }

    /// <summary>
    /// Reads a private instance field by exact name. If no such field exists, GetField returns null
    /// and the call throws. If the field's type doesn't match T, the cast throws.
    /// </summary>
    static T Field<T>(object o, string name)
    {
        return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }

    /// <summary>
    /// Calls the protected OnClick through reflection, so the control's Click handlers run without
    /// a real mouse event and without needing PerformClick.
    /// </summary>
    static void Click(Control c)
    {
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { EventArgs.Empty });
    }

    // Program.Main's own steps, with step called on the UI thread ms after the loop starts.
    void RunAgent(string args, int ms, Action<Agent> step)
    {
        // The test's data folder is always appended, so the agent never touches a real profile.
        // Arguments must be separated by single spaces, because the string is split on ' '.
        string[] a = (args + " --data-dir " + dir).Split(' ');
        AppInfo.Init("LanmeLio Battery Charge Alarm", "alarm", Program.Version);
        Options opt = Options.Parse(a);
        Paths.Init(opt.DataDir, false);
        Agent agent = null;
        ExceptionDispatchInfo failure = null;
        // This is the WinForms Timer, so Tick runs on the UI thread. The factory lambda starts it,
        // so the countdown begins only once the message loop is being set up.
        var t = new Timer { Interval = ms };
        t.Tick += (s, e) =>
        {
            // Stopping first makes step run exactly once, even if it takes longer than the
            // interval.
            t.Stop();
            // An exception left to escape here would go into the message loop. Capturing it and
            // calling ExitApp ends the loop, so Run returns and the failure is rethrown on the
            // test thread.
            try { step(agent); }
            catch (Exception ex) { failure = ExceptionDispatchInfo.Capture(ex); agent.ExitApp(); }
        };
        // The factory assigns agent before returning it, which is what lets the Tick closure reach
        // the same instance. A normal run must exit with 0.
        Assert.Equal(0, KitProgram.Run(a, x => { t.Start(); return agent = new Agent(opt); }));
        // ExceptionDispatchInfo.Throw keeps the original stack trace of a failure inside step.
        if (failure != null) failure.Throw();
    }

    [Theory]
    [InlineData("55", "Battery 55% · On battery", "Next alert: plug in at 20%")]
    [InlineData("55,ac", "Battery 55% · Charging", "Next alert: unplug at 80%")]
    public void TrayTipFollowsTheReadingAndItsMenuPausesOpensAndExits(string battery, string line1, string line2)
    {
        // Exit from the tray menu has to end the run well before the 30-second --exit-after
        // fallback, and the stopwatch measures that.
        var watch = Stopwatch.StartNew();
        string tip = null, pausedTip = null;
        bool paused = false, opened = false;
        RunAgent("--fake-battery " + battery + " --tray --exit-after 30", 1500, agent =>
        {
            TrayIcon tray = Field<TrayIcon>(agent, "tray");
            tip = Field<string>(tray, "tip");
            // Menu positions as this test relies on them: item 1 pauses, item 0 opens the window,
            // item 3 exits. Item 2 is left alone.
            tray.Menu.Items[1].PerformClick();
            paused = agent.Core.Engine.IsPaused(DateTime.Now);
            // The tip is read a second time after pausing, to check that its text switched to the
            // paused message.
            pausedTip = Field<string>(tray, "tip");
            tray.Menu.Items[0].PerformClick();
            opened = Field<MainWindow>(agent, "window").Visible;
            tray.Menu.Items[3].PerformClick();
        });
        Assert.Contains(line1, tip);
        Assert.Contains(line2, tip);
        Assert.True(paused);
        Assert.Contains("Alerts paused until", pausedTip);
        Assert.True(opened);
        Assert.True(watch.Elapsed.TotalSeconds < 25, "Exit did not end the run");
        // errors.log in the data folder would show a failure that the UI swallowed during the open
        // and close.
        Assert.False(File.Exists(Path.Combine(dir, "errors.log")), "opening and closing the window logged an error");
    }

    [Fact]
    public void PopUpComesAfterTheBalloonAndItsButtonsActOnTheAlert()
    {
        bool shown = false, snoozed = false;
        ActiveAlert after = null;
        // The 8-second wait gives time for the low reading's balloon, and then the pop-up, before
        // the buttons are pressed.
        RunAgent("--fake-battery 15 --tray --exit-after 30", 8000, agent =>
        {
            Notifier n = agent.Notifier;
            PopupForm popup = Field<PopupForm>(n, "popup");
            shown = popup.Visible;
            Click(Field<FlatButton>(popup, "snooze"));
            snoozed = agent.Core.Engine.Current.Snoozed;
            agent.OpenWindow(false);
            MainWindow w = Field<MainWindow>(agent, "window");
            // The dismiss button sits inside the window's alertCard control, so it takes two field
            // lookups to reach it.
            Click(Field<FlatButton>(Field<Control>(w, "alertCard"), "dismiss"));
            after = agent.Core.Engine.Current;
            // Calling ExitApp inside step ends the loop at once rather than waiting for
            // --exit-after.
            agent.ExitApp();
        });
        Assert.True(shown);
        Assert.True(snoozed);
        Assert.Null(after);
    }

    // Balloon, sound and pop-up as the exe gives them, and what quiet hours and the settings
    // silence (settings.txt seeded in the data folder).
    [Theory]
    [InlineData("", "NOTIFY|SOUND  chime 1/3|POPUP  show", "")]
    [InlineData("Sound=false", "NOTIFY|POPUP  show", "SOUND")]
    [InlineData("Popup=false", "NOTIFY|SOUND  chime 1/3", "POPUP")]
    [InlineData("QuietOn=true", "NOTIFY", "SOUND|POPUP")]
    public void AlertReachesEachOutputTheSettingsAllow(string setting, string present, string absent)
    {
        Directory.CreateDirectory(dir);
        // This builds a quiet window from one hour before now to one hour after, whatever the time
        // of day. At 10:00, now is 600, so QuietFrom is (600+1380)%1440 = 540 and QuietTo is 660.
        // At 23:50, now is 1430, giving 1370 and 50, a window that wraps past midnight. Only the
        // QuietOn=true row turns the window on.
        int now = (int)DateTime.Now.TimeOfDay.TotalMinutes;
        File.WriteAllText(Path.Combine(dir, "settings.txt"), setting + "\nQuietFrom=" + (now + 1380) % 1440
            + "\nQuietTo=" + (now + 60) % 1440 + "\n");
        string log = Path.Combine(dir, "alert.log"), err;
        int code;
        // The exe gets 3 seconds before --exit-after ends it. Its stderr comes back as the return
        // value and its exit code through code.
        err = AlarmExe.Run("--fake-battery 15 --data-dir " + dir + " --alert-log " + log + " --tray --exit-after 3", out code);
        string text = File.ReadAllText(log);
        Assert.Equal(0, code);
        Assert.Contains("ALERT  low20#1 at 15% (on battery)", text);
        foreach (string p in present.Split('|')) Assert.Contains(p, text);
        // RemoveEmptyEntries is needed for the first row, whose absent list is empty. Splitting ""
        // would yield one empty string, and DoesNotContain("") always fails.
        foreach (string p in absent.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)) Assert.DoesNotContain(p, text);
        Assert.Contains("Shell_NotifyIcon NIM_ADD", err);
    }

    [Fact]
    public void EachPollAppendsTheReadingToTheDaysHistory()
    {
        string history = Path.Combine(dir, "history");
        Directory.CreateDirectory(history);
        string day = Path.Combine(history, DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".csv");
        // A seeded earlier line shows that each poll appends to today's file instead of rewriting
        // it. The file is named by the invariant-culture date.
        File.WriteAllText(day, "0001,50,0\n");
        int code;
        AlarmExe.Run("--fake-battery 64,ac --data-dir " + dir + " --tray --exit-after 2", out code);
        string[] lines = File.ReadAllLines(day);
        Assert.Equal("0001,50,0", lines[0]);
        // The exe's last appended line must carry 64 percent and 3 in the final column for this
        // plugged-in, charging reading.
        Assert.EndsWith(",64,3", lines[lines.Length - 1]);
    }

    [Fact]
    public void ClosingTheWindowKeepsTheAgentWithTrayAndBatteryAndExplainsItOnce()
    {
        bool running = false;
        RunAgent("--fake-battery 55 --exit-after 30", 1500, agent =>
        {
            Field<MainWindow>(agent, "window").Close();
            // This is checked inside step because the agent is disposed once the loop ends.
            running = agent.HasTray && !agent.IsDisposed;
            // An assertion that fails here is captured by RunAgent and rethrown after the loop.
            Assert.True(agent.Core.Settings.CloseExplained);
            agent.ExitApp();
        });
        Assert.True(running);
        Assert.Contains("CloseExplained=true", File.ReadAllText(Path.Combine(dir, "settings.txt")));
        var watch = Stopwatch.StartNew();
        // With --background and no tray, closing the window is what ends the run; --exit-after is
        // only a fallback that would take 30 seconds.
        RunAgent("--fake-battery 55 --background --exit-after 30", 1500, agent => Field<MainWindow>(agent, "window").Close());
        Assert.True(watch.Elapsed.TotalSeconds < 25, "without a tray, closing the window must end the run");
    }

    // Mono's named mutex is per process, so the first instance's hold is taken here, by the same
    // call Program.Main makes; a second start then ends at once (--tray) or asks the first.
    [Theory]
    [InlineData("--tray", "already running: --tray launch ends")]
    [InlineData("", "already running: asked the first instance to show its window")]
    public void SecondStartEndsAtOnceWhileTheFirstHoldsTheMutex(string flag, string said)
    {
        Directory.CreateDirectory(dir);
        string log = Path.Combine(dir, "alert.log");
        bool owns;
        // Holding the mutex for the whole using block makes Main see another instance as running.
        // owns is not checked.
        using (new System.Threading.Mutex(true, @"Local\LanmeLio.BatteryChargeAlarm.Test", out owns))
        {
            // Main is non-public, so it is invoked through reflection. Trim keeps an empty flag
            // from leaving a trailing empty argument.
            int code = (int)typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null,
                new object[] { ("--single-instance-test --fake-battery 55 --data-dir " + dir + " --alert-log " + log + " " + flag).Trim().Split(' ') });
            Assert.Equal(0, code);
        }
        // The second start reports its decision in a file named after the alert log with ".second"
        // added.
        Assert.Contains(said, File.ReadAllText(log + ".second"));
    }
}
