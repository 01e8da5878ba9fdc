/*
 * Builds and maintains the prescription rows of the visit editor. Per-row state is stored in
 * dictionaries keyed by the row's medication TextBox, and VfRxForget removes all of it at once.
 * VfRxCell collects a row's cells in a pending list, and VfRxPaint places them in the row grid
 * after focus moves; whether the row is locked depends on whether its grid holds the MoH button in
 * column 5. VfRxRecalc writes the total and dispensing quantity under a row using RxText.Total.
 * The schedule dialog edits stages of amount × times per day × days and writes back frequency,
 * duration and pack count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using GalveLix;

namespace brariNia
{
    public partial class DocMainWindow
    {
        // ===================== დანიშნულების სტრიქონები (VfAddRxRow-ის ნაწილები) =====================
        // სვეტები: მედიკამენტი (★) · დოზა · სიხშირე · ხანგრძლივობა · რაოდ. · MoH · ✕
        private static readonly double[] VfRxCols = { 0, 118, 168, 112, 72, 52, 26 };
        /// <summary>
        /// Hints by column for columns 0–4 only; columns 5 and 6 have none, so callers check `col
        /// &lt; VfRxHints.Length`.
        /// </summary>
        private static readonly string[] VfRxHints =
        {
            "მედიკამენტი — ძებნა კატალოგში (ქართ./ლათ. დასახელება, გენერიკი)",
            "დოზა — მაგ. 500 მგ ან 1 ტაბ.",
            "მიღება — მაგ. 1 ტაბ. დღეში 2-ჯერ, დილით და საღამოს",
            "ხანგრძლივობა — მაგ. 7 დღე, 2 კვირა",
            "რაოდენობა (შეფუთვა) გასაცემად",
        };

        /// <summary>ხელმოწერილ (არარედაქტირებად) ჩანაწერში დანიშნულება არ იცვლება.</summary>
        private bool VfRxLocked => _vfSigned;

        /// <summary>
        /// Header cells are added by VfRxTh, each in its column.
        /// </summary>
        private Grid _vfRxHead = new();
        /// <summary>
        /// Cleared whenever a new column-0 cell is created, so it only ever holds the cells of the
        /// row being built.
        /// </summary>
        private readonly List<(TextBox Box, int Col)> _vfRxPendingCells = new();   // VfRxCell-ის უჯრები, ჯერ ბადეში ჩაუსმელი
        private TextBox? _vfRxNewMed;                                              // აწყობილი სტრიქონის მედიკამენტის ველი
        /// <summary>
        /// The medication box of the row that has focus; VfRxPaint highlights that row and
        /// VfLostFocus clears it.
        /// </summary>
        private TextBox? _vfRxFocus;
        /// <summary>
        /// Label under each row where VfRxRecalc writes the total; a row without an entry gets no
        /// total.
        /// </summary>
        private readonly Dictionary<TextBox, TextBlock> _vfRxTotalTb = new();
        private readonly HashSet<TextBox> _vfRxLocalPid = new();              // ლოკალური კატალოგის პროდუქტი (MoH-ში არ არის)
        /// <summary>
        /// Once the catalog has answered, it is not checked again; a failed check is repeated on
        /// the next call.
        /// </summary>
        private bool _vfRxCatalogOk;

        /// <summary>სათაურის უჯრა. პირველი (col 0) ახალი რედაქტორის დასაწყისია — წინა ჩანაწერის სტრიქონები ლექსიკონებიდან ქრება.</summary>
        private void VfRxTh(string label, int col)
        {
            // The column-0 header marks the start of a new editor, so all row state from the
            // previous record is dropped first.
            if (col == 0)
            {
                // The keys of both dictionaries are merged and copied into a list first, because
                // VfRxForget removes entries from them during the loop.
                foreach (var m in _vfRxWrap.Keys.Concat(_vfRxPid.Keys).Distinct().ToList()) VfRxForget(m);
                _vfRxPendingCells.Clear(); _vfRxNewMed = null;
            }
            var t = new TextBlock
            {
                Text = label != "" ? label : col == 5 ? "MoH" : "", FontSize = 11, FontWeight = FontWeights.Medium,
                Foreground = Ui.INK3, Margin = new Thickness(col == 0 ? 9 : 3, 0, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = col == 5 ? "e-რეცეპტში გაგზავნა (MoH)" : col < VfRxHints.Length ? VfRxHints[col] : null,
            };
            Grid.SetColumn(t, col);
            _vfRxHead.Children.Add(t);
        }

        /// <summary>მედიკამენტების კატალოგი (v_drugs) პასუხობს? თუ არა — ექიმი იგებს, რომ სახელი ხელით უნდა ჩაწეროს.</summary>
        private async Task VfEnsureRxCatalog()
        {
            if (_vfRxCatalogOk) return;
            var rows = await SafeRows("SELECT product_id FROM v_drugs LIMIT 1");
            // The catalog counts as available if a one-row query returns a row. Otherwise the save
            // indicator warns that names must be typed by hand.
            _vfRxCatalogOk = rows.Count > 0;
            if (!_vfRxCatalogOk)
                VfSaveInd("მედიკამენტების კატალოგი მიუწვდომელია — დასახელება ჩაწერეთ ხელით", Ui.WARNSOFT, Ui.WARN);
        }

        /// <summary>სტრიქონის ერთი უჯრა (col 0 = მედიკამენტი). ბადეში VfRxPaint სვამს, როცა სტრიქონი დარეგისტრირდება.</summary>
        private TextBox VfRxCell(string value, string tip, int col)
        {
            var box = new TextBox
            {
                Text = value ?? "", FontSize = 13, Foreground = Ui.INK, Background = Ui.SURF, BorderBrush = Ui.LINE2,
                BorderThickness = new Thickness(1), Padding = new Thickness(7, 5, 7, 5), Margin = new Thickness(0, 0, 6, 0),
                VerticalContentAlignment = VerticalAlignment.Center, TextWrapping = col == 0 ? TextWrapping.Wrap : TextWrapping.NoWrap,
                ToolTip = tip != "" ? tip : col < VfRxHints.Length ? VfRxHints[col] : null,
            };
            // A column-0 cell starts a new row: it becomes the pending medication box and earlier
            // pending cells are dropped.
            if (col == 0) { _vfRxNewMed = box; _vfRxPendingCells.Clear(); }
            // The medication cell points to itself; later cells point to their row's medication
            // box, so focusing any cell highlights the whole row.
            var med = _vfRxNewMed ?? box;
            _vfRxPendingCells.Add((box, col));
            box.GotFocus += (_, _) => VfGotFocus(med);
            // Painting is deferred through VfLostFocus, so moving focus to another cell of the
            // same row does not flash the highlight.
            box.LostFocus += (_, _) => VfLostFocus(VfRxPaint);
            // Read-only cells are skipped because VfRxPaint locks cells by setting IsReadOnly.
            box.TextChanged += (_, _) => { if (!box.IsReadOnly) VfMarkDirty(); };
            return box;
        }

        /// <summary>
        /// Passes the frequency box directly, so the total uses it even if the row grid's Tag is
        /// not set yet.
        /// </summary>
        private void VfFreq(TextBox med, TextBox freq) => VfRxRecalc(med, freq);

        /// <summary>დოზის ძალა ≠ დასახელებაში მითითებული ძალა → ველი მონიშნულია.</summary>
        private void VfDoseInfo(TextBox med)
        {
            // Returns without action for rows that have no dose box.
            if (!_vfRxDose.TryGetValue(med, out var dz)) return;
            // Compares the strength found in the first "/"-separated part of the name with the
            // strength found in the dose.
            string want = RxText.SplitName(med.Text.Split('/')[0]).Strength, got = RxText.StrengthOf(dz.Text);
            // Warns only when both strengths are found and differ; a blank on either side keeps
            // the normal border and hint.
            bool off = want != "" && got != "" && want != got;
            dz.BorderBrush = off ? Ui.WARN : Ui.LINE2;
            dz.ToolTip = off ? "დოზა (" + got + ") განსხვავდება პრეპარატის ძალისგან (" + want + ") — შეამოწმეთ" : VfRxHints[1];
        }

        private void VfDoseTotal(TextBox med, TextBox qty, TextBlock total, string schedFreq)
        {
            // Registers the quantity and total boxes for this row, then recalculates using the
            // schedule frequency as a fallback.
            _vfRxQty[med] = qty; _vfRxTotalTb[med] = total;
            VfRxRecalc(med, null, schedFreq);
        }

        private void VfDurTotal(TextBox med, TextBox dur, TextBlock total)
        {
            _vfRxTotalTb[med] = total;
            VfRxRecalc(med);
        }

        /// <summary>სტრიქონის ველები (დოზა, სიხშირე, ხანგრძლ.) — ბადის Tag-იდან.</summary>
        private (TextBox Dose, TextBox Freq, TextBox Dur)? VfRxCellsOf(TextBox med)
            => _vfRxWrap.TryGetValue(med, out var w) && w.Child is Grid g && g.Tag is (TextBox _, TextBox dz, TextBox fr, TextBox du) ? (dz, fr, du) : null;

        /// <summary>ჯამი (RxText.Total; განაწილება იგებს) + გასაცემი რაოდენობა — სტრიქონის ქვეშ.</summary>
        private void VfRxRecalc(TextBox med, TextBox? freq = null, string schedFreq = "")
        {
            // Rows without a total label are not calculated.
            if (!_vfRxTotalTb.TryGetValue(med, out var tb)) return;
            var cells = VfRxCellsOf(med);
            string dose = _vfRxDose.TryGetValue(med, out var dz) ? dz.Text : "";
            // A frequency box passed in wins over the one in the grid Tag; a blank frequency falls
            // back to schedFreq.
            string fr = (freq ?? cells?.Freq)?.Text ?? "";
            if (fr.Trim() == "") fr = schedFreq;
            // The stored schedule JSON is passed along when the row has one.
            string total = RxText.Total(dose, fr, cells?.Dur.Text ?? "", _vfRxSched.TryGetValue(med, out var s) ? s : null);
            string qty = _vfRxQty.TryGetValue(med, out var q) ? q.Text.Trim() : "";
            // A total T with quantity 2 gives "T  ·  გასაცემი: 2"; with no total only "გასაცემი:
            // 2" is written, and with neither the label is empty.
            tb.Text = total + (qty != "" ? (total != "" ? "  ·  " : "") + "გასაცემი: " + qty : "");
            // An empty label is collapsed so it takes no space under the row.
            tb.Visibility = tb.Text != "" ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>სტრიქონების ფერი (ფოკუსი, ჩაკეტილი, კატალოგის გარეშე ჩაწერილი). ახალ სტრიქონზე ჯერ მისი უჯრები ჯდება ბადეში.</summary>
        private void VfRxPaint()
        {
            // Does nothing until the prescription list exists.
            if (_vfRxList == null) return;
            // Pending cells are placed only once the new row's border and grid are registered in
            // `_vfRxWrap`; until then they stay pending.
            if (_vfRxNewMed is { } nm && _vfRxPendingCells.Count > 0 && _vfRxWrap.TryGetValue(nm, out var nw) && nw.Child is Grid ng)
            {
                // MoH ღილაკი (სვეტი 5) მხოლოდ ცვლად სტრიქონს აქვს — იგივე პირობა, რაც VfAddRxRow-ის locked-ში
                bool locked = !ng.Children.OfType<Border>().Any(b => Grid.GetColumn(b) == 5);
                foreach (var (box, col) in _vfRxPendingCells)
                {
                    // Locked rows get read-only cells with a grey background.
                    box.IsReadOnly = locked;
                    if (locked) box.Background = Ui.SURF2;
                    Grid.SetRow(box, 0); Grid.SetColumn(box, col);
                    ng.Children.Add(box);
                }
                _vfRxPendingCells.Clear();
                // The last text block in the row's first WrapPanel is taken as its total label.
                if (ng.Children.OfType<WrapPanel>().FirstOrDefault()?.Children.OfType<TextBlock>().LastOrDefault() is { } tot) _vfRxTotalTb[nm] = tot;
                // Changes to the quantity recalculate the line under the row.
                if (_vfRxQty.TryGetValue(nm, out var qb)) qb.TextChanged += (_, _) => VfRxRecalc(nm);
                nw.Unloaded += (_, _) => { if (nw.Parent == null) VfRxForget(nm); };     // ✕ — სტრიქონი სიიდან ამოვიდა
                VfDoseInfo(nm);
                VfRxRecalc(nm);
            }
            // Rows no longer in the list are forgotten, except the row being built. The keys are
            // copied first because VfRxForget changes the dictionary.
            foreach (var gone in _vfRxWrap.Where(kv => kv.Key != _vfRxNewMed && kv.Value.Parent != _vfRxList).Select(kv => kv.Key).ToList())
                VfRxForget(gone);
            foreach (var (m, w) in _vfRxWrap)
            {
                // The focused row is highlighted, read-only rows are grey, and other rows are
                // transparent.
                bool focus = m == _vfRxFocus;
                w.Background = focus ? Ui.ACCSOFT : m.IsReadOnly ? Ui.SURF2 : Brushes.Transparent;
                w.BorderBrush = focus ? Ui.ACCBORDER : m.IsReadOnly ? Ui.LINE : Brushes.Transparent;
                // An editable row with a typed name but no catalog product id gets a warning
                // border and hint.
                bool free = !m.IsReadOnly && m.Text.Trim() != "" && !_vfRxPid.ContainsKey(m);
                m.BorderBrush = free ? Ui.WARN : Ui.LINE2;
                m.ToolTip = free ? "კატალოგიდან არ არის არჩეული — e-რეცეპტისთვის აირჩიეთ სიიდან" : VfRxHints[0];
            }
        }

        private void VfRxForget(TextBox med)
        {
            // Removes the row from every per-row dictionary and set, and clears the focus if it
            // pointed at this row.
            _vfRxPid.Remove(med); _vfRxQty.Remove(med); _vfRxDose.Remove(med); _vfRxUnid.Remove(med); _vfRxInfo.Remove(med);
            _vfRxWrap.Remove(med); _vfRxPaint.Remove(med); _vfRxId.Remove(med); _vfRxSched.Remove(med);
            _vfRxTotalTb.Remove(med); _vfRxLocalPid.Remove(med);
            if (_vfRxFocus == med) _vfRxFocus = null;
        }

        /// <summary>
        /// Records the focused row and repaints at once.
        /// </summary>
        private void VfGotFocus(TextBox med) { _vfRxFocus = med; VfRxPaint(); }

        // სხვა უჯრაზე გადასვლისას GotFocus ფოკუსს ისევ დააყენებს — ხატვა მის შემდეგ
        private void VfLostFocus(Action paint) { _vfRxFocus = null; Dispatcher.BeginInvoke(paint, DispatcherPriority.Input); }

        /// <summary>პროდუქტის ინფორმაცია სტრიქონის ქვეშ: გენერიკი, გაცემის წესი, მწარმოებელი, MoH ID (v_drugs).</summary>
        private async void VfShowDrugInfo(TextBox med, long productId, string generic, string manufacturer, bool isLocal = false)
        {
            // The local flag is set before the await, so the repaint shows it right away.
            if (isLocal) _vfRxLocalPid.Add(med); else _vfRxLocalPid.Remove(med);
            VfRxPaint();
            // Nothing is looked up when the row has no info label or no product id.
            if (!_vfRxInfo.TryGetValue(med, out var info) || productId <= 0) return;
            string iss = "";
            var rows = await SafeRows("SELECT COALESCE(generic,''), COALESCE(manufacturer,''), COALESCE(issuance,''), is_local FROM v_drugs WHERE product_id=@p LIMIT 1", ("@p", productId));
            // Also stops if the row was removed during the await, since its product id is then
            // gone.
            if (!_vfRxPid.TryGetValue(med, out var cur) || cur != productId) return;   // ამასობაში სხვა აირჩიეს
            if (rows.Count > 0)
            {
                // Values passed in win; the catalog fills only blanks.
                if (generic.Trim() == "") generic = Db.S(rows[0][0]);
                if (manufacturer.Trim() == "") manufacturer = Db.S(rows[0][1]);
                iss = Db.S(rows[0][2]);
                string lf = Db.S(rows[0][3]).Trim().ToLowerInvariant();
                // The is_local column is read as text; "true", "t" or "1" mark the product as
                // local.
                isLocal = isLocal || lf is "true" or "t" or "1";
                if (isLocal) _vfRxLocalPid.Add(med);
            }
            // Empty parts are dropped before joining. The last part is either the local-catalog
            // note or "MoH ID" followed by the product id.
            var parts = new[] { generic.Trim(), iss.Trim(), manufacturer.Trim(), isLocal ? "ლოკალური კატალოგი (MoH-ში არ არის)" : "MoH ID " + productId }
                .Where(p => p != "");
            info.Text = string.Join("  ·  ", parts);
            info.Visibility = Visibility.Visible;
        }

        // ---------- განაწილება / ტიტრაცია (RxSchedule) ----------
        private static readonly Regex SchedQtyRx = new(@"(\d+(?:[.,]\d+)?(?:\s*/\s*\d+)?|½|¼)\s*-?\s*(ტაბ|ტ\b|კაფს|კაფ|წვეთ|მლ|ამპ|ცალ)", RegexOptions.IgnoreCase);
        /// <summary>
        /// Group 1 catches forms like "2-ჯერ" and group 2 catches "x2" or "×2"; only one of them
        /// matches.
        /// </summary>
        private static readonly Regex SchedTimesRx = new(@"(\d+)\s*-?\s*ჯერ|[x×]\s*(\d+)", RegexOptions.IgnoreCase);

        /// <summary>განაწილება ჯერ არ არის — საწყისი ეტაპი დოზიდან/სიხშირიდან/ხანგრძლივობიდან, შემდეგ რედაქტორი.</summary>
        private void VfRxSchedDetect(TextBox med, Border btn, TextBlock btnText)
        {
            // Builds a first stage from the row's text, then opens the editor with it; if any cell
            // is missing, an empty string is used.
            var cells = VfRxCellsOf(med);
            string dose = cells?.Dose.Text ?? "", fr = cells?.Freq.Text ?? "", du = cells?.Dur.Text ?? "";
            var s = new RxSchedule();
            var st = new RxSchedule.Stage { Q = 1, N = 1 };
            // Looks for an amount and unit in the frequency first, then in the dose.
            var qm = SchedQtyRx.Match(fr); if (!qm.Success) qm = SchedQtyRx.Match(dose);
            if (qm.Success)
            {
                // Amounts that fail to parse or come out at 0 or below become 1.
                st.Q = VfSchedNum(qm.Groups[1].Value) is > 0 and var q ? q : 1;
                string u = qm.Groups[2].Value.ToLowerInvariant();
                // Finds the schedule unit that starts with the first three letters of the matched
                // unit (or all of it if shorter); with no match the default unit stays.
                s.Unit = RxSchedule.Units.FirstOrDefault(x => x.StartsWith(u.Length > 3 ? u[..3] : u)) ?? s.Unit;
            }
            var tm = SchedTimesRx.Match(fr);
            // A numeric count from 1 to 12 is used as is. Otherwise the Georgian words for once to
            // four times give 1 to 4, the highest match wins, and no match gives 1.
            if (tm.Success && int.TryParse(tm.Groups[1].Success ? tm.Groups[1].Value : tm.Groups[2].Value, out var n) && n is > 0 and <= 12) st.N = n;
            else st.N = new[] { "ერთხელ", "ორჯერ", "სამჯერ", "ოთხჯერ" }.Select((w, i) => fr.Contains(w) ? i + 1 : 0).Max() is > 0 and var wn ? wn : 1;
            // The first number in the duration gives the days: "2 კვირა" gives 14, "1 თვე" gives
            // 30, "10 დღე" gives 10. With no number D keeps its default.
            var dm = Regex.Match(du, @"(\d+)\s*(\p{L}*)");
            if (dm.Success && int.TryParse(dm.Groups[1].Value, out var d))
                st.D = dm.Groups[2].Value.StartsWith("კვირ") ? d * 7 : dm.Groups[2].Value.StartsWith("თვ") ? d * 30 : d;
            s.Stages.Add(st);
            VfRxSchedEdit(med, btn, btnText, s);
        }

        /// <summary>
        /// Parses an amount from text. Examples: "1 / 2" → 0.5; "1 1/2" → 1 + 0.5 = 1.5; "0,5" →
        /// 0.5; "½" → 0.5. Text that cannot be parsed, or a zero denominator, gives 0.
        /// </summary>
        private static double VfSchedNum(string t)
        {
            t = Regex.Replace((t ?? "").Trim(), @"\s*/\s*", "/").Replace(',', '.');   // „1 / 2“ = 1/2, not 1 and „/ 2“
            if (t == "½") return 0.5; if (t == "¼") return 0.25;
            int sp = t.IndexOf(' ');
            // A space before a fraction means a whole part plus a fraction, so each half is parsed
            // on its own and the results are added.
            if (sp > 0 && t.Contains('/')) return VfSchedNum(t[..sp]) + VfSchedNum(t[(sp + 1)..]);   // „1 1/2“
            t = t.Replace(" ", "");
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            int sl = t.IndexOf('/');
            if (sl > 0) return double.TryParse(t[..sl], System.Globalization.NumberStyles.Float, ci, out var a) && double.TryParse(t[(sl + 1)..], System.Globalization.NumberStyles.Float, ci, out var b) && b > 0 ? a / b : 0;
            return double.TryParse(t, System.Globalization.NumberStyles.Float, ci, out var v) ? v : 0;
        }

        /// <summary>ეტაპების რედაქტორი: რამდენი × დღეში რამდენჯერ × რამდენი დღე. შენახვისას „მიღება“, „ხანგრძლივობა“ და
        ///  შეფუთვების რაოდენობა თვითონ ჩაიწერება; ჯამს RxText.Total განრიგიდან ითვლის.</summary>
        private void VfRxSchedEdit(TextBox med, Border btn, TextBlock btnText, RxSchedule sched)
        {
            // Whether the row already had a schedule when the dialog opened; the remove button is
            // shown only then.
            bool had = _vfRxSched.ContainsKey(med);
            var dlg = new Window
            {
                Title = "განაწილება / ტიტრაცია — " + (med.Text.Trim() == "" ? "მედიკამენტი" : med.Text.Trim()),
                Width = 640, SizeToContent = SizeToContent.Height, MaxHeight = 720, ResizeMode = ResizeMode.NoResize,
                Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Ui.BG, FontFamily = Ui.F_SANS, ShowInTaskbar = false,
            };
            var root = new StackPanel { Margin = new Thickness(20, 16, 20, 16) };
            root.Children.Add(new TextBlock { Text = "განაწილება ეტაპებად", FontFamily = Ui.F_DISP, FontSize = 18, FontWeight = FontWeights.Bold, Foreground = Ui.INK });
            root.Children.Add(new TextBlock { Text = "ყოველი ეტაპი: რამდენი ერთ მიღებაზე × დღეში რამდენჯერ × რამდენი დღე (ცარიელი დღე = ხანგრძლივად). „მიღება“, „ხანგრძლივობა“ და ჯამი თვითონ ჩაიწერება.", FontSize = 12, Foreground = Ui.INK3, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 12) });

            TextBox Box(string v, double w) => new() { Text = v, Width = w, FontSize = 13, Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(0, 0, 8, 0), BorderBrush = Ui.LINE2, Background = Ui.SURF, VerticalContentAlignment = VerticalAlignment.Center };
            TextBlock Lbl(string t) => new() { Text = t, FontSize = 11.5, Foreground = Ui.INK3, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };

            var top = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
            var unit = new ComboBox { IsEditable = true, Width = 110, FontSize = 13, Text = sched.Unit, Margin = new Thickness(0, 0, 16, 0) };
            foreach (var u in RxSchedule.Units) unit.Items.Add(u);
            // The unit text is set again after the items are added to the combo box.
            unit.Text = sched.Unit;
            var pack = Box(sched.Pack > 0 ? sched.Pack.ToString() : "", 60);
            top.Children.Add(Lbl("ერთეული")); top.Children.Add(unit); top.Children.Add(Lbl("შეფუთვაში")); top.Children.Add(pack);
            root.Children.Add(top);

            var stages = new StackPanel();
            var rows = new List<(TextBox q, TextBox n, TextBox d, TextBox w, UIElement row)>();
            var preview = new TextBlock { FontSize = 12.5, Foreground = Ui.ACCS, FontWeight = FontWeights.Medium, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 12) };

            // Reads the dialog into a new schedule. Defaults: unit "ტაბ.", pack 0, times per day
            // 1, and 0 days meaning open-ended. Stages with an amount of 0 or less are dropped.
            RxSchedule Read()
            {
                string ut = (unit.Text ?? "").Trim();
                var s = new RxSchedule { Unit = ut == "" ? "ტაბ." : ut, Pack = int.TryParse(pack.Text.Trim(), out var p) && p > 0 ? p : 0 };
                foreach (var r in rows)
                    s.Stages.Add(new RxSchedule.Stage
                    {
                        Q = VfSchedNum(r.q.Text), N = int.TryParse(r.n.Text.Trim(), out var n) && n > 0 ? n : 1,
                        D = int.TryParse(r.d.Text.Trim(), out var d) && d > 0 ? d : 0, W = r.w.Text.Trim(),
                    });
                s.Stages.RemoveAll(x => x.Q <= 0);
                return s;
            }
            void Preview()
            {
                var s = Read();
                // The preview shows the frequency text, the duration when there is one, and the
                // total worked out with the strength in mg from the row's dose.
                preview.Text = s.Stages.Count == 0 ? "შეავსეთ მინიმუმ ერთი ეტაპის რაოდენობა."
                    : s.FreqText() + "\n" + (s.DurText() != "" ? "ხანგრძლივობა: " + s.DurText() + "\n" : "") + s.Total(RxText.StrengthMg(_vfRxDose.TryGetValue(med, out var dz) ? dz.Text : ""));
            }
            void AddStage(RxSchedule.Stage st)
            {
                var row = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
                // The amount is shown with at most two decimals in invariant format, so 0.5
                // appears as "0.5".
                var q = Box(st.Q.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture), 58); var n = Box(st.N.ToString(), 40);
                var d = Box(st.D > 0 ? st.D.ToString() : "", 50); var w = Box(st.W, 170);
                q.ToolTip = "რამდენი ერთ მიღებაზე (1, 1/2, 0.5)"; w.ToolTip = "დროები, მაგ. დილით და საღამოს";
                row.Children.Add(Lbl((rows.Count + 1) + ".")); row.Children.Add(q); row.Children.Add(Lbl("× დღეში")); row.Children.Add(n);
                row.Children.Add(Lbl("-ჯერ ·")); row.Children.Add(d); row.Children.Add(Lbl("დღე")); row.Children.Add(w);
                var del = new TextBlock { Text = "✕", FontSize = 13, Foreground = Ui.INK3, Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center, ToolTip = "ეტაპის წაშლა" };
                // The tuple is captured so the delete button removes this exact row from `rows`
                // and from the panel.
                var entry = (q, n, d, w, (UIElement)row);
                del.MouseLeftButtonUp += (_, _) => { rows.Remove(entry); stages.Children.Remove(row); Preview(); };
                row.Children.Add(del);
                foreach (var b in new[] { q, n, d, w }) b.TextChanged += (_, _) => Preview();
                rows.Add(entry);
                stages.Children.Add(row);
            }
            foreach (var st in sched.Stages) AddStage(st);
            // A blank stage of 1 × 1 is added if the schedule had no stages, so the dialog always
            // starts with one row.
            if (rows.Count == 0) AddStage(new RxSchedule.Stage { Q = 1, N = 1 });
            // The editable combo box reports typing through the routed TextChanged event.
            // Selection changes are previewed later, at Input priority, after the text has
            // updated.
            unit.AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => Preview()));
            unit.SelectionChanged += (_, _) => Dispatcher.BeginInvoke(Preview, DispatcherPriority.Input);
            pack.TextChanged += (_, _) => Preview();
            root.Children.Add(stages);
            var add = Ui.SmallButton(0xF067, "ეტაპის დამატება", false, () =>
            {
                // A new stage copies the amount and times per day of the last valid stage, but not
                // its days or timing text.
                var last = Read().Stages.LastOrDefault();
                AddStage(new RxSchedule.Stage { Q = last?.Q ?? 1, N = last?.N ?? 1 }); Preview();
            });
            add.HorizontalAlignment = HorizontalAlignment.Left;
            root.Children.Add(add);
            root.Children.Add(preview);
            Preview();

            // With null, the row's schedule is removed. Otherwise the JSON is stored, the
            // frequency and duration boxes are overwritten, and a pack count above 0 replaces the
            // quantity.
            void Apply(RxSchedule? s)
            {
                var cells = VfRxCellsOf(med);
                if (s == null) _vfRxSched.Remove(med);
                else
                {
                    _vfRxSched[med] = s.ToJson();
                    if (cells is { } c) { c.Freq.Text = s.FreqText(); c.Dur.Text = s.DurText(); }
                    if (s.Packs() > 0 && _vfRxQty.TryGetValue(med, out var qb)) qb.Text = s.Packs().ToString();
                }
                // The button text gets a check mark while a schedule is set, and its tooltip shows
                // the schedule's frequency.
                btnText.Text = (s != null ? "✓ " : "") + "განაწილება / ტიტრაცია";
                btn.ToolTip = s != null ? s.FreqText() : "რაოდენობის განაწილება ეტაპებად (ტიტრაცია)";
                VfRxRecalc(med);
                VfMarkDirty();
                // The dialog closes only after the row is recalculated and marked as changed.
                dlg.Close();
            }
            var bar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            if (had) bar.Children.Add(Ui.SmallButton("განაწილების მოხსნა", false, () => Apply(null)));
            bar.Children.Add(Ui.SmallButton("გაუქმება", false, dlg.Close));
            bar.Children.Add(Ui.SmallButton("შენახვა", true, () =>
            {
                var s = Read();
                // Saving with no valid stage shows a notice and leaves the dialog open.
                if (s.Stages.Count == 0) { MessageBox.Show(dlg, "შეავსეთ მინიმუმ ერთი ეტაპის რაოდენობა.", dlg.Title, MessageBoxButton.OK, MessageBoxImage.Information); return; }
                Apply(s);
            }));
            root.Children.Add(bar);
            dlg.Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            // Escape closes the dialog the same way as the cancel button, without applying
            // anything.
            dlg.KeyDown += (_, e) => { if (e.Key == Key.Escape) dlg.Close(); };
            // The dialog is modal, so the caller waits until it is closed.
            dlg.ShowDialog();
        }
    }
}
