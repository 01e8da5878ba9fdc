using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalveLix;

/// <summary>პირადი ვიზუალური პარამეტრები (აპის მორგება) — თითო მომხმარებელსა და კლინიკაზე.</summary>
public sealed class AppPrefsData
{
    /// <summary>"light" | "dark" | "hybrid" (მუქი მენიუ, ნათელი სამუშაო სივრცე).</summary>
    public string Theme { get; set; } = "light";
    /// <summary>ფონტის ზომა, % (85–130).</summary>
    public int FontScale { get; set; } = 100;
    public LayoutPrefs Layout { get; set; } = new();
    public ColorPrefs Colors { get; set; } = new();
    public EffectPrefs Effects { get; set; } = new();
    public BackgroundPrefs Background { get; set; } = new();

    /// <summary>განლაგება: მენიუ და ზომები, % (80–130).</summary>
    public sealed class LayoutPrefs
    {
        public bool StandardMenu { get; set; } = true;
        public int MenuScale { get; set; } = 100;
        public int CardScale { get; set; } = 100;
        public int HeaderScale { get; set; } = 100;
    }

    /// <summary>საკუთარი ფერები "#RRGGBB"; null — ავტომატური (თემიდან).</summary>
    public sealed class ColorPrefs
    {
        public string? Accent { get; set; }
        public string? Text { get; set; }
        public string? Surface { get; set; }
        public string? Background { get; set; }
    }

    /// <summary>ეფექტები: Performance, შუშის დაბურვა, კურსორის ნათება, კუთხეები.</summary>
    public sealed class EffectPrefs
    {
        public bool Performance { get; set; }
        /// <summary>"off" | "auto" | "manual".</summary>
        public string BlurMode { get; set; } = "auto";
        /// <summary>ხელით დაბურვა, px (0–30).</summary>
        public int BlurPx { get; set; } = 7;
        public bool CursorGlow { get; set; }
        /// <summary>კუთხეების რადიუსი, px (0–24).</summary>
        public int Radius { get; set; } = 10;
    }

    /// <summary>სამუშაო სივრცის ფონი: სურათი (Wallpapers) და დაბნელება %.</summary>
    public sealed class BackgroundPrefs
    {
        public string Preset { get; set; } = "default";
        /// <summary>დაბნელება, % (0–80).</summary>
        public int Dim { get; set; }
    }

    /// <summary>Wallpapers.Make-ის ფონები; "default" — აქცენტის რბილი გრადიენტი.</summary>
    public static readonly string[] Presets =
        { "default", "brand", "abstract", "mountains", "waves", "dunes", "win11dark", "win11teal" };

    public static readonly string[] PresetLabels =
        { "ნაგულისხმევი", "ბრენდი", "აბსტრაქცია", "მთები", "ტალღები", "დიუნები", "Windows 11 მუქი", "Windows 11 ზღვისფერი" };

    public AppPrefsData Clone() => new()
    {
        Theme = Theme,
        FontScale = FontScale,
        Layout = new LayoutPrefs { StandardMenu = Layout.StandardMenu, MenuScale = Layout.MenuScale, CardScale = Layout.CardScale, HeaderScale = Layout.HeaderScale },
        Colors = new ColorPrefs { Accent = Colors.Accent, Text = Colors.Text, Surface = Colors.Surface, Background = Colors.Background },
        Effects = new EffectPrefs { Performance = Effects.Performance, BlurMode = Effects.BlurMode, BlurPx = Effects.BlurPx, CursorGlow = Effects.CursorGlow, Radius = Effects.Radius },
        Background = new BackgroundPrefs { Preset = Background.Preset, Dim = Background.Dim },
    };

