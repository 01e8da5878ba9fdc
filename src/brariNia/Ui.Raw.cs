/*
 * Turns a small inline-styled HTML string into WPF controls: the outer CSS string styles a Border,
 * and each matched tag or text run becomes a TextBlock, or a Button wrapping one, inside a
 * WrapPanel. Css splits each style string into a lowercase-keyed dictionary, and the Raw* helpers
 * read single values from it (lengths, brushes, thicknesses, font weights), falling back to a
 * default when a key is missing or unparseable. Buttons get a minimal template and opacity
 * handlers in place of the stock chrome.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace brariNia;

public static partial class Ui
{
    /// <summary>
    /// Matches either a tag pair closed by the same name (through the \1 backreference), with its
    /// content taken lazily, or a run of text containing no '&lt;'. An unpaired tag such as
    /// &lt;br&gt; is matched by neither branch, so it is skipped.
    /// </summary>
    static readonly Regex RawPart = new(@"<(\w+)([^>]*)>(.*?)</\1\s*>|([^<]+)", RegexOptions.Singleline | RegexOptions.IgnoreCase);

    /// <summary>Tiny renderer for the inline-styled HTML snippets some screens build (a flex row of
    /// &lt;b&gt;/&lt;span&gt; texts and &lt;button id=…&gt; buttons): a Border around a WrapPanel of TextBlocks
    /// and Buttons (Button.Name = the id). Honoured CSS: background, border / border-color, border-radius,
    /// padding, margin, color, font-weight, font-size, gap, min-width, cursor.</summary>
    public static UIElement Raw(string css, string html)
    {
        var box = Css(css);
        // The gap is read once from the outer style and only feeds the default child margins
        // further down.
        double gap = RawPx(box, "gap", 0);
        var wrap = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        var outer = new Border { Child = wrap };
        RawFrame(outer, box);
        foreach (Match m in RawPart.Matches(html ?? ""))
        {
            string tag = m.Groups[1].Value.ToLowerInvariant();
            var st = Css(RawAttr(m.Groups[2].Value, "style"));
            // Bare text comes from group 4 and tag content from group 3; any nested tags are
            // stripped before entities are decoded, so "<b>a &amp; <i>b</i></b>" yields "a & b".
            string text = WebUtility.HtmlDecode(Regex.Replace(m.Groups[4].Success ? m.Groups[4].Value : m.Groups[3].Value, "<[^>]+>", "")).Trim();
            // Whitespace-only text is dropped, but a button is kept even when it has no label.
            if (text == "" && tag != "button") continue;
            var tb = new TextBlock
            {
                Text = text, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
                FontSize = RawPx(st, "font-size", 12.5),
                FontWeight = RawWeight(st, tag is "b" or "strong" ? FontWeights.Bold : FontWeights.Normal),
                Foreground = RawBrush(st, "color") ?? INK,
            };
            FrameworkElement el = tb;
            if (tag == "button")
            {
                var btn = new Button
                {
                    Content = tb, Background = RawBrush(st, "background") ?? SURF, BorderBrush = RawBorderBrush(st) ?? LINE2,
                    BorderThickness = new Thickness(RawBorderWidth(st)), Padding = RawThickness(st, "padding", new Thickness(12, 6, 12, 6)),
                    Cursor = System.Windows.Input.Cursors.Hand, VerticalAlignment = VerticalAlignment.Center,
                    Template = RawButtonTemplate(RawPx(st, "border-radius", 8)),
                };
                string id = RawAttr(m.Groups[2].Value, "id");
                // The id is copied only when it is a plain identifier, because Name accepts
                // nothing else.
                if (Regex.IsMatch(id, "^[A-Za-z_][A-Za-z0-9_]*$")) btn.Name = id;
                // The custom template has no triggers, so these handlers are the only disabled and
                // hover feedback. The hover handlers check IsEnabled so they never undo the 0.55
                // dimming.
                btn.IsEnabledChanged += (_, __) => btn.Opacity = btn.IsEnabled ? 1 : 0.55;
                btn.MouseEnter += (_, __) => { if (btn.IsEnabled) btn.Opacity = 0.85; };
                btn.MouseLeave += (_, __) => { if (btn.IsEnabled) btn.Opacity = 1; };
                el = btn;
            }
            if (st.ContainsKey("min-width")) el.MinWidth = RawPx(st, "min-width", 0);
            // Without a margin, the right edge gets the full gap and the top and bottom get a
            // quarter of it; gap 8 gives (0, 2, 8, 2).
            el.Margin = RawThickness(st, "margin", new Thickness(0, gap / 4, gap, gap / 4));
            wrap.Children.Add(el);
        }
        return outer;
    }

    static void RawFrame(Border b, Dictionary<string, string> st)
    {
        b.Background = RawBrush(st, "background") ?? System.Windows.Media.Brushes.Transparent;
        b.BorderBrush = RawBorderBrush(st);
        // Thickness stays 0 whenever no border colour resolves, even if a width is given.
        b.BorderThickness = new Thickness(b.BorderBrush == null ? 0 : RawBorderWidth(st));
        b.CornerRadius = new CornerRadius(RawPx(st, "border-radius", 0));
        b.Padding = RawThickness(st, "padding", new Thickness(0));
        b.Margin = RawThickness(st, "margin", new Thickness(0));
    }

    /// <summary>
    /// The Border's background, border and padding are template-bound to the Button's own
    /// properties, so values set on the Button show through. The content is centred.
    /// </summary>
    static ControlTemplate RawButtonTemplate(double radius)
    {
        var bd = new FrameworkElementFactory(typeof(Border));
        bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
        bd.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        bd.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        bd.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        bd.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var cp = new FrameworkElementFactory(typeof(ContentPresenter));
        cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        bd.AppendChild(cp);
        return new ControlTemplate(typeof(Button)) { VisualTree = bd };
    }

    static Dictionary<string, string> Css(string css)
    {
        var d = new Dictionary<string, string>();
        foreach (var part in (css ?? "").Split(';'))
        {
            int i = part.IndexOf(':');
            // Pieces with no colon, or with one at index 0, are ignored. A repeated key keeps its
            // last value: "color:red;color:blue" gives blue.
            if (i > 0) d[part.Substring(0, i).Trim().ToLowerInvariant()] = part.Substring(i + 1).Trim();
        }
        return d;
    }

    static string RawAttr(string attrs, string name)
    {
        var m = Regex.Match(attrs, name + "\\s*=\\s*(\"([^\"]*)\"|'([^']*)')", RegexOptions.IgnoreCase);
        return !m.Success ? "" : m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
    }

    /// <summary>
    /// A "px" suffix is removed and parsing uses the invariant culture. Any other unit fails and
    /// returns 0, so "12px" gives 12 and "1em" gives 0.
    /// </summary>
    static double RawLen(string v) =>
        double.TryParse(v.Trim().Replace("px", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ? x : 0;

    /// <summary>
    /// Only the first space-separated token is used, so "8px 4px" gives 8. An empty value falls
    /// back to dflt.
    /// </summary>
    static double RawPx(Dictionary<string, string> st, string key, double dflt) =>
        st.TryGetValue(key, out var v) && v.Trim() != "" ? RawLen(v.Split(' ', System.StringSplitOptions.RemoveEmptyEntries)[0]) : dflt;

    /// <summary>CSS 1–4 value shorthand (top right bottom left) → WPF Thickness(left, top, right, bottom).</summary>
    static Thickness RawThickness(Dictionary<string, string> st, string key, Thickness dflt)
    {
        if (!st.TryGetValue(key, out var v)) return dflt;
        var p = System.Array.ConvertAll(v.Split(' ', System.StringSplitOptions.RemoveEmptyEntries), RawLen);
        // CSS order is top, right, bottom, left. "4 8" gives Thickness(8, 4, 8, 4), and extra
        // tokens beyond four are ignored.
        return p.Length switch
        {
            1 => new Thickness(p[0]),
            2 => new Thickness(p[1], p[0], p[1], p[0]),
            3 => new Thickness(p[1], p[0], p[1], p[2]),
            >= 4 => new Thickness(p[3], p[0], p[1], p[2]),
            _ => dflt,
        };
    }

    static Brush? RawColor(string v)
    {
        v = v.Trim();
        if (v == "" || v is "inherit" or "none" or "initial") return null;
        // BrushConverter throws on strings it cannot parse, so an unknown colour name becomes null
        // instead of an exception.
        try { return (Brush?)new BrushConverter().ConvertFromString(v); } catch { return null; }
    }

    static Brush? RawBrush(Dictionary<string, string> st, string key) => st.TryGetValue(key, out var v) ? RawColor(v) : null;

    static Brush? RawBorderBrush(Dictionary<string, string> st)
    {
        if (st.TryGetValue("border-color", out var c)) return RawColor(c);
        if (!st.TryGetValue("border", out var b)) return null;
        // An explicit border-color wins. Otherwise, with "1px solid #ccc", the width and style
        // tokens are skipped and #ccc is used.
        foreach (var tok in b.Split(' ', System.StringSplitOptions.RemoveEmptyEntries))
            if (!char.IsDigit(tok[0]) && tok is not ("solid" or "dashed" or "dotted") && RawColor(tok) is { } br) return br;
        return null;
    }

    static double RawBorderWidth(Dictionary<string, string> st)
    {
        if (st.TryGetValue("border", out var b))
            foreach (var tok in b.Split(' ', System.StringSplitOptions.RemoveEmptyEntries))
                if (char.IsDigit(tok[0])) return RawLen(tok);
        // The width is the first token of border that starts with a digit. Without one, a
        // border-color alone implies 1.
        return st.ContainsKey("border-color") ? 1 : 0;
    }

    static FontWeight RawWeight(Dictionary<string, string> st, FontWeight dflt)
    {
        if (!st.TryGetValue("font-weight", out var w)) return dflt;
        // Unlisted values such as "bolder" keep dflt, which is bold for b and strong tags.
        return w.Trim().ToLowerInvariant() switch
        {
            "bold" or "700" or "800" or "900" => FontWeights.Bold,
            "600" => FontWeights.SemiBold,
            "500" => FontWeights.Medium,
            "normal" or "400" => FontWeights.Normal,
            "300" or "light" => FontWeights.Light,
            _ => dflt,
        };
    }
}
