/*
 * An in-memory power source whose properties the simulation script sets directly. Read copies them
 * into a PowerReading for the given time, starting from a 50% battery that is plugged in and
 * charging.
 */
using System;

namespace LanmeLio.Alarm
{
    // A scripted power state. The simulation script owns the state; this
    // object just answers the agent's once-a-second questions.
    sealed class ScriptSource : IPowerSource
    {
        public ScriptSource()
        {
            HasBattery = true;
            Percent = 50;
            OnAc = true;
            Charging = true;
        }

        public bool HasBattery { get; set; }
        public int Percent { get; set; }
        public bool OnAc { get; set; }
        public bool Charging { get; set; }

        public PowerReading Read(DateTime now)
        {
            PowerReading reading = new PowerReading();
            reading.Time = now;
            reading.HasBattery = HasBattery;
            reading.Percent = Percent;
            reading.OnAc = OnAc;
            // Charging is reported only while on AC.
            reading.Charging = OnAc && Charging;
            // Time left exists only on battery, at 216 seconds per percent: 50% gives 10800 s (3
            // h), and 100% gives 6 h.
            reading.SecondsLeft = OnAc || !HasBattery ? (int?)null : Percent * 216;
            return reading;
        }
    }
}
