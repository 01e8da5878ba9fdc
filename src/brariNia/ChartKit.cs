/*
 * Draws charts straight onto WPF DrawingContexts inside OnRender: a shared text helper plus
 * horizontal bars, a donut and a sparkline. Each element reads plain public fields (Data, sizes,
 * brushes), so callers fill them before the element is shown. Changing a field does not by itself
 * trigger a new render. Every chart returns early on zero size, and on empty or all-zero data
 * where that would divide by zero.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace brariNia;

/// <summary>Native charting primitives (WPF Visuals, not WebView) — true vector at any zoom, zero startup cost,
/// and the design's kind: filled bars/donut with no gridlines/borders.</summary>
public static class ChartKit
{
    /// <summary>
    /// Regular sans face for labels; TFB below is the bold display face chosen when Text is called
    /// with bold set.
    /// </summary>
    private static readonly Typeface TF = new Typeface(Ui.F_SANS, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    private static readonly Typeface TFB = new Typeface(Ui.F_DISP, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);

    public static FormattedText Text(string s, double size, Brush color, bool bold = false, double maxW = 0)
    {
        // A null string becomes empty. Pixels-per-dip is fixed at 1.0, so text is laid out for 96
        // DPI.
        var ft = new FormattedText(s ?? "", System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            bold ? TFB : TF, size, color, 1.0);
        // With a positive maxW the text is cut to one line with an ellipsis, as HBars does for
        // labels wider than LabelW. Max(1) keeps the width positive.
        if (maxW > 0) { ft.MaxTextWidth = System.Math.Max(1, maxW); ft.MaxLineCount = 1; ft.Trimming = TextTrimming.CharacterEllipsis; }
        return ft;
    }
}

/// <summary>Horizontal labelled bar rows (service/diagnosis demand). Auto-size → drop inside a ScrollViewer.</summary>
public class HBars : FrameworkElement
{
    public List<(string label, double value, Brush brush)> Data = new();
    public double RowH = 32, LabelW = 150, Gap = 7;
    /// <summary>
    /// Height is one RowH+Gap per row, at least one row even when Data is empty. For example, 5
    /// rows give 5 × 39 = 195. An unbounded width, as inside a horizontal scroller, falls back to
    /// 320.
    /// </summary>
    protected override Size MeasureOverride(Size a) => new Size(double.IsInfinity(a.Width) ? 320 : a.Width,
        System.Math.Max(1, Data.Count) * (RowH + Gap));
    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth;
        if (w <= 0 || Data.Count == 0) return;
        // Bars are scaled to the largest value. A non-positive max becomes 1 to avoid dividing by
        // zero.
        double max = Data.Max(d => d.value); if (max <= 0) max = 1;
        double x0 = LabelW + 8, valW = 40;
        // The label column plus an 8 px margin sits on the left and a 40 px value column on the
        // right. With w = 400: x0 = 158 and barW = 400 − 158 − 40 = 202.
        double barW = System.Math.Max(20, w - x0 - valW);
        for (int i = 0; i < Data.Count; i++)
        {
            var d = Data[i];
            double y = i * (RowH + Gap);
            dc.DrawText(ChartKit.Text(d.label, 12.5, Ui.INK, false, LabelW), new Point(0, y + RowH / 2 - 9));
            dc.DrawRoundedRectangle(Ui.SURF2, null, new Rect(x0, y + 5, barW, RowH - 10), 5, 5);
            // The fill is proportional, so value 50 of max 100 gives 101 px. The 3 px floor keeps
            // zero or negative rows visible as a sliver.
            double fw = System.Math.Max(3, barW * (d.value / max));
            dc.DrawRoundedRectangle(d.brush, null, new Rect(x0, y + 5, fw, RowH - 10), 5, 5);
            // The cast to long drops any fraction. The text is right-aligned to the end of the
            // value column.
            var vt = ChartKit.Text(((long)d.value).ToString(), 12.5, Ui.INK2, true);
            dc.DrawText(vt, new Point(x0 + barW + valW - vt.Width, y + RowH / 2 - 9));
        }
    }
}

/// <summary>Donut with flat line-caps and an optional centre caption.</summary>
public class Donut : FrameworkElement
{
    public List<(string label, double value, Brush brush)> Data = new();
    public string Center = "", CenterSub = "";
    public double Thickness = 22;
    protected override Size MeasureOverride(Size a) => new Size(160, 160);
    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        if (w <= 0 || h <= 0) return;
        // The stroke is centred on r − Thickness/2, so the ring's outer edge stays 2 px inside the
        // smaller side.
        double r = System.Math.Min(w, h) / 2 - 2;
        double cx = w / 2, cy = h / 2;
        double total = Data.Sum(d => d.value);
        if (total <= 0)
        {
            dc.DrawGeometry(null, new Pen(Ui.SURF2, Thickness), Ring(cx, cy, r - Thickness / 2));
        }
        else
        {
            // Angle −90° is 12 o'clock in screen coordinates (y grows downward); slices run
            // clockwise from there.
            double a0 = -90;
            foreach (var d in Data)
            {
                if (d.value <= 0) continue;
                double sweep = d.value / total * 360.0;
                var pen = new Pen(d.brush, Thickness) { StartLineCap = PenLineCap.Flat, EndLineCap = PenLineCap.Flat };
                // A slice covering the whole circle is drawn as an ellipse, because an ArcSegment
                // whose start and end points coincide draws nothing.
                if (sweep >= 359.999)
                    dc.DrawGeometry(null, pen, Ring(cx, cy, r - Thickness / 2));
                else
                    dc.DrawGeometry(null, pen, Arc(cx, cy, r - Thickness / 2, a0, a0 + sweep));
                a0 += sweep;
            }
        }
        if (Center != "")
        {
            var t = ChartKit.Text(Center, 26, Ui.INK, true);
            // When a subtitle is present, the big caption moves up 8 px and the subtitle's top
            // sits 8 px below the centre.
            dc.DrawText(t, new Point(cx - t.Width / 2, cy - t.Height / 2 - (CenterSub != "" ? 8 : 0)));
            if (CenterSub != "")
            {
                var s = ChartKit.Text(CenterSub, 11, Ui.INK3);
                dc.DrawText(s, new Point(cx - s.Width / 2, cy + 8));
            }
        }
    }
    private static Geometry Ring(double cx, double cy, double r) => new EllipseGeometry(new Point(cx, cy), r, r);
    private static Geometry Arc(double cx, double cy, double r, double a0, double a1)
    {
        Point P(double a) => new Point(cx + r * System.Math.Cos(a * System.Math.PI / 180), cy + r * System.Math.Sin(a * System.Math.PI / 180));
        var fig = new PathFigure { StartPoint = P(a0), IsClosed = false };
        // The large-arc flag is set for spans over 180° so WPF takes the long way round between
        // the two points.
        fig.Segments.Add(new ArcSegment(P(a1), new Size(r, r), 0, (a1 - a0) > 180, SweepDirection.Clockwise, true));
        var g = new PathGeometry(); g.Figures.Add(fig);
        return g;
    }
}

/// <summary>Minimal area+line trend (retention strip etc.) — no axes, filled area.</summary>
public class Sparkline : FrameworkElement
{
    public List<double> Data = new();
    public Brush Line = Ui.ACC, Fill = Ui.ACCSOFT;
    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        if (w <= 0 || h <= 0 || Data.Count < 2) return;
        // A flat series (max == min) gets a range of 1. All points then map to y = h − pad, along
        // the bottom.
        double max = Data.Max(), min = Data.Min(); if (max <= min) max = min + 1;
        double dx = w / (Data.Count - 1), pad = 3;
        // Points are spaced evenly across the width. Y is inverted so larger values sit higher,
        // and the 3 px pad keeps the 2 px stroke inside the bounds.
        Point Pt(int i) => new Point(i * dx, pad + (h - 2 * pad) * (1 - (Data[i] - min) / (max - min)));
        var line = new PathFigure { StartPoint = Pt(0) };
        for (int i = 1; i < Data.Count; i++) line.Segments.Add(new LineSegment(Pt(i), true));
        // The fill polygon runs from the bottom-left corner up through every point, then back down
        // at the right edge.
        var area = new PathFigure { StartPoint = new Point(0, h) };
        area.Segments.Add(new LineSegment(Pt(0), true));
        for (int i = 1; i < Data.Count; i++) area.Segments.Add(new LineSegment(Pt(i), true));
        area.Segments.Add(new LineSegment(new Point(w, h), true));
        area.IsClosed = true;
        var ag = new PathGeometry(); ag.Figures.Add(area);
        // The area is painted before the line so the line stays on top.
        dc.DrawGeometry(Fill, null, ag);
        var lg = new PathGeometry(); lg.Figures.Add(line);
        dc.DrawGeometry(null, new Pen(Line, 2.0) { LineJoin = PenLineJoin.Round }, lg);
    }
}
