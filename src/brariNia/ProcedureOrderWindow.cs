/*
 * Lets the user build a procedure order for one patient from the service catalog and submit it.
 * The constructor lays out a catalog column and an order column, then starts LoadCatalog, which
 * fills _catalog. RenderCatalog filters _catalog for display, and each row's add button feeds
 * AddToCart. Every cart change rebuilds the order list and the total through RenderCart. Save
 * turns _cart into request items and posts them; a 409 marked needsConsult that also allows an
 * override asks for a reason and repeats the request with it, and on success the optional callback
 * runs before the window closes.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace brariNia;

// <summary>
// პროცედურის / სერვისის დანიშვნა ბაზის კატალოგიდან — პატარა modal (820×640).
// <c>DocApi.Catalog</c> → ჩამოთვლა მარცხნივ (ძიებით); ქარგული მარჯვნივ.
// შენახვაზე: <c>DocApi.CreateProcedureOrder</c>; 409 + needsConsult → გამონაკლისის მიზეზით ხელახლა.
// </summary>
public class ProcedureOrderWindow : Window
{
    /// <summary>
    /// Sent as uid in both the first order request and the override retry.
    /// </summary>
    private readonly long _uid;
    /// <summary>
    /// Invoked only after a 200 response, just before the window closes.
    /// </summary>
    private readonly Action? _onSaved;
    // ქარგული: (სერვისის id — 0 თუ ი/ნ, დასახელება, კატეგორია, მიმდინარე ფასი, რაოდ-ბა).
    private readonly List<(long catalogId, string name, string category, double price, double qty)> _cart = new();
    private StackPanel _catList;
    private StackPanel _cartList;
    private TextBlock _totalT;
    private TextBox _note;
    /// <summary>
    /// Replaced as a whole on each successful load; entries with no numeric id carry 0 here.
    /// </summary>
    private List<(long id, string name, string category, double price)> _catalog = new();

    public ProcedureOrderWindow(long uid, string patientName, Action? onSaved = null)
    {
        _uid = uid;
        _onSaved = onSaved;

        Title = "პროცედურის დანიშვნა — " + Ui.CleanName(patientName);
        Width = 820; Height = 640; Background = Ui.BG; FontFamily = Ui.F_SANS;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var grid = new Grid { Margin = new Thickness(0) };
        // The 1.25 : 1 star split gives the catalog column about 56% of the width.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.25, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });

        // ── მარცხენა: კატალოგი ──
        var left = new DockPanel { Margin = new Thickness(18, 16, 9, 16) };
        var lt = new TextBlock { Text = "სერვისების კატალოგი", FontFamily = Ui.F_DISP, FontSize = 16,
            FontWeight = FontWeights.Bold, Foreground = Ui.INK, Margin = new Thickness(2, 0, 0, 10) };
        DockPanel.SetDock(lt, Dock.Top); left.Children.Add(lt);
        // Every query change re-filters the full _catalog from scratch, so clearing the box
        // restores the whole list.
        var search = Ui.SearchBox("ძებნა — დასახელება/კოდი", q => OnSearch(q), out _);
        DockPanel.SetDock(search, Dock.Top); left.Children.Add(search);
        // The loading block stays until LoadCatalog clears the list and replaces it with rows or
        // an error.
        _catList = new StackPanel(); _catList.Children.Add(Ui.LoadingBlock());
        var cScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _catList };
        left.Children.Add(cScroll);
        Grid.SetColumn(left, 0); grid.Children.Add(left);

        // ── მარჯვენა: ქარგული ──
        var right = new DockPanel { Margin = new Thickness(9, 16, 18, 16) };
        var rt = new TextBlock { Text = "დანიშვნა", FontFamily = Ui.F_DISP, FontSize = 16,
            FontWeight = FontWeights.Bold, Foreground = Ui.INK, Margin = new Thickness(2, 0, 0, 10) };
        DockPanel.SetDock(rt, Dock.Top); right.Children.Add(rt);

        var bottom = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        // Tag holds the hint text that Save compares against, to tell an untouched box from a real
        // note.
        _note = new TextBox { FontSize = 12.5, Foreground = Ui.INK, Background = Ui.SURF, BorderBrush = Ui.LINE2, BorderThickness = new Thickness(1),
            Padding = new Thickness(9, 7, 9, 7), FontFamily = Ui.F_SANS, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            MinHeight = 44, Tag = "შენიშვნა (არასავ.)" };
        bottom.Children.Add(new TextBlock { Text = "შენიშვნა", FontSize = 11.5, Foreground = Ui.INK3, Margin = new Thickness(2, 0, 0, 4) });
        bottom.Children.Add(_note);
        var totalRow = new Grid { Margin = new Thickness(0, 12, 0, 10) };
        totalRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        totalRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        totalRow.Children.Add(new TextBlock { Text = "ჯამი", FontSize = 14, Foreground = Ui.INK2, VerticalAlignment = VerticalAlignment.Center });
        _totalT = new TextBlock { Text = "0.00 ₾", FontFamily = Ui.F_DISP, FontSize = 20, FontWeight = FontWeights.Bold, Foreground = Ui.INK, HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetColumn(_totalT, 1); totalRow.Children.Add(_totalT);
        bottom.Children.Add(totalRow);
        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        actions.Children.Add(Ui.SmallButton("დახურვა", false, Close));
        actions.Children.Add(Ui.PrimaryButton("დანიშვნა", () => Save()));
        bottom.Children.Add(actions);
        // The bottom panel is docked and added before the cart scroller, so the scroller, as the
        // DockPanel's last child, fills the height left between the title and the bottom panel.
        DockPanel.SetDock(bottom, Dock.Bottom); right.Children.Add(bottom);

        _cartList = new StackPanel();
        var cw = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _cartList };
        right.Children.Add(cw);
        Grid.SetColumn(right, 1); grid.Children.Add(right);

        Content = new Border { Background = Ui.SURF, Child = grid };
        // Runs before any data arrives, so the empty state and a 0.00 total show at once.
        RenderCart();
        // The task is discarded, so the constructor returns right away and the catalog appears
        // whenever the request completes.
        _ = LoadCatalog();
    }

    private async Task LoadCatalog()
    {
        var (status, data) = await DocApi.Catalog();
        _catList.Children.Clear();
        // The error block's retry calls LoadCatalog again, which clears the list before repeating
        // the request.
        if (status != 200 || data == null || data.Value.ValueKind != JsonValueKind.Array) { _catList.Children.Add(Ui.ErrorBlock(status == 0 ? "სერვერთან კავშირი ვერ დამყარდა." : "კატალოგი ვერ ჩაიტვირთა.", () => _ = LoadCatalog())); return; }
        _catalog = new List<(long, string, string, double)>();
        foreach (var c in data.Value.EnumerateArray())
        {
            // A missing or non-numeric id becomes 0, and Save later sends that as a null
            // catalogServiceId.
            long id = c.TryGetProperty("id", out var ci) && ci.ValueKind == JsonValueKind.Number ? ci.GetInt64() : 0;
            string name = c.TryGetProperty("name", out var cn) ? cn.GetString() ?? "" : "";
            string cat = c.TryGetProperty("category", out var ck) ? ck.GetString() ?? "" : "";
            double price = c.TryGetProperty("price", out var cp) && cp.ValueKind == JsonValueKind.Number ? cp.GetDouble() : 0;
            // Entries without a name are dropped, so they never reach the search or the cart.
            if (name != "") _catalog.Add((id, name, cat, price));
        }
        RenderCatalog("");
    }

    private void OnSearch(string q) => RenderCatalog(q);

    private void RenderCatalog(string q)
    {
        _catList.Children.Clear();
        // Matching is a case-insensitive substring test on the name and category joined by a
        // space; for example name "Blood test" with category "Lab" becomes "blood test lab", so
        // the query "LAB" matches.
        var list = string.IsNullOrWhiteSpace(q)
            ? _catalog
            : _catalog.Where(x => (x.name + " " + x.category).ToLowerInvariant().Contains(q.ToLowerInvariant())).ToList();
        if (list.Count == 0) { _catList.Children.Add(Ui.EmptyState("სერვისი ვერ მოიძებნა.", 0xF07A)); return; }
        // At most the first 200 matches get rows; narrowing the query reaches the rest.
        foreach (var it in list.Take(200))
        {
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            info.Children.Add(new TextBlock { Text = it.name, FontSize = 12.5, Foreground = Ui.INK, FontWeight = FontWeights.Medium, TextWrapping = TextWrapping.Wrap });
            info.Children.Add(new TextBlock { Text = (it.category != "" ? it.category + "  ·  " : "") + it.price.ToString("0.00") + " ₾", FontSize = 11, Foreground = Ui.INK3 });
            Grid.SetColumn(info, 0); row.Children.Add(info);
            var add = Ui.IconButton(0xF067, "", true, () => AddToCart(it));
            add.VerticalAlignment = VerticalAlignment.Center; add.Margin = new Thickness(6, 0, 0, 0);
            Grid.SetColumn(add, 1); row.Children.Add(add);
            var container = new Border { Background = Ui.SURF, BorderBrush = Ui.LINE, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(9), Padding = new Thickness(12, 8, 10, 8), Margin = new Thickness(0, 0, 0, 6), Child = row };
            _catList.Children.Add(container);
        }
    }

    private void AddToCart((long id, string name, string category, double price) it)
    {
        // A duplicate is the same id and the same name, so adding one catalog entry twice raises
        // its qty to 2 instead of adding a second row. Entries with id 0 merge only when their
        // names are equal.
        int dup = _cart.FindIndex(x => x.catalogId == it.id && x.name == it.name);
        if (dup >= 0) { var c = _cart[dup]; _cart[dup] = (c.catalogId, c.name, c.category, c.price, c.qty + 1); }
        else _cart.Add((it.id, it.name, it.category, it.price, 1));
        RenderCart();
    }

    private void RenderCart()
    {
        _cartList.Children.Clear();
        // The loop below would not run for an empty cart, so the total is reset here explicitly.
        if (_cart.Count == 0) { _cartList.Children.Add(Ui.EmptyState("აირჩიე სერვისები მარცხნიდან.", 0xF0CA)); _totalT.Text = "0.00 ₾"; return; }
        double total = 0;
        for (int i = 0; i < _cart.Count; i++)
        {
            // The handlers capture idx and read _cart[idx] only when clicked. Each handler ends by
            // rebuilding every row, so after a removal all handlers carry fresh indices.
            int idx = i;
            var it = _cart[idx];
            // Example: price 25 and qty 3 add 75 to the total, and the row reads "75.00 ₾  (25 ×
            // 3)".
            total += it.price * it.qty;
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            info.Children.Add(new TextBlock { Text = it.name, FontSize = 12.5, Foreground = Ui.INK, FontWeight = FontWeights.Medium, TextWrapping = TextWrapping.Wrap });
            info.Children.Add(new TextBlock { Text = (it.price * it.qty).ToString("0.00") + " ₾  (" + it.price.ToString("0.##") + " × " + it.qty.ToString("0.##") + ")", FontSize = 11, Foreground = Ui.INK3 });
            Grid.SetColumn(info, 0); row.Children.Add(info);
            var ctrl = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // The minus step stops at 1 and skips the re-render at that floor; the ✕ button is the
            // only way to drop a line.
            ctrl.Children.Add(StepBtn("−", () => { var x = _cart[idx]; if (x.qty > 1) { _cart[idx] = (x.catalogId, x.name, x.category, x.price, x.qty - 1); RenderCart(); } }));
            ctrl.Children.Add(new TextBlock { Text = it.qty.ToString("0.##"), FontSize = 13, Foreground = Ui.INK, VerticalAlignment = VerticalAlignment.Center, MinWidth = 22, TextAlignment = TextAlignment.Center });
            ctrl.Children.Add(StepBtn("+", () => { var x = _cart[idx]; _cart[idx] = (x.catalogId, x.name, x.category, x.price, x.qty + 1); RenderCart(); }));
            ctrl.Children.Add(StepBtn("✕", () => { _cart.RemoveAt(idx); RenderCart(); }));
            Grid.SetColumn(ctrl, 1); row.Children.Add(ctrl);
            var container = new Border { Background = Ui.SURF, BorderBrush = Ui.LINE, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(9), Padding = new Thickness(12, 8, 10, 8), Margin = new Thickness(0, 0, 0, 6), Child = row };
            _cartList.Children.Add(container);
        }
        _totalT.Text = total.ToString("0.00") + " ₾";
    }

    private static Border StepBtn(string t, Action click)
    {
        var b = new Border { Width = 26, Height = 26, CornerRadius = new CornerRadius(7), Background = Ui.SURF2, Margin = new Thickness(3, 0, 0, 0), Cursor = System.Windows.Input.Cursors.Hand, VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = t, FontSize = 13, Foreground = Ui.INK2, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
        // Marking the event handled keeps the click from bubbling to enclosing elements after the
        // action runs.
        b.MouseLeftButtonUp += (_, e) => { e.Handled = true; click(); };
        return b;
    }

    /// <summary>
    /// Set from the first send until the final response arrives or the user cancels the reason
    /// prompt.
    /// </summary>
    private bool _saving;
    private async void Save()
    {
        if (_cart.Count == 0) { System.Windows.MessageBox.Show("აირჩიე მინიმუმ ერთი სერვისი.", "დანიშვნა", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        // A catalogId of 0 goes out as a null catalogServiceId, while name, category and price are
        // still sent.
        var items = _cart.Select(x => new
        {
            catalogServiceId = x.catalogId > 0 ? (long?)x.catalogId : null,
            name = x.name,
            category = x.category,
            qty = x.qty,
            unitPrice = x.price
        }).ToList();
        // The text counts as an untouched hint only when the foreground is the very Ui.INK3 brush
        // instance and the text equals Tag; in every other case the trimmed text is sent.
        string note = ReferenceEquals(_note.Foreground, Ui.INK3) && _note.Text == (string)_note.Tag ? "" : _note.Text.Trim();
        if (_saving) return;   // the first click's order is still being sent
        _saving = true;
        var (s, d) = await DocApi.CreateProcedureOrder(new
        {
            uid = _uid,
            note,
            items
        });
        // Only a 409 whose body has needsConsult set to true enters this branch; any other 409
        // falls through to the generic error message below.
        if (s == 409 && d != null && d.Value.ValueKind == JsonValueKind.Object
            && d.Value.TryGetProperty("needsConsult", out var nc) && nc.ValueKind == JsonValueKind.True)
        {
            string em = d.Value.TryGetProperty("error", out var em2) ? em2.GetString() ?? "" : "";
            bool canOv = d.Value.TryGetProperty("canOverride", out var co) && co.ValueKind == JsonValueKind.True;
            // Without canOverride the server message is shown and the flag is cleared, so the user
            // can edit the order and try again.
            if (!canOv) { _saving = false; System.Windows.MessageBox.Show(em, "დანიშვნა", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            // A null answer from the prompt counts as a cancel. Any text is sent as
            // doctorOverrideReason on a second request with the same note and items.
            string? reason = GalveLix.ReasonPrompt.Ask("კონსულტაციის გარეშე დანიშვნა",
                em + "\n\nგამონაკლისის მიზეზი ჩაიწერება ქმედებების ჟურნალში.", "დანიშვნა", "გამონაკლისი");
            if (reason == null) { _saving = false; return; }
            (s, d) = await DocApi.CreateProcedureOrder(new
            {
                uid = _uid,
                note,
                items,
                doctorOverrideReason = reason
            });
        }
        // Cleared before the outcome is reported, so a failed send leaves the button usable.
        _saving = false;
        // Status 0 shows the connection message. Otherwise the server's error text is shown, or a
        // fixed fallback when ErrText finds none.
        if (s == 200) { _onSaved?.Invoke(); Close(); }
        else System.Windows.MessageBox.Show(s == 0 ? "სერვერთან კავშირი ვერ დამყარდა." : ErrText(d) ?? "დანიშვნა ვერ შეიქმნა.", "დანიშვნა", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// Returns null when there is no body, the body is not an object, or error is missing, not a
    /// string, or blank, letting the caller substitute its own text.
    /// </summary>
    private static string? ErrText(JsonElement? j)
    {
        if (j.HasValue && j.Value.ValueKind == JsonValueKind.Object && j.Value.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String)
        { var s = e.GetString(); return string.IsNullOrWhiteSpace(s) ? null : s; }
        return null;
    }
}
