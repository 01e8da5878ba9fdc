/*
 * Builds a window where the user edits their own visual preferences: theme, font size, layout
 * scales, colours, effects and background. Each control reads from AppPrefs.Current and writes
 * back through AppPrefs.Commit, passing a relayout flag that says whether the whole layout must
 * change. When a relayout change is applied, or a colour is picked, the entire scroll content is
 * rebuilt from the current preferences. Window-level state such as the open colour editor, the
 * advanced toggle and the Performance-mode snapshot lives in fields, so it survives these
 * rebuilds. Only one window is kept open at a time, and its static event handlers are removed when
 * it closes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace GalveLix;

/// <summary>აპის მორგება — ვიზუალური პარამეტრების ფანჯარა. იხსნება ღილაკიდან (მენიუ და/ან თავფურცელი).</summary>
public sealed class AppearanceWindow : Window
{
    /// <summary>
    /// The single open instance. Open sets it, and the Closed handler clears it, so a later Open
    /// creates a fresh window.
    /// </summary>
    private static AppearanceWindow? _open;
    /// <summary>
    /// Its Content is replaced on every Rebuild. Its vertical offset is read before the swap and
    /// restored after it.
    /// </summary>
    private readonly ScrollViewer _scroll;
    /// <summary>
    /// Header status line. It is set from AppPrefs.StatusText once at construction and again on
    /// every StatusChanged event.
    /// </summary>
    private readonly TextBlock _status;
    /// <summary>
    /// Key of the colour whose editor is expanded under the circles ("accent", "text", "surface" or
    /// "background"), or null when none is. Clicking the same circle again sets it back to null,
    /// and so does a reset.
    /// </summary>
    private string? _colorOpen;
    /// <summary>
    /// When true, Rebuild adds editors for text, surface and background plus a live preview. It is
    /// flipped by the underlined link and kept across rebuilds.
    /// </summary>
    private bool _adv;
    /// <summary>
    /// Kept in a field so the very same delegate can be removed from AppPrefs.Applied on Closed. An
    /// inline lambda could not be unsubscribed.
    /// </summary>
    private readonly System.Action<bool> _onApplied; // პარამეტრების გამოყენებისას (bool relayout)
    /// <summary>
    /// Stored for the same reason: the Closed handler removes this exact delegate from
    /// AppPrefs.StatusChanged.
    /// </summary>
    private readonly System.Action _onStatus;
    /// <summary>
    /// Blur mode and pixel strength captured when Performance mode is switched on, and written back
    /// when it is switched off. Null means there is nothing to restore. It exists only in this
    /// window instance.
    /// </summary>
    private (string mode, int px)? _prevBlur;
    /// <summary>
    /// Cursor-glow value captured together with _prevBlur. It is read only while _prevBlur is
    /// non-null.
    /// </summary>
    private bool _prevGlow;

    /// <summary>
    /// Shows the window without blocking (Show, not ShowDialog), so the owner stays usable.
    /// </summary>
    public static void Open(Window owner)
    {
        // If a window is already open, it is brought forward instead of creating a second one.
        if (_open != null)
        {
            _open.Activate();
            return;
        }
        // Owner must be set before Show, because WindowStartupLocation.CenterOwner relies on it to
        // position the window over the caller.
        var w = new AppearanceWindow { Owner = owner };
        // Without clearing the static field here, Open would keep activating a closed window.
        w.Closed += (_, _) => { _open = null; };
        _open = w;
        w.Show();
    }

    // ─── ელემენტ-შემქმნელები ────────────────────────────────────────────────

    private static TextBlock Fa(int cp, double size, Brush color) => new()
    {
        Text = ((char)cp).ToString(), FontFamily = Theme.Fa, FontSize = size,
        Foreground = color, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
    };

    private static TextBlock T(string text, double size, Brush color, FontWeight? w = null) => new()
    {
        Text = text, FontSize = size, Foreground = color, FontWeight = w ?? FontWeights.Normal, TextWrapping = TextWrapping.Wrap
    };

    /// <summary>
    /// Reads AppPrefs.Current on every access. Rebuild and ColorEditor therefore always see the
    /// latest committed preferences, not a copy captured at construction.
    /// </summary>
    private static AppPrefsData P => AppPrefs.Current;

    // ─── კონსტრუქტორი ─────────────────────────────────────────────────────

    private AppearanceWindow()
    {
        Title = "აპის მორგება";
        Width = 1000; Height = 780; MinWidth = 720; MinHeight = 520;
        Background = Theme.BG;
        FontFamily = Theme.Sans;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        // DockPanel layout: the header is docked to the top and the footer to the bottom. The
        // ScrollViewer is added last, so it fills the remaining space.
        var root = new DockPanel();

        // ჰედერი
        var header = new Border
        {
            Background = Theme.SURF, BorderBrush = Theme.LINE, BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(20, 14, 16, 14)
        };
        // Three header columns. The title and close button size to content, and the status text
        // takes the stretching middle column, aligned right.
        var hg = new Grid();
        hg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        hg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        hg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var title = new StackPanel { Orientation = Orientation.Horizontal };
        var paint = Fa(0xF1DE, 16, Theme.ACC);
        paint.Margin = new Thickness(0, 0, 10, 0);
        title.Children.Add(paint);
        title.Children.Add(new TextBlock { Text = "აპის მორგება", FontFamily = Theme.Disp, FontSize = 18, FontWeight = FontWeights.Bold, Foreground = Theme.INK, VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(title, 0); hg.Children.Add(title);
        // MaxWidth with character ellipsis keeps a long status message from pushing the close
        // button out of view.
        _status = new TextBlock { FontSize = 11.5, Foreground = Theme.INK3, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 380, Margin = new Thickness(12, 0, 12, 0) };
        _status.HorizontalAlignment = HorizontalAlignment.Right;
        Grid.SetColumn(_status, 1); hg.Children.Add(_status);
        var closeX = new Border
        {
            Width = 36, Height = 36, CornerRadius = new CornerRadius(Theme.R_MD), Background = Theme.SURF2,
            Cursor = Cursors.Hand, ToolTip = "დახურვა", Child = Fa(0xF00D, 13, Theme.INK2)
        };
        // The border has no button template, so hover feedback is done by swapping the background
        // brush on enter and leave.
        closeX.MouseEnter += (_, _) => closeX.Background = Theme.LINE2;
        closeX.MouseLeave += (_, _) => closeX.Background = Theme.SURF2;
        closeX.MouseLeftButtonUp += (_, _) => Close();
        closeX.Aid("btnAppearanceClose");
        Grid.SetColumn(closeX, 2); hg.Children.Add(closeX);
        header.Child = hg;
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        // ძირი: გადატვირთვა
        var foot = new Border
        {
            Background = Theme.SURF, BorderBrush = Theme.LINE, BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(20, 10, 20, 10)
        };
        var fg = new Grid();
        fg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        fg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The note sits in the star column so it wraps, while the reset button keeps its natural
        // width in the auto column.
        var info = T("ეს თქვენი პირადი ვიზუალური პარამეტრებია — სხვა თანამშრომლების ინტერფეისს, უფლებებს და კლინიკის მონაცემებს არ ეხება. ინახება ანგარიშზე და ყველა მოწყობილობაზე (Windows, ვები) ერთნაირად ჩანს.", 10.5, Theme.INK3);
        info.VerticalAlignment = VerticalAlignment.Center;
        info.Margin = new Thickness(0, 0, 16, 0);
        Grid.SetColumn(info, 0); fg.Children.Add(info);
        // Reset asks for confirmation first. Any answer other than Yes returns before touching the
        // preferences.
        var reset = Btn(0xF2EA, "ნაგულისხმევის აღდგენა", () =>
        {
            if (MessageBox.Show(this, "აღდგეს ნაგულისხმევი ვიზუალური პარამეტრები?\nეს მხოლოდ თქვენს ანგარიშს ეხება.", "აპის მორგება",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // Collapses the open colour editor, so the next rebuild shows the colour circles
            // closed.
            _colorOpen = null;
            AppPrefs.Reset();
        });
        Grid.SetColumn(reset, 1); fg.Children.Add(reset);
        foot.Child = fg;
        DockPanel.SetDock(foot, Dock.Bottom);
        root.Children.Add(foot);

        // სკროლებადი ძირითადი ნაწილი
        _scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(20, 16, 20, 8) };
        // Added after the header and footer so the DockPanel gives it the leftover space.
        root.Children.Add(_scroll);
        Content = root;
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };

        // Colour picks commit with relayout false and call Rebuild themselves, so a colour change
        // is not rebuilt twice through this handler.
        _onApplied = relayout => { if (relayout) Rebuild(); };   // მხოლოდ განლაგების ცვლილებაზე გადააწყვეთ
        _onStatus = () => _status.Text = AppPrefs.StatusText;
        // Subscribes to static events. These must be detached on Closed; otherwise they would keep
        // a reference to this window and keep rebuilding its controls after it closes.
        AppPrefs.Applied += _onApplied;
        AppPrefs.StatusChanged += _onStatus;
        Closed += (_, _) => { AppPrefs.Applied -= _onApplied; AppPrefs.StatusChanged -= _onStatus; };

        // Fills the status immediately, because StatusChanged may not fire before the user looks
        // at the header.
        _status.Text = AppPrefs.StatusText;
        // The first build. It needs _scroll to exist already, since Rebuild reads its offset.
        Rebuild();
    }

    // ─── კონტენტის შენება ────────────────────────────────────────────────────

    private void Rebuild()
    {
        // Saves the scroll position before the content is replaced, so a rebuild triggered by a
        // click does not jump back to the top.
        double scroll = _scroll.VerticalOffset;
        // Takes one snapshot of the preferences, so every section of this build reads the same
        // object.
        var p = P;
        // Two equal star columns for the left and right panels in row 0. Row 1 holds the
        // background section spanning both columns.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // ფონი — სრულ სიგანეზე ქვემოთ
        var left = new StackPanel { Margin = new Thickness(0, 0, 8, 0) };
        var right = new StackPanel { Margin = new Thickness(8, 0, 0, 0) };
        Grid.SetColumn(left, 0); Grid.SetColumn(right, 1);
        grid.Children.Add(left); grid.Children.Add(right);

        // თემა
        var tg = new UniformGrid { Columns = 3, Margin = new Thickness(0) };
        // A three-way theme segment. The entry whose key equals p.Theme is drawn as active, with a
        // surface fill, accent border and semibold label.
        foreach (var (key, glyph, name, tip) in new[]
        {
            ("light", 0xF185, "ნათელი", "ღია ფონი და მუქი ტექსტი"),
            ("dark", 0xF186, "მუქი", "მუქი ფონი და ღია ტექსტი"),
            ("hybrid", 0xF0DB, "ჰიბრიდი", "მუქი სანავიგაციო მენიუ და ნათელი სამუშაო სივრცე")
        })
        {
            bool act = p.Theme == key;
            var b = new Border
            {
                CornerRadius = new CornerRadius(Theme.R_MD), Padding = new Thickness(10, 11, 10, 11), Margin = new Thickness(3),
                Cursor = Cursors.Hand, ToolTip = tip,
                Background = act ? Theme.SURF : Brushes.Transparent,
                BorderBrush = act ? Theme.ACC : Brushes.Transparent, BorderThickness = new Thickness(1.5)
            };
            var sp = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            var ic = Fa(glyph, 14, act ? Theme.ACC : Theme.INK2); ic.Margin = new Thickness(0, 0, 8, 0);
            sp.Children.Add(ic);
            sp.Children.Add(new TextBlock { Text = name, FontSize = 13.5, FontWeight = act ? FontWeights.SemiBold : FontWeights.Normal, Foreground = act ? Theme.INK : Theme.INK2, VerticalAlignment = VerticalAlignment.Center });
            b.Child = sp;
            var capKey = key;
            // A theme change commits with relayout true. Applied then triggers Rebuild, and the
            // active highlight moves to the clicked segment.
            b.MouseLeftButtonUp += (_, _) => AppPrefs.Commit(d => d.Theme = capKey, true);
            b.Aid("theme_" + key);
            tg.Children.Add(b);
        }
        left.Children.Add(Section(0xF185, "თემა", new Border { Background = Theme.SURF2, CornerRadius = new CornerRadius(Theme.R_LG), Padding = new Thickness(3), Child = tg }));

        // ფონტი
        left.Children.Add(Section(0xF031, "ფონტი", SliderRow(0xF031, "ფონტის ზომა", 85, 130, 5, p.FontScale, v => $"{v}%", (d, v) => d.FontScale = v, true,
            "ინტერფეისის ტექსტისა და ელემენტების ზომა (85–130%)")));

        // განლაგება
        var lay = new StackPanel();
        // The standard-menu switch commits with relayout true, so the window is rebuilt with the
        // new switch state.
        lay.Children.Add(ToggleRow(0xF0DB, "სტანდარტული მენიუ",
            "მენიუ ყოველთვის სრულია — პუნქტები წარწერებით, ჩაკეცვის ღილაკის გარეშე; გამორთული: მენიუ იკეცება იქონებად (ვებში: ანგარიშის მენიუ ჰედერის ქვემოთ, ქვედა ფურცლის ნაცვლად)",
            p.Layout.StandardMenu, on => AppPrefs.Commit(d => d.Layout.StandardMenu = on, true)));
        // Scale sliders run 80–130 in steps of 5. Each commits only when the user finishes the
        // gesture, because relayout is true.
        lay.Children.Add(SliderRow(0xF0DB, "მენიუს ზომა", 80, 130, 5, p.Layout.MenuScale, v => $"{v}%", (d, v) => d.Layout.MenuScale = v, true,
            "გვერდითი მენიუს სიგანე და შიდა ელემენტების მასშტაბი"));
        lay.Children.Add(SliderRow(0xF2D2, "ბარათების ზომა", 80, 130, 5, p.Layout.CardScale, v => $"{v}%", (d, v) => d.Layout.CardScale = v, true,
            "ბარათების შიდა დაშორებები და ინფორმაციის სიმჭიდროვე"));
        lay.Children.Add(SliderRow(0xF2D0, "ჰედერის ზომა", 80, 130, 5, p.Layout.HeaderScale, v => $"{v}%", (d, v) => d.Layout.HeaderScale = v, true,
            "გვერდის ზედა პანელის სიმაღლე და დაშორებები"));
        left.Children.Add(Section(0xF009, "განლაგება", lay));

        // ფერები
        var cp = new StackPanel();
        // One circle per entry in ColorDefs. Circles wrap onto new lines when the column is
        // narrow.
        var circHost = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        foreach (var (key, glyph, name, tip) in ColorDefs)
        {
            // A null value means no custom colour is stored. The circle is then drawn empty, on
            // the surface colour with a neutral border, and col falls back to the live theme
            // colour.
            string? cur = Get(p, key);
            var col = cur != null ? Theme.Hex(cur) : CurrentOf(key);
            var circ = new StackPanel { Width = 86, Margin = new Thickness(0, 0, 6, 6), Cursor = Cursors.Hand, ToolTip = name + " — " + tip };
            var inner = new Border
            {
                Width = 56, Height = 56, CornerRadius = new CornerRadius(28), HorizontalAlignment = HorizontalAlignment.Center,
                BorderThickness = new Thickness(2),
                Background = cur != null ? new SolidColorBrush(col) : Theme.SURF,
                BorderBrush = _colorOpen == key ? Theme.ACC : (cur != null ? new SolidColorBrush(col) : Theme.LINE2),
                Child = Fa(glyph, 16, cur != null ? (Theme.IsDark(col) ? Brushes.White : Brushes.Black) : Theme.INK2)
            };
            // Only the circle whose editor is open gets an accent glow, and only when Theme.Perf
            // is off.
            if (_colorOpen == key && !Theme.Perf)
                inner.Effect = new DropShadowEffect { Color = Theme.Hex(Theme.AccentHex), BlurRadius = 10, ShadowDepth = 0, Opacity = 0.5 };
            circ.Children.Add(inner);
            circ.Children.Add(new TextBlock { Text = name, FontSize = 10.5, Foreground = Theme.INK2, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 0) });
            var capKey = key;
            // Clicking toggles the editor: the same key closes it and another key switches to it.
            // Nothing is committed; the window is only rebuilt.
            circ.MouseLeftButtonUp += (_, _) => { _colorOpen = _colorOpen == capKey ? null : capKey; Rebuild(); };
            circ.Aid("color_" + key);
            circHost.Children.Add(circ);
        }
        cp.Children.Add(circHost);
        // The editor for the open colour is inserted directly under the circles.
        if (_colorOpen != null) cp.Children.Add(ColorEditor(_colorOpen));
        var advToggle = new TextBlock { Text = "გაფართოებული — ტექსტი · ზედაპირი · ფონი", FontSize = 13.5, Foreground = Theme.ACC, Cursor = Cursors.Hand, Margin = new Thickness(0, 4, 0, 4), TextDecorations = _adv ? TextDecorations.Underline : null };
        advToggle.MouseLeftButtonUp += (_, _) => { _adv = !_adv; Rebuild(); };
        cp.Children.Add(advToggle);
        if (_adv)
        {
            // Advanced mode always shows these three editors, whatever _colorOpen is, followed by
            // a preview drawn with the current theme brushes.
            foreach (var key in new[] { "text", "surface", "background" }) cp.Children.Add(ColorEditor(key));
            cp.Children.Add(Preview());
        }
        right.Children.Add(Section(0xF53F, "ფერები", cp));

        // ეფექტები
        bool perf = p.Effects.Performance;
        var fx = new StackPanel();
        fx.Children.Add(ToggleRow(0xF0E7, "Performance რეჟიმი",
            "თიშავს ყველა ვიზუალურ ეფექტს — გამჭვირვალობას, შუშის ეფექტს, blur-ს, ჩრდილებს, ანიმაციებსა და კურსორის ნათებას — სუსტ კომპიუტერზე სისწრაფისთვის",
            perf, on => AppPrefs.Commit(d =>
            {
                d.Effects.Performance = on;
                if (on)
                {
                    // Turning Performance on changes only the flag; it leaves the stored blur and
                    // glow values alone here. Their current values are captured so that turning it
                    // off can write them back.
                    _prevBlur = (d.Effects.BlurMode, d.Effects.BlurPx);
                    _prevGlow = d.Effects.CursorGlow;
                }
                else if (_prevBlur != null)
                {
                    // Restores only when this window took a snapshot. It is then cleared, so a
                    // later switch-off does not write stale values. If Performance was already on
                    // when the window opened, nothing is restored.
                    d.Effects.BlurMode = _prevBlur.Value.mode;
                    d.Effects.BlurPx = _prevBlur.Value.px;
                    d.Effects.CursorGlow = _prevGlow;
                    _prevBlur = null;
                }
            }, true)));
        // The note appears only while Performance is on. It is rebuilt away when the toggle
        // commits and triggers a rebuild.
        if (perf) fx.Children.Add(Note("Performance რეჟიმი ჩართულია — შუშის დაბურვა და კურსორის ნათება დროებით გამორთულია. გამორთვისას თქვენი წინა არჩევანი აღდგება."));
        // Corner radius slider from 0 to 24 px in 1 px steps, committed on release.
        fx.Children.Add(SliderRow(0xF5CB, "კუთხეების მომრგვალება", 0, 24, 1, p.Effects.Radius, v => $"{v}px", (d, v) => d.Effects.Radius = v, true,
            "ბარათების, ღილაკებისა და ველების რადიუსი (0–24px)"));
        // შუშის დაბურვა: გამორთული / ავტო / ხელით
        var bg = new StackPanel { Opacity = perf ? 0.5 : 1, IsEnabled = !perf };
        var blurSeg = new StackPanel { Orientation = Orientation.Horizontal, Background = Theme.SURF2, Margin = new Thickness(0) };
        var blurSegHost = new Border { Background = Theme.SURF2, CornerRadius = new CornerRadius(Theme.R_MD), Padding = new Thickness(3), Child = blurSeg };
        foreach (var (key, label) in new[] { ("off", "გამორთული"), ("auto", "ავტო"), ("manual", "ხელით") })
        {
            bool act = p.Effects.BlurMode == key;
            // The inner corner radius is R_MD minus the host's 3 px padding, clamped at 0 so it
            // never goes negative. For example, an R_MD of 10 gives 7, and an R_MD of 2 gives 0.
            var b = new Border { CornerRadius = new CornerRadius(System.Math.Max(0, Theme.R_MD - 3)), Padding = new Thickness(10, 6, 10, 6), Cursor = Cursors.Hand, Background = act ? Theme.SURF : Brushes.Transparent, Child = new TextBlock { Text = label, FontSize = 11.5, FontWeight = act ? FontWeights.SemiBold : FontWeights.Normal, Foreground = act ? Theme.INK : Theme.INK2 } };
            var capKey = key;
            // The mode change commits with relayout true. The rebuild then adds or removes the
            // manual strength slider.
            b.MouseLeftButtonUp += (_, _) => AppPrefs.Commit(d => d.Effects.BlurMode = capKey, true);
            blurSeg.Children.Add(b);
        }
        // The value column shows the pixel strength for "manual", the word for auto for "auto",
        // and a dash for "off" or any other stored mode.
        bg.Children.Add(Row(0xF043, "შუშის დაბურვა", blurSegHost, p.Effects.BlurMode == "manual" ? $"{p.Effects.BlurPx}px" : (p.Effects.BlurMode == "auto" ? "ავტო" : "—"), "გამჭვირვალე ზედაპირების (მენიუს ფონის) blur"));
        // The strength slider (0–30 px) exists only in manual mode.
        if (p.Effects.BlurMode == "manual") bg.Children.Add(SliderRow(0xF043, "დაბურვის ძალა", 0, 30, 1, p.Effects.BlurPx, v => $"{v}px", (d, v) => d.Effects.BlurPx = v, true, "ფონური blur-ის ძალა"));
        fx.Children.Add(bg);
        // While Performance is on, the glow switch is drawn off even if the stored value is true.
        // It is also disabled, so ToggleRow attaches no click handler.
        fx.Children.Add(ToggleRow(0xF005, "კურსორის ნათება", "მსუბუქი ვიზუალური ეფექტი კურსორის გარშემო (მხოლოდ კომპიუტერზე)", p.Effects.CursorGlow && !perf, on => AppPrefs.Commit(d => d.Effects.CursorGlow = on, true), disabled: perf));
        right.Children.Add(Section(0xF005, "ეფექტები", fx));

        // ფონი (სრულ სიგანეზე ქვემოთ)
        var bk = new StackPanel();
        // Four tiles per row, one per preset. Index i pairs Presets with PresetLabels, so both
        // arrays must line up in order and length.
        var tiles = new UniformGrid { Columns = 4 };
        for (int i = 0; i < AppPrefsData.Presets.Length; i++)
        {
            var key = AppPrefsData.Presets[i];
            bool act = p.Background.Preset == key;
            // The preview is drawn by Wallpapers.Make using the current accent colour. The label
            // strip uses alpha 140 of 255, about 55 % opacity, so the pattern shows through.
            var tile = new Border
            {
                Height = 92, Margin = new Thickness(5), CornerRadius = new CornerRadius(Theme.R_LG),
                Cursor = Cursors.Hand, BorderThickness = new Thickness(act ? 3 : 1.5),
                BorderBrush = act ? Theme.ACC : Theme.LINE2, ClipToBounds = true,
                Background = Wallpapers.Make(key, Theme.Hex(Theme.AccentHex)),
                ToolTip = AppPrefsData.PresetLabels[i],
                Child = new Border
                {
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Background = new SolidColorBrush(Color.FromArgb(140, 20, 28, 36)),
                    Padding = new Thickness(8, 5, 8, 5),
                    Child = new TextBlock { Text = AppPrefsData.PresetLabels[i], FontSize = 11.5, FontWeight = FontWeights.Medium, Foreground = Brushes.White, TextAlignment = TextAlignment.Center }
                }
            };
            var capKey = key;
            // The preset commits with relayout true, so the border of the selected tile moves
            // after the rebuild.
            tile.MouseLeftButtonUp += (_, _) => AppPrefs.Commit(d => d.Background.Preset = capKey, true);
            tile.Aid("bg_" + key);
            tiles.Children.Add(tile);
        }
        bk.Children.Add(tiles);
        // The dim slider passes relayout false, so every snapped value commits at once instead of
        // waiting for release.
        bk.Children.Add(SliderRow(0xF185, "ფონის დაბნელება", 0, 80, 5, p.Background.Dim, v => $"{v}%", (d, v) => d.Background.Dim = v, false,
            "მოქმედებს მხოლოდ ფონზე — ტექსტი, ფოტოები და სამუშაო კონტენტი არ ბნელდება"));
        var bSec = Section(0xF03E, "ფონი", bk);
        // The background section goes in row 1 and spans both columns, below the two panels.
        Grid.SetRow(bSec, 1);
        Grid.SetColumnSpan(bSec, 2);
        grid.Children.Add(bSec);

        // Replacing Content drops the previous controls and the handlers attached to them.
        _scroll.Content = grid;
        // Puts the viewer back at the offset saved at the start of this rebuild.
        _scroll.ScrollToVerticalOffset(scroll);
    }

    /// <summary>სექციის ბარათი სათაურით და ხატულით.</summary>
    private static Border Section(int glyph, string title, UIElement body)
    {
        // The card is a header (icon disc and title) stacked above the supplied body.
        var box = new StackPanel();
        var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        var disc = new Border { Width = 36, Height = 36, CornerRadius = new CornerRadius(18), Background = Theme.ACCSOFT };
        var dIcon = Fa(glyph, 14, Theme.ACC);
        disc.Child = dIcon; disc.Margin = new Thickness(0, 0, 12, 0);
        head.Children.Add(disc);
        head.Children.Add(new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Theme.INK2, VerticalAlignment = VerticalAlignment.Center });
        box.Children.Add(head);
        box.Children.Add(body);
        // The drop shadow is left out when Theme.Perf is set.
        return new Border
        {
            Background = Theme.SURF, BorderBrush = Theme.LINE, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(Theme.R_LG),
            Padding = new Thickness(16, 14, 16, 14), Margin = new Thickness(0, 0, 0, 14),
            Effect = Theme.Perf ? null : new DropShadowEffect { Color = Colors.Black, Opacity = 0.06, BlurRadius = 16, ShadowDepth = 3, Direction = 270 },
            Child = box
        };
    }

    /// <summary>რიგი: ხატულა · სახელი · კონტროლი · მნიშვნელობა · (აღწერა ToolTip-ში).</summary>
    private static Grid Row(int glyph, string label, UIElement ctrl, string val, string tip)
    {
        // The tip goes on the whole row, so hovering anywhere on it shows the description.
        var g = new Grid { Margin = new Thickness(0, 6, 0, 6), ToolTip = tip };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Four columns: icon (auto), label (1.1 star), control (1.3 star), value (auto). SliderRow
        // relies on the value text being the fourth child added.
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.3, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var icon = new Border { Width = 38, Height = 38, CornerRadius = new CornerRadius(19), Background = Theme.SURF2, Margin = new Thickness(0, 0, 12, 0), Child = Fa(glyph, 13, Theme.INK2) };
        Grid.SetColumn(icon, 0); g.Children.Add(icon);
        var name = new TextBlock { Text = label, FontSize = 13.5, Foreground = Theme.INK, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetColumn(name, 1); g.Children.Add(name);
        // Only FrameworkElement exposes alignment, so other UIElements keep their own alignment.
        if (ctrl is FrameworkElement fe) { fe.VerticalAlignment = VerticalAlignment.Center; fe.HorizontalAlignment = HorizontalAlignment.Left; }
        Grid.SetColumn(ctrl, 2); g.Children.Add(ctrl);
        // MinWidth 48 with right alignment keeps the value column steady as its text changes
        // width, for example from "5px" to "24px".
        var v = new TextBlock { Text = val, FontSize = 12.5, Foreground = Theme.INK2, VerticalAlignment = VerticalAlignment.Center, MinWidth = 48, TextAlignment = TextAlignment.Right, Tag = "val" };
        Grid.SetColumn(v, 3); g.Children.Add(v);
        return g;
    }

    /// <summary>სლაიდერის რიგი. relayout — განლაგება/შრიფტის ზომა (მუშაც განებისას); თუ არა — იმწამსვე (დაბნელება).</summary>
    private static Grid SliderRow(int glyph, string label, int min, int max, int step, int value, System.Func<int, string> fmt, System.Action<AppPrefsData, int> set, bool relayout, string tip)
    {
        // Snapping to ticks at TickFrequency keeps values on the step grid. For example, 85–130
        // with step 5 allows 85, 90, …, 130.
        var s = new Slider { Minimum = min, Maximum = max, Value = value, TickFrequency = step, IsSnapToTickEnabled = true, Width = double.NaN, MinWidth = 120, Foreground = Theme.ACC, Cursor = Cursors.Hand };
        s.HorizontalAlignment = HorizontalAlignment.Stretch;
        var g = Row(glyph, label, s, fmt(value), tip);
        // Casts the fourth child of the row, the value TextBlock that Row adds last, so its text
        // can be updated live.
        var val = (TextBlock)g.Children[3];
        // The last committed value. Send returns early when the value has not changed, so several
        // end-of-gesture events from one drag commit only once.
        int last = value;
        void Send()
        {
            // Rounds the double Value to an int before comparing. A snapped 90.0 becomes 90.
            int v = (int)System.Math.Round(s.Value);
            if (v == last) return;
            last = v;
            AppPrefs.Commit(d => set(d, v), relayout);
        }
        // Every change updates the value label. Non-relayout sliders commit at once. Relayout
        // sliders only preview, by applying a modified clone through Theme.Apply without
        // committing.
        s.ValueChanged += (_, e) =>
        {
            int v = (int)System.Math.Round(e.NewValue);
            val.Text = fmt(v);
            if (!relayout) { Send(); return; }
            // Clones first so the preview never mutates AppPrefs.Current. Only Send writes the
            // real value.
            var pv = AppPrefs.Current.Clone();
            set(pv, v);
            Theme.Apply(pv);              // ცოცხალი წინასწარი ხედი
        };
        // For relayout sliders, the commit is tied to the end of a gesture: thumb drag completed,
        // mouse release, key release or loss of capture.
        if (relayout)
        {
            // ჩაშენება მხოლოდ განებისას (Thumb.DragCompleted), ღილაკზე დაბრუნებულზეც (PreviewMouseLeftButtonUp)
            s.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler((_, _) => Send()));
            // Send is queued at Input priority rather than run inside the preview handler, so it
            // runs after the current mouse-up has been handled and reads the slider's updated
            // Value.
            s.PreviewMouseLeftButtonUp += (_, _) => s.Dispatcher.BeginInvoke(new System.Action(Send), System.Windows.Threading.DispatcherPriority.Input);
            // Keyboard arrow changes commit on key release. The unchanged-value check stops
            // repeated commits when the value did not move.
            s.KeyUp += (_, _) => Send();
            s.LostMouseCapture += (_, _) => Send();
        }
        // The identifier is built from the visible label text, so renaming a label changes it.
        s.Aid("slider_" + label);
        return g;
    }

    /// <summary>გადამრთველის რიგი.</summary>
    private static Grid ToggleRow(int glyph, string title, string sub, bool on, System.Action<bool> set, bool disabled = false)
    {
        // A disabled row is dimmed to half opacity. Its switch also shows an arrow cursor and gets
        // no click handler.
        var g = new Grid { Margin = new Thickness(0, 6, 0, 6), Opacity = disabled ? 0.5 : 1 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var icon = new Border { Width = 38, Height = 38, CornerRadius = new CornerRadius(19), Background = Theme.SURF2, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Top, Child = Fa(glyph, 13, Theme.INK2) };
        Grid.SetColumn(icon, 0); g.Children.Add(icon);
        var sp = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        sp.Children.Add(T(title, 13.5, Theme.INK, FontWeights.SemiBold));
        sp.Children.Add(T(sub, 11.5, Theme.INK3));
        Grid.SetColumn(sp, 1); g.Children.Add(sp);
        // The switch shows its state by fill colour and knob position: accent with the knob on the
        // right when on, neutral with the knob on the left when off.
        var sw = new Border
        {
            Width = 52, Height = 30, CornerRadius = new CornerRadius(15), Background = on ? Theme.ACC : Theme.LINE2,
            Cursor = disabled ? Cursors.Arrow : Cursors.Hand, VerticalAlignment = VerticalAlignment.Center, ToolTip = title + (on ? " — ჩართულია" : " — გამორთულია"),
            Child = new Ellipse { Width = 24, Height = 24, Fill = Brushes.White, HorizontalAlignment = on ? HorizontalAlignment.Right : HorizontalAlignment.Left, Margin = new Thickness(3),
                Effect = Theme.Perf ? null : new DropShadowEffect { Color = Colors.Black, Opacity = 0.25, BlurRadius = 4, ShadowDepth = 1, Direction = 270 } }
        };
        // The handler passes the negation of the state at build time. The switch redraws only
        // after the commit causes a rebuild.
        if (!disabled) sw.MouseLeftButtonUp += (_, _) => set(!on);
        sw.Aid("toggle_" + title);
        Grid.SetColumn(sw, 2); g.Children.Add(sw);
        return g;
    }

    /// <summary>
    /// A warning-coloured text box, used for the Performance mode notice.
    /// </summary>
    private static Border Note(string t) => new()
    {
        Background = Theme.WARNSOFT, CornerRadius = new CornerRadius(Theme.R_SM), Padding = new Thickness(10, 8, 10, 8),
        Margin = new Thickness(0, 0, 0, 6), Child = T(t, 11.5, Theme.WARN)
    };

    // ─── ღილაკები ────────────────────────────────────────────────

    private static Border Btn(int glyph, string text, System.Action click, bool small = false)
    {
        // A glyph of 0 or less skips the icon. The "auto" button in the colour editor uses this.
        var sp = new StackPanel { Orientation = Orientation.Horizontal };
        if (glyph > 0)
        {
            var ic = Fa(glyph, 12, Theme.INK2);
            ic.Margin = new Thickness(0, 0, 8, 0);
            sp.Children.Add(ic);
        }
        sp.Children.Add(new TextBlock { Text = text, FontSize = small ? 11.5 : 12.5, Foreground = Theme.INK2, VerticalAlignment = VerticalAlignment.Center });
        var b = new Border
        {
            Height = small ? 32 : 40, Padding = new Thickness(small ? 11 : 16, 0, small ? 11 : 16, 0), CornerRadius = new CornerRadius(Theme.R_MD),
            Background = Theme.SURF, BorderBrush = Theme.LINE2, BorderThickness = new Thickness(1), Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center,
            Child = sp
        };
        sp.VerticalAlignment = VerticalAlignment.Center;
        b.MouseEnter += (_, _) => b.Background = Theme.SURF2;
        b.MouseLeave += (_, _) => b.Background = Theme.SURF;
        // Click fires on mouse-up anywhere over the border.
        b.MouseLeftButtonUp += (_, _) => click();
        return b;
    }

    // ─── ფერების რედაქტორი ───────────────────────────────────────────────────
    private static readonly (string key, int glyph, string name, string tip)[] ColorDefs =
    {
        ("accent", 0xF53F, "აქცენტის ფერი", "ღილაკები, აქტიური მენიუ, ბმულები, ჩექბოქსები და სლაიდერები"),
        ("text", 0xF031, "ტექსტის ფერი", "ძირითადი და მეორეხარისხოვანი ტექსტები"),
        ("surface", 0xF5FD, "ზედაპირების ფერი", "ბარათები, მოდალები, მენიუ და ფორმების კონტეინერები"),
        ("background", 0xF03E, "სამუშაო სივრცის ფონი", "გვერდის ფონი ბარათების უკან")
    };

    /// <summary>
    /// Swatch colours offered in each editor. ColorEditor indexes this by key, so every key in
    /// ColorDefs needs an entry here.
    /// </summary>
    private static readonly Dictionary<string, string[]> ColorPresets = new()
    {
        ["accent"] = new[] { "#0E7C8A", "#2D7CC0", "#6B5CA5", "#15784E", "#B23A6E", "#E67E22", "#B23A3A", "#1F2937" },
        ["text"] = new[] { "#11202B", "#1F2A37", "#0B3B47", "#2B2140", "#E8EEF3", "#F5F0E6" },
        ["surface"] = new[] { "#FFFFFF", "#FBFCFD", "#F7F4EE", "#F2F7F9", "#172230", "#1E1B2E" },
        ["background"] = new[] { "#F4F6F8", "#EEF3F5", "#F6F1EA", "#EDEAF6", "#0F1720", "#111827" }
    };

    /// <summary>
    /// Maps an editor key to its stored custom colour, with null meaning none is set. Any key other
    /// than the first three falls through to Background.
    /// </summary>
    private static string? Get(AppPrefsData p, string k) => k switch
    {
        "accent" => p.Colors.Accent, "text" => p.Colors.Text, "surface" => p.Colors.Surface, _ => p.Colors.Background
    };

    /// <summary>
    /// The write side of Get, with the same key mapping. Passing null clears the custom colour.
    /// </summary>
    private static void Put(AppPrefsData p, string k, string? v)
    {
        switch (k)
        {
            case "accent": p.Colors.Accent = v; break;
            case "text": p.Colors.Text = v; break;
            case "surface": p.Colors.Surface = v; break;
            default: p.Colors.Background = v; break;
        }
    }

    /// <summary>
    /// The colour currently in effect, read from the live theme brushes. It is used wherever no
    /// custom value is stored.
    /// </summary>
    private static Color CurrentOf(string k) => k switch { "accent" => Theme.ACC.Color, "text" => Theme.INK.Color, "surface" => Theme.SURF.Color, _ => Theme.BG.Color };

    /// <summary>
    /// Builds one editor panel with preset swatches, a HEX field and an "auto" button. Every change
    /// goes through Pick, which commits and then rebuilds this window.
    /// </summary>
    private Border ColorEditor(string k)
    {
        // Looks up the display name, icon and tip for the key.
        var def = System.Array.Find(ColorDefs, c => c.key == k);
        // The colour the editor marks as current: the stored custom value if any, otherwise the
        // theme's live colour.
        var cur = Get(P, k) is string o ? Theme.Hex(o) : CurrentOf(k);
        var box = new StackPanel();
        var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        var glyph = Fa(def.glyph, 12, Theme.INK2); glyph.Margin = new Thickness(0, 0, 8, 0); head.Children.Add(glyph);
        head.Children.Add(new TextBlock { Text = def.name, FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = Theme.INK, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
        head.Children.Add(new TextBlock { Text = def.tip, FontSize = 10.5, Foreground = Theme.INK3, VerticalAlignment = VerticalAlignment.Center });
        box.Children.Add(head);
        var swatches = new WrapPanel();
        void Pick(string? v) { AppPrefs.Commit(d => Put(d, k, v), false); Rebuild(); }   // a colour commits without relayout: this window redraws itself
        foreach (var hh in ColorPresets[k])
        {
            var c = Theme.Hex(hh);
            // Swatches are matched as parsed Color values, not as strings.
            bool act = c == cur;
            var sw = new Border
            {
                Width = 28, Height = 28, CornerRadius = new CornerRadius(14), Margin = new Thickness(0, 0, 8, 6),
                Background = new SolidColorBrush(c), BorderBrush = act ? Theme.INK : Theme.LINE2, BorderThickness = new Thickness(act ? 2.5 : 2),
                Cursor = Cursors.Hand, ToolTip = def.name + " " + hh
            };
            sw.MouseLeftButtonUp += (_, _) => Pick(hh);
            swatches.Children.Add(sw);
        }
        // HEX ველი
        var hex = new TextBox { Text = Theme.ToHex(cur), Width = 96, Height = 32, FontFamily = new FontFamily("Consolas"), FontSize = 12.5, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(6, 0, 6, 0), Background = Theme.SURF, Foreground = Theme.INK, BorderBrush = Theme.LINE2, Margin = new Thickness(4, 0, 8, 6), ToolTip = def.name + " — HEX კოდი (#RRGGBB)" };
        // Typed letters are forced to upper case.
        hex.CharacterCasing = CharacterCasing.Upper;
        // Trims the input, adds a missing '#', and accepts exactly six hex digits. For example,
        // "ABC123" becomes "#ABC123" and is committed. "#12345" fails the pattern, turns the field
        // red and commits nothing.
        void Apply()
        {
            var v = hex.Text.Trim();
            if (!v.StartsWith("#")) v = "#" + v;
            if (Regex.IsMatch(v, "^#[0-9A-Fa-f]{6}$")) Pick(v);
            else { hex.BorderBrush = Theme.DEST; hex.Background = Theme.DESTSOFT; }
        }
        hex.KeyDown += (_, e) => { if (e.Key == Key.Enter) Apply(); };
        // On focus loss the input is applied only if it differs from the current colour (both
        // compared without '#'), so tabbing through an untouched field commits nothing.
        hex.LostFocus += (_, _) => { if (hex.Text.Trim().TrimStart('#') != Theme.ToHex(cur).TrimStart('#')) Apply(); };
        hex.Aid("hex_" + k);
        swatches.Children.Add(hex);
        // ავტომატური — საკუთარი ფერის მოხსნა
        var auto = Btn(0, "ავტომატური", () => Pick(null), small: true);
        // With no custom colour stored there is nothing to clear. A disabled element receives no
        // mouse input, so the button's click handler cannot fire.
        if (Get(P, k) == null) { auto.Opacity = 0.5; auto.IsEnabled = false; }
        auto.Margin = new Thickness(0, 0, 0, 6);
        swatches.Children.Add(auto);
        box.Children.Add(swatches);
        return new Border { Background = Theme.FIELD, BorderBrush = Theme.LINE, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(Theme.R_MD), Padding = new Thickness(12), Margin = new Thickness(0, 0, 0, 10), Child = box };
    }

    /// <summary>
    /// A small sample drawn with the theme brushes as they are at build time: navigation bar, card,
    /// accent button and three status pills. It reflects a colour change only after the next
    /// Rebuild.
    /// </summary>
    private static Border Preview()
    {
        var box = new StackPanel();
        // სანავიგაციო ზოლი
        var bar = new Border { Background = Theme.NAVBG, BorderBrush = Theme.NAVLINE, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(12, 9, 12, 9) };
        var barSp = new StackPanel { Orientation = Orientation.Horizontal };
        barSp.Children.Add(new TextBlock { Text = "სათაური", FontWeight = FontWeights.SemiBold, FontSize = 12.5, Foreground = Theme.NAVINK, Margin = new Thickness(0, 0, 8, 0) });
        barSp.Children.Add(new TextBlock { Text = "ქვესათაური", FontSize = 11.5, Foreground = Theme.NAVINK2, VerticalAlignment = VerticalAlignment.Bottom });
        bar.Child = barSp;
        box.Children.Add(bar);
        // ბარათი
        var card = new Border
        {
            Background = Theme.SURF, BorderBrush = Theme.LINE, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(Theme.R_MD),
            Margin = new Thickness(10), Padding = new Thickness(12),
            Child = new StackPanel { Children =
            {
                new TextBlock { Text = "ბარათი", FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = Theme.INK },
                new TextBlock { Text = "მეორეხარისხოვანი ტექსტი", FontSize = 11.5, Foreground = Theme.INK3, Margin = new Thickness(0, 0, 0, 8) },
                new WrapPanel { Children =
                {
                    new Border { Background = Theme.ACC, CornerRadius = new CornerRadius(Theme.R_SM), Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(0, 0, 8, 0), Child = new TextBlock { Text = "ღილაკი", FontSize = 11.5, Foreground = Brushes.White } },
                    UI.Pill("წარმატება", Theme.OK, Theme.OKSOFT, 11.5, new Thickness(0, 0, 8, 0)),
                    UI.Pill("გაფრთხილება", Theme.WARN, Theme.WARNSOFT, 11.5, new Thickness(0, 0, 8, 0)),
                    UI.Pill("შეცდომა", Theme.DEST, Theme.DESTSOFT, 11.5)
                } }
            } }
        };
        box.Children.Add(card);
        return new Border { Background = Theme.BG, BorderBrush = Theme.LINE, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(Theme.R_MD), ClipToBounds = true, Child = box, Margin = new Thickness(0, 4, 0, 0) };
    }
}
