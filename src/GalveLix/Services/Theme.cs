using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Media;

namespace GalveLix;

/// <summary>
/// The app's single palette: brushes, fonts, radii and scales. The brushes are
/// fixed instances (others copy them once into their own fields), so Apply()
/// only changes their .Color in place and everything painted with them follows.
/// Call Apply() on the UI thread.
/// </summary>
public static class Theme
{
    // ─── ბრაშები (ფიქსირებული ეგზემპლარები, ფერი იცვლება Apply-ში) ───

    public static readonly SolidColorBrush BG = new(), SURF = new(), SURF2 = new(), FIELD = new();
    public static readonly SolidColorBrush INK = new(), INK2 = new(), INK3 = new();
    public static readonly SolidColorBrush LINE = new(), LINE2 = new();
    public static readonly SolidColorBrush ACC = new(), ACCS = new(), ACCSOFT = new(), ACCBORDER = new();
    public static readonly SolidColorBrush PURP = new(), PURPSOFT = new();
    public static readonly SolidColorBrush WARN = new(), WARNSOFT = new();
    public static readonly SolidColorBrush OK = new(), OKSOFT = new();
    public static readonly SolidColorBrush DEST = new(), DESTSOFT = new();
    public static readonly SolidColorBrush SKY = new(), SKYSOFT = new();
    // სანავიგაციო მენიუ — ჰიბრიდსა და მუქში თავისი მუქი პალიტრა აქვს
    public static readonly SolidColorBrush NAVBG = new(), NAVLINE = new(), NAVINK = new(), NAVINK2 = new(), NAVINK3 = new(), NAVHOVER = new(), NAVACC = new();

    // ─── მნიშვნელობები ───

    /// <summary>Workspace is dark (judged by the effective surface colour).</summary>
    public static bool Dark { get; private set; }
    /// <summary>The nav bar is dark (dark and hybrid themes, or a dark surface).</summary>
    public static bool NavDark { get; private set; }
    /// <summary>Performance mode: no shadows, blur, glow.</summary>
    public static bool Perf { get; private set; }
    /// <summary>Blur radius of the nav background image; 0 = none.</summary>
    public static double NavBlur { get; private set; }
    public static double FontScale { get; private set; } = 1;
    public static double MenuScale { get; private set; } = 1;
    public static double CardScale { get; private set; } = 1;
    public static double HeaderScale { get; private set; } = 1;
    public static double R_SM { get; private set; }
    public static double R_MD { get; private set; }
    public static double R_LG { get; private set; }
    /// <summary>The effective accent as "#RRGGBB".</summary>
    public static string AccentHex { get; private set; } = "#0E7C8A";

    // ─── შრიფტები ───

    private const string FaName = "Font Awesome 6 Free Solid";
    /// <summary>
    /// Must stay declared above Sans, Disp, Accent and Fa. Static initializers run in text order,
    /// and FF would find this null otherwise.
    /// </summary>
    private static readonly Dictionary<string, FontFamily> _fonts = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Interface text (Segoe UI has Georgian; Sylfaen as a fallback).</summary>
    public static FontFamily Sans { get; } = FF("Segoe UI, Sylfaen");
    /// <summary>Display face: wordmark and page titles.</summary>
    public static FontFamily Disp { get; } = FF("Segoe UI Semibold, Segoe UI, Sylfaen");
    /// <summary>Accent face: buttons, tabs, menu items, badges.</summary>
    public static FontFamily Accent { get; } = FF("Segoe UI Variable Text, Segoe UI, Sylfaen");
    /// <summary>Font Awesome 6 Free Solid, embedded in the app.</summary>
    public static FontFamily Fa { get; } = FF(FaName);

    /// <summary>A font by name; Font Awesome comes from the embedded resource, the rest from the system.</summary>
    public static FontFamily FF(string name)
    {
        // Null or blank falls back to Segoe UI. Trimming lets " Segoe UI" share a cache entry with
        // "Segoe UI".
        name = (name ?? "").Trim();
        if (name.Length == 0) name = "Segoe UI";
        // Lookup and insert happen under one lock, so concurrent callers get the same FontFamily
        // instance.
        lock (_fonts)
        {
            if (_fonts.TryGetValue(name, out var f)) return f;
            // The name is compared case-insensitively, so any spelling of the Font Awesome name
            // gets the embedded copy.
            f = string.Equals(name, FaName, StringComparison.OrdinalIgnoreCase) ? Embedded(FaName) : new FontFamily(name);
            _fonts[name] = f;
            return f;
        }
    }

    private static FontFamily Embedded(string family)
    {
        try
        {
            _ = System.IO.Packaging.PackUriHelper.UriSchemePack;   // pack:// სქემის რეგისტრაცია
            // glyphs Font Awesome lacks (DevicesPanel's Segoe MDL2 code points) fall back to the Windows symbol font
            return new FontFamily(new Uri("pack://application:,,,/"), "./Assets/#" + family + ", Segoe MDL2 Assets");
        }
        catch
        {
            return new FontFamily(family);   // სისტემაში დაყენებული ასლი, თუ არის
        }
    }

