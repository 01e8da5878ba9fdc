using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GalveLix;

/// <summary>Small shared building blocks painted from Theme.</summary>
public static class UI
{
    /// <summary>Rounded capsule label: status chips ("წარმატება", "შეცდომა" …).</summary>
    public static Border Pill(string text, Brush fg, Brush bg, double fontSize, Thickness margin = default)
    {
        // Padding scales with the font. At 12 px: padV 4 (3.6), padH 10 (10.2), height ≈ 23.96.
        double padV = System.Math.Round(fontSize * 0.3), padH = System.Math.Round(fontSize * 0.85);
        // CornerRadius at half the height makes the ends fully round.
        double height = fontSize * 1.33 + padV * 2;   // ერთი ხაზი + შიდა დაშორება
        return new Border
        {
            Background = bg,
            CornerRadius = new CornerRadius(height / 2),
            Padding = new Thickness(padH, padV, padH, padV),
            Margin = margin,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = text, Foreground = fg, FontSize = fontSize, FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
            },
        };
    }

    /// <summary>Horizontal 1-px hairline with space above and below it.</summary>
    public static Border Divider(double above, double below) => new()
    {
        Height = 1,
        Background = Theme.LINE,
        Margin = new Thickness(0, above, 0, below),
        SnapsToDevicePixels = true,
    };
}
