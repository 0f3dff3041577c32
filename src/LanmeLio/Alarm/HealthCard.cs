/*
 * Shows battery health as a ring of the current capacity against the design capacity, beside rows
 * for wear, capacities and cycles, with buttons below that raise ReplaceAction, AnalyzerAction and
 * PartsAction. Set supplies the data, a loading flag, an optional note and whether the parts
 * button shows; while loading, or when no health percentage exists, a spinner or status icon and a
 * message take the place of the ring. A timer turns the spinner only while loading and visible.
 * MeasureHeight and PaintContent share BodyHeight, FootText and Ring so the drawn layout matches
 * the measured one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using LanmeLio.Kit;
using BatteryAnalyzer;

namespace LanmeLio.Alarm
{
    /// <summary>
    /// Shows what the battery holds today as a share of what it held when new and,
    /// when wear is high, a way to find a replacement.
    /// </summary>
    internal sealed class HealthCard : CardBase
    {
        private readonly FlatButton replace;
        private readonly FlatButton analyzer;
        private readonly FlatButton parts;
        /// <summary>
        /// Spinner timer: 50 ms ticks of 18° each make one full turn per second.
        /// </summary>
        private readonly Timer spin;

        private HealthInfo info;
        private bool loading;
        private bool showReplace;
        private string message;
        /// <summary>
        /// Current spinner angle in degrees, kept in 0–359 by the modulo in the tick handler.
        /// </summary>
        private float angle;

        public HealthCard(Theme t) : base(t)
        {
            Title = "Battery health";
            Span = 6;
            replace = new FlatButton(t, "Find a replacement battery", ButtonKind.Primary, Glyphs.Cart);
            analyzer = new FlatButton(t, "Get Battery Analyzer", ButtonKind.Secondary, Glyphs.Download);
            parts = new FlatButton(t, "Parts for this laptop", ButtonKind.Link, Glyphs.Globe);
            foreach (FlatButton b in new[] { replace, analyzer, parts })
            {
                b.Compact = true;
                AddButton(b);
            }
            replace.Click += delegate { if (ReplaceAction != null) ReplaceAction(); };
            analyzer.Click += delegate { if (AnalyzerAction != null) AnalyzerAction(); };
            parts.Click += delegate { if (PartsAction != null) PartsAction(); };

            spin = new Timer { Interval = 50 };
            spin.Tick += delegate { angle = (angle + 18) % 360; Invalidate(); };
        }

        public Action ReplaceAction { get; set; }
        public Action AnalyzerAction { get; set; }
        public Action PartsAction { get; set; }

        public void Set(HealthInfo h, bool isLoading, string note, bool showParts)
        {
            info = h;
            loading = isLoading;
            message = note;
            // The replacement button needs both high wear and a health percentage; when hidden,
            // LayoutChildren moves the other buttons left.
            showReplace = h != null && h.HighWear && h.HealthPct.HasValue;
            replace.Visible = showReplace;
            parts.Visible = showParts;
            // Starting the timer only when visible keeps a hidden card from repainting;
            // OnVisibleChanged applies the same rule later.
            spin.Enabled = loading && Visible;
            LayoutChildren();
            Invalidate();
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            spin.Enabled = loading && Visible;
        }

        private bool HasData { get { return info != null && info.HealthPct.HasValue; } }

        /// <summary>
        /// Ring diameter is 36% of the inner width, capped at S(150): with 360 px inner width, 360
        /// × 0.36 = 129.6 gives 129, under a 150 cap.
        /// </summary>
        private int Ring(int width) { return Math.Min(T.S(150), (int)((width - Pad * 2) * 0.36)); }

        private List<KvRow> Rows()
        {
            var list = new List<KvRow>();
            // Without info there are no rows; the cycles row is otherwise always present, showing
            // "Not reported" when missing.
            if (info == null) return list;
            if (info.WearPct.HasValue)
                list.Add(new KvRow("Wear", Math.Round(info.WearPct.Value).ToString("0", CultureInfo.InvariantCulture)
                    + "% capacity lost", info.HighWear ? Tone.Warn : Tone.Neutral));
            if (info.FullWh.HasValue) list.Add(new KvRow("Holds now", Fmt.WattHours(info.FullWh.Value)));
            if (info.DesignWh.HasValue) list.Add(new KvRow("When new", Fmt.WattHours(info.DesignWh.Value)));
            list.Add(new KvRow("Charge cycles", info.Cycles.HasValue
                ? info.Cycles.Value.ToString("N0", CultureInfo.InvariantCulture) : "Not reported"));
            return list;
        }

        private int RowH { get { return Ui.Measure("Ag", T.BodyBold).Height + T.S(12); } }

        private int BodyHeight(int width)
        {
            int inner = width - Pad * 2;
            if (loading || !HasData)
            {
                return Math.Max(T.S(30), Ui.WrappedHeight(MessageText, T.Body, inner - T.S(40)));
            }
            int ring = Ring(width);
            // The body is as tall as the taller of the ring (0.86 of its diameter plus S(6)) and
            // the stacked rows: a 129 ring gives 110 + S(6).
            return Math.Max((int)(ring * 0.86f) + T.S(6), Rows().Count * RowH);
        }

        private string MessageText
        {
            get
            {
                // Precedence: loading text, then the note passed to Set, then the info's own note,
                // then a fixed explanation.
                if (loading) return "Reading the battery's capacity from Windows (battery report)…";
                if (!string.IsNullOrEmpty(message)) return message;
                if (info != null && info.Note != null) return info.Note;
                return "Windows doesn't report this battery's design and full-charge capacity, so its wear can't be measured here.";
            }
        }

        private int FootText(int width, out string text)
        {
            text = HasData
                ? (info.HighWear
                    ? ("Health is " + Math.Round(info.HealthPct.Value) + "% of the original capacity. Below about 80%, a new battery brings back the runtime you had.")
                    : "Health compares what the battery holds today with its capacity when new.")
                : null;
            // Returns 0 with null text when there is no data; otherwise the S(14) gap plus the
            // wrapped height, which PaintContent repeats when placing the footnote.
            return text == null ? 0 : T.S(14) + Ui.WrappedHeight(text, T.Small, width - Pad * 2);
        }

        public override int MeasureHeight(int width)
        {
            string note;
            int footH = FootText(width, out note);
            // The footnote height is counted even though the text is unused here; S(16) separates
            // the body from the button row.
            return Pad + TitleHeight + BodyHeight(width) + footH + T.S(16) + analyzer.Height + Pad;
        }

        protected override void LayoutChildren()
        {
            int y = Height - Pad - analyzer.Height;
            int x = Pad;
            foreach (FlatButton b in new[] { replace, analyzer, parts })
            {
                b.SetTheme(T);
                b.Compact = true;
                b.BackColor = Surface;
            }
            // Buttons run left to right along the bottom with S(8) gaps; parts is placed after
            // analyzer even while hidden.
            if (showReplace) { replace.Location = new Point(x, y); x += replace.Width + T.S(8); }
            analyzer.Location = new Point(x, y);
            x += analyzer.Width + T.S(8);
            parts.Location = new Point(x, y);
        }

        protected override void PaintContent(Graphics g)
        {
            Rectangle r = ContentRect;
            int y = r.Top;

            if (loading || !HasData)
            {
                // The 26-unit mark holds either the spinner, inset by 3 on each side, or a neutral
                // status icon, with the message starting S(40) to the right.
                RectangleF mark = new RectangleF(r.Left, y + T.F(2), T.F(26), T.F(26));
                if (loading)
                    Ui.Spinner(g, new RectangleF(mark.X + T.F(3), mark.Y + T.F(3), mark.Width - T.F(6), mark.Height - T.F(6)), angle, Palette.Indigo, T.F(3));
                else Ui.StatusIcon(g, Tone.Neutral, mark);

                int tw = r.Width - T.S(40);
                Ui.Wrapped(g, MessageText, T.Body, Palette.Muted,
                    new Rectangle(r.Left + T.S(40), y + T.S(4), tw, Ui.WrappedHeight(MessageText, T.Body, tw)));
                return;
            }

            int d = Ring(Width);
            float stroke = T.F(13);
            // Inset by half the stroke so the thick ring stays within the diameter d.
            RectangleF ringBox = new RectangleF(r.Left + stroke / 2f, y + stroke / 2f, d - stroke, d - stroke);
            // A neutral tone is drawn in the info colour; other tones use their own colour.
            Color c = Palette.Of(info.Tone == Tone.Neutral ? Tone.Info : info.Tone);
            Ui.Ring(g, ringBox, info.HealthPct.Value / 100.0, c, stroke);

            float cx = ringBox.Left + ringBox.Width / 2f, cy = ringBox.Top + ringBox.Height / 2f;
            string big = Math.Round(info.HealthPct.Value).ToString("0", CultureInfo.InvariantCulture) + "%";
            Size bigSize = Ui.Measure(big, T.Big);
            // The percentage sits above centre and the verdict just below it, both shifted up by
            // F(8).
            Ui.TextAt(g, big, T.Big, Palette.Text, (int)(cx - bigSize.Width / 2f), (int)(cy - bigSize.Height / 2f - T.F(8)));
            string verdict = info.Verdict;
            Size vSize = Ui.Measure(verdict, T.BodyBold);
            Ui.TextAt(g, verdict, T.BodyBold, Palette.Ink(info.Tone), (int)(cx - vSize.Width / 2f), (int)(cy + bigSize.Height / 2f - T.F(8)));

            // Rows fill the space right of the ring, after a S(24) gap.
            int left = r.Left + d + T.S(24);
            int rightW = r.Right - left;
            var rows = Rows();
            int rowH = RowH;
            for (int i = 0; i < rows.Count; i++)
            {
                KvRow row = rows[i];
                int top = y + i * rowH;
                if (i > 0) using (var rule = new Pen(Palette.Track, 1)) g.DrawLine(rule, left, top, left + rightW, top);
                int ty = top + (rowH - Ui.Measure("Ag", T.BodyBold).Height) / 2;
                int lw = Ui.Measure(row.Label, T.Body).Width;
                Ui.TextFit(g, row.Label, T.Body, Palette.Muted, left, ty, lw + T.S(2));
                Size vsz = Ui.Measure(row.Value, T.BodyBold);
                // The value is right-aligned and its width limited so it stays at least S(12)
                // clear of the label.
                int vw = Math.Min(vsz.Width, rightW - lw - T.S(12));
                Ui.TextFit(g, row.Value, T.BodyBold, row.Tone == Tone.Neutral ? Palette.Text : Palette.Ink(row.Tone), left + rightW - vw, ty, vw + T.S(1));
            }

            string note;
            if (FootText(Width, out note) > 0)
            {
                // The footnote starts at BodyHeight plus the S(14) gap that FootText counted.
                int yf = y + BodyHeight(Width) + T.S(14);
                Ui.Wrapped(g, note, T.Small, Palette.Muted,
                    new Rectangle(r.Left, yf, r.Width, Ui.WrappedHeight(note, T.Small, r.Width)));
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is disposed with the card so it stops ticking.
            if (disposing) spin.Dispose();
            base.Dispose(disposing);
        }
    }
}
