/*
 * Builds the doctor's main window: a left side menu of module entries over a background image, and
 * a scrollable content host on the right. The constructor assembles the whole visual tree, then
 * calls InitAppearance, which subscribes ApplyAppearance to AppPrefs.Applied. ApplyAppearance
 * re-applies theme brushes, scale and the menu's fold state. FoldMenu works from shared state
 * filled while the menu is built: _menuText holds labels that folding hides, and bottom-docked
 * children of _side are hidden alongside them. The remaining fields and SQL fragments are per-page
 * state used by the pages that Navigate opens.
 */
using GalveLix;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace brariNia;

/// <summary>ექიმის სამუშაო-ადგილის აპი — მენიუ მხოლოდ მისი მოდულები (myday, schedule, patients, myactivity, docs, tech).</summary>
public partial class DocMainWindow : Window
{
    private GalveLix.AppearanceHost _look;
    Grid _root; ColumnDefinition _sideCol;
    Border _sideBorder, _sideOverlay; Image _sideBg; DockPanel _side;
    Border _foldBtn; TextBlock _foldIcon; bool _folded;   // ჩაკეცვის ღილაკი (არასტანდარტული მენიუ) და ჩაკეცილია თუ არა მენიუ
    /// <summary>
    /// Filled while the menu is built: the brand text, the fold button's label and each nav label;
    /// FoldMenu toggles all of them together.
    /// </summary>
    readonly List<FrameworkElement> _menuText = new();   // ჩაკეცილ მენიუში დამალული წარწერები
    private void InitAppearance()
    {
        // _root is assigned in the constructor before this call, so the guard only stops early
        // use.
        if (_root == null) return;
        _look = new AppearanceHost(this, _root, 1);
        AppPrefs.Applied += ApplyAppearance;
        // AppPrefs.Applied is static, so the handler is detached on Closed; otherwise the closed
        // window would stay referenced and keep being restyled.
        Closed += (_, __) => AppPrefs.Applied -= ApplyAppearance;
        // The subscription comes first, so if loading raises Applied, this window already handles
        // it.
        AppPrefs.Load(Auth.Uid, Auth.ClinicId);
    }
    void ApplyAppearance(bool relayout)
    {
        // Applied may be raised off the UI thread; in that case the call re-posts itself to the
        // dispatcher and returns without touching any controls.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(() => ApplyAppearance(relayout))); return; }
        _look?.Update();
        if (_sideOverlay != null) _sideOverlay.Background = AppearanceHost.NavOverlay();
        if (_sideBg != null) AppearanceHost.NavImage(_sideBg);
        double s = Theme.MenuScale;
        // FoldMenu is re-run with the current state so a changed StandardMenu setting or MenuScale
        // resizes the column immediately.
        if (_sideCol != null) FoldMenu(_folded);
        // A scale within 0.001 of 1 removes the transform entirely, rather than applying an
        // identity transform.
        if (_side != null) _side.LayoutTransform = Math.Abs(s - 1) < 0.001 ? null : new ScaleTransform(s, s);
        // Re-navigating rebuilds the current page with new settings; it is skipped before load,
        // before any page is shown, and while _vfRecordId is positive.
        if (relayout && IsLoaded && !string.IsNullOrEmpty(_cur) && _vfRecordId <= 0) Navigate(_cur);
    }
    /// <summary>გვერდითი მენიუ ჩაკეცილი (მხოლოდ იქონები) ან სრული; სტანდარტული მენიუ ყოველთვის სრულია, ჩაკეცვის ღილაკის გარეშე.</summary>
    void FoldMenu(bool fold)
    {
        // A standard menu overrides the request: it is never folded and its fold button is
        // collapsed.
        bool std = AppPrefs.Current.Layout.StandardMenu;
        _folded = fold && !std;
        _foldBtn.Visibility = std ? Visibility.Collapsed : Visibility.Visible;
        _foldIcon.Text = ((char)(_folded ? 59244 : 59243)).ToString();
        // Width scales with the menu scale, for example 76 × 1.25 = 95 when folded or 232 × 1.25 =
        // 290 when open.
        _sideCol.Width = new GridLength((_folded ? 76 : 232) * Theme.MenuScale);
        var vis = _folded ? Visibility.Collapsed : Visibility.Visible;
        foreach (var t in _menuText)
        {
            t.Visibility = vis;
            // Only nav labels match this pattern, a TextBlock inside a Grid inside a Border. The
            // brand text is a StackPanel and the fold label sits in a StackPanel, so only nav
            // items get a tooltip showing the hidden label when folded.
            if (t is TextBlock { Parent: Grid { Parent: Border item } } label) item.ToolTip = _folded ? label.Text : null;
        }
        foreach (UIElement c in _side.Children)
            if (DockPanel.GetDock(c) == Dock.Bottom && c != _foldBtn) c.Visibility = vis;   // მომხმარებლის პანელი და მისი ხაზი
    }