    /// <summary>The glyph of a Font Awesome code point as a string.</summary>
    public static string FaGlyph(int codePoint) =>
        codePoint is >= 0 and <= 0x10FFFF and not (>= 0xD800 and <= 0xDFFF)
            ? char.ConvertFromUtf32(codePoint)
            : ((char)codePoint).ToString();

    // ─── ფერის დამხმარეები ───

    /// <summary>"#RGB", "#RRGGBB" or "#AARRGGBB" (the # is optional); anything else gives transparent.</summary>
    public static Color Hex(string hex) => TryHex(hex, out var c) ? c : Colors.Transparent;

    /// <summary>
    /// Example: "#ABC" becomes "AABBCC", then "FFAABBCC". On failure, c stays transparent.
    /// </summary>
    private static bool TryHex(string? hex, out Color c)
    {
        c = Colors.Transparent;
        var s = (hex ?? "").Trim().TrimStart('#');
        if (s.Length == 3) s = string.Concat(s[0], s[0], s[1], s[1], s[2], s[2]);
        if (s.Length == 6) s = "FF" + s;
        // Any other length (1, 2, 4, 5, 7 or more) and any non-hex digit fail.
        if (s.Length != 8 || !uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)) return false;
        // Bytes run high to low as A, R, G, B. "#80FF0000" gives red with alpha 128.
        c = Color.FromArgb((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
        return true;
    }

    /// <summary>"#RRGGBB", upper case (alpha is dropped).</summary>
    public static string ToHex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    /// <summary>a → b by t (0 = a, 1 = b), alpha included.</summary>
    public static Color Mix(Color a, Color b, double t)
    {
        // Clamping keeps the result between a and b, so the byte cast cannot wrap.
        t = Math.Clamp(t, 0, 1);
        // Math.Round rounds halves to even. Mixing 0 toward 255 at t = .3 gives 76.5, which
        // becomes 76.
        byte L(byte x, byte y) => (byte)Math.Round(x + (y - x) * t);
        return Color.FromArgb(L(a.A, b.A), L(a.R, b.R), L(a.G, b.G), L(a.B, b.B));
    }

    /// <summary>Dark enough that white text reads better on it than black.</summary>
    public static bool IsDark(Color c) => (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255.0 < 0.6;

    // ─── პალიტრები ───

    private sealed record Palette(Color Bg, Color Surf, Color Ink, Color Acc,
        Color Ok, Color Warn, Color Dest, Color Sky, Color Purp);

    private static readonly Palette Light = new(Hex("#F4F6F8"), Hex("#FFFFFF"), Hex("#11202B"), Hex("#0E7C8A"),
        Hex("#15784E"), Hex("#B7791F"), Hex("#C0392B"), Hex("#2D7CC0"), Hex("#6B5CA5"));
    private static readonly Palette Night = new(Hex("#0F1720"), Hex("#172230"), Hex("#E8EEF3"), Hex("#22A6B5"),
        Hex("#3DBE84"), Hex("#E3A94B"), Hex("#EF6A5E"), Hex("#5DA9E9"), Hex("#A393E0"));
    private static readonly Color HybridNav = Hex("#0F1A24"), NavInkLight = Hex("#EEF3F6");

    /// <summary>
    /// Runs after every field initializer above, so Light, Night and the font cache exist when
    /// Apply reads them.
    /// </summary>
    static Theme() => Apply(new AppPrefsData());

    /// <summary>Recomputes every colour and value from the prefs (null = defaults).</summary>
    public static void Apply(AppPrefsData? p)
    {
        // A null p is treated as defaults. Any theme name other than "dark" or "hybrid" counts as
        // "light".
        p ??= new AppPrefsData();
        string theme = p.Theme is "dark" or "hybrid" ? p.Theme : "light";
        var c = p.Colors;
        // Blank or unparsable strings mean "no override". Overrides lose their alpha (see Opt).
        Color? ovAcc = Opt(c?.Accent), ovInk = Opt(c?.Text), ovSurf = Opt(c?.Surface), ovBg = Opt(c?.Background);

        // ზედაპირი განსაზღვრავს, მუქია თუ არა სამუშაო სივრცე; დანარჩენი ავტომატური ფერები მას მიჰყვება
        var basePal = theme == "dark" ? Night : Light;
        // The theme name picks only the default surface and background. Darkness comes from the
        // effective surface.
        Color surf = ovSurf ?? basePal.Surf;
        bool dark = IsDark(surf);
        // A dark surface override under "light" still takes ink, accent and role colours from
        // Night.
        var pal = dark ? Night : Light;
        // An overridden surface with no background override gets a derived background: 30% toward
        // black when dark, toward #D5DEE5 when light.
        Color bg = ovBg ?? (ovSurf == null ? basePal.Bg : Mix(surf, dark ? Colors.Black : Hex("#D5DEE5"), .3));
        Color ink = ovInk ?? pal.Ink;
        Color acc = ovAcc ?? pal.Acc;

        BG.Color = bg;
        SURF.Color = surf;
        // These fills and lines are small steps from surface toward ink, slightly larger on dark
        // surfaces.
        SURF2.Color = Mix(surf, ink, dark ? .07 : .045);
        FIELD.Color = dark ? Mix(surf, Colors.Black, .15) : Mix(surf, bg, .5);
        INK.Color = ink;
        // INK2 and INK3 fade ink 30% and 50% toward the surface.
        INK2.Color = Mix(ink, surf, .30);
        INK3.Color = Mix(ink, surf, .50);
        LINE.Color = Mix(surf, ink, dark ? .14 : .10);
        LINE2.Color = Mix(surf, ink, dark ? .22 : .17);

        ACC.Color = acc;
        ACCS.Color = dark ? Mix(acc, Colors.White, .25) : Mix(acc, Colors.Black, .15);
        // The accent tints mix only 10–50% of the accent into the surface.
        ACCSOFT.Color = Mix(surf, acc, dark ? .20 : .10);
        ACCBORDER.Color = Mix(surf, acc, dark ? .50 : .35);

        // This tint share is used by Role for every soft role brush.
        double soft = dark ? .22 : .12;
        void Role(SolidColorBrush strong, SolidColorBrush weak, Color col) { strong.Color = col; weak.Color = Mix(surf, col, soft); }
        Role(OK, OKSOFT, pal.Ok);
        Role(WARN, WARNSOFT, pal.Warn);
        Role(DEST, DESTSOFT, pal.Dest);
        Role(SKY, SKYSOFT, pal.Sky);
        Role(PURP, PURPSOFT, pal.Purp);

        // მენიუ: ნათელში — ზედაპირის ფერი; ჰიბრიდსა და მუქში — მუქი
        bool navDark = theme != "light" || dark;
        // This branch copies LINE, INK2 and INK3, so it must run after they are set above.
        if (!navDark)
        {
            NAVBG.Color = surf;
            NAVLINE.Color = LINE.Color;
            NAVINK.Color = ink;
            NAVINK2.Color = INK2.Color;
            NAVINK3.Color = INK3.Color;
            NAVHOVER.Color = Mix(surf, acc, .10);
            NAVACC.Color = acc;
        }
        else
        {
            // Hybrid on a light surface gets a near-black bar tinted 10% toward the accent.
            // Otherwise the surface is darkened 30%.
            Color nav = theme == "hybrid" && !dark ? Mix(HybridNav, acc, .10) : Mix(surf, Colors.Black, .30);
            // A custom ink is reused on the bar only when it is light and the theme is not hybrid.
            Color navInk = theme != "hybrid" && ovInk is Color t && !IsDark(t) ? t : NavInkLight;
            NAVBG.Color = nav;
            NAVLINE.Color = Mix(nav, Colors.White, .12);
            NAVINK.Color = navInk;
            NAVINK2.Color = Mix(navInk, nav, .25);
            NAVINK3.Color = Mix(navInk, nav, .45);
            NAVHOVER.Color = Mix(nav, Colors.White, .08);
            NAVACC.Color = Mix(acc, Colors.White, .35);
        }

        Dark = dark;
        // Taken from the final nav colour. "dark" with a light surface override is only darkened
        // 30%, which can stay light.
        NavDark = IsDark(NAVBG.Color);
        AccentHex = ToHex(acc);

        // ზომები: % → მამრავლი
        FontScale = Pct(p.FontScale, 85, 130);
        var lay = p.Layout;
        // A missing layout section means 100%, i.e. 1.0.
        MenuScale = Pct(lay?.MenuScale ?? 100, 80, 130);
        CardScale = Pct(lay?.CardScale ?? 100, 80, 130);
        HeaderScale = Pct(lay?.HeaderScale ?? 100, 80, 130);

        // ეფექტები
        var fx = p.Effects;
        // Example: r = 10 gives SM 6, MD 10, LG 14. r = 24 gives 14 (from 14.4) and 34 (from
        // 33.6).
        int r = Math.Clamp(fx?.Radius ?? 10, 0, 24);
        R_MD = r;
        R_SM = Math.Round(r * 0.6);
        R_LG = Math.Round(r * 1.4);
        Perf = fx?.Performance ?? false;
        // Perf forces 0 whatever BlurMode says. The "auto" value reads NavDark, so this must
        // follow its assignment.
        NavBlur = Perf ? 0 : (fx?.BlurMode ?? "auto") switch
        {
            "off" => 0,
            "manual" => Math.Clamp(fx?.BlurPx ?? 0, 0, 30),
            _ => NavDark ? 10 : 7,
        };
    }

    /// <summary>
    /// Alpha is dropped, so "#80FF0000" overrides with opaque red.
    /// </summary>
    private static Color? Opt(string? hex) =>
        string.IsNullOrWhiteSpace(hex) || !TryHex(hex, out var c) ? null : Color.FromRgb(c.R, c.G, c.B);

    private static double Pct(int v, int min, int max) => Math.Clamp(v, min, max) / 100.0;
}
