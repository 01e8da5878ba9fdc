using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace GalveLix;

/// <summary>
/// A small modal dialog that asks for a reason (a deletion, an exception to a rule)
/// before the action goes to the server. The reason is written to the audit log,
/// so it may not be blank: OK stays disabled until something is typed.
/// </summary>
public static class ReasonPrompt
{
    // surfaces and ink follow the doctor's theme; the confirm button uses the brand gradient, as the shell's buttons do
    private static readonly Brush BG = Theme.BG, SURF = Theme.SURF, INK = Theme.INK, INK3 = Theme.INK3, LINE2 = Theme.LINE2, ACC = Theme.ACC;
    private static SolidColorBrush B(string hex) => (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
    private static LinearGradientBrush Grad(string top, string bottom) => new(B(top).Color, B(bottom).Color, 90);

    /// <summary>Sets <see cref="ApiClient.AskDeleteReason"/>: every delete asks its reason here, on the UI thread.</summary>
    public static void Install()
    {
        ApiClient.AskDeleteReason = what =>
        {
            var app = Application.Current;
            // With no Application, the result is null, the same as a cancel.
            if (app == null) return Task.FromResult<string?>(null);
            string? Show() => Ask("წაშლის მიზეზი",
                (string.IsNullOrWhiteSpace(what) ? "" : what.Trim() + "\n\n") + "მიზეზი ჩაიწერება ქმედებების ჟურნალში.",
                "წაშლა", "წაშლა");
            // On the UI thread the dialog runs at once and a completed task is returned; from any
            // other thread it is marshalled through the dispatcher.
            return app.Dispatcher.CheckAccess() ? Task.FromResult(Show()) : app.Dispatcher.InvokeAsync(Show).Task;
        };
    }

    /// <summary>Shows the dialog: <paramref name="title"/> as its heading, <paramref name="message"/> under it,
    /// <paramref name="caption"/> in the title bar, <paramref name="okText"/> on the confirm button.
    /// Returns the trimmed reason, or null when cancelled.</summary>
    public static string? Ask(string title, string message, string caption, string okText)
    {
        string? result = null;
        var win = new Window
        {
            Title = caption, Width = 470, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false, Background = BG, FontFamily = Theme.Sans,
        };
        // With an owner the dialog centres on that window and stays above it; without one it
        // centres on the screen.
        var owner = ActiveWindow();
        if (owner != null) { win.Owner = owner; win.WindowStartupLocation = WindowStartupLocation.CenterOwner; }
        else win.WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var box = new TextBox
        {
            FontSize = 14, BorderThickness = new Thickness(0), Background = Brushes.Transparent, Foreground = INK,
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 66, MaxHeight = 170,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        var okTxt = new TextBlock { Text = okText, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center };
        var ok = new Border { CornerRadius = new CornerRadius(9), Padding = new Thickness(0, 11, 0, 11), Margin = new Thickness(5, 0, 0, 0), Child = okTxt };
        var cancel = new Border
        {
            CornerRadius = new CornerRadius(9), BorderThickness = new Thickness(1.4), BorderBrush = LINE2, Background = SURF,
            Padding = new Thickness(0, 11, 0, 11), Margin = new Thickness(0, 0, 5, 0), Cursor = Cursors.Hand,
            Child = new TextBlock { Text = "გაუქმება", FontSize = 13, Foreground = INK, HorizontalAlignment = HorizontalAlignment.Center },
        };

        // The confirm control is a Border, not a Button, so "disabled" means this check, not
        // IsEnabled.
        bool Ready() => !string.IsNullOrWhiteSpace(box.Text);
        void Paint()
        {
            bool on = Ready();
            ok.Background = on ? Grad("#1497A6", "#0C6E7B") : ACC;
            ok.Cursor = on ? Cursors.Hand : Cursors.Arrow;
            ok.Opacity = on ? 1 : 0.45;
        }
        void Confirm()
        {
            // Confirming with blank text does not close the dialog; it only returns focus to the
            // field.
            if (!Ready()) { box.Focus(); return; }
            result = box.Text.Trim();
            win.DialogResult = true;
        }
        box.TextChanged += (_, _) => Paint();
        // The hover shade applies only when a reason is present; leaving the button repaints it
        // for the current state.
        ok.MouseEnter += (_, _) => { if (Ready()) ok.Background = Grad("#17A6B6", "#0E7C8A"); };
        ok.MouseLeave += (_, _) => Paint();
        // Handled so the click does not travel on to parent elements.
        ok.MouseLeftButtonUp += (_, e) => { e.Handled = true; Confirm(); };
        cancel.MouseLeftButtonUp += (_, e) => { e.Handled = true; win.DialogResult = false; };
        win.PreviewKeyDown += (_, e) =>
        {
            // PreviewKeyDown on the window sees keys before the TextBox. Plain Enter still adds a
            // new line there (AcceptsReturn), so confirming takes Ctrl+Enter.
            if (e.Key == Key.Escape) { e.Handled = true; win.DialogResult = false; }
            else if (e.Key == Key.Enter && Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) { e.Handled = true; Confirm(); }
        };
        Paint();

        var root = new StackPanel { Margin = new Thickness(22, 20, 22, 20) };
        root.Children.Add(new TextBlock { Text = title, FontFamily = Theme.Disp, FontSize = 20, FontWeight = FontWeights.Bold, Foreground = INK, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) });
        if (!string.IsNullOrWhiteSpace(message))
            root.Children.Add(new TextBlock { Text = message.Trim(), FontSize = 12.5, Foreground = INK3, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14) });
        root.Children.Add(new TextBlock { Text = "მიზეზი", FontSize = 11.5, FontWeight = FontWeights.Medium, Foreground = INK3, Margin = new Thickness(2, 0, 0, 5) });
        var field = new Border { Background = SURF, BorderBrush = LINE2, BorderThickness = new Thickness(1.2), CornerRadius = new CornerRadius(9), Padding = new Thickness(11, 9, 11, 9), Child = box };
        box.GotKeyboardFocus += (_, _) => field.BorderBrush = ACC;
        box.LostKeyboardFocus += (_, _) => field.BorderBrush = LINE2;
        root.Children.Add(field);
        root.Children.Add(new TextBlock { Text = "Ctrl+Enter — დადასტურება, Esc — გაუქმება", FontSize = 11, Foreground = INK3, Margin = new Thickness(2, 5, 0, 14) });

        var btns = new Grid();
        btns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        btns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.6, GridUnitType.Star) });
        Grid.SetColumn(cancel, 0); btns.Children.Add(cancel);
        Grid.SetColumn(ok, 1); btns.Children.Add(ok);
        root.Children.Add(btns);
        win.Content = root;
        win.Loaded += (_, _) => box.Focus();

        // The reason is returned only for DialogResult true; Esc, Cancel or closing from the title
        // bar all give null.
        return win.ShowDialog() == true ? result : null;
    }

    /// <summary>The window the user is working in: the active one, else the visible main window.</summary>
    private static Window? ActiveWindow()
    {
        var app = Application.Current;
        if (app == null) return null;
        // Only a visible active window qualifies; otherwise the main window is used, and only if
        // it is visible.
        var active = app.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w.IsVisible);
        if (active != null) return active;
        var main = app.MainWindow;
        return main != null && main.IsVisible ? main : null;
    }
}
