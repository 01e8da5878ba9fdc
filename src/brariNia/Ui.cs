/*
 * Builds the app's shared WPF look: brushes, gradients and shadows, and factory methods that
 * return ready-made controls such as cards, headers, buttons, badges, search boxes, dialogs and
 * avatars, plus helpers that tidy raw server strings for display. Most brushes and fonts are
 * aliases read once from GalveLix.Theme, and the gradients and shadows are frozen so one static
 * instance can be shared by every control. Builders such as Card, Badge, Fa and SmallButton are
 * reused by the larger builders like KpiCard, EmptyState, SectionHeader, ErrorBlock and the
 * dialogs, so a change to a small builder spreads to all of them. Interactive pieces are Borders
 * whose MouseEnter and MouseLeave handlers swap between a base brush and its hover partner, and
 * whose MouseLeftButtonUp marks the event handled before calling the caller's action. State is
 * kept in closures and in one cached scrollbar style, and none of it is cleared by this class.
 */
using System.Linq;

namespace brariNia;

/// <summary>Shared visual language for the whole app: color palette, reusable building
/// blocks (cards, badges, empty/loading/error states, page headers) so every screen
/// stays consistent. Edit here once, everything follows.</summary>
public static partial class Ui
{
    /// <summary>Spacing scale.</summary>
    public const double S1 = 6, S2 = 10, S3 = 14, S4 = 20, S5 = 28;

