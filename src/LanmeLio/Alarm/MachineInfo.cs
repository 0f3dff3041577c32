/*
 * Describes the machine from WMI and turns that into a name a person would recognise. Collect
 * fills Manufacturer, Model, Family and ProductVersion. IsVirtualMachine, FriendlyModel and
 * DisplayName then derive their results afresh on every get, and Meaningful filters out firmware
 * placeholder text. ChargeLimitAdvice maps the manufacturer string to a row of its Makers table
 * and returns that row's short name, headline and instructions, or a general text. DisplayName
 * uses that Vendor as its brand, so both classes depend on the same matching rules.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LanmeLio.Alarm
{
    /// <summary>Which laptop this is, as far as Windows says. No serial numbers, user or computer names.</summary>
    internal sealed class MachineInfo
    {
        public string Manufacturer { get; set; }
        /// <summary>Win32_ComputerSystem.Model; on a Lenovo the machine type, such as 20W000Q4US.</summary>
        public string Model { get; set; }
        public string Family { get; set; }
        /// <summary>Win32_ComputerSystemProduct Name and Version; on a Lenovo the Version is the
        /// marketing name, such as "ThinkPad T14 Gen 2".</summary>
        public string ProductCode { get; set; }
        public string ProductVersion { get; set; }
        public bool IsLaptop { get; set; }
        public bool HasBattery { get; set; }
        public string OsName { get; set; }
        public int OsBuild { get; set; }

        /// <summary>
        /// The marks are lower-case substrings; IsVirtualMachine looks for them anywhere in
        /// manufacturer plus model.
        /// </summary>
        private static readonly string[] VmMarks = { "vmware", "virtualbox", "virtual machine", "qemu", "kvm", "xen", "parallels", "innotek", "bochs", "bhyve" };

        public bool IsVirtualMachine
        {
            get
            {
                // Null values count as empty, and the space keeps the end of one value from
                // joining the start of the other into a match.
                string all = ((Manufacturer ?? string.Empty) + " " + (Model ?? string.Empty)).ToLowerInvariant();
                // Example: Model "Virtual Machine" lowers to "virtual machine", which contains a
                // mark, so the result is true.
                return Array.Exists(VmMarks, m => all.Contains(m));
            }
        }

        /// <summary>The model by the name it is sold under, or null when Windows gives nothing
        /// better than a placeholder (or this is a virtual machine).</summary>
        public string FriendlyModel
        {
            get
            {
                // A virtual machine gets null even when its strings would pass Meaningful.
                if (IsVirtualMachine) return null;
                bool lenovo = (Manufacturer ?? string.Empty).IndexOf("lenovo", StringComparison.OrdinalIgnoreCase) >= 0;
                // For the one maker checked by name, ProductVersion is tried first: the summary
                // above ProductCode says that maker's Version holds the marketing name and its
                // Model the machine type. Every other maker is tried Model first. The first value
                // Meaningful accepts wins, trimmed.
                string[] tries = lenovo ? new[] { ProductVersion, Family, Model } : new[] { Model, Family, ProductVersion };
                foreach (string t in tries)
                    if (Meaningful(t)) return t.Trim();
                return null;
            }
        }

        /// <summary>For example "Lenovo ThinkPad T14 Gen 2"; "This PC" when nothing is known.</summary>
        public string DisplayName
        {
            get
            {
                if (IsVirtualMachine) return "Virtual machine";
                // The maker's short name ("Dell" for "Dell Inc."), else the name Windows gives.
                string brand = ChargeLimitAdvice.For(this).Vendor ?? (Meaningful(Manufacturer) ? Manufacturer.Trim() : null);
                // The table's short name for this maker is a product line, so the company name is
                // put back as the brand.
                if (brand == "Surface") brand = "Microsoft";
                string model = FriendlyModel;
                if (model == null) return brand ?? "This PC";
                // This check keeps the brand from appearing twice. With brand "Abc", model "Abc
                // Book 5" gives "Abc Book 5", while model "Book 5" gives "Abc Book 5".
                if (brand == null || model.StartsWith(brand, StringComparison.OrdinalIgnoreCase)) return model;
                return brand + " " + model;
            }
        }

        private static bool Meaningful(string s)
        {
            // Text shorter than three characters after trimming also counts as a placeholder, so
            // "ab" or blank text gives false.
            if (string.IsNullOrWhiteSpace(s) || s.Trim().Length < 3) return false;
            string[] bad = { "none", "n/a", "default string", "system product name", "system version", "to be filled by o.e.m.", "not applicable", "not specified", "invalid" };
            // The comparison uses the trimmed, lower-cased text, so " N/A " and "Default String"
            // are both rejected.
            return Array.IndexOf(bad, s.Trim().ToLowerInvariant()) < 0;
        }

        /// <summary>Asks WMI; whatever it can't answer stays empty.</summary>
        public static MachineInfo Collect()
        {
            MachineInfo m = new MachineInfo();
            const string cim = "root\\cimv2";
            // If the query returns several rows, the last one's values are kept; a column missing
            // from a row sets its property to null.
            foreach (Dictionary<string, object> row in Wmi.Query(cim, "SELECT Manufacturer, Model, SystemFamily FROM Win32_ComputerSystem", 10000))
            {
                m.Manufacturer = Str(row, "Manufacturer");
                m.Model = Str(row, "Model");
                m.Family = Str(row, "SystemFamily");
            }
            foreach (Dictionary<string, object> row in Wmi.Query(cim, "SELECT Version FROM Win32_ComputerSystemProduct", 10000))
                m.ProductVersion = Str(row, "Version");
            return m;
        }

        private static string Str(Dictionary<string, object> row, string name)
        {
            object v;
            // Non-string values are formatted with the invariant culture; a missing key or a null
            // value gives null.
            string s = row.TryGetValue(name, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture).Trim() : null;
            // Empty or all-blank text also becomes null, the same as a missing value.
            return string.IsNullOrEmpty(s) ? null : s;
        }
    }

    /// <summary>Where this laptop's maker keeps its charge limit, the one thing that can
    /// stop charging at a level; a general text when the maker isn't known.</summary>
    internal sealed class ChargeLimitAdvice
    {
        /// <summary>The maker's short name, or null when unknown.</summary>
        public string Vendor { get; private set; }
        public string Headline { get; private set; }
        public string Text { get; private set; }

        // Maker (how Windows spells its start, lower case, | between spellings) -> short name, headline, where the setting is.
        private static readonly string[][] Makers =
        {
            new[] { "lenovo", "Lenovo", "Set it in Lenovo Vantage",
                "Open Lenovo Vantage (Commercial Vantage on business models) and go to Device → Power. ThinkPads have a battery charge threshold, for example stop at 80%; IdeaPad, Yoga and Legion models have Conservation Mode, which holds the charge at about 60%." },
            new[] { "dell", "Dell", "Set it in Dell Power Manager",
                "Open Dell Power Manager (Dell Optimizer on newer models) → Battery Information → Settings and pick Primarily AC Use or a Custom stop level such as 80%. The same setting is in the BIOS under Power Management → Primary Battery Charge Configuration." },
            new[] { "hp|hewlett", "HP", "Set it in the BIOS or HP's battery app",
                "Many HP laptops have Battery Health Manager in the BIOS (press F10 at start → Advanced → Power Management Options): Maximize my battery health holds the charge at about 80%. Some models show the same choice in myHP or HP Power Manager." },
            new[] { "asus", "ASUS", "Set it in MyASUS",
                "Open MyASUS → Customization → Battery Health Charging and pick Balanced Mode (stops at 80%) or Maximum Lifespan Mode (stops at 60%)." },
            new[] { "acer", "Acer", "Set it in Acer Care Center",
                "Open Acer Care Center, AcerSense or Acer Quick Access, depending on the model, and turn on Battery Charge Limit: the battery then stops charging at 80%." },
            new[] { "microsoft", "Surface", "Set it in the Surface app or the Surface UEFI",
                "Newer Surfaces have Smart Charging in the Surface app. On others, restart into the Surface UEFI (hold Volume Up while starting) → Boot configuration → Advanced options and turn on Enable Battery Limit Mode, which holds the charge at 50%." },
            new[] { "samsung", "Samsung", "Set it in Samsung Settings",
                "Open Samsung Settings → Battery and turn on Battery Life Extender (Protect battery on newer models): the battery then stops charging at 85%." },
            new[] { "msi|micro-star", "MSI", "Set it in MSI Center",
                "Open MSI Center (Dragon Center on older models) → Battery Master and pick Best for Battery (charges to about 60%) or Balanced (about 80%)." },
            new[] { "huawei", "Huawei", "Set it in PC Manager",
                "Open Huawei PC Manager → Settings and turn on Smart charging, or set a charge range under Battery protection." },
            new[] { "razer", "Razer", "Set it in Razer Synapse",
                "Open Razer Synapse → System → Power and turn on Battery Health Optimizer, then choose the level it stops charging at." },
            new[] { "dynabook", "Dynabook", "Set it in Dynabook Settings",
                "Open Dynabook Settings → Battery and turn on Eco Charge Mode, which stops charging at about 80%." },
            new[] { "toshiba", "Toshiba", "Set it in Toshiba's settings",
                "Open Toshiba Settings (Dynabook Settings on newer models) → Battery and turn on Eco Charge Mode, which stops charging at about 80%." },
            new[] { "lg electronics", "LG", "Set it in LG Control Center",
                "Open LG Control Center (LG Smart Assistant on older models) and turn on Battery Life Extender, which stops charging at about 80%." },
            new[] { "fujitsu", "Fujitsu", "Set it in the BIOS",
                "Fujitsu laptops have Battery Charge Control in the BIOS (press F2 at start → Advanced) or in Fujitsu Battery Utility: it stops charging at about 80%." },
            new[] { "framework", "Framework", "Set it in the BIOS",
                "Restart into the BIOS (press F2 at start) → Advanced and set Battery Charge Limit, for example to 80%." }
        };

        /// <summary>
        /// Used when no row matches; Vendor then stays null, so DisplayName falls back to the
        /// manufacturer string.
        /// </summary>
        private const string GeneralHeadline = "Look for a charge limit in your laptop maker's app";
        private const string GeneralText = "Many laptops can stop charging at about 80% by themselves. Look in the maker's own app (such as Vantage, MyASUS, Power Manager or Control Center) or in the BIOS settings for an option named battery charge limit, charge threshold, conservation mode or battery health.";

        /// <summary>
        /// A null machine, a blank manufacturer or no matching row gives the general headline and
        /// text with a null Vendor. Otherwise the row's columns 1 to 3 fill Vendor, Headline and
        /// Text.
        /// </summary>
        public static ChargeLimitAdvice For(MachineInfo machine)
        {
            string[] maker = Find(machine == null ? null : machine.Manufacturer);
            if (maker == null)
                return new ChargeLimitAdvice { Headline = GeneralHeadline, Text = GeneralText };
            return new ChargeLimitAdvice { Vendor = maker[1], Headline = maker[2], Text = maker[3] };
        }

        private static string[] Find(string manufacturer)
        {
            if (string.IsNullOrWhiteSpace(manufacturer)) return null;
            // Matching uses the trimmed, lower-cased name, because the table keeps its keys in
            // lower case.
            string m = manufacturer.Trim().ToLowerInvariant();
            // "hp" and "msi" must be the whole first word, so "HPE" or "Msimple" don't match.
            string first = m.Split(' ', ',', '.')[0];
            // Rows are tried in table order and the first match wins; a row may list several
            // spellings separated by |. Example: "Abc Corp." has first word "abc", which a key of
            // three letters or fewer must equal exactly. A longer key such as "abcd" only needs to
            // start the whole name.
            foreach (string[] row in Makers)
                foreach (string key in row[0].Split('|'))
                    if (key.Length <= 3 ? first == key : m.StartsWith(key, StringComparison.Ordinal)) return row;
            return null;
        }
    }
}
