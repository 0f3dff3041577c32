/*
 * Draws the rounded cards that make up the window's page. CardBase holds the shared look: surface,
 * edge, an optional accent stripe, and a title with a faint note. It also sets the sizing order:
 * the window asks MeasureHeight for a width, sets the bounds, then calls Reflow so that
 * LayoutChildren places the child buttons. OnPaint paints the frame and title before each
 * subclass's PaintContent. Each subclass repeats the same arithmetic in MeasureHeight,
 * LayoutChildren and PaintContent, so a change in one of the three must be carried into the other
 * two.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    /// <summary>
    /// A rounded card on the window's page. The window sizes it from MeasureHeight(width), then
    /// calls LayoutChildren; OnPaint draws the surface and the title, then PaintContent.
    /// </summary>
    internal abstract class CardBase : ThemedControl
    {
        private string title, titleNote;
        private Color surface = Palette.Card, edge = Palette.Border, accent = Color.Empty;

        protected CardBase(Theme t) : base(t)
        {
            // Cards themselves take no focus; their buttons do.
            SetStyle(ControlStyles.Selectable, false);
            // The control's own background is the page colour, so the corners outside the rounded
            // surface blend into the page.
            BackColor = Palette.Page;
            // By default a card fills a whole row of 12 columns.
            Span = 12;
        }

        /// <summary>Columns of the window's 12 the card takes; cards fill rows left to right.</summary>
        public int Span { get; set; }

        public string Title { get { return title; } set { title = value; Invalidate(); } }

        /// <summary>A faint note at the right of the title.</summary>
        public string TitleNote { get { return titleNote; } set { titleNote = value; Invalidate(); } }

        public Color Surface { get { return surface; } set { surface = value; Invalidate(); } }
        public Color Edge { get { return edge; } set { edge = value; Invalidate(); } }

        /// <summary>A stripe down the left edge; Color.Empty for none.</summary>
        public Color Accent { get { return accent; } set { accent = value; Invalidate(); } }

        public int Pad { get { return T.S(20); } }

        /// <summary>The title line and the gap under it; 0 without a title.</summary>
        public int TitleHeight { get { return string.IsNullOrEmpty(title) ? 0 : Ui.Measure("Ag", T.CardTitle).Height + T.S(12); } }

        /// <summary>Inside the padding, under the title.</summary>
        public Rectangle ContentRect
        {
            // Width and height are clamped at 0, so a card narrower than twice Pad yields an empty
            // rectangle rather than a negative one.
            get { return new Rectangle(Pad, Pad + TitleHeight, Math.Max(0, Width - Pad * 2), Math.Max(0, Height - Pad * 2 - TitleHeight)); }
        }

        public void AddButton(FlatButton b)
        {
            // Buttons take the card's surface colour so they sit flush on it. A later Surface
            // change doesn't reach them, so the notice and message cards set it again in
            // LayoutChildren.
            b.BackColor = surface;
            Controls.Add(b);
        }

        /// <summary>
        /// The base height is the padding plus the title; subclasses replace it with their own sum.
        /// </summary>
        public virtual int MeasureHeight(int width) { return Pad * 2 + TitleHeight; }
        protected virtual void LayoutChildren() { }
        protected virtual void PaintContent(Graphics g) { }

        /// <summary>Lays the children out for the bounds the window has just set, and repaints.</summary>
        internal void Reflow()
        {
            // Layout runs before the repaint, because PaintContent works from the same bounds.
            LayoutChildren();
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            RectangleF r = Begin(g);
            float rad = T.F(12);
            Ui.Fill(g, surface, r, rad);
            // The stripe is a rectangle 5 units wide, clipped to the card's rounded path so it
            // follows the left corners; the clip is reset before the border is drawn.
            if (accent != Color.Empty)
                using (var p = Ui.Rounded(r, rad))
                using (var b = new SolidBrush(accent))
                {
                    g.SetClip(p);
                    g.FillRectangle(b, 0, 0, T.F(5), Height);
                    g.ResetClip();
                }
            // The border is stroked last so that neither the fill nor the stripe covers it.
            Ui.Stroke(g, edge, 1, r, rad);
            if (!string.IsNullOrEmpty(title))
            {
                int noteW = string.IsNullOrEmpty(titleNote) ? 0 : Ui.Measure(titleNote, T.Small).Width;
                int lineH = Ui.Measure("Ag", T.CardTitle).Height;
                // The title is fitted into the width left over after the note and a 12-unit gap.
                Ui.TextFit(g, title, T.CardTitle, Palette.Text, Pad, Pad - T.S(2), Width - Pad * 2 - (noteW > 0 ? noteW + T.S(12) : 0));
                if (noteW > 0)
                    Ui.TextAt(g, titleNote, T.Small, Palette.Faint, Width - Pad - noteW, Pad - T.S(2) + (lineH - Ui.Measure("Ag", T.Small).Height) / 2);
            }
            PaintContent(g);
        }
    }

    /// <summary>A one-line notice in a tone with an optional action; without text it has no content.</summary>
    internal sealed class NoticeCard : CardBase
    {
        private readonly FlatButton button;
        private Action action;
        private string text;
        private bool hasAction;
        private Tone tone;

        public NoticeCard(Theme t) : base(t)
        {
            button = new FlatButton(t, string.Empty, ButtonKind.Secondary, null) { Compact = true };
            // The handler reads the action field at click time, so each Set can change the action
            // without rewiring.
            button.Click += delegate { if (action != null) action(); };
            AddButton(button);
        }

        public bool HasContent { get { return !string.IsNullOrEmpty(text); } }

        public void Set(Tone tone, string text, string actionText, Action action)
        {
            this.tone = tone;
            this.text = text;
            this.action = action;
            // The button shows only when both a label and an action are given.
            hasAction = !string.IsNullOrEmpty(actionText) && action != null;
            button.Visible = hasAction;
            if (hasAction) button.SetText(actionText);
            Surface = Palette.Soft(tone);
            Edge = Palette.Line(tone);
            LayoutChildren();
            Invalidate();
        }

        private int VPad { get { return T.S(14); } }
        private int TextLeft { get { return Pad + T.S(30); } }
        /// <summary>
        /// The button stacks under the text when placing it beside the text would leave less than
        /// 280 units for the text.
        /// </summary>
        private bool Stacked(int width) { return hasAction && TextW(width, false) < T.S(280); }

        private int TextW(int width, bool stacked)
        {
            // The text width never drops below 80 units; beside a button it also loses the
            // button's width and a 16-unit gap.
            return Math.Max(T.S(80), width - TextLeft - Pad - (hasAction && !stacked ? button.Width + T.S(16) : 0));
        }

        public override int MeasureHeight(int width)
        {
            bool st = Stacked(width);
            // The text gets at least one 20-unit line, even when it is short. Example: text 40
            // high and a button 32 high give 40 side by side, or 40 + 10 + 32 = 82 stacked, plus
            // 14 above and below.
            int h = Math.Max(T.S(20), Ui.WrappedHeight(text, T.Body, TextW(width, st)));
            if (hasAction) h = st ? h + T.S(10) + button.Height : Math.Max(h, button.Height);
            return VPad * 2 + h;
        }

        protected override void LayoutChildren()
        {
            button.SetTheme(T);
            button.Compact = true;
            button.BackColor = Surface;
            // Stacked, the button sits under the text at the text's left edge; otherwise it is
            // right-aligned and vertically centred.
            if (Stacked(Width)) button.Location = new Point(TextLeft, Height - VPad - button.Height);
            else button.Location = new Point(Width - Pad - button.Width, (Height - button.Height) / 2);
        }

        protected override void PaintContent(Graphics g)
        {
            bool st = Stacked(Width);
            int w = TextW(Width, st);
            int th = Ui.WrappedHeight(text, T.Body, w);
            // Text shorter than the button beside it is centred vertically; otherwise it starts at
            // the top padding.
            int top = st || th >= button.Height || !hasAction ? VPad : (Height - th) / 2;
            int lineH = Ui.Measure("Ag", T.Body).Height;
            // The 18-unit icon is centred on the first line of text.
            Ui.StatusIcon(g, tone, new RectangleF(Pad, top + (lineH - T.F(18)) / 2, T.F(18), T.F(18)));
            Ui.Wrapped(g, text, T.Body, Palette.Text, new Rectangle(TextLeft, top, w, th));
        }
    }

    /// <summary>A message with a title, text and action buttons, in place of the usual cards.</summary>
    internal sealed class MessageCard : CardBase
    {
        private readonly List<FlatButton> actions = new List<FlatButton>();
        /// <summary>
        /// This title is separate from CardBase's title. The base title stays null, so TitleHeight
        /// is 0 and the base paints no title; PaintContent draws this one wrapped beside the icon.
        /// </summary>
        private string title, text;
        private Tone tone;
        private bool mark;

        public MessageCard(Theme t) : base(t) { }

        /// <summary>Shows the message and removes the earlier actions. mark: the app's mark instead of the tone's icon.</summary>
        public void Set(Tone tone, string title, string text, bool mark)
        {
            this.tone = tone;
            this.title = title;
            this.text = text;
            this.mark = mark;
            // Old buttons are removed and disposed, so a Set followed by AddAction calls rebuilds
            // the whole row.
            foreach (FlatButton b in actions)
            {
                Controls.Remove(b);
                b.Dispose();
            }
            actions.Clear();
            Invalidate();
        }

        public FlatButton AddAction(string text, ButtonKind kind, string glyph, Action action)
        {
            var b = new FlatButton(T, text, kind, glyph);
            b.Click += delegate { action(); };
            actions.Add(b);
            AddButton(b);
            // LayoutChildren runs after every add, so each new button lands to the right of the
            // earlier ones.
            LayoutChildren();
            return b;
        }

        private int IconSize { get { return T.S(44); } }
        private int TextLeft { get { return Pad + IconSize + T.S(18); } }
        private int TextW(int width) { return Math.Max(T.S(120), width - TextLeft - Pad); }

        private int TextHeight(int width)
        {
            int w = TextW(width);
            return Ui.WrappedHeight(title, T.CardTitle, w) + T.S(6) + Ui.WrappedHeight(text, T.Body, w);
        }

        public override int MeasureHeight(int width)
        {
            int h = TextHeight(width);
            // The first button's height is used for the whole row.
            if (actions.Count > 0) h += T.S(18) + actions[0].Height;
            // Example: text 60 high with a button 32 high gives 60 + 18 + 32 = 110, which is
            // taller than the 44-unit icon; Pad is then added twice.
            return Pad * 2 + Math.Max(IconSize, h);
        }

        protected override void LayoutChildren()
        {
            // Buttons go in one row under the text, 8 units apart, with no wrapping.
            int x = TextLeft, y = Pad + TextHeight(Width) + T.S(18);
            foreach (FlatButton b in actions)
            {
                b.SetTheme(T);
                b.BackColor = Surface;
                b.Location = new Point(x, y);
                x += b.Width + T.S(8);
            }
        }

        protected override void PaintContent(Graphics g)
        {
            var icon = new RectangleF(Pad, Pad, IconSize, IconSize);
            if (mark) Ui.Mark(g, icon, MarkStyle.Alarm);
            else Ui.StatusIcon(g, tone, icon);
            int w = TextW(Width), y = Pad;
            int th = Ui.WrappedHeight(title, T.CardTitle, w);
            Ui.Wrapped(g, title, T.CardTitle, Palette.Text, new Rectangle(TextLeft, y, w, th));
            y += th + T.S(6);
            Ui.Wrapped(g, text, T.Body, Palette.Muted, new Rectangle(TextLeft, y, w, Ui.WrappedHeight(text, T.Body, w)));
        }
    }

    /// <summary>The window's last card: the maker's other tools.</summary>
    internal sealed class ToolsCard : CardBase
    {
        /// <summary>The Battery Analyzer's store product id.</summary>
        public const string AnalyzerStoreId = "STORE_PRODUCT_ID";

        private const string AnalyzerText = "Battery Analyzer reads the full battery report: the capacity over time, the charge cycles and the battery's part number.";
        private readonly FlatButton analyzer, site;

        public ToolsCard(Theme t, AppWindow window) : base(t)
        {
            Title = "More tools";
            analyzer = new FlatButton(t, "Get Battery Analyzer", ButtonKind.Secondary, Glyphs.Download) { Compact = true };
            site = new FlatButton(t, "All tools on lanmelio.com", ButtonKind.Link, Glyphs.Globe) { Compact = true };
            analyzer.Click += delegate { Links.Open(window, AppInfo.StoreUrl(AnalyzerStoreId)); };
            site.Click += delegate { Links.Open(window, SiteLinks.Go("apps")); };
            AddButton(analyzer);
            AddButton(site);
        }

        public override int MeasureHeight(int width)
        {
            // The text width, Pad in from each side, matches the ContentRect width that
            // PaintContent draws into.
            return Pad * 2 + TitleHeight + Ui.WrappedHeight(AnalyzerText, T.Body, width - Pad * 2) + T.S(14) + analyzer.Height;
        }

        protected override void LayoutChildren()
        {
            analyzer.SetTheme(T);
            site.SetTheme(T);
            // Both buttons sit on one line at the bottom padding, with the link placed right after
            // the download button.
            int y = Height - Pad - analyzer.Height;
            analyzer.Location = new Point(Pad, y);
            site.Location = new Point(analyzer.Right + T.S(8), y);
        }

        protected override void PaintContent(Graphics g)
        {
            Rectangle r = ContentRect;
            Ui.Wrapped(g, AnalyzerText, T.Body, Palette.Muted, new Rectangle(r.X, r.Y, r.Width, Ui.WrappedHeight(AnalyzerText, T.Body, r.Width)));
        }
    }
}
