using System.Windows;

namespace GalveLix;

/// <summary>
/// Smaller laptops: a window that comes up larger than the work area (the screen
/// less the taskbar) is shrunk to fit it and centred, instead of spilling off-screen.
/// </summary>
public static class WindowFit
{
    /// <summary>
    /// Guards against registering the class handler twice, which would run Fit twice for every
    /// window.
    /// </summary>
    private static bool _installed;

    /// <summary>Hooks every window's Loaded event, once for the whole application.</summary>
    public static void Install()
    {
        if (_installed) return;
        _installed = true;
        // A class handler covers every Window and subclass, including ones created later, with no
        // per-window hookup.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnLoaded));
    }

    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Acts only when the window itself is the source of Loaded.
        if (sender is not Window w || !ReferenceEquals(e.OriginalSource, w)) return;
        if (w.WindowState != WindowState.Normal) return;   // maximised windows already fit
        Fit(w);
    }

    private static void Fit(Window w)
    {
        Rect wa = SystemParameters.WorkArea;
        // An empty work area leaves the window untouched.
        if (wa.Width <= 0 || wa.Height <= 0) return;
        double width = w.ActualWidth, height = w.ActualHeight;
        // The half-unit tolerance stops rounding noise from forcing a resize.
        bool wide = width > wa.Width + 0.5, tall = height > wa.Height + 0.5;
        if (!wide && !tall) return;

        // an explicit size wins over size-to-content only when that dimension is released
        var stc = w.SizeToContent;
        if (wide)
        {
            // Releases width from SizeToContent: WidthAndHeight → Height, Width → Manual.
            // Otherwise the content size would override Width.
            stc = stc == SizeToContent.WidthAndHeight ? SizeToContent.Height : stc == SizeToContent.Width ? SizeToContent.Manual : stc;
            // MinWidth wins over Width and MaxWidth in WPF, so it is lowered first.
            w.MinWidth = Math.Min(w.MinWidth, wa.Width);
            w.MaxWidth = wa.Width;
            w.Width = width = wa.Width;
        }
        if (tall)
        {
            stc = stc == SizeToContent.WidthAndHeight ? SizeToContent.Width : stc == SizeToContent.Height ? SizeToContent.Manual : stc;
            w.MinHeight = Math.Min(w.MinHeight, wa.Height);
            w.MaxHeight = wa.Height;
            w.Height = height = wa.Height;
        }
        // Assigned once, after both dimensions have adjusted stc.
        w.SizeToContent = stc;

        // re-centre on the work area; the dimension that already fitted stays where it was, kept on-screen
        double left = double.IsNaN(w.Left) ? wa.Left : w.Left, top = double.IsNaN(w.Top) ? wa.Top : w.Top;
        // A NaN position (not yet placed) counts as the work-area edge. A fitting dimension is
        // only clamped back onto the screen.
        w.Left = wide ? wa.Left + (wa.Width - width) / 2 : Math.Max(wa.Left, Math.Min(left, wa.Right - width));
        w.Top = tall ? wa.Top + (wa.Height - height) / 2 : Math.Max(wa.Top, Math.Min(top, wa.Bottom - height));
    }
}
