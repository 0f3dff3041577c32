using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    /// <summary>Who the running program is: its name on screen and in links.</summary>
    internal static class AppInfo
    {
        public static string ProductName { get; private set; }

        /// <summary>The short name and version are the program's own.</summary>
        public static void Init(string productName, string shortName, string version)
        {
            ProductName = productName;
        }

        /// <summary>The Microsoft Store page of a product.</summary>
        public static string StoreUrl(string productId)
        {
            return "ms-windows-store://pdp/?productid=" + Uri.EscapeDataString(productId);
        }
    }

    /// <summary>
    /// Where the program keeps its files: %LOCALAPPDATA%\LanmeLio\&lt;program&gt; unless --data-dir
    /// names another folder. A simulation without --data-dir gets a folder of its own under the
    /// temp folder, so a script never writes the real history or settings.
    /// </summary>
    internal static class Paths
    {
        public static string DataDir { get; private set; }
        public static string HistoryDir { get { return Path.Combine(DataDir, "history"); } }
        public static string SettingsFile { get { return Path.Combine(DataDir, "settings.txt"); } }
        public static string ErrorLog { get { return Path.Combine(DataDir, "errors.log"); } }

        public static void Init(string dataDir, bool simulation)
        {
            // The folder is named after the product without the maker: BatteryChargeAlarm.
            string folder = (AppInfo.ProductName ?? "App").Replace("LanmeLio", string.Empty).Replace(" ", string.Empty);
            if (dataDir != null) DataDir = Path.GetFullPath(dataDir);
            else if (simulation)
                DataDir = Path.Combine(Path.GetTempPath(), "LanmeLio", folder + "-sim-"
                    + System.Diagnostics.Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture));
            else
                DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanmeLio", folder);
        }
    }

    /// <summary>The command line and the Windows Forms run around a program's main form.</summary>
    internal static class KitProgram
    {
        private static readonly object logLock = new object();

        /// <summary>--capture DIR: save the window as a picture there and close it.</summary>
        public static string CaptureDir { get; private set; }
        /// <summary>--capture-name NAME: the picture's file name, without the ending.</summary>
        public static string CaptureName { get; private set; }

        public static bool HasFlag(string[] args, string flag)
        {
            return Array.FindIndex(args, a => string.Equals(a, flag, StringComparison.OrdinalIgnoreCase)) >= 0;
        }

        /// <summary>The value after name, or null when name is missing or comes last.</summary>
        public static string Option(string[] args, string name)
        {
            int i = Array.FindIndex(args, a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        }

        /// <summary>Appends the error to errors.log in the data folder, and to stderr. Never
        /// throws: an error while logging an error is dropped.</summary>
        public static void LogError(Exception ex)
        {
            if (ex == null) return;
            string text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + ex + Environment.NewLine;
            try
            {
                Console.Error.Write(text);
                if (Paths.DataDir == null) return;
                lock (logLock)
                {
                    Directory.CreateDirectory(Paths.DataDir);
                    File.AppendAllText(Paths.ErrorLog, text, new UTF8Encoding(false));
                }
            }
            catch (Exception) { }
        }

        /// <summary>Runs the message loop around the form the factory makes, until that form
        /// closes or the program calls Application.ExitThread. 0 when it ran, 1 when the form
        /// could not be made or the loop failed.</summary>
        public static int Run(string[] args, Func<string[], Form> factory)
        {
            CaptureDir = Option(args, "--capture");
            CaptureName = Option(args, "--capture-name");
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // An error in an event handler is logged and the program goes on, rather than
                // stopping on the framework's error box.
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                Application.ThreadException += (s, e) => LogError(e.Exception);
                // Shown and watched here rather than made the loop's main form: Mono fires no
                // timers while a loop's main form stays hidden, as a tray program's does.
                Form form = factory(args);
                form.FormClosed += (s, e) => Application.ExitThread();
                form.Show();
                Application.Run();
                return 0;
            }
            catch (Exception ex)
            {
                LogError(ex);
                return 1;
            }
        }
    }
}
