using System;
using System.Diagnostics;
using Xunit;

// Starts the Alarm's own exe as a user would (under Mono where there is one) and returns what the
// Windows API stand-in printed to stderr.
static class AlarmExe
{
    public static readonly string Exe = new Uri(typeof(LanmeLio.Alarm.Agent).Assembly.CodeBase).LocalPath;

    public static string Run(string args, out int exitCode)
    {
        bool mono = Type.GetType("Mono.Runtime") != null;
        var psi = new ProcessStartInfo(mono ? "mono" : Exe, (mono ? "\"" + Exe + "\" " : "") + args) { UseShellExecute = false, RedirectStandardError = true };
        using (Process p = Process.Start(psi))
        {
            string err = p.StandardError.ReadToEnd();
            Assert.True(p.WaitForExit(60000));
            exitCode = p.ExitCode;
            return err;
        }
    }
}
