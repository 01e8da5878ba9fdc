/*
 * Builds the doctor's "My day" page and the clickable rows of the done feed. The page is a grid
 * sized to the window, with a header, banner slots and one tabbed table card; PageMyDay resets the
 * page's state fields and creates the hosts that other methods fill in later. Three row builders
 * read fields from one JSON record through DocApi.JN/JS and build a middle text stack and a
 * right-hand status stack. They pass both to MaRow, which wraps them in a bordered three-column
 * grid. Two DispatcherTimers, a 10-second clock and a 15-second reload, stop themselves once _cur
 * is no longer "myday", and the reception "free" flag is read back from DocApi.MyStatus after
 * every toggle.
 */
using System;
using System.Linq;
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Threading;

namespace brariNia
{
    public partial class DocMainWindow : Window
    {
        // My day: the queue board, bookings and done lists, plus the reception coordination
        // "free" flag. Names and dates are display-normalized via Ui.CleanName / Ui.CleanDate.

        // ─── today’s done feed rows ───
        private Border MaRow(long uid, string patient, UIElement mid, FrameworkElement right)
        {
            // Three columns: the avatar and the right-hand status stack size to their content, and
            // the star column gives the middle stack the remaining width, which is the width its
            // ellipsis trimming works against.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var av = Ui.PhotoAvatar(uid, patient, 36);
            av.Margin = new Thickness(0, 0, 12, 0);
            av.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(av, 0); grid.Children.Add(av);
            Grid.SetColumn(mid, 1); grid.Children.Add(mid);
            right.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(right, 2); grid.Children.Add(right);

            var bd = new Border { Background = Ui.SURF, BorderBrush = Ui.LINE, BorderThickness = new Thickness(1),
                                  CornerRadius = new CornerRadius(11), Padding = new Thickness(13, 10, 13, 10),
                                  Margin = new Thickness(0, 0, 0, 7), Cursor = System.Windows.Input.Cursors.Hand, Child = grid };
            // Hovering swaps the border to the accent brush and leaving restores LINE. A row whose
            // uid is 0 or negative still shows the hand cursor and the hover highlight, but its
            // click does nothing.
            bd.MouseEnter += (s, e) => bd.BorderBrush = Ui.ACCBORDER;
            bd.MouseLeave += (s, e) => bd.BorderBrush = Ui.LINE;
            // A click on a row opens the patient card.
            bd.MouseLeftButtonUp += (s, e) => { if (uid > 0) OpenPatientCard(uid, patient); };
            return bd;
        }

        /// <summary>
        /// Journal-entry row: patient name with an optional diagnosis chip and a one-line brief in
        /// the middle, and a status chip above the cleaned date on the right.
        /// </summary>
        private UIElement MaJournalRow(JsonElement r)
        {
            long uid = DocApi.JN(r, "patientUid");
            string patient = Ui.CleanName(DocApi.JS(r, "patient"));
            string status = DocApi.JS(r, "status");
            string dx = DocApi.JS(r, "dx");
            string brief = DocApi.JS(r, "brief");
            string at = DocApi.JS(r, "at");
            // Only the exact source text "eticket" marks a row as eTicket, and in every builder
            // here that flag decides the status chip ahead of the status field.
            bool isEticket = DocApi.JS(r, "source") == "eticket";
            bool signed = status == "signed";

            var mid = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var titleRow = new StackPanel { Orientation = Orientation.Horizontal };
            titleRow.Children.Add(new TextBlock { Text = patient, FontSize = 13, FontWeight = FontWeights.Medium,
                Foreground = Ui.INK, VerticalAlignment = VerticalAlignment.Center });
            // An empty diagnosis adds no chip, so the title row holds only the name.
            if (dx != "")
            {
                var chip = Ui.Badge(dx, Ui.PURPSOFT, Ui.PURP);
                chip.Margin = new Thickness(8, 0, 0, 0);
                titleRow.Children.Add(chip);
            }
            mid.Children.Add(titleRow);
            if (brief != "")
                mid.Children.Add(new TextBlock { Text = brief, FontSize = 11.5, Foreground = Ui.INK3,
                    TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 2, 0, 0) });

