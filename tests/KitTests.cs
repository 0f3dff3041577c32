using System.Drawing;
using System.Linq;
using LanmeLio.Alarm;
using LanmeLio.Kit;
using Xunit;

public class KitTests
{
    // The cards size themselves with WrappedHeight and paint with Wrapped: the two must agree.
    [Theory]
    [InlineData("Plays a gentle sound, then every 30 s until you dismiss it, 3 times at most.", 120)]
    [InlineData("Short line\nand a second paragraph that has to wrap", 110)]
    [InlineData("Supercalifragilisticexpialidocious", 40)]
    public void WrappedDrawsTheLinesWrappedHeightCounts(string text, int width)
    {
        using (var t = new Theme(96))
        using (var bmp = new Bitmap(width + 60, 400))
        {
            int h = Ui.WrappedHeight(text, t.Body, width), line = Ui.Measure("Ag", t.Body).Height;
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                Ui.Wrapped(g, text, t.Body, Color.Black, new Rectangle(0, 0, width, h));
            }
            int bottom = -1, right = -1;
            for (int y = 0; y < bmp.Height; y++)
                for (int x = 0; x < bmp.Width; x++)
                    if (bmp.GetPixel(x, y).R < 160) { bottom = y; if (x > right) right = x; }
            Assert.True(h >= 2 * line);
            Assert.InRange(bottom, h - line, h - 1);
            Assert.True(right <= width, "ink at x " + right);
        }
    }

    // A card measures its wrapped text at the width it draws it: the charge-limit headline fits one
    // line inside the padding only from a certain card width on, and one pixel less is a line taller.
    [Fact]
    public void ChargeLimitHeadlineIsMeasuredAtTheWidthItIsDrawn()
    {
        using (var t = new Theme(96))
        using (var card = new ChargeLimitCard(t))
        {
            string head = ChargeLimitAdvice.For(null).Headline;
            int oneLine = Ui.WrappedHeight(head, t.BodyBold, 2000);
            int inner = Enumerable.Range(100, 900).First(w => Ui.WrappedHeight(head, t.BodyBold, w) == oneLine);
            int width = inner + 2 * card.Pad;
            Assert.True(card.MeasureHeight(width - 1) > card.MeasureHeight(width));
        }
    }

    [Fact]
    public void CardsFillRowsOfTwelveColumnsBySpan()
    {
        int[] spans = { 4, 8, 8, 4, 6, 6, 12, 8, 8 };
        var r = AppWindow.Grid(spans, 1200, 20, (i, w) => 100 + i * 10);
        var rowTops = r.Select(x => x.Y).Distinct().ToList();
        Assert.Equal(new[] { 0, 0, 1, 1, 2, 2, 3, 4, 5 }, r.Select(x => rowTops.IndexOf(x.Y)));
        // (1200 + 20) × 4 / 12 − 20; the last card of a full row ends at the right edge.
        Assert.Equal(386, r[0].Width);
        Assert.Equal(new[] { 1200, 1200, 1200, 1200 }, new[] { r[1].Right, r[3].Right, r[5].Right, r[6].Right });
        // A card that does not fill its row keeps its span's width.
        Assert.Equal(793, r[7].Width);
        // The cards of a row share the tallest height, and the next row starts a gap below.
        Assert.Equal(new[] { 110, 110 }, new[] { r[0].Height, r[1].Height });
        Assert.Equal(130, r[2].Y);
    }

    [Theory]
    [InlineData(85, 1, 5, 100, 1, false, 86)]
    [InlineData(100, 1, 5, 100, 1, false, 100)]
    [InlineData(5, -1, 5, 100, 1, false, 5)]
    [InlineData(9, 3, 1, 10, 1, false, 10)]
    [InlineData(1320, 1, 0, 1410, 30, true, 1350)]
    [InlineData(0, -1, 0, 1410, 30, true, 1410)]
    [InlineData(1410, 1, 0, 1410, 30, true, 0)]
    public void StepperStopsAtItsBoundsAndAClockWraps(int value, int count, int min, int max, int step, bool clock, int expected)
    {
        Assert.Equal(expected, Stepper.Step(value, count, min, max, step, clock));
    }
}