    /// <summary>Solid brush from a hex colour string.</summary>
    public static System.Windows.Media.SolidColorBrush B(string hex) =>
        (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFrom(hex);

    // ── Palette and brushes live in GalveLix.Theme (the single source) ──
    // The short names below are aliases that resolve to the shared theme.
    public static readonly System.Windows.Media.Brush BG = GalveLix.Theme.BG;
    /// <summary>
    /// Each alias is read from the theme once, when the class is first used, and then always
    /// returns that same instance. Code such as SearchBox tells the placeholder state apart by
    /// checking Foreground against INK3 by reference, so these must remain single shared instances.
    /// </summary>
    public static readonly System.Windows.Media.Brush SURF = GalveLix.Theme.SURF, SURF2 = GalveLix.Theme.SURF2;
    public static readonly System.Windows.Media.Brush INK = GalveLix.Theme.INK, INK2 = GalveLix.Theme.INK2, INK3 = GalveLix.Theme.INK3;
    public static readonly System.Windows.Media.Brush LINE = GalveLix.Theme.LINE, LINE2 = GalveLix.Theme.LINE2;
    public static readonly System.Windows.Media.Brush ACC = GalveLix.Theme.ACC, ACCS = GalveLix.Theme.ACCS, ACCSOFT = GalveLix.Theme.ACCSOFT, ACCBORDER = GalveLix.Theme.ACCBORDER;
    public static readonly System.Windows.Media.Brush PURP = GalveLix.Theme.PURP, PURPSOFT = GalveLix.Theme.PURPSOFT;
    public static readonly System.Windows.Media.Brush WARN = GalveLix.Theme.WARN, WARNSOFT = GalveLix.Theme.WARNSOFT;
    public static readonly System.Windows.Media.Brush OK = GalveLix.Theme.OK, OKSOFT = GalveLix.Theme.OKSOFT;
    public static readonly System.Windows.Media.Brush RED = GalveLix.Theme.DEST, REDSOFT = GalveLix.Theme.DESTSOFT;       // destructive role
    public static readonly System.Windows.Media.Brush BLUE = GalveLix.Theme.SKY, BLUESOFT = GalveLix.Theme.SKYSOFT;      // info role
    /// <summary>
    /// Unlike its neighbours, this badge tint is built locally through B and is not taken from the
    /// theme.
    /// </summary>
    public static readonly System.Windows.Media.Brush FREESOFT = B("#EAF5EE");                // online/free badge (green)
    /// <summary>
    /// The framework's predefined white brush, used for text and icons that sit on the teal primary
    /// gradient.
    /// </summary>
    public static readonly System.Windows.Media.Brush WHITE = System.Windows.Media.Brushes.White;

    /// <summary>Primary-action gradient: brand teal running top→bottom.</summary>
    public static readonly System.Windows.Media.LinearGradientBrush GRAD_ACC = Grad("#1497A6", "#0C6E7B");
    /// <summary>
    /// Hover partner of GRAD_ACC. Button handlers swap between the two on MouseEnter and
    /// MouseLeave, so both must stay frozen static instances.
    /// </summary>
    public static readonly System.Windows.Media.LinearGradientBrush GRAD_ACC_HOVER = Grad("#18A9BA", "#0E7C8A");
    /// <summary>
    /// Resting fill for secondary and OFF controls. GRAD_SURF_HOVER below is the fill those same
    /// handlers swap in on hover.
    /// </summary>
    public static readonly System.Windows.Media.LinearGradientBrush GRAD_SURF = Grad("#FFFFFF", "#EDF1F3");
    public static readonly System.Windows.Media.LinearGradientBrush GRAD_SURF_HOVER = Grad("#F6FBFC", "#E1F2F3");

    /// <summary>Drop-shadow recipes so the shell reads physical, not flat.</summary>
    public static readonly System.Windows.Media.Effects.DropShadowEffect BTN_SHADOW = MkShadow(true);
    /// <summary>
    /// Lighter shadow for OFF tabs and secondary buttons, built by the same recipe with primary set
    /// to false.
    /// </summary>
    public static readonly System.Windows.Media.Effects.DropShadowEffect BTN_SHADOW_SOFT = MkShadow(false);

    /// <summary>
    /// Builds a frozen vertical two-stop gradient. ColorConverter throws on a string it cannot
    /// parse, and these calls run in static field initializers, so a bad literal here would make
    /// the whole class fail to initialize.
    /// </summary>
    public static System.Windows.Media.LinearGradientBrush Grad(string top, string bottom)
    {
        // With the default relative mapping, (0,0) to (0,1) runs from the top edge to the bottom
        // edge of whatever element is painted, whatever its size.
        var g = new System.Windows.Media.LinearGradientBrush
        {
            StartPoint = new System.Windows.Point(0, 0),
            EndPoint = new System.Windows.Point(0, 1),
        };
        g.GradientStops.Add(new System.Windows.Media.GradientStop((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(top), 0));
        g.GradientStops.Add(new System.Windows.Media.GradientStop((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(bottom), 1));
        // Freezing makes the brush immutable, which lets one static instance be shared by many
        // elements. Any later attempt to edit its stops would throw.
        g.Freeze();
        return g;
    }
    /// <summary>
    /// Two shadow recipes: a teal-tinted, stronger one for primary controls and a faint black one
    /// for the rest. Direction 270 casts the shadow straight down, by ShadowDepth pixels.
    /// </summary>
    private static System.Windows.Media.Effects.DropShadowEffect MkShadow(bool primary)
    {
        var d = new System.Windows.Media.Effects.DropShadowEffect
        {
            // primary shadows are tinted with a dark brand teal, soft ones are plain black
            Color = primary ? (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#0B5661")
                            : System.Windows.Media.Colors.Black,
            BlurRadius = primary ? 9 : 5,
            ShadowDepth = primary ? 2.0 : 1.2,
            Direction = 270,
            Opacity = primary ? 0.34 : 0.13,
            RenderingBias = System.Windows.Media.Effects.RenderingBias.Quality,
        };
        // Frozen for the same sharing reason as the gradients. BTN_SHADOW and BTN_SHADOW_SOFT are
        // set as the Effect of many buttons at once.
        d.Freeze();
        return d;
    }
    /// <summary>A tab/pill's lighter gradient from its ON colour — lighter top, full
    /// tone bottom: the selected tab shows its true colour across the whole filled area.</summary>
    public static System.Windows.Media.LinearGradientBrush GradFrom(System.Windows.Media.Brush solid)
    {
        // Moves a channel toward 255 by fraction f and caps it with Min. For v = 100 and f = 0.20
        // the result is 100 + 155 × 0.2 = 131. A channel already at 255 stays at 255, so white
        // stays white.
        byte L(byte v, double f) => (byte)System.Math.Min(255, v + (255 - v) * f);   // lighten only
        // Only a SolidColorBrush carries a single colour. A gradient, a null or any other brush
        // falls back to gray.
        var c = (solid as System.Windows.Media.SolidColorBrush)?.Color
                ?? System.Windows.Media.Colors.Gray;
        // ~20% lighter at the top, full tone at the bottom.
        var lighter = System.Windows.Media.Color.FromRgb(L(c.R, .20), L(c.G, .20), L(c.B, .20));
        // Same top-to-bottom geometry as Grad, but the stops are colour values computed above
        // instead of parsed hex strings.
        var g = new System.Windows.Media.LinearGradientBrush
        {
            StartPoint = new System.Windows.Point(0, 0), EndPoint = new System.Windows.Point(0, 1),
        };
        g.GradientStops.Add(new System.Windows.Media.GradientStop(lighter, 0));
        g.GradientStops.Add(new System.Windows.Media.GradientStop(c, 1));
        // Each call allocates and freezes a new gradient. Callers that repaint often create a new
        // brush every time.
        g.Freeze();
        return g;
    }
    /// <summary>One place that applies the tab/pill chrome language:
    /// ON = accent gradient + shadow, OFF = surface gradient + soft shadow.</summary>
    public static void TabChrome(System.Windows.Controls.Border bd, bool on)
    {
        // Sets only Background and Effect. BorderBrush, text colour and hover behaviour remain the
        // caller's job, as TabPill shows.
        bd.Background = on ? GRAD_ACC : GRAD_SURF;
        bd.Effect = on ? BTN_SHADOW : BTN_SHADOW_SOFT;
    }
    /// <summary>Same, with a specific ON colour — shape still comes from the shared chrome.</summary>
    public static void TabChrome(System.Windows.Controls.Border bd, bool on,
                                 System.Windows.Media.Brush onColor)
    {
        // The ON state derives its gradient from onColor through GradFrom, so a non-solid onColor
        // ends up gray. The OFF state is identical to the single-colour overload.
        bd.Background = on ? GradFrom(onColor) : GRAD_SURF;
        bd.Effect = on ? BTN_SHADOW : BTN_SHADOW_SOFT;
    }
    /// <summary>
    /// Private shorthand that hands font lookup to the shared theme. It is used below to resolve
    /// the icon font by family name.
    /// </summary>
    private static System.Windows.Media.FontFamily FF(string name) => GalveLix.Theme.FF(name);
    /// <summary>Default UI sans from the shared theme.</summary>
    public static readonly System.Windows.Media.FontFamily F_SANS = GalveLix.Theme.Sans;
    /// <summary>Display face (wordmark/page titles only).</summary>
    public static readonly System.Windows.Media.FontFamily F_DISP = GalveLix.Theme.Disp;
    /// <summary>Accent face for buttons/tabs/badges/section totals.</summary>
    public static readonly System.Windows.Media.FontFamily F_ACC = GalveLix.Theme.Accent;
    /// <summary>Font Awesome 6 Free Solid, resolved through the shared theme's
    /// font lookup.</summary>
    public static readonly System.Windows.Media.FontFamily F_FA = FF("Font Awesome 6 Free Solid");
    /// <summary>The Windows icon font — Segoe MDL2 glyphs that match the native
    /// caption buttons. Use this for shell chrome.</summary>
    public static readonly System.Windows.Media.FontFamily MDL2 =
        new System.Windows.Media.FontFamily("Segoe MDL2 Assets");
    /// <summary>Warm save accent (#C7674C) used only for the visible Save Note
    /// control, so personal notes read distinct from the teal chrome.</summary>
    public static readonly System.Windows.Media.Brush WARM = B("#C7674C");
    /// <summary>
    /// Pale partner of WARM, built locally from hex like FREESOFT.
    /// </summary>
    public static readonly System.Windows.Media.Brush WARMSOFT = B("#F6EBE5");

    /// <summary>Font Awesome glyph as a centred text block.</summary>
    public static System.Windows.Controls.TextBlock Fa(int cp, double size, System.Windows.Media.Brush color)
    {
        // The code point is cast to a single char and becomes one-character text in the icon font.
        // Glyph values passed in this class, such as 0xF128, all fit in one UTF-16 unit.
        return new System.Windows.Controls.TextBlock
        {
            Text = ((char)cp).ToString(), FontFamily = F_FA, FontSize = size, Foreground = color,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
    }

    /// <summary>Plain trimmed text block with optional weight.</summary>
    public static System.Windows.Controls.TextBlock T(string text, double size, System.Windows.Media.Brush color, System.Windows.FontWeight? w = null)
    {
        // A null weight means Normal. CharacterEllipsis only shows when the parent limits the
        // width, so in an unconstrained panel the full text is drawn.
        return new System.Windows.Controls.TextBlock
        {
            Text = text, FontSize = size, Foreground = color,
            FontWeight = w ?? System.Windows.FontWeights.Normal,
            TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
        };
    }

    /// <summary>Elevated content card: white, hairline border, soft slate shadow.
    /// Wraps any child content.</summary>
    public static System.Windows.Controls.Border Card(System.Windows.UIElement child, System.Windows.Thickness? pad = null)
    {
        // Every padding side is multiplied by the theme's card scale. With the default padding S4
        // = 20 and a scale of 1.2, each side becomes 24. This also applies to the custom padding
        // passed by KpiCard and EmptyState.
        var s = GalveLix.Theme.CardScale;           // Appearance density setting
        var p = pad ?? new System.Windows.Thickness(S4);
        // The corner radius follows the theme's large radius plus 2. The shadow is left out
        // entirely when Theme.Perf is set. Otherwise each card gets its own unfrozen
        // DropShadowEffect instead of a shared one.
        var b = new System.Windows.Controls.Border
        {
            Background = SURF,
            BorderBrush = LINE,
            BorderThickness = new System.Windows.Thickness(1),
            CornerRadius = new System.Windows.CornerRadius(GalveLix.Theme.R_LG + 2),
            Padding = new System.Windows.Thickness(p.Left * s, p.Top * s, p.Right * s, p.Bottom * s),
            // soft, diffused, blue-grey "hovering" shadow
            Effect = GalveLix.Theme.Perf ? null : new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = B("#12303C").Color, Opacity = 0.05,
                BlurRadius = 26, ShadowDepth = 5, Direction = 270,
                RenderingBias = System.Windows.Media.Effects.RenderingBias.Quality,
            },
        };
        // The child can be any UIElement. A WPF element may have only one parent, so passing an
        // element that already sits in another tree throws.
        b.Child = child;
        return b;
    }

    /// <summary>Page title + optional subtitle + optional right-side element.</summary>
    public static System.Windows.Controls.Border PageHeader(string title, string sub, System.Windows.UIElement right = null)
    {
        // Two columns: the title stack takes all remaining width (star) and the optional right
        // element takes only what it needs (Auto). The bottom margin separates the header from the
        // page content.
        var g = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 0, 0, 18) };
        g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
        var left = new System.Windows.Controls.StackPanel();
        left.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = title, FontFamily = F_DISP, FontSize = 27, FontWeight = System.Windows.FontWeights.Bold, Foreground = INK,
        });
        // With a null or empty subtitle no second text block is added, so the title is not
        // followed by the 4-pixel gap.
        if (!string.IsNullOrEmpty(sub))
            left.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = sub, FontSize = 12.5, Foreground = INK3, Margin = new System.Windows.Thickness(0, 4, 0, 0),
            });
        System.Windows.Controls.Grid.SetColumn(left, 0);
        g.Children.Add(left);
        // The right element is placed in column 1 only when supplied. Without it the Auto column
        // collapses to zero width.
        if (right != null)
        {
            System.Windows.Controls.Grid.SetColumn(right, 1);
            g.Children.Add(right);
        }
        return new System.Windows.Controls.Border { Child = g };
    }

    /// <summary>Square icon-only header button — large glyph, clear accent
    /// border, hover highlight.</summary>
    public static System.Windows.Controls.Border HdrIconBtn(int glyph, string tip, System.Action onClick)
    {
        // A fixed 46×46 square with a 12 corner radius. The left margin of 9 spaces consecutive
        // header buttons in a horizontal row.
        var pill = new System.Windows.Controls.Border
        {
            Width = 46, Height = 46, CornerRadius = new System.Windows.CornerRadius(12),
            Margin = new System.Windows.Thickness(9, 0, 0, 0), Cursor = System.Windows.Input.Cursors.Hand,
            BorderThickness = new System.Windows.Thickness(1.4),
            Background = GRAD_SURF, BorderBrush = ACCBORDER, Effect = BTN_SHADOW_SOFT,
            ToolTip = tip,
            Child = Fa(glyph, 15, ACC),
        };
        // Hover changes both the fill and the border. MouseLeave restores exactly the starting
        // pair, GRAD_SURF with ACCBORDER.
        pill.MouseEnter += (_, _) => { pill.Background = GRAD_SURF_HOVER; pill.BorderBrush = ACC; };
        pill.MouseLeave += (_, _) => { pill.Background = GRAD_SURF; pill.BorderBrush = ACCBORDER; };
        // The action runs when the button is released over the pill, and Handled stops the release
        // from bubbling to containers that may also react to clicks.
        pill.MouseLeftButtonUp += (_, e) => { e.Handled = true; onClick(); };
        return pill;
    }

    /// <summary>Help / guide header button — same shell as the other
    /// header icons, showing a “?” mark. Opens the page’s how-it-works note.</summary>
    public static System.Windows.Controls.Border HdrHelpBtn(System.Action onClick)
    {
        // Reuses the whole icon-button shell, including its hover and click handlers, then swaps
        // the glyph for a bold "?" text. The handlers only touch Background and BorderBrush, so
        // replacing Child leaves them working.
        var pill = HdrIconBtn(0xF128, "როგორ მუშაობს?", onClick);     // fa-question
        pill.Child = new System.Windows.Controls.TextBlock
        {
            Text = "?", FontSize = 18, FontWeight = System.Windows.FontWeights.Bold,
            Foreground = ACC, HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        return pill;
    }

    /// <summary>Pill header action (fa-* icon + label). Primary = teal gradient;
    /// otherwise a glyph-led, clearly-bordered secondary button.</summary>
    public static System.Windows.Controls.Border HdrPillBtn(int glyph, string label, bool primary, System.Action onClick)
    {
        // A primary pill has no visible border (thickness 0) and uses the teal gradient with the
        // strong shadow. A secondary pill gets a 1.4 accent border over the surface gradient.
        // Height 46 matches HdrIconBtn, so both kinds line up in a header row.
        var pill = new System.Windows.Controls.Border
        {
            Height = 46, CornerRadius = new System.Windows.CornerRadius(12),
            Padding = new System.Windows.Thickness(17, 0, 17, 0), Margin = new System.Windows.Thickness(9, 0, 0, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
            BorderThickness = new System.Windows.Thickness(primary ? 0 : 1.4),
            Background = primary ? GRAD_ACC : GRAD_SURF,
            BorderBrush = primary ? ACC : ACCBORDER,
            Effect = primary ? BTN_SHADOW : BTN_SHADOW_SOFT,
        };
        var sp = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        // A glyph of 0 or less produces a label-only pill.
        if (glyph > 0)
        {
            var ic = Fa(glyph, 13, primary ? WHITE : ACC);
            ic.Margin = new System.Windows.Thickness(0, 0, 8, 0);
            sp.Children.Add(ic);
        }
        // The label uses the accent face. It is white on the primary gradient and ACCS on the
        // surface gradient.
        sp.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = label, FontFamily = F_ACC, FontSize = 13.5, FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = primary ? WHITE : ACCS, VerticalAlignment = System.Windows.VerticalAlignment.Center,
        });
        pill.Child = sp;
        // Unlike HdrIconBtn, hover here changes only the fill. The border keeps its initial brush.
        pill.MouseEnter += (_, _) => pill.Background = primary ? GRAD_ACC_HOVER : GRAD_SURF_HOVER;
        pill.MouseLeave += (_, _) => pill.Background = primary ? GRAD_ACC : GRAD_SURF;
        pill.MouseLeftButtonUp += (_, e) => { e.Handled = true; onClick(); };
        return pill;
    }

    /// <summary>Richer page header: title + subtitle on the left, and on the right
    /// [actions][refresh ⟳][help ?]. Use on every page in place of
    /// PageHeader so the whole shell shares the same look.</summary>
    public static System.Windows.Controls.Border PageHeaderRich(string title, string sub,
        System.Action onRefresh, System.Action onHelp, params System.Windows.UIElement[] actions)
    {
        // Same two-column layout as PageHeader. Here the right column is always a horizontal stack
        // that holds actions and the standard buttons.
        var g = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 0, 0, 18) };
        g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
        var left = new System.Windows.Controls.StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
        // The title is 28 (S5) here versus 27 in PageHeader, and it trims with an ellipsis when
        // the star column is too narrow.
        left.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = title, FontFamily = F_DISP, FontSize = S5, FontWeight = System.Windows.FontWeights.Bold,
            Foreground = INK, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
        });
        if (!string.IsNullOrEmpty(sub))
            left.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = sub, FontSize = 12.5, Foreground = INK3, Margin = new System.Windows.Thickness(0, 4, 0, 0),
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
            });
        System.Windows.Controls.Grid.SetColumn(left, 0);
        g.Children.Add(left);
        var right = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        // A null array or null entries are skipped, so callers can pass conditional actions such
        // as cond ? btn : null without filtering them first.
        if (actions != null)
            foreach (var a in actions)
                if (a != null)
                {
                    // Every FrameworkElement action is forced to vertical centre, overriding what
                    // the caller set, so that pills of different heights line up.
                    if (a is System.Windows.FrameworkElement fe)
                        fe.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                    right.Children.Add(a);
                }
        // The refresh and help buttons are appended after the caller's actions. The order is
        // always actions, then refresh, then help, and either one is left out when its callback is
        // null.
        if (onRefresh != null)
            right.Children.Add(HdrIconBtn(0xF021, "გვერდის განახლება", onRefresh));
        if (onHelp != null)
            right.Children.Add(HdrHelpBtn(onHelp));          // last — canonical order
        System.Windows.Controls.Grid.SetColumn(right, 1);
        // After the right column is added, the whole grid is scaled by the theme's header scale,
        // unless that scale is within 0.001 of 1. A LayoutTransform also changes the space the
        // header takes in layout: at 1.25 a 46-pixel button occupies 57.5 pixels.
        g.Children.Add(right);
        // The header scale comes from Settings → Appearance.
        if (System.Math.Abs(GalveLix.Theme.HeaderScale - 1d) > 0.001)
            g.LayoutTransform = new System.Windows.Media.ScaleTransform(
                GalveLix.Theme.HeaderScale, GalveLix.Theme.HeaderScale);
        return new System.Windows.Controls.Border { Child = g };
    }

    /// <summary>Minimal in-app text prompt. Returns null on cancel.</summary>
    public static string PromptText(string title, string placeholder)
    {
        // The result stays null unless Enter or the confirm button sets it. Closing the window or
        // pressing cancel therefore returns null.
        string result = null;
        // No owner is set, so the fixed 380×170 window is centred on the screen rather than over
        // the calling window.
        var w = new System.Windows.Window
        {
            Title = title, Width = 380, Height = 170, Background = BG,
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen,
            ResizeMode = System.Windows.ResizeMode.NoResize,
        };
        var stack = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(18) };
        stack.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = title, FontSize = 13, Foreground = INK2, Margin = new System.Windows.Thickness(0, 0, 0, 8),
        });
        var tb = new System.Windows.Controls.TextBox
        {
            FontSize = 14, Padding = new System.Windows.Thickness(9, 7, 9, 7),
            BorderBrush = LINE2, BorderThickness = new System.Windows.Thickness(1),
            FontFamily = F_SANS,
            Tag = placeholder,
        };
        stack.Children.Add(tb);
        // Enter takes the current text even when it is empty. The caller gets "" for an empty
        // confirmation and null for a cancel.
        tb.KeyDown += (s2, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Enter) { result = tb.Text; w.Close(); }
        };
        var row = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new System.Windows.Thickness(0, 14, 0, 0),
        };
        // Cancel only closes the window, leaving result at null.
        row.Children.Add(SmallButton("გაუქმება", false, () => w.Close()));
        // The primary button does the same thing as Enter: it stores the text, then closes.
        row.Children.Add(SmallButton("დადასტურება", true, () => { result = tb.Text; w.Close(); }));
        stack.Children.Add(row);
        w.Content = stack;
        // Focus is requested before the dialog opens, so the user can type straight away.
        tb.Focus();
        // ShowDialog blocks until the window closes. The result is read only after that, once one
        // of the handlers has or has not set it.
        w.ShowDialog();
        return result;
    }

    /// <summary>A short question with clickable option buttons, not a text prompt.
    /// Returns the chosen key (null = cancel).
    /// options: (icon, label, hint (may be empty), key).</summary>
    public static string AskChoice(System.Windows.Window owner, string title, string question,
        params (int icon, string label, string hint, string key)[] options)
    {
        // Holds the chosen key. It is only set by clicking an option, so the close button or
        // cancel yields null.
        string result = null;
        // The width is fixed and the height follows the content, so the window grows with the
        // number of options and with wrapped hints.
        var w = new System.Windows.Window
        {
            Title = title, Width = 460, SizeToContent = System.Windows.SizeToContent.Height,
            Background = BG, FontFamily = F_SANS, ResizeMode = System.Windows.ResizeMode.NoResize,
            WindowStartupLocation = owner != null
                ? System.Windows.WindowStartupLocation.CenterOwner
                : System.Windows.WindowStartupLocation.CenterScreen,
        };
        // The owner is set only when given. This matches the CenterOwner choice above, which needs
        // an owner to centre on.
        if (owner != null) w.Owner = owner;
        var stack = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(18) };
        stack.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = question, FontSize = 13, Foreground = INK2,
            TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(2, 0, 2, 12),
        });
        // Only the first option in the array is styled as primary, with the soft accent fill and
        // accent border. All others use the plain surface.
        var first = true;
        foreach (var o in options)
        {
            // Copied into a per-iteration local so each button's hover handlers restore its own
            // style.
            var primary = first;
            first = false;
            var btn = new System.Windows.Controls.Border
            {
                Background = primary ? ACCSOFT : SURF, BorderBrush = primary ? ACCBORDER : LINE2,
                BorderThickness = new System.Windows.Thickness(1), CornerRadius = new System.Windows.CornerRadius(12),
                Padding = new System.Windows.Thickness(14, 12, 14, 12),
                Margin = new System.Windows.Thickness(0, 0, 0, 8),
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            // Two columns: the icon takes its natural width and the text column takes the rest, so
            // long labels wrap beside the icon instead of under it.
            var inner = new System.Windows.Controls.Grid();
            inner.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
            inner.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            var ic = Fa(o.icon, 16, primary ? ACCS : INK2);
            ic.Margin = new System.Windows.Thickness(0, 0, 13, 0);
            System.Windows.Controls.Grid.SetColumn(ic, 0);
            inner.Children.Add(ic);
            var tx = new System.Windows.Controls.StackPanel();
            System.Windows.Controls.Grid.SetColumn(tx, 1);
            tx.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = o.label, FontSize = 13.5, FontWeight = System.Windows.FontWeights.Medium,
                Foreground = INK, TextWrapping = System.Windows.TextWrapping.Wrap,
            });
            // An empty hint adds no second line. Every other value, including null, adds a hint
            // text block.
            if (o.hint != "")
                tx.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = o.hint, FontSize = 11.5, Foreground = INK3, TextWrapping = System.Windows.TextWrapping.Wrap,
                    Margin = new System.Windows.Thickness(0, 3, 0, 0),
                });
            inner.Children.Add(tx);
            btn.Child = inner;
            // Each button's click handler captures its own key, so clicking an option returns
            // exactly that option's key.
            var key = o.key;
            // Hover paints any option in the accent style. MouseLeave restores the option's own
            // base style using the captured primary flag.
            btn.MouseEnter += (s2, e) => { btn.Background = ACCSOFT; btn.BorderBrush = ACCBORDER; };
            btn.MouseLeave += (s2, e) => { btn.Background = primary ? ACCSOFT : SURF; btn.BorderBrush = primary ? ACCBORDER : LINE2; };
            // Handled is set so the release does not reach the window. The result is stored before
            // Close, so ShowDialog returns with the key already set.
            btn.MouseLeftButtonUp += (s2, e) => { e.Handled = true; result = key; w.Close(); };
            stack.Children.Add(btn);
        }
        var row = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new System.Windows.Thickness(0, 6, 0, 0),
        };
        // Cancel is always present. With an empty options array it is the only way out, and the
        // result is null.
        row.Children.Add(SmallButton("გაუქმება", false, () => w.Close()));
        stack.Children.Add(row);
        w.Content = stack;
        // Blocks until an option or cancel closes the window.
        w.ShowDialog();
        return result;
    }

    /// <summary>Small bordered button.</summary>
    public static System.Windows.Controls.Border SmallButton(string text, bool primary, System.Action click)
    {
        // Primary buttons use the teal gradient, a matching border and the strong shadow.
        // Secondary ones use the surface gradient, a LINE2 border and the soft shadow. The right
        // margin of 7 spaces buttons placed side by side.
        var b = new System.Windows.Controls.Border
        {
            Background = primary ? GRAD_ACC : GRAD_SURF,
            BorderBrush = primary ? ACC : LINE2, BorderThickness = new System.Windows.Thickness(1),
            CornerRadius = new System.Windows.CornerRadius(S2),
            Padding = new System.Windows.Thickness(13, 7, 13, 7),
            Cursor = System.Windows.Input.Cursors.Hand, Margin = new System.Windows.Thickness(0, 0, 7, 0),
            Effect = primary ? BTN_SHADOW : BTN_SHADOW_SOFT,
        };
        b.Child = new System.Windows.Controls.TextBlock
        {
            Text = text, FontFamily = F_ACC, Foreground = primary ? WHITE : INK, FontSize = 12.5,
            FontWeight = System.Windows.FontWeights.Medium,
        };
        // A secondary button also switches its border to ACCBORDER on hover. MouseLeave restores
        // both the fill and LINE2.
        b.MouseEnter += (s, e) => { if (primary) b.Background = GRAD_ACC_HOVER; else { b.Background = GRAD_SURF_HOVER; b.BorderBrush = ACCBORDER; } };
        b.MouseLeave += (s, e) => { if (primary) b.Background = GRAD_ACC; else { b.Background = GRAD_SURF; b.BorderBrush = LINE2; } };
        // The click runs on button release and the event is marked handled, as in the header
        // buttons.
        b.MouseLeftButtonUp += (s, e) => { e.Handled = true; click(); };
        return b;
    }

    /// <summary>Small bordered button with a FontAwesome glyph + label.</summary>
    public static System.Windows.Controls.Border SmallButton(int glyph, string text, bool primary, System.Action click)
    {
        // Same chrome as the text-only overload. The left padding is one pixel smaller (12) to
        // balance the leading icon.
        var b = new System.Windows.Controls.Border
        {
            Background = primary ? GRAD_ACC : GRAD_SURF,
            BorderBrush = primary ? ACC : LINE2, BorderThickness = new System.Windows.Thickness(1),
            CornerRadius = new System.Windows.CornerRadius(S2),
            Padding = new System.Windows.Thickness(12, 6, 13, 6),
            Cursor = System.Windows.Input.Cursors.Hand, Margin = new System.Windows.Thickness(0, 0, 7, 0),
            Effect = primary ? BTN_SHADOW : BTN_SHADOW_SOFT,
        };
        var sp = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // The icon is white on primary and ACCS on secondary, while the label uses INK on
        // secondary, so the glyph carries the accent colour.
        var ic = Fa(glyph, 12, primary ? WHITE : ACCS);
        ic.Margin = new System.Windows.Thickness(0, 0, 7, 0);
        sp.Children.Add(ic);
        sp.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = text, FontFamily = F_ACC, Foreground = primary ? WHITE : INK, FontSize = 12.5,
            FontWeight = System.Windows.FontWeights.Medium, VerticalAlignment = System.Windows.VerticalAlignment.Center,
        });
        b.Child = sp;
        b.MouseEnter += (s, e) => { if (primary) b.Background = GRAD_ACC_HOVER; else { b.Background = GRAD_SURF_HOVER; b.BorderBrush = ACCBORDER; } };
        b.MouseLeave += (s, e) => { if (primary) b.Background = GRAD_ACC; else { b.Background = GRAD_SURF; b.BorderBrush = LINE2; } };
        b.MouseLeftButtonUp += (s, e) => { e.Handled = true; click(); };
        return b;
    }

    /// <summary>Passive info chip (non-clickable, no hover): visible but
    /// cannot be pressed.</summary>
    public static System.Windows.Controls.Border MutedChip(int glyph, string text, string tip = null)
    {
        // A muted chip has no mouse handlers and no hand cursor. A null tip means no tooltip.
        var sp = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        var ic = Fa(glyph, 12, INK3);
        ic.Margin = new System.Windows.Thickness(0, 0, 7, 0);
        sp.Children.Add(ic);
        sp.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = text, Foreground = INK3, FontSize = 12.5,
            FontWeight = System.Windows.FontWeights.Medium, VerticalAlignment = System.Windows.VerticalAlignment.Center,
        });
        // The border and text use the muted surface and ink colours so the chip reads as passive
        // next to real buttons of the same padding.
        return new System.Windows.Controls.Border
        {
            Background = SURF2, BorderBrush = LINE, BorderThickness = new System.Windows.Thickness(1),
            CornerRadius = new System.Windows.CornerRadius(S2),
            Padding = new System.Windows.Thickness(12, 6, 13, 6),
            Margin = new System.Windows.Thickness(0), VerticalAlignment = System.Windows.VerticalAlignment.Center,
            ToolTip = tip,
            Child = sp,
        };
    }

    /// <summary>Tiny status badge (used for online/reception/free/paid).</summary>
    public static System.Windows.Controls.Border Badge(string text, System.Windows.Media.Brush bg, System.Windows.Media.Brush fg)
    {
        // Left alignment keeps the badge as wide as its text instead of stretching across a parent
        // column. The caller picks both background and foreground.
        return new System.Windows.Controls.Border
        {
            Background = bg,
            CornerRadius = new System.Windows.CornerRadius(9),
            Padding = new System.Windows.Thickness(S2, 3, S2, 3),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Child = new System.Windows.Controls.TextBlock { Text = text, Foreground = fg, FontSize = 11.5, FontWeight = System.Windows.FontWeights.Medium },
        };
    }

    /// <summary>Source/platform badge, colour-coded: online / callcenter /
    /// reception (admin, internal). Returns null for
    /// unknown or blank sources — caller should hide the chip in that case.</summary>
    public static System.Windows.Controls.Border SourceChip(string source)
    {
        // Normalizes before matching: null becomes "", then the value is trimmed and lower-cased
        // invariantly, so " Online " matches "online".
        var s = (source ?? "").Trim().ToLowerInvariant();
        switch (s)
        {
            case "online":
                return Badge("ონლაინ", BLUESOFT, BLUE);
            case "callcenter":
                return Badge("ქოლცენტრი", WARNSOFT, WARN);
            case "reception":
            // Three source values share one reception badge.
            case "admin":
            case "internal":
                return Badge("რესეფშენი", SURF2, INK2);
            // Any other value, including blank, returns null, so callers must check for null
            // before adding the chip to a panel.
            default:
                return null;
        }
    }

    /// <summary>Modern search box with 🔍 icon (replaces plain search textbox).
    /// If <paramref name="onChanged"/> is supplied, it fires (debounced ~250ms,
    /// only when the user is actively editing — not on the placeholder↔text swap)
    /// so callers no longer have to repeat the placeholder check inline.</summary>
    public static System.Windows.Controls.Border SearchBox(string placeholder, System.Action<string> onChanged, out System.Windows.Controls.TextBox box)
    {
        // The outer border carries the visible frame, and its BorderBrush is switched by the text
        // box's focus handlers below.
        var border = new System.Windows.Controls.Border
        {
            Background = SURF, BorderBrush = LINE2, BorderThickness = new System.Windows.Thickness(1),
            CornerRadius = new System.Windows.CornerRadius(S2), Padding = new System.Windows.Thickness(S3, 2, S3, 2),
            Margin = new System.Windows.Thickness(0, 0, 0, S3),
        };
        var grid = new System.Windows.Controls.Grid();
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        // The icon sits in the Auto column and the text box fills the star column.
        var icon = new System.Windows.Controls.TextBlock { Text = "🔍", FontSize = 15, Foreground = INK3, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(0, 0, S2, 0) };
        System.Windows.Controls.Grid.SetColumn(icon, 0);
        grid.Children.Add(icon);
        // The text box starts in the placeholder state, marked by the INK3 foreground.
        var tb = new System.Windows.Controls.TextBox
        {
            BorderThickness = new System.Windows.Thickness(0),
            Background = System.Windows.Media.Brushes.Transparent,
            FontSize = 14.5, Foreground = INK3, Height = 40, VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
            // tag per screen so the GotFocus/LostFocus placeholder swap below knows
            // which string to restore
            Tag = placeholder,
        };
        // The placeholder is shown as real text. The placeholder state is the pair Foreground ==
        // INK3 and Text == Tag, and every check below tests these two values.
        tb.Text = placeholder;
        // clear the placeholder on focus, restore it when left empty
        tb.GotFocus += (s, e) => { if (tb.Foreground == INK3 && tb.Text == (string)tb.Tag) { tb.Text = ""; tb.Foreground = INK; } border.BorderBrush = ACC; };
        // Leaving the box empty restores the gray placeholder. In both focus handlers the frame
        // follows focus: ACC while focused, LINE2 otherwise.
        tb.LostFocus += (s, e) => { if (string.IsNullOrEmpty(tb.Text)) { tb.Foreground = INK3; tb.Text = (string)tb.Tag; } border.BorderBrush = LINE2; };
        // Without a callback only the placeholder behaviour is wired, with no timer or key
        // handling.
        if (onChanged != null)
        {
            // Debounced live filter that skips the placeholder state.
            var deb = new System.Windows.Threading.DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(250) };
            // The tick stops the timer first, so each burst of typing produces one callback.
            deb.Tick += (s, e) =>
            {
                deb.Stop();
                // The state is checked again at tick time. If the user clears the box and leaves
                // within 250 ms, the placeholder is back and the tick does nothing.
                if (tb.Foreground == INK3 || tb.Text == (string)tb.Tag) return;
                onChanged(tb.Text.Trim());
            };
            // Each real edit restarts the 250 ms wait. Typing "abc" quickly produces a single
            // callback with "abc" about 250 ms after the last key.
            tb.TextChanged += (s, e) =>
            {
                // The placeholder swaps also raise TextChanged. On focus, GotFocus sets Text to ""
                // while the foreground is still INK3, and on blur the foreground becomes INK3
                // before the text is restored, so both swaps are ignored here.
                if (tb.Foreground == INK3 || tb.Text == (string)tb.Tag) return;
                deb.Stop();
                deb.Start();
            };
            // Enter commits immediately (don't wait for the debounce tick)
            tb.KeyDown += (s, e) =>
            {
                // Enter acts only while a tick is pending. When the timer is idle, the latest text
                // has already been delivered, so Enter is left unhandled.
                if (e.Key == System.Windows.Input.Key.Enter && deb.IsEnabled)
                {
                    deb.Stop();
                    // The callback gets the trimmed text, the same value the tick would have sent.
                    if (!(tb.Foreground == INK3 || tb.Text == (string)tb.Tag)) onChanged(tb.Text.Trim());
                    e.Handled = true;
                }
            };
        }
        System.Windows.Controls.Grid.SetColumn(tb, 1);
        grid.Children.Add(tb);
        border.Child = grid;
        // The out parameter exposes the text box to the caller. Callers that read Text directly
        // will see the placeholder string while the box is in the placeholder state.
        box = tb;
        return border;
    }

    /// <summary>Centered loading/empty/error content.</summary>
    public static System.Windows.UIElement LoadingBlock(string t = "იტვირთება…")
    {
        // A padded, centred line of muted text. The default argument supplies the loading wording
        // when the caller passes none.
        return new System.Windows.Controls.Border
        {
            Padding = new System.Windows.Thickness(20, 40, 20, 40),
            Child = new System.Windows.Controls.TextBlock { Text = t, Foreground = INK3, FontSize = 13, HorizontalAlignment = System.Windows.HorizontalAlignment.Center },
        };
    }
    /// <summary>
    /// A centred message with a primary retry button that calls the given action. The caller
    /// decides what retrying rebuilds.
    /// </summary>
    public static System.Windows.UIElement ErrorBlock(string msg, System.Action retry)
    {
        var sp = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(20, 30, 20, 30), HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        sp.Children.Add(new System.Windows.Controls.TextBlock { Text = msg, FontSize = 13, Foreground = INK2, TextWrapping = System.Windows.TextWrapping.Wrap, TextAlignment = System.Windows.TextAlignment.Center, Margin = new System.Windows.Thickness(0, 0, 0, 12) });
        var btn = SmallButton("ხელახლა ცდა", true, retry);
        btn.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        sp.Children.Add(btn);
        return sp;
    }

    /// <summary>WheelChain (for embedded grids): when this ScrollViewer has
    /// reached its edge, re-dispatch the wheel to the PARENT.</summary>
    public static System.Windows.Controls.ScrollViewer WheelChain(
        System.Windows.Controls.ScrollViewer sv)
    {
        // PreviewMouseWheel tunnels, so this handler runs before the ScrollViewer's own wheel
        // handling and can stop it.
        sv.PreviewMouseWheel += (s, e) =>
        {
            // A positive Delta means the wheel moved up, which only counts as an edge when the
            // viewer is already at offset 0.
            bool atTop = e.Delta > 0 && sv.VerticalOffset <= 0;
            // A 0.5 tolerance absorbs fractional offsets. With ScrollableHeight 300, an offset of
            // 299.6 counts as the bottom.
            bool atBottom = e.Delta < 0 && sv.VerticalOffset >= sv.ScrollableHeight - 0.5;
            if (!(atTop || atBottom)) return;          // not at an edge → normal in-grid scroll
            e.Handled = true;                          // block our ScrollViewer's own handling
            // A fresh MouseWheel event (the bubbling one) is raised on the logical parent, so an
            // outer scroller scrolls the page. If Parent is not a UIElement, nothing is forwarded
            // and the wheel at the edge is simply swallowed.
            var forwarded = new System.Windows.Input.MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = System.Windows.UIElement.MouseWheelEvent, Source = sv,
            };
            (sv.Parent as System.Windows.UIElement)?.RaiseEvent(forwarded);
        };
        return sv;
    }

    /// <summary>
    /// Shared by every SlimScroll call. It is parsed once and then reused by all page scrollers.
    /// </summary>
    private static System.Windows.Style _slimScrollStyle;

    /// <summary>Slim, modern scrollbar (thin rounded thumb, transparent track)
    /// for page scrollers. Cached XAML-parsed ScrollBar style; never throws.</summary>
    public static System.Windows.Controls.ScrollViewer SlimScroll(System.Windows.Controls.ScrollViewer sv)
    {
        // The style is parsed lazily on first use. A failed parse leaves the cache null, so the
        // next call tries again.
        if (_slimScrollStyle == null)
        {
            try
            {
                // XamlReader needs the explicit namespace declarations. The Track is
                // direction-reversed so that vertical values grow downward. The thumb is a rounded
                // 4-radius border with a 2-pixel margin inside the 9-wide bar, and it darkens on
                // mouse-over.
                _slimScrollStyle = (System.Windows.Style)System.Windows.Markup.XamlReader.Parse(
                    "<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'" +
                    " xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'" +
                    " TargetType='ScrollBar'>" +
                    "<Setter Property='Width' Value='9'/>" +
                    "<Setter Property='MinWidth' Value='9'/>" +
                    "<Setter Property='Background' Value='Transparent'/>" +
                    "<Setter Property='Template'><Setter.Value>" +
                    "<ControlTemplate TargetType='ScrollBar'>" +
                    "<Grid Background='Transparent'>" +
                    "<Track x:Name='PART_Track' IsDirectionReversed='True'>" +
                    "<Track.Thumb><Thumb><Thumb.Template><ControlTemplate TargetType='Thumb'>" +
                    "<Border x:Name='tb' CornerRadius='4' Background='#CDD8DD' Margin='2,2,2,2'/>" +
                    "<ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'>" +
                    "<Setter TargetName='tb' Property='Background' Value='#9CB0B8'/></Trigger></ControlTemplate.Triggers>" +
                    "</ControlTemplate></Thumb.Template></Thumb></Track.Thumb>" +
                    "</Track></Grid></ControlTemplate></Setter.Value></Setter></Style>");
            }
            catch { _slimScrollStyle = null; }
        }
        // Keying the resource by the ScrollBar type makes the style the implicit style for every
        // ScrollBar inside this viewer. When parsing failed, the viewer keeps the default
        // scrollbars.
        if (_slimScrollStyle != null)
            sv.Resources[typeof(System.Windows.Controls.Primitives.ScrollBar)] = _slimScrollStyle;
        return sv;
    }

    /// <summary>Name normalizer: strip "NULL" tokens and a trailing
    /// ", N წლის" age the DB often tacks on. "—" if empty.</summary>
    public static string CleanName(string s)
    {
        // A null or whitespace-only value is shown as a dash.
        if (string.IsNullOrWhiteSpace(s)) return "—";
        // Splits on spaces, drops empty pieces and removes "NULL" tokens in any case, so "NULL X
        // Y" becomes "X Y".
        var parts = s.Split(' ', System.StringSplitOptions.RemoveEmptyEntries)
                     .Where(p => !p.Equals("NULL", System.StringComparison.OrdinalIgnoreCase)).ToArray();
        var joined = parts.Length > 0 ? string.Join(" ", parts) : "";
        // Removes a trailing age: an optional comma, one to three digits, the age word in its full
        // or shortened form, then an optional dot at the end. "X Y, 45 წლის" becomes "X Y".
        joined = System.Text.RegularExpressions.Regex.Replace(joined, @"\s*,?\s*\d{1,3}\s*წ(ლის|ლ)?\.?$", "").Trim();
        // When every token was NULL, or only an age remained, the result is empty and a dash is
        // returned.
        return string.IsNullOrEmpty(joined) ? "—" : joined;
    }

    /// <summary>Hide blank / NULL ids as "—".</summary>
    public static string CleanPid(string s)
    {
        // Null becomes "", and blank or NULL ids show as a dash. Any other value is returned
        // trimmed and unchanged.
        s = (s ?? "").Trim();
        return s == "" || s.Equals("NULL", System.StringComparison.OrdinalIgnoreCase) ? "—" : s;
    }

    /// <summary>Tidy SQL-sentinel datetimes: NULL/1900/2000 → "—", cut seconds.</summary>
    public static string CleanDate(string s)
    {
        // The sentinel dates are matched by prefix, so any time part after them is ignored.
        s = (s ?? "").Trim();
        if (s == "" || s.Equals("NULL", System.StringComparison.OrdinalIgnoreCase)
            || s.StartsWith("1900-01-01") || s.StartsWith("2000-01-01"))
            return "—";
        // An underscore between date and time becomes a space, and an exact midnight time "
        // 00:00:00" is removed, which leaves just the date.
        s = s.Replace("_", " ").Replace(" 00:00:00", "");
        int i = s.LastIndexOf(':');
        // Seconds are cut only when there are exactly two colons and the last colon is two
        // characters from the end. So "hh:mm:ss" becomes "hh:mm", while a value with one colon is
        // left alone.
        if (i >= 0 && s.Length - i == 3 && s.Count(c => c == ':') == 2) s = s.Substring(0, i);
        return s;
    }

    /// <summary>Age in years from a patient's date of birth (server "DoB"):
    /// birthday not yet reached this year counts one year less. "" when the
    /// DoB is missing/placeholder/unparseable — callers simply omit the
    /// badge rather than guessing.</summary>
    public static string AgeShort(string rawDob)
    {
        // Empty input gives "", which callers treat as "no badge".
        if (string.IsNullOrWhiteSpace(rawDob)) return "";
        var t = rawDob.Trim();
        // The API's "yyyy-MM-dd00:00:00.0000000" shape has no separator
        // between date and time, so keep only the first 10 characters (the
        // date) and parse them with the invariant culture.
        if (t.Length < 10) return "";
        // Only the first 10 characters, the date part, are kept, so any glued-on time text cannot
        // break parsing. Input shorter than 10 characters returns "".
        t = t.Substring(0, 10);
        // Parsed with the invariant culture, so the result does not depend on the machine's
        // regional settings. Any failure gives "".
        if (!System.DateTime.TryParse(t, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var dob)) return "";
        // Years before 1900 or after the current year are rejected as placeholders or junk.
        if (dob.Year < 1900 || dob.Year > System.DateTime.Now.Year) return "";   // "1900-01-01"/junk sentinel
        var age = System.DateTime.Now.Year - dob.Year;
        // The age starts as the difference in years, then drops by one if this year's birthday is
        // still ahead. Someone born 30 years before the current year, with a birthday next month,
        // shows 29.
        if (System.DateTime.Now < dob.AddYears(age)) age--;                      // birthday not yet this year
        // Only ages 0 to 120 produce a label. A birth today gives 0 and therefore the label with
        // 0.
        return (age >= 0 && age <= 120) ? $"{age} წლის" : "";
    }

    /// <summary>Gender normaliser: the server sends a number (1 = male,
    /// 2 = female) or a word; UI shows the Georgian label. Unknown → "" (chip hidden).</summary>
    public static string GenderLabel(string g)
    {
        // Null becomes "", then the value is trimmed and lower-cased invariantly, so "M" and "
        // Male " both match.
        g = (g ?? "").Trim().ToLowerInvariant();
        // The male test runs first. It accepts the code 1, short and full English words, or a
        // Georgian stem anywhere in the text.
        if (g == "1" || g == "m" || g == "male" || g.Contains("მამ") || g.Contains("კაც")) return "კაცი";
        // The female test mirrors it with 2, f, female and the Georgian stems. Anything else
        // returns "" so the chip is hidden.
        if (g == "2" || g == "f" || g == "female" || g.Contains("მდედ") || g.Contains("ქალ")) return "ქალი";
        return "";
    }

    /// <summary>Initials from a name: first+last initial, "?" when unknown.</summary>
    public static string Initials(string name)
    {
        // The name goes through CleanName first, so NULL tokens and a trailing age never become
        // initials.
        name = CleanName(name);
        if (name == "—") return "?";
        var parts = name.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        // One word gives its first character. Two or more words give the first and last words'
        // characters, so "A B C" becomes "AC". The case is left as it is.
        var ini = string.Concat((parts.Length > 1 ? new[] { parts[0], parts[^1] } : parts).Select(p => p.Length > 0 ? p[0].ToString() : ""));
        return string.IsNullOrEmpty(ini) ? "?" : ini;
    }

    /// <summary>Parse as long; bad or missing input is 0.</summary>
    public static long ToL(object o)
    {
        // The value goes through ToString and long.TryParse. Null, "12.5", "abc" and overflowing
        // digits all give 0.
        return long.TryParse(o?.ToString(), out var v) ? v : 0L;
    }

    /// <summary>KPI card: soft colored glyph disc, big number,
    /// muted label. glyph = FA unicode (fa-calendar-check etc.).</summary>
    public static System.Windows.Controls.Border KpiCard(int glyph, System.Windows.Media.Brush softBg, System.Windows.Media.Brush fg, string number, string label, string sub = "", bool compact = false)
    {
        // The compact variant shrinks the disc to 42 from 54, the glyph to 17 from 21 and the
        // number to 22 from 24.
        var disc = compact ? 42.0 : 54;
        var ico = compact ? 17.0 : 21;
        var numFs = compact ? 22.0 : 24;
        // The corner radius is half the disc size, which makes the background a circle.
        var icon = new System.Windows.Controls.Border
        {
            Width = disc, Height = disc, CornerRadius = new System.Windows.CornerRadius(disc / 2),
            Background = softBg, VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new System.Windows.Thickness(0, 0, compact ? 12 : 14, 0),
            Child = Fa(glyph, ico, fg),
        };
        var texts = new System.Windows.Controls.StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
        texts.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = number, FontFamily = F_DISP, FontSize = numFs, FontWeight = System.Windows.FontWeights.Bold, Foreground = INK,
            TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
        });
        texts.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = label, FontSize = 11.5, Foreground = INK3, Margin = new System.Windows.Thickness(0, 2, 0, 0),
            TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
        });
        // An empty sub adds no line. Otherwise the sub line is drawn in the accent colour fg,
        // unlike the muted label.
        if (sub != "")
            texts.Children.Add(new System.Windows.Controls.TextBlock { Text = sub, FontSize = 11, Foreground = fg, Margin = new System.Windows.Thickness(0, 2, 0, 0), TextTrimming = System.Windows.TextTrimming.CharacterEllipsis });
        var row = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        row.Children.Add(icon);
        row.Children.Add(texts);
        // compact KPIs use tighter padding and a smaller corner radius
        var card = Card(row, compact ? new System.Windows.Thickness(Ui.S3, 11, Ui.S3, 11)
                                     : new System.Windows.Thickness(18, 15, 18, 15));
        // The corner radius is overridden after Card, so KPIs get 14 or 20 instead of the theme
        // radius. The padding passed to Card is still multiplied by the card scale.
        card.CornerRadius = new System.Windows.CornerRadius(compact ? 14 : 20);
        return card;
    }

    /// <summary>Photo-avatar: renders the cached photo clipped to a
    /// circle when present (async fetch + cache), else the
    /// initials circle. uid 0 / no photo → initials.</summary>
    public static System.Windows.Controls.Border PhotoAvatar(long uid, string name, double size = 36)
    {
        // The circle is drawn by the corner radius. An ImageBrush set as Background follows those
        // rounded corners, which is how the photo appears round.
        var circle = new System.Windows.Controls.Border
        {
            Width = size, Height = size, CornerRadius = new System.Windows.CornerRadius(size / 2),
            Background = SURF2, BorderBrush = LINE2, BorderThickness = new System.Windows.Thickness(1),
            ClipToBounds = true,
        };
        // Initials are always put in first, so the avatar shows something until a photo arrives.
        // The font is one third of the size: about 11.9 at the default 36.
        circle.Child = new System.Windows.Controls.TextBlock
        {
            Text = Initials(name), Foreground = INK2, FontSize = size * 0.33,
            FontWeight = System.Windows.FontWeights.SemiBold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        // A uid of zero or below never triggers a photo lookup.
        if (uid <= 0) return circle;
        // TryCached has three outcomes: a hit with an image, a hit with null meaning "looked up,
        // no photo", and a miss, which starts an async fetch.
        if (GalveLix.ApiPhoto.TryCached(uid, out var src))
        {
            if (src != null)
            {
                // The image replaces the background, and the initials child is removed so it does
                // not draw over the photo.
                circle.Background = new System.Windows.Media.ImageBrush(src) { Stretch = System.Windows.Media.Stretch.UniformToFill };
                circle.Child = null;
            }
            // src==null → "tried, none" → stay on initials
        }
        else
        {
            // The continuation runs on the thread pool. The Border belongs to the UI thread, so
            // any change to it is sent back through its Dispatcher.
            GalveLix.ApiPhoto.GetAsync(uid).ContinueWith(t =>
            {
                var img = t.Result;
                // A null image leaves the initials in place. Invoke blocks the pool thread until
                // the UI thread has applied the photo.
                if (img != null) circle.Dispatcher.Invoke(() =>
                {
                    circle.Background = new System.Windows.Media.ImageBrush(img) { Stretch = System.Windows.Media.Stretch.UniformToFill };
                    circle.Child = null;
                });
            }, System.Threading.Tasks.TaskScheduler.Default);
        }
        return circle;
    }

    /// <summary>Segmented toggle: a rounded pill with N segments; the active
    /// one is filled with the accent gradient so the on-state is unmistakable.
    /// onSelect(index) fires on click.</summary>
    public static System.Windows.Controls.Border Segmented(string[] labels, int active,
        System.Action<int> onSelect, int[] glyphs = null)
    {
        // The segment borders are stored so Paint can restyle all of them. The array is fully
        // filled by the loop below before the first Paint runs.
        var borders = new System.Windows.Controls.Border[labels.Length];
        // Repaints every segment. The selected one gets the accent gradient, the soft shadow and
        // white text. The others get a transparent fill, no effect, INK3 icons (recognised by the
        // icon font) and INK2 labels.
        void Paint(int on)
        {
            for (int i = 0; i < labels.Length; i++)
            {
                var sel = i == on;
                borders[i].Background = sel ? GRAD_ACC : System.Windows.Media.Brushes.Transparent;
                borders[i].Effect = sel ? BTN_SHADOW_SOFT : null;
                if (borders[i].Child is System.Windows.Controls.StackPanel cp)
                    foreach (var ch in cp.Children)
                        if (ch is System.Windows.Controls.TextBlock tb)
                            tb.Foreground = sel ? WHITE
                                : (Equals(tb.FontFamily, F_FA) ? INK3 : INK2);
            }
        }
        var outer = new System.Windows.Controls.Border
        {
            Background = SURF, BorderBrush = LINE2, BorderThickness = new System.Windows.Thickness(1),
            CornerRadius = new System.Windows.CornerRadius(9), Padding = new System.Windows.Thickness(3),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
        };
        // StackPanel, not a grid: segments take their natural width, so nothing
        // clips on any window size.
        var bar = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        outer.Child = bar;
        // idx is a per-iteration copy, so each click handler reports its own index.
        for (int i = 0; i < labels.Length; i++)
        {
            var idx = i;
            var seg = new System.Windows.Controls.Border
            {
                CornerRadius = new System.Windows.CornerRadius(7),
                Padding = new System.Windows.Thickness(13, 7, Ui.S3, 7),
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            var sp = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // glyphs is optional and may be shorter than labels. Segments past its end get no
            // icon.
            if (glyphs != null && idx < glyphs.Length)
            {
                var ic = Fa(glyphs[idx], 12.5, INK3);
                ic.Margin = new System.Windows.Thickness(0, 0, 6, 0);
                sp.Children.Add(ic);
            }
            sp.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = labels[idx], FontSize = 13, FontWeight = System.Windows.FontWeights.Medium,
                Foreground = INK2, VerticalAlignment = System.Windows.VerticalAlignment.Center,
            });
            seg.Child = sp;
            // A click updates the captured active index, repaints, then calls onSelect. It fires
            // even when the already-active segment is clicked again.
            seg.MouseLeftButtonUp += (s, e) => { active = idx; Paint(active); onSelect(idx); };
            borders[idx] = seg;
            bar.Children.Add(seg);
        }
        // Initial paint. An active index outside 0 to labels.Length-1 leaves every segment
        // unselected.
        Paint(active);
        return outer;
    }

    /// <summary>List/Grid view toggle. onChange(true) when Grid is selected.</summary>
    public static System.Windows.Controls.Border ViewToggle(bool grid, System.Action<bool> onChange)
    {
        // Index 0 is the list view and index 1 the grid view, so onChange gets true exactly when
        // the second segment is chosen.
        return Segmented(new[] { "სია", "ბადე" }, grid ? 1 : 0,
            i => onChange(i == 1), new[] { 0xF03A, 0xF009 });   // fa-list / fa-table-cells-large
    }

    /// <summary>Empty-state card with icon.</summary>
    public static System.Windows.UIElement EmptyState(string msg, int glyph = 0, double minHeight = 0)
    {
        // Centred both ways, so inside a card taller than its content (see minHeight) the message
        // sits in the middle.
        var sp = new System.Windows.Controls.StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        // A glyph of 0 or less omits the icon ring and shows only the message.
        if (glyph > 0)
        {
            var ring = new System.Windows.Controls.Border
            {
                Width = 48, Height = 48, CornerRadius = new System.Windows.CornerRadius(24),
                Background = SURF2, Margin = new System.Windows.Thickness(0, 0, 0, S2),
                Child = Fa(glyph, 20, INK3),
            };
            sp.Children.Add(ring);
        }
        sp.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = msg, FontSize = 13, Foreground = INK3, TextAlignment = System.Windows.TextAlignment.Center,
            TextWrapping = System.Windows.TextWrapping.Wrap, MaxWidth = 220,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        });
        // Card applies the card scale to this padding. A minHeight of 0 or less leaves the height
        // to the content.
        var c = Card(sp, new System.Windows.Thickness(20, 30, 20, 30));
        if (minHeight > 0) c.MinHeight = minHeight;
        return c;
    }

    /// <summary>Small accent-bar section header with count (physician-card sections).</summary>
    public static System.Windows.UIElement SectionHeader(string title, System.Windows.Media.Brush accent, int count = -1)
    {
        // A 4×18 coloured bar, the title in the display face at size 14 (S3), then an optional
        // count badge.
        var row = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new System.Windows.Thickness(2, 4, 0, S2) };
        var bar = new System.Windows.Controls.Border { Width = 4, Height = 18, CornerRadius = new System.Windows.CornerRadius(2), Background = accent, Margin = new System.Windows.Thickness(0, 0, 9, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
        row.Children.Add(bar);
        // Section heads use the display face.
        row.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = title, FontFamily = F_DISP, FontSize = S3, FontWeight = System.Windows.FontWeights.Bold, Foreground = INK,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        });
        // The default of -1 hides the count. A count of 0 is still shown as a "0" badge.
        if (count >= 0)
        {
            var c = Badge(count.ToString(), SURF2, INK2);
            c.Margin = new System.Windows.Thickness(9, 0, 0, 0);
            row.Children.Add(c);
        }
        return row;
    }

    /// <summary>Pill/tab button (queue tabs): active = teal gradient.</summary>
    public static System.Windows.Controls.Border TabPill(string label, bool on, System.Action click, int count = -1)
    {
        // The border colour depends on on here, while TabChrome below sets the fill and shadow.
        // Unlike buttons, tab pills have no hover handlers.
        var pill = new System.Windows.Controls.Border
        {
            BorderBrush = on ? ACC : LINE2, BorderThickness = new System.Windows.Thickness(1),
            CornerRadius = new System.Windows.CornerRadius(9),
            Padding = new System.Windows.Thickness(S3, 8, S3, 8), Margin = new System.Windows.Thickness(0, 0, 8, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        TabChrome(pill, on);
        var sp = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        sp.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = label, FontFamily = F_ACC, Foreground = on ? WHITE : INK2, FontSize = 13,
            FontWeight = System.Windows.FontWeights.Medium,
        });
        // Only a positive count is shown, appended after two spaces. On the teal gradient it is
        // white, otherwise ACCS.
        if (count > 0)
            sp.Children.Add(new System.Windows.Controls.TextBlock { Text = "  " + count, Foreground = on ? WHITE : ACCS, FontSize = 12.5, FontWeight = System.Windows.FontWeights.SemiBold });
        pill.Child = sp;
        // The click runs on release and the event is marked handled. The pill does not repaint
        // itself, so the caller must rebuild or restyle tabs to move the ON state.
        pill.MouseLeftButtonUp += (s, e) => { e.Handled = true; click(); };
        return pill;
    }

    /// <summary>Outline/filled action button with FA glyph + label.</summary>
    public static System.Windows.Controls.Border IconButton(int glyph, string text, bool primary, System.Action click)
    {
        // Same chrome and hover rules as SmallButton. The difference is the glyph, which uses INK
        // on secondary buttons instead of the accent colour.
        var b = new System.Windows.Controls.Border
        {
            Background = primary ? GRAD_ACC : GRAD_SURF, BorderBrush = primary ? ACC : LINE2,
            BorderThickness = new System.Windows.Thickness(1), CornerRadius = new System.Windows.CornerRadius(S2),
            Padding = new System.Windows.Thickness(13, 7, 13, 7),
            Cursor = System.Windows.Input.Cursors.Hand, Margin = new System.Windows.Thickness(0, 0, 7, 0),
            Effect = primary ? BTN_SHADOW : BTN_SHADOW_SOFT,
        };
        var sp = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        var ic = Fa(glyph, 13, primary ? WHITE : INK);
        ic.Margin = new System.Windows.Thickness(0, 0, 7, 0);
        sp.Children.Add(ic);
        sp.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = text, FontFamily = F_ACC, Foreground = primary ? WHITE : INK, FontSize = 12.5,
            FontWeight = System.Windows.FontWeights.Medium, VerticalAlignment = System.Windows.VerticalAlignment.Center,
        });
        b.Child = sp;
        // Secondary hover also switches the border to ACCBORDER, and MouseLeave restores LINE2.
        b.MouseEnter += (s, e) => { if (primary) b.Background = GRAD_ACC_HOVER; else { b.Background = GRAD_SURF_HOVER; b.BorderBrush = ACCBORDER; } };
        b.MouseLeave += (s, e) => { if (primary) b.Background = GRAD_ACC; else { b.Background = GRAD_SURF; b.BorderBrush = LINE2; } };
        b.MouseLeftButtonUp += (s, e) => { e.Handled = true; click(); };
        return b;
    }

    /// <summary>Full-width primary button.</summary>
    public static System.Windows.Controls.Border PrimaryButton(string text, System.Action click)
    {
        // The Border keeps its default stretch alignment, so it fills the width its container
        // gives it. The label is centred inside, and hover swaps only between the two teal
        // gradients.
        var b = new System.Windows.Controls.Border
        {
            Background = GRAD_ACC, BorderBrush = ACC,
            BorderThickness = new System.Windows.Thickness(1), CornerRadius = new System.Windows.CornerRadius(S2),
            Padding = new System.Windows.Thickness(18, 10, 18, 10), Cursor = System.Windows.Input.Cursors.Hand,
            Margin = new System.Windows.Thickness(0, 0, 7, 0), Effect = BTN_SHADOW,
        };
        b.Child = new System.Windows.Controls.TextBlock
        {
            Text = text, Foreground = WHITE, FontSize = 14, FontWeight = System.Windows.FontWeights.SemiBold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        };
        b.MouseEnter += (s, e) => b.Background = GRAD_ACC_HOVER;
        b.MouseLeave += (s, e) => b.Background = GRAD_ACC;
        // The action runs on release over the button, and the event is marked handled so parents
        // do not also react.
        b.MouseLeftButtonUp += (s, e) => { e.Handled = true; click(); };
        return b;
    }
}