            var right = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
            // Chip choice: an eTicket source gives a grey "eTicket" badge whatever the status.
            // Otherwise status "signed" gives the OK-coloured signed badge, and any other value,
            // including empty, gives the warning-coloured working badge.
            var sChip = isEticket ? Ui.Badge("eTicket", Ui.SURF2, Ui.INK3)
                : Ui.Badge(signed ? "ხელმოწერილი" : "მუშა", signed ? Ui.OKSOFT : Ui.WARNSOFT, signed ? Ui.OK : Ui.WARN);
            sChip.HorizontalAlignment = HorizontalAlignment.Right;
            right.Children.Add(sChip);
            // The date line is added only when "at" is non-empty, and its text goes through
            // Ui.CleanDate.
            if (at != "")
                right.Children.Add(new TextBlock { Text = Ui.CleanDate(at), FontSize = 11, Foreground = Ui.INK3,
                    HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 4, 0, 0) });

            return MaRow(uid, patient, mid, right);
        }

        /// <summary>
        /// Prescription row: "℞ " plus the medicine as a wrapping title, the patient and dosing
        /// details underneath, and an optional badge above the date on the right.
        /// </summary>
        private UIElement MaRxRow(JsonElement r)
        {
            long uid = DocApi.JN(r, "patientUid");
            string patient = Ui.CleanName(DocApi.JS(r, "patient"));
            string med = DocApi.JS(r, "med");
            string at = DocApi.JS(r, "at");
            string moh = DocApi.JS(r, "mohStatus");
            bool isEticket = DocApi.JS(r, "source") == "eticket";
            // Keeps only the dose, frequency and duration values that are non-blank after
            // trimming, but joins them untrimmed. Example: dose "500mg", frequency "", duration "7
            // days" gives "500mg  ·  7 days"; all three blank gives "".
            string parts = string.Join("  ·  ", new[] { DocApi.JS(r, "dose"), DocApi.JS(r, "frequency"), DocApi.JS(r, "duration") }.Where(x => x.Trim() != ""));

            var mid = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            mid.Children.Add(new TextBlock { Text = "℞ " + med, FontSize = 13, FontWeight = FontWeights.Medium,
                Foreground = Ui.INK, TextWrapping = TextWrapping.Wrap });
            // With parts "" the subtitle is just the patient name, so no trailing separator
            // appears.
            string sub = patient + (parts != "" ? "  ·  " + parts : "");
            mid.Children.Add(new TextBlock { Text = sub, FontSize = 11.5, Foreground = Ui.INK3,
                TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 2, 0, 0) });

            var right = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
            // The eTicket badge takes precedence over the e-prescription badge. A non-eTicket row
            // whose mohStatus is anything but "sent" gets no badge, and its right stack holds at
            // most the date.
            if (isEticket)
            {
                var eticketBadge = Ui.Badge("eTicket", Ui.SURF2, Ui.INK3);
                eticketBadge.HorizontalAlignment = HorizontalAlignment.Right;
                right.Children.Add(eticketBadge);
            }
            else if (moh == "sent")
            {
                var ok = Ui.Badge("e-რეცეპტი", Ui.OKSOFT, Ui.OK);
                ok.HorizontalAlignment = HorizontalAlignment.Right;
                right.Children.Add(ok);
            }
            // The date's top margin is 4 only when a badge sits above it; with no badge it is 0,
            // so the date is not pushed down.
            if (at != "")
                right.Children.Add(new TextBlock { Text = Ui.CleanDate(at), FontSize = 11, Foreground = Ui.INK3,
                    HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, (isEticket || moh == "sent" ? 4 : 0), 0, 0) });

            return MaRow(uid, patient, mid, right);
        }

        /// <summary>
        /// Form row: the form title, a subtitle of patient, category and version, and on the right
        /// a status chip, an optional AI badge and the date.
        /// </summary>
        private UIElement MaFormRow(JsonElement r)
        {
            long uid = DocApi.JN(r, "patientUid");
            string patient = Ui.CleanName(DocApi.JS(r, "patient"));
            string title = DocApi.JS(r, "title");
            string ft = DocApi.JS(r, "formType");
            string cat = DocApi.JS(r, "category");
            string status = DocApi.JS(r, "status");
            string at = DocApi.JS(r, "at");
            bool isEticket = DocApi.JS(r, "source") == "eticket";
            bool signed = status == "signed";
            // The "ai" field is read as text, and only the exact string "True" sets the flag.
            bool isAiVer = DocApi.JS(r, "ai") == "True";
            // The numeric version is narrowed to int for the "v" label.
            int ver = (int)DocApi.JN(r, "version");

            var mid = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            // An empty title falls back to the formType text.
            mid.Children.Add(new TextBlock { Text = title == "" ? ft : title, FontSize = 13, FontWeight = FontWeights.Medium,
                Foreground = Ui.INK, TextTrimming = TextTrimming.CharacterEllipsis });
            // Example: patient "A", category "Lab", version 3 on a non-eTicket row gives "A  ·
            // Lab  ·  v3". An eTicket row leaves out the version, and an empty category drops its
            // segment.
            string sub = patient + (cat != "" ? "  ·  " + cat : "") + (isEticket ? "" : "  ·  v" + ver);
            mid.Children.Add(new TextBlock { Text = sub, FontSize = 11.5, Foreground = Ui.INK3,
                TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 2, 0, 0) });

            var right = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
            var chip = isEticket ? Ui.Badge("eTicket", Ui.SURF2, Ui.INK3)
                : Ui.Badge(signed ? "ხელმოწერილი" : "მუშა", signed ? Ui.OKSOFT : Ui.WARNSOFT, signed ? Ui.OK : Ui.WARN);
            chip.HorizontalAlignment = HorizontalAlignment.Right;
            right.Children.Add(chip);
            // The AI badge goes under the status chip with a 4-pixel gap and does not change which
            // status chip is chosen.
            if (isAiVer)
            {
                var aiTag = Ui.Badge("AI-ვერსია", Ui.PURPSOFT, Ui.PURP);
                aiTag.HorizontalAlignment = HorizontalAlignment.Right;
                aiTag.Margin = new Thickness(0, 4, 0, 0);
                right.Children.Add(aiTag);
            }
            if (at != "")
                right.Children.Add(new TextBlock { Text = Ui.CleanDate(at), FontSize = 11, Foreground = Ui.INK3,
                    HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 4, 0, 0) });

            return MaRow(uid, patient, mid, right);
        }

        // ─── MyDay ───
        private static (GridLength w, string label)[] MdCols() => new[]
        { (new GridLength(52), "დრო"), (new GridLength(2, GridUnitType.Star), "პაციენტი"),
          (new GridLength(2.7, GridUnitType.Star), "ვიზიტის ტიპი"), (new GridLength(56), "ოთახი"),
          (new GridLength(1, GridUnitType.Star), "მოსვლის სტატუსი"), (new GridLength(1, GridUnitType.Star), "ვიზიტის სტატუსი"),
          (new GridLength(260), "ქმედება") };

        /// <summary>
        /// Each call builds a fresh grid from the same MdCols list, so every grid made here shares
        /// the column widths. The 52, 56 and 260 columns are fixed, and the star columns split the
        /// rest 2 : 2.7 : 1 : 1.
        /// </summary>
        private static Grid MdRowGrid()
        {
            var g = new Grid();
            // Only the widths are used; the labels are discarded.
            foreach (var (w, _) in MdCols()) g.ColumnDefinitions.Add(new ColumnDefinition { Width = w });
            return g;
        }

        private UIElement PageMyDay()
        {
            // The page FITS the window (no page scrolling): header and banners at the top, the
            // table card filling the remaining height with its own scroll.
            var page = new Grid();
            // Fixed height bound to the host's visible viewport height minus the host padding (40):
            // the host ScrollViewer gives its content infinite height.
            page.SetBinding(FrameworkElement.HeightProperty, new System.Windows.Data.Binding("ViewportHeight")
                { Source = HostScroll, Converter = new ViewportFit { Subtract = 40 } });
            // Rows 0–3 (header, call-request banner, close banner, _mdTlHost) size to content, and
            // row 4, the star row, holds the table card and takes whatever height is left.
            for (int i = 0; i < 4; i++)
                page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            page.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // Top bar: greeting/date/free above; help · refresh · live clock.
            var hdr = new Grid { Margin = new Thickness(0, 0, 0, 16) };
            hdr.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            hdr.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Page state is reset on every build, before the header controls below are created and
            // before the first MyDayLoad runs.
            _mdDate = DateTime.Today; _mdFirstLoad = true; _mdTab = 0; _mdQuery = "";
            var gstack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            gstack.Children.Add(new TextBlock { Text = "გამარჯობა, ექიმო", FontFamily = Ui.F_DISP, FontSize = 28, FontWeight = FontWeights.Bold, Foreground = Ui.INK });
            gstack.Children.Add(MdDateNav());
            gstack.Children.Add(MdFreeToggle());
            Grid.SetColumn(gstack, 0); hdr.Children.Add(gstack);
            var tools = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            var hBtn = DcHeaderButton();
            hBtn.Margin = new Thickness(0, 0, 8, 0);
            tools.Children.Add(hBtn);
            // Manual refresh does what a timer tick does, but with MyDayLoad(false). The Task
            // returned by MdRefreshFree is not awaited, so the click returns at once.
            tools.Children.Add(Ui.HdrIconBtn(0xF021, "განახლება", () => { MyDayLoad(false); MdRefreshFree(); }));
            tools.Children.Add(Ui.HdrHelpBtn(() => ShowDocHelp("მთავარი", new[]
            {
                "ეს არის შენი დღის სამუშაო პანელი — მარცხნივ მისალმება/თარიღი, მარჯვნივ ცოცხალი საათი.",
                "„პაციენტები მოლოდინში“ — რესეფშენმა გაატარა და გელოდებიან; „ჯავშნები“ — დღის ჩანაწერები; „დასრულებული“ — უკვე ნანახი.",
                "თარიღის ‹ წინა / შემდეგი › ღილაკებით წინა დღეების ვიზიტებსაც ნახავ.",
                "„თავისუფალი ვარ“ (თუ ჩართულია) — რესეფშენს ატყობინებ, რომ მზად ხარ შემდეგი პაციენტისთვის.",
                "სია თავისით ახლდება ყოველ 15 წამში.",
            })));
            // The clock's starting text is set here from DateTime.Now. The date uses the ka-GE
            // culture so the month name matches the Georgian interface.
            var clock = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(18, 0, 0, 0) };
            _mdClockTime = new TextBlock { Text = DateTime.Now.ToString("HH:mm"), FontFamily = Ui.F_DISP, FontSize = 32, FontWeight = FontWeights.Bold, Foreground = Ui.INK, TextAlignment = TextAlignment.Right, HorizontalAlignment = HorizontalAlignment.Right };
            _mdClockDate = new TextBlock { Text = DateTime.Now.ToString("dd MMMM, yyyy", CultureInfo.GetCultureInfo("ka-GE")), FontSize = 12.5, Foreground = Ui.INK3, TextAlignment = TextAlignment.Right, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 1, 0, 0) };
            clock.Children.Add(_mdClockTime); clock.Children.Add(_mdClockDate);
            tools.Children.Add(clock);
            Grid.SetColumn(tools, 1); hdr.Children.Add(tools);
            Grid.SetRow(hdr, 0); page.Children.Add(hdr);

            // Call-request banner slot above the close.
            _mdTaskHost = new ContentControl { Margin = new Thickness(0, 0, 0, 14), Visibility = Visibility.Collapsed };
            _mdTasksAt = DateTime.MinValue;
            Grid.SetRow(_mdTaskHost, 1); page.Children.Add(_mdTaskHost);

            _mdCloseHost = new ContentControl { Margin = new Thickness(0, 0, 0, 14), Visibility = Visibility.Collapsed };
            Grid.SetRow(_mdCloseHost, 2); page.Children.Add(_mdCloseHost);

            _mdTlHost = new ContentControl { Margin = new Thickness(0, 0, 0, 14) };
            Grid.SetRow(_mdTlHost, 3); page.Children.Add(_mdTlHost);

            // The ONE table card whose tabs switch the list in place — tabs+search header row,
            // column header, then the filling list.
            var inner = new Grid();
            inner.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            inner.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            inner.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var tabsRow = new Grid { Margin = new Thickness(4, 2, 0, 12) };
            tabsRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            tabsRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var tabL = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Tab indices run 0, 2, 1 from left to right, so the index passed to MdTab is not the
            // tab's visual position.
            _mdTabDay = MdTab("პაციენტები მოლოდინში", 0, 0xF017); tabL.Children.Add(_mdTabDay);
            _mdTabBook = MdTab("ჯავშნები", 2, 0xF073); tabL.Children.Add(_mdTabBook);
            _mdTabDone = MdTab("დასრულებული", 1, 0xF00C); tabL.Children.Add(_mdTabDone);
            Grid.SetColumn(tabL, 0); tabsRow.Children.Add(tabL);
            // Each new query is stored in _mdQuery, and _mdCache is cleared before MdShowTab
            // re-renders the current tab.
            var shost = Ui.SearchBox("ძიება: სახელი, პ/ნ, ვიზიტის ტიპი…", q => { _mdQuery = q; _mdCache.Clear(); MdShowTab(); }, out _);
            shost.Margin = new Thickness(16, 0, 4, 0);
            shost.Width = 400; shost.HorizontalAlignment = HorizontalAlignment.Right; shost.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(shost, 1); tabsRow.Children.Add(shost);
            Grid.SetRow(tabsRow, 0); inner.Children.Add(tabsRow);

            var colHdr = new ContentControl { Content = MdTableHeader() };
            Grid.SetRow(colHdr, 1); inner.Children.Add(colHdr);

            // The table host shows a loading block until its content is replaced.
            _mdTableHost = new ContentControl { Content = Ui.LoadingBlock("იტვირთება…") };
            // This inner ScrollViewer is the only scrolling area on the page, because the page
            // height is pinned to the viewport. It is wrapped in SlimScroll and WheelChain before
            // being placed in the card's star row.
            var grid = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _mdTableHost, Padding = new Thickness(0, 0, 4, 0) };
            var tableScroll = Ui.SlimScroll(Ui.WheelChain(grid));
            Grid.SetRow(tableScroll, 2); inner.Children.Add(tableScroll);

            // The card sits in the page's star row, so it stretches to the height left under the
            // header and banners.
            var card = Ui.Card(inner, new Thickness(16, 14, 12, 12));
            Grid.SetRow(card, 4); page.Children.Add(card);

            // Live clock ticks (10s is plenty for HH:mm); the timer stops as soon as another
            // page replaces this one.
            _mdClockTimer?.Stop();
            // The previous clock timer is stopped just above before this one replaces it, so
            // rebuilding the page does not leave two timers ticking.
            _mdClockTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
            // Each tick rewrites time and date only while _cur is "myday", null-checking each text
            // block. Otherwise the timer stops itself, so after navigating away no further ticks
            // occur.
            _mdClockTimer.Tick += (s, e) => { if (_cur == "myday") { if (_mdClockTime != null) _mdClockTime.Text = DateTime.Now.ToString("HH:mm"); if (_mdClockDate != null) _mdClockDate.Text = DateTime.Now.ToString("dd MMMM, yyyy", CultureInfo.GetCultureInfo("ka-GE")); } else _mdClockTimer.Stop(); };
            _mdClockTimer.Start();

            // The first load passes false; the periodic reload below passes true.
            MyDayLoad(false);
            MdRefreshFree();
            _mdTimer?.Stop();
            // A 15-second reload with the same self-stopping check: while on "myday" it reloads
            // the list and the free flag, otherwise it stops.
            _mdTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
            _mdTimer.Tick += (s, e) => { if (_cur == "myday") { MyDayLoad(true); MdRefreshFree(); } else _mdTimer.Stop(); };
            _mdTimer.Start();
            return page;
        }

        // The availability flag shows under the greeting only while Reception is calling.
        private UIElement MdFreeToggle()
        {
            // The button starts collapsed, and only MdRefreshFree makes it visible, when the
            // server reports receptionCalled.
            _mdFreeTxt = new TextBlock { Text = "თავისუფალი ვარ", FontSize = 13.5, FontWeight = FontWeights.SemiBold, Foreground = Ui.ACC,
                                         VerticalAlignment = VerticalAlignment.Center };
            _mdFreeBtn = new Border { Background = Ui.ACCSOFT, BorderBrush = Ui.ACC, BorderThickness = new Thickness(1.3), CornerRadius = new CornerRadius(10),
                                      Padding = new Thickness(14, 8, 14, 8), Margin = new Thickness(0, 10, 0, 0), Cursor = System.Windows.Input.Cursors.Hand,
                                      HorizontalAlignment = HorizontalAlignment.Left, Visibility = Visibility.Collapsed, Child = _mdFreeTxt };
            // While the request is in flight the border is disabled so repeated clicks cannot
            // stack. It sends the inverse of the cached _mdFree, then re-enables and reads the
            // state back through MdRefreshFree instead of flipping the look locally, so the
            // displayed state follows the server response.
            _mdFreeBtn.MouseLeftButtonUp += async (s, e) =>
            {
                if (_mdFreeBtn == null) return;
                _mdFreeBtn.IsEnabled = false;
                await DocApi.SetFree(!_mdFree);
                _mdFreeBtn.IsEnabled = true;
                await MdRefreshFree();
            };
            return _mdFreeBtn;
        }

        private async System.Threading.Tasks.Task MdRefreshFree()
        {
            var (status, data) = await DocApi.MyStatus();
            // A non-200 status, missing data or an unbuilt button leaves the flags and the button
            // exactly as they were.
            if (status != 200 || data == null || _mdFreeBtn == null || _mdFreeTxt == null) return;
            var me = data.Value;
            // A property counts only when it is present and a JSON true; missing, false or any
            // other value kind reads as false.
            _mdRecCalled = me.TryGetProperty("receptionCalled", out var rc) && rc.ValueKind == JsonValueKind.True;
            _mdFree = me.TryGetProperty("free", out var fr) && fr.ValueKind == JsonValueKind.True;

            // When reception has not called, the button is hidden whatever the free value is.
            if (!_mdRecCalled)
            { _mdFreeBtn.Visibility = Visibility.Collapsed; return; }
            _mdFreeBtn.Visibility = Visibility.Visible;
            // Free shows a solid OK-coloured button with white confirmation text; not free
            // restores the accent outline and the original label.
            if (_mdFree)
            { _mdFreeBtn.Background = Ui.OK; _mdFreeBtn.BorderBrush = Ui.OK; _mdFreeTxt.Text = "✓ თავისუფალი ხართ — რესეფშენი დაგიძახებთ"; _mdFreeTxt.Foreground = Ui.WHITE; }
            else
            { _mdFreeBtn.Background = Ui.ACCSOFT; _mdFreeBtn.BorderBrush = Ui.ACC; _mdFreeTxt.Text = "თავისუფალი ვარ"; _mdFreeTxt.Foreground = Ui.ACC; }
        }
    }
}
