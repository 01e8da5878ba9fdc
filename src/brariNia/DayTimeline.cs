/*
 * Draws one day as a horizontal track, mapping minutes since midnight onto the width, plus a
 * circular progress ring. The timeline draws hour ticks, then either solid Blocks or, only when
 * there are none, thin Marks, then a "now" line when NowMin falls inside the span. Block and mark
 * colours pass through a static cache of frozen vertical gradients. Both elements draw fully in
 * OnRender from their public fields.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace brariNia;

/// <summary>One-day horizontal timeline: a track with a dot/segment per work block (visits) over a time
/// axis + a "now" line. Width-driven; provide StartMin/EndMin (in minutes from 00:00) and the marks.</summary>
public class DayTimeline : FrameworkElement
{
    public List<(double minutes, Brush brush)> Marks = new();               // standalone dots (schedule bars)
    public List<(double from, double to, Brush brush)> Blocks = new();      // solid segments (visits) — preferred over Marks
    /// <summary>
    /// The defaults span 09:00–17:00 (540–1020 minutes). A NowMin of −1 lies outside that span, so
    /// no "now" line is drawn.
    /// </summary>
    public double StartMin = 540, EndMin = 1020, NowMin = -1;               // visible span + current time

    protected override Size MeasureOverride(Size a) => new Size(double.IsInfinity(a.Width) ? 600 : a.Width, 66);

    /// <summary>
    /// The cache is static, so it is shared by every timeline and keyed by colour. Entries are
    /// frozen and are not removed.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<System.Windows.Media.Color, System.Windows.Media.LinearGradientBrush> _gcache = new();
    private static Brush GradFrom(Brush solid)
    {
        // Up moves a channel 22% toward white and Dn scales it to 86%. For a channel of 100, Up
        // gives 134 and Dn gives 86.
        byte Up(byte v) => (byte)System.Math.Min(255, v + (255 - v) * 0.22);
        byte Dn(byte v) => (byte)(v * 0.86);
        // Any brush that is not a SolidColorBrush, null included, is drawn with a Teal gradient.
        var c = (solid as SolidColorBrush)?.Color ?? Colors.Teal;
        if (_gcache.TryGetValue(c, out var cached)) return cached;   // per-frame gradient rebuild → reuse
        var g = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
        g.GradientStops.Add(new GradientStop(Color.FromRgb(Up(c.R), Up(c.G), Up(c.B)), 0));
        g.GradientStops.Add(new GradientStop(Color.FromRgb(Dn(c.R), Dn(c.G), Dn(c.B)), 1));
        g.Freeze();
        _gcache[c] = g;
        return g;
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        if (w <= 20) return;
        double x0 = 6, x1 = w - 6;
        // Map clamps to the track ends. It reads StartMin/EndMin when called, so the correction
        // just below still applies. With the default span and w = 500, 780 (13:00) maps to 6 + 488
        // × 0.5 = 250.
        double Map(double m) => x0 + (x1 - x0) * System.Math.Clamp((m - StartMin) / (EndMin - StartMin), 0, 1);
        double y = 26;
        double trackH = 24;
        // A zero or reversed span is widened to one hour, and the field itself is rewritten.
        if (EndMin <= StartMin) EndMin = StartMin + 60;

        // track
        dc.DrawRoundedRectangle(Ui.FREESOFT, new Pen(Ui.B("#CBE7D6"), 1), new Rect(x0, y, x1 - x0, trackH), 9, 9);

        // hour ticks + labels
        var tick = new Pen(Ui.LINE2, 1) { DashStyle = new DashStyle(new double[] { 1, 3 }, 0) };
        // Ticks fall on whole hours inside the span: 540–1020 gives 09 through 17.
        for (int hr = (int)System.Math.Ceiling(StartMin / 60); hr <= (int)System.Math.Floor(EndMin / 60); hr++)
        {
            double x = Map(hr * 60);
            dc.DrawLine(tick, new Point(x, y + 2), new Point(x, y + trackH - 2));
            var lt = ChartKit.Text($"{hr:00}:00", 10, Ui.INK3);
            // Each label is centred on its tick but clamped so it stays within the track's ends.
            dc.DrawText(lt, new Point(System.Math.Max(x0, System.Math.Min(x1 - lt.Width, x - lt.Width / 2)), y - 17));
        }

        // segments (solid gradient) — preferred
        foreach (var (from, to, brush) in Blocks)
        {
            double px = Map(from), pe = Map(to);
            // Blocks narrower than 8 px are widened to 8 so short visits stay visible.
            if (pe - px < 8) pe = px + 8;
            dc.DrawRoundedRectangle(GradFrom(brush), null, new Rect(px, y + 3, pe - px, trackH - 6), 6, 6);
        }
        // dots, only when there are no segments
        if (Blocks.Count == 0)
            foreach (var (m, brush) in Marks)
            {
                double px = Map(m);
                // Each mark is a 6 px pill centred on its minute.
                dc.DrawRoundedRectangle(GradFrom(brush), null, new Rect(px - 3, y + 3, 6, trackH - 6), 3, 3);
            }

        // "now"
        if (NowMin >= StartMin && NowMin <= EndMin)
        {
            double nx = Map(NowMin);
            dc.DrawLine(new Pen(Ui.ACC, 2.5), new Point(nx, y - 8), new Point(nx, y + trackH + 5));
            dc.DrawEllipse(Ui.ACC, new Pen(Brushes.White, 1.5), new Point(nx, y - 8), 4.5, 4.5);
        }
    }
}

/// <summary>Circular progress (visits done). Value 0..1.</summary>
public class ProgressRing : FrameworkElement
{
    public Brush Track = Ui.SURF2, Fill = Ui.ACC;
    public string Center = "";
    public double Thickness = 10;
    public double Value;
    protected override Size MeasureOverride(Size a) => new Size(76, 76);
    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        if (w <= 0) return;
        // The radius leaves half the stroke plus 1 px inside the smaller side, so the track is
        // never clipped.
        double r = System.Math.Min(w, h) / 2 - Thickness / 2 - 1, cx = w / 2, cy = h / 2;
        Point P(double a) => new Point(cx + r * System.Math.Cos(a * System.Math.PI / 180), cy + r * System.Math.Sin(a * System.Math.PI / 180));
        dc.DrawEllipse(null, new Pen(Track, Thickness), new Point(cx, cy), r, r);
        double v = System.Math.Max(0, System.Math.Min(1, Value));
        // A full value is drawn as an ellipse, because an arc with coincident endpoints draws
        // nothing. Values at or below 0.001 show only the track.
        if (v >= 0.9999)
        {
            dc.DrawEllipse(null, new Pen(Fill, Thickness), new Point(cx, cy), r, r);
        }
        else if (v > 0.001)
        {
            // The arc starts at 12 o'clock; for example, v = 0.25 ends at 0°, which is 3 o'clock.
            double a1 = -90 + v * 360;
            var fig = new PathFigure { StartPoint = P(-90), IsClosed = false };
            // The large-arc flag is set above one half so the long way round is taken.
            fig.Segments.Add(new ArcSegment(P(a1), new Size(r, r), 0, v > 0.5, SweepDirection.Clockwise, true));
            var g = new PathGeometry(); g.Figures.Add(fig);
            dc.DrawGeometry(null, new Pen(Fill, Thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, g);
        }
        if (Center != "")
        {
            var t = ChartKit.Text(Center, 15, Ui.INK, true);
            dc.DrawText(t, new Point(cx - t.Width / 2, cy - t.Height / 2));
        }
    }
}
