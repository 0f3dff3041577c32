using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace LanmeLio.Alarm
{
    /// <summary>
    /// The --alert-log file: one line for each thing the alarm did, such as
    /// "2024-05-02 14:03:10 ALERT  high80#1 at 80% ...". A simulation sets Clock and SimStart,
    /// so its lines carry the simulated time and how far into the script it is:
    /// "14:03:10 +0:33:10 ALERT  ...".
    /// </summary>
    internal sealed class AlertLog
    {
        private readonly string path;

        public AlertLog(string path) { this.path = path; }

        /// <summary>Where the time comes from; the wall clock when unset.</summary>
        public IClock Clock { get; set; }
        public DateTime? SimStart { get; set; }

        public void Write(string kind, string text)
        {
            DateTime now = Clock != null ? Clock.Now : DateTime.Now;
            string stamp;
            if (SimStart != null)
            {
                TimeSpan t = now - SimStart.Value;
                stamp = now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " +"
                    + ((int)t.TotalHours).ToString(CultureInfo.InvariantCulture) + t.ToString(@"\:mm\:ss", CultureInfo.InvariantCulture);
            }
            else stamp = now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            try
            {
                File.AppendAllText(path, stamp + " " + kind.PadRight(6) + " " + text + Environment.NewLine, new UTF8Encoding(false));
            }
            catch (IOException) { }             // a log that can't be written doesn't stop the alarm
            catch (UnauthorizedAccessException) { }
        }
    }
}