    readonly Border Host = new() { Background = Ui.BG };
    private readonly ScrollViewer HostScroll;

    /// <summary>
    /// Keyed by module key, and filled only for entries that pass the module filter in the
    /// constructor.
    /// </summary>
    readonly Dictionary<string, Border> _navItems = new();
    /// <summary>
    /// Empty until the first navigation; the hover handlers compare against it so the selected
    /// item's background is not overwritten.
    /// </summary>
    string _cur = "";
    // მენიუდან სხვა კლინიკაზე გადართვა
    (long Id, string Name)[] _otherClinics = Array.Empty<(long, string)>();

    int _maTab;
    StackPanel? _maList;
    ContentControl? _mdTableHost;

    int _schedSelDow = -1;

    Action? _vfSignAction;
    TextBox? _patSearchBox;
    ContentControl? _mdCloseHost;
    bool _dcExitConfirmed;
    int _dqTab;
    bool _dqQm;
    StackPanel? _dqList;
    ContentControl? _mdTlHost;
    TextBlock? _mdClockTime, _mdClockDate;
    DispatcherTimer? _mdTimer, _mdClockTimer;
    int _mdGen;
    int _mdTab;
    List<JsonElement>? _mdItems;
    Border? _mdTabDay, _mdTabDone, _mdTabBook;
    TextBlock? _mdDateLbl;
    Border? _mdTodayBtn, _mdFreeBtn;
    TextBlock? _mdFreeTxt;
    bool _mdFree;
    bool _mdRecCalled;
    DateTime _mdDate = DateTime.Today;
    bool _mdFirstLoad = true;
    string _mdQuery = "";
    readonly Dictionary<int, UIElement> _mdCache = new();
    string _mdSig = "";
    int _psGen;
    bool _patGrid;
    long _docUid;
    StackPanel? _patResults;
    bool _patMineOnly = true;
    long _pcUid;
    string _pcName = "";
    string _pcTab = "history";
    StackPanel? _pcContent;
    WrapPanel? _pcTabBar;
    int[] _pcCnt = new int[6];
    bool _docsGrid;
    readonly Dictionary<string, UIElement> _pcCache = new();
    long _pcCacheUid;
    /// <summary>
    /// SQL predicate selecting rows by category, by a fixed set of doc_type values, or by the poa_
    /// and birth_ doc_type prefixes; COALESCE makes a null category compare as empty.
    /// </summary>
    const string PC_FILES_PRED = "(COALESCE(category,'') IN ('ფაილი','ატვირთული') OR doc_type IN ('id_front','id_back','passport','signature') OR doc_type LIKE 'poa_%' OR doc_type LIKE 'birth_%')";
    int _schedWeekOffset;
    string _schedFilter = "all";
    ContentControl? _mdTaskHost;
    DateTime _mdTasksAt = DateTime.MinValue;

