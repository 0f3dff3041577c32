using System;
using System.Security;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using LanmeLio.Kit;
using BatteryAnalyzer;
using Windows.ApplicationModel;

namespace LanmeLio.Alarm
{
    // Starting with Windows. There are two mechanisms:
    //
    //   * The Microsoft Store build declares a startup task in the AppX manifest. That shows up in
    //     Settings > Apps > Startup and Task Manager > Startup apps, and — unlike a Run-key entry — it
    //     survives reinstalling and moving the package. StartupTask.GetAsync fails (ERROR_NOT_FOUND)
    //     when the caller is not running with package identity, so WinRT is only used here when it can
    //     actually work.
    //
    //   * Everything else uses the per-user Run key, exactly as a classic installer would: it stores
    //     the full path with --tray appended.
    internal sealed class StartupInfo
    {
        public StartupState State { get; set; }
        public bool Packaged { get; set; }
        public string Detail { get; set; }
        /// <summary>
        /// A policy-forced startup still counts as on.
        /// </summary>
        public bool IsOn { get { return State == StartupState.On || State == StartupState.EnabledByPolicy; } }
        /// <summary>
        /// Policy states, DisabledByUser and Unavailable can't be changed from here; Error stays
        /// toggleable so the user can retry.
        /// </summary>
        public bool CanToggle { get { return State == StartupState.On || State == StartupState.Off || State == StartupState.Error; } }
    }

    internal static class Startup
    {
        public const string TaskId = "BatteryChargeAlarmStartup";
        public const string ValueName = "LanmeLio Battery Charge Alarm";
        private const string DefaultRunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string DefaultApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
        /// <summary>
        /// Both paths are relative to HKEY_CURRENT_USER; UseTestKey replaces them.
        /// </summary>
        private static string runKey = DefaultRunKey, approvedKey = DefaultApprovedKey;
        /// <summary>
        /// Checked once; package identity can't change while the process runs.
        /// </summary>
        private static bool? packaged;

        public static bool TestKey { get; private set; }
        // Locked leaves the real setting alone: Query reports it as unavailable and SetEnabled changes
        // nothing, so a test run can't leave a real entry behind no matter what gets clicked.
        public static bool Locked { get; set; }
        // Forces the packaged (WinRT) code path for self-test parity with the Store build. It needs
        // package identity; without it the call throws and the menu shows the error, which is the point
        // of the test.
        public static bool ForcePackagedApi { get; set; }
        public static string RunKeyPath { get { return runKey; } }

        public static void UseTestKey(string subkey)
        {
            // Spaces and then surrounding backslashes are stripped, so " \Software\Test\ " becomes
            // "Software\Test" with approvals in "Software\Test\StartupApproved", away from the
            // real StartupApproved key.
            runKey = subkey.Trim().Trim('\\');
            approvedKey = runKey + @"\StartupApproved";
            TestKey = true;
        }

        public static bool IsPackaged
        {
            get
            {
                if (!packaged.HasValue)
                {
                    try
                    {
                        // Only the return code matters, so a zero-length null buffer is passed;
                        // any code except APPMODEL_ERROR_NO_PACKAGE, including buffer-too-small,
                        // means the process has package identity.
                        int len = 0;
                        int r = NativeMethods.GetCurrentPackageFullName(ref len, null);
                        packaged = (r != NativeMethods.APPMODEL_ERROR_NO_PACKAGE);
                    }
                    catch (EntryPointNotFoundException) { packaged = false; }
                }
                return packaged.Value;
            }
        }

        /// <summary>
        /// A test key keeps even a packaged copy on the registry path unless the WinRT path is
        /// forced.
        /// </summary>
        private static bool UseWinRt { get { return ForcePackagedApi || (IsPackaged && !TestKey); } }

        /// <summary>
        /// Quoted so a path with spaces stays one argument; RepairPath compares stored entries
        /// against this exact string.
        /// </summary>
        public static string RunCommand { get { return "\"" + Application.ExecutablePath + "\" --tray"; } }

        // True when Windows launched this process at sign-in through the startup task. The classic
        // mechanism keys it off --tray instead (the Run command includes it), so the two are equivalent.
        public static bool LaunchedByStartupTask()
        {
            // An unpackaged copy never reaches WinRT.
            if (!IsPackaged) return false;
            try { return PackagedStartup.LaunchedByStartupTask(); }
            catch (Exception ex) { KitProgram.LogError(ex); return false; }
        }

