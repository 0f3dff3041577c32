/*
 * Renders the tray icon as a square ARGB bitmap. NoBattery gets only an alarm mark. Every other
 * look gets a full tile coloured by Back, with the clamped percent in white bold digits, squeezed
 * horizontally to fit. Create turns that bitmap into an icon handle, and Sample lays every look
 * and size out on one PNG sheet for inspection.
 */
using System;
using System.Drawing;
using LanmeLio.Kit;

namespace LanmeLio.Alarm {
    /// Draws the tray/window icon for the current charge level.
    internal static class TrayArt {
        /// <summary>
        /// Succeeded, and any look not listed, falls to the default slate colour.
        /// </summary>
        public static Color Back(TrayLook look) {
            switch (look) {
                case TrayLook.Charging: return Palette.Green;
                case TrayLook.Plugged: return Color.FromArgb(13, 148, 136);
                case TrayLook.Low: return Palette.Red;
                case TrayLook.Alert: return Palette.Amber;
                case TrayLook.Paused: return Color.FromArgb(100, 116, 139);
                default: return Color.FromArgb(51, 65, 85);
            }
        }

        public static Bitmap Draw(int size, TrayLook look, int percent) {
            Bitmap bmp = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bmp)) {
                g.Clear(Color.Transparent);
                Ui.Smooth(g);
                // Returns early, inset half a pixel, with no tile and no digits.
                if (look == TrayLook.NoBattery) {
                    Ui.Mark(g, new RectangleF(0.5f, 0.5f, size - 1f, size - 1f), MarkStyle.Alarm);
                    return bmp;
                }
                RectangleF r = new RectangleF(0, 0, size, size);
                Ui.Fill(g, Back(look), r, size * 0.22f);
                // Clamping keeps the text at one to three digits: 130 shows "100" and -5 shows
                // "0".
                string text = Math.Max(0, Math.Min(100, percent)).ToString(System.Globalization.CultureInfo.InvariantCulture);
                bool narrow = text.Length >= 3; // 100 needs compressing to fit the tile
                // At size 16, two digits use a 12.8px font and "100" uses 9.6px.
                float fontSize = size * (narrow ? 0.6f : 0.8f);
                using (
                    Font font = new Font("Segoe UI", fontSize, FontStyle.Bold, GraphicsUnit.Pixel))
                using (SolidBrush brush = new SolidBrush(Color.White))
                using (StringFormat sf = (StringFormat)StringFormat.GenericTypographic.Clone()) {
                    // Plain antialiasing from 24px up; smaller icons use grid fitting.
                    g.TextRenderingHint = size >= 24 ? System.Drawing.Text.TextRenderingHint.AntiAlias : System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                    SizeF sz = g.MeasureString(text, font, 1000, sf);
                    // Shrink a 3-digit value to fit; measured with the font metrics so no
                    // leading is added.
                    float cap = fontSize * 0.7f;
                    // Converts the font's design-unit ascent to pixels: font size times cell
                    // ascent over em height.
                    float ascent = fontSize * font.FontFamily.GetCellAscent(FontStyle.Bold) / font.FontFamily.GetEmHeight(FontStyle.Bold);
                    float maxW = size * (narrow ? 0.96f : 0.9f);
                    // Squeezes only horizontally. At size 16 with three digits, maxW is 15.36, so
                    // a measured width of 18 gives scaleX of about 0.85.
                    float scaleX = sz.Width > maxW ? maxW / sz.Width : 1f;
                    float left = (size - sz.Width * scaleX) / 2f;
                    // Centres a box of cap height (0.7 of the font size) instead of the full line,
                    // then lifts the text by the ascent above the cap. For size 16 with two
                    // digits, cap is 8.96, so the box starts at 3.52.
                    float top = (size - cap) / 2f - (ascent - cap);
                    // Keeps the translate and scale confined to this one string.
                    System.Drawing.Drawing2D.GraphicsState saved = g.Save();
                    g.TranslateTransform(left, (float)Math.Round(top));
                    g.ScaleTransform(scaleX, 1f);
                    g.DrawString(text, font, brush, 0, 0, sf);
                    g.Restore(saved);
                }
            }
            return bmp;
        }

        public static IntPtr Create(int size, TrayLook look, int percent) {
            using (Bitmap bmp = Draw(size, look, percent)) {
                // GetHicon makes a separate icon handle, so the bitmap can be disposed here; the
                // caller owns the returned handle.
                return bmp.GetHicon();
            }
        }

        /// Development helper: renders one icon of each look at several sizes into a PNG.
        public static void Sample(string dir) {
            System.IO.Directory.CreateDirectory(dir);
            TrayLook[] looks = { TrayLook.Charging, TrayLook.Plugged, TrayLook.Succeeded, TrayLook.Low, TrayLook.Alert, TrayLook.Paused, TrayLook.NoBattery };
            // levels[c] is the percent drawn for looks[c].
            int[] levels = { 78, 100, 45, 15, 80, 60, 0 };
            int[] sizes = { 16, 20, 24, 28, 32 };
            // Each column is 200px wide, enough for the largest 32px icon at 6x (192px).
            int sheetW = looks.Length * 200 + 8;
            // The extra 48px bottom strip holds every icon at its real size.
            int sheetH = sizes.Length * 200 + 8 + 48;
            using (Bitmap all = new Bitmap(sheetW, sheetH)) {
                using (Graphics g = Graphics.FromImage(all)) {
                    g.Clear(Color.FromArgb(32, 32, 32));
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                    for (int r = 0; r < sizes.Length; r++) {
                        for (int c = 0; c < looks.Length; c++) {
                            using (Bitmap icon = Draw(sizes[r], looks[c], levels[c])) {
                                // Nearest-neighbour magnification at 6x shows individual pixels as
                                // blocks.
                                g.DrawImage(icon, new Rectangle(8 + c * 200, 8 + r * 200, sizes[r] * 6, sizes[r] * 6));
                                // All 35 icons sit in one row, 40px apart; the last one ends at
                                // 1400px, inside the 1408px sheet.
                                g.DrawImageUnscaled(icon, 8 + (r * looks.Length + c) * 40, sheetH - 40);
                            }
                        }
                    }
                    all.Save(System.IO.Path.Combine(dir, "tray-art.png"), System.Drawing.Imaging.ImageFormat.Png);
                }
            }
        }
    }
}
