/*
 * Explains that the app only reminds and cannot limit charging, and shows advice on where the
 * laptop's own charge limit is set, with a button that raises GuideAction. Arrange is the single
 * layout routine: MeasureHeight calls it without painting to get the text height, PaintContent
 * calls it to draw at the same positions. LayoutChildren puts the button under that text, at the
 * bottom of the height MeasureHeight returned.
 */
using System;
using System.Drawing;
using LanmeLio.Kit;

namespace LanmeLio.Alarm
{
    /// <summary>What this app can't do, and the exact place the charge limit lives on this laptop.</summary>
    internal sealed class ChargeLimitCard : CardBase
    {
        private readonly FlatButton guide;

        private string detected;
        /// <summary>
        /// Starts from the advice for null, so headline and text exist before Set is first called.
        /// </summary>
        private ChargeLimitAdvice advice = ChargeLimitAdvice.For(null);

        public ChargeLimitCard(Theme t) : base(t)
        {
            Title = "Your laptop's built-in charge limit";
            Span = 6;
            guide = new FlatButton(t, "How charge limits work", ButtonKind.Secondary, Glyphs.Help);
            guide.Compact = true;
            // Does nothing while GuideAction is unset.
            guide.Click += delegate { if (GuideAction != null) GuideAction(); };
            AddButton(guide);
        }

        public Action GuideAction { get; set; }

        public void Set(ChargeLimitAdvice a, string detectedText)
        {
            // Null advice falls back to the same default as the field; LayoutChildren runs before
            // the repaint so the button follows any new height.
            advice = a ?? ChargeLimitAdvice.For(null);
            detected = detectedText;
            LayoutChildren();
            Invalidate();
        }

        private int HeadH(int w)
        {
            // When there is a vendor, the headline is pushed right by the chip width plus S(10).
            int chip = advice.Vendor == null ? 0 : Ui.ChipWidth(T, advice.Vendor) + T.S(10);
            // The head row is as tall as the taller of the chip and the wrapped headline.
            return Math.Max(Ui.ChipHeight(T), Ui.WrappedHeight(advice.Headline, T.BodyBold, w - chip));
        }

        /// <summary>
        /// Returns the y just below the last block; with paint false, g is never touched, so null
        /// is accepted.
        /// </summary>
        private int Arrange(int width, bool paint, Graphics g)
        {
            int x = Pad, w = width - Pad * 2, y = Pad + TitleHeight;
            int chip = advice.Vendor == null ? 0 : Ui.ChipWidth(T, advice.Vendor) + T.S(10);
            int head = HeadH(w);
            if (paint)
            {
                if (advice.Vendor != null) Ui.Chip(g, T, advice.Vendor, Tone.Info, x, y);
                Ui.Wrapped(g, advice.Headline, T.BodyBold, Palette.Text, new Rectangle(x + chip, y + T.S(2), w - chip, head));
            }
            y += head + T.S(8);
            int textH = Ui.WrappedHeight(advice.Text, T.Body, w);
            if (paint) Ui.Wrapped(g, advice.Text, T.Body, Palette.Muted, new Rectangle(x, y, w, textH));
            y += textH;

            // The detected line, with a Good status icon and S(26) indent, is laid out only for
            // non-empty text.
            if (!string.IsNullOrEmpty(detected))
            {
                y += T.S(12);
                int dw = w - T.S(26);
                int dh = Ui.WrappedHeight(detected, T.Body, dw);
                if (paint)
                {
                    Ui.StatusIcon(g, Tone.Good, new RectangleF(x, y + T.F(1), T.F(18), T.F(18)));
                    Ui.Wrapped(g, detected, T.Body, Palette.Ink(Tone.Good), new Rectangle(x + T.S(26), y, dw, dh));
                }
                y += dh;
            }

            y += T.S(14);
            string cantEnforce = "Battery Charge Alarm only reminds you. A charge limit set in the laptop itself enforces it: this app can't stop or control charging.";
            int lw = w - T.S(28);
            int lh = Ui.WrappedHeight(cantEnforce, T.Small, lw);
            if (paint)
            {
                // The lozenge adds S(10) above and below the text, matching the S(20) added to y
                // afterwards.
                RectangleF lozenge = new RectangleF(x, y, w, lh + T.S(20));
                Ui.Fill(g, Palette.IndigoSoft, lozenge, T.F(8));
                Ui.Wrapped(g, cantEnforce, T.Small, Palette.Ink(Tone.Info), new Rectangle(x + T.S(14), y + T.S(10), lw, lh));
            }
            y += lh + T.S(20);
            return y;
        }

        /// <summary>
        /// Adds S(14) of space and the button's height below the laid-out text.
        /// </summary>
        public override int MeasureHeight(int width) { return Arrange(width, false, null) + T.S(14) + guide.Height + Pad; }

        protected override void LayoutChildren()
        {
            guide.SetTheme(T);
            guide.Compact = true;
            // Anchored to the bottom-left corner, so it sits under the text only when Height came
            // from MeasureHeight.
            guide.Location = new Point(Pad, Height - Pad - guide.Height);
        }

        protected override void PaintContent(Graphics g) { Arrange(Width, true, g); }
    }
}
