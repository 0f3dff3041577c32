/*
 * Turns a battery report file into a BatteryData, or into a ReportException that names the
 * problem. ParseFile first runs cheap checks on the path and the raw text: folder, missing, size,
 * empty, binary, HTML, not XML. It then streams the XML, turning each top-level section and each
 * Battery or HistoryEntry into an element one at a time and handing it to Apply. Apply copies the
 * fields it knows onto the shared BatteryData. Value, Long, Int and Date turn child text and
 * attributes into nullable values, so a missing or malformed field becomes null rather than an
 * error.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace BatteryAnalyzer
{
    /// <summary>
    /// Reads the XML battery report that "powercfg /batteryreport /xml" writes. Every failure is a
    /// ReportException whose ReportProblem says what is wrong with the file. A report that lists no
    /// battery still parses, with no units: the callers decide what that means.
    /// </summary>
    internal static class ReportParser
    {
        /// <summary>Real reports stay within a few megabytes, even with years of history.</summary>
        const long MaxBytes = 64L * 1024 * 1024;

        public static BatteryData ParseFile(string path)
        {
            if (Directory.Exists(path)) throw new ReportException(ReportProblem.Folder, path + " is a folder.");
            if (!File.Exists(path)) throw new ReportException(ReportProblem.NotFound, "No file at " + path + ".");
            string text;
            try
            {
                // The size is checked before reading, so an oversized file is never loaded; the
                // message shows MaxBytes >> 20, which is 64.
                if (new FileInfo(path).Length > MaxBytes)
                    throw new ReportException(ReportProblem.TooLarge, Fmt.F("{0} is larger than {1} MB.", path, MaxBytes >> 20));
                // Encoding detection is on, so a byte order mark in the file overrides UTF-8.
                using (var reader = new StreamReader(path, Encoding.UTF8, true)) text = reader.ReadToEnd();
            }
            catch (UnauthorizedAccessException ex) { throw new ReportException(ReportProblem.AccessDenied, ex.Message, ex); }
            catch (IOException ex) { throw new ReportException(ReportProblem.Unreadable, ex.Message, ex); }

            if (text.Trim().Length == 0) throw new ReportException(ReportProblem.Empty, path + " holds no text.");
            // A NUL character never belongs in the XML text; it also appears when a UTF-16 file
            // without a byte order mark is read as UTF-8.
            if (text.IndexOf('\0') >= 0) throw new ReportException(ReportProblem.Binary, path + " holds binary data.");
            if (text.IndexOf("<html", StringComparison.OrdinalIgnoreCase) >= 0)
                throw new ReportException(ReportProblem.NotBatteryReport, "This is an HTML page, not the XML battery report. Create one with: " + ReportException.CreateCommand);
            if (!text.TrimStart().StartsWith("<", StringComparison.Ordinal))
                throw new ReportException(ReportProblem.Unrecognized, "The text is not XML. Create a report with: " + ReportException.CreateCommand);

            var data = new BatteryData();
            data.Mode = "report";
            data.Format = "powercfg-xml";
            data.SourcePath = path;
            // Ignore skips a DOCTYPE where the default Prohibit would throw; whitespace and
            // comment nodes are dropped, so the loop below mostly sees elements.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, IgnoreWhitespace = true, IgnoreComments = true };
            try
            {
                using (var r = XmlReader.Create(new StringReader(text), settings))
                {
                    r.MoveToContent();
                    if (r.LocalName != "BatteryReport")
                        throw new ReportException(ReportProblem.NotBatteryReport, "The XML is a <" + r.LocalName + "> document, not a <BatteryReport>.");
                    // Steps into the root; for an empty <BatteryReport/> this reaches EOF, and the
                    // method returns a BatteryData with no units.
                    r.Read();
                    // Sections are read one element at a time, and Batteries and History one child
                    // at a time, so a file that breaks off keeps everything before the break.
                    while (!r.EOF)
                    {
                        // Non-element nodes, such as the end tags of Batteries and History, are
                        // stepped over. A non-empty Batteries or History is entered rather than
                        // read whole. Any other element, including each Battery and HistoryEntry
                        // inside them, is read whole by XNode.ReadFrom, which leaves the reader
                        // just after it. Example: <Batteries><Battery>…</Battery></Batteries>
                        // gives Read, then ReadFrom on Battery, then Read over </Batteries>.
                        if (r.NodeType != XmlNodeType.Element) r.Read();
                        else if ((r.LocalName == "Batteries" || r.LocalName == "History") && !r.IsEmptyElement) r.Read();
                        else Apply(data, (XElement)XNode.ReadFrom(r));
                    }
                }
            }
            catch (XmlException ex)
            {
                // A break after at least one battery keeps what was read and sets Recovered; a
                // break before any battery fails the whole parse.
                if (data.Units.Count == 0) throw new ReportException(ReportProblem.Damaged, "The XML breaks off before any battery: " + ex.Message, ex);
                data.Recovered = true;
            }
            data.Sources.Add("powercfg battery report " + Path.GetFileName(path));
            return data;
        }

        static void Apply(BatteryData data, XElement e)
        {
            // Elements with any other name have already been read and are dropped here.
            switch (e.Name.LocalName)
            {
                case "ReportInformation":
                    // ReportTime is null when LocalScanTime is missing or doesn't parse.
                    data.ReportTime = Date(Value(e, "LocalScanTime"));
                    break;
                case "SystemInformation":
                    data.ComputerName = Value(e, "ComputerName");
                    data.SystemManufacturer = Value(e, "SystemManufacturer");
                    data.SystemProduct = Value(e, "SystemProductName");
                    break;
                case "Battery":
                    var u = new BatteryUnit
                    {
                        Id = Value(e, "Id"),
                        Manufacturer = Value(e, "Manufacturer"),
                        SerialNumber = Value(e, "SerialNumber"),
                        Chemistry = Value(e, "Chemistry"),
                        DesignCapacityMWh = Long(Value(e, "DesignCapacity")),
                        FullChargeCapacityMWh = Long(Value(e, "FullChargeCapacity")),
                        CycleCount = Int(Value(e, "CycleCount")),
                    };
                    if (u.HasAnyValue) data.Units.Add(u);
                    break;
                case "HistoryEntry":
                    // HistoryEntry needs both dates and both capacities; an entry lacking one is
                    // left out.
                    DateTime? start = Date((string)e.Attribute("LocalStartDate")), end = Date((string)e.Attribute("LocalEndDate"));
                    long? design = Long((string)e.Attribute("DesignCapacity")), full = Long((string)e.Attribute("FullChargeCapacity"));
                    if (start != null && end != null && design != null && full != null)
                        data.History.Add(new HistoryEntry { Start = start.Value, End = end.Value, DesignCapacityMWh = design.Value, FullChargeCapacityMWh = full.Value, CycleCount = Int((string)e.Attribute("CycleCount")) });
                    break;
            }
        }

        static string Value(XElement e, string name)
        {
            // Matching is on the local name only, so a namespace doesn't stop the match; among
            // duplicates the first child wins.
            XElement child = e.Elements().FirstOrDefault(c => c.Name.LocalName == name);
            // A missing child gives null. A present child's Value, which joins all its descendant
            // text, goes through Fmt.SafeText with 200.
            return child == null ? null : Fmt.SafeText(child.Value, 200);
        }

        static long? Long(string s)
        {
            long v;
            // With the invariant culture and NumberStyles.Integer, surrounding whitespace and a
            // leading sign are allowed but group separators are not. So " 42 " gives 42, "4,200"
            // gives null, and null input also gives null.
            return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : (long?)null;
        }

        static int? Int(string s)
        {
            int v;
            // Int follows the same rules as Long; a value beyond int range, such as 3000000000,
            // gives null instead of overflowing.
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : (int?)null;
        }

        static DateTime? Date(string s)
        {
            DateTime d;
            // Text that is null or doesn't parse under the invariant culture gives null.
            return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d : (DateTime?)null;
        }
    }
}