    /// <summary>ფაილიდან მოსული მნიშვნელობების გასწორება: ცარიელი ნაწილები, უცნობი სიტყვები, ზღვრები.</summary>
    internal AppPrefsData Fixed()
    {
        // A section written as null in the JSON deserializes to null; it must be restored before
        // the clamps below read it.
        Layout ??= new(); Colors ??= new(); Effects ??= new(); Background ??= new();
        if (Theme is not ("light" or "dark" or "hybrid")) Theme = "light";
        FontScale = Math.Clamp(FontScale, 85, 130);
        Layout.MenuScale = Math.Clamp(Layout.MenuScale, 80, 130);
        Layout.CardScale = Math.Clamp(Layout.CardScale, 80, 130);
        Layout.HeaderScale = Math.Clamp(Layout.HeaderScale, 80, 130);
        Colors.Accent = Col(Colors.Accent); Colors.Text = Col(Colors.Text);
        Colors.Surface = Col(Colors.Surface); Colors.Background = Col(Colors.Background);
        if (Effects.BlurMode is not ("off" or "auto" or "manual")) Effects.BlurMode = "auto";
        Effects.BlurPx = Math.Clamp(Effects.BlurPx, 0, 30);
        Effects.Radius = Math.Clamp(Effects.Radius, 0, 24);
        // Unknown preset names fall back to "default"; the match is case-sensitive.
        if (Array.IndexOf(Presets, Background.Preset) < 0) Background.Preset = "default";
        Background.Dim = Math.Clamp(Background.Dim, 0, 80);
        return this;
    }

    private static string? Col(string? v)
    {
        v = v?.Trim();
        if (string.IsNullOrEmpty(v)) return null;
        if (!v.StartsWith('#')) v = "#" + v;
        // " 1a2b3c " becomes "#1A2B3C"; three-digit or non-hex input becomes null, which means the
        // colour comes from the theme.
        return System.Text.RegularExpressions.Regex.IsMatch(v, "^#[0-9A-Fa-f]{6}$") ? v.ToUpperInvariant() : null;
    }
}

/// <summary>
/// The current visual prefs: load per user and clinic, change and save, and
/// tell the theme and the windows. Files are JSON under
/// %LOCALAPPDATA%\brariNia\prefs\; last.json is the start-up cache (the last
/// user's prefs, applied before sign-in). The account's copy is on the server
/// (ApiClient.MyPrefs / SaveMyPrefs): it wins at sign-in, and every save goes there too.
/// </summary>
public static class AppPrefs
{
    private static readonly object _io = new();
    private static long? _uid, _clinic;   // null — ჯერ არავინაა ჩატვირთული (მხოლოდ ქეში ინახება)
    private static int _gen;   // each load and save: a server answer for an older one is dropped

    /// <summary>
    /// Written in camelCase, read case-insensitively; numbers given as strings (e.g. "fontScale":
    /// "110") are accepted.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    public static AppPrefsData Current { get; private set; } = new();

    /// <summary>Last save state for the appearance window's header.</summary>
    public static string StatusText { get; private set; } = "";

    /// <summary>After prefs are applied; true = the layout changed (rebuild pages).</summary>
    public static event Action<bool>? Applied;
    public static event Action? StatusChanged;

    /// <summary>How prefs reach the palette (the app sets Theme.Apply).</summary>
    public static Action<AppPrefsData>? ThemeApply { get; set; } = Theme.Apply;

