/*
 * Runs the battery alarm as a hidden form with a tray icon, taking readings from a simulation
 * script, a fake-battery option string, or the real system power source. Power broadcasts,
 * PowerModeChanged events, a one-minute poll timer and a one-shot due timer all lead into ReadNow,
 * Poll or OnDue. Each of these feeds AlarmCore and ends in AfterChange, which redraws the tray and
 * re-arms the due timer. Health, machine and charge-rate details are collected on background
 * threads and handed back to the UI thread through Post. Startup waits in SetVisibleCore until the
 * window handle exists, and ExitApp tears everything down once, guarded by the exiting flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

using LanmeLio.Kit;

namespace LanmeLio.Alarm
{
    // The whole application: a hidden window (to receive power notifications) plus a
    // tray icon. Closing the window keeps the program in the tray once a battery has been
    // seen; without a tray icon or a battery it ends. Test runs may end on their own.
    internal sealed class Agent : Form
    {
        /// <summary>
        /// Text is this title, or this title plus ".Test" in test mode, so test and normal runs
        /// have window titles that a FindWindow lookup can tell apart.
        /// </summary>
        public const string AgentTitle = "LanmeLio.BatteryChargeAlarm.Agent";
        /// <summary>
        /// WndProc treats this registered message as a request to open the main window, and ignores
        /// it when registration returned 0.
        /// </summary>
        public static readonly int ShowMessage = NativeMethods.RegisterWindowMessage(
            "LanmeLio.BatteryChargeAlarm.Show");

        /// <summary>
        /// WndProc exits only when this message arrives with a nonzero wParam, meaning the session
        /// really is ending.
        /// </summary>
        private const int WM_ENDSESSION = 0x0016;

        private readonly Options opt;
        private readonly IClock clock;
        private readonly IPowerSource source;
        private readonly SimDriver sim;
        private readonly AlertLog log;
        private readonly AlarmCore core;
        private readonly HistoryStore history;
        private readonly Notifier notifier;
        private readonly Timer pollTimer = new Timer();
        /// <summary>
        /// Used as a one-shot timer: its tick stops it first, so repeated ScheduleRead calls
        /// collapse into a single ReadNow.
        /// </summary>
        private readonly Timer readTimer = new Timer();
        /// <summary>
        /// Also one-shot; ScheduleDue sets it to the next moment the core or the notifier needs a
        /// Tick.
        /// </summary>
        private readonly Timer dueTimer = new Timer();
        /// <summary>
        /// Runs every 15 seconds only while the main window is open; see SetRatePolling.
        /// </summary>
        private readonly Timer rateTimer = new Timer();
        private readonly Timer laterTimer = new Timer();

        private TrayIcon tray;
        private ToolStripMenuItem pauseItem;
        private MainWindow window;
        /// <summary>
        /// The last reading written to the alert log; because it starts out null, the first reading
        /// is always logged and later ones only when SameAs reports a change.
        /// </summary>
        private PowerReading logged;

        private bool started, exiting, suspended, healthStarted, machineStarted;
        private bool rateBusy;
        private bool isUps;
        /// <summary>
        /// Set by the fake-battery option; RequestHealth, SetRatePolling and the rate reads skip
        /// their work when it is true.
        /// </summary>
        private bool fake;
        /// <summary>
        /// Together with loggedHeld, this remembers what was last logged, so ReadNow writes HINT
        /// and LIMIT lines only on transitions.
        /// </summary>
        private HintKind loggedHint = HintKind.None;
        /// <summary>
        /// Starting at MinValue makes the first real-mode Poll prune the history store.
        /// </summary>
        private DateTime lastPrune = DateTime.MinValue;
        private int? loggedHeld;
        /// <summary>
        /// Handles from RegisterPowerSettingNotification, kept so that ExitApp can unregister each
        /// one.
        /// </summary>
        private readonly List<IntPtr> powerHandles = new List<IntPtr>();

        public Agent(Options o)
        {
            opt = o;
            Text = o.TestMode ? AgentTitle + ".Test" : AgentTitle;
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            // A 1x1 form placed at a far negative position; SetVisibleCore also keeps it hidden,
            // so it exists only to receive messages.
            Bounds = new Rectangle(-32000, -32000, 1, 1);

            // The alert log is created only when a path is given, and every later log.Write is
            // guarded by a null check.
            if (o.AlertLog != null)
                log = new AlertLog(o.AlertLog);

            // A simulation takes precedence over a fake battery, and both take precedence over the
            // real power source.
            if (o.Sim != null)
            {
                sim = o.Sim;
                clock = sim.Clock;
                source = sim.Source;
                if (log != null)
                {
                    // The log stamps entries with the virtual clock, so simulated runs show script
                    // time rather than wall time.
                    log.Clock = sim.Clock;
                    log.SimStart = sim.StartTime;
                    log.Write("SIM", Path.GetFileName(o.SimulatePath) + ", virtual start "
                        + sim.StartTime.ToString("HH:mm", CultureInfo.InvariantCulture));
                }
            }
            else if (o.FakeBattery != null)
            {
                fake = true;
                clock = RealClock.Instance;
                var scripted = new ScriptSource();
                // Parses "percent,ac": "45,ac" gives 45% on AC and charging, while "100,ac" gives
                // on AC but not charging. A missing or unparsable percent, such as "-5" under
                // NumberStyles.None, falls back to 70, and values above 100 are clamped to 100.
                string[] parts = o.FakeBattery.ToLowerInvariant().Split(',');
                int pct;
                scripted.Percent = parts.Length > 0 && int.TryParse(parts[0],
                    NumberStyles.None, CultureInfo.InvariantCulture, out pct) ? Math.Min(100, pct) : 70;
                scripted.OnAc = parts.Length > 1 && parts[1] == "ac";
                scripted.Charging = scripted.OnAc && scripted.Percent < 100;
                source = scripted;
            }
            else
            {
                clock = RealClock.Instance;
                source = new RealPowerSource();
            }

            history = new HistoryStore(Paths.HistoryDir);
            core = new AlarmCore(AlarmSettings.Load(Paths.SettingsFile), clock, false, history);
            core.Saver = s => s.Save(Paths.SettingsFile);
            notifier = new Notifier(core, clock, log, o.Quiet);
            // The test sound plays only in interactive runs: not in background or capture mode,
            // and not when an alert log is written.
            notifier.AllowTestSound = !o.Background && !o.Capture && o.AlertLog == null;
            // Reports true only when the main window exists, is visible, and is the active form of
            // this application.
            notifier.WindowActive = () => window != null && !window.IsDisposed
                && window.Visible && Form.ActiveForm == window;
            notifier.OpenWindow = () => OpenWindow(false);
            // Each core event is passed to the notifier first and then to AfterChange, so the tray
            // and the due timer reflect the new alert state.
            core.AlertRaised += (a, reminder) =>
            {
                notifier.OnRaised(a, reminder);
                AfterChange();
            };
            core.AlertCleared += (a, reason) =>
            {
                notifier.OnCleared(a, reason);
                AfterChange();
            };
            core.AlertSnoozed += a =>
            {
                notifier.OnSnoozed(a);
                AfterChange();
            };
            core.PauseChanged += () =>
            {
                if (log != null)
                    log.Write(core.Engine.PausedUntil.HasValue ? "PAUSE" : "RESUME",
                        core.Engine.PausedUntil.HasValue
                            ? "alerts paused until "
                                + core.Engine.PausedUntil.Value.ToString("HH:mm", CultureInfo.InvariantCulture)
                            : "alerts on again");
                AfterChange();
            };

            pollTimer.Interval = 60 * 1000;
            pollTimer.Tick += (s, e) => Safe(Poll);
            // Both of these timers stop before running their handler, which makes them
            // single-shot, and Safe keeps an exception from escaping the timer tick.
            readTimer.Tick += (s, e) => { readTimer.Stop(); Safe(ReadNow); };
            dueTimer.Tick += (s, e) => { dueTimer.Stop(); Safe(OnDue); };
            rateTimer.Interval = 15 * 1000;
            // No Safe wrapper is needed here, because StartRateRead catches its failures on the
            // worker thread.
            rateTimer.Tick += (s, e) => StartRateRead();
        }

        public AlarmCore Core { get { return core; } }
        public Options Opt { get { return opt; } }
        public Notifier Notifier { get { return notifier; } }
        public bool HasTray { get { return tray != null; } }

        // --- startup --------------------------------------------------------------

        public static void SignalFirstInstance(string title)
        {
            // Does nothing if no window has the exact title. Otherwise it lets that window's
            // process take the foreground before posting ShowMessage, so the running instance can
            // bring its window to the front.
            IntPtr other = NativeMethods.FindWindow(null, title);
            if (other == IntPtr.Zero) return;
            int pid;
            NativeMethods.GetWindowThreadProcessId(other, out pid);
            if (pid != 0)
                NativeMethods.AllowSetForegroundWindow(pid);
            NativeMethods.PostMessage(other, ShowMessage, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// The first visibility request creates the handle, which BeginInvoke needs, and queues
        /// StartAgent to run once the message loop is going. Passing false every time keeps the
        /// form itself from ever appearing.
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
            if (!started)
            {
                started = true;
                CreateHandle();
                BeginInvoke(new MethodInvoker(() => Safe(StartAgent)));
            }
            base.SetVisibleCore(false);
        }

        /// <summary>
        /// Registration comes before the first read so that no power change is missed. Sim mode
        /// skips the OS notifications and the poll timer, because the SimDriver drives time itself.
        /// </summary>
        private void StartAgent()
        {
            if (sim == null)
            {
                RegisterPowerNotifications();
                SystemEvents.PowerModeChanged += OnPowerModeChanged;
            }

            if (!opt.NoTray) CreateTray();

            if (sim != null) sim.Begin(this);
            ReadNow();
            if (sim == null) pollTimer.Start();
            Poll();

            if (opt.ShowWindowAtStart) OpenWindow(opt.Demo);
            else if (log != null)
                log.Write("START", "hidden in the notification area"
                    + (tray == null ? " (tray icon suppressed in test mode)" : string.Empty));

            if (opt.ExitAfterSeconds > 0)
            {
                var t = new Timer();
                // Seconds are turned into milliseconds and capped at int.MaxValue, which is about
                // 24.8 days, so a large value cannot overflow Interval.
                t.Interval = (int)Math.Min(int.MaxValue, opt.ExitAfterSeconds * 1000);
                t.Tick += (s, e) => { t.Stop(); ExitApp(); };
                t.Start();
            }

            if (!opt.TestMode && !opt.Demo)
                Startup.RepairPath();

            // The slower health query runs at once when the window opens at startup; when starting
            // hidden it is delayed by a minute.
            if (sim == null && core.Reading.HasBattery)
            {
                if (opt.ShowWindowAtStart)
                    RequestHealth();
                else
                    Later(60 * 1000, RequestHealth);
            }

            if (!opt.ShowWindowAtStart) Later(20 * 1000, TrimMemory);
        }

        /// <summary>
        /// A one-shot timer that disposes itself on its first tick. It skips the action if shutdown
        /// has begun, and Safe logs any error.
        /// </summary>
        private void Later(int ms, Action a)
        {
            var t = new Timer();
            t.Interval = ms;
            t.Tick += (s, e) => { t.Stop(); t.Dispose(); if (!exiting) Safe(a); };
            t.Start();
        }

        // --- shutdown -------------------------------------------------------------

        public void ExitApp()
        {
            // Idempotent: a second call returns at once. Teardown errors are logged, but
            // ExitThread still runs, so the message loop always ends.
            if (exiting) return;
            exiting = true;
            try
            {
                if (log != null) log.Write("EXIT", string.Empty);
                if (sim != null) sim.Stop();
                pollTimer.Stop(); dueTimer.Stop(); rateTimer.Stop(); readTimer.Stop();
                if (window != null && !window.IsDisposed) window.Close();
                notifier.Dispose();
                if (tray != null) tray.Dispose();
                tray = null;
                if (sim == null) SystemEvents.PowerModeChanged -= OnPowerModeChanged;
                foreach (IntPtr h in powerHandles) NativeMethods.UnregisterPowerSettingNotification(h);
                powerHandles.Clear();
            }
            catch (Exception ex) { KitProgram.LogError(ex); }
            Application.ExitThread();
        }

        /// <summary>
        /// Logs and swallows exceptions, so a failing handler cannot take down the message loop.
        /// </summary>
        private static void Safe(Action a)
        {
            try { a(); }
            catch (Exception ex) { KitProgram.LogError(ex); }
        }

        // --- window ---------------------------------------------------------------

        public void OpenWindow(bool demo)
        {
            // Creates the window, or restores and shows the existing one. It takes the foreground
            // only outside background and capture runs. RequestHealth and RequestMachine each do
            // their work at most once per process, because of their started flags.
            if (exiting) return;
            if (window == null || window.IsDisposed)
            {
                window = new MainWindow(this, demo);
                window.FormClosed += OnWindowClosed;
                window.Show();
            }
            else
            {
                if (window.WindowState == FormWindowState.Minimized) window.WindowState = FormWindowState.Normal;
                if (!window.Visible) window.Show();
            }
            if (!opt.Background && !opt.Capture)
            {
                window.Activate();
                NativeMethods.SetForegroundWindow(window.Handle);
            }
            if (core.Reading.HasBattery) RequestHealth();
            RequestMachine();
            SetRatePolling(true);
        }

        /// <summary>
        /// Clears the window reference and stops rate polling, then either exits or stays in the
        /// tray. It exits when there is no tray icon or when no battery was ever seen.
        /// </summary>
        private void OnWindowClosed(object sender, FormClosedEventArgs e)
        {
            window = null;
            SetRatePolling(false);
            history.ReleaseCache();
            if (exiting) return;
            if (tray == null || !core.EverHadBattery)
            {
                ExitApp();
                return;
            }
            // The first close shows a one-time explanation, and CloseExplained is saved at once so
            // the message never repeats.
            if (!core.Settings.CloseExplained)
            {
                core.Settings.CloseExplained = true;
                core.Settings.Save(Paths.SettingsFile);
                notifier.Info("Still watching your battery",
                    "Battery Charge Alarm keeps running in the notification area. Click its icon to open it, "
                    + "or right-click → Exit to quit. Don't see it? Click ^ on the taskbar.");
            }
            // Trims memory three seconds later; TrimMemory does nothing if the window has been
            // reopened by then.
            Later(3000, TrimMemory);
        }

        private void TrimMemory()
        {
            if (window != null) return;
            // Collecting again after finalizers run frees objects those finalizers released;
            // SetProcessWorkingSetSize with -1 and -1 then asks Windows to trim the working set.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            try
            {
                using (Process p = Process.GetCurrentProcess())
                    NativeMethods.SetProcessWorkingSetSize(p.Handle,
                        new IntPtr(-1), new IntPtr(-1));
            }
            catch (Exception ex) { KitProgram.LogError(ex); }
        }

        // --- tray -----------------------------------------------------------------

        private void CreateTray()
        {
            // The menu holds Open (in bold), the pause toggle, a separator and Exit; activating
            // the icon also opens the window.
            tray = new TrayIcon(this);
            var openItem = new ToolStripMenuItem("Open Battery Charge Alarm");
            openItem.Font = new Font(tray.Menu.Font, FontStyle.Bold);
            openItem.Click += (s, e) => OpenWindow(false);
            pauseItem = new ToolStripMenuItem("Pause alerts for 1 hour");
            pauseItem.Click += (s, e) => core.TogglePause();
            var exitItem = new ToolStripMenuItem("Exit");
            exitItem.Click += (s, e) => ExitApp();

            tray.Menu.Items.Add(openItem);
            tray.Menu.Items.Add(pauseItem);
            tray.Menu.Items.Add(new ToolStripSeparator());
            tray.Menu.Items.Add(exitItem);
            tray.Activated += () => OpenWindow(false);
            notifier.AttachTray(tray);
        }

        private void UpdateTray()
        {
            if (tray == null) return;
            PowerReading r = core.Reading;
            DateTime now = clock.Now;
            bool paused = core.Engine.IsPaused(now);
            ActiveAlert alert = core.Engine.Current;

            TrayLook look;
            // The first matching case wins. For example, on battery at 15% with a snoozed alert
            // and no pause, the alert and paused cases fail and Low is chosen; an unsnoozed alert
            // would beat both paused and low.
            if (!r.HasBattery) look = TrayLook.NoBattery;
            else if (alert != null && !alert.Snoozed) look = TrayLook.Alert;
            else if (paused) look = TrayLook.Paused;
            else if (!r.OnAc && r.Percent <= 20) look = TrayLook.Low;
            else if (r.Charging) look = TrayLook.Charging;
            else if (r.OnAc) look = TrayLook.Plugged;
            else look = TrayLook.Battery;

            tray.Set(look, r.Percent, Tooltip(r, now, paused));
            // The pause item doubles as a resume item and shows the pause end time while alerts
            // are paused.
            if (pauseItem != null)
                pauseItem.Text = paused
                    ? "Resume alerts (paused until " + Txt.Clock(core.Engine.PausedUntil.Value) + ")"
                    : "Pause alerts for 1 hour";
        }

        /// <summary>
        /// Builds three lines: a title, percent and state with an optional time estimate, and pause
        /// or alert status. Charging readings get "full in" plus the estimate to 100%, readings on
        /// battery get the estimate to 0% plus "left", and readings on AC that are not charging get
        /// no estimate.
        /// </summary>
        private string Tooltip(PowerReading r, DateTime now, bool paused)
        {
            if (!r.HasBattery) return "Battery Charge Alarm · no battery found";
            string line1 = "Battery " + r.Percent + "% · " + PowerReading.StateText(r.State);
            double? mins = r.Charging ? core.MinutesTo(100) : (r.OnAc ? (double?)null : core.MinutesTo(0));
            string when = mins.HasValue ? Txt.About(mins.Value) : null;
            if (when != null) line1 += " · " + (r.Charging ? "full in " : "") + when + (r.Charging ? "" : " left");
            string line2;
            if (paused) line2 = "Alerts paused until " + Txt.Clock(core.Engine.PausedUntil.Value);
            else if (core.Engine.Current != null) line2 = core.Engine.Current.Title;
            else
            {
                // With no next level, the hint depends on plug state: on AC it waits for an
                // unplug, and on battery for a plug-in.
                Level next = core.NextLevel();
                line2 = next == null ? "No alert until " + (r.OnAc ? "you unplug" : "you plug in")
                    : "Next alert: " + (next.Dir == AlertDir.High ? "unplug at " : "plug in at ") + next.Percent + "%";
            }
            return "Battery Charge Alarm\n" + line1 + "\n" + line2;
        }

        // --- power notifications --------------------------------------------------

        private void RegisterPowerNotifications()
        {
            // Subscribes to battery percentage and AC/DC source changes; a registration that
            // returns a zero handle is skipped without error.
            Guid[] guids = { NativeMethods.GUID_BATTERY_PERCENTAGE_REMAINING, NativeMethods.GUID_ACDC_POWER_SOURCE };
            foreach (Guid g in guids)
            {
                Guid guid = g;
                IntPtr handle = NativeMethods.RegisterPowerSettingNotification(Handle, ref guid,
                    NativeMethods.DEVICE_NOTIFY_WINDOW_HANDLE);
                if (handle != IntPtr.Zero) powerHandles.Add(handle);
            }
        }

        protected override void WndProc(ref Message m)
        {
            // The tray icon gets the first chance at every message, and a message it consumes goes
            // no further.
            if (tray != null && tray.HandleMessage(ref m)) return;

            // The nonzero check keeps a failed registration, which yields 0, from matching an
            // unrelated message 0.
            if (m.Msg == ShowMessage && ShowMessage != 0)
            {
                if (log != null) log.Write("SHOW", "second launch: bringing the window to the front");
                Safe(() => OpenWindow(false));
                return;
            }

            switch (m.Msg)
            {
                case NativeMethods.WM_POWERBROADCAST:
                {
                    // Suspend and resume are handled at once. Status and setting changes schedule
                    // a read 300 ms later, so a burst of broadcasts becomes a single read.
                    int what = (int)m.WParam.ToInt64();
                    if (what == NativeMethods.PBT_APMSUSPEND) Safe(OnSuspend);
                    else if (what == NativeMethods.PBT_APMRESUMESUSPEND || what == NativeMethods.PBT_APMRESUMEAUTOMATIC)
                        Safe(OnResume);
                    else if (what == NativeMethods.PBT_POWERSETTINGCHANGE || what == NativeMethods.PBT_APMPOWERSTATUSCHANGE)
                        ScheduleRead(300);
                    // Returns TRUE and skips the base WndProc to mark the broadcast as handled.
                    m.Result = (IntPtr)1;
                    return;
                }
                case WM_ENDSESSION:
                    if (m.WParam != IntPtr.Zero) Safe(ExitApp);
                    break;
                case NativeMethods.WM_DISPLAYCHANGE:
                case NativeMethods.WM_SETTINGCHANGE:
                case NativeMethods.WM_DPICHANGED:
                    // The tray refresh is deferred until after the message is processed, and it
                    // checks again for a tray, since the app may exit in between.
                    if (tray != null) BeginInvoke(new MethodInvoker(() => { if (tray != null) tray.Refresh(); }));
                    break;
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// SystemEvents can raise this off the UI thread, so the work is marshalled with
        /// BeginInvoke. The InvalidOperationException that BeginInvoke throws once the handle is
        /// gone is ignored. A suspend reported both here and by WM_POWERBROADCAST is harmless,
        /// because OnSuspend checks its flag.
        /// </summary>
        private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            if (!IsHandleCreated || exiting) return;
            PowerModes mode = e.Mode;
            try
            {
                BeginInvoke(new MethodInvoker(() =>
                {
                    if (mode == PowerModes.Suspend) Safe(OnSuspend);
                    else if (mode == PowerModes.Resume) Safe(OnResume);
                    else ScheduleRead(300);
                }));
            }
            catch (InvalidOperationException)
            {
            }
        }

        public void OnSuspend()
        {
            if (suspended) return;
            suspended = true;
            notifier.OnSuspend();
            if (log != null) log.Write("SLEEP", "PC going to sleep");
        }

        public void OnResume()
        {
            // WAKE is logged only if a suspend was seen. The second read after 4 seconds catches
            // values that settle late, and restarting the poll timer puts the next poll a full
            // minute after waking.
            bool waking = suspended;
            suspended = false;
            if (waking && log != null) log.Write("WAKE", "PC resumed");
            ReadNow();
            if (sim == null)
            {
                ScheduleRead(4000);
                pollTimer.Stop();
                pollTimer.Start();
            }
        }

        /// <summary>
        /// Restarting the timer means the latest request wins; the delay is never below 50 ms.
        /// </summary>
        private void ScheduleRead(int ms)
        {
            if (exiting) return;
            readTimer.Stop();
            readTimer.Interval = Math.Max(50, ms);
            readTimer.Start();
        }

        // --- battery reads and polling --------------------------------------------

        public void ReadNow()
        {
            if (exiting) return;
            PowerReading r = source.Read(clock.Now);
            // Once the health data has identified a UPS, every reading is replaced with a
            // no-battery reading that keeps the same time.
            if (isUps) r = PowerReading.NoBattery(r.Time);
            if (log != null && !r.SameAs(logged))
            {
                log.Write("POWER", r.Describe());
                logged = r;
            }
            core.Feed(r);
            // HINT lines are written only when the hint kind changes. StuckLow logs the percent
            // and minutes; the draining hint logs the drop and minutes.
            if (log != null && core.Insights.Hint != loggedHint)
            {
                loggedHint = core.Insights.Hint;
                Insights i = core.Insights;
                log.Write("HINT", i.Hint == HintKind.None ? "charger hint cleared"
                    : (i.Hint == HintKind.StuckLow
                        ? "charger hint: plugged in, not charging at " + i.HintPercent + "% for " + i.HintMinutes + " min"
                        : "charger hint: draining while plugged in, -" + i.HintDrop + "% in " + i.HintMinutes + " min"));
            }
            if (log != null)
            {
                int? held = core.Engine.HeldPercent;
                if (held != loggedHeld)
                {
                    loggedHeld = held;
                    log.Write("LIMIT", loggedHeld.HasValue
                        ? "charge limit detected: holding at " + loggedHeld.Value + "% while plugged in"
                        : "no charge limit hold");
                }
            }
            AfterChange();
        }

        /// <summary>
        /// Samples are added to history only while a battery exists. Pruning happens at most once
        /// per 24 hours, and never in sim mode.
        /// </summary>
        public void Poll()
        {
            if (exiting) return;
            ReadNow();
            PowerReading r = core.Reading;
            if (r.HasBattery)
                core.AddSample(new Sample(r.Time, r.Percent, r.OnAc, r.Charging));
            DateTime now = clock.Now;
            core.Tick(now);
            notifier.Tick(now);
            if (sim == null && (now - lastPrune).TotalHours >= 24)
            {
                lastPrune = now;
                history.Prune(now);
            }
            AfterChange();
        }

        private void OnDue()
        {
            DateTime now = clock.Now;
            core.Tick(now);
            notifier.Tick(now);
            AfterChange();
        }

        private void AfterChange()
        {
            UpdateTray();
            ScheduleDue();
        }

        /// <summary>
        /// Takes the earlier of the core's and the notifier's due times, plus 50 ms. For example,
        /// something due in 90 s gives 90050 ms, which is clamped to 60000; the later tick reaches
        /// AfterChange and re-arms the timer for the rest. A due time in the past yields the 200 ms
        /// floor.
        /// </summary>
        private void ScheduleDue()
        {
            if (sim != null || exiting) return;
            DateTime now = clock.Now;
            DateTime? a = core.NextDue(now), b = notifier.NextDue(now);
            DateTime? due = a.HasValue && b.HasValue ? (a.Value < b.Value ? a : b) : (a ?? b);
            dueTimer.Stop();
            if (!due.HasValue) return;
            double ms = (due.Value - now).TotalMilliseconds + 50;
            dueTimer.Interval = (int)Math.Max(200, Math.Min(60 * 1000, ms));
            dueTimer.Start();
        }

        // --- background reads -----------------------------------------------------

        public void RequestHealth()
        {
            // Runs at most once, and never for simulated or fake batteries. HealthLoading is set
            // before the thread starts.
            if (healthStarted || sim != null || fake) return;
            healthStarted = true;
            core.HealthLoading = true;
            new System.Threading.Thread(() =>
            {
                HealthInfo info;
                try { info = HealthReader.Collect(); }
                catch (Exception ex) { KitProgram.LogError(ex); info = new HealthInfo(); }
                Post(new MethodInvoker(() =>
                {
                    core.SetHealth(info);
                    // When the health data first reports a UPS, an immediate reread makes the core
                    // see no battery.
                    if (info.IsUps && !isUps)
                    {
                        isUps = true;
                        ReadNow();
                    }
                }));
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Runs at most once per process, in every mode, including sim and fake.
        /// </summary>
        public void RequestMachine()
        {
            if (machineStarted) return;
            machineStarted = true;
            new System.Threading.Thread(() =>
            {
                MachineInfo info;
                try { info = MachineInfo.Collect(); }
                catch (Exception ex) { KitProgram.LogError(ex); info = new MachineInfo(); }
                Post(new MethodInvoker(() => core.SetMachine(info)));
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Rate polling runs only for a real battery while the window is open. Turning it on reads
        /// immediately and then every 15 seconds; any other case stops the timer.
        /// </summary>
        private void SetRatePolling(bool on)
        {
            if (on && sim == null && !fake && window != null && core.Reading.HasBattery)
            {
                if (!rateTimer.Enabled) { rateTimer.Start(); StartRateRead(); }
            }
            else rateTimer.Stop();
        }

        private void StartRateRead()
        {
            // rateBusy allows one rate thread at a time and is cleared back on the UI thread. A
            // failed read leaves the core's rate unchanged, and the read is stamped with the wall
            // clock, not the injected clock.
            if (rateBusy || exiting || !core.Reading.HasBattery) return;
            rateBusy = true;
            new System.Threading.Thread(() =>
            {
                RateInfo info = null;
                try { info = WmiRate.Read(DateTime.Now); }
                catch (Exception ex) { KitProgram.LogError(ex); }
                Post(new MethodInvoker(() =>
                {
                    rateBusy = false;
                    if (info != null) core.SetRate(info);
                }));
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Marshals background results to the UI thread. Results are dropped when the handle is
        /// missing or disposed, or when shutdown has begun by the time they run. The exception from
        /// racing with handle destruction is swallowed.
        /// </summary>
        private void Post(MethodInvoker a)
        {
            try
            {
                if (IsHandleCreated && !IsDisposed)
                    BeginInvoke(new MethodInvoker(delegate()
                    {
                        if (!exiting) Safe(() => a());
                    }));
            }
            catch (InvalidOperationException)
            {
            }
        }

        // --- simulation hooks -----------------------------------------------------

        public void SimSecond(DateTime now)
        {
            // Called once per virtual second. It updates only the tray, because ScheduleDue does
            // nothing in sim mode.
            core.Tick(now);
            notifier.Tick(now);
            UpdateTray();
        }

        public void SimPowerEvent(string text)
        {
            if (log != null) log.Write("STEP", text);
            ReadNow();
        }

        public void SimNote(string text)
        {
            if (log != null) log.Write("NOTE", text);
        }

        public void SimClick(string what)
        {
            if (log != null) log.Write("CLICK", what);
            // Unknown click words are only logged.
            if (what == "dismiss") core.Dismiss();
            else if (what == "snooze") core.Snooze();
            else if (what == "test") notifier.TestSound(core.Settings.SoundName, false);
        }

        public void SimPause(TimeSpan span)
        {
            // A positive span pauses alerts from the current virtual time; zero or a negative span
            // resumes them.
            if (span > TimeSpan.Zero) core.Engine.Pause(clock.Now, span);
            else core.Engine.ResumeAlerts(clock.Now);
            core.RaiseChanged();
        }

        public void SimBusy(bool on)
        {
            notifier.SimUserState = on ? NativeMethods.QUNS_BUSY : NativeMethods.QUNS_ACCEPTS_NOTIFICATIONS;
            if (log != null) log.Write("STEP", on ? "busy on (full-screen app)" : "busy off");
        }

        /// <summary>
        /// The setting name is w[1], and for most settings the on/off word is the last word. "set
        /// level high80 on" sets High80 to true. "set custom 3" clamps to 5 and turns custom on,
        /// because there is no fourth word. "set repeats 20" clamps to 10. Errors quote the script
        /// line number.
        /// </summary>
        public void SimSet(string[] w, int line)
        {
            AlarmSettings s = core.Settings;
            string what = w.Length > 1 ? w[1].ToLowerInvariant() : string.Empty;
            bool on = w.Length > 2 && w[w.Length - 1].ToLowerInvariant() == "on";
            switch (what)
            {
                case "level":
                    if (w.Length < 4) throw new FormatException("line " + line + ": set level low20|high80|high90|full100 on|off");
                    switch (w[2].ToLowerInvariant())
                    {
                        case "low20": s.Low20 = on; break;
                        case "high80": s.High80 = on; break;
                        case "high90": s.High90 = on; break;
                        case "full100": s.Full100 = on; break;
                        default: throw new FormatException("line " + line + ": unknown level " + w[2]);
                    }
                    break;
                case "custom":
                    int pct;
                    if (w.Length < 3 || !int.TryParse(w[2], NumberStyles.None, CultureInfo.InvariantCulture, out pct))
                        throw new FormatException("line " + line + ": set custom <pct> on|off");
                    s.CustomPercent = Math.Max(5, Math.Min(100, pct));
                    s.CustomOn = w.Length < 4 ? true : on;
                    break;
                case "sound": s.Sound = on; break;
                case "repeats":
                    int n;
                    if (w.Length < 3 || !int.TryParse(w[2], NumberStyles.None, CultureInfo.InvariantCulture, out n))
                        throw new FormatException("line " + line + ": set repeats <n>");
                    s.SoundRepeats = Math.Max(1, Math.Min(10, n));
                    break;
                case "popup": s.Popup = on; break;
                case "notify": s.Notify = on; break;
                case "quiet":
                    // For quiet, on/off is read from w[2]. "set quiet on 22:00-07:00" gives
                    // QuietFrom 1320 and QuietTo 420 minutes past midnight.
                    s.QuietOn = w.Length > 2 ? w[2].ToLowerInvariant() == "on" : false;
                    if (w.Length > 3)
                    {
                        string[] p = w[3].Split('-');
                        TimeSpan a, b;
                        if (p.Length != 2 || !TimeSpan.TryParseExact(p[0], @"hh\:mm", CultureInfo.InvariantCulture, out a)
                            || !TimeSpan.TryParseExact(p[1], @"hh\:mm", CultureInfo.InvariantCulture, out b))
                            throw new FormatException("line " + line + ": set quiet on HH:mm-HH:mm");
                        s.QuietFrom = (int)a.TotalMinutes;
                        s.QuietTo = (int)b.TotalMinutes;
                    }
                    break;
                default:
                    throw new FormatException("line " + line + ": unknown setting '" + what + "'");
            }
            if (log != null) log.Write("STEP", string.Join(" ", w) + " -> " + s.EnabledSummary());
            // Every successful change is logged with the enabled summary and then applied to the
            // core.
            core.ApplySettings();
        }

        public void SimFinished()
        {
            if (log != null)
            {
                ActiveAlert a = core.Engine.Current;
                log.Write("END", "script finished; " + (a == null ? "no alert open"
                    : "alert open: " + a.LogId + (a.Snoozed ? " (snoozed)" : string.Empty)));
            }
            // When the script ends, the app exits in background runs, with ExitAtEnd, or when no
            // window is open; otherwise it stays running.
            if (opt.Background || opt.ExitAtEnd || window == null) ExitApp();
        }
    }
}