    long _vfRecordId;
    long _vfPatientUid;
    string _vfCaseType = "";
    string _vfPatName = "";
    bool _vfSigned;
    bool _vfDirty;
    bool _vfSaving;
    long _vfEditSignedId;
    bool _vfEditingSigned;
    DispatcherTimer? _vfTimer;
    DispatcherTimer? _vfLocalTimer;
    TextBox? _fComplaints, _fAnamnesis, _fObjective, _fConclusion, _fRecommendation;
    TextBox? _fBp, _fPulse, _fTemp, _fWeight, _fHeight, _fResp;
    TextBox? _fCourse, _fComplication, _fComorbidity, _fTreatment, _fExams, _fOutcome;
    TextBlock? _vfSaveInd;
    Border? _vfSavePill;
    StackPanel? _vfDxList;
    readonly List<(string Code, string Name, bool Primary)> _vfDx = new();
    string _vfEhrStatus = "";
    string _vfEhrError = "";
    StackPanel? _vfRxList;
    readonly List<(long, string, string, string, string, string, string, string, string, long)> _vfRxMoh = new();
    readonly Dictionary<TextBox, long> _vfRxPid = new();
    readonly Dictionary<TextBox, TextBox> _vfRxQty = new();
    readonly Dictionary<TextBox, TextBox> _vfRxDose = new();
    readonly Dictionary<TextBox, TextBlock> _vfRxUnid = new();
    readonly Dictionary<TextBox, TextBlock> _vfRxInfo = new();
    readonly Dictionary<TextBox, Border> _vfRxWrap = new();
    readonly Dictionary<TextBox, Action> _vfRxPaint = new();
    readonly Dictionary<TextBox, long> _vfRxId = new();
    readonly Dictionary<TextBox, string> _vfRxSched = new();
    const string VfCardType = "iv200_1a";
    const string VfCardTitle = "ამბულატორიული პაციენტის სამედიცინო ბარათი (IV-200/ა)";
    const string VfCardCat = "ბარათი";
    Action? _vfExamRecheck;
    const string VfTplType = "visit";
    Action? _vfRestyleCase;
    /// <summary>
    /// SQL expression giving a day key: a created value shaped DD/MM/YYYY… is rebuilt from
    /// substrings as YYYY-MM-DD, and any other value has underscores replaced by spaces and is cut
    /// to its first 10 characters.
    /// </summary>
    const string MV_DAY = "(CASE WHEN v.created LIKE '__/__/____%' THEN substr(v.created,7,4)||'-'||substr(v.created,4,2)||'-'||substr(v.created,1,2) ELSE substr(replace(COALESCE(v.created,''),'_',' '),1,10) END)";
    /// <summary>
    /// Matches the form number with either a hyphen or an en dash, or by the Georgian title text.
    /// </summary>
    const string EXAM_FORM_SQL = "(f.name LIKE '%200-5%' OR f.name LIKE '%200–5%' OR f.name LIKE '%გასინჯვის ფურცელ%')";
    int _pcExamCnt, _pcCardCnt;
    /// <summary>
    /// Built at compile time from EXAM_FORM_SQL: keeps forms with a real name that are neither the
    /// generic file entry nor an exam form; a null name becomes empty and is excluded.
    /// </summary>
    const string ETK_FORMS_SQL = "(COALESCE(f.name,'') NOT IN ('','ფაილი') AND NOT " + EXAM_FORM_SQL + ")";
    const string ETK_DOC_MARK = "__etk_form";
    const string MED_CONSENT_FORM = "პაციენტის წერილობითი ინფორმირებული თანხმობა სამედიცინო მომსახურების გაწევაზე ფორმა N IV-200-8/ა";
    const string DATA_CONSENT_FORM = "თანხმობა პერსონალური მონაცემების დამუშავების თაობაზე";

