/*
 * Builds the editable prescription rows of the ambulatory card and opens that card's form for a
 * patient. VfAddRxRow creates one grid per drug and registers its controls in dictionaries keyed
 * by the row's medicine TextBox, so other methods can find a row's dose, quantity, product id,
 * schedule, info bars, border and repaint action from that box alone. VfAttachDrugSearch adds a
 * debounced database lookup popup to the medicine box; picking a result writes the name, may fill
 * the dose box and records the product id. VfCardBtn starts a silent VfOpenCard check and returns
 * the header button; VfOpenCard finds or creates the card through DocApi and shows
 * FormEditorWindow with patient details gathered by VfCardMeta.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GalveLix;

namespace brariNia;

public partial class DocMainWindow
{
    // ===================== VF — განახლებული ამბულ. სამედ. ბარათი (200/ა) =====================

    /// <summary>დანიშნულების სია: ერთი სტრიქონი = ერთი მედიკამენტი — ძებნა + დოზა/სიხშირე/ხანგრძლ./რაოდ.;
    ///  „MoH“ = e-რეცეპტში გაგზავნა. Locked ან გაგზავნილი — სტრიქონი არ იცვლება და არ იშლება.</summary>
    private void VfAddRxRow(string m, string dz, string fr, string du, long pid = 0, string qty = "", string unid = "", long rxId = 0, string sched = "", bool sent = false)
    {
        // Nothing is built while the list panel is absent. A row counts as locked when the whole
        // list is locked or the row was already sent; locked rows get no search, no send button,
        // no schedule button and no delete button.
        if (_vfRxList == null) return;
        bool locked = VfRxLocked || sent;   // გაგზავნილი (e-recept) სტრიქონი აღარ იცვლება/არ იშლება
        var g = new Grid();
        // A width of 0 becomes a star column that takes the remaining space, and any other value
        // is a fixed pixel width; for example, widths {0, 80} give a stretching first column and
        // an 80-pixel second one.
        foreach (double w in VfRxCols)
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = w == 0 ? new GridLength(1, GridUnitType.Star) : new GridLength(w) });

        var boxes = new List<TextBox>();
        var tm = VfRxCell(m, "", 0); var tdz = VfRxCell(dz, "", 1); var tfr = VfRxCell(fr, "", 2); var tdu = VfRxCell(du, "", 3);
        var tqt = VfRxCell(qty, "", 4);
        // The tag keeps the medicine, dose, frequency and duration boxes, so handlers that receive
        // only the grid, such as the send click, can get them back. Quantity is not in the tuple
        // and is looked up through _vfRxQty.
        g.Tag = (tm, tdz, tfr, tdu);
        // Every per-row dictionary uses the medicine box tm as its key, so that box stands for the
        // row.
        _vfRxQty[tm] = tqt; _vfRxDose[tm] = tdz;  // „განაწილება/ტიტრაცია“-სთვის — ერთი სტრიქონის ველები
        // An id of 0 or less leaves no entry for this row.
        if (rxId > 0) _vfRxId[tm] = rxId;
        // A schedule is kept only if RxSchedule.Parse accepts it; a string it rejects is dropped,
        // and the row acts as if it had no schedule.
        if (!string.IsNullOrWhiteSpace(sched) && RxSchedule.Parse(sched) != null) _vfRxSched[tm] = sched;
        // On editable rows the search wiring also stores the initial product id; locked rows store
        // it directly, only when it is positive.
        if (!locked) VfAttachDrugSearch(tm, pid);        // ქართული ძებნა მედიკამენტზე
        else if (pid > 0) _vfRxPid[tm] = pid;

        // MoH — ეს სტრიქონი იურიდიულ რეცეპტად რომ გაიგზავნოს (HSA/MoH UNID)
        if (!locked)
        {
            var medBtn = new Border
            {
                CornerRadius = new CornerRadius(7), Background = Ui.ACCSOFT, BorderBrush = Ui.ACCBORDER, BorderThickness = new Thickness(1),
                Padding = new Thickness(6, 5, 6, 5), Margin = new Thickness(0, 0, 6, 0), Cursor = System.Windows.Input.Cursors.Hand,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                ToolTip = "e-რეცეპტში გაგზავნა (MoH)",
                Child = new TextBlock { Text = "MoH", FontSize = 10.5, FontWeight = FontWeights.SemiBold, Foreground = Ui.ACCS, HorizontalAlignment = System.Windows.HorizontalAlignment.Center }
            };
            // The click passes the whole row grid, which carries the box tuple in its Tag.
            medBtn.MouseLeftButtonUp += (_, _) => VfRxToMedEPrescription(g);
            // Row 0, column 5 holds the send button, and column 6 holds the delete or lock mark.
            Grid.SetRow(medBtn, 0); Grid.SetColumn(medBtn, 5);
            g.Children.Add(medBtn);
        }

        // InfoBar + UNID-შედეგი
        var infoBar = new TextBlock { FontSize = 10.5, Foreground = Ui.INK3, Margin = new Thickness(2, 3, 0, 0), TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        // The info bar starts collapsed and is shown or hidden by other methods that look it up
        // through tm.
        _vfRxInfo[tm] = infoBar;
        var unidBar = new TextBlock { FontSize = 10.0, Foreground = Ui.OK, Margin = new Thickness(2, 2, 0, 0), TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        _vfRxUnid[tm] = unidBar;
        // A stored UNID is shown together with the sent note when the row was sent; a sent row
        // without a UNID shows only the note.
        if (!string.IsNullOrWhiteSpace(unid))
        {
            unidBar.Text = "✓ MoH: (N'" + unid + "')" + (sent ? "  ·  e-რეცეპტში გაგზავნილია — სტრიქონი აღარ იცვლება და არ იშლება" : "");
            unidBar.Visibility = Visibility.Visible;
        }
        else if (sent)
        {
            unidBar.Text = "✓ e-რეცეპტში გაგზავნილია — სტრიქონი აღარ იცვლება და არ იშლება";
            unidBar.Visibility = Visibility.Visible;
        }

        var totalTb = new TextBlock { FontSize = 11, Foreground = Ui.ACCS, FontWeight = FontWeights.Medium,
            Margin = new Thickness(2, 3, 0, 0), TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed, VerticalAlignment = System.Windows.VerticalAlignment.Center };

        // The frequency text of a valid saved schedule is read once here. The closure below
        // captures this string, so it stays as it was when the row was built.
        string schedFreq = ""; if (_vfRxSched.TryGetValue(tm, out var s) && RxSchedule.Parse(s) is { } ps) schedFreq = ps.FreqText();
        tdz.TextChanged += (_, _) => { VfDoseInfo(tm); VfDoseTotal(tm, tqt, totalTb, schedFreq); };
        tdu.TextChanged += (_, _) => VfDurTotal(tm, tdu, totalTb);
        tfr.TextChanged += (_, _) => VfFreq(tm, tfr);
        // This call runs once at build time, so the loaded frequency text is handled before any
        // edit.
        VfFreq(tm, tfr);

        // There are four auto-height rows: 0 for the cells, 1 for schedule and total, 2 for the
        // info bar and 3 for the UNID bar.
        for (int i = 0; i < 4; i++) g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });


        // განაწილება/ტიტრაცია — მეორე ხაზი; ღილაკი მხოლოდ write-able-ზე, totalUI ხილვადი static-ზეც
        var schedRow = new WrapPanel { Margin = new Thickness(0, 2, 0, 0) };
        if (!locked)
        {
            // Both are declared before they are assigned, so the lambdas below can refer to the
            // button and its label.
            Border? schedBtn = null; TextBlock? sbTxt = null;
            schedBtn = new Border
            {
                Background = Brushes.Transparent, BorderBrush = Ui.ACCBORDER, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(7), Padding = new Thickness(8, 2, 8, 2),
                Margin = new Thickness(0, 0, 10, 0), Cursor = System.Windows.Input.Cursors.Hand,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                ToolTip = "რაოდენობის განაწილება ეტაპებად (ტიტრაცია): რამდენი × დღეში რამდენჯერ × რამდენი დღე — „მიღება“, „ხანგრძლივობა“ და ზუსტი ჯამი თვითონ ჩაიწერება",
                Child = (sbTxt = new TextBlock { Text = (_vfRxSched.ContainsKey(tm) ? "✓ " : "") + "განაწილება / ტიტრაცია", FontSize = 10.5, Foreground = Ui.ACCS, FontWeight = FontWeights.Medium })
            };
            schedBtn.MouseEnter += (_, _) => { schedBtn.Background = Ui.ACCSOFT; };
            schedBtn.MouseLeave += (_, _) => { schedBtn.Background = Brushes.Transparent; };
            // A saved schedule that parses opens for editing; otherwise VfRxSchedDetect starts
            // from the row's current fields.
            schedBtn.MouseLeftButtonUp += (_, _) => {
                if (_vfRxSched.TryGetValue(tm, out var sgv) && RxSchedule.Parse(sgv) is { } psg) VfRxSchedEdit(tm, schedBtn, sbTxt!, psg);
                else VfRxSchedDetect(tm, schedBtn, sbTxt!);
            };
            schedRow.Children.Add(schedBtn);
        }
        // The total text is added even on locked rows, so their totals stay visible without the
        // button.
        schedRow.Children.Add(totalTb);
        // This row spans seven columns, covering the cell columns together with the send and
        // delete columns.
        Grid.SetRow(schedRow, 1); Grid.SetColumn(schedRow, 0); Grid.SetColumnSpan(schedRow, 7);
        g.Children.Add(schedRow);
        Grid.SetRow(infoBar, 2); Grid.SetColumn(infoBar, 0); Grid.SetColumnSpan(infoBar, 7);
        g.Children.Add(infoBar);
        Grid.SetRow(unidBar, 3); Grid.SetColumn(unidBar, 0); Grid.SetColumnSpan(unidBar, 7);
        g.Children.Add(unidBar);

        var wrap = new Border { Child = g, Margin = new Thickness(0, 0, 0, 7), CornerRadius = new CornerRadius(9), Padding = new Thickness(7, 6, 7, 6),
            Background = Brushes.Transparent, BorderBrush = Brushes.Transparent, BorderThickness = new Thickness(1) };
        // The wrapping border is what the delete button removes from the list.
        _vfRxWrap[tm] = wrap;
        // Each row stores the same VfRxPaint action, so repainting from any row redraws through
        // that one method.
        System.Action paint = VfRxPaint;
        _vfRxPaint[tm] = paint;
        foreach (var bx in boxes) { bx.GotFocus += (_, _) => VfGotFocus(tm); bx.LostFocus += (_, _) => VfLostFocus(paint); }
        // With a known product, drug details are shown at once; generic and manufacturer are
        // passed empty here.
        if (pid > 0) VfShowDrugInfo(tm, pid, "", "");
        // The first paint runs after all controls and dictionary entries exist.
        paint();

        if (!locked)
        {
            var del = new TextBlock { Text = "✕", FontSize = 13, Foreground = Ui.INK3, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Cursor = System.Windows.Input.Cursors.Hand, ToolTip = "მედიკამენტის წაშლა დანიშნულებიდან" };
            // Removing the row marks the document dirty so the change is saved.
            del.MouseLeftButtonUp += (_, _) => { _vfRxList.Children.Remove(wrap); VfMarkDirty(); };
            Grid.SetRow(del, 0); Grid.SetColumn(del, 6);
            g.Children.Add(del);
        }
        else if (sent)
        {
            // Only a sent row gets the lock icon; a row locked only through VfRxLocked shows
            // neither the lock icon nor the delete button.
            var lk = new TextBlock { Text = "🔒", FontSize = 12, Foreground = Ui.INK3, HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center, ToolTip = "e-რეცეპტში გაგზავნილია — არ იცვლება" };
            Grid.SetRow(lk, 0); Grid.SetColumn(lk, 6);
            g.Children.Add(lk);
        }
        _vfRxList.Children.Add(wrap);
        // The loaded product id is stored again after every earlier step, so the row ends with it
        // whatever those steps did to the entry.
        if (pid > 0) _vfRxPid[tm] = pid;
    }

    // ---------- ძებნა მედიკამენტზე (v_drugs): ქართული/ლათინური დასახელება, გენერიკი, alias ----------
    //  არჩევისას ინახება მხოლოდ product_id; დოზა ავტომატურად ჩაიწერება, თუ ველი ცარიელია.
    private void VfAttachDrugSearch(TextBox box, long initialPid)
    {
        // Search is wired to the box through a popup, a timer and three shared locals that all the
        // handlers below read and write.
        if (initialPid > 0) _vfRxPid[box] = initialPid;
        // StaysOpen = false makes the popup close when the user clicks outside it.
        var pop = new System.Windows.Controls.Primitives.Popup { PlacementTarget = box, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true, MaxHeight = 300, MinWidth = 460 };
        var listHost = new StackPanel();
        pop.Child = new Border
        {
            Background = Ui.SURF, BorderBrush = Ui.LINE2, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(9), Padding = new Thickness(4),
            Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 292, Content = listHost }
        };
        // Each keystroke restarts this timer, so a query runs only after a 300 ms pause in typing.
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        // seq numbers each search and pick, suppress marks text written by code, and autoDose
        // remembers the last dose filled in automatically.
        int seq = 0; bool suppress = false; string autoDose = "";
        timer.Tick += async (_, _) => {
            // The timer is stopped first so that each pause runs the query once.
            timer.Stop();
            string q = box.Text.Trim();
            // Queries shorter than two characters run no search and close the popup; typing "a"
            // alone does nothing.
            if (q.Length < 2) { pop.IsOpen = false; return; }
            int my = ++seq;
            List<object[]> rows;
            try
            {
                // @q matches anywhere in the text and @s matches at the start. Results are ordered
                // local first, then edited, then active before inactive, because false sorts
                // first, then prefix matches, then English name and id, with at most 25 rows
                // returned.
                rows = await SafeRows(
                    "SELECT product_id, COALESCE(geo_name,''), COALESCE(eng_name,''), COALESCE(generic,''), COALESCE(issuance,''), COALESCE(active,0),        COALESCE(manufacturer,''), is_local, COALESCE(dose,''), COALESCE(form,'') FROM v_drugs WHERE geo_name ILIKE @q OR eng_name ILIKE @q OR generic ILIKE @q OR alias ILIKE @q ORDER BY is_local DESC, is_edited DESC, (COALESCE(active,0)=0), (eng_name ILIKE @s OR geo_name ILIKE @s) DESC, eng_name, product_id LIMIT 25",
                    ("@q", "%" + q + "%"), ("@s", q + "%"));
                // The second query runs only when the first finds no rows. It has eight columns
                // and no is_edited ordering; the r.Length checks below turn the missing columns
                // into empty values. An exception from either query ends the tick and leaves the
                // popup as it was.
                if (rows.Count == 0) rows = await SafeRows(
                    "SELECT product_id, COALESCE(geo_name,''), COALESCE(eng_name,''), COALESCE(generic,''), COALESCE(issuance,''), COALESCE(active,0),        COALESCE(manufacturer,''), is_local FROM v_drugs WHERE geo_name ILIKE @q OR eng_name ILIKE @q OR generic ILIKE @q OR alias ILIKE @q ORDER BY is_local DESC, (COALESCE(active,0)=0), (eng_name ILIKE @s OR geo_name ILIKE @s) DESC, eng_name, product_id LIMIT 25",
                    ("@q", "%" + q + "%"), ("@s", q + "%"));
            }
            catch { return; }
            // A newer tick or a pick has raised seq, so these results are out of date and are
            // discarded.
            if (my != seq) return;                       // უფრო ახალი ძებნა უკვე დაიწყო
            listHost.Children.Clear();
            if (rows.Count == 0)
            {
                listHost.Children.Add(new TextBlock { Text = "ვერ მოიძებნა — ხელით ჩაწერაც შეიძლება", FontSize = 12, Foreground = Ui.INK3, Margin = new Thickness(10, 8, 10, 8) });
                pop.IsOpen = true; return;
            }
            foreach (var r in rows)
            {
                long pid = Ui.ToL(r[0]); string geo = Db.S(r[1]), eng = Db.S(r[2]), gen = Db.S(r[3]);
                string iss = Db.S(r[4]);
                bool dead = Db.S(r[5]).Trim() == "0";
                string mfr = r.Length > 6 ? Db.S(r[6]) : "";
                string lf = r.Length > 7 ? Db.S(r[7]).Trim().ToLowerInvariant() : "";
                // Local flags are read as "true", "t" or "1" after lowercasing, which covers text
                // and boolean renderings.
                bool isLocal = r.Length > 7 && (lf == "true" || lf == "t" || lf == "1");
                string dn = r.Length > 8 ? Db.S(r[8]).Trim() : "";     // დოზა (dose)
                string pr = r.Length > 9 ? Db.S(r[9]).Trim() : "";     // ფორმა (form)

                // Georgian and English names appear together when both exist; for example, geo "X"
                // and eng "Y" give "X  ·  Y", while an empty geo gives just "Y".
                string title = (geo != "" ? geo : eng) + (eng != "" && geo != "" ? "  ·  " + eng : "");
                var bx = new Border { Padding = new Thickness(10, 7, 10, 7), CornerRadius = new CornerRadius(7), Cursor = System.Windows.Input.Cursors.Hand, Margin=new Thickness(0,0,0,1), Background = Brushes.Transparent};
                var line = new StackPanel();
                var nameRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                nameRow.Children.Add(new TextBlock { Text = title, FontSize = 12.5, FontWeight = FontWeights.Medium, Foreground = Ui.INK, TextTrimming = TextTrimming.CharacterEllipsis });
                if (dead) nameRow.Children.Add(new TextBlock { Text = "  (არააქტიური)", FontSize = 10.5, Foreground = Ui.WARN, VerticalAlignment = System.Windows.VerticalAlignment.Center });
                if (isLocal) nameRow.Children.Add(new Border { Background = Ui.WARNSOFT, CornerRadius = new CornerRadius(6), Padding = new Thickness(6, 1, 6, 1), Margin = new Thickness(7, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center, Child = new TextBlock { Text = "ლოკალური", FontSize = 9.5, Foreground = Ui.WARN } });
                line.Children.Add(nameRow);
                // Trace with gen "", dn "500 mg", pr "tab" and iss "": the dose takes no separator
                // because gen is empty, the form adds one, and the result is "500 mg  ·  tab".
                string detail = gen + (dn != "" ? (gen != "" ? "  ·  " : "") + dn : "") + (pr != "" ? "  ·  " + pr : "") + (iss != "" ? (gen != "" || dn != "" ? "  ·  " : "") + iss : "");
                if (mfr != "") detail += (detail != "" ? "  ·  " : "") + mfr;
                if (detail != "") line.Children.Add(new TextBlock { Text = detail, FontSize = 10.5, Foreground = Ui.INK3, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 1, 0, 0) });
                line.Children.Add(new TextBlock { Text = isLocal ? "ლოკალური კატალოგი" : "ID " + pid, FontSize = 9.5, Foreground = Ui.INK3, Margin = new Thickness(0, 1, 0, 0) });
                bx.Child = line;
                bx.MouseEnter += (_, _) => bx.Background = Ui.ACCSOFT;
                bx.MouseLeave += (_, _) => bx.Background = Brushes.Transparent;
                // Strength comes first from the displayed name, then from the English name if the
                // Georgian name has none, and finally the view's dose field overrides both.
                var nm = RxText.SplitName(geo != "" ? geo : eng);
                string gn = nm.Item1, pStr = nm.Item2;
                if (pStr == "" && geo != "" && eng != "") pStr = RxText.StrengthOf(eng);  // ძალა ინგლისური დასახელებიდან
                if (dn != "") pStr = dn;                                                   // v_drugs-ის დოზა
                // The inserted text is the name part followed by "/" and the generic; with no
                // generic and two different names, the English name part is used in its place.
                string pick = gn;
                if (gen != "") pick += "/" + gen;
                else if (eng != "" && geo != "" && !string.Equals(geo, eng, StringComparison.OrdinalIgnoreCase)) pick += "/" + RxText.SplitName(eng).Item1;
                long pidLocal = pid;
                bx.MouseLeftButtonUp += (_, _) => {
                    // Raising seq makes any search still in flight discard its results, and
                    // suppress stops the text write below from restarting the timer.
                    int bseq = ++seq; suppress = true;
                    // The finally block clears suppress even if setting the text throws.
                    try { box.Text = pick; } finally { suppress = false; }
                    box.CaretIndex = box.Text.Length;
                    // The dose box is overwritten only when it is empty or still holds the last
                    // automatic value. If the previous pick filled "500 mg", a new pick replaces
                    // it, but a dose the user typed, such as "1 tab", is kept.
                    if (_vfRxDose.TryGetValue(box, out var dz2))
                    {
                        string dv = dz2.Text.Trim();
                        if (dv == "" || (autoDose != "" && dv == autoDose)) { dz2.Text = pStr; autoDose = pStr; }
                    }
                    // The id is stored after the text write because the TextChanged handler
                    // removes it; storing it earlier would lose it.
                    _vfRxPid[box] = pidLocal;
                    VfShowDrugInfo(box, pidLocal, gen, mfr, isLocal);
                    pop.IsOpen = false;
                    VfMarkDirty();
                };
                listHost.Children.Add(bx);
            }
            pop.IsOpen = true;
        };
        // Typing turns the entry into free text, so the product id is dropped, the info bar is
        // hidden, the row is repainted and the debounce restarts unless code set the text.
        box.TextChanged += (_, _) => { _vfRxPid.Remove(box); if (_vfRxInfo.TryGetValue(box, out var ib)) ib.Visibility = Visibility.Collapsed; if (_vfRxPaint.TryGetValue(box, out var pt)) pt(); timer.Stop(); if (!suppress) timer.Start(); };
        // Leaving the box cancels any search that has not started yet.
        box.LostFocus += (_, _) => timer.Stop();
        // Escape is consumed only while the popup is open, so other Escape handling still works
        // when it is closed.
        box.PreviewKeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape && pop.IsOpen) { pop.IsOpen = false; e.Handled = true; } };
    }

    // --- ბარათი IV-200/ა: ღილაკი სათაურში ---
    private UIElement VfCardBtn(long patientUid, string patientName)
    {
        // Building the button also starts a silent, un-awaited check that creates and opens a card
        // for a patient who has none.
        var btn = Ui.HdrPillBtn(0xF2C2, "ბარათი IV-200/ა", false, () => _ = VfOpenCard(patientUid, patientName, false));
        _ = VfOpenCard(patientUid, patientName, true);      // ავტომ: არსებობს თუ არა ამ პაციენტისთვის ბარათი
        return btn;
    }

    /// <summary>autoOnly=true: თუ ბარათი უკვე არსებობს — არაფერი; თუ არა — იქმნება და იხსნება (შეცდომისას ჩუმად).
    ///  autoOnly=false (ღილაკი): არსებული ან ახალი ბარათის გახსნა; შეცდომისას — შეტყობინება.</summary>
    private async Task VfOpenCard(long patientUid, string patientName, bool autoOnly)
    {
        // Patients with an id of 0 or less are ignored.
        if (patientUid <= 0) return;
        long existing = 0;
        var (cs, cj) = await DocApi.Forms(patientUid);
        if (cs != 200) { if (!autoOnly) MessageBox.Show("ფორმების სია ვერ ჩაიტვირთა — შეამოწმეთ კავშირი.", "IV-200/ა", MessageBoxButton.OK, MessageBoxImage.Warning); return; }   // unknown whether a card exists: none is made
        // The first listed form whose formType equals VfCardType is taken as the existing card.
        if (cs == 200 && cj is { } fj && fj.TryGetProperty("rows", out var frs) && frs.ValueKind == System.Text.Json.JsonValueKind.Array)
            foreach (var fe in frs.EnumerateArray())
                if (DocApi.JS(fe, "formType") == VfCardType) { existing = DocApi.JN(fe, "id"); break; }
        // The silent check stops here, before any metadata is fetched.
        if (existing > 0 && autoOnly) return;               // ავტომ.: ბარათი უკვე არსებობს
        // Metadata is loaded for existing and new cards alike, because the editor always receives
        // it.
        var meta = await VfCardMeta(patientUid);            // პ/ნ, დაბ. თარიღი, სქესი, ტელ., მისამართი, ალერგიები, სისხლის ჯგუფი
        if (existing <= 0)
        {
            // Creation succeeds only when the status is 200 and the response has a numeric id;
            // anything else ends the method, showing a message only for button clicks.
            var (cs2, cj2) = await DocApi.CreateForm(new { patientUid, formType = VfCardType, title = VfCardTitle, category = VfCardCat });
            if (cs2 == 200 && cj2 is { } nj && nj.TryGetProperty("id", out var idn) && idn.ValueKind == System.Text.Json.JsonValueKind.Number)
                existing = idn.GetInt64();
            else { if (!autoOnly) MessageBox.Show("ბარათი ვერ შეიქმნა — შეამოწმეთ კავშირი.", "IV-200/ა", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        }
        // The editor opens as a modal dialog, owned by the host window when one is found.
        var w = new FormEditorWindow(existing, patientUid, patientName, VfCardType, VfCardTitle, VfCardCat, meta, null, 0);
        var owner = System.Windows.Window.GetWindow(Host);
        if (owner != null) w.Owner = owner;
        w.ShowDialog();
    }

    // --- მეტა: demographics (persons) + ალერგიები/სისხლის ჯგუფი სამედ. ბარათიდან ---
    private async Task<FormEditorWindow.PatMeta> VfCardMeta(long uid)
    {
        // Any exception is swallowed, so the caller gets whatever fields were filled before the
        // failure and defaults for the rest.
        var meta = new FormEditorWindow.PatMeta();
        try
        {
            var pr = await Db.RowsAsync(
                "SELECT COALESCE(full_name,''), COALESCE(pid,''), COALESCE(dob,''), COALESCE(gender,''), COALESCE(phone,''), COALESCE(address,'') FROM persons WHERE user_id=@u LIMIT 1",
                ("@u", uid));
            if (pr.Count > 0)
            {
                // The personal number, date and gender pass through the Ui normalisers, while
                // phone and address are only trimmed.
                meta.Pid = Ui.CleanPid(Db.S(pr[0][1]));
                meta.Dob = Ui.CleanDate(Db.S(pr[0][2]));
                meta.Gender = Ui.GenderLabel(Db.S(pr[0][3]));
                meta.Phone = Db.S(pr[0][4]).Trim();
                meta.Address = Db.S(pr[0][5]).Trim();
            }
            var (mcs, mcj) = await DocApi.GetMedcard(uid);
            if (mcs == 200 && mcj is { } mcE && mcE.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                meta.Allergies = DocApi.JS(mcE, "allergies");
                // Group and Rh are joined and trimmed, so "A" with an empty Rh gives "A" and two
                // empty values give "".
                meta.Blood = (DocApi.JS(mcE, "blood_group") + " " + DocApi.JS(mcE, "rh")).Trim();
            }
        }
        catch { }
        return meta;
    }

    // --- „ფორმა 200/ა-დან“ ღილაკი ---
    private UIElement VfFromExamBtn()
        => Ui.HdrPillBtn(0xF0EA, "ფორმა 200/ა-დან", false, () => VfPasteFromIv200(null));
}
