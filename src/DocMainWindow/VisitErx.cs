/*
 * Sends one prescription line of the visit record to the MoH e-prescription service and shows the
 * send status of every line. The row's "MoH" button handler first ties the line to a server id
 * (VfRxEnsureId may run SaveAll and then match the reloaded record), then VfErxSend resolves a
 * catalog product (through the VfErxPickProduct dialog when none or a local one is set), the
 * diagnosis and, where needed, a MoH personal number, asks for confirmation and submits. Each
 * submit result is written to _vfRxMoh, which VfMohSection reads to render the panel shown on
 * signed records. The _vfErxBusy flag is shared by the row button and the panel's send buttons, so
 * only one send runs at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GalveLix;

namespace brariNia
{
    public partial class DocMainWindow
    {
        // ===================== e-რეცეპტი (MoH): სტრიქონის გაგზავნა =====================
        private bool _vfErxBusy;

        /// <summary>„MoH“ ღილაკი: სტრიქონი ინახება, ეძებნება MoH-ის პროდუქტი და (უცხოელისთვის) პირადი ნომერი,
        ///  იგზავნება e-რეცეპტში; წარმატებისას იმავე ადგილას ჩაკეტილ სტრიქონად ხელახლა იხატება.</summary>
        private async void VfRxToMedEPrescription(Grid row)
        {
            // The row's Tag must hold the four cell TextBoxes (medication, dose, frequency,
            // duration); for any other row, or with no rx list, the click does nothing.
            if (_vfRxList == null || row.Tag is not (TextBox med, TextBox dz, TextBox fr, TextBox du)) return;
            if (med.Text.Trim() == "") { MessageBox.Show("ჯერ ჩაწერეთ ან აირჩიეთ მედიკამენტი.", "e-რეცეპტი (MoH)", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            // The busy check comes after the empty-medication message, so a repeated click during
            // a send is ignored silently; finally resets the flag even when a dialog path returns
            // early.
            if (_vfErxBusy) return;
            _vfErxBusy = true;
            try
            {
                // A non-positive id means the line could not be tied to a server row; while a
                // signed record is being edited VfRxEnsureId does not save at all, so the message
                // points the user to the separate save-changes action instead.
                long rxId = await VfRxEnsureId(med);
                if (rxId <= 0)
                {
                    MessageBox.Show(_vfEditingSigned ? "ახალი ან შეცვლილი სტრიქონის გასაგზავნად ჯერ დააჭირეთ „ცვლილებების შენახვა“."
                                                     : "სტრიქონი სერვერზე ჯერ ვერ შეინახა — შეამოწმეთ კავშირი და სცადეთ ხელახლა.",
                        "e-რეცეპტი (MoH)", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // Quantity, schedule and product id are kept in side dictionaries keyed by the
                // medication TextBox; a missing entry becomes empty text or product 0, and product
                // 0 makes VfErxSend ask for a catalog product.
                string qty = _vfRxQty.TryGetValue(med, out var q) ? q.Text.Trim() : "";
                string sched = _vfRxSched.TryGetValue(med, out var s) ? s : "";
                long pid = _vfRxPid.TryGetValue(med, out var p) ? p : 0;
                // The last argument flags a locally chosen product, which also forces a catalog
                // pick.
                var r = await VfErxSend(rxId, med.Text.Trim(), dz.Text.Trim(), fr.Text.Trim(), du.Text.Trim(), qty, sched, pid, _vfRxLocalPid.Contains(med));
                // On failure, or when the row's wrapper is no longer tracked, the editable row
                // stays untouched.
                if (!r.Ok || !_vfRxWrap.TryGetValue(med, out var wrap)) return;
                // VfAddRxRow appends the locked row at the end, so the old wrapper's index is
                // taken first and the new row is moved into that slot afterwards. Example: the
                // wrapper sits at index 1 of 3; the new row is appended at 3, the old one is
                // removed so the new one is at 2, and since 1 < 3 it is moved to 1.
                int idx = _vfRxList.Children.IndexOf(wrap);
                VfAddRxRow(med.Text.Trim(), dz.Text.Trim(), fr.Text.Trim(), du.Text.Trim(), r.ProductId, qty, r.Recipe, rxId, sched, true);
                var fresh = _vfRxList.Children[^1];
                _vfRxList.Children.Remove(wrap);
                VfRxForget(med);
                if (idx >= 0 && idx < _vfRxList.Children.Count) { _vfRxList.Children.Remove(fresh); _vfRxList.Children.Insert(idx, fresh); }
            }
            finally { _vfErxBusy = false; }
        }

        /// <summary>სტრიქონის id სერვერზე. ახალი/შეცვლილი სტრიქონი ჯერ ინახება (SaveAll), შემდეგ id ჩანაწერიდან იკითხება
        ///  (იგივე id, ან იგივე შიგთავსის ჯერ არავისზე მიბმული სტრიქონი).</summary>
        private async Task<long> VfRxEnsureId(TextBox med)
        {
            // A cached id is returned directly only when nothing is unsaved, because pending edits
            // have not reached the server yet.
            long known = _vfRxId.TryGetValue(med, out var k) ? k : 0;
            if (known > 0 && !_vfDirty) return known;
            // With no record, or while a signed record is being edited, nothing is saved here, so
            // the caller gets the cached id or 0.
            if (_vfRecordId <= 0 || _vfEditingSigned) return known;   // ჩასწორებისას სერვერზე „ცვლილებების შენახვა“ ინახავს
            await SaveAll();
            // VfPut stores ids from the PUT response when its rx array matches the sent lines; if
            // that happened and no new edit arrived during the save, that id is used.
            if (_vfRxId.TryGetValue(med, out var saved) && saved > 0 && !_vfDirty) return saved;   // PUT-ის პასუხმა id მიანიჭა
            var (st, j) = await DocApi.GetRecord(_vfRecordId);
            // Otherwise the record is re-read; a failed read or a missing rx array falls back to
            // the cached id, and a cached id still present on the server wins.
            if (st != 200 || j is not { } b || !b.TryGetProperty("rx", out var rx) || rx.ValueKind != JsonValueKind.Array) return known;
            var ids = rx.EnumerateArray().Select(x => DocApi.JN(x, "id")).ToList();
            if (known > 0 && ids.Contains(known)) return known;
            // Fallback match: the first server row whose id is not already mapped to another
            // TextBox and whose trimmed medication, dose, frequency and duration equal this row's
            // cells is adopted and cached. Null cells compare as empty text. Example: two
            // identical lines; the first box claims id 10, so the second skips 10 as taken and
            // gets 11.
            var cells = VfRxCellsOf(med);
            var taken = _vfRxId.Where(kv => kv.Key != med).Select(kv => kv.Value).ToHashSet();
            string Norm(string? v) => (v ?? "").Trim();
            foreach (var x in rx.EnumerateArray())
            {
                long id = DocApi.JN(x, "id");
                if (id <= 0 || taken.Contains(id)) continue;
                if (Norm(DocApi.JS(x, "medication")) == Norm(med.Text) && Norm(DocApi.JS(x, "dose")) == Norm(cells?.Dose.Text)
                    && Norm(DocApi.JS(x, "frequency")) == Norm(cells?.Freq.Text) && Norm(DocApi.JS(x, "duration")) == Norm(cells?.Dur.Text))
                { _vfRxId[med] = id; return id; }
            }
            // No match yields 0, even when a cached id existed but is no longer on the server.
            return 0;
        }

        /// <summary>ერთი სტრიქონის გაგზავნა: MoH-ის პროდუქტი (v_drugs-ის არჩევანი, ან ეროვნული კატალოგიდან), დიაგნოზი,
        ///  უცხოელის MoH ნომერი (ErxForeignPnWindow), დადასტურება, SubmitErx. შედეგი _vfRxMoh-შიც ჩაიწერება.</summary>
        private async Task<(bool Ok, string Recipe, long ProductId)> VfErxSend(long rxId, string med, string dose, string freq, string dur,
            string qty, string sched, long productId, bool localProduct)
        {
            const string T = "e-რეცეპტი (MoH)";
            // The failure result carries the incoming productId back unchanged.
            var fail = (false, "", productId);
            if (_vfRecordId <= 0 || _vfPatientUid <= 0) return fail;
            // The diagnosis flagged primary (Item3) is preferred; FirstOrDefault on the tuple list
            // gives a default tuple with null code when none is flagged, and then the first
            // diagnosis is used.
            string icd = _vfDx.FirstOrDefault(d => d.Item3).Item1 ?? "";
            if (icd == "") icd = _vfDx.Count > 0 ? _vfDx[0].Item1 : "";
            if (icd == "") { MessageBox.Show("e-რეცეპტისთვის ჯერ მიუთითეთ დიაგნოზი (ICD-10).", T, MessageBoxButton.OK, MessageBoxImage.Information); return fail; }

            // Submission needs a catalog product id; a missing or locally chosen product makes the
            // user pick one.
            if (productId <= 0 || localProduct)
            {
                string[] parts = med.Split('/');       // კატალოგიდან არჩეული: „დასახელება/გენერიკი“ — ძებნა INN-ით
                // For "name/generic" text the part after the last slash is searched when it has at
                // least 3 characters, otherwise the name part of RxText.SplitName. Example:
                // "Brand/paracetamol" searches "paracetamol"; "Brand/ab" searches the name split
                // from "Brand".
                var pick = VfErxPickProduct(parts.Length > 1 && parts[^1].Trim().Length >= 3 ? parts[^1].Trim() : RxText.SplitName(parts[0]).Name);
                // Closing the picker without a choice returns 0 and aborts the send.
                if (pick <= 0) return fail;
                productId = pick;
            }

            // ქართველი პაციენტი = 11-ნიშნა პირადი ნომერი; სხვას MoH-ის ნომერი სჭირდება
            string pn = "";
            var pr = await SafeRows("SELECT COALESCE(pid,'') FROM persons WHERE user_id=@u LIMIT 1", ("@u", _vfPatientUid));
            string pidNo = pr.Count > 0 ? Db.S(pr[0][0]).Trim() : "";
            // Only a stored value of exactly 11 digits skips the MoH number lookup, leaving pn
            // empty.
            if (!(pidNo.Length == 11 && pidNo.All(char.IsDigit)))
            {
                var (mc, mj) = await DocApi.MohPnGet(_vfPatientUid);
                pn = mc == 200 && mj is { } m ? DocApi.JS(m, "pn").Trim() : "";
                // When the server has no MoH number, the entry window opens; cancelling it aborts,
                // and after saving the number is read again from the server.
                if (pn == "")
                {
                    var w = new ErxForeignPnWindow(_vfPatientUid) { Owner = this };
                    w.ShowDialog();
                    if (!w.Saved) return fail;
                    var (mc2, mj2) = await DocApi.MohPnGet(_vfPatientUid);
                    pn = mc2 == 200 && mj2 is { } m2 ? DocApi.JS(m2, "pn").Trim() : "";
                }
            }

            string line = RxText.Line(med, dose, freq, dur);
            // The confirmation lists the formatted line, the quantity only when present, and the
            // diagnosis; any answer but OK stops before the network call.
            if (MessageBox.Show("e-რეცეპტში გაიგზავნება:\n\n" + line + (qty != "" ? "\nრაოდენობა: " + qty : "") + "\nდიაგნოზი: " + icd + "\n\nგაგზავნის შემდეგ სტრიქონი აღარ შეიცვლება და არ წაიშლება. გავაგზავნო?",
                    T, MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return fail;

            var (code, j) = await DocApi.SubmitErx(_vfRecordId, rxId, new
            {
                productId, medication = med, dose, frequency = freq, duration = dur, qty, schedule = sched, icd10 = icd, pn,
            });
            // Each field is read only when the response is a JSON object, otherwise it stays
            // empty.
            string status = j is { ValueKind: JsonValueKind.Object } b ? DocApi.JS(b, "status") : "";
            string recipe = j is { ValueKind: JsonValueKind.Object } b2 ? DocApi.JS(b2, "recipeNo") : "";
            string unid = j is { ValueKind: JsonValueKind.Object } b3 ? DocApi.JS(b3, "unid") : "";
            string err = j is { ValueKind: JsonValueKind.Object } b4 ? DocApi.JS(b4, "error") : "";
            // Success needs HTTP 200 plus either status "sent" or a non-empty recipe number.
            bool ok = code == 200 && (status == "sent" || recipe != "");
            // _vfRxMoh keeps one entry per rx id, replaced in place or appended; a failed send
            // stores its status and error with an empty recipe, so VfMohSection shows the line as
            // unsent with the error.
            int i = _vfRxMoh.FindIndex(x => x.Item1 == rxId);
            var entry = (rxId, med, dose, freq, dur, ok ? "sent" : status, ok ? recipe : "", ok ? "" : err, unid, productId);
            if (i >= 0) _vfRxMoh[i] = entry; else _vfRxMoh.Add(entry);
            if (ok)
            {
                VfSaveInd("✓ e-რეცეპტი გაიგზავნა" + (recipe != "" ? " · N'" + recipe : ""), Ui.OKSOFT, Ui.OK);
                return (true, recipe, productId);
            }
            // Code 0 is treated as no connection at all.
            MessageBox.Show(code == 0 ? "MoH-ს ვერ დავუკავშირდით — რეცეპტი არ გაიგზავნა." : "e-რეცეპტი ვერ გაიგზავნა: " + (err != "" ? err : "შეცდომა " + code),
                T, MessageBoxButton.OK, MessageBoxImage.Warning);
            return fail;
        }

        /// <summary>MoH-ის ეროვნული კატალოგი (DocApi.ErxProducts): ძებნა INN/დასახელებით და არჩევა. 0 = გაუქმდა.</summary>
        private long VfErxPickProduct(string query)
        {
            // chosen changes only when a result row is clicked, so the cancel button, Escape or
            // closing the window all return 0.
            long chosen = 0;
            var dlg = new Window { Title = "MoH კატალოგი — პროდუქტის არჩევა", Width = 560, Height = 540, Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Ui.BG, FontFamily = Ui.F_SANS, ShowInTaskbar = false };
            var dp = new DockPanel { Margin = new Thickness(18) };
            var head = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            head.Children.Add(new TextBlock { Text = "აირჩიეთ პროდუქტი ეროვნული კატალოგიდან", FontFamily = Ui.F_DISP, FontSize = 17, FontWeight = FontWeights.Bold, Foreground = Ui.INK });
            head.Children.Add(new TextBlock { Text = "e-რეცეპტს სჭირდება MoH-ის პროდუქტის ID — ეს მედიკამენტი კატალოგიდან არ არის არჩეული (ან ლოკალურია).", FontSize = 12, Foreground = Ui.INK3, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 10) });
            TextBox? qBox = null;
            int seq = 0;
            var list = new StackPanel();
            // SearchBox re-runs Load on text changes; qBox is assigned through the out parameter
            // and captured by the local Load below.
            var search = Ui.SearchBox("INN ან დასახელება…", q => _ = Load(), out qBox);
            head.Children.Add(search);
            DockPanel.SetDock(head, Dock.Top); dp.Children.Add(head);
            var cancel = Ui.SmallButton("გაუქმება", false, dlg.Close);
            cancel.HorizontalAlignment = HorizontalAlignment.Right; cancel.Margin = new Thickness(0, 10, 0, 0);
            DockPanel.SetDock(cancel, Dock.Bottom); dp.Children.Add(cancel);
            dp.Children.Add(Ui.SlimScroll(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }));
            async Task Load()
            {
                // While the box shows its placeholder (INK3 foreground and text equal to its Tag),
                // the query counts as empty.
                string q = qBox!.Foreground == Ui.INK3 && qBox.Text == qBox.Tag as string ? "" : qBox.Text.Trim();
                // seq numbers each search; a reply whose number is no longer the latest is dropped
                // after the await. Example: typing gives searches 1 and 2; if reply 1 arrives
                // last, 1 != 2 and it is ignored.
                int my = ++seq;
                list.Children.Clear();
                // Queries shorter than 2 characters never reach the server.
                if (q.Length < 2) { list.Children.Add(Ui.EmptyState("ჩაწერეთ მინიმუმ 2 სიმბოლო.")); return; }
                list.Children.Add(Ui.LoadingBlock("ეძებს MoH კატალოგში…"));
                var (st, j) = await DocApi.ErxProducts(q);
                if (my != seq) return;
                list.Children.Clear();
                // A non-200 status or missing rows array shows an error block with a retry; status
                // 0 means no connection.
                if (st != 200 || j is not { } b || !b.TryGetProperty("rows", out var rows) || rows.ValueKind != JsonValueKind.Array)
                { list.Children.Add(Ui.ErrorBlock(st == 0 ? "სერვერთან კავშირი ვერ დამყარდა." : "კატალოგი ვერ ჩაიტვირთა (" + st + ").", () => _ = Load())); return; }
                foreach (var r in rows.EnumerateArray())
                {
                    long id = DocApi.JN(r, "productId");
                    // Rows without a positive productId are skipped, so the not-found message can
                    // appear even when the server returned rows.
                    if (id <= 0) continue;
                    var sp = new StackPanel();
                    sp.Children.Add(new TextBlock { Text = DocApi.JS(r, "name"), FontSize = 13, FontWeight = FontWeights.Medium, Foreground = Ui.INK, TextWrapping = TextWrapping.Wrap });
                    // The detail line joins only the non-blank generic, dose, form and
                    // manufacturer, always followed by the id.
                    string det = string.Join("  ·  ", new[] { DocApi.JS(r, "generic"), DocApi.JS(r, "dose"), DocApi.JS(r, "form"), DocApi.JS(r, "manufacturer"), "ID " + id }.Where(x => x.Trim() != ""));
                    sp.Children.Add(new TextBlock { Text = det, FontSize = 11, Foreground = Ui.INK3, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
                    // An inactive product is only marked; it stays selectable.
                    if (DocApi.JS(r, "active") is "0" or "False" or "false")
                        sp.Children.Add(new TextBlock { Text = "არააქტიური", FontSize = 10.5, Foreground = Ui.WARN });
                    var row = new Border { Background = Ui.SURF, BorderBrush = Ui.LINE, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(9), Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 0, 6), Cursor = Cursors.Hand, Child = sp };
                    row.MouseEnter += (_, _) => row.Background = Ui.ACCSOFT;
                    row.MouseLeave += (_, _) => row.Background = Ui.SURF;
                    // Closing the dialog ends ShowDialog, after which the stored id is returned.
                    row.MouseLeftButtonUp += (_, _) => { chosen = id; dlg.Close(); };
                    list.Children.Add(row);
                }
                if (list.Children.Count == 0) list.Children.Add(Ui.EmptyState("კატალოგში ვერ მოიძებნა — სცადეთ გენერიკული დასახელება (INN)."));
            }
            // Setting the foreground to INK before the text keeps Load's placeholder test from
            // matching, so the prefilled query is searched.
            if (query.Trim() != "") { qBox!.Foreground = Ui.INK; qBox.Text = query.Trim(); }   // ძებნა იწყება (SearchBox-ის დაყოვნებით)
            else list.Children.Add(Ui.EmptyState("ჩაწერეთ INN ან დასახელება."));
            dlg.KeyDown += (_, e) => { if (e.Key == Key.Escape) dlg.Close(); };
            dlg.Content = dp;
            dlg.ShowDialog();
            return chosen;
        }

        /// <summary>ხელმოწერილ ჩანაწერში: თითო დანიშნულების სტრიქონის e-რეცეპტის სტატუსი (გაგზავნილი N'…, შეცდომა,
        ///  გაუგზავნელი) და გაუგზავნელის გაგზავნა.</summary>
        private UIElement VfMohSection()
        {
            var host = new Border
            {
                Background = Ui.SURF2, BorderBrush = Ui.LINE, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 4, 0, 12),
            };
            // Fill rebuilds the host's whole content from _vfRxMoh; it runs once here and again
            // after each send attempt from its buttons.
            void Fill()
            {
                var sp = new StackPanel();
                // Lines with a blank medication are left out; a line counts as sent when its
                // status is "sent" or it has a recipe number, the same test used per row below.
                var lines = _vfRxMoh.Where(x => x.Item2.Trim() != "").ToList();
                int sent = lines.Count(x => x.Item6 == "sent" || x.Item7 != "");
                var hd = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
                var ic = Ui.Fa(0xF484, 13, Ui.ACC); ic.Margin = new Thickness(0, 0, 8, 0); ic.VerticalAlignment = VerticalAlignment.Center;
                hd.Children.Add(ic);
                hd.Children.Add(new TextBlock { Text = "e-რეცეპტი (MoH)", FontSize = 13, FontWeight = FontWeights.Medium, Foreground = Ui.INK2, VerticalAlignment = VerticalAlignment.Center });
                // The badge is green only when every listed line is sent, otherwise
                // warning-coloured.
                if (lines.Count > 0) { var bd = Ui.Badge(sent + " / " + lines.Count + " გაგზავნილი", sent == lines.Count ? Ui.OKSOFT : Ui.WARNSOFT, sent == lines.Count ? Ui.OK : Ui.WARN); bd.Margin = new Thickness(10, 0, 0, 0); hd.Children.Add(bd); }
                sp.Children.Add(hd);
                if (lines.Count == 0)
                    sp.Children.Add(new TextBlock { Text = "დანიშნულებაში მედიკამენტი არ არის.", FontSize = 12, Foreground = Ui.INK3 });
                foreach (var x in lines)
                {
                    var (id, med, dose, freq, dur, status, recipe, error, unid, pid) = x;
                    bool isSent = status == "sent" || recipe != "";
                    var g = new Grid { Margin = new Thickness(0, 0, 0, 7) };
                    g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    var left = new StackPanel();
                    left.Children.Add(new TextBlock { Text = RxText.WithMohCode(RxText.Line(med, dose, freq, dur), recipe), FontSize = 12.5, Foreground = Ui.INK, TextWrapping = TextWrapping.Wrap });
                    // An error is shown only for lines still unsent.
                    if (!isSent && error != "")
                        left.Children.Add(new TextBlock { Text = "✗ " + error, FontSize = 11, Foreground = Ui.RED, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
                    g.Children.Add(left);
                    FrameworkElement right;
                    if (isSent) right = Ui.Badge("✓ გაგზავნილია" + (unid != "" ? " · " + unid : ""), Ui.OKSOFT, Ui.OK);
                    else
                    {
                        // The id is copied into a local so each button's closure keeps its own
                        // line.
                        long rid = id;
                        right = Ui.SmallButton(0xF1D8, "გაგზავნა", false, async () =>
                        {
                            if (_vfErxBusy) return;
                            _vfErxBusy = true;
                            try
                            {
                                // ჩაკეტილი სტრიქონის ველებიდან რაოდენობა/განაწილება (ჩანაწერის ხედში ისინი ჩანს)
                                var medBox = _vfRxId.FirstOrDefault(kv => kv.Value == rid).Key;
                                // The editor TextBox is found by reverse lookup of the rx id in
                                // _vfRxId; when none maps to it, quantity and schedule are empty
                                // and the product is not treated as local.
                                string qty = medBox != null && _vfRxQty.TryGetValue(medBox, out var qb) ? qb.Text.Trim() : "";
                                string sch = medBox != null && _vfRxSched.TryGetValue(medBox, out var sv) ? sv : "";
                                // The product id comes from the stored _vfRxMoh entry.
                                var r = await VfErxSend(rid, med, dose, freq, dur, qty, sch, pid, medBox != null && _vfRxLocalPid.Contains(medBox));
                                // On success the locked row's status text in the editor also shows
                                // the recipe number.
                                if (r.Ok && medBox != null && _vfRxUnid.TryGetValue(medBox, out var ub))
                                { ub.Text = "✓ MoH: (N'" + r.Recipe + "')  ·  e-რეცეპტში გაგზავნილია — სტრიქონი აღარ იცვლება და არ იშლება"; ub.Visibility = Visibility.Visible; }
                            }
                            finally { _vfErxBusy = false; }
                            // Re-rendering after the send turns a sent line's button into the sent
                            // badge.
                            Fill();
                        });
                        right.Margin = new Thickness(10, 0, 0, 0);
                    }
                    right.VerticalAlignment = VerticalAlignment.Top;
                    Grid.SetColumn(right, 1);
                    g.Children.Add(right);
                    sp.Children.Add(g);
                }
                host.Child = sp;
            }
            Fill();
            return host;
        }
    }
}