    public DocMainWindow()
    {
        // The clinic name is appended only when it is not blank.
        Title = "brariNia — ექიმის სამუშაო ადგილი" + (string.IsNullOrWhiteSpace(Auth.ClinicName) ? "" : " · " + Auth.ClinicName);
        Width = 1360; Height = 860;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Ui.BG;
        FontFamily = Ui.F_SANS;
        MinWidth = 1050; MinHeight = 640;
        // The window opens maximized; the width and height above are the restore size.
        WindowState = WindowState.Maximized;
        // A missing icon resource is ignored and the window keeps the default icon.
        try { Icon = new BitmapImage(new Uri("pack://application:,,,/brarinia-logo.png")); } catch { }

        Grid root = new();
        _root = root;
        // Starts at the unfolded width that FoldMenu uses at scale 1.
        _sideCol = new ColumnDefinition { Width = new GridLength(232) };
        root.ColumnDefinitions.Add(_sideCol);
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        DockPanel side = new() { Margin = new Thickness(14, 16, 10, 14) };
        Border sideBorder = new() { Background = Theme.NAVBG, BorderBrush = Theme.NAVLINE, BorderThickness = new Thickness(0, 0, 1, 0), ClipToBounds = true };
        _sideBorder = sideBorder;
        Grid sideGrid = new();
        try
        {
            // The bundled image is shown first, and the server image replaces it once downloaded;
            // if creating the bundled image throws, _sideBg stays null and ApplyAppearance skips
            // it.
            Image bg = new()
            {
                Name = "SideBg",
                Source = new BitmapImage(new Uri("pack://application:,,,/nav-doctor.png")),
                Stretch = Stretch.UniformToFill,
                Opacity = 0.28,
                Effect = new BlurEffect { Radius = 7, KernelType = KernelType.Gaussian }
            };
            RenderOptions.SetBitmapScalingMode(bg, BitmapScalingMode.HighQuality);
            sideGrid.Children.Add(bg);
            _sideBg = bg;
            // The continuation runs on a pool thread (TaskScheduler.Default), so the Source swap
            // is marshalled back through bg.Dispatcher.
            ApiClient.NavBackground("doctor").ContinueWith((Task<byte[]> t) =>
            {
                byte[] bytes = t.Result;
                // Payloads under 100 bytes are treated as no custom background, and the bundled
                // image is kept.
                if (bytes == null || bytes.Length < 100) return;
                bg.Dispatcher.Invoke(new Action(() =>
                {
                    try
                    {
                        BitmapImage img = new();
                        img.BeginInit();
                        // OnLoad decodes the whole stream during EndInit, and Freeze makes the
                        // bitmap read-only; a decode failure is swallowed and the previous source
                        // stays.
                        img.CacheOption = BitmapCacheOption.OnLoad;
                        img.StreamSource = new MemoryStream(bytes);
                        img.EndInit();
                        img.Freeze();
                        bg.Source = img;
                    }
                    catch { }
                }));
            }, TaskScheduler.Default);
        }
        catch { }
        Border overlay = new() { Background = AppearanceHost.NavOverlay() };
        _sideOverlay = overlay;
        // Z-order is image, then tint overlay, then the menu panel on top.
        sideGrid.Children.Add(overlay);
        sideGrid.Children.Add(side);
        sideBorder.Child = sideGrid;
        Grid.SetColumn(sideBorder, 0);
        root.Children.Add(sideBorder);

        StackPanel brand = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(4, 4, 4, 14) };
        Border logo = new() { Background = Ui.ACC, CornerRadius = new CornerRadius(11), Width = 40, Height = 40, Margin = new Thickness(0, 0, 11, 0), ClipToBounds = true };
        logo.Child = new TextBlock { Text = "i", Foreground = Ui.WHITE, FontFamily = Ui.F_DISP, FontSize = 23, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        SetApiImage(logo, ApiClient.ClinicLogo);
        StackPanel brandText = new() { VerticalAlignment = VerticalAlignment.Center };
        brandText.Children.Add(new TextBlock { Text = string.IsNullOrWhiteSpace(Auth.ClinicName) ? "valmeRex" : Auth.ClinicName, FontFamily = Ui.F_DISP, FontSize = 17, FontWeight = FontWeights.Bold, Foreground = Theme.NAVINK, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 150 });
        brandText.Children.Add(new TextBlock { Text = "ექიმის კაბინეტი", FontSize = 10.5, Foreground = Theme.NAVINK3 });
        brand.Children.Add(logo);
        brand.Children.Add(brandText);
        // Folding hides the clinic name and subtitle, which leaves only the logo.
        _menuText.Add(brandText);
        DockPanel.SetDock(brand, Dock.Top);
        side.Children.Add(brand);

        Border topLine = new() { Height = 1, Background = Theme.NAVLINE, Margin = new Thickness(2, 0, 2, 10) };
        DockPanel.SetDock(topLine, Dock.Top);
        side.Children.Add(topLine);

        Border avatar = UserAvatar();
        // Each NavAction takes a glyph code, a short label, a tooltip, a handler and a name.
        List<NavAction> acts = new();
        if (ApiClient.CanSwitchUser)
            acts.Add(new NavAction(62306, "გადართვა", "სხვა ექიმზე გადართვა" + (ApiClient.SuperName.Length > 0 ? " (" + ApiClient.SuperName + ")" : ""), SwitchUser, "mnSwitchUser"));
        // Password change is offered only when not impersonating.
        if (!ApiClient.Impersonating)
            acts.Add(new NavAction(61572, "პაროლი", "valmeRex-ის პაროლის შეცვლა", () => new ChangePasswordWindow(null, false) { Owner = this }.ShowDialog(), "btnChangePassword"));
        acts.Add(new NavAction(62146, "e-რეცეპტი", "სახელმწიფო სისტემის (e-რეცეპტის) პაროლი", () => new ErxCredsWindow { Owner = this }.ShowDialog(), "btnPasswords"));
        acts.Add(new NavAction(61918, "მორგება", "აპის მორგება — თემა, შრიფტის ზომა, ფერები, ფონი", () => AppearanceWindow.Open(this), "btnAppearance"));
        Border user = NavUserPanel.Build(avatar, string.IsNullOrWhiteSpace(Auth.FullName) ? "ექიმი" : Auth.FullName, "ექიმი  ·  v" + Updater.CurrentVersion, acts,
            new NavAction(62197, "გასვლა", "ანგარიშიდან გასვლა", DocLogout, "btnLogout"));
        user.Margin = new Thickness(4, 10, 4, 0);
        // Bottom-docked children stack upward in the order they are added: this user panel is
        // lowest, then bottomLine, then the fold button above it.
        DockPanel.SetDock(user, Dock.Bottom);
        side.Children.Add(user);

        Loaded += async (_, __) =>
        {
            // While impersonating, clinic switching is never offered, and the panel built above
            // stays.
            if (ApiClient.Impersonating) return;
            var clinics = await ApiClient.MyClinics();
            if (clinics.Length == 0) return;
            _otherClinics = clinics;
            // The list is copied, so the original acts list is left unchanged when the clinic
            // action is put first.
            List<NavAction> clinicActs = new(acts);
            clinicActs.Insert(0, new NavAction(61688, "კლინიკა", "კლინიკის შეცვლა — " + string.Join(", ", Array.ConvertAll(clinics, x => x.Item2)), SwitchClinic, "mnSwitchClinic"));
            Border panel = NavUserPanel.Build(UserAvatar(), string.IsNullOrWhiteSpace(Auth.FullName) ? "ექიმი" : Auth.FullName, "ექიმი  ·  v" + Updater.CurrentVersion, clinicActs,
                new NavAction(62197, "გასვლა", "ანგარიშიდან გასვლა", DocLogout, "btnLogout"));
            panel.Margin = user.Margin;
            // Visibility is copied so that, if the menu was already folded, the replacement panel
            // stays hidden.
            panel.Visibility = user.Visibility;
            DockPanel.SetDock(panel, Dock.Bottom);
            // Swapping at the same index keeps the bottom dock order; if the old panel is no
            // longer a child, nothing is replaced.
            int idx = side.Children.IndexOf(user);
            if (idx >= 0)
            {
                side.Children.RemoveAt(idx);
                side.Children.Insert(idx, panel);
            }
        };

        Border bottomLine = new() { Height = 1, Background = Theme.NAVLINE, Margin = new Thickness(2, 10, 2, 0) };
        DockPanel.SetDock(bottomLine, Dock.Bottom);
        side.Children.Add(bottomLine);

        Border fold = new() { CornerRadius = new CornerRadius(10), Padding = new Thickness(13, 9, 13, 9), Margin = new Thickness(0, 8, 0, 0), Cursor = Cursors.Hand, ToolTip = "მენიუს ჩაკეცვა / გაშლა" };
        TextBlock foldIcon = new() { FontFamily = Ui.MDL2, FontSize = 16, Foreground = Theme.NAVINK2, Width = 26, VerticalAlignment = VerticalAlignment.Center };
        TextBlock foldText = new() { Text = "ჩაკეცვა", FontFamily = Theme.Accent, FontSize = 13, Foreground = Theme.NAVINK2, VerticalAlignment = VerticalAlignment.Center };
        fold.Child = new StackPanel { Orientation = Orientation.Horizontal, Children = { foldIcon, foldText } };
        fold.MouseEnter += (s, e) => fold.Background = Theme.NAVHOVER;
        fold.MouseLeave += (s, e) => fold.Background = Brushes.Transparent;
        // The icon text is set only in FoldMenu, which also flips _folded and the column width.
        fold.MouseLeftButtonUp += (s, e) => FoldMenu(!_folded);
        DockPanel.SetDock(fold, Dock.Bottom);
        side.Children.Add(fold);
        _foldBtn = fold; _foldIcon = foldIcon;
        _menuText.Add(foldText);

        StackPanel nav = new();
        // Each tuple is key, label and icon glyph; a key is the value passed to Navigate.
        foreach (var (key, label, glyph) in new (string, string, int)[]
        {
            ("myday", "მთავარი", 59407),
            ("schedule", "განრიგი", 59271),
            ("patients", "პაციენტები", 59158),
            ("myactivity", "ჩემი საქმიანობა", 59420),
            ("docs", "დოკუმენტები", 59557),
            ("tech", "ტექნიკური", 59663)
        })
        {
            // "tech" requires an admin session. "myactivity" and "docs" always show, and the
            // others show when Modules is null or contains the key. With Modules = {"patients"},
            // the menu shows patients, myactivity and docs, plus tech for admins.
            if (key == "tech")
            {
                if (!Auth.AdminSession) continue;
            }
            else if (key != "myactivity" && key != "docs" && Auth.Modules != null && !Auth.Modules.Contains(key)) continue;

            Border item = new() { CornerRadius = new CornerRadius(10), Padding = new Thickness(13, 11, 13, 11), Margin = new Thickness(0, 0, 0, 4), Cursor = Cursors.Hand };
            Grid row = new();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            TextBlock icon = new() { Text = ((char)glyph).ToString(), FontFamily = Ui.MDL2, FontSize = 18, Foreground = Theme.NAVINK2, Width = 26, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(icon, 0);
            row.Children.Add(icon);
            TextBlock text = new() { Text = label, FontFamily = Theme.Accent, FontSize = 15, Foreground = Theme.NAVINK2, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(text, 1);
            row.Children.Add(text);
            _menuText.Add(text);
            item.Child = row;
            string k = key;
            item.MouseLeftButtonUp += (s, e) => Navigate(k);
            // Hover highlighting skips the current item so its selected background survives mouse
            // movement.
            item.MouseEnter += (s, e) => { if (_cur != k) item.Background = Theme.NAVHOVER; };
            item.MouseLeave += (s, e) => { if (_cur != k) item.Background = Brushes.Transparent; };
            _navItems[key] = item;
            nav.Children.Add(item);
        }
        // Added last and without a dock, so the DockPanel's last child fills the space between the
        // top and bottom blocks.
        side.Children.Add(nav);
        _side = side;

        // Replaces the initializer's background so the window background shows through the content
        // area.
        Host.Background = Brushes.Transparent;
        ScrollViewer scroll = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(26, 22, 26, 10), Background = Brushes.Transparent, Content = Host };
        // The wrapper returned by Ui.SlimScroll, not scroll itself, is what goes into column 1.
        HostScroll = Ui.SlimScroll(scroll);
        Grid.SetColumn(HostScroll, 1);
        root.Children.Add(HostScroll);
        Content = root;

        // Runs after the whole tree exists, because ApplyAppearance reaches _root, _side and the
        // fold controls; the first page is opened only after that.
        InitAppearance();
        PreviewKeyDown += DocKeys;
        Closing += DcOnClosing;
        Navigate("myday");
    }
}
