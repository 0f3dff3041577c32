using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

// --startup through the Alarm's own exe, as a child process so its static startup state (test key,
// lock) starts fresh each run; each report's "after" line is the child reading the key back.
public class StartupTests : IDisposable
{
    const string Key = @"Software\LanmeLioTests";
    readonly string report = Path.GetTempFileName();

    public void Dispose()
    {
        Registry.CurrentUser.DeleteSubKeyTree(Key, false);
        File.Delete(report);
    }

    string Run(string args)
    {
        int code;
        AlarmExe.Run(args + " --out \"" + report + "\"", out code);
        Assert.Equal(0, code);
        return File.ReadAllText(report);
    }

    [Fact]
    public void RunKeyOnThenOffReportsBeforeAndAfter()
    {
        string on = Run("--startup on --run-key \"" + Key + "\"");
        Assert.Contains("before: Off", on);
        Assert.Contains("after on: On", on);
        string off = Run("--startup off --run-key \"" + Key + "\"");
        Assert.Contains("before: On", off);
        Assert.Contains("after off: Off", off);
    }

    [Fact]
    public void OnWithoutTestKeyIsRefused()
    {
        Assert.Contains("refused:", Run("--startup on"));
    }

    [Fact]
    public void WinRtWithoutPackageIdentityIsAnError()
    {
        Assert.Contains("before: Error - Couldn't use the Windows startup task: this copy is not installed from the Microsoft Store", Run("--startup status --startup-winrt"));
    }
}
