using System;
using System.Globalization;

namespace LanmeLio.Alarm
{
    /// <summary>One look at the battery: what the charge was and where the power came from.</summary>
    internal sealed class PowerReading
    {
        public DateTime Time { get; set; }
        public bool HasBattery { get; set; }
        public int Percent { get; set; }
        public bool OnAc { get; set; }
        public bool Charging { get; set; }
        /// <summary>Windows' own estimate of the time left on battery; null when it has none.</summary>
        public int? SecondsLeft { get; set; }

        public PowerState State
        {
            get
            {
                if (!HasBattery) return PowerState.NoBattery;
                if (!OnAc) return PowerState.OnBattery;
                if (Charging) return PowerState.Charging;
                // Plugged in and not charging counts as full only at 100.
                return Percent >= 100 ? PowerState.Full : PowerState.PluggedNotCharging;
            }
        }

        public static PowerReading NoBattery(DateTime time)
        {
            return new PowerReading { Time = time };
        }

        public static string StateText(PowerState state)
        {
            switch (state)
            {
                case PowerState.OnBattery: return "On battery";
                case PowerState.Charging: return "Charging";
                case PowerState.PluggedNotCharging: return "Plugged in, not charging";
                case PowerState.Full: return "Fully charged";
                default: return "No battery";
            }
        }

        /// <summary>One line for the alert log, for example "78%, on battery, 2 h 48 min left".</summary>
        public string Describe()
        {
            if (!HasBattery) return "no battery";
            string text = Percent.ToString(CultureInfo.InvariantCulture) + "%, " + StateText(State).ToLowerInvariant();
            if (SecondsLeft != null)
            {
                int min = SecondsLeft.Value / 60;
                text += ", " + (min >= 60 ? min / 60 + " h " : string.Empty) + min % 60 + " min left";
            }
            return text;
        }

        /// <summary>The same battery facts, whatever the time. Two readings without a battery are
        /// the same whatever their percentage; Windows' time estimate is left out, as it moves on
        /// every read.</summary>
        public bool SameAs(PowerReading other)
        {
            if (other == null || other.HasBattery != HasBattery) return false;
            return !HasBattery || (other.Percent == Percent && other.OnAc == OnAc && other.Charging == Charging);
        }
    }

    /// <summary>One charge level the person wants to hear about. A snapshot: the settings hand
    /// out new ones when they change.</summary>
    internal sealed class Level
    {
        public Level(string id, int percent, AlertDir dir, bool enabled)
        {
            Id = id; Percent = percent; Dir = dir; Enabled = enabled;
        }

        /// <summary>low20, high80, high90, full100 or custom.</summary>
        public string Id { get; private set; }
        public int Percent { get; private set; }
        public AlertDir Dir { get; private set; }
        public bool Enabled { get; private set; }

        /// <summary>A high level at 100, which a charge stuck just short of full also meets.</summary>
        public bool IsFull { get { return Dir == AlertDir.High && Percent >= 100; } }

        /// <summary>Changes whenever the level is switched, moved or turned round.</summary>
        public string Signature
        {
            get { return (Enabled ? "on" : "off") + "|" + Percent.ToString(CultureInfo.InvariantCulture) + "|" + Dir; }
        }
    }

    /// <summary>The alert up right now, and the words shown for it.</summary>
    internal sealed class ActiveAlert
    {
        public Level Level { get; set; }
        /// <summary>The charge the alert speaks of; follows the charge until it is snoozed.</summary>
        public int Percent { get; set; }
        public bool OnAc { get; set; }
        public bool Charging { get; set; }
        public DateTime RaisedAt { get; set; }
        /// <summary>Numbered from 1 on each run; a reminder keeps its number.</summary>
        public int Seq { get; set; }
        public DateTime? SnoozedUntil { get; set; }
        public bool Snoozed { get { return SnoozedUntil != null; } }
        public int Reminders { get; set; }
        /// <summary>A full alert short of 100 because the laptop stopped charging.</summary>
        public bool ReportedFull { get; set; }
        /// <summary>A full alert short of 100 because the charge stopped rising.</summary>
        public bool Stalled { get; set; }

        public string Title
        {
            get
            {
                if (Level.Dir == AlertDir.Low) return "Plug in: battery at " + Percent + "%";
                if (Stalled) return "Charging has stalled at " + Percent + "%";
                if (ReportedFull) return "Battery full at " + Percent + "%: unplug the charger";
                if (Level.IsFull) return "Battery full: unplug the charger";
                return "Unplug: battery at " + Percent + "%";
            }
        }

        public string Body
        {
            get
            {
                const string unplugAdvice = " Unplug now so it doesn't sit full on the charger, which wears it fastest.";
                if (Level.Dir == AlertDir.Low)
                    return "The battery is down to " + Percent + "%. Plug in the charger now: running it nearly empty wears it faster.";
                if (Stalled)
                    return "The charge hasn't risen for " + (int)AlertEngine.StallTime.TotalMinutes + " minutes, so this is as full as it gets." + unplugAdvice;
                if (ReportedFull)
                    return "The laptop stopped charging at " + Percent + "% and reports the battery as full." + unplugAdvice;
                if (Level.IsFull)
                    return "The battery is at 100%." + unplugAdvice;
                return (Percent > Level.Percent ? "The battery is at " + Percent + "%, past the " + Level.Percent + "% you picked."
                    : "The battery has charged to " + Percent + "%, the level you picked.") + unplugAdvice;
            }
        }

        /// <summary>For the alert log: the level and the alert's number, such as "high80#2".</summary>
        public string LogId
        {
            get { return (Level.Id == "custom" ? "custom" + Level.Percent : Level.Id) + "#" + Seq; }
        }
    }

    /// <summary>Power flow from WMI: Watts is positive while charging and negative while in use.</summary>
    internal sealed class RateInfo
    {
        public DateTime Time { get; set; }
        public double? Watts { get; set; }
        public double? RemainingWh { get; set; }
        public double? FullWh { get; set; }
    }

    /// <summary>A clock that stands wherever it is set: the simulation and the demo move it.</summary>
    internal sealed class ManualClock : IClock
    {
        public DateTime Now { get; set; }
    }

    internal sealed class RealClock : IClock
    {
        public static readonly RealClock Instance = new RealClock();
        private RealClock() { }
        public DateTime Now { get { return DateTime.Now; } }
    }

    /// <summary>The green note after an alert ends because the person did what it asked.</summary>
    internal static class Thanks
    {
        public static bool IsThanks(ClearReason reason)
        {
            return reason == ClearReason.PluggedIn || reason == ClearReason.Unplugged;
        }

        public static string Title(ClearReason reason)
        {
            if (reason == ClearReason.PluggedIn) return "Charging again. Thank you!";
            if (reason == ClearReason.Unplugged) return "Unplugged. Thank you!";
            return string.Empty;
        }

        public static string Body(ClearReason reason)
        {
            if (reason == ClearReason.PluggedIn) return "The battery is charging, so it won't run down any further.";
            if (reason == ClearReason.Unplugged) return "Running on battery now, so it doesn't sit full on the charger. That helps it last longer.";
            return string.Empty;
        }
    }
}
