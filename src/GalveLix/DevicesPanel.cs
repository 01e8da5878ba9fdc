/*
 * Builds this workstation's device-settings screen as a WPF element tree, and shows the editable
 * part only when Auth.AdminSession is set. Build stacks cards for three purpose printers, a
 * per-form printer map, a scanner profile and a list of detected printers. Each control keeps its
 * choice in closure-captured locals and hands back a getter rather than writing settings itself.
 * DeviceConfig's settings properties are assigned only in the save button's handler, which calls
 * every getter, assigns the results and then calls DeviceConfig.Save. The test buttons print or
 * scan with the current on-screen choices, saved or not, and report through message boxes or a
 * preview window.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace GalveLix
{
    /// <summary>ტექნიკური — მიერთებული მოწყობილობების (სამედიცინო პრინტერები, სკანერები) მართვა, ამ სამუშაო ადგილისთვის. მხოლოდ ადმინისტრატორის სესიით.</summary>
    public static class DevicesPanel
    {
        /// <summary>
        /// These brush aliases are read from Theme once, when this class is first initialized, so a
        /// later reassignment of Theme's members is not seen here.
        /// </summary>
        private static readonly Brush BG = Theme.BG;
        private static readonly Brush SURF = Theme.SURF, SURF2 = Theme.SURF2;
        private static readonly Brush INK = Theme.INK, INK2 = Theme.INK2, INK3 = Theme.INK3;
        private static readonly Brush ACC = Theme.ACC, ACCS = Theme.ACCS, ACCSOFT = Theme.ACCSOFT, ACCBORDER = Theme.ACCBORDER;
        private static readonly Brush LINE = Theme.LINE, LINE2 = Theme.LINE2;
        private static readonly Brush OK = Theme.OK, OKSOFT = Theme.OKSOFT;
        private static readonly Brush WARN = Theme.WARN, WARNSOFT = Theme.WARNSOFT;
        private static readonly Brush RED = Theme.DEST;
        private static readonly Brush WHITE = Brushes.White;
        private static readonly Brush PURP = Theme.PURP, PURPSOFT = Theme.PURPSOFT;

        /// <summary>
        /// The comma-separated family list lets WPF fall back to plain Segoe UI when the Semibold
        /// face is not installed.
        /// </summary>
        private static readonly FontFamily F_DISP = new FontFamily("Segoe UI Semibold, Segoe UI");

        /// <summary>
        /// Parses a colour string such as "#1B3A4B" with BrushConverter and returns a new brush on
        /// every call; a string the converter cannot parse throws.
        /// </summary>
        private static SolidColorBrush B(string h) => (SolidColorBrush)new BrushConverter().ConvertFromString(h);
        /// <summary>
        /// At an angle of 90 degrees the gradient runs vertically, from the top colour at the upper
        /// edge to the bottom colour at the lower edge.
        /// </summary>
        private static LinearGradientBrush Grad(string top, string bottom) => new LinearGradientBrush(B(top).Color, B(bottom).Color, 90);
        /// <summary>
        /// Direction 270 casts the shadow straight down below the element, offset by ShadowDepth.
        /// </summary>
        private static DropShadowEffect Shadow(string col, double op, double blur, double dep)
            => new DropShadowEffect { Color = B(col).Color, Opacity = op, BlurRadius = blur, ShadowDepth = dep, Direction = 270 };
        /// <summary>
        /// Returns a new centred icon-font glyph on each call, because a WPF element can have only
        /// one parent and cannot be reused across tiles.
        /// </summary>
        private static TextBlock Ic(int g, double s, Brush c) => new TextBlock
            { Text = Theme.FaGlyph(g), FontFamily = Theme.Fa, FontSize = s, Foreground = c, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

        /// <summary>
        /// The corner radius scales with the tile, so a 44-unit chip gets 44 × 0.26 = 11.44 and a
        /// 38-unit chip about 9.9. gs is the glyph's font size and is independent of the tile size.
        /// </summary>
        private static Border Chip(int glyph, double size, Brush soft, Brush fg, double gs)
        {
            return new Border
            {
                Width = size, Height = size, CornerRadius = new CornerRadius(size * 0.26), Background = soft,
                VerticalAlignment = VerticalAlignment.Top, Child = Ic(glyph, gs, fg)
            };
        }

        /// <summary>
        /// Shared card container that every section body is wrapped in; its 12-unit bottom margin
        /// spaces consecutive cards in the root stack.
        /// </summary>
        private static Border Card(UIElement child) => new Border
        {
            Background = SURF, BorderBrush = LINE, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14),
            Padding = new Thickness(18), Margin = new Thickness(0, 0, 0, 12), Child = child, Effect = Shadow("#1B3A4B", 0.07, 16, 3)
        };

        /// <summary>
        /// Returns a fresh tree on each call. Printer and scanner lists are queried once per call,
        /// so a printer installed later appears only after the panel is built again.
        /// </summary>
        public static UIElement Build()
        {
            var root = new StackPanel { Margin = new Thickness(0) };
            root.Children.Add(Hero());
            // Without an admin session the hero stays visible and only the access notice follows.
            // The method returns before any printer or scanner is queried and before any control
            // that writes settings is created.
            if (!Auth.AdminSession) { root.Children.Add(Denied()); return root; }

            // The same printer list feeds all three purpose combos, the form map and the detected
            // list, so every index lookup below refers to this one snapshot.
            var printers = DeviceConfig.InstalledPrinters();
            var def = DeviceConfig.DefaultPrinter();

            // ── პრინტერები: დანიშნულება → კონკრეტული პრინტერი ──
            root.Children.Add(SectionHead(0xE749, "პრინტერები", "მიანიჭეთ თითოეულ დანიშნულებას კონკრეტული პრინტერი"));

            // The combo is kept here so that both the test lambda and the save handler can read
            // its selection through SelOf when they run.
            var receiptCombo = PrinterCombo(printers, DeviceConfig.ReceiptPrinter);
            // copies is a local captured by the stepper's setter and getter, the test button's
            // lambda and the save handler. Each of them therefore sees the latest stepped value,
            // not the one loaded from DeviceConfig.
            var copies = DeviceConfig.ReceiptCopies;
            var copiesLbl = new TextBlock { Text = copies.ToString(), FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = INK, VerticalAlignment = VerticalAlignment.Center, MinWidth = 20, TextAlignment = TextAlignment.Center };
            // The label is passed in so the stepper can rewrite its text on every click; it is not
            // bound to copies.
            var copiesStep = CopiesStepper(copiesLbl, v => { copies = v; }, () => copies);
            // Only the receipt card gets the copies stepper. The two A4 cards pass null for extra,
            // so their right side holds just the test button.
            root.Children.Add(PrinterCard(0xE749, ACC, ACCSOFT, "ქვითრის პრინტერი",
                "თერმული 80მმ — ქვითარი · საგზური · ვაუჩერი (RAW ESC/POS)", receiptCombo, copiesStep, () => TestReceipt(SelOf(receiptCombo), copies)));

            var formCombo = PrinterCombo(printers, DeviceConfig.FormPrinter);
            root.Children.Add(PrinterCard(0xE9F9, PURP, PURPSOFT, "ფორმა-100 / სამედიცინო A4",
                "ფორმა-100 · IV-200 და სხვა სამედიცინო დოკუმენტები (A4)", formCombo, null, () => TestA4(SelOf(formCombo), "ფორმა-100 — ტესტ-ბეჭდვა")));

            var a4Combo = PrinterCombo(printers, DeviceConfig.A4Printer);
            root.Children.Add(PrinterCard(0xE8A1, WARN, WARNSOFT, "ზოგადი A4", "ანგარიშები · სიები · ცხრილები (A4)", a4Combo, null,
                () => TestA4(SelOf(a4Combo), "A4 — ტესტ-ბეჭდვა")));

            root.Children.Add(SectionHead(0xE8A5, "ფორმების ბეჭდვა", "მიაბით თითოეული ფორმა კონკრეტულ პრინტერს — თუ არ აირჩევთ, დაიბეჭდება „ფორმა-100 / A4“-ზე"));
            // The card and a reader are returned together. The reader runs only on save, where it
            // turns the combos' current choices into a key-to-printer map.
            var (formMap, formMapList) = FormPrinterCard(printers);
            root.Children.Add(formMap);

            // ── სკანერი: პროფილი (პაციენტის ბარათში „სკანირება“) ──
            root.Children.Add(SectionHead(0xE8FE, "სკანერი", "დოკუმენტების ჩასქანერება პაციენტის ბარათში"));
            // ScannerCard returns the card plus five getters. They are invoked later in the save
            // handler, not here, so they reflect whatever the user last chose.
            var (scanner, scanGet, dpiGet, colorGet, formatGet, dialogGet) = ScannerCard();
            root.Children.Add(scanner);

            // The subtitle counts printers and appends the WIA note only when
            // WiaScanner.Available() is true; for example, two printers and no WIA gives "2
            // პრინტერი".
            root.Children.Add(SectionHead(0xE772, "აღმოჩენილი მოწყობილობები", printers.Count + " პრინტერი" + (WiaScanner.Available() ? " · WIA სკანერი აქტიურია" : "")));
            root.Children.Add(Card(DetectedList(printers, def)));

            // ── შენახვა ──
            var status = new TextBlock { FontSize = 12.5, FontWeight = FontWeights.Medium, Foreground = OK, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) };
            // Save bar: the button sits in an auto-width column and the status text fills the star
            // column, so a long message does not push the button aside.
            var savebar = new Border
            {
                Background = SURF, BorderBrush = LINE, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14, 11, 14, 11), Margin = new Thickness(0, 2, 0, 22), Effect = Shadow("#1B3A4B", 0.06, 12, 2)
            };
            var sg = new Grid();
            sg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            sg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var saveBtn = PrimaryBtn(0xE74E, "პარამეტრების შენახვა");
            // The handler pulls every value at click time through SelOf and the getters, assigns
            // them all to DeviceConfig and only then calls Save. The status line shows either the
            // save time or the failure text, depending on Save's bool result.
            saveBtn.MouseLeftButtonUp += (s, e) =>
            {
                // SelOf yields an empty string for the automatic entry and the stored raw name for
                // an unavailable printer, so the "(მიუწვდომელი)" suffix never reaches the
                // settings.
                DeviceConfig.ReceiptPrinter = SelOf(receiptCombo);
                DeviceConfig.ReceiptCopies = copies;
                DeviceConfig.FormPrinter = SelOf(formCombo);
                DeviceConfig.A4Printer = SelOf(a4Combo);
                // The whole form map is replaced. Forms left on the fallback entry are absent from
                // the new dictionary rather than stored as empty strings.
                DeviceConfig.FormPrinters = formMapList();
                DeviceConfig.Scanner = scanGet();
                DeviceConfig.ScanDpi = dpiGet();
                DeviceConfig.ScanColor = colorGet();
                DeviceConfig.ScanFormat = formatGet();
                DeviceConfig.ScanUseDialog = dialogGet();
                // The time is formatted as HH:mm, so two saves within the same minute show
                // identical text.
                status.Text = DeviceConfig.Save() ? "✓ შენახულია  ·  " + DateTime.Now.ToString("HH:mm") : "✕ პარამეტრები ვერ შეინახა — ფაილი ვერ ჩაიწერა";
            };
            Grid.SetColumn(saveBtn, 0); sg.Children.Add(saveBtn);
            Grid.SetColumn(status, 1); sg.Children.Add(status);
            savebar.Child = sg;
            root.Children.Add(savebar);

            return root;
        }

        // ─── Hero ───
        private static UIElement Hero()
        {
            // Header band with a gradient background, a translucent icon tile, the title and
            // subtitle, and a chip with Environment.MachineName that shows which machine the panel
            // is running on.
            var hero = new Border { CornerRadius = new CornerRadius(16), Padding = new Thickness(22, 18, 22, 18), Margin = new Thickness(0, 0, 0, 16), Background = Grad("#0E7C8A", "#0A5468") };
            hero.Effect = Shadow("#0A5E69", 0.28, 20, 4);
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // An alpha of 56 out of 255 gives roughly 22% white over the gradient, so the tile
            // tints the background without hiding it.
            var icon = new Border
            {
                Width = 52, Height = 52, CornerRadius = new CornerRadius(14), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 15, 0),
                Background = new SolidColorBrush(Color.FromArgb(56, 255, 255, 255)),
                Child = new TextBlock { Text = Theme.FaGlyph(0xE90F), FontFamily = Theme.Fa, FontSize = 24, Foreground = WHITE, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            };
            Grid.SetColumn(icon, 0); g.Children.Add(icon);

            var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            titles.Children.Add(new TextBlock { Text = "ტექნიკური", FontFamily = F_DISP, FontSize = 25, FontWeight = FontWeights.Bold, Foreground = WHITE });
            titles.Children.Add(new TextBlock { Text = "მიერთებული მოწყობილობების მართვა — მხოლოდ ამ სამუშაო ადგილზე", FontSize = 12.5, Foreground = new SolidColorBrush(Color.FromArgb(220, 255, 255, 255)), Margin = new Thickness(0, 3, 0, 0) });
            Grid.SetColumn(titles, 1); g.Children.Add(titles);

            var chip = new Border { CornerRadius = new CornerRadius(9), Padding = new Thickness(11, 6, 12, 6), Background = new SolidColorBrush(Color.FromArgb(48, 255, 255, 255)), VerticalAlignment = VerticalAlignment.Center };
            var cs = new StackPanel { Orientation = Orientation.Horizontal };
            cs.Children.Add(new TextBlock { Text = Theme.FaGlyph(0xE977), FontFamily = Theme.Fa, FontSize = 13, Foreground = WHITE, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 7, 0) });
            cs.Children.Add(new TextBlock { Text = Environment.MachineName, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = WHITE, VerticalAlignment = VerticalAlignment.Center });
            chip.Child = cs;
            Grid.SetColumn(chip, 2); g.Children.Add(chip);

            hero.Child = g;
            return hero;
        }

        /// <summary>
        /// Warning-coloured notice that replaces the settings for non-admin sessions; it carries no
        /// interactive controls.
        /// </summary>
        private static UIElement Denied()
        {
            var b = new Border { Background = WARNSOFT, BorderBrush = B("#E7CE92"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14), Padding = new Thickness(20), Margin = new Thickness(0) };
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            sp.Children.Add(Chip(0xE72E, 40, B("#F6E7BE"), WARN, 18));
            var t = new StackPanel { Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            t.Children.Add(new TextBlock { Text = "წვდომა შეზღუდულია", FontSize = 15, FontWeight = FontWeights.Bold, Foreground = B("#6B4E12") });
            t.Children.Add(new TextBlock { Text = "ტექნიკური პარამეტრები ხელმისაწვდომია მხოლოდ ადმინისტრატორის სესიით.", FontSize = 12.5, Foreground = B("#6B4E12"), Margin = new Thickness(0, 3, 0, 0) });
            sp.Children.Add(t);
            b.Child = sp;
            return b;
        }

        /// <summary>
        /// Accent bar, icon tile and title. The grey subtitle line is added only when sub is
        /// non-empty, so passing null or "" leaves a single-line heading.
        /// </summary>
        private static UIElement SectionHead(int glyph, string title, string sub)
        {
            var p = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2, 6, 0, 11) };
            p.Children.Add(new Border { Width = 4, Height = 30, CornerRadius = new CornerRadius(2), Background = ACC, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center });
            p.Children.Add(new Border
            {
                Width = 36, Height = 36, CornerRadius = new CornerRadius(10), Background = ACCSOFT, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center,
                Child = Ic(glyph, 17, ACCS)
            });
            var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            texts.Children.Add(new TextBlock { Text = title, FontFamily = F_DISP, FontSize = 16.5, FontWeight = FontWeights.Bold, Foreground = INK });
            if (!string.IsNullOrEmpty(sub)) texts.Children.Add(new TextBlock { Text = sub, FontSize = 11.5, Foreground = INK3, Margin = new Thickness(0, 1, 0, 0) });
            p.Children.Add(texts);
            return p;
        }

        /// <summary>
        /// The combo comes from the caller, which keeps its own reference for SelOf on save. This
        /// method only places it in a star column, with the optional extra control and test button
        /// in an auto column to its right.
        /// </summary>
        private static Border PrinterCard(int glyph, Brush fg, Brush soft, string title, string sub, ComboBox combo, UIElement extra = null, Action onTest = null)
        {
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var chip = Chip(glyph, 44, soft, fg, 20);
            chip.Margin = new Thickness(0, 0, 14, 0);
            Grid.SetColumn(chip, 0); g.Children.Add(chip);

            var texts = new StackPanel();
            texts.Children.Add(new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = INK });
            texts.Children.Add(new TextBlock { Text = sub, FontSize = 12, Foreground = INK3, Margin = new Thickness(0, 2, 0, 0), TextWrapping = TextWrapping.Wrap });

            var row = new Grid { Margin = new Thickness(0, 12, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(combo, 0); row.Children.Add(combo);
            var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
            if (extra != null) right.Children.Add(extra);
            // onTest takes no arguments, so the caller's lambda reads the combo selection at click
            // time; a selection changed after the card was built is the one that gets tested.
            if (onTest != null)
            {
                var test = GhostBtn(0xE749, "ტესტ-ბეჭდვა");
                test.MouseLeftButtonUp += (s, e) => onTest();
                right.Children.Add(test);
            }
            Grid.SetColumn(right, 1); row.Children.Add(right);

            texts.Children.Add(row);
            Grid.SetColumn(texts, 1); g.Children.Add(texts);
            return Card(g);
        }

        /// <summary>
        /// When WIA is unavailable the device list is empty, yet the full profile editor is still
        /// built, so the DPI, colour, format and dialog choices can still be edited and saved.
        /// </summary>
        private static (Border card, Func<string> getId, Func<int> getDpi, Func<string> getColor, Func<string> getFormat, Func<bool> getDialog) ScannerCard()
        {
            var list = WiaScanner.Available() ? WiaScanner.Devices() : new List<(string id, string disp)>();
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var chip = Chip(0xE8FE, 44, ACCSOFT, ACC, 20);
            chip.Margin = new Thickness(0, 0, 14, 0);
            Grid.SetColumn(chip, 0); g.Children.Add(chip);

            var right = new StackPanel();
            right.Children.Add(new TextBlock { Text = "დოკუმენტების სკანერი", FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = INK });
            right.Children.Add(new TextBlock { Text = "პაციენტის ბარათში „სკანირება“ ამ პროფილს იყენებს (WIA).", FontSize = 12, Foreground = INK3, Margin = new Thickness(0, 2, 0, 0), TextWrapping = TextWrapping.Wrap });

            if (!WiaScanner.Available())
                right.Children.Add(new Border
                {
                    Background = WARNSOFT, CornerRadius = new CornerRadius(9), Padding = new Thickness(11, 8, 11, 8), Margin = new Thickness(0, 10, 0, 0),
                    Child = new TextBlock { Text = "⚠  WIA სკანერის სერვისი ამ კომპიუტერზე მიუწვდომელია. პროფილი მაინც შეინახება.", FontSize = 12, Foreground = B("#6B4E12"), TextWrapping = TextWrapping.Wrap }
                });

            // The combo shows display names, while its getter returns device ids, so the two are
            // handed back as a pair.
            var (combo, getId) = ScannerCombo(list, DeviceConfig.Scanner);
            right.Children.Add(FieldLabel("მოწყობილობა"));
            right.Children.Add(combo);

            // Each segmented control starts on its saved value. A saved value that matches none of
            // the options leaves no segment highlighted, and its getter then returns that value
            // unchanged.
            var (dpiCtl, getDpi) = SegInt(new[] { (150, "150"), (200, "200"), (300, "300"), (600, "600") }, DeviceConfig.ScanDpi);
            var (colorCtl, getColor) = SegStr(new[] { ("color", "ფერადი"), ("gray", "ნაცრისფერი"), ("bw", "შავ-თეთრი") }, DeviceConfig.ScanColor);
            var (formatCtl, getFormat) = SegStr(new[] { ("pdf", "PDF"), ("jpg", "JPEG"), ("png", "PNG") }, DeviceConfig.ScanFormat);

            var opt = new Grid { Margin = new Thickness(0, 6, 0, 0) };
            opt.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });
            opt.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            opt.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            opt.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // A fixed label width of 96 lines up the three option rows; each row is a horizontal
            // StackPanel placed in its own grid row.
            void Row(int r, string lbl, UIElement ui)
            {
                var sub = new TextBlock { Text = lbl, FontSize = 12, FontWeight = FontWeights.Medium, Foreground = INK2, VerticalAlignment = VerticalAlignment.Center, Width = 96, Margin = new Thickness(0, 8, 8, 0) };
                var rowSp = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
                rowSp.Children.Add(sub);
                rowSp.Children.Add(ui);
                Grid.SetRow(rowSp, r);
                opt.Children.Add(rowSp);
            }
            Row(0, "გარჩევადობა", dpiCtl);
            Row(1, "ფერი", colorCtl);
            Row(2, "ფორმატი", formatCtl);
            right.Children.Add(opt);

            var (dialogTog, getDialog) = ToggleRow("დრაივერის ფანჯრით სკანირება (მომხმარებელი არეგულირებს)", DeviceConfig.ScanUseDialog);

            var toggleAndTest = new Grid { Margin = new Thickness(0, 12, 0, 0) };
            toggleAndTest.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            toggleAndTest.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(dialogTog, 0); toggleAndTest.Children.Add(dialogTog);
            var test = GhostBtn(0xE8FE, "ტესტ-სკანი");
            // The test scan uses the unsaved on-screen device, DPI, colour and dialog choices. The
            // format getter is not passed, because TestScan requests JPEG in every case.
            test.MouseLeftButtonUp += (s, e) => TestScan(getId(), getDpi(), getColor(), getDialog());
            Grid.SetColumn(test, 1); toggleAndTest.Children.Add(test);
            right.Children.Add(toggleAndTest);

            Grid.SetColumn(right, 1); g.Children.Add(right);
            // Card(g) wraps the content on return; the getters share closure state with the
            // controls inside it, so they stay live after this method returns.
            return (Card(g), getId, getDpi, getColor, getFormat, getDialog);
        }

        private static TextBlock FieldLabel(string t) => new TextBlock
            { Text = t, FontSize = 12, FontWeight = FontWeights.Medium, Foreground = INK2, Margin = new Thickness(2, 12, 0, 5) };

        /// <summary>ტექსტური სეგმენტირებული გადამრთველი.</summary>
        private static (UIElement ctl, Func<string> get) SegStr((string val, string disp)[] opts, string current)
        {
            // sel is the single source of truth for the choice. items pairs each option's value
            // with its box and label so that Refresh can restyle all of them after any click.
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            var items = new List<(string val, Border box, TextBlock lbl)>();
            string sel = current;
            // Only the option whose value equals sel (ordinal string equality) gets the accent
            // fill, border, shadow and white semibold text; every other option is reset to the
            // plain style.
            void Refresh()
            {
                foreach (var it in items)
                {
                    bool on = it.val == sel;
                    it.box.Background = on ? ACC : SURF;
                    it.box.BorderBrush = on ? ACC : LINE2;
                    it.box.Effect = on ? Shadow("#0E7C8A", 0.28, 7, 1.5) : null;
                    it.lbl.Foreground = on ? WHITE : INK2;
                    it.lbl.FontWeight = on ? FontWeights.SemiBold : FontWeights.Medium;
                }
            }
            foreach (var o in opts)
            {
                var lbl = new TextBlock { Text = o.disp, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center };
                var box = new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(13, 6, 13, 6), Margin = new Thickness(0, 0, 7, 0), Cursor = Cursors.Hand, BorderThickness = new Thickness(1), Child = lbl };
                // val is a loop-local copy captured by the click lambda, so each box sets sel to
                // its own option.
                string val = o.val;
                box.MouseLeftButtonUp += (s, e) => { sel = val; Refresh(); };
                items.Add((o.val, box, lbl));
                sp.Children.Add(box);
            }
            // The initial Refresh paints the starting selection before any click happens.
            Refresh();
            return (sp, () => sel);
        }

        /// <summary>
        /// Reuses SegStr on stringified values. With options 150 to 600 and current 300, "300"
        /// starts highlighted; clicking 600 makes the getter parse "600" back to 600. If parsing
        /// fails, the getter returns current.
        /// </summary>
        private static (UIElement ctl, Func<int> get) SegInt((int val, string disp)[] opts, int current)
        {
            var (ctl, get) = SegStr(Array.ConvertAll(opts, o => (o.val.ToString(), o.disp)), current.ToString());
            return (ctl, () => int.TryParse(get(), out var v) ? v : current);
        }

        /// <summary>iOS-style switch.</summary>
        private static (UIElement ctl, Func<bool> get) ToggleRow(string label, bool current)
        {
            // on is captured by both the click lambda and the getter. Each click flips it, moves
            // the knob right for on or left for off, and swaps the track between the accent and
            // grey brushes.
            bool on = current;
            var box = new Border { Width = 40, Height = 22, CornerRadius = new CornerRadius(10), Background = on ? ACC : LINE2, Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center };
            var knob = new Border { Width = 16, Height = 16, CornerRadius = new CornerRadius(8), Background = WHITE, HorizontalAlignment = on ? HorizontalAlignment.Right : HorizontalAlignment.Left, Margin = new Thickness(3, 0, 3, 0), VerticalAlignment = VerticalAlignment.Center };
            box.Child = knob;
            box.MouseLeftButtonUp += (s, e) => { on = !on; box.Background = on ? ACC : LINE2; knob.HorizontalAlignment = on ? HorizontalAlignment.Right : HorizontalAlignment.Left; };
            var sp = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            sp.Children.Add(box);
            sp.Children.Add(new TextBlock { Text = label, FontSize = 12, Foreground = INK2, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(9, 0, 0, 0), TextWrapping = TextWrapping.Wrap, MaxWidth = 300 });
            return (sp, () => on);
        }

        /// <summary>
        /// Clicks keep the value within 1 to 9: minus uses Math.Max(1, n − 1) and plus uses
        /// Math.Min(9, n + 1). At 1, minus stays at 1; at 9, plus stays at 9. A loaded value of 12
        /// becomes 9 on plus and 11 on minus.
        /// </summary>
        private static UIElement CopiesStepper(TextBlock lbl, Action<int> set, Func<int> get)
        {
            // Local factory for a stepper button; hover swaps the background, and a click runs the
            // given action.
            Border Step(string t, Action click)
            {
                var b = new Border { Width = 30, Height = 32, CornerRadius = new CornerRadius(10), Background = SURF2, BorderBrush = LINE2, BorderThickness = new Thickness(1), Cursor = Cursors.Hand };
                b.Child = new TextBlock { Text = t, FontSize = 16, FontWeight = FontWeights.Bold, Foreground = ACCS, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                b.MouseEnter += (s, e) => b.Background = ACCSOFT;
                b.MouseLeave += (s, e) => b.Background = SURF2;
                b.MouseLeftButtonUp += (s, e) => click();
                return b;
            }
            var sp = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
            var lbl0 = new TextBlock { Text = "ასლი:", FontSize = 12.5, Foreground = INK2, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            sp.Children.Add(lbl0);
            sp.Children.Add(Step("−", () => { var v = Math.Max(1, get() - 1); set(v); lbl.Text = v.ToString(); }));
            // The caller's label gets its margin set here, which overwrites any margin it already
            // had.
            lbl.Margin = new Thickness(6, 0, 6, 0);
            sp.Children.Add(lbl);
            sp.Children.Add(Step("+", () => { var v = Math.Min(9, get() + 1); set(v); lbl.Text = v.ToString(); }));
            return sp;
        }

        /// <summary>
        /// The default badge appears only when a name equals def exactly (ordinal ==). The first
        /// row gets no top margin, so the list sits flush with the card padding.
        /// </summary>
        private static UIElement DetectedList(List<string> printers, string def)
        {
            var panel = new StackPanel();
            // An empty list shows a single message instead of rows.
            if (printers.Count == 0)
            {
                panel.Children.Add(new TextBlock { Text = "პრინტერი ვერ მოიძებნა.", FontSize = 13, Foreground = INK3 });
                return panel;
            }
            for (int i = 0; i < printers.Count; i++)
            {
                var p = printers[i];
                var row = new Grid { Margin = new Thickness(0, i == 0 ? 0 : 8, 0, 0) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var icon = new Border { Width = 30, Height = 30, CornerRadius = new CornerRadius(8), Background = SURF2, Margin = new Thickness(0, 0, 11, 0), Child = Ic(0xE749, 14, INK2) };
                Grid.SetColumn(icon, 0); row.Children.Add(icon);

                var name = new TextBlock { Text = p, FontSize = 13, Foreground = INK, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
                Grid.SetColumn(name, 1); row.Children.Add(name);

                if (p == def)
                {
                    var badge = new Border { Background = OKSOFT, CornerRadius = new CornerRadius(7), Padding = new Thickness(9, 3, 9, 3), VerticalAlignment = VerticalAlignment.Center,
                        Child = new TextBlock { Text = "ნაგულისხმევი", FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = OK } };
                    Grid.SetColumn(badge, 2); row.Children.Add(badge);
                }
                panel.Children.Add(row);
            }
            return panel;
        }

        /// <summary>
        /// Index 0 is the automatic entry and installed printers occupy indices 1 to n in list
        /// order. A saved printer that is no longer installed is appended at n+1 with a label
        /// suffix, and its raw name goes into Tag. For example, printers [A, B] with saved "C" give
        /// [auto, A, B, "C  (მიუწვდომელი)"], index 3, Tag "C".
        /// </summary>
        private static ComboBox PrinterCombo(List<string> printers, string current)
        {
            var cb = new ComboBox { Height = 40, FontSize = 13.5, Padding = new Thickness(10, 0, 8, 0), VerticalContentAlignment = VerticalAlignment.Center, BorderBrush = LINE2, Background = SURF };
            cb.Items.Add("— ავტომატური (მოძებნა) —");
            foreach (var p in printers) cb.Items.Add(p);
            // A blank or whitespace saved name selects the automatic entry.
            if (string.IsNullOrWhiteSpace(current)) cb.SelectedIndex = 0;
            else
            {
                // List.IndexOf uses case-sensitive ordinal equality, so a saved name that differs
                // only in case is treated as unavailable.
                int i = printers.IndexOf(current);
                if (i >= 0) cb.SelectedIndex = i + 1;
                else { cb.Items.Add(current + "  (მიუწვდომელი)"); cb.SelectedIndex = cb.Items.Count - 1; cb.Tag = current; }
            }
            return cb;
        }

        /// <summary>
        /// Index 0, or −1 when nothing is selected, yields "". Tag is used only when the last item,
        /// the unavailable entry, is selected, which returns the raw name without its suffix.
        /// Continuing the example, index 3 gives "C" and index 1 gives "A".
        /// </summary>
        private static string SelOf(ComboBox cb)
        {
            if (cb.SelectedIndex <= 0) return "";
            if (cb.Tag is string missing && cb.SelectedIndex == cb.Items.Count - 1) return missing;
            return cb.SelectedItem as string ?? "";
        }

        /// <summary>პრინტერი თითო ფორმაზე.</summary>
        private static (Border card, Func<Dictionary<string, string>> read) FormPrinterCard(List<string> printers)
        {
            var panel = new StackPanel();
            var getters = new List<(string key, Func<string> get)>();
            var kinds = DeviceConfig.FormKinds;
            for (int i = 0; i < kinds.Length; i++)
            {
                var (key, title, sub) = kinds[i];
                DeviceConfig.FormPrinters.TryGetValue(key, out var cur);
                var combo = FormPrinterCombo(printers, cur ?? "");
                getters.Add((key, () => SelOf(combo)));

                // The divider goes only between rows, never above the first one.
                if (i > 0) panel.Children.Add(UI.Divider(12, 12));
                var inner = new Grid();
                inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(268) });

                var chip = Chip(0xE8A5, 38, ACCSOFT, ACCS, 16);
                chip.Margin = new Thickness(0, 0, 12, 0);
                chip.VerticalAlignment = VerticalAlignment.Center;
                var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                texts.Children.Add(new TextBlock { Text = title, FontSize = 13.5, FontWeight = FontWeights.SemiBold, Foreground = INK });
                texts.Children.Add(new TextBlock { Text = sub, FontSize = 11.5, Foreground = INK3, Margin = new Thickness(0, 1, 0, 0), TextWrapping = TextWrapping.Wrap });
                var head = new StackPanel { Orientation = Orientation.Horizontal };
                head.Children.Add(chip);
                head.Children.Add(texts);
                Grid.SetColumn(head, 0); inner.Children.Add(head);

                combo.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(combo, 1); inner.Children.Add(combo);
                panel.Children.Add(inner);
            }

            var card = Card(panel);
            // Each call builds a new dictionary and skips blank selections. For example, three
            // form kinds with only one mapped give a dictionary with a single key.
            return (card, () =>
            {
                var d = new Dictionary<string, string>();
                foreach (var (key, get) in getters)
                {
                    var v = get();
                    if (!string.IsNullOrWhiteSpace(v)) d[key] = v;
                }
                return d;
            });
        }

        /// <summary>
        /// Uses the same item layout and Tag convention as PrinterCombo, so SelOf reads both kinds
        /// of combo; only the index-0 label and the size differ.
        /// </summary>
        private static ComboBox FormPrinterCombo(List<string> printers, string current)
        {
            var cb = new ComboBox { Height = 36, FontSize = 13, Padding = new Thickness(10, 0, 8, 0), VerticalContentAlignment = VerticalAlignment.Center, BorderBrush = LINE2, Background = SURF };
            cb.Items.Add("— როგორც ფორმა-100 / A4 —");
            foreach (var p in printers) cb.Items.Add(p);
            if (string.IsNullOrWhiteSpace(current)) cb.SelectedIndex = 0;
            else
            {
                int i = printers.IndexOf(current);
                if (i >= 0) cb.SelectedIndex = i + 1;
                else { cb.Items.Add(current + "  (მიუწვდომელი)"); cb.SelectedIndex = cb.Items.Count - 1; cb.Tag = current; }
            }
            return cb;
        }

        /// <summary>
        /// Items show display names, but the getter returns ids: index k maps to devs[k−1].id. The
        /// loop does not stop at the first match, so if two devices share the saved id, the later
        /// one is selected.
        /// </summary>
        private static (ComboBox cb, Func<string> getId) ScannerCombo(List<(string id, string disp)> devs, string current)
        {
            var cb = new ComboBox { Height = 40, FontSize = 13.5, Padding = new Thickness(10, 0, 8, 0), VerticalContentAlignment = VerticalAlignment.Center, BorderBrush = LINE2, Background = SURF };
            cb.Items.Add("— ავტომატური (დიალოგით არჩევა) —");
            foreach (var d in devs) cb.Items.Add(d.disp);
            int idx = 0;
            for (int i = 0; i < devs.Count; i++) if (devs[i].id == current) idx = i + 1;
            // A saved id with no matching device gets a placeholder entry appended, so the stored
            // choice is not silently lost.
            if (idx == 0 && !string.IsNullOrWhiteSpace(current)) { cb.Items.Add("დამახსოვრებული სკანერი (გათიშული)"); idx = cb.Items.Count - 1; }
            cb.SelectedIndex = idx;
            return (cb, () =>
            {
                int i = cb.SelectedIndex;
                if (i <= 0) return "";
                // With two devices and a saved id "X" that is absent, the placeholder sits at
                // index 3; 3 − 1 = 2 is not less than 2, so the getter returns "X" and saving
                // keeps the disconnected scanner's id.
                return i - 1 < devs.Count ? devs[i - 1].id : current;
            });
        }

        /// <summary>
        /// A Border acts as the button, and callers attach MouseLeftButtonUp. Hover swaps in a
        /// lighter gradient; leave builds a new gradient with the resting colours.
        /// </summary>
        private static Border PrimaryBtn(int glyph, string text)
        {
            var b = new Border
            {
                CornerRadius = new CornerRadius(10), Padding = new Thickness(18, 10, 20, 10), Cursor = Cursors.Hand,
                Background = Grad("#1497A6", "#0C6E7B"), Effect = Shadow("#0E7C8A", 0.35, 10, 2)
            };
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            sp.Children.Add(new TextBlock { Text = Theme.FaGlyph(glyph), FontFamily = Theme.Fa, FontSize = 15, Foreground = WHITE, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 9, 0) });
            sp.Children.Add(new TextBlock { Text = text, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = WHITE, VerticalAlignment = VerticalAlignment.Center });
            b.Child = sp;
            b.MouseEnter += (s, e) => b.Background = Grad("#17A6B6", "#0E7C8A");
            b.MouseLeave += (s, e) => b.Background = Grad("#1497A6", "#0C6E7B");
            return b;
        }

        /// <summary>
        /// Secondary button with the same pattern as PrimaryBtn. Hover switches to the soft accent
        /// fill and accent border, and leave restores the light gradient and grey border.
        /// </summary>
        private static Border GhostBtn(int glyph, string text)
        {
            var b = new Border
            {
                CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 8, 14, 8), Cursor = Cursors.Hand,
                Background = Grad("#FFFFFF", "#EDF1F3"), BorderBrush = LINE2, BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Center,
                Effect = Shadow("#1B3A4B", 0.10, 6, 1)
            };
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            sp.Children.Add(new TextBlock { Text = Theme.FaGlyph(glyph), FontFamily = Theme.Fa, FontSize = 14, Foreground = ACCS, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 7, 0) });
            sp.Children.Add(new TextBlock { Text = text, FontSize = 12.5, FontWeight = FontWeights.Medium, Foreground = ACCS, VerticalAlignment = VerticalAlignment.Center });
            b.Child = sp;
            b.MouseEnter += (s, e) => { b.Background = ACCSOFT; b.BorderBrush = ACCBORDER; };
            b.MouseLeave += (s, e) => { b.Background = Grad("#FFFFFF", "#EDF1F3"); b.BorderBrush = LINE2; };
            return b;
        }

        /// <summary>
        /// Builds a 300-wide black-on-white visual with the clinic name, the chosen printer (or
        /// "automatic"), the copies count and the current time. The copies value appears only as
        /// text on the slip. An empty printer name is passed on as null.
        /// </summary>
        private static void TestReceipt(string printer, int copies)
        {
            try
            {
                var receipt = new StackPanel { Width = 300, Background = WHITE };
                receipt.Children.Add(new TextBlock { Text = Auth.ClinicName, FontFamily = F_DISP, FontSize = 18, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, Foreground = Brushes.Black, Margin = new Thickness(0, 8, 0, 2) });
                receipt.Children.Add(new TextBlock { Text = "ტესტ-ბეჭდვა (ქვითარი)", FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center, Foreground = Brushes.Black });
                receipt.Children.Add(new Border { Height = 1, Background = Brushes.Black, Margin = new Thickness(0, 8, 0, 8) });
                receipt.Children.Add(new TextBlock { Text = "პრინტერი: " + (string.IsNullOrWhiteSpace(printer) ? "ავტომატური" : printer), FontSize = 12, Foreground = Brushes.Black, TextWrapping = TextWrapping.Wrap });
                receipt.Children.Add(new TextBlock { Text = "ასლი: " + copies, FontSize = 12, Foreground = Brushes.Black });
                receipt.Children.Add(new TextBlock { Text = DateTime.Now.ToString("dd/MM/yyyy HH:mm"), FontSize = 12, Foreground = Brushes.Black, Margin = new Thickness(0, 6, 0, 8) });
                // PrintVisual's bool result picks the message; any exception while building or
                // printing is caught and its message shown instead.
                var ok = ThermalPrinter.PrintVisual(receipt, 1, 576, 135, string.IsNullOrWhiteSpace(printer) ? null : printer);
                MessageBox.Show(ok ? "ტესტ-ქვითარი გაიგზავნა პრინტერზე." : "ბეჭდვა ვერ მოხერხდა — შეამოწმეთ პრინტერი.", "ტესტ-ბეჭდვა");
            }
            catch (Exception ex) { MessageBox.Show("ბეჭდვა ვერ მოხერხდა: " + ex.Message, "ტესტ-ბეჭდვა"); }
        }

        /// <summary>
        /// Preselect runs before the dialog opens so the chosen printer can be suggested there.
        /// Cancelling the dialog returns without printing and without a message.
        /// </summary>
        private static void TestA4(string printer, string title)
        {
            try
            {
                var dlg = new PrintDialog();
                DeviceConfig.Preselect(dlg, printer);
                if (dlg.ShowDialog() != true) return;
                var page = new StackPanel { Margin = new Thickness(50) };
                // A blank clinic name is replaced by a fixed literal so the header line is never
                // empty.
                page.Children.Add(new TextBlock { Text = string.IsNullOrWhiteSpace(Auth.ClinicName) ? "valmeRex" : Auth.ClinicName, FontSize = 20, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 6) });
                page.Children.Add(new TextBlock { Text = title, FontSize = 15, Margin = new Thickness(0, 0, 0, 14) });
                page.Children.Add(new TextBlock { Text = "პრინტერი: " + (string.IsNullOrWhiteSpace(printer) ? "დიალოგში არჩეული" : printer), FontSize = 12 });
                page.Children.Add(new TextBlock { Text = "თარიღი: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm"), FontSize = 12, Margin = new Thickness(0, 4, 0, 0) });
                // The page is never added to a visual tree, so this Measure and Arrange pass is
                // what gives it a size. Without it the page would have zero size and print
                // nothing.
                page.Measure(new Size(dlg.PrintableAreaWidth, dlg.PrintableAreaHeight));
                page.Arrange(new Rect(new Point(0, 0), page.DesiredSize));
                dlg.PrintVisual(page, title);
            }
            catch (Exception ex) { MessageBox.Show("ბეჭდვა ვერ მოხერხდა: " + ex.Message, "ტესტ-ბეჭდვა"); }
        }

        /// <summary>
        /// "gray" and "bw" map to their own intent constants; any other value, including "color"
        /// and an empty string, maps to INTENT_COLOR.
        /// </summary>
        private static void TestScan(string devId, int dpi, string color, bool dialog)
        {
            int cm = color == "gray" ? WiaScanner.INTENT_GRAY : color == "bw" ? WiaScanner.INTENT_BW : WiaScanner.INTENT_COLOR;
            (byte[] data, int w, int h)? r;
            try
            {
                // A blank device id becomes null, and the JPEG format constant is passed in every
                // case.
                r = WiaScanner.Scan(string.IsNullOrWhiteSpace(devId) ? null : devId, dpi, cm, WiaScanner.FMT_JPEG, dialog);
            }
            catch (Exception ex) { MessageBox.Show("სკანირება ვერ მოხერხდა: " + ex.Message, "ტესტ-სკანი"); return; }
            // A null result covers both a failed and a cancelled scan; no preview window opens in
            // that case.
            if (r == null) { MessageBox.Show("სკანირება ვერ მოხერხდა ან გაუქმდა.", "ტესტ-სკანი"); return; }

            ImageSource src = null;
            try
            {
                // OnLoad reads the whole stream during EndInit, so the MemoryStream is not needed
                // afterwards, and Freeze makes the image read-only. A decoding error is swallowed
                // below and leaves src null, so the window still opens, with a text notice in
                // place of the image.
                var bi = new System.Windows.Media.Imaging.BitmapImage();
                bi.BeginInit();
                bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bi.StreamSource = new System.IO.MemoryStream(r.Value.data);
                bi.EndInit();
                bi.Freeze();
                src = bi;
            }
            catch { }

            // Add order matters in the DockPanel: the header docked top and the footer docked
            // bottom are added before the ScrollViewer, which as the last child fills the
            // remaining space.
            var win = new Window { Title = "ტესტ-სკანი", Width = 540, Height = 700, Background = BG, WindowStartupLocation = WindowStartupLocation.CenterScreen };
            var panel = new DockPanel();

            var head = new Border
            {
                Background = SURF, BorderBrush = LINE, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(18, 13, 18, 13)
            };
            var hp = new StackPanel();
            hp.Children.Add(new TextBlock { Text = "სკანირება წარმატებულია", FontFamily = F_DISP, FontSize = 16, FontWeight = FontWeights.Bold, Foreground = INK });
            // Dimensions are shown only when w > 0. The size is rounded to whole KB, so 250,000
            // bytes gives 244.14 and is shown as "244 KB".
            hp.Children.Add(new TextBlock { Text = (r.Value.w > 0 ? r.Value.w + "×" + r.Value.h + " px · " : "") + Math.Round(r.Value.data.Length / 1024.0) + " KB · " + dpi + " DPI", FontSize = 12, Foreground = INK3, Margin = new Thickness(0, 2, 0, 0) });
            head.Child = hp;
            DockPanel.SetDock(head, Dock.Top);
            panel.Children.Add(head);

            var foot = new Border
            {
                Background = SURF, BorderBrush = LINE, BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(16, 11, 16, 11)
            };
            var fp = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var save = GhostBtn(0xE74E, "შენახვა ფაილად");
            save.MouseLeftButtonUp += (s, e) =>
            {
                // Writes the raw scanned bytes to a timestamped .jpg file name. A write error is
                // reported in a message box and leaves the preview open.
                var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "JPEG სურათი|*.jpg", FileName = "scan_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".jpg" };
                if (dlg.ShowDialog() == true) { try { System.IO.File.WriteAllBytes(dlg.FileName, r.Value.data); } catch (Exception ex) { MessageBox.Show(ex.Message, "შენახვა"); } }
            };
            fp.Children.Add(save);
            var close = PrimaryBtn(0xE8BB, "დახურვა");
            close.Margin = new Thickness(8, 0, 0, 0);
            close.MouseLeftButtonUp += (s, e) => win.Close();
            fp.Children.Add(close);
            foot.Child = fp;
            DockPanel.SetDock(foot, Dock.Bottom);
            panel.Children.Add(foot);

            var wrap = new Border
            {
                Background = B("#DCE3E7"),
                Padding = new Thickness(16)
            };
            if (src != null)
            {
                var img = new System.Windows.Controls.Image
                {
                    Source = src, Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                };
                wrap.Child = img;
            }
            else
            {
                wrap.Child = new TextBlock { Text = "სურათის ჩვენება ვერ მოხერხდა.", Foreground = INK3, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            }
            panel.Children.Add(new System.Windows.Controls.ScrollViewer { Content = wrap, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto });

            win.Content = panel;
            // ShowDialog blocks until the window closes; the footer's close button calls
            // win.Close.
            win.ShowDialog();
        }
    }
}
