using System.Drawing.Drawing2D;

namespace Torvizo.Desktop;

/// <summary>
/// Grafico a linee nel tempo: una o più serie, le soglie tratteggiate e la legenda con i nomi.
/// L'asse verticale va da FixedMin a FixedMax, o segue i dati quando mancano.
/// </summary>
internal sealed class LineChart : Control
{
    public sealed class Series(string name, Color color)
    {
        public string Name { get; } = name;
        public Color Color { get; } = color;
        public PointList Points { get; } = [];
    }

    public sealed class PointList : List<(DateTime T, float V)>
    {
        // Lo spazio libero dei dischi arriva in double.
        public void Add((DateTime T, double V) point) => base.Add((point.T, (float)point.V));
    }

    public string Unit { get; set; } = "";
    /// <summary>Il testo al posto del grafico finché non c'è nessun punto.</summary>
    public string EmptyText { get; set; } = "";
    public float? FixedMin { get; set; }
    public float? FixedMax { get; set; }
    public List<Series> Items { get; } = [];
    public List<(float Value, Color Color)> Thresholds { get; } = [];

    public LineChart()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
        BackColor = Color.White;
    }

    public Series Add(string name, Color color)
    {
        var series = new Series(name, color);
        Items.Add(series);
        return series;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var small = new Font(Font.FontFamily, 8f);
        var points = Items.SelectMany(s => s.Points).ToList();
        if (points.Count == 0)
        {
            TextRenderer.DrawText(g, EmptyText, Font, ClientRectangle, Color.Gray,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
            return;
        }

        // Legenda in alto: un quadratino del colore e il nome di ogni serie.
        var x = 44;
        foreach (var s in Items)
        {
            using (var brush = new SolidBrush(s.Color))
                g.FillRectangle(brush, x, 6, 10, 10);
            TextRenderer.DrawText(g, s.Name, small, new Point(x + 13, 3), ForeColor);
            x += 13 + TextRenderer.MeasureText(s.Name, small).Width + 10;
        }

        var plot = new Rectangle(44, 24, Math.Max(1, Width - 54), Math.Max(1, Height - 46));
        // Senza limiti fissi l'asse segue i dati, con un po' di margine sopra e sotto.
        var min = FixedMin ?? points.Min(p => p.V);
        var max = FixedMax ?? points.Max(p => p.V);
        var pad = Math.Max(1f, (max - min) * 0.1f);
        if (FixedMin is null) min -= pad;
        if (FixedMax is null) max += pad;
        if (max <= min) max = min + 1;
        var from = points.Min(p => p.T);
        var to = points.Max(p => p.T);
        if (to <= from) to = from.AddMinutes(1);

        float Y(float v) => plot.Bottom - (v - min) / (max - min) * plot.Height;
        float X(DateTime t) => plot.Left + (float)((t - from).TotalSeconds / (to - from).TotalSeconds) * plot.Width;

        // Griglia con i valori a sinistra.
        using (var grid = new Pen(Color.FromArgb(229, 231, 235)))
        {
            for (var i = 0; i <= 4; i++)
            {
                var v = min + (max - min) * i / 4;
                var y = Y(v);
                g.DrawLine(grid, plot.Left, y, plot.Right, y);
                TextRenderer.DrawText(g, $"{v:0}{Unit}", small, new Rectangle(0, (int)y - 8, plot.Left - 4, 16), Color.DimGray,
                    TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
            }
        }
        foreach (var (value, color) in Thresholds.Where(t => t.Value >= min && t.Value <= max))
        {
            using var pen = new Pen(color) { DashStyle = DashStyle.Dash };
            g.DrawLine(pen, plot.Left, Y(value), plot.Right, Y(value));
        }

        // Orari (o giorni, oltre le 24 ore) del primo e dell'ultimo punto.
        var format = to - from < TimeSpan.FromDays(1) ? "HH:mm" : "dd/MM";
        TextRenderer.DrawText(g, from.ToString(format), small, new Point(plot.Left, plot.Bottom + 4), Color.DimGray);
        var last = to.ToString(format);
        TextRenderer.DrawText(g, last, small, new Point(plot.Right - TextRenderer.MeasureText(last, small).Width, plot.Bottom + 4), Color.DimGray);

        foreach (var s in Items.Where(s => s.Points.Count > 0))
        {
            using var pen = new Pen(s.Color, 2f);
            var line = s.Points.Select(p => new PointF(X(p.T), Y(p.V))).ToArray();
            if (line.Length == 1)
                g.FillEllipse(pen.Brush, line[0].X - 3, line[0].Y - 3, 6, 6);
            else
                g.DrawLines(pen, line);
        }
    }
}
