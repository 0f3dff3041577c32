/*
 * Gathers battery information from the running machine by querying several WMI classes and by
 * running powercfg to write an XML battery report, which ReportParser turns into a BatteryData.
 * Collect fills the system identity, takes the report's units and history when there are any, then
 * merges WMI values into those units by list position. When only a Win32_Battery row that looks
 * like a UPS or comes from a non-mobile chassis is found, it returns early with UpsInfo instead.
 * ReadSample is the lighter polling path, with three WMI queries and no powercfg run. Expected
 * failures become text in a notes list rather than exceptions, and the file ends with plain data
 * holders for analysis results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;

namespace BatteryAnalyzer
{
    /// <summary>
    /// Reads battery data from the live machine. Two sources are combined:
    ///   * WMI (ROOT\CIMV2.Win32_Battery and ROOT\WMI.BatteryStaticData/...FullChargedCapacity)
    ///     - present/charge level/runtime and static design/full-charge values;
    ///   * powercfg /batteryreport /xml (the canonical Windows battery data) -
    ///     per-battery identity, cycle count and the complete charge/capacity
    ///     history, which is the same source a parsed battery-report file uses.
    /// </summary>
    static class LiveCollector
    {
        const string Cimv2 = @"root\cimv2";
        const string RootWmi = @"root\wmi";
        /// <summary>
        /// The report is written under this name in the temp directory and deleted both before and
        /// after each powercfg run, so a leftover file is never mistaken for fresh output.
        /// </summary>
        const string ReportFileName = "lanmelio-battery-report.xml";
        /// <summary>
        /// The timeout note in RunPowercfgReport hard-codes "20 s", so changing this value means
        /// changing that text too.
        /// </summary>
        const int PowercfgTimeoutMs = 20000;

        // Vendor "unknown" sentinels.
        const long UnknownRunTime = 71582788L;     // 71,582,788 min ~= 136 years
        /// <summary>
        /// ValidRate rejects both this value and its negation, because rates are read as signed and
        /// may carry either sign.
        /// </summary>
        const long UnknownRate = 2147483648L;      // 0x80000000
        /// <summary>
        /// ValidCapacity rejects this value, and DecodeChemistryCode uses it as the upper bound of
        /// a 32-bit unsigned code.
        /// </summary>
        const long UnknownCapacity = 4294967295L;  // 0xFFFFFFFF

        /// <summary>
        /// Builds a complete BatteryData for the live machine. Report units take precedence, and
        /// WMI only fills fields that are still empty. Notes collected along the way explain which
        /// sources failed or were empty.
        /// </summary>
        public static BatteryData Collect()
        {
            var data = new BatteryData();
            data.Mode = "live";
            data.Format = "wmi";
            data.ReportTime = DateTime.Now;

            var win32 = QueryWmi(Cimv2, "Win32_Battery", data.Notes);
            var staticData = QueryWmi(RootWmi, "BatteryStaticData", data.Notes);
            var fullCharged = QueryWmi(RootWmi, "BatteryFullChargedCapacity", data.Notes);
            var status = QueryWmi(RootWmi, "BatteryStatus", data.Notes);
            var cycles = QueryWmi(RootWmi, "BatteryCycleCount", data.Notes);
            // The computer and product queries get throwaway note lists, so their failures add
            // nothing to the user-visible notes.
            var computer = QueryWmi(Cimv2, "Win32_ComputerSystem", new List<string>());
            var product = QueryWmi(Cimv2, "Win32_ComputerSystemProduct", new List<string>());
            ApplyComputerInfo(data, computer, product);
            // Sources records only the sources that returned at least one row, not those that were
            // merely queried.
            if (win32.Count > 0) data.Sources.Add("WMI Win32_Battery");
            if (staticData.Count + fullCharged.Count + status.Count + cycles.Count > 0)
                data.Sources.Add("WMI root\\wmi");

            // A null result and a parsed report that has zero units are both treated as "no
            // report" by the checks below.
            BatteryData viaReport = RunPowercfgReport(data.Notes);
            if (viaReport != null && viaReport.Units.Count > 0)
            {
                data.Units.AddRange(viaReport.Units);
                data.History.AddRange(viaReport.History);
                // Identity from the report replaces the WMI values only when the report actually
                // supplies a value; a null keeps what ApplyComputerInfo set.
                data.ComputerName = viaReport.ComputerName ?? data.ComputerName;
                data.SystemManufacturer = viaReport.SystemManufacturer ?? data.SystemManufacturer;
                data.SystemProduct = viaReport.SystemProduct ?? data.SystemProduct;
                data.Sources.Add("powercfg battery report");
                data.Format = "wmi+powercfg-xml";
            }

            // BatteryStatus is left out here on purpose: live status rows alone do not count as
            // laptop battery data, so they cannot prevent the UPS branch.
            bool haveWmiStatic = staticData.Count + fullCharged.Count + cycles.Count > 0;
            bool haveReport = viaReport != null && viaReport.Units.Count > 0;

            // A UPS without a laptop battery: keep the charge level but say so.
            if (win32.Count > 0 && !haveWmiStatic && !haveReport)
            {
                var row = win32[0];
                string name = Str(row, "Name") ?? Str(row, "DeviceID") ?? "UPS";
                bool looksLikeUps = Regex.IsMatch(name + " " + (Str(row, "DeviceID") ?? ""),
                    @"\bUPS\b|Back-?UPS|Smart-?UPS|CyberPower|Eaton|\bAPC\b",
                    RegexOptions.IgnoreCase);
                // Without a UPS-like name, the row is still treated as a UPS when PCSystemType is
                // anything but 2. A missing computer row or property defaults to 1, so it also
                // counts as non-2.
                if (looksLikeUps || ((Num(computer.Count > 0 ? computer[0] : null, "PCSystemType") ?? 1) != 2))
                {
                    var ups = new UpsInfo();
                    ups.Name = name;
                    var pct = Num(row, "EstimatedChargeRemaining");
                    // Percentages outside 0–100 are dropped, which leaves ChargePercent unset
                    // rather than clamped.
                    if (pct.HasValue && pct.Value >= 0 && pct.Value <= 100) ups.ChargePercent = (int)pct.Value;
                    var st = Num(row, "BatteryStatus");
                    // BatteryStatus values 1, 4 and 5 mean "not on mains"; any other reported
                    // value means on mains, and a missing value leaves OnMains unset.
                    if (st.HasValue) ups.OnMains = (st.Value != 1 && st.Value != 4 && st.Value != 5);
                    var runtime = Num(row, "EstimatedRunTime");
                    // The runtime must be positive and below 100000 minutes, which also excludes
                    // the UnknownRunTime sentinel; for example, 90 is kept and 71582788 is
                    // dropped.
                    if (runtime.HasValue && runtime.Value > 0 && runtime.Value < UnknownRunTime && runtime.Value < 100000)
                        ups.RunTimeMinutes = (int)runtime.Value;
                    data.Ups = ups;
                    data.Notes.Add("Win32_Battery reports \"" + name + "\", which looks like a UPS rather than a laptop battery.");
                    // This early return skips the unit merge and leaves data.Live unset, so UPS
                    // results carry only Ups and the notes.
                    return data;
                }
            }

            // Merge the detailed battery data into the per-battery rows.
            int unitCount = Math.Max(Math.Max(staticData.Count, fullCharged.Count), Math.Max(cycles.Count, win32.Count));
            // Rows of the four WMI lists are paired purely by index, and unitCount is the longest
            // list, for example 2 static rows and 1 Win32 row give two passes. BatteryStatus is
            // not part of this count; it only feeds Live.
            for (int i = 0; i < unitCount; i++)
            {
                // Index i updates the i-th report unit when one exists, so report values stay and
                // WMI only fills the gaps; beyond the report's units, a fresh unit is built.
                bool addNew = i >= data.Units.Count;
                BatteryUnit unit = addNew ? new BatteryUnit() : data.Units[i];

                // At returns null past the end of a shorter list, and Str/Num then yield null, so
                // each fallback chain below moves on to the next source.
                var st = At(staticData, i);
                var full = At(fullCharged, i);
                var cc = At(cycles, i);
                var w32 = At(win32, i);

                if (string.IsNullOrEmpty(unit.Id)) unit.Id = Str(st, "DeviceName") ?? Str(w32, "Name");
                if (string.IsNullOrEmpty(unit.Manufacturer)) unit.Manufacturer = Str(st, "ManufactureName");
                if (string.IsNullOrEmpty(unit.SerialNumber)) unit.SerialNumber = Str(st, "SerialNumber");
                if (string.IsNullOrEmpty(unit.Chemistry))
                    unit.Chemistry = DecodeChemistryCode(Num(st, "Chemistry")) ?? Win32ChemistryName(Num(w32, "Chemistry"));
                if (unit.DesignCapacityMWh == null)
                    unit.DesignCapacityMWh = ValidCapacity(Num(st, "DesignedCapacity")) ?? ValidCapacity(Num(w32, "DesignCapacity"));
                if (unit.FullChargeCapacityMWh == null)
                    unit.FullChargeCapacityMWh = ValidCapacity(Num(full, "FullChargedCapacity")) ?? ValidCapacity(Num(w32, "FullChargeCapacity"));
                if (unit.CycleCount == null)
                {
                    var cyc = Num(cc, "CycleCount");
                    // Cycle counts are accepted from 0 up to 99999; 0 is kept as a real value,
                    // unlike capacities.
                    if (cyc.HasValue && cyc.Value >= 0 && cyc.Value < 100000) unit.CycleCount = (int)cyc.Value;
                }
                if (unit.DesignVoltageMV == null)
                {
                    var volt = Num(w32, "DesignVoltage");
                    if (volt.HasValue && volt.Value > 0 && volt.Value < 100000) unit.DesignVoltageMV = volt;
                }
                // A new unit is added only when HasAnyValue is true, so rows that yield no usable
                // field do not create empty units.
                if (addNew && unit.HasAnyValue) data.Units.Add(unit);
            }

            // Live is built even when the report supplied the units, so the charge state always
            // comes from WMI.
            data.Live = BuildLive(win32, status);
            return data;
        }

        /// <summary>Reads only the cheap WMI live values, for the live monitor.</summary>
        public static LiveSample ReadSample()
        {
            var notes = new List<string>();
            var win32 = QueryWmi(Cimv2, "Win32_Battery", notes);
            var status = QueryWmi(RootWmi, "BatteryStatus", notes);
            var full = QueryWmi(RootWmi, "BatteryFullChargedCapacity", notes);

            var sample = new LiveSample();
            sample.Notes = notes;
            sample.State = BuildLive(win32, status);

            // Full-charge capacity is summed across every battery; for example, rows of 40000 and
            // 30000 give 70000 mWh.
            long total = 0;
            bool any = false;
            foreach (var row in full)
            {
                var v = ValidCapacity(Num(row, "FullChargedCapacity"));
                if (v.HasValue) { total += v.Value; any = true; }
            }
            // Win32_Battery capacities are used only when no root\wmi row gave a valid value, so
            // the two sources are never added together.
            if (!any)
            {
                foreach (var row in win32)
                {
                    var v = ValidCapacity(Num(row, "FullChargeCapacity"));
                    if (v.HasValue) { total += v.Value; any = true; }
                }
            }
            if (any) sample.FullMWh = total;
            // Found depends only on whether Win32_Battery or BatteryStatus returned rows; FullMWh
            // may still be null when Found is true.
            sample.Found = sample.State != null;
            return sample;
        }

        /// <summary>
        /// Returns null only when both lists are empty. Win32_Battery contributes from its first
        /// row alone, while BatteryStatus rows are combined across all batteries.
        /// </summary>
        static LiveState BuildLive(List<Dictionary<string, object>> win32, List<Dictionary<string, object>> status)
        {
            if (win32.Count == 0 && status.Count == 0) return null;

            var live = new LiveState();
            if (win32.Count > 0)
            {
                var row = win32[0];
                var pct = Num(row, "EstimatedChargeRemaining");
                if (pct.HasValue && pct.Value >= 0 && pct.Value <= 100) live.ChargePercent = (int)pct.Value;
                var runtime = Num(row, "EstimatedRunTime");
                if (runtime.HasValue && runtime.Value > 0 && runtime.Value < UnknownRunTime && runtime.Value < 100000)
                    live.WindowsRunTimeMinutes = (int)runtime.Value;
                var st = Num(row, "BatteryStatus");
                // Status codes outside 1–99 are ignored, so a zero or garbage value leaves
                // Win32BatteryStatus null.
                if (st.HasValue && st.Value > 0 && st.Value < 100) live.Win32BatteryStatus = (int)st.Value;
            }

            long remaining = 0, charge = 0, discharge = 0;
            bool anyRemaining = false, anyCharge = false, anyDischarge = false;
            foreach (var row in status)
            {
                // Flags are merged with Or, so any battery reporting true makes the combined flag
                // true, and a flag stays null only when no row reports it.
                live.PowerOnline = Or(live.PowerOnline, Bool(row, "PowerOnline"));
                live.Charging = Or(live.Charging, Bool(row, "Charging"));
                live.Discharging = Or(live.Discharging, Bool(row, "Discharging"));
                live.Critical = Or(live.Critical, Bool(row, "Critical"));

                // Capacities and rates are summed across batteries; for example, DischargeRate
                // readings of -12000 and -8000 become magnitudes that total 20000 mW.
                var rem = ValidCapacity(Num(row, "RemainingCapacity"));
                if (rem.HasValue) { remaining += rem.Value; anyRemaining = true; }
                var c = ValidRate(Num(row, "ChargeRate"));
                if (c.HasValue) { charge += c.Value; anyCharge = true; }
                var d = ValidRate(Num(row, "DischargeRate"));
                if (d.HasValue) { discharge += d.Value; anyDischarge = true; }
                var v = Num(row, "Voltage");
                // Only the first plausible voltage is kept; voltages are not summed because packs
                // do not add in that sense here.
                if (live.VoltageMV == null && v.HasValue && v.Value > 0 && v.Value < 100000) live.VoltageMV = v;
            }
            // The any* flags distinguish "no valid reading" (left null) from a real total of zero.
            if (anyRemaining) live.RemainingCapacityMWh = remaining;
            if (anyCharge) live.ChargeRateMW = charge;
            if (anyDischarge) live.DischargeRateMW = discharge;
            return live;
        }

        /// <summary>
        /// Fills system identity from the first Win32_ComputerSystem row, then may set
        /// LaptopFriendlyName from Win32_ComputerSystemProduct.Version. The version is used only
        /// when the vendor string contains the checked name and passes IsMeaningfulName against the
        /// model.
        /// </summary>
        static void ApplyComputerInfo(BatteryData data, List<Dictionary<string, object>> computer,
            List<Dictionary<string, object>> product)
        {
            if (computer.Count > 0)
            {
                data.SystemManufacturer = Str(computer[0], "Manufacturer");
                data.SystemProduct = Str(computer[0], "Model");
                data.ComputerName = Str(computer[0], "Name");
            }
            if (product.Count > 0)
            {
                // The vendor falls back to the manufacturer from Win32_ComputerSystem and then to
                // "", so IndexOf below never sees null.
                string vendor = Str(product[0], "Vendor") ?? data.SystemManufacturer ?? "";
                string version = Str(product[0], "Version");
                // On Lenovo the Win32_ComputerSystemProduct.Version holds the
                // marketing name (e.g. "ThinkPad X13 Gen 2"); prefer it.
                if (vendor.IndexOf("LENOVO", StringComparison.OrdinalIgnoreCase) >= 0 && IsMeaningfulName(version, data.SystemProduct))
                    data.LaptopFriendlyName = version;
            }
        }

        /// <summary>
        /// Rejects names that carry no information: blank or shorter than 3 characters, equal to
        /// the model ignoring case and surrounding spaces, or a common firmware placeholder such as
        /// "to be filled by o.e.m.". The length check runs on the untrimmed value, while the other
        /// checks use the trimmed one.
        /// </summary>
        static bool IsMeaningfulName(string value, string model)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length < 3) return false;
            if (model != null && string.Equals(value.Trim(), model.Trim(), StringComparison.OrdinalIgnoreCase)) return false;
            string lower = value.Trim().ToLowerInvariant();
            string[] bad = { "none", "n/a", "na", "default string", "system version", "to be filled by o.e.m.", "not applicable", "0", "1.0" };
            return Array.IndexOf(bad, lower) < 0;
        }

        /// <summary>
        /// Runs powercfg /batteryreport /xml and parses the result. Returns null
        /// if the command fails or its output cannot be parsed.
        /// </summary>
        static BatteryData RunPowercfgReport(List<string> notes)
        {
            // The fixed path in the temp directory is shared by every call, so concurrent calls
            // would overwrite each other's report.
            string target = Path.Combine(Path.GetTempPath(), ReportFileName);
            try
            {
                // Removing any stale copy first makes the File.Exists check after the run evidence
                // that this run wrote the file.
                TryDelete(target);
                string powercfg = Path.Combine(Environment.SystemDirectory, "powercfg.exe");
                if (!File.Exists(powercfg))
                {
                    notes.Add("powercfg.exe was not found.");
                    return null;
                }
                // The target path is quoted so that a temp directory containing spaces stays a
                // single argument.
                var psi = new System.Diagnostics.ProcessStartInfo(
                    powercfg, "/batteryreport /xml /output \"" + target + "\"");
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                using (var process = System.Diagnostics.Process.Start(psi))
                {
                    // Both streams are drained asynchronously before waiting, so a full pipe
                    // buffer cannot block powercfg and make the wait time out.
                    var outputTask = process.StandardOutput.ReadToEndAsync();
                    var errorTask = process.StandardError.ReadToEndAsync();
                    // On timeout the process is killed where possible, and Kill failures are
                    // swallowed because the process may already have exited.
                    if (!process.WaitForExit(PowercfgTimeoutMs))
                    {
                        try { process.Kill(); }
                        catch (InvalidOperationException) { }
                        catch (System.ComponentModel.Win32Exception) { }
                        notes.Add("powercfg /batteryreport: timed out after 20 s.");
                        return null;
                    }
                    process.WaitForExit(); // let the async redirects flush
                    string message = (TaskText(outputTask) + " " + TaskText(errorTask)).Trim();
                    // A zero exit code without an output file still counts as failure, because
                    // only the file is parsed.
                    if (process.ExitCode != 0 || !File.Exists(target))
                    {
                        notes.Add("powercfg /batteryreport: " + DescribePowercfgError(message, process.ExitCode));
                        return null;
                    }
                }
                BatteryData parsed = ReportParser.ParseFile(target);
                // A parsed report with no units is still returned; Collect checks Units.Count
                // itself and then falls back to WMI.
                if (parsed.Units.Count == 0) notes.Add("powercfg /batteryreport: the report lists no batteries.");
                return parsed;
            }
            catch (ReportException ex)
            {
                notes.Add("powercfg battery report could not be parsed: " + ex.Message);
                return null;
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                notes.Add("powercfg could not be started: " + ex.Message);
                return null;
            }
            catch (IOException ex)
            {
                notes.Add("powercfg battery report: " + ex.Message);
                return null;
            }
            catch (InvalidOperationException ex)
            {
                notes.Add("powercfg battery report: " + ex.Message);
                return null;
            }
            catch (UnauthorizedAccessException ex)
            {
                notes.Add("powercfg battery report: " + ex.Message);
                return null;
            }
            finally
            {
                // The finally block deletes the report on every path, including the successful one
                // after parsing.
                TryDelete(target);
            }
        }

        /// <summary>
        /// Waits at most 2 seconds for a redirected stream, returning "" on timeout, fault or a
        /// null result, so a stuck reader cannot hang error reporting.
        /// </summary>
        static string TaskText(System.Threading.Tasks.Task<string> task)
        {
            try { return task.Wait(2000) ? (task.Result ?? "") : ""; }
            catch (AggregateException) { return ""; }
        }

        static string DescribePowercfgError(string message, int exitCode)
        {
            // The special code is matched in the combined stdout and stderr text before any
            // cleanup, and that match wins over the exit code.
            if (message.IndexOf("0x10d2", StringComparison.OrdinalIgnoreCase) >= 0)
                return "no battery is installed (error 0x10d2).";
            // Whitespace runs collapse to single spaces and the trailing period is trimmed, so the
            // sentence does not end with ".."; the text is then capped at 200 characters plus
            // "...", and empty output becomes "failed".
            string cleaned = string.Join(" ", message.Split(new[] { ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries)).TrimEnd('.');
            if (cleaned.Length > 200) cleaned = cleaned.Substring(0, 200) + "...";
            if (cleaned.Length == 0) cleaned = "failed";
            return Fmt.F("{0} (exit code {1}).", cleaned, exitCode);
        }

        /// <summary>
        /// Swallows I/O and permission errors, so a locked report file is simply left in place.
        /// </summary>
        static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        // ---------------------------------------------------------- WMI helpers

        static List<Dictionary<string, object>> QueryWmi(string scope, string className, List<string> notes)
        {
            // The query always returns a list, possibly empty, and each failure is reduced to one
            // note prefixed with a label such as "WMI root\wmi\BatteryStatus".
            var rows = new List<Dictionary<string, object>>();
            string label = (scope == Cimv2 ? "WMI " : @"WMI root\wmi\") + className;
            try
            {
                // The enumeration is forward-only with a 10-second timeout, which suits the single
                // pass that copies every row below.
                var options = new EnumerationOptions();
                options.Timeout = TimeSpan.FromSeconds(10);
                options.ReturnImmediately = true;
                options.Rewindable = false;
                using (var searcher = new ManagementObjectSearcher(new ManagementScope(scope), new ObjectQuery("SELECT * FROM " + className), options))
                using (var objects = searcher.Get())
                {
                    foreach (ManagementBaseObject obj in objects)
                    {
                        using (obj)
                        {
                            // Each WMI object is copied into a case-insensitive dictionary and
                            // disposed at once, so callers never hold live WMI objects.
                            var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                            foreach (PropertyData p in obj.Properties) row[p.Name] = p.Value;
                            rows.Add(row);
                        }
                    }
                }
                // An empty result is noted as "no battery reported" even for the computer classes;
                // Collect discards those notes.
                if (rows.Count == 0) notes.Add(label + ": no battery reported.");
            }
            catch (ManagementException ex)
            {
                notes.Add(label + ": " + DescribeWmiError(ex));
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                notes.Add(label + ": " + ex.Message.Trim());
            }
            catch (UnauthorizedAccessException)
            {
                notes.Add(label + ": access denied.");
            }
            catch (Exception ex)
            {
                notes.Add(label + ": " + ex.Message.Trim());
            }
            return rows;
        }

        /// <summary>
        /// Turns the common WMI status codes into short phrases and otherwise falls back to the
        /// exception message.
        /// </summary>
        static string DescribeWmiError(ManagementException ex)
        {
            switch (ex.ErrorCode)
            {
                case ManagementStatus.NotSupported: return "not supported on this computer.";
                case ManagementStatus.AccessDenied: return "access denied.";
                case ManagementStatus.Timedout: return "timed out.";
                case ManagementStatus.InvalidClass: return "class is not available.";
                case ManagementStatus.InvalidNamespace: return "namespace is not available.";
                default: return ex.Message.Trim();
            }
        }

        static Dictionary<string, object> At(List<Dictionary<string, object>> rows, int index)
        {
            return index < rows.Count ? rows[index] : null;
        }

        /// <summary>
        /// Converts WMI values such as uint, ushort or numeric strings to long. Missing keys, null,
        /// non-numeric text and overflow all give null rather than throwing, and fractional doubles
        /// are rounded by Convert.ToInt64.
        /// </summary>
        static long? Num(Dictionary<string, object> row, string name)
        {
            object v;
            if (row == null || !row.TryGetValue(name, out v) || v == null) return null;
            try { return Convert.ToInt64(v, CultureInfo.InvariantCulture); }
            catch (FormatException) { return null; }
            catch (InvalidCastException) { return null; }
            catch (OverflowException) { return null; }
        }

        /// <summary>
        /// Accepts real booleans, "true"/"false" in any case, or integers where nonzero means true;
        /// for example, "0" gives false, "yes" gives null.
        /// </summary>
        static bool? Bool(Dictionary<string, object> row, string name)
        {
            object v;
            if (row == null || !row.TryGetValue(name, out v) || v == null) return null;
            if (v is bool) return (bool)v;
            string s = Convert.ToString(v, CultureInfo.InvariantCulture).Trim();
            if (s.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
            if (s.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
            long n;
            return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n != 0 : (bool?)null;
        }

        static string Str(Dictionary<string, object> row, string name)
        {
            object v;
            if (row == null || !row.TryGetValue(name, out v) || v == null) return null;
            // Trailing NULs and whitespace are trimmed, and an empty result becomes null so that
            // ?? fallbacks in Collect move on to the next source.
            string s = Convert.ToString(v, CultureInfo.InvariantCulture).Trim(' ', '\0', '\t', '\r', '\n');
            return s.Length == 0 ? null : s;
        }

        /// <summary>
        /// A null-aware OR: null with true gives true, false with null gives false, and false with
        /// true gives true.
        /// </summary>
        static bool? Or(bool? current, bool? value)
        {
            if (value == null) return current;
            if (current == null) return value;
            return current.Value || value.Value;
        }

        /// <summary>
        /// Accepts 1 to 10,000,000 mWh and rejects zero, negatives and the all-ones sentinel; for
        /// example, 52000 is kept and 4294967295 gives null.
        /// </summary>
        static long? ValidCapacity(long? v)
        {
            if (v == null || v.Value <= 0 || v.Value == UnknownCapacity || v.Value > 10000000L) return null;
            return v;
        }

        /// <summary>
        /// Returns the magnitude because charge and discharge rates may arrive signed; for example,
        /// -15000 gives 15000, while 600000 or ±2147483648 give null.
        /// </summary>
        static long? ValidRate(long? v)
        {
            if (v == null || v.Value == UnknownRate || v.Value == -UnknownRate) return null;
            long magnitude = Math.Abs(v.Value);
            if (magnitude > 500000L) return null;
            return magnitude;
        }

        static string DecodeChemistryCode(long? code)
        {
            if (code == null || code.Value <= 0 || code.Value > UnknownCapacity) return null;
            // The 32-bit code is split into bytes in machine byte order; zero bytes are skipped,
            // and any byte outside printable ASCII rejects the whole code. For example, on a
            // little-endian machine 0x00004241 gives bytes 41 42 00 00, which read as "AB".
            byte[] bytes = BitConverter.GetBytes((uint)code.Value);
            var sb = new StringBuilder(4);
            foreach (byte b in bytes)
            {
                if (b == 0) continue;
                if (b < 32 || b > 126) return null;
                sb.Append((char)b);
            }
            string text = sb.ToString().Trim();
            return text.Length == 0 ? null : text;
        }

        /// <summary>
        /// Maps Win32_Battery chemistry codes 3 to 8 to short names; every other code, including
        /// unknown or other, gives null.
        /// </summary>
        static string Win32ChemistryName(long? code)
        {
            if (code == null) return null;
            switch ((int)code.Value)
            {
                case 3: return "Lead-acid";
                case 4: return "NiCd";
                case 5: return "NiMH";
                case 6: return "Li-ion";
                case 7: return "Zinc-air";
                case 8: return "LiP";
                default: return null;
            }
        }
    }

    /// <summary>A runtime-estimate profile name and the power it is based on.</summary>
    sealed class RuntimeProfile
    {
        /// <summary>
        /// Name and Watts are fixed at construction and cannot be changed afterwards.
        /// </summary>
        public RuntimeProfile(string name, double watts) { Name = name; Watts = watts; }
        public string Name { get; private set; }
        public double Watts { get; private set; }
    }

    /// <summary>A runtime estimate at a given power draw.</summary>
    sealed class RuntimeEstimate
    {
        public string Profile { get; set; }
        public double Watts { get; set; }
        public double Minutes { get; set; }
    }

    /// <summary>One full charge/discharge capacity sample from the battery history.</summary>
    sealed class HistoryPoint
    {
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public DateTime Date { get; set; }
        public long FullMWh { get; set; }
        public long DesignMWh { get; set; }
        public double HealthPercent { get; set; }
        public int? CycleCount { get; set; }
    }

    /// <summary>A projection of when battery health will reach a target.</summary>
    sealed class Projection
    {
        public double TargetPercent { get; set; }
        public bool AlreadyReached { get; set; }
        public DateTime? Date { get; set; }
        public double? MonthsFromAnchor { get; set; }
        public string Text { get; set; }
    }

    /// <summary>
    /// Trend estimate for the battery's wear and the projected dates at which
    /// its health reaches given targets.
    /// </summary>
    sealed class TrendInfo
    {
        public bool Available { get; set; }
        public string Message { get; set; }
        public double? WearPerMonthPercent { get; set; }
        public DateTime Anchor { get; set; }
        public Projection To80 { get; set; }
        public Projection To65 { get; set; }
    }

    /// <summary>Live charge/discharge readings from the live machine's battery.</summary>
    sealed class LiveAnalysis
    {
        public int? ChargePercent { get; set; }
        public string State { get; set; }
        public bool IsCharging { get; set; }
        public bool IsDischarging { get; set; }
        public bool? OnAc { get; set; }
        public bool Critical { get; set; }
        public double? PowerWatts { get; set; }
        public string PowerDirection { get; set; }
        public double? TimeToEmptyMinutes { get; set; }
        public double? TimeToFullMinutes { get; set; }
        public double? WindowsEstimateMinutes { get; set; }
        public double? VoltageV { get; set; }
        public long? RemainingMWh { get; set; }
        public bool IsSnapshot { get; set; }
        public bool IsSimulated { get; set; }
    }

    /// <summary>
    /// Collects every analysis output in one object; the constructor creates the three lists, so
    /// they are never null, and OnlineStatus starts as "skipped" until an online step changes it.
    /// </summary>
    sealed class AnalysisResult
    {
        public AnalysisResult()
        {
            Warnings = new List<string>();
            Runtimes = new List<RuntimeEstimate>();
            History = new List<HistoryPoint>();
            OnlineStatus = "skipped";
        }

        public BatteryData Data { get; set; }
        public DateTime GeneratedAt { get; set; }

        public long? DesignMWh { get; set; }
        public long? FullMWh { get; set; }
        public double? HealthPercent { get; set; }
        public double? WearPercent { get; set; }
        public int? CycleCount { get; set; }
        public HealthStatus Status { get; set; }
        public List<string> Warnings { get; private set; }

        public double? UsableWh { get; set; }
        public List<RuntimeEstimate> Runtimes { get; private set; }

        public LiveAnalysis Live { get; set; }
        public List<HistoryPoint> History { get; private set; }
        public TrendInfo Trend { get; set; }

        public string BatteryName { get; set; }
        public string Manufacturer { get; set; }
        public bool CycleCountReported { get; set; }
        public int IgnoredHistoryEntries { get; set; }

        public string LaptopModel { get; set; }
        public string LaptopName { get; set; }
        public string ReplacementUrl { get; set; }
        public string Recommendation { get; set; }

        public OnlineResult Online { get; set; }
        public string OnlineStatus { get; set; }
        public string OnlineMessage { get; set; }
    }
}
