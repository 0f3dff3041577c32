using System;
using System.Collections.Generic;
using System.Management;

namespace LanmeLio.Alarm
{
    /// <summary>WMI queries copied into plain rows. Any failure gives no rows: what WMI can't say
    /// is simply not shown.</summary>
    internal static class Wmi
    {
        public static List<Dictionary<string, object>> Query(string scope, string query, int timeoutMs)
        {
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            try
            {
                EnumerationOptions options = new EnumerationOptions();
                options.Timeout = TimeSpan.FromMilliseconds(timeoutMs);
                options.ReturnImmediately = true;
                options.Rewindable = false;
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(new ManagementScope(scope), new ObjectQuery(query), options))
                using (ManagementObjectCollection objects = searcher.Get())
                {
                    foreach (ManagementBaseObject obj in objects)
                    {
                        using (obj)
                        {
                            // Names are looked up ignoring case, as WMI itself does.
                            Dictionary<string, object> row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                            foreach (PropertyData p in obj.Properties) row[p.Name] = p.Value;
                            rows.Add(row);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Rows read before the failure are not trusted either.
                rows.Clear();
            }
            return rows;
        }

        /// <summary>A whole number from any numeric or numeric-text value; null when missing or not a number.</summary>
        public static long? Long(Dictionary<string, object> row, string name)
        {
            object v;
            if (!row.TryGetValue(name, out v) || v == null || v is bool) return null;
            try { return Convert.ToInt64(v, System.Globalization.CultureInfo.InvariantCulture); }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException) { return null; }
        }

        public static bool? Bool(Dictionary<string, object> row, string name)
        {
            object v;
            if (!row.TryGetValue(name, out v)) return null;
            return v as bool?;
        }
    }
}