    private static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "brariNia", "prefs");
    private static string FileFor(long uid, long clinicId) => Path.Combine(Dir, $"u{uid}_c{clinicId}.json");
    private static string CacheFile => Path.Combine(Dir, "last.json");

    /// <summary>Clone, change, save, apply.</summary>
    public static void Commit(Action<AppPrefsData> change, bool relayout)
    {
        // Changes go to a copy and Current is swapped whole, so anything reading Current never
        // sees a half-applied change.
        var next = Current.Clone();
        change(next);
        // Fixed runs after the change, so out-of-range values are clamped before they are saved,
        // e.g. FontScale 140 is stored as 130.
        Current = next.Fixed();
        var err = Save();
        Apply(relayout);
        // Reports the file save only; SaveToAccount adds the account result later.
        SetStatus(err == null ? $"შენახულია · {DateTime.Now:HH:mm}" : "ვერ შეინახა: " + err);
        _ = SaveToAccount();
    }

    /// <summary>Back to the defaults, saved and applied.</summary>
    public static void Reset()
    {
        Current = new AppPrefsData();
        var err = Save();
        Apply(true);
        SetStatus(err == null ? "აღდგა ნაგულისხმევი პარამეტრები" : "ვერ შეინახა: " + err);
        _ = SaveToAccount();
    }

    /// <summary>The signed-in user's prefs in this clinic: this computer's copy (defaults if none) at once, then the
    /// account's copy when the server sends it; also becomes the start-up cache.</summary>
    public static void Load(long uid, long clinicId)
    {
        // Set the ids before anything saves: until a Load, Save writes only the start-up cache.
        _uid = uid; _clinic = clinicId;
        var path = FileFor(uid, clinicId);
        var p = Read(path);
        Current = p ?? new AppPrefsData();
        // Cache write errors are swallowed so a failing disk never blocks sign-in.
        WriteCache();
        Apply(true);
        SetStatus(p != null ? "ჩატვირთულია თქვენი პარამეტრები" : "ნაგულისხმევი პარამეტრები");
        _ = LoadFromAccount();
    }

    /// <summary>The account's copy, off the UI thread; none or no server — the local copy stays.</summary>
    private static async Task LoadFromAccount()
    {
        // Loads and saves share one counter, so a Commit made while this request is in flight
        // makes its answer be ignored.
        var gen = ++_gen;
        var j = await ApiClient.MyPrefs();
        AppPrefsData? p = null;
        // Malformed account JSON is ignored, and the local copy stays.
        try { p = j?.Deserialize<AppPrefsData>(Json)?.Fixed(); } catch { }
        // Drop the answer if another load or save began meanwhile (the counter moved on), so a
        // late server reply never overwrites a newer change. Also skip it when it serializes to
        // the same JSON as Current, so an unchanged account copy causes no relayout or file write.
        if (p == null || gen != _gen || JsonSerializer.Serialize(p, Json) == JsonSerializer.Serialize(Current, Json)) return;
        Current = p;
        Save();
        Apply(true);
        SetStatus("ჩატვირთულია ანგარიშის პარამეტრები");
    }

    /// <summary>The current prefs to the account, off the UI thread; the status line then says whether it took them.</summary>
    private static async Task SaveToAccount()
    {
        // Bumping the counter here also cancels the effect of any account load still waiting for
        // its answer.
        var gen = ++_gen;
        // Capture the local save message before the await; the account result is appended to it,
        // and only if no later load or save has set its own status.
        var local = StatusText;
        var ok = await ApiClient.SaveMyPrefs(JsonSerializer.SerializeToElement(Current, Json));
        if (gen == _gen) SetStatus(local + (ok ? " · ანგარიშზე" : " · ანგარიშზე ვერ შეინახა"));
    }

    /// <summary>Before any window: the last user's prefs, so the first paint is already in their theme.</summary>
    public static void ApplyCachedForStartup()
    {
        // Raises no Applied event and sets no user, so a later Commit before Load writes only
        // last.json.
        Current = Read(CacheFile) ?? new AppPrefsData();
        ThemeApply?.Invoke(Current);
    }

    private static void Apply(bool relayout)
    {
        ThemeApply?.Invoke(Current);
        Applied?.Invoke(relayout);
    }

    private static void SetStatus(string text)
    {
        StatusText = text;
        StatusChanged?.Invoke();
    }

    /// <summary>A prefs file; null when missing or broken.</summary>
    private static AppPrefsData? Read(string path)
    {
        try
        {
            // Reads and writes share one lock, so a read never overlaps a replace in progress.
            lock (_io)
            {
                if (!File.Exists(path)) return null;
                return JsonSerializer.Deserialize<AppPrefsData>(File.ReadAllText(path), Json)?.Fixed();
            }
        }
        catch { return null; }
    }

    /// <summary>The user's file (once loaded) and the start-up cache; the error text or null.</summary>
    private static string? Save()
    {
        try
        {
            if (_uid is long u && _clinic is long c) Write(FileFor(u, c), Current);
            Write(CacheFile, Current);
            return null;
        }
        catch (Exception ex) { return ex.Message; }
    }

    private static void WriteCache()
    {
        try { Write(CacheFile, Current); } catch { }
    }

    private static void Write(string path, AppPrefsData p)
    {
        lock (_io)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(p, Json));
            // Write to a .tmp file and then replace the real one, so an interrupted write leaves
            // the previous file whole. A half-written file would make Read return null and fall
            // back to defaults.
            File.Move(tmp, path, true);
        }
    }
}
