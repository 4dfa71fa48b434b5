/*
 * Draws a LineChart into a bitmap and counts pixels by colour to check the empty text, the series
 * and the threshold lines.
 */
using Torvizo.Desktop;

namespace Torvizo.Tests;

public class LineChartTests
{
    /// <summary>
    /// Renders the control with DrawToBitmap and counts the pixels that pass the test.
    /// </summary>
    static int Count(LineChart chart, Func<Color, bool> match)
    {
        using var bitmap = new Bitmap(chart.Width, chart.Height);
        chart.DrawToBitmap(bitmap, new Rectangle(0, 0, chart.Width, chart.Height));
        var n = 0;
        for (var x = 0; x < bitmap.Width; x++)
            for (var y = 0; y < bitmap.Height; y++)
                if (match(bitmap.GetPixel(x, y))) n++;
        return n;
    }

    [Fact]
    public void DrawsTheEmptyTextThenTheSeriesAndThresholds()
    {
        using var chart = new LineChart { Size = new Size(320, 200), Unit = "°", EmptyText = "Nessuno storico ancora" };
        var cpu = chart.Add("CPU", Color.FromArgb(220, 38, 38));
        chart.Thresholds.Add((85, Color.Blue));
        Func<Color, bool> red = c => c.R > 180 && c.G < 90 && c.B < 90, blue = c => c.B > 180 && c.R < 120 && c.G < 120;
        // Without points, only the empty text is drawn: some dark pixels appear, and none are red.
        Assert.True(Count(chart, c => c.R < 200) > 0);
        Assert.Equal(0, Count(chart, red));

        var now = DateTime.Now;
        // Ten points from 60 to 87, one minute apart, give enough red line pixels, and the
        // threshold at 85 gives the blue ones.
        for (var i = 0; i < 10; i++)
            cpu.Points.Add((now.AddMinutes(i), 60 + i * 3));
        Assert.True(Count(chart, red) > 300);
        Assert.True(Count(chart, blue) > 50);
    }
}
