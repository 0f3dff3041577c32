/*
 * Draws the last 24 hours of charge readings as a line over a time axis, with shaded bands where
 * the laptop was plugged in, dashed lines at the alert thresholds and a legend. Set stores the
 * readings, the end of the window and the threshold levels, then repaints. MeasureHeight reserves
 * the same strips for tick labels and legend that PaintContent later subtracts from the content
 * area to size the plot. PaintContent paints in layers: shading, grid, axis labels, threshold
 * lines, the charge line or an empty-state message, then the legend.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using LanmeLio.Kit;
using System.Drawing.Drawing2D;

namespace LanmeLio.Alarm
{
    /// <summary>
    /// Charge level over the last 24 hours, drawn on a time-based axis.
    /// Every segment spent plugged in is shaded green.
    /// </summary>
    internal sealed class ChargeChartCard : CardBase
    {
        /// <summary>
        /// Replaced whole by Set, so it is never null; PaintContent reads it without copying.
        /// </summary>
        private List<Sample> samples = new List<Sample>();
        private readonly List<Level> levels = new List<Level>();
        /// <summary>
        /// Right edge of the chart; the window is always the 24 hours before it.
        /// </summary>
        private DateTime end = DateTime.Now;

        public ChargeChartCard(Theme t) : base(t) { Title = "Last 24 hours"; Span = 8; }

        /// <summary>
        /// A null data list becomes empty so painting shows the empty-state message; a null lines
        /// sequence leaves no threshold lines.
        /// </summary>
        public void Set(List<Sample> data, DateTime now, IEnumerable<Level> lines)
        {
            samples = data ?? new List<Sample>();
            end = now;
            levels.Clear();
            if (lines != null) levels.AddRange(lines);
            Invalidate();
        }

        public override int MeasureHeight(int width)
        {
            // Plot height is 30% of the width, kept between S(190) and S(260): a width of 700
            // gives 210 if S is 1:1, while 1000 gives 300 and is clamped to 260.
            int h = Math.Max(T.S(190), Math.Min(T.S(260), (int)(width * 0.3)));
            // The additions mirror PaintContent's layout: tick label height plus S(8), the S(30)
            // legend strip and the S(6) plot inset, so the plot gets the computed height.
            return Pad + TitleHeight + h + Ui.Measure("8", T.Small).Height + T.S(8) + T.S(30) + Pad + T.S(6);
        }

        protected override void PaintContent(Graphics g)
        {
            int legendH = T.S(30);
            Rectangle r = ContentRect;
            int tickH = Ui.Measure("8", T.Small).Height + T.S(8);
            int axisW = Ui.Measure("100%", T.Small).Width;
            // The left margin is wide enough for the widest axis label, "100%", plus a S(10) gap;
            // Math.Max keeps the plot at least 10 px wide and tall.
            Rectangle plot = new Rectangle(r.Left + axisW + T.S(10), r.Top + T.S(6),
                Math.Max(10, r.Width - axisW - T.S(10)), Math.Max(10, r.Height - legendH - tickH - T.S(6)));

            DateTime start = end.AddHours(-24);
            // Maps a time to x linearly over 1440 minutes; a reading 6 hours after start lands a
            // quarter of the way across.
            Func<DateTime, float> x = t => plot.Left + (float)((t - start).TotalMinutes / 1440.0 * plot.Width);
            // Maps 0 to the plot bottom and 100 to the top.
            Func<double, float> y = v => plot.Bottom - (float)(v / 100.0 * plot.Height);

            // Keeps readings up to 2 minutes before the window so the line can start at the left
            // edge; their x is clamped to plot.Left below.
            var series = samples.Where(s => s.Time >= start.AddMinutes(-2) && s.Time <= end).ToList();

            // Shade the spans the laptop was on the charger, from one plugged-in reading to the next.
            using (var pluggedFill = new SolidBrush(Palette.GreenSoft))
            {
                for (int i = 0; i < series.Count; i++)
                {
                    if (!series[i].OnAc) continue;
                    DateTime t0 = series[i].Time, t1;
                    // A span reaches the next reading only if that reading is also plugged in and
                    // no more than 24 hours away.
                    if (i + 1 < series.Count && series[i + 1].OnAc && (series[i + 1].Time - t0).TotalHours <= 24)
                        t1 = series[i + 1].Time;
                    else t1 = t0.AddMinutes(1);                // a lone plugged-in reading covers one minute
                    // Both ends are clipped to the plot, so a span starting before the window
                    // begins at the left edge.
                    float a = Math.Max(plot.Left, x(t0)), b = Math.Min(plot.Right, x(t1));
                    // The extra 0.5 px widens each band so neighbouring bands overlap by half a
                    // pixel.
                    if (b > a) g.FillRectangle(pluggedFill, a, plot.Top, b - a + 0.5f, plot.Height);
                }
            }

            using (var grid = new Pen(Palette.Track, 1))
            {
                // Six grid lines at 0, 20, …, 100%, each labelled right-aligned S(8) left of the
                // plot.
                for (int p = 0; p <= 100; p += 20)
                {
                    float py = y(p);
                    g.DrawLine(grid, plot.Left, py, plot.Right, py);
                    string lbl = p + "%";
                    Size ts = Ui.Measure(lbl, T.Small);
                    Ui.TextAt(g, lbl, T.Small, Palette.Faint, plot.Left - T.S(8) - ts.Width, (int)(py - ts.Height / 2f));
                }
            }

            // Finds the first 3-hour mark after start: 14:37 becomes 15:00, already a multiple of
            // 3; 16:10 becomes 17:00, then 18:00.
            DateTime first = new DateTime(start.Year, start.Month, start.Day, start.Hour, 0, 0).AddHours(1);
            while (first.Hour % 3 != 0) first = first.AddHours(1);
            for (DateTime t = first; t < end; t = t.AddHours(3))
            {
                float px = x(t);
                string lbl = Txt.Clock(t);
                Size ts = Ui.Measure(lbl, T.Small);
                // Skips labels that would overhang the left edge or come within S(30) of the right
                // edge, where "now" is drawn.
                if (px - ts.Width / 2f < plot.Left || px + ts.Width / 2f > plot.Right - T.S(30)) continue;
                using (var tick = new Pen(Palette.Track, 1)) g.DrawLine(tick, px, plot.Bottom, px, plot.Bottom + T.S(4));
                Ui.TextAt(g, lbl, T.Small, Palette.Faint, (int)(px - ts.Width / 2f), plot.Bottom + T.S(6));
            }
            Size nowSize = Ui.Measure("now", T.Small);
            Ui.TextAt(g, "now", T.Small, Palette.Muted, plot.Right - nowSize.Width, plot.Bottom + T.S(6));

            var drawn = new List<int>();
            foreach (Level lv in levels)
            {
                // Only the first level with a given percent is drawn, so its direction picks the
                // colour: amber for Low, green otherwise.
                if (drawn.Contains(lv.Percent)) continue;
                drawn.Add(lv.Percent);                        // overlapping thresholds share one line
                float py = y(lv.Percent);
                Color c = lv.Dir == AlertDir.Low ? Palette.Amber : Palette.Green;
                using (var marker = new Pen(c, T.F(1.3)) { DashStyle = DashStyle.Dash })
                    g.DrawLine(marker, plot.Left, py, plot.Right, py);
            }

            // With no readings in the window, a rounded box with a hint is centred in the plot
            // instead of the line.
            if (series.Count == 0)
            {
                string none = "The chart fills in as the app records the charge level once a minute.";
                Size ns = Ui.Measure(none, T.Body);
                var box = new Rectangle(plot.Left + (plot.Width - ns.Width) / 2 - T.S(12), plot.Top + plot.Height / 2 - ns.Height / 2 - T.S(8),
                    ns.Width + T.S(24), ns.Height + T.S(16));
                Ui.Fill(g, Palette.Card, box, T.F(8));
                Ui.TextCentered(g, none, T.Body, Palette.Muted, plot.Left, plot.Top + plot.Height / 2 - ns.Height / 2, plot.Width);
            }
            else
            {
                using (var line = new Pen(Palette.Indigo, T.F(2.2)) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round })
                {
                    var run = new List<PointF>();
                    // The loop runs one past the end so the final run is flushed; i ==
                    // series.Count only triggers the flush.
                    for (int i = 0; i <= series.Count; i++)
                    {
                        // A break comes wherever two readings are more than 4 minutes apart, so
                        // missing data shows as a gap rather than a straight join.
                        bool gap = i == series.Count || (i > 0 && (series[i].Time - series[i - 1].Time).TotalMinutes > 4);
                        if (gap)
                        {
                            // A run of one point cannot be drawn as a line, so it becomes a small
                            // dot.
                            if (run.Count >= 2) g.DrawLines(line, run.ToArray());
                            else if (run.Count == 1) Ui.Dot(g, Palette.Indigo, run[0].X, run[0].Y, T.F(2));
                            run.Clear();
                        }
                        if (i < series.Count)
                            run.Add(new PointF(Math.Max(plot.Left, Math.Min(plot.Right, x(series[i].Time))),
                                               y(series[i].Percent)));
                    }
                }

                Sample last = series[series.Count - 1];
                // The current-value marker, a white halo under an indigo dot, appears only when
                // the newest reading is within 3 minutes of end.
                if ((end - last.Time).TotalMinutes <= 3)
                {
                    float cx = x(last.Time), cy = y(last.Percent);
                    Ui.Dot(g, Color.White, cx, cy, T.F(5));
                    Ui.Dot(g, Palette.Indigo, cx, cy, T.F(3.5));
                }
            }

            // Legend
            int ly = r.Bottom - legendH + T.S(10);
            int lx = plot.Left;
            Ui.Fill(g, Palette.Indigo, new RectangleF(lx, ly + T.F(6), T.F(14), T.F(3)), T.F(1.5));
            lx += T.S(20);
            Ui.TextAt(g, "Charge level", T.Small, Palette.Muted, lx, ly);
            lx += Ui.Measure("Charge level", T.Small).Width + T.S(20);
            Ui.Fill(g, Palette.GreenSoft, new RectangleF(lx, ly + T.F(1), T.F(14), T.F(12)), T.F(2));
            Ui.Stroke(g, Palette.GreenLine, 1, new RectangleF(lx, ly + T.F(1), T.F(14), T.F(12)), T.F(2));
            lx += T.S(20);
            Ui.TextAt(g, "Plugged in", T.Small, Palette.Muted, lx, ly);
            lx += Ui.Measure("Plugged in", T.Small).Width + T.S(20);
            // The threshold legend entry appears only when at least one level was supplied; its
            // sample line is always green.
            if (levels.Count > 0)
            {
                using (var mk = new Pen(Palette.Green, T.F(1.3)) { DashStyle = DashStyle.Dash })
                    g.DrawLine(mk, lx, ly + T.F(7), lx + T.F(14), ly + T.F(7));
                lx += T.S(20);
                Ui.TextAt(g, "Your alert levels", T.Small, Palette.Muted, lx, ly);
            }
        }
    }
}
