namespace LanmeLio.Kit
{
    /// <summary>Semantic color meaning.</summary>
    internal enum Tone { Neutral, Good, Warn, Bad, Info }

    /// <summary>Small vector marks used in cards and section heads.</summary>
    internal enum MarkGlyph
    {
        /// <summary>
        /// Bolt is member zero, so default(MarkGlyph) is Bolt.
        /// </summary>
        Bolt, Magnifier, ArrowUp, Disk, Plug, Thermo, Usb, Wifi, Display,
        Info, Gauge, Pie, Chip, Alert, Keys, Scan, Bell
    }
}