        public static StartupInfo Query()
        {
            if (Locked)
                return Info(StartupState.Unavailable, false, "Not changed in test mode (--background without --run-key).");
            if (UseWinRt)
            {
                // Any WinRT failure becomes an Error result rather than an exception.
                try { return Packaged(PackagedStartup.Query()); }
                catch (Exception ex) { return WinRtError(ex); }
            }
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(runKey))
                {
                    string cmd = key == null ? null : key.GetValue(ValueName) as string;
                    // Only a string value counts; a value of another type reads as off. A missing
                    // value is off regardless of any approval mark.
                    if (cmd == null) return Unpackaged(StartupState.Off);
                    if (ApprovedDisabled()) return Unpackaged(StartupState.DisabledByUser);
                    return Unpackaged(StartupState.On);
                }
            }
            catch (SecurityException e) { return Info(StartupState.Error, false, "Couldn't read the startup setting: " + e.Message); }
            catch (UnauthorizedAccessException e) { return Info(StartupState.Error, false, "Couldn't read the startup setting: " + e.Message); }
        }

        public static StartupInfo SetEnabled(bool on)
        {
            if (Locked)
                return Query();
            if (UseWinRt)
            {
                try { return Packaged(on ? PackagedStartup.Enable() : PackagedStartup.Disable()); }
                catch (Exception ex) { return WinRtError(ex); }
            }
            try
            {
                if (on)
                {
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(runKey))
                    {
                        // CreateSubKey also creates a missing Run key. Rewriting the value leaves
                        // a Task Manager mark in place, so Query still reports DisabledByUser
                        // afterward.
                        key.SetValue(ValueName, RunCommand, RegistryValueKind.String);
                    }
                }
                else
                {
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(runKey, true))
                    {
                        // False makes a missing value a no-op rather than an error.
                        if (key != null) key.DeleteValue(ValueName, false);
                    }
                }
                // Reads back instead of assuming, so the result reflects the approval mark.
                return Query();
            }
            catch (SecurityException e) { return Info(StartupState.Error, false, "Couldn't change it: " + e.Message); }
            catch (UnauthorizedAccessException e) { return Info(StartupState.Error, false, "Couldn't change it: " + e.Message); }
            catch (System.IO.IOException e) { return Info(StartupState.Error, false, "Couldn't change it: " + e.Message); }
        }

        // Point an existing start-at-sign-in entry at this copy (after an update or a move). A missing
        // entry is never recreated.
        public static void RepairPath()
        {
            // The startup task stores no path, so only the Run-key entry can need repair.
            if (Locked || UseWinRt) return;
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(runKey, true))
                {
                    string cmd = key == null ? null : key.GetValue(ValueName) as string;
                    if (cmd == null) return;
                    // Paths compare case-insensitively; an equal entry is left unwritten.
                    if (!string.Equals(cmd, RunCommand, StringComparison.OrdinalIgnoreCase))
                    {
                        key.SetValue(ValueName, RunCommand, RegistryValueKind.String);
                    }
                }
            }
            catch (SecurityException) { }
            catch (UnauthorizedAccessException) { }
            catch (System.IO.IOException) { }
        }

        private static bool ApprovedDisabled()
        {
            // Task Manager turns a Run-key entry off by marking it here, not by removing it.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(approvedKey))
            {
                byte[] data = k == null ? null : k.GetValue(ValueName) as byte[];
                // A missing or empty value means not disabled; otherwise the low bit of the first
                // byte decides.
                return data != null && data.Length > 0 && (data[0] & 0x01) == 1;
            }
        }

        private static StartupInfo Unpackaged(StartupState s)
        {
            switch (s)
            {
                case StartupState.On: return Info(s, false, "On: starts hidden in the notification area when you sign in." + (TestKey ? " (test key)" : string.Empty));
                case StartupState.DisabledByUser: return Info(s, false, "Turned off in Windows (Task Manager → Startup apps). Turn it on there to start at sign-in.");
                default: return Info(s, false, "Off: start Battery Charge Alarm yourself, or turn this on.");
            }
        }

        private static StartupInfo Packaged(StartupState s)
        {
            switch (s)
            {
                case StartupState.On: return Info(s, true, "On: starts hidden in the notification area when you sign in.");
                case StartupState.EnabledByPolicy: return Info(s, true, "Turned on by your organization's policy.");
                case StartupState.DisabledByUser: return Info(s, true, "Turned off in Windows. Turn it back on in Settings → Apps → Startup (or Task Manager → Startup apps).");
                case StartupState.DisabledByPolicy: return Info(s, true, "Blocked by your organization's policy, so it can't be turned on here.");
                default: return Info(s, true, "Off: start Battery Charge Alarm yourself, or turn this on.");
            }
        }

        private static StartupInfo WinRtError(Exception ex)
        {
            // Reflection-wrapped WinRT calls surface the real failure as an inner exception.
            Exception e = ex;
            while (e is AggregateException && e.InnerException != null) e = e.InnerException;
            // Nested AggregateExceptions are unwrapped first, then one TargetInvocationException
            // layer.
            if (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
            KitProgram.LogError(e);
            string msg = e.Message;
            // Without package identity the failure is expected, so the message names that cause
            // and trims the original text to 120 characters.
            if (!IsPackaged)
            {
                msg = "this copy is not installed from the Microsoft Store ("
                    + e.GetType().Name + ": " + Fmt.Short(e.Message, 120) + ")";
            }
            return Info(StartupState.Error, true, "Couldn't use the Windows startup task: " + msg);
        }

        private static StartupInfo Info(StartupState s, bool isPackaged, string detail)
        {
            return new StartupInfo { State = s, Packaged = isPackaged, Detail = detail };
        }
    }

    // The packaged half, isolated so the process can load without the WinRT projection and the
    // --background/--test paths work in an unpackaged copy (StartupTask.GetAsync needs package identity).
    internal static class PackagedStartup
    {
        /// <summary>
        /// NoInlining keeps the WinRT types out of the callers' JIT compilation, so Startup's
        /// methods compile even when the projection can't load.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static StartupState Query() { return Map(Get().State); }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static StartupState Enable()
        {
            Windows.ApplicationModel.StartupTask task = Get();
            var state = task.State;
            // Only a plain Disabled task is asked to enable; user- or policy-disabled states are
            // reported as they are.
            if (state == Windows.ApplicationModel.StartupTaskState.Disabled)
                state = Wait(task.RequestEnableAsync());
            return Map(state);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static StartupState Disable()
        {
            Windows.ApplicationModel.StartupTask task = Get();
            // Disable() throws if Windows enabled the task by policy; report what is there instead.
            if (task.State == Windows.ApplicationModel.StartupTaskState.Enabled) task.Disable();
            // Re-read after Disable so the result shows what Windows actually holds.
            return Map(task.State);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool LaunchedByStartupTask()
        {
            Windows.ApplicationModel.Activation.IActivatedEventArgs e =
                Windows.ApplicationModel.AppInstance.GetActivatedEventArgs();
            // No activation arguments counts as an ordinary launch.
            return e != null && e.Kind == Windows.ApplicationModel.Activation.ActivationKind.StartupTask;
        }

        private static Windows.ApplicationModel.StartupTask Get()
        {
            return Wait(Windows.ApplicationModel.StartupTask.GetAsync(Startup.TaskId));
        }

        // Blocks until the WinRT call finishes (for at most 20 seconds), so Query, Enable and Disable
        // each stay one synchronous step.
        private static T Wait<T>(Windows.Foundation.IAsyncOperation<T> op)
        {
            using (System.Threading.ManualResetEvent done = new System.Threading.ManualResetEvent(false))
            {
                // A WinRT operation that has already finished calls a newly set Completed handler
                // at once, so no completion is missed. One that ends after the timeout finds the
                // event disposed.
                op.Completed = delegate { try { done.Set(); } catch (ObjectDisposedException) { } };
                if (!done.WaitOne(20000)) { op.Cancel(); throw new TimeoutException("Windows didn't answer within 20 seconds."); }
                switch (op.Status)
                {
                    case Windows.Foundation.AsyncStatus.Completed: return op.GetResults();
                    case Windows.Foundation.AsyncStatus.Error:
                        {
                            // ErrorCode carries the failure HRESULT as an exception.
                            throw op.ErrorCode ?? new InvalidOperationException("The Windows startup task call failed.");
                        }
                    default: throw new OperationCanceledException("The Windows startup task call was canceled.");
                }
            }
        }

        private static StartupState Map(Windows.ApplicationModel.StartupTaskState s)
        {
            switch (s)
            {
                case Windows.ApplicationModel.StartupTaskState.Enabled: return StartupState.On;
                case Windows.ApplicationModel.StartupTaskState.DisabledByUser: return StartupState.DisabledByUser;
                case Windows.ApplicationModel.StartupTaskState.DisabledByPolicy: return StartupState.DisabledByPolicy;
                case Windows.ApplicationModel.StartupTaskState.EnabledByPolicy: return StartupState.EnabledByPolicy;
                // Disabled and any state not listed map to Off.
                default: return StartupState.Off;
            }
        }
    }
}
