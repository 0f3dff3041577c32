/*
 * Three dashboard cards built on CardBase: the current battery reading with its threshold bar, the
 * active alert or the thanks shown after it clears, and a table of charging statistics. Each card
 * follows the same cycle. A setter stores the values to show, LayoutChildren places the card's
 * buttons, and Invalidate asks for a repaint. MeasureHeight works out the height for a given width
 * by repeating the same font measurements and scaled gaps that PaintContent uses when drawing, so
 * a spacing change in one must be made in the other. Buttons run optional Action properties, and
 * nothing happens while those are null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using LanmeLio.Kit;

namespace LanmeLio.Alarm
{
    /// <summary>
    /// The current battery reading: one large percentage, a state line, a bar with the threshold marks in place,
    /// and detail rows beside it on a wide card or below it on a narrow one.
    /// </summary>
    internal sealed class BatteryNowCard : CardBase
    {
        /// <summary>
        /// Demo only. Shown when the caller asks for it and runs <see cref="PlugAction"/>.
        /// </summary>
        private readonly FlatButton plug;

        /// <summary>
        /// Detail rows, replaced as a whole by each Set; their count sets the height of the rows
        /// column in both layouts.
        /// </summary>
        private readonly List<KvRow> rows = new List<KvRow>();
        /// <summary>
        /// Threshold levels drawn on the bar, sorted by percent at paint time, with repeated
        /// percents drawn once.
        /// </summary>
        private readonly List<Level> marks = new List<Level>();
        private string stateLine = string.Empty;
        private string chip = string.Empty;
        /// <summary>
        /// Only meaningful when hasBattery is true; otherwise the card shows a dash and leaves the
        /// bar empty.
        /// </summary>
        private int percent;
        private bool hasBattery;
        private Tone chipTone;
        /// <summary>
        /// A Neutral bar tone is painted as Info, so the fill never takes the neutral colour.
        /// </summary>
        private Tone barTone = Tone.Info;
        /// <summary>
        /// Mirrors plug.Visible; MeasureHeight and the footnote placement read it to reserve room
        /// for the button.
        /// </summary>
        private bool showPlug;

        public BatteryNowCard(Theme t)
            : base(t)
        {
            Span = 4;
            plug = new FlatButton(t, "Unplug (demo)", ButtonKind.Secondary, Glyphs.Plug) { Compact = true, Visible = false };
            // A null PlugAction makes the click do nothing.
            plug.Click += delegate { if (PlugAction != null) PlugAction(); };
            AddButton(plug);
        }

        /// <summary>Run by the demo button.</summary>
        public Action PlugAction { get; set; }

        /// <summary>Text shown under the card body. Optional, owned by the caller.</summary>
        public string Footnote { get; set; }

        /// <summary>
        /// Zero when there is no footnote. Otherwise the text wraps to the same width PaintContent
        /// uses (the inner width less S(52) for the icon column), plus S(24) for the band's
        /// padding, of which S(12) sits above the text.
        /// </summary>
        private int FootH(int width)
        {
            if (string.IsNullOrEmpty(Footnote)) return 0;
            int left = width - Pad * 2;
            return Ui.WrappedHeight(Footnote, T.Small, left - T.S(52)) + T.S(24);
        }

        /// <summary>Everything this card shows, given separately from the reading so every state is drivable from a test.</summary>
        public void Set(PowerReading r, string state, string chipText, Tone chipT, Tone barT, IEnumerable<Level> levels,
                        IEnumerable<KvRow> info, bool demoPlug)
        {
            // Null state becomes empty and null levels or info leave their lists empty; a null or
            // empty chip is skipped at paint time.
            hasBattery = r.HasBattery;
            percent = r.Percent;
            stateLine = state ?? string.Empty;
            chip = chipText;
            chipTone = chipT;
            barTone = barT;
            marks.Clear();
            if (levels != null) marks.AddRange(levels);
            rows.Clear();
            if (info != null) rows.AddRange(info);
            showPlug = demoPlug;
            plug.Visible = demoPlug;
            // The demo label follows the reading: on AC it offers to unplug, otherwise to plug in.
            if (demoPlug) plug.SetText(r.OnAc ? "Unplug (demo)" : "Plug in (demo)");
            // This repositions the button and repaints but does not re-measure; a change in row
            // count or footnote needs the owner to ask MeasureHeight again.
            LayoutChildren();
            Invalidate();
        }

        // Wide = two columns: the reading on the left, the detail rows on the right.
        private bool Wide(int width) { return width >= T.S(720); }

        /// <summary>
        /// One row is the height of a bold "Ag" plus S(14), measured from a fixed sample so every
        /// row is the same height whatever its text.
        /// </summary>
        private int RowH { get { return Ui.Measure("Ag", T.BodyBold).Height + T.S(14); } }

        /// <summary>The height of everything up to and including the bar, which is all the left column has on the right.</summary>
        private int LeftHeight()
        {
            // Each step here matches one step of PaintContent: the label line, the huge number,
            // the state line with its S(2) and S(18) gaps, then the bar. Changing a gap in one
            // without the other misplaces the narrow rows, which start at this height.
            int y = Pad;
            y += Ui.Measure("A", T.Label).Height + T.S(4);
            y += Ui.Measure("100%", T.Huge).Height;
            y += T.S(2) + Ui.Measure("Ag", T.Body).Height + T.S(18);
            y += T.S(34) + T.S(6) + Ui.Measure("8", T.Small).Height;   // bar row + marks one line under it
            return y;
        }

        public override int MeasureHeight(int width)
        {
            // Wide takes the taller of the two columns; narrow stacks the rows S(14) under the
            // left column. For example, with three rows of RowH 30 a wide card's right column
            // needs Pad + S(6) + 90.
            int left = LeftHeight();
            int body;
            if (Wide(width))
                body = Math.Max(left, Pad + T.S(6) + rows.Count * RowH);
            else
                body = left + T.S(14) + rows.Count * RowH;
            int foot = FootH(width);
            // The footnote band goes S(16) below the body, and the demo button S(12) below that.
            if (foot > 0) body += T.S(16) + foot;
            if (showPlug) body += T.S(12) + plug.Height;
            // The card never reports less than S(200), even with no rows and no footnote.
            return Math.Max(T.S(200), body + Pad);
        }

        protected override void LayoutChildren()
        {
            plug.SetTheme(T);
            plug.Compact = true;
            plug.BackColor = Surface;
            // The button is anchored to the bottom-left from the current Height, so it lands
            // correctly only once the card has its final height.
            plug.Location = new Point(Pad, Height - Pad - plug.Height);
        }

        protected override void PaintContent(Graphics g)
        {
            int inner = Width - Pad * 2;
            bool wide = Wide(Width);
            int top = Pad;
            int left = Pad;
            // On a wide card the reading takes 47% of the inner width; for example an inner width
            // of 800 gives leftW 376, and the rows start S(28) past that.
            int leftW = wide ? (int)(inner * 0.47) : inner;

            // ---- label + status chip ----
            int chipW = string.IsNullOrEmpty(chip) ? 0 : Ui.ChipWidth(T, chip);
            // The label is given the left column's width less the chip's width and an S(8) gap, so
            // the right-aligned chip never overlaps it.
            Ui.TextFit(g, "BATTERY NOW", T.Label, Palette.Muted, left, top, leftW - chipW - T.S(8));
            // The chip is raised S(3) to line up with the label.
            if (chipW > 0) Ui.Chip(g, T, chip, chipTone, left + leftW - chipW, top - T.S(3));
            top += Ui.Measure("A", T.Label).Height + T.S(4);

            // With no battery a dash replaces the percentage.
            string num = hasBattery ? percent + "%" : "—";
            Ui.TextFit(g, num, T.Huge, Palette.Text, left - T.S(2), top, leftW);
            // The height is measured from a fixed sample rather than from num, so the layout does
            // not shift as the text changes. LeftHeight uses the same sample.
            top += Ui.Measure("100%", T.Huge).Height;
            Ui.TextFit(g, stateLine, T.Body, Palette.Muted, left, top + T.S(2), leftW);
            top += T.S(2) + Ui.Measure("Ag", T.Body).Height + T.S(18);

            // ---- the bar, with the marks in place ----
            PaintBar(g, new Rectangle(left, top, leftW - T.S(9), T.S(34)));

            // ---- the detail rows: alongside on a wide card, below it on a narrow one ----
            int rowsX, rowsW, rowsTop;
            // rowsX and rowsW are the x position and width of the rows column, and rowsTop is the y of
            // its first row. On a wide card the column starts S(28) right of the 47% left column.
            if (wide)
            {
                rowsX = left + leftW + T.S(28);
                rowsW = Width - Pad - rowsX;
                rowsTop = Pad + T.S(6);
            }
            else
            {
                rowsX = left;
                rowsW = inner;
                // Matches MeasureHeight's narrow layout: the rows start S(14) below the whole left
                // column.
                rowsTop = LeftHeight() + T.S(14);
            }
            int rowH = RowH;
            for (int i = 0; i < rows.Count; i++)
            {
                KvRow row = rows[i];
                int y = rowsTop + i * rowH;
                // Dividers go between rows, so the first row has no line above it.
                if (i > 0)
                {
                    using (var p = new Pen(Palette.Track, 1f)) g.DrawLine(p, rowsX, y, rowsX + rowsW, y);
                }
                // Centres the text vertically in the row, using the same sample as RowH.
                int baseline = y + (rowH - Ui.Measure("Ag", T.BodyBold).Height) / 2;
                // The label may take at most half the column. The value gets what is left less an
                // S(14) gap and is right-aligned. For example, rowsW 400 and a 250 px label give
                // lw 200 and vw 186.
                int lw = Math.Min(Ui.Measure(row.Label, T.Body).Width, rowsW / 2);
                Ui.TextFit(g, row.Label, T.Body, Palette.Muted, rowsX, baseline, lw + T.S(2));
                int vw = rowsW - lw - T.S(14);
                Size vs = Ui.Measure(row.Value, T.BodyBold);
                int w = Math.Min(vs.Width, vw);
                // Neutral rows use the normal text colour; other tones use their ink colour.
                Color vc = row.Tone == Tone.Neutral ? Palette.Text : Palette.Ink(row.Tone);
                Ui.TextFit(g, row.Value, T.BodyBold, vc, rowsX + rowsW - w, baseline, w + T.S(1));
            }

            // ---- the footnote, on its own soft band under the card body ----
            int foot = FootH(Width);
            if (foot > 0)
            {
                // The band goes just below the rows, or lower when the card is taller. The lower
                // position is measured up from the bottom, leaving room for the footnote and, when
                // shown, the demo button. On a wide card the rows can end above the left column,
                // which makes the second term the deciding one.
                int bodyBottom = Math.Max(rowsTop + rows.Count * rowH + T.S(16),
                                          Height - Pad - foot - (showPlug ? plug.Height + T.S(12) : 0));
                var box = new RectangleF(left, bodyBottom, inner, foot);
                Ui.Fill(g, Palette.GreySoft, box, T.F(10));
                var dot = new RectangleF(left + T.F(14), bodyBottom + T.F(12), T.F(24), T.F(24));
                // The shield is drawn only when an icon font exists; the text keeps its S(48)
                // indent either way.
                if (T.Icons != null)
                {
                    Size sz = Ui.Measure(Glyphs.Shield, T.Icons);
                    Ui.Dot(g, Palette.Card, dot.X + dot.Width / 2, dot.Y + dot.Height / 2, dot.Width / 2);
                    Ui.TextAt(g, Glyphs.Shield, T.Icons, Palette.Green,
                              (int)(dot.X + (dot.Width - sz.Width) / 2), (int)(dot.Y + (dot.Height - sz.Height) / 2 + T.F(1)));
                }
                // Same indent and width as FootH, so the measured and painted heights agree.
                int fl = left + T.S(48), fw = inner - T.S(52);
                Ui.Wrapped(g, Footnote, T.Small, Palette.Muted, new Rectangle(fl, bodyBottom + T.S(12), fw, Ui.WrappedHeight(Footnote, T.Small, fw)));
            }
        }

        private void PaintBar(Graphics g, Rectangle bar)
        {
            float radius = T.F(8);
            // The half-pixel inset keeps the one-pixel-scale outline on whole pixels.
            var r = new RectangleF(bar.X + .5f, bar.Y + .5f, bar.Width - 1, bar.Height - 1);
            Ui.Fill(g, Palette.Track, r, radius);
            Ui.Stroke(g, Palette.Border, Math.Max(1f, T.F(1.5)), r, radius);
            // The battery's nub on the right.
            Ui.Fill(g, Palette.Border, new RectangleF(bar.Right + T.F(2), bar.Y + bar.Height * .3f, T.F(5), bar.Height * .4f), T.F(2));

            // The fill is inset inside the outline.
            var fi = new RectangleF(bar.X + T.F(4), bar.Y + T.F(4), bar.Width - T.F(8), bar.Height - T.F(8));
            if (hasBattery && percent > 0)
            {
                // Percent is capped at 100, and the fill is never narrower than half its own
                // height, so a low charge still shows a rounded stub. For example, a fill area 300
                // wide and 26 high at 3% gives 9, raised to 13.
                float w = Math.Max(fi.Height / 2f, fi.Width * Math.Min(100, percent) / 100f);
                Ui.Fill(g, Palette.Of(barTone == Tone.Neutral ? Tone.Info : barTone), new RectangleF(fi.X, fi.Y, w, fi.Height), T.F(5));
            }

            int markTop = bar.Bottom + T.S(6);
            var drawn = new List<int>();
            // Marks are drawn in ascending order, and a percent already drawn is skipped so
            // stacked labels do not overprint.
            foreach (Level mk in marks.OrderBy(m => m.Percent))
            {
                if (drawn.Contains(mk.Percent)) continue;
                drawn.Add(mk.Percent);
                // Marks above 100 are placed at the right end of the fill.
                float mx = fi.X + fi.Width * Math.Min(100, mk.Percent) / 100f;
                Color ink = mk.Dir == AlertDir.High ? Palette.Amber : Palette.Green;
                // A white halo under each mark so it stands clear of the fill.
                using (var halo = new Pen(Color.White, T.F(4))) g.DrawLine(halo, mx, bar.Y + T.F(3), mx, bar.Bottom - T.F(3));
                using (var p = new Pen(ink, T.F(2))) g.DrawLine(p, mx, bar.Y - T.F(3), mx, bar.Bottom + T.F(3));
                string lab = mk.Percent + "%";
                Size ls = Ui.Measure(lab, T.Small);
                int lx = (int)(mx - ls.Width / 2f);
                // The label is centred on its mark but clamped to stay within the bar's left and
                // right edges.
                lx = Math.Max(bar.X, Math.Min(bar.Right - ls.Width, lx));
                Ui.TextAt(g, lab, T.Small, Palette.Ink(mk.Dir == AlertDir.High ? Tone.Warn : Tone.Good), lx, markTop);
            }
        }
    }

    /// <summary>The active alert, or the thanks shown once it clears.</summary>
    internal sealed class AlertCard : CardBase
    {
        /// <summary>
        /// Dismiss and snooze are children of the card; their visibility follows the current state.
        /// </summary>
        private readonly FlatButton dismiss, snooze;
        private string title = string.Empty, body = string.Empty, chip;
        private Tone tone = Tone.Good;
        /// <summary>
        /// thanks selects the cleared view, buttons says whether any button is laid out, and
        /// showSnooze whether snooze is among them.
        /// </summary>
        private bool thanks, buttons, showSnooze;

        public AlertCard(Theme t)
            : base(t)
        {
            dismiss = new FlatButton(t, "Dismiss", ButtonKind.Primary, Glyphs.CheckMark);
            snooze = new FlatButton(t, "Snooze 5 min", ButtonKind.Secondary, Glyphs.Clock);
            // Snooze is added before dismiss, and LayoutChildren places it to the left.
            AddButton(snooze); AddButton(dismiss);
            dismiss.Click += delegate { if (DismissAction != null) DismissAction(); };
            snooze.Click += delegate { if (SnoozeAction != null) SnoozeAction(); };
        }

        public Action DismissAction { get; set; }
        public Action SnoozeAction { get; set; }

        /// <summary>
        /// High-direction alerts are Warn and the others Good. A snooze with a known end time
        /// replaces the chip with that time and turns the card Info. Snoozed without an end time
        /// falls back to the demo text or the raised time.
        /// </summary>
        public void SetAlert(ActiveAlert a, bool demo)
        {
            thanks = false;
            tone = a.Level.Dir == AlertDir.High ? Tone.Warn : Tone.Good;
            title = a.Title; body = a.Body;
            if (a.Snoozed && a.SnoozedUntil.HasValue)
            {
                chip = "Snoozed until " + Txt.Clock(a.SnoozedUntil.Value);
                tone = Tone.Info;
            }
            else
                chip = demo ? "Demo alert · shown in this window only" : "Since " + Txt.Clock(a.RaisedAt);
            buttons = true;
            // A snoozed alert offers only Dismiss.
            showSnooze = !a.Snoozed;
            snooze.Visible = showSnooze; dismiss.Visible = true;
            ApplyTone();
        }

        /// <summary>
        /// The cleared view has no chip and no buttons, and its title and body come from the clear
        /// reason.
        /// </summary>
        public void SetThanks(ClearReason r)
        {
            thanks = true;
            tone = Tone.Good;
            title = Thanks.Title(r); body = Thanks.Body(r);
            chip = null; buttons = false;
            showSnooze = false; snooze.Visible = false; dismiss.Visible = false;
            ApplyTone();
        }

        private void ApplyTone()
        {
            // Recolours the card from the tone, gives the buttons the new surface as background so
            // they blend in, then re-lays out and repaints.
            Surface = Palette.Soft(tone); Edge = Palette.Line(tone); Accent = Palette.Of(tone);
            dismiss.BackColor = Surface; snooze.BackColor = Surface;
            LayoutChildren(); Invalidate();
        }

        private int IconSize { get { return T.S(46); } }
        /// <summary>
        /// Text starts after the icon, which sits S(8) in from the padding, plus an S(16) gap.
        /// </summary>
        private int TextLeft { get { return Pad + T.S(8) + IconSize + T.S(16); } }
        private int ButtonsWidth
        {
            get
            {
                if (!buttons) return 0;
                // Zero when the buttons are hidden; otherwise dismiss plus snooze and its S(8) gap
                // when snooze is shown.
                return dismiss.Width + (showSnooze ? snooze.Width + T.S(8) : 0);
            }
        }
        /// <summary>True when the buttons go on their own line under the text.</summary>
        private bool Stacked(int width) { return buttons && width - TextLeft - Pad - ButtonsWidth - T.S(18) < T.S(300); }
        /// <summary>
        /// Text uses the full width when the buttons are stacked or absent, otherwise it stops
        /// S(18) short of them. It never goes below S(120). The buttons stack when leaving them
        /// inline would give the text less than S(300).
        /// </summary>
        private int TextWidth(int width) { return Math.Max(T.S(120), width - TextLeft - Pad - (Stacked(width) || !buttons ? 0 : ButtonsWidth + T.S(18))); }
        private int TextHeight(int width)
        {
            int w = TextWidth(width);
            // Title, an S(4) gap and the body, plus the chip and its S(8) gap when there is one;
            // PaintContent stacks them the same way.
            int h = Ui.WrappedHeight(title, T.CardTitle, w) + T.S(4) + Ui.WrappedHeight(body, T.Body, w);
            if (!string.IsNullOrEmpty(chip)) h += T.S(8) + Ui.ChipHeight(T);
            return h;
        }

        public override int MeasureHeight(int width)
        {
            // Content is at least the icon's height; stacked buttons add S(14) and a button height
            // below it.
            int content = Math.Max(IconSize, TextHeight(width));
            if (Stacked(width)) content += T.S(14) + dismiss.Height;
            return Pad * 2 + content;
        }

        protected override void LayoutChildren()
        {
            dismiss.SetTheme(T); snooze.SetTheme(T);
            // With no buttons, the hidden buttons keep their old positions.
            if (!buttons) return;
            // Stacked buttons sit at the bottom, aligned with the text; inline ones are centred
            // vertically at the right edge.
            int y = Stacked(Width) ? Height - Pad - dismiss.Height : (Height - dismiss.Height) / 2;
            int x = Stacked(Width) ? TextLeft : Width - Pad - ButtonsWidth;
            if (showSnooze) { snooze.Location = new Point(x, y); x += snooze.Width + T.S(8); }
            dismiss.Location = new Point(x, y);
        }

        protected override void PaintContent(Graphics g)
        {
            var icon = new RectangleF(Pad + T.F(8), Pad, IconSize, IconSize);
            if (thanks) Ui.StatusIcon(g, Tone.Good, icon);
            else Ui.Mark(g, icon, MarkStyle.Alarm);

            int left = TextLeft, w = TextWidth(Width);
            // Text starts S(2) above the padding to align the title with the icon's top.
            int y = Pad - T.S(2);
            int th = Ui.WrappedHeight(title, T.CardTitle, w);
            Ui.Wrapped(g, title, T.CardTitle, Palette.Text, new Rectangle(left, y, w, th)); y += th + T.S(4);
            int bh = Ui.WrappedHeight(body, T.Body, w);
            Ui.Wrapped(g, body, T.Body, Palette.Muted, new Rectangle(left, y, w, bh)); y += bh;
            if (!string.IsNullOrEmpty(chip))
                Ui.Chip(g, T, chip, Palette.Ink(tone), Palette.Card, left, y + T.S(8));
        }
    }

    /// <summary>Charging habits for today and the last 7 days.</summary>
    internal sealed class StatsCard : CardBase
    {
        private readonly FlatButton clear;
        /// <summary>
        /// Either period may be null, which shows dashes for all its values.
        /// </summary>
        private PeriodStats today, week;
        private string tip;
        private Tone tipTone = Tone.Info;

        public StatsCard(Theme t)
            : base(t)
        {
            Title = "Charging habits";
            Span = 4;
            clear = new FlatButton(t, "Clear history", ButtonKind.Link, Glyphs.Cancel) { Compact = true };
            clear.Click += delegate { if (ClearAction != null) ClearAction(); };
            AddButton(clear);
        }

        public Action ClearAction { get; set; }
        public string Footnote { get; set; }

        public void Set(PeriodStats todayStats, PeriodStats weekStats, string tipText, Tone tone)
        {
            today = todayStats; week = weekStats; tip = tipText; tipTone = tone;
            LayoutChildren(); Invalidate();
        }

        private int RowH { get { return Ui.Measure("Ag", T.BodyBold).Height + T.S(14); } }
        private int HeaderH { get { return Ui.Measure("A", T.Label).Height + T.S(8); } }
        /// <summary>
        /// Each value column is at least S(78) and always wide enough for the "LAST 7 DAYS" header.
        /// </summary>
        private int ValueW { get { return Math.Max(T.S(78), Ui.Measure("LAST 7 DAYS", T.Label).Width + T.S(6)); } }

        private int TipH(int width)
        {
            // The tip is indented S(22) for its status icon and sits S(14) below the table.
            return string.IsNullOrEmpty(tip) ? 0 : T.S(14) + Ui.WrappedHeight(tip, T.Small, width - Pad * 2 - T.S(22));
        }
        private int FootH(int width)
        {
            return string.IsNullOrEmpty(Footnote) ? 0 : T.S(6) + Ui.WrappedHeight(Footnote, T.Small, width - Pad * 2);
        }

        public override int MeasureHeight(int width)
        {
            // Title, header, four fixed rows, the tip, an S(12) gap and the clear button, then the
            // footnote and the padding less S(4).
            int body = Pad + TitleHeight + HeaderH + 4 * RowH + TipH(width) + T.S(12) + clear.Height;
            return body + FootH(width) + Pad - T.S(4);
        }

        protected override void LayoutChildren()
        {
            clear.SetTheme(T); clear.Compact = true;
            // The same sum as MeasureHeight up to the button; the link button is moved S(6) left
            // so its text lines up with the table.
            int y = Pad + TitleHeight + HeaderH + 4 * RowH + TipH(Width) + T.S(12);
            clear.Location = new Point(Pad - T.S(6), y);
        }

        protected override void PaintContent(Graphics g)
        {
            int left = Pad, w = Width - Pad * 2;
            int y = Pad + TitleHeight;
            int vw = ValueW;
            // Today's column sits at todayX and the 7-day column at weekX, the rightmost. The
            // headers and values below use the same pairing.
            int weekX = left + w - vw, todayX = weekX - vw - T.S(8);
            RightText(g, "TODAY", T.Label, Palette.Muted, todayX, vw, y);
            RightText(g, "LAST 7 DAYS", T.Label, Palette.Muted, weekX, vw, y);
            y += HeaderH;

            string[] lab = { "Plugged in above 80%", "Below 20%", "Charge sessions", "Charge range" };
            for (int i = 0; i < 4; i++)
            {
                int ry = y + i * RowH;
                // Each row, including the first, gets a line above it, so the first line separates
                // the header from the table.
                using (var p = new Pen(Palette.Track, 1f)) g.DrawLine(p, left, ry, left + w, ry);
                int baseline = ry + (RowH - Ui.Measure("Ag", T.BodyBold).Height) / 2;
                // Labels may run up to S(6) short of the today column.
                Ui.TextFit(g, lab[i], T.Body, Palette.Muted, left, baseline, todayX - left - T.S(6));
                Value(g, today, i, todayX, vw, baseline);
                Value(g, week, i, weekX, vw, baseline);
            }
            y += 4 * RowH;
            if (!string.IsNullOrEmpty(tip))
            {
                y += T.S(14);
                Ui.StatusIcon(g, tipTone, new RectangleF(left, y + T.F(1), T.F(15), T.F(15)));
                int tw = w - T.S(22);
                Ui.Wrapped(g, tip, T.Small, Palette.Ink(tipTone == Tone.Neutral ? Tone.Info : tipTone), new Rectangle(left + T.S(22), y, tw, Ui.WrappedHeight(tip, T.Small, tw)));
            }
            if (!string.IsNullOrEmpty(Footnote))
            {
                // The footnote is placed from the clear button's bottom, so it relies on
                // LayoutChildren having run at the current width.
                int fy = clear.Bottom + T.S(6);
                Ui.Wrapped(g, Footnote, T.Small, Palette.Faint, new Rectangle(left, fy, w, Ui.WrappedHeight(Footnote, T.Small, w)));
            }
        }

        /// <summary>
        /// The row index picks the statistic in the order of the labels in PaintContent. More than
        /// 180 minutes plugged in above 80%, or 60 minutes below 20%, turns the value Warn. The
        /// range row shows "Min–Max%" when Min has a value, otherwise a dash.
        /// </summary>
        private void Value(Graphics g, PeriodStats s, int row, int x, int w, int y)
        {
            string text;
            Tone tone = Tone.Neutral;
            if (s == null || !s.HasData) text = "—";
            else switch (row)
            {
                case 0: text = Txt.Minutes(s.Above80PluggedMinutes); if (s.Above80PluggedMinutes >= 180) tone = Tone.Warn; break;
                case 1: text = Txt.Minutes(s.Below20Minutes); if (s.Below20Minutes >= 60) tone = Tone.Warn; break;
                case 2: text = s.Sessions.ToString(System.Globalization.CultureInfo.InvariantCulture); break;
                default: text = s.Min.HasValue ? s.Min.Value + "–" + s.Max.Value + "%" : "—"; break;
            }
            RightText(g, text, T.BodyBold, tone == Tone.Neutral ? Palette.Text : Palette.Ink(tone), x, w, y);
        }

        private static void RightText(Graphics g, string s, Font f, Color c, int x, int w, int y)
        {
            Size z = Ui.Measure(s, f);
            // Right-aligns text in a column of width w. For example, w 80 and text 50 wide starts
            // at x + 30 with a fit width of 52; text wider than w starts at x and is fitted to w.
            Ui.TextFit(g, s, f, c, x + Math.Max(0, w - z.Width), y, Math.Min(w, z.Width + 2));
        }
    }
}
