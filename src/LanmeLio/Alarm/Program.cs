/*
 * Entry point: it records app info, fixes the culture, parses options and sets up data paths and
 * the startup-registration mode. It then runs one branch: a --startup report, a --tray-art sample,
 * or the agent itself. A simulation script is loaded before the agent exists, and a bad script
 * ends the run with code 2. A plain run holds a named mutex for the agent's whole lifetime. A
 * second launch either asks the first instance to show its window or ends quietly, and returns 0.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using LanmeLio.Kit;

namespace LanmeLio.Alarm
{
    static class Program
    {
        public const string Version = "1.0";
        private const string MutexName = @"Local\LanmeLio.BatteryChargeAlarm";

        [STAThread]
        static int Main(string[] args)
        {
            AppInfo.Init("LanmeLio Battery Charge Alarm", "alarm", Version);
            // Invariant culture keeps parsed and logged numbers and times the same on every
            // machine.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            Options opt = Options.Parse(args);
            Paths.Init(opt.DataDir, opt.SimulatePath != null);

            // A test key redirects the run-key work; with no test key, test and demo runs set
            // Locked instead.
            if (opt.RunKey != null) Startup.UseTestKey(opt.RunKey);
            else if (opt.TestMode || opt.Demo) Startup.Locked = true;
            Startup.ForcePackagedApi = opt.StartupWinRt;

            // Not an agent run: settings subprocess mode
            if (opt.StartupCommand != null) return StartupCli(opt);

            string artFolder = KitProgram.Option(args, "--tray-art");
            if (artFolder != null) { TrayArt.Sample(artFolder); return 0; }

            // The script is loaded into opt.Sim before the mutex and before the Agent is built
            // from opt.
            if (opt.SimulatePath != null)
            {
                try { opt.Sim = SimDriver.Load(opt.SimulatePath); }
                catch (Exception ex) when (ex is FormatException || ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
                {
                    // A bad script is a test finding, not an agent crash
                    if (opt.AlertLog != null) new AlertLog(opt.AlertLog).Write("ERROR", "script: " + ex.Message);
                    KitProgram.LogError(ex);
                    // Exit code 2 tells a broken script apart from a normal exit of 0.
                    return 2;
                }
            }

            // Launched by the startup task: start hidden in the tray
            if (!opt.StartHidden && !opt.TestMode && !opt.Demo && Startup.LaunchedByStartupTask())
                opt.StartHidden = true;

            Mutex mutex = null;
            bool owns;
            if (opt.SingleInstance)
            {
                // The mutex is requested already owned; owns reports whether this process actually
                // got it. The suffix keeps test instances on their own mutex.
                mutex = new Mutex(true, MutexName + opt.InstanceSuffix, out owns);
                if (!owns)
                {
                    // Single-instance beats everything: a hidden launch of an
                    // agent that is already running exits at once rather than
                    // popping a window open. Other launches ask the running
                    // agent to show its window.
                    if (!opt.StartHidden) Agent.SignalFirstInstance(Agent.AgentTitle + opt.InstanceSuffix);
                    // A second instance logs to a ".second" file so its line never mixes with the
                    // first instance's log.
                    if (opt.AlertLog != null) new AlertLog(opt.AlertLog + ".second").Write("SECOND", opt.StartHidden ? "already running: --tray launch ends" : "already running: asked the first instance to show its window");
                    // Not owned, so it is only disposed, not released.
                    mutex.Dispose();
                    return 0;
                }
            }
            // The finally block frees the mutex even if the agent throws.
            try { return KitProgram.Run(args, delegate(string[] a) { return new Agent(opt); }); }
            finally
            {
                if (mutex != null)
                {
                    // ReleaseMutex throws ApplicationException when the calling thread does not
                    // own the mutex; that is ignored so Dispose still runs.
                    try { mutex.ReleaseMutex(); } catch (ApplicationException) { }
                    mutex.Dispose();
                }
            }
        }

        // --startup status|on|off: no window, a short report to --out. status
        // never writes; on/off change the startup setting only through a test
        // key or the packaged API.
        private static int StartupCli(Options opt)
        {
            StringBuilder log = new StringBuilder();
            try
            {
                log.AppendLine("packaged: " + Startup.IsPackaged + (Startup.IsPackaged ? string.Empty : " (GetCurrentPackageFullName = 15700, APPMODEL_ERROR_NO_PACKAGE)"));
                log.AppendLine("run key: HKCU\\" + Startup.RunKeyPath + (Startup.TestKey ? " (test key)" : string.Empty) + (Startup.Locked ? " (locked)" : string.Empty));
                log.AppendLine("winrt forced: " + Startup.ForcePackagedApi);
                log.AppendLine("launched by startup task: " + Startup.LaunchedByStartupTask());
                StartupInfo before = Startup.Query();
                log.AppendLine("before: " + before.State + " - " + before.Detail);
                // No command means status, and verbs are case-insensitive; any verb other than on
                // or off only reports.
                string verb = (opt.StartupCommand ?? "status").ToLowerInvariant();
                if (verb == "on" || verb == "off")
                {
                    // Changing the setting needs a test key, a forced packaged API or a packaged
                    // install; otherwise the report records the refusal.
                    if (!Startup.TestKey && !Startup.ForcePackagedApi && !Startup.IsPackaged)
                        log.AppendLine("refused: pass --run-key <HKCU test key> to change the startup setting from the command line");
                    else
                    {
                        StartupInfo after = Startup.SetEnabled(verb == "on");
                        log.AppendLine("after " + verb + ": " + after.State + " - " + after.Detail);
                        // The run command is printed only when the run-key path was used.
                        if (!Startup.ForcePackagedApi) log.AppendLine("command: " + Startup.RunCommand);
                    }
                }
            }
            catch (Exception ex) { log.AppendLine("exception: " + ex); }
            // UTF8Encoding(true) writes a byte-order mark. Without --out the report is built and
            // then dropped.
            if (opt.OutFile != null) File.WriteAllText(opt.OutFile, log.ToString(), new UTF8Encoding(true));
            return 0;
        }
    }
}
