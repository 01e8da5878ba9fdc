/*
 * Stacks decoration layers into a window's root grid: a wallpaper, a theme-coloured veil and a
 * black dim beneath the existing content, plus an optional cursor-glow canvas on top. The
 * constructor places the three lower layers once; Update reads AppPrefs.Current and Theme,
 * restyles them, and creates or removes the glow and its mouse handlers as the prefs change. The
 * static helpers style the nav bar's see-through image and overlay.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace GalveLix;

/// <summary>
/// The decoration around a window's content: wallpaper, veil and dim beneath
/// it, and the cursor glow above. Call Update() again on the same shell to
/// apply the current prefs.
/// </summary>
public sealed class AppearanceHost
{
    private readonly Window _win;
    private readonly Grid _root;
    private readonly Border _img = new(), _veil = new();

    private readonly Border _dim = new() { Background = Brushes.Black };
    private readonly int _col;

    public AppearanceHost(Window win, Grid root, int contentColumn)
    {
        _win = win;
        _root = root;
        _col = contentColumn;
        foreach (var l in new UIElement[] { _img, _veil, _dim })
        {
            Grid.SetColumn(l, contentColumn);
            // Span every row, or one row when the grid defines none; hit testing is off so clicks
            // fall through to the content.
            Grid.SetRowSpan(l, Math.Max(1, root.RowDefinitions.Count));
            l.IsHitTestVisible = false;
        }
        // Each insert goes to index 0, so the final order is wallpaper, veil, dim, all below the
        // grid's existing children.
        root.Children.Insert(0, _dim);
        root.Children.Insert(0, _veil);
        root.Children.Insert(0, _img);
    }

    public void Update()
    {
        var p = AppPrefs.Current;
        _img.Background = Wallpapers.Make(p.Background.Preset, Theme.Hex(Theme.AccentHex));
        _veil.Background = Theme.BG;
        // The veil is lighter (0.62) when the wallpaper's darkness matches the theme and heavier
        // (0.80) when they clash, e.g. a dark preset under a light theme.
        _veil.Opacity = Wallpapers.IsDark(p.Background.Preset) == Theme.Dark ? 0.62 : 0.80;

        _dim.Opacity = p.Background.Dim / 100.0;

        var fs = Theme.FontScale;
        // A scale within 0.001 of 1 clears the transform rather than scaling by 1.0.
        if (_win.Content is FrameworkElement content)
            content.LayoutTransform = Math.Abs(fs - 1.0) < 0.001 ? null : new ScaleTransform(fs, fs);

        bool wantGlow = p.Effects.CursorGlow && !Theme.Perf;
        // The canvas is built only on the first call that wants it, so repeated Update calls never
        // add a second layer or subscribe twice; appended last, it draws over the content across
        // every column.
        if (wantGlow && _glowLayer == null)
        {
            _glowLayer = new Canvas { IsHitTestVisible = false, ClipToBounds = true };
            Grid.SetColumnSpan(_glowLayer, Math.Max(1, _root.ColumnDefinitions.Count));
            Grid.SetRowSpan(_glowLayer, Math.Max(1, _root.RowDefinitions.Count));
            _glow = new Ellipse { Width = 280, Height = 280, Opacity = 0 };
            _glowLayer.Children.Add(_glow);
            _root.Children.Add(_glowLayer);
            _win.PreviewMouseMove += OnMove;
            _win.MouseLeave += OnLeave;
        }
        else if (!wantGlow && _glowLayer != null)
        {
            _win.PreviewMouseMove -= OnMove;
            _win.MouseLeave -= OnLeave;
            _root.Children.Remove(_glowLayer);
            _glowLayer = null; _glow = null;
        }
        if (_glow != null)
        {
            var a = Theme.Hex(Theme.AccentHex);
            // Rebuilt on each Update so accent and dark-mode changes reach an existing glow: alpha
            // 70 dark or 48 light at the centre, clear by 0.62 of the radius.
            _glow.Fill = new RadialGradientBrush
            {
                GradientStops = { new GradientStop(Color.FromArgb(Theme.Dark ? (byte)70 : (byte)48, a.R, a.G, a.B), 0),
                                  new GradientStop(Color.FromArgb(0, a.R, a.G, a.B), .62) },
            };
            _glow.Fill.Freeze();
        }
    }

    private Canvas? _glowLayer;
    private Ellipse? _glow;
    private void OnMove(object s, MouseEventArgs e)
    {
        if (_glow == null || _glowLayer == null) return;
        var pt = e.GetPosition(_glowLayer);
        // 140 is half the 280 ellipse size, so the glow centres on the pointer.
        Canvas.SetLeft(_glow, pt.X - 140); Canvas.SetTop(_glow, pt.Y - 140);
        _glow.Opacity = 1;
    }

    private void OnLeave(object s, MouseEventArgs e) { if (_glow != null) _glow.Opacity = 0; }

    // ─── shared pieces ───

    /// <summary>An image the translucent nav bar can see through.</summary>
    public static void NavImage(Image img)
    {
        img.Visibility = Theme.Perf ? Visibility.Collapsed : Visibility.Visible;
        if (Theme.Perf) return;
        // Under Theme.Perf the image is collapsed and returned early; otherwise a blur radius of
        // zero or less removes the effect, and an existing BlurEffect is reused by changing its
        // radius.
        if (Theme.NavBlur <= 0) img.Effect = null;
        else if (img.Effect is BlurEffect b) b.Radius = Theme.NavBlur;
        else img.Effect = new BlurEffect { Radius = Theme.NavBlur, KernelType = KernelType.Gaussian };
        img.Opacity = Theme.NavDark ? 0.18 : 0.28;
    }

    public static LinearGradientBrush NavOverlay()
    {
        // A top-to-bottom tint of the nav background: alpha 230 at the top, 150 and 140 through
        // the middle, 184 at the bottom.
        var c = Theme.NAVBG.Color;
        return new LinearGradientBrush
        {
            StartPoint = new Point(0, 0), EndPoint = new Point(0, 1),
            GradientStops =
            {
                new GradientStop(Color.FromArgb(230, c.R, c.G, c.B), 0),
                new GradientStop(Color.FromArgb(150, c.R, c.G, c.B), .32),
                new GradientStop(Color.FromArgb(140, c.R, c.G, c.B), .66),
                new GradientStop(Color.FromArgb(184, c.R, c.G, c.B), 1),
            },
        };
    }
}
