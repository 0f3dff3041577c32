/*
 * Holds one live battery read: whether a battery was found, its state, full capacity and notes.
 */
using System.Collections.Generic;

namespace BatteryAnalyzer
{
    /// Live battery reading.
    internal sealed class LiveSample
    {
        public bool Found { get; set; }
        public LiveState State { get; set; }
        public long? FullMWh { get; set; }
        public List<string> Notes { get; set; }

        public LiveSample() { }
    }
}
