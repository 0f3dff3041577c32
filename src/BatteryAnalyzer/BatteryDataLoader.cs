using System;
using System.Collections.Generic;

namespace BatteryAnalyzer
{
    /// <summary>
    /// A null field means the value was not reported, which is not the same as zero.
    /// </summary>
    internal sealed class BatteryUnit
    {
        public string Id { get; set; }
        public string Manufacturer { get; set; }
        public string SerialNumber { get; set; }
        public string Chemistry { get; set; }
        public long? DesignCapacityMWh { get; set; }
        public long? FullChargeCapacityMWh { get; set; }
        public int? CycleCount { get; set; }
        public long? DesignVoltageMV { get; set; }

        /// <summary>
        /// Chemistry and DesignVoltageMV are not counted. A unit carrying only those two still
        /// reads as empty.
        /// </summary>
        public bool HasAnyValue
        {
            get { return !String.IsNullOrEmpty(Id) || !String.IsNullOrEmpty(Manufacturer) || !String.IsNullOrEmpty(SerialNumber) || DesignCapacityMWh.HasValue || FullChargeCapacityMWh.HasValue || CycleCount.HasValue; }
        }
    }

    /// <summary>
    /// Unlike BatteryUnit, both capacities here are required, and only the cycle count may be
    /// missing.
    /// </summary>
    internal sealed class HistoryEntry
    {
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public long DesignCapacityMWh { get; set; }
        public long FullChargeCapacityMWh { get; set; }
        public int? CycleCount { get; set; }
    }

    /// Live reading of the battery. Power, voltage, status.
    internal sealed class LiveState
    {
        public int? ChargePercent { get; set; }
        public bool? PowerOnline { get; set; }
        public bool? Charging { get; set; }
        public bool? Discharging { get; set; }
        public bool? Critical { get; set; }
        public long? ChargeRateMW { get; set; }
        public long? DischargeRateMW { get; set; }
        public long? RemainingCapacityMWh { get; set; }
        public long? VoltageMV { get; set; }
        public int? WindowsRunTimeMinutes { get; set; }
        public int? Win32BatteryStatus { get; set; }

        /// True when the values come from a power report snapshot, not a live read.
        public bool IsSnapshot { get; set; }
        /// True when synthesised, not read from any device.
        public bool IsSimulated { get; set; }
    }

    /// Battery and runtime of a UPS: what the machine runs on while the mains are off.
    internal sealed class UpsInfo
    {
        public string Name { get; set; }
        public int? ChargePercent { get; set; }    // 0-100
        public bool? OnMains { get; set; }         // false while the UPS supplies power
        public int? RunTimeMinutes { get; set; }   // estimated runtime left, minutes
    }

    internal sealed class BatteryData
    {
        /// <summary>
        /// The lists are created here, and their setters are private, so they are never null.
        /// Callers fill them in place.
        /// </summary>
        public BatteryData()
        {
            Units = new List<BatteryUnit>();
            History = new List<HistoryEntry>();
            Sources = new List<string>();
            Notes = new List<string>();
        }

        public string Mode { get; set; }
        public string Format { get; set; }
        public string SourcePath { get; set; }
        public DateTime? ReportTime { get; set; }
        public string ComputerName { get; set; }
        public string SystemManufacturer { get; set; }
        public string SystemProduct { get; set; }
        public string LaptopFriendlyName { get; set; }
        public List<BatteryUnit> Units { get; private set; }
        public List<HistoryEntry> History { get; private set; }
        public LiveState Live { get; set; }
        public double? HealthPercentOverride { get; set; }
        public string Condition { get; set; }
        public List<string> Sources { get; private set; }
        public List<string> Notes { get; private set; }
        public bool Recovered { get; set; }
        public string ParseDetails { get; set; }
        public UpsInfo Ups { get; set; }

        /// Whether this carries anything to show: a battery, or only an app's own estimate.
        public bool HasBatteryData
        {
            // && binds tighter than ||, so the Live null check guards only ChargePercent. An
            // override or a live charge counts even when there are no units.
            get { return Units.Count > 0 || HealthPercentOverride.HasValue || Live != null && Live.ChargePercent.HasValue; }
        }
    }
}
