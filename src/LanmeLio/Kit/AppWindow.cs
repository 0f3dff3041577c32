using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    /// <summary>
    /// The one window: the header (mark, product name, subtitle, buttons) and under it the
    /// scrolling page of cards, laid out by Span in rows of 12 columns.
    /// </summary>
    internal class AppWindow : Form
    {
        private const int WM_DPICHANGED = 0x02E0;

        private readonly ScrollHost host = new ScrollHost();
        private readonly ToolTip tips = new ToolTip();
        private readonly List<CardBase> cards = new List<CardBase>();
        private readonly HashSet<CardBase> known = new HashSet<CardBase>();
        private bool laying, capturing;

        public AppWindow(MarkStyle mark)
        {
            int dpi;
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) dpi = (int)Math.Round(g.DpiX);
            T = new Theme(dpi);
            AutoScaleMode = AutoScaleMode.None;
            Font = T.Body;
            BackColor = Palette.Page;
            Text = AppInfo.ProductName;
            StartPosition = FormStartPosition.CenterScreen;
            using (Bitmap b = Ui.MarkBitmap(mark, 32)) Icon = Icon.FromHandle(b.GetHicon());
            Header = new Header(T, mark) { Dock = DockStyle.Top };
            host.Dock = DockStyle.Fill;
            Controls.Add(host);
            Controls.Add(Header);
            host.Resize += delegate { Relayout(); };
        }

        public Theme T { get; private set; }
        public Header Header { get; private set; }

        /// <summary>The client size the window opens with, kept inside the screen.</summary>
        public Size InitialSize
        {
            get { return ClientSize; }
            set
            {
                Rectangle wa = Screen.PrimaryScreen.WorkingArea;
                ClientSize = new Size(Math.Min(value.Width, wa.Width - T.S(40)), Math.Min(value.Height, wa.Height - T.S(60)));
            }
        }

        /// <summary>The smallest client size.</summary>
        public Size MinimumWindowSize
        {
            get { return MinimumSize - (Size - ClientSize); }
            set { MinimumSize = value + (Size - ClientSize); }
        }

        /// <summary>What the Privacy button shows.</summary>
        public string PrivacyText { get; set; }

        public FlatButton AddHeaderButton(string text, string glyph, ButtonKind kind, string tooltip, Action action)
        {
            var b = new FlatButton(T, text, kind, glyph) { Compact = true };
            b.Click += delegate { action(); };
            if (tooltip != null) tips.SetToolTip(b, tooltip);
            Header.AddButton(b);
            return b;
        }

        /// <summary>The app's page on the maker's site and the privacy note, at the right of the header.</summary>
        public void AddStandardButtons(string sitePath)
        {
            AddHeaderButton("lanmelio.com", Glyphs.Globe, ButtonKind.Link, "Open this app's page in the browser",
                () => Links.Open(this, SiteLinks.Go(sitePath)));
            AddHeaderButton("Privacy", Glyphs.Shield, ButtonKind.Link, "What this app reads and keeps",
                () => MessageBox.Show(this, PrivacyText, AppInfo.ProductName + " \u00b7 Privacy", MessageBoxButtons.OK, MessageBoxIcon.Information));
        }

        public void SetSubtitle(string text) { Header.Subtitle = text; }

        /// <summary>Puts these cards on the page, in this order, in place of the earlier ones.</summary>
        public void ShowCards(bool scrollTop, params CardBase[] list)
        {
            host.SuspendLayout();
            foreach (CardBase c in cards)
                if (Array.IndexOf(list, c) < 0) host.Controls.Remove(c);
            cards.Clear();
            cards.AddRange(list);
            foreach (CardBase c in list)
            {
                // A card that was off the page during a DPI change still has the old theme.
                c.SetTheme(T);
                known.Add(c);
                if (c.Parent != host) host.Controls.Add(c);
            }
            host.ResumeLayout(false);
            Relayout();
            if (scrollTop) ScrollToTop();
        }

        /// <summary>Measures and places every card again (text or spans changed).</summary>
        public void Relayout()
        {
            if (laying || host.Width <= 0) return;
            laying = true;
            try
            {
                int margin = T.S(22), gap = T.S(16);
                int width = Math.Max(T.S(200), host.Width - margin * 2 - Native.ScrollBarWidth(T.Dpi));
                List<Rectangle> rects = Grid(cards.Select(c => c.Span).ToList(), width, gap, (i, w) => cards[i].MeasureHeight(w));
                host.SuspendLayout();
                host.AutoScrollMinSize = new Size(0, (rects.Count == 0 ? 0 : rects.Max(r => r.Bottom)) + margin * 2);
                int top = margin + host.AutoScrollPosition.Y;
                for (int i = 0; i < cards.Count; i++)
                {
                    Rectangle r = rects[i];
                    cards[i].Bounds = new Rectangle(margin + r.X, top + r.Y, r.Width, r.Height);
                    cards[i].Reflow();
                }
                host.ResumeLayout(true);
            }
            finally { laying = false; }
        }

        /// <summary>
        /// The card grid: cards fill a row of 12 columns left to right and a card that no longer
        /// fits starts the next row; a card of span s is s/12 of the width less the gaps, and the
        /// last card of a full row reaches the right edge. The cards of a row share the tallest
        /// height(index, cardWidth). Positions start at 0, 0.
        /// </summary>
        internal static List<Rectangle> Grid(IList<int> spans, int width, int gap, Func<int, int, int> height)
        {
            var rects = new List<Rectangle>();
            int y = 0, i = 0;
            while (i < spans.Count)
            {
                int start = i, used = 0;
                while (i < spans.Count && (i == start || used + Span(spans[i]) <= 12)) used += Span(spans[i++]);
                int x = 0, rowH = 0;
                for (int k = start; k < i; k++)
                {
                    int w = k == i - 1 && used == 12 ? width - x : (width + gap) * Span(spans[k]) / 12 - gap;
                    rects.Add(new Rectangle(x, y, w, 0));
                    rowH = Math.Max(rowH, height(k, w));
                    x += w + gap;
                }
                for (int k = start; k < i; k++) rects[k] = new Rectangle(rects[k].X, y, rects[k].Width, rowH);
                y += rowH + gap;
            }
            return rects;
        }

        private static int Span(int s) { return Math.Max(1, Math.Min(12, s)); }

        public void ScrollToTop() { host.AutoScrollPosition = Point.Empty; }

        /// <summary>
        /// Runs work on a worker thread (a background thread when background is set, so it never
        /// keeps the process alive) and hands its result to done, or its exception to fail, on the
        /// window's thread. Nothing is handed back once the window is gone.
        /// </summary>
        public void RunAsync<TResult>(Func<TResult> work, Action<TResult> done, Action<Exception> fail, bool background)
        {
            new Thread(() =>
            {
                TResult result = default(TResult);
                Exception error = null;
                try { result = work(); }
                catch (Exception ex) { error = ex; }
                try
                {
                    if (IsHandleCreated && !IsDisposed)
                        BeginInvoke(new MethodInvoker(() => { if (error == null) done(result); else fail(error); }));
                }
                catch (InvalidOperationException) { }
            }) { IsBackground = background }.Start();
        }

        /// <summary>
        /// The content is final. In a capture run (KitProgram.CaptureDir set) the window is saved
        /// there page by page, scrolling down, as NAME-00.png, NAME-01.png ..., and then closed.
        /// </summary>
        public void ContentReady()
        {
            if (KitProgram.CaptureDir == null || capturing) return;
            capturing = true;
            var timer = new System.Windows.Forms.Timer { Interval = 800 };
            timer.Tick += delegate
            {
                timer.Stop();
                timer.Dispose();
                try { SavePages(); }
                catch (Exception ex) { KitProgram.LogError(ex); }
                Close();
            };
            timer.Start();
        }

        private void SavePages()
        {
            string dir = KitProgram.CaptureDir, name = KitProgram.CaptureName ?? "window";
            Directory.CreateDirectory(dir);
            int page = 0, last = int.MinValue;
            ScrollToTop();
            while (host.AutoScrollPosition.Y != last)
            {
                last = host.AutoScrollPosition.Y;
                Refresh();
                Application.DoEvents();
                using (var shot = new Bitmap(ClientSize.Width, ClientSize.Height, PixelFormat.Format32bppArgb))
                {
                    using (Graphics g = Graphics.FromImage(shot)) g.Clear(Palette.Page);
                    Header.DrawToBitmap(shot, Header.Bounds);
                    host.DrawToBitmap(shot, host.Bounds);
                    shot.Save(Path.Combine(dir, name + "-" + page.ToString("00") + ".png"), ImageFormat.Png);
                }
                page++;
                host.AutoScrollPosition = new Point(0, -last + host.ClientSize.Height - T.S(60));
            }
        }

        /// <summary>After a DPI change: the new theme is on the header and the cards; lays out again.</summary>
        protected virtual void OnThemeChanged() { Relayout(); }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (m.Msg != WM_DPICHANGED) return;
            // The old theme is left to the collector: a card off the page may still paint with it
            // until ShowCards hands it the new one.
            T = new Theme(m.WParam.ToInt32() & 0xFFFF);
            Font = T.Body;
            Header.SetTheme(T);
            foreach (CardBase c in known) c.SetTheme(T);
            int l = Marshal.ReadInt32(m.LParam, 0), t = Marshal.ReadInt32(m.LParam, 4);
            Bounds = new Rectangle(l, t, Marshal.ReadInt32(m.LParam, 8) - l, Marshal.ReadInt32(m.LParam, 12) - t);
            OnThemeChanged();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The cards off the page too: they are nobody else's children.
                foreach (CardBase c in known) c.Dispose();
                tips.Dispose();
                T.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>The window's header: the mark, the product name, a subtitle, and buttons at the right.</summary>
    internal sealed class Header : ThemedControl
    {
        private readonly MarkStyle mark;
        private readonly List<FlatButton> buttons = new List<FlatButton>();
        private string subtitle;
        private int textRight;

        public Header(Theme t, MarkStyle mark) : base(t)
        {
            this.mark = mark;
            SetStyle(ControlStyles.Selectable, false);
            Height = t.S(72);
        }

        public string Subtitle { get { return subtitle; } set { subtitle = value; Invalidate(); } }

        internal void AddButton(FlatButton b)
        {
            buttons.Add(b);
            Controls.Add(b);
            LayoutButtons();
        }

        /// <summary>Gives the button a new label and closes up the row.</summary>
        public void Relabel(FlatButton b, string text)
        {
            b.SetText(text);
            LayoutButtons();
        }

        /// <summary>Right-aligns the visible buttons (all of them while the window is not shown yet).</summary>
        public void LayoutButtons()
        {
            int x = Width - T.S(22);
            for (int i = buttons.Count - 1; i >= 0; i--)
            {
                FlatButton b = buttons[i];
                if (Visible && !b.Visible) continue;
                b.SetTheme(T);
                x -= b.Width;
                b.Location = new Point(x, (Height - b.Height) / 2);
                x -= T.S(8);
            }
            textRight = x;
            Invalidate();
        }

        protected override void OnThemeSet() { Height = T.S(72); LayoutButtons(); }
        protected override void OnResize(EventArgs e) { base.OnResize(e); LayoutButtons(); }
        protected override void OnVisibleChanged(EventArgs e) { base.OnVisibleChanged(e); LayoutButtons(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Palette.Card);
            Ui.Smooth(g);
            using (var p = new Pen(Palette.Border, 1)) g.DrawLine(p, 0, Height - 1, Width, Height - 1);
            int m = T.S(36), x = T.S(22);
            Ui.Mark(g, new RectangleF(x, (Height - m) / 2f, m, m), mark);
            x += m + T.S(14);
            int w = textRight - x - T.S(4);
            int th = Ui.Measure("Ag", T.CardTitle).Height, sh = Ui.Measure("Ag", T.Small).Height;
            bool sub = !string.IsNullOrEmpty(subtitle);
            int y = (Height - th - (sub ? sh + T.S(2) : 0)) / 2;
            Ui.TextFit(g, AppInfo.ProductName, T.CardTitle, Palette.Text, x, y, w);
            if (sub) Ui.TextFit(g, subtitle, T.Small, Palette.Muted, x, y + th + T.S(2), w);
        }
    }
}
