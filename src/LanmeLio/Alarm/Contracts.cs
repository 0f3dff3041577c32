/*
 * Declares the alarm code's shared types: enums for alert direction, clear reasons, hints, power,
 * startup and tray states, and three interfaces that put the clock, sample history and power
 * source behind replaceable seams.
 */
using System;
using System.Collections.Generic;

namespace LanmeLio.Alarm
{
    /// <summary>Whether an alert fires on a low or a high charge level.</summary>
    internal enum AlertDir { Low, High }

    /// <summary>Why an active alert was cleared.</summary>
    internal enum ClearReason
    {
        Dismissed,
        Unplugged,
        PluggedIn,
        Recovered,
        Replaced,
        Paused,
        Disabled,
        NoBattery
    }

    internal enum HintKind { None, StuckLow, Draining }

    internal enum PowerState
    {
        NoBattery,
        OnBattery,
        Charging,
        PluggedNotCharging,
        Full
    }

    internal enum StartupState
    {
        Off,
        On,
        DisabledByUser,
        DisabledByPolicy,
        EnabledByPolicy,
        Unavailable,
        Error
    }

    internal enum TrayLook
    {
        Battery,
        Charging,
        Plugged,
        Succeeded,
        Low,
        Alert,
        Paused,
        NoBattery
    }

    /// <summary>
    /// Code that reads the time through Now can be given a fixed or stepped clock instead of the
    /// system time.
    /// </summary>
    internal interface IClock
    {
        DateTime Now { get; }
    }

    internal interface IHistory
    {
        void Append(Sample s);
        List<Sample> Load(DateTime from);
        void Clear();
        void ReleaseCache();
    }

    internal interface IPowerSource
    {
        /// <summary>
        /// The caller passes the moment to read at, so the source does not pick its own time.
        /// </summary>
        PowerReading Read(DateTime now);
    }
}
