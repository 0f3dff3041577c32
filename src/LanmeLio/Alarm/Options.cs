/*
 * Turns the command-line arguments into flags and option strings in one pass through the
 * KitProgram helpers, then derives the run modes (test, quiet, single instance, no tray, window at
 * start) from them in read-only properties. Only StartHidden and Sim remain writable after
 * parsing, so later startup steps can adjust them.
 */
using System.Globalization;
using LanmeLio.Kit;

namespace LanmeLio.Alarm
{
    // The command line, parsed once
    sealed class Options
    {
        public bool Demo { get; private set; }
        public bool Tray { get; private set; }
        public bool StartHidden { get; set; }
        public bool Background { get; private set; }
        public bool Capture { get; private set; }
        public bool ExitAtEnd { get; private set; }
        public string DemoAlert { get; private set; }
        public string SimulatePath { get; private set; }
        public string AlertLog { get; private set; }
        public string DataDir { get; private set; }
        public string RunKey { get; private set; }
        public string StartupCommand { get; private set; }
        public string OutFile { get; private set; }
        public bool StartupWinRt { get; private set; }
        public double ExitAfterSeconds { get; private set; }
        public SimDriver Sim { get; set; }

        public string FakeBattery { get; private set; }

        // --single-instance-test: keep one-instance-at-a-time even though the
        // traffic is tests
        public bool InstanceTest { get; private set; }

        /// <summary>
        /// Any test-only option makes this true; Demo or Tray on their own do not.
        /// </summary>
        public bool TestMode
        {
            get
            {
                return Background || Capture || SimulatePath != null || AlertLog != null
                    || DataDir != null || FakeBattery != null || InstanceTest;
            }
        }

        public bool Quiet { get { return Background || Capture || Demo || AlertLog != null; } }
        /// <summary>
        /// --single-instance-test forces the mutex on; otherwise only a plain run with no demo, no
        /// test option and no --startup command takes it.
        /// </summary>
        public bool SingleInstance { get { return InstanceTest || (!Demo && !TestMode && StartupCommand == null); } }
        public bool NoTray { get { return Background || Capture || Demo; } }
        /// <summary>
        /// Demo and Capture show the window even when StartHidden is set.
        /// </summary>
        public bool ShowWindowAtStart { get { return Demo || Capture || !StartHidden; } }
        /// <summary>
        /// Appended to the mutex and window names so a test instance never meets a normal one.
        /// </summary>
        public string InstanceSuffix { get { return InstanceTest ? ".Test" : string.Empty; } }

        public static Options Parse(string[] args)
        {
            Options o = new Options();
            o.Demo = KitProgram.HasFlag(args, "--demo");
            o.Tray = KitProgram.HasFlag(args, "--tray");
            o.Background = KitProgram.HasFlag(args, "--background");
            // --capture is read as an option, not a flag; only whether Option returned a value is
            // kept.
            o.Capture = KitProgram.Option(args, "--capture") != null;
            o.ExitAtEnd = KitProgram.HasFlag(args, "--exit-at-end");
            o.DemoAlert = KitProgram.Option(args, "--demo-alert");
            // A demo alert implies demo mode.
            if (o.DemoAlert != null) o.Demo = true;
            o.SimulatePath = KitProgram.Option(args, "--simulate");
            o.AlertLog = KitProgram.Option(args, "--alert-log");
            o.DataDir = KitProgram.Option(args, "--data-dir");
            o.RunKey = KitProgram.Option(args, "--run-key");
            o.StartupCommand = KitProgram.Option(args, "--startup");
            o.OutFile = KitProgram.Option(args, "--out");
            o.StartupWinRt = KitProgram.HasFlag(args, "--startup-winrt");
            o.FakeBattery = KitProgram.Option(args, "--fake-battery");
            o.InstanceTest = KitProgram.HasFlag(args, "--single-instance-test");
            double after;
            string exitAfter = KitProgram.Option(args, "--exit-after");
            // Kept only when the value parses in invariant culture and is positive: "2.5" gives
            // 2.5 seconds, while "0", "-1" or "abc" leave the default 0.
            if (exitAfter != null && double.TryParse(exitAfter, NumberStyles.Float, CultureInfo.InvariantCulture, out after) && after > 0) o.ExitAfterSeconds = after;
            // Tray mode starts hidden; Program may still set StartHidden later.
            o.StartHidden = o.Tray;
            return o;
        }
    }
}
