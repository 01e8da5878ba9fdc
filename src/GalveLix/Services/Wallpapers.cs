/*
 * Turns a preset name into a frozen background brush. Most presets stack faded radial glows over a
 * linear base through Layers; others are a single linear gradient, and any unknown name falls back
 * to a diagonal blend tinted by the accent colour. IsDark tells callers which presets are dark.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace GalveLix;

public static class Wallpapers
{
    private static Color C(string hex) => Theme.Hex(hex);
    private static Color A(Color c, byte a) => Color.FromArgb(a, c.R, c.G, c.B);
    private static GradientStop S(Color c, double o) => new GradientStop(c, o);

    /// <summary>
    /// Angle is in degrees; start and end sit opposite each other on a half-unit circle around the
    /// centre. 90 gives (0.5,0) to (0.5,1), top to bottom; 0 runs left to right; with Y downward,
    /// larger angles turn clockwise.
    /// </summary>
    private static LinearGradientBrush Lin(double angle, params GradientStop[] stops)
    {
        double r = angle * Math.PI / 180;
        var b = new LinearGradientBrush
        {
            StartPoint = new Point(0.5 - Math.Cos(r) / 2, 0.5 - Math.Sin(r) / 2),
            EndPoint   = new Point(0.5 + Math.Cos(r) / 2, 0.5 + Math.Sin(r) / 2),
        };
        foreach (var s in stops) b.GradientStops.Add(s);
        return b;
    }

    /// <summary>
    /// Centre and origin coincide, so colour fades evenly from alpha a at the centre to clear at
    /// the radius; a centre outside 0..1 puts the peak off the edge.
    /// </summary>
    private static RadialGradientBrush Rad(double cx, double cy, double rx, double ry, Color c, byte a)
    {
        var b = new RadialGradientBrush
        {
            Center = new Point(cx, cy), GradientOrigin = new Point(cx, cy), RadiusX = rx, RadiusY = ry,
        };
        b.GradientStops.Add(S(A(c, a), 0));
        b.GradientStops.Add(S(A(c, 0), 1));
        return b;
    }

    // DrawingBrush needs a non-null Geometry on each drawing.
    private static DrawingBrush Layers(params Brush[] layers)
    {
        var g = new DrawingGroup();
        // Added in reverse so the first argument is drawn last and paints on top; every layer
        // fills the same 100 by 60 box, stretched to the target.
        for (int i = layers.Length - 1; i >= 0; i--)
        {
            g.Children.Add(new GeometryDrawing(layers[i], null,
                new RectangleGeometry(new Rect(0, 0, 100, 60))));
        }
        return new DrawingBrush(g) { Stretch = Stretch.Fill };
    }

    /// <summary>
    /// Only these two presets are dark; any other name, unknown ones included, counts as light.
    /// </summary>
    public static bool IsDark(string preset) => preset == "win11dark" || preset == "win11teal";

    public static Brush Make(string preset, Color acc)
    {
        Brush b;
        switch (preset)
        {
            case "brand":
                b = Layers(
                    Rad(0.85, -0.10, 0.50, 0.55, acc, 56),
                    Rad(-0.10, 1.00, 0.45, 0.55, C("#6B5CA5"), 40),
                    Lin(90, S(C("#F7FAFB"), 0), S(C("#EEF3F5"), 1)));
                break;
            case "abstract":
                b = Lin(25,
                    S(C("#F6D6B8"), 0), S(C("#E7A26B"), .18), S(C("#C96B8E"), .36),
                    S(C("#6B5CA5"), .52), S(C("#2D7CC0"), .68), S(C("#9FD5E8"), .84),
                    S(C("#FDF3E7"), 1));
                break;
            // Stops just 0.01 apart (0.38/0.39, 0.58/0.59) give near-hard edges between bands.
            case "mountains":
                b = Lin(90,
                    S(C("#DCE8F2"), 0), S(C("#EEF4F8"), .38),
                    S(C("#C9A58C"), .39), S(C("#8E6D5B"), .58),
                    S(C("#B9917A"), .59), S(C("#6D5244"), 1));
                break;
            // Paired stops at the same offset make hard bands at 0.30 and 0.60.
            case "waves":
                b = Lin(100,
                    S(C("#D9DEE3"), 0), S(C("#D9DEE3"), .30), S(C("#C5CBD2"), .30),
                    S(C("#C5CBD2"), .60), S(C("#E7EBEF"), .60), S(C("#E7EBEF"), 1));
                break;
            case "dunes":
                b = Layers(
                    Rad(0.70, 0.35, 0.30, 0.40, C("#D86078"), 140),
                    Rad(0.20, 0.70, 0.26, 0.36, C("#F2A0AA"), 115),
                    Lin(70, S(C("#2F8DA5"), 0), S(C("#4CA7BC"), .5), S(C("#79C3D1"), 1)));
                break;
            case "win11dark":
                b = Layers(
                    Rad(0.20, 0.80, 0.42, 0.50, C("#6278FF"), 140),
                    Rad(0.60, 0.60, 0.36, 0.45, C("#8C5AE6"), 128),
                    Rad(0.85, 0.75, 0.30, 0.40, C("#50AAFF"), 115),
                    Lin(90, S(C("#05070F"), 0), S(C("#0B1024"), 1)));
                break;
            case "win11teal":
                b = Layers(
                    Rad(0.20, 0.80, 0.42, 0.50, C("#00BEAA"), 140),
                    Rad(0.62, 0.62, 0.36, 0.45, C("#2878DC"), 115),
                    Rad(0.85, 0.78, 0.30, 0.40, C("#00DCC8"), 102),
                    Lin(90, S(C("#04080F"), 0), S(C("#061423"), 1)));
                break;
            default:
                b = Lin(45,
                    S(Theme.Mix(acc, Colors.White, .72), 0), S(C("#F4F6F8"), .48),
                    S(Theme.Mix(C("#6B5CA5"), Colors.White, .78), 1));
                break;
        }
        if (preset == "waves")
            ((LinearGradientBrush)b).SpreadMethod = GradientSpreadMethod.Repeat;
        // The relative points from Lin(100) are replaced: with absolute mapping and repeat spread,
        // the bands repeat every 20 by 4 units on a shallow slant, whatever the target size. The
        // cast holds because this case builds a Lin.
        if (preset == "waves")
        {
            var l = (LinearGradientBrush)b;
            l.MappingMode = BrushMappingMode.Absolute;
            l.StartPoint = new Point(0, 0);
            l.EndPoint = new Point(20, 4);
        }
        // A frozen brush cannot be changed afterwards; a new preset or accent needs another call
        // to Make.
        b.Freeze();
        return b;
    }
}
