/*
 * Builds the views of an old eTicket visit: a modal visit window, and a full details page that
 * puts the archived visit next to the current doctor's own record for it. Diagnoses and
 * prescriptions are matched by day or by medical case, and same-day rows take precedence when any
 * exist. AddDxRxSections renders them in both views. OpenVisitDetail loads data in two parallel
 * batches and replaces Host.Child only if its loading placeholder is still there. Single-field
 * structs wrap the values passed by ref to the section helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GalveLix;

namespace brariNia;

public partial class DocMainWindow
{
    // ── დამხმარეების (AddSection, JsonStr, AddIdChip, JoinTexts, FieldValue) ზონის სტრუქტურები ───
    private struct SectionsPanel { public StackPanel sp; }                           // სექციების პანელი
    private struct RecordJson { public JsonElement json; }                           // ჩანაწერის JSON
    private struct IdChipRow { public WrapPanel idChips; }                           // იდენტიფიკატორის ჩიპები
    private struct SectionTexts { public Dictionary<string, List<string>> texts; }   // ტექსტები სექციების მიხედვით
    private struct VisitFields { public List<(string, string)> fields; }             // ველი → მნიშვნელობა

    // ── ძველი (eTicket) ვიზიტის დიაგნოზები და დანიშნულებები ───
    // med_diagnoses / med_prescriptions: იგივე დღე (created, MV_DAY) ან იგივე შემთხვევა (med_case_id);
    // იმავე დღის ჩანაწერი თუ არის — მხოლოდ ის (როგორც ტექსტებში). dx: [0]=კოდი, [1]=სახელი; rx: [0]=წამალი, [1]=დოზა, [2]=სიხშირე, [3]=ხანგრძლივობა.
    private async Task<(List<object[]> dxs, List<object[]> rxs)> LoadVisitDxRx(long patientUid, string dmy, long medCaseId)
    {
        string iso = DmyToIso(dmy);
        // With neither a convertible day nor a case id there is nothing to match, so empty lists
        // are returned without querying.
        if (iso == "" && medCaseId <= 0) return (new List<object[]>(), new List<object[]>());
        // The @iso<>'' and @m > 0 guards switch each half of the OR off, so a row matches by day,
        // by case, or both.
        string where = " WHERE v.patient_id=@u AND ((@iso<>'' AND " + MV_DAY + "=@iso) OR (@m > 0 AND v.med_case_id=@m))";
        // same is 1 for rows on the visit day. It is the extra last column that Pick reads and
        // then drops.
        string same = ", CASE WHEN @iso<>'' AND " + MV_DAY + "=@iso THEN 1 ELSE 0 END same";
        var dxT = SafeRows("SELECT COALESCE(v.icd10_code,''), COALESCE(v.icd10_name,'')" + same + " FROM med_diagnoses v" + where + " ORDER BY v.id LIMIT 60",
            ("@u", patientUid), ("@iso", iso), ("@m", medCaseId));
        var rxT = SafeRows("SELECT COALESCE(v.medication,''), COALESCE(v.dose,''), COALESCE(v.frequency,''), COALESCE(v.duration,'')" + same + " FROM med_prescriptions v" + where + " ORDER BY v.id LIMIT 60",
            ("@u", patientUid), ("@iso", iso), ("@m", medCaseId));
        // Both queries run concurrently, and .Result is read only after WhenAll.
        await Task.WhenAll(dxT, rxT);
        // If any row is same-day, only same-day rows are kept; otherwise all case matches are. The
        // flag column is cut off, values become trimmed strings, rows whose key columns are all
        // blank go, and duplicates are removed by joining every column with '|'. Example: (J06,
        // ARI, 1), (J06, ARI, 1), (I10, X, 0) gives one row, (J06, ARI).
        static List<object[]> Pick(List<object[]> rows, int sameCol, int keyCols)
        {
            bool anySame = rows.Any(r => Ui.ToL(r[sameCol]) == 1);
            var seen = new HashSet<string>();
            return rows.Where(r => !anySame || Ui.ToL(r[sameCol]) == 1)
                .Select(r => r.Take(sameCol).Select(c => (object)Db.S(c).Trim()).ToArray())
                .Where(r => r.Take(keyCols).Any(c => (string)c != "") && seen.Add(string.Join("|", r)))
                .ToList();
        }
        // A diagnosis is kept when its code or name is non-blank. A prescription needs a non-blank
        // medication.
        return (Pick(dxT.Result, 2, 2), Pick(rxT.Result, 4, 1));
    }

    // ── ერთი ძველი ვიზიტის ფანჯარა: დიაგნოზი, დანიშნულება, აკრეფილი ტექსტი; კოპირება, ჩასწორება ───
    private void ShowVisitWindow(long patientUid, string patientName, string dmy, string doctor, string service,
        List<VisitText> texts, bool caseOnly, List<object[]> dxs, List<object[]> rxs,
        Action? openDetail, Action? openImage, Func<Task> edit)
    {
        string pn = Ui.CleanName(patientName);
        var w = new Window { Title = "ვიზიტი — " + pn + (dmy != "" ? " · " + dmy : ""), Width = 760, Height = 720, Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Ui.BG, FontFamily = Ui.F_SANS, ShowInTaskbar = false };
        var dp = new DockPanel();
        var head = new Border { Background = Ui.SURF, BorderBrush = Ui.LINE, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(20, 15, 20, 11) };
        var hp = new StackPanel();
        hp.Children.Add(new TextBlock { Text = pn, FontFamily = Ui.F_DISP, FontSize = 18, FontWeight = FontWeights.Bold, Foreground = Ui.INK });
        var meta = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        // Empty and "—" values add no badge, so missing metadata leaves no blank chip.
        void Chip(string t, Brush bg, Brush fg) { if (t == "" || t == "—") return; var c = Ui.Badge(t, bg, fg); c.Margin = new Thickness(0, 0, 6, 4); meta.Children.Add(c); }
        Chip(dmy, Ui.ACCSOFT, Ui.ACCS);
        Chip(doctor != "" && doctor != "—" ? "Dr. " + doctor : "", Ui.SURF2, Ui.INK2);
        Chip(service, Ui.SURF2, Ui.INK2);
        Chip("eTicket", Ui.SURF2, Ui.INK3);
        hp.Children.Add(meta);
        head.Child = hp; DockPanel.SetDock(head, Dock.Top); dp.Children.Add(head);

        var foot = new Border { Background = Ui.SURF, BorderBrush = Ui.LINE, BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(16, 10, 16, 10) };
        var btns = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        // The window is closed before openDetail runs.
        if (openDetail != null) btns.Children.Add(Ui.SmallButton(0xF05A, "ვიზიტის დეტალები", false, () => { w.Close(); openDetail(); }));
        if (openImage != null) btns.Children.Add(Ui.SmallButton(0xF03E, "სურათი", false, openImage));
        // Copy is offered only when there is text to copy.
        if (texts.Count > 0) btns.Children.Add(Ui.SmallButton(0xF0C5, "ტექსტის კოპირება", false, () =>
        {
            // Clipboard.SetText can throw when another process holds the clipboard; the catch
            // turns that into a retry message.
            try { Clipboard.SetText(VisitTextsPlain(texts)); MessageBox.Show(w, "ტექსტი დაკოპირდა — შეგიძლიათ ჩასვათ ჩანაწერში.", "ვიზიტი", MessageBoxButton.OK, MessageBoxImage.Information); }
            catch { MessageBox.Show(w, "კოპირება ვერ მოხერხდა — სცადეთ თავიდან.", "ვიზიტი", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }));
        // The window closes before edit is awaited.
        btns.Children.Add(Ui.SmallButton(0xF044, "ჩასწორება", true, async () => { w.Close(); await edit(); }));
        btns.Children.Add(Ui.SmallButton("დახურვა", false, () => w.Close()));
        foot.Child = btns; DockPanel.SetDock(foot, Dock.Bottom); dp.Children.Add(foot);

        var body = new StackPanel { Margin = new Thickness(20, 14, 20, 14) };
        // Passing an empty dxText makes the section show the default no-diagnosis line when dxs is
        // empty.
        AddDxRxSections(body, dxs, rxs, "", texts.Count);
        // Texts render in a card; with none, an empty-state line is shown instead.
        body.Children.Add(texts.Count > 0 ? Ui.Card(VisitTextsBlock(texts, caseOnly), new Thickness(16, 12, 16, 14)) : Empty("ამ ვიზიტზე ტექსტი არ არის აკრეფილი."));
        var scroll = Ui.SlimScroll(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = body });
        dp.Children.Add(scroll);
        w.Content = dp;
        w.ShowDialog();
    }

    /// <summary>დიაგნოზის და დანიშნულების სექციები და ტექსტის სათაური — ვიზიტის ფანჯარასა და დეტალებში;
    /// dxText — დიაგნოზი ტექსტით, როცა კოდი არ არის.</summary>
    private void AddDxRxSections(Panel to, List<object[]> dxs, List<object[]> rxs, string dxText, int textCount)
    {
        to.Children.Add(Ui.SectionHeader("დიაგნოზი", Ui.ACC, dxs.Count));
        // With no coded diagnoses, a given dxText is shown in normal ink as the diagnosis;
        // otherwise a grey placeholder appears.
        if (dxs.Count == 0) to.Children.Add(new TextBlock { Text = dxText != "" ? dxText : "დიაგნოზი არ არის მითითებული.", FontSize = 12.5, Foreground = dxText != "" ? Ui.INK : Ui.INK3, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 0, 0, 10) });
        foreach (var d in dxs) to.Children.Add(DxLine(Db.S(d[0]), Db.S(d[1])));
        var rxHead = (FrameworkElement)Ui.SectionHeader("დანიშნულება", Ui.PURP, rxs.Count);
        rxHead.Margin = new Thickness(2, 12, 0, Ui.S2);
        to.Children.Add(rxHead);
        if (rxs.Count == 0) to.Children.Add(new TextBlock { Text = "დანიშნულება არ არის.", FontSize = 12.5, Foreground = Ui.INK3, Margin = new Thickness(2, 0, 0, 10) });
        foreach (var r in rxs) to.Children.Add(RxRow(Db.S(r[0]), RxSub(Db.S(r[1]), Db.S(r[2]), Db.S(r[3])), "", false));
        // Ends with the texts header only, so the caller adds the texts themselves right below it.
        var txHead = (FrameworkElement)Ui.SectionHeader("ვიზიტის ტექსტი", Ui.ACC, textCount);
        txHead.Margin = new Thickness(2, 12, 0, Ui.S2);
        to.Children.Add(txHead);
    }

    private static UIElement DxLine(string code, string name)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2, 0, 0, 6) };
        // The code badge appears only when a code exists; the name is always shown.
        if (code != "") { var b = Ui.Badge(code, Ui.ACCSOFT, Ui.ACCS); b.Margin = new Thickness(0, 0, 8, 0); sp.Children.Add(b); }
        sp.Children.Add(new TextBlock { Text = name, FontSize = 13, Foreground = Ui.INK, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
        return sp;
    }

    // ტექსტის პუნქტის სექცია: c ჩივილები, a ანამნეზი, o ობიექტური, z დასკვნა/დიაგნოზი, r რეკომენდაცია/მკურნალობა, x სხვა
    private static string VisitSectionKey(string item)
    {
        // Checks run in order and the first match wins. An item containing both "დიაგნ" and
        // "რეკომენდ" goes to z. A null item is treated as empty and falls to x.
        string il = (item ?? "").Trim().ToLowerInvariant();
        return il.Contains("ჩივ") ? "c" :
               il.Contains("ანამნ") ? "a" :
               il.Contains("ობიექტ") || il.Contains("სტატუს") ? "o" :
               il.Contains("დასკვ") || il.Contains("დიაგნ") ? "z" :
               il.Contains("რეკომენდ") || il.Contains("დანიშნ") || il.Contains("მკურნ") ? "r" : "x";
    }

    // ── ვიზიტის დეტალები (გვერდი): არქივი (დიაგნოზი, დანიშნულება, ტექსტი, დოკუმენტები) + ექიმის ჩანაწერი ───
    private async void OpenVisitDetail(long visitId, long patientUid, string patientName)
    {
        // The loading block also serves as a token. After each await, the method continues only if
        // Host.Child is still this same object, so a newer page the user opened is not
        // overwritten.
        var loading = Ui.LoadingBlock("ვიზიტი იხსნება…");
        Host.Child = loading;
        HostScroll.ScrollToTop();
        string pn = Ui.CleanName(patientName);
        var vrT = SafeRows("SELECT COALESCE(med_case_id,0), COALESCE(start,''), COALESCE(service,''), COALESCE(doctor,'') FROM visits WHERE id=@v AND patient_id=@u LIMIT 1",
            ("@v", visitId), ("@u", patientUid));
        var prT = SafeRows("SELECT COALESCE(pid,''), COALESCE(dob,''), COALESCE(gender,''), COALESCE(phone,'') FROM persons WHERE user_id=@u LIMIT 1", ("@u", patientUid));
        // me is compared with doctor_uid. When it is not positive, the record lookup is replaced
        // by an empty result.
        long me = await EnsureDocUid();
        // A record matches by visit_id, or by appointment_id equal to visitId + 900000000. The
        // newest record wins.
        var exT = me <= 0 ? Task.FromResult(new List<object[]>()) : SafeRows(
            "SELECT id, COALESCE(status,'') FROM doc_records WHERE (visit_id=@v OR appointment_id=@a) AND doctor_uid=@d ORDER BY created_at DESC LIMIT 1",
            ("@v", visitId), ("@a", visitId + 900000000L), ("@d", me));
        await Task.WhenAll(vrT, prT, exT);
        if (!ReferenceEquals(Host.Child, loading)) return;
        // The error block's retry re-runs this method with the same arguments.
        if (vrT.Result.Count == 0) { Host.Child = Ui.ErrorBlock("ვიზიტი ვერ მოიძებნა.", () => OpenVisitDetail(visitId, patientUid, patientName)); return; }
        var vr = vrT.Result[0];
        long medCaseId = Ui.ToL(vr[0]);
        string start = Db.S(vr[1]), service = Db.S(vr[2]).Trim(), doctor = Ui.CleanName(Db.S(vr[3]));
        // dmy is the first ten characters of start, or empty when start is shorter; iso is its
        // converted form.
        string dmy = start.Length >= 10 ? start.Substring(0, 10) : "", iso = DmyToIso(dmy);
        // recId 0 means this doctor has no record for the visit. recSigned requires the status to
        // be exactly "signed".
        long recId = exT.Result.Count > 0 ? Ui.ToL(exT.Result[0][0]) : 0;
        bool recSigned = exT.Result.Count > 0 && Db.S(exT.Result[0][1]) == "signed";
        var textsT = LoadVisitTexts(patientUid, medCaseId, dmy);
        var dxRxT = LoadVisitDxRx(patientUid, dmy, medCaseId);
        // Documents are looked up only when the day converts. They must be created on that day and
        // have no unrestored deletion row.
        var docsT = iso == "" ? Task.FromResult(new List<object[]>()) : SafeRows(
            "SELECT COALESCE(file_name,''), COALESCE(doc_type,''), COALESCE(NULLIF(category,''),'ფაილი'), COALESCE(file_path,'') FROM documents WHERE user_id=@u AND substr(COALESCE(created,''),1,10)=@iso"
            + " AND NOT EXISTS (SELECT 1 FROM document_deletions x WHERE x.user_id=documents.user_id AND x.file_name=documents.file_name AND x.restored_at IS NULL) ORDER BY created LIMIT 40",
            ("@u", patientUid), ("@iso", iso));
        // Without a record, an already-completed (0, null) result is used, so the later check
        // falls to the no-record branch.
        var recT = recId > 0 ? DocApi.GetRecord(recId) : Task.FromResult<(int, JsonElement?)>((0, null));
        await Task.WhenAll(textsT, dxRxT, docsT, recT);
        // The placeholder is checked again after the second batch of awaits.
        if (!ReferenceEquals(Host.Child, loading)) return;
        var (texts, caseOnly) = textsT.Result;
        var (dxs, rxs) = dxRxT.Result;
        var fv = new VisitFields { fields = texts.Select(t => (t.Item, t.Value)).ToList() };
        // When the visit row has no doctor ("—"), the name is taken from the "ექიმი" text field.
        if (doctor == "—") doctor = Ui.CleanName(FieldValue("ექიმი", ref fv));

        // scope carries the record, patient and visit ids used by the header buttons and the
        // record action chips.
        var scope = new VisitDetailsScope { owner = this, chips = new WrapPanel(), recId = recId, patientUid = patientUid, pName = pn, visitId = visitId };
        var page = new StackPanel();
        var tools = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        tools.Children.Add(Ui.HdrPillBtn(0xF2C2, "სრული ბარათი", false, scope.OpenFullCard));
        tools.Children.Add(Ui.HdrPillBtn(0xF015, "ჩემი დღე", false, scope.GoToMyDay));
        tools.Children.Add(Ui.HdrHelpBtn(scope.ShowHelp));
        page.Children.Add(Ui.PageHeader("ვიზიტის დეტალები", pn + (dmy != "" ? " · " + dmy : ""), tools));

        // პაციენტი + ვიზიტის ჩიპები
        var pg = new Grid();
        pg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        pg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var av = Ui.PhotoAvatar(patientUid, pn, 46);
        av.Margin = new Thickness(0, 0, 13, 0); av.VerticalAlignment = VerticalAlignment.Center;
        pg.Children.Add(av);
        var pinfo = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var nameRow = new WrapPanel();
        nameRow.Children.Add(new TextBlock { Text = pn, FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = Ui.INK, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        // The ID chips go into nameRow itself, so they wrap on the same line after the name.
        var ids = new IdChipRow { idChips = nameRow };
        if (prT.Result.Count > 0)
        {
            var p = prT.Result[0];
            string pid = Ui.CleanPid(Db.S(p[0]));
            // A pid that cleans to "—" is passed as an empty string.
            AddIdChip(pid != "—" ? "პ/ნ " + pid : "", Ui.SURF2, Ui.INK2, ref ids);
            AddIdChip(Ui.AgeShort(Db.S(p[1])), Ui.SURF2, Ui.INK2, ref ids);
            AddIdChip(Ui.GenderLabel(Db.S(p[2])), Ui.SURF2, Ui.INK2, ref ids);
            AddIdChip(Db.S(p[3]).Trim(), Ui.SURF2, Ui.INK2, ref ids);
        }
        pinfo.Children.Add(nameRow);
        scope.chips.Margin = new Thickness(0, 6, 0, 0);
        scope.AddChip(dmy, Ui.ACCSOFT, Ui.ACCS);
        scope.AddChip(doctor != "—" ? "Dr. " + doctor : "", Ui.SURF2, Ui.INK2);
        scope.AddChip(service, Ui.SURF2, Ui.INK2);
        scope.AddChip("eTicket", Ui.SURF2, Ui.INK3);
        pinfo.Children.Add(scope.chips);
        Grid.SetColumn(pinfo, 1); pg.Children.Add(pinfo);
        var pcard = Ui.Card(pg, new Thickness(18, 14, 18, 12));
        pcard.Margin = new Thickness(0, 0, 0, 16);
        page.Children.Add(pcard);

        // არქივი
        var arch = new StackPanel();
        // A text diagnosis is taken from the fields only when no coded diagnosis exists.
        AddDxRxSections(arch, dxs, rxs, dxs.Count == 0 ? FieldValue("დიაგნოზი", ref fv) : "", texts.Count);
        if (texts.Count == 0) arch.Children.Add(new TextBlock { Text = "ამ ვიზიტზე ტექსტი არ არის აკრეფილი.", FontSize = 12.5, Foreground = Ui.INK3, Margin = new Thickness(2, 0, 0, 4) });
        else
        {
            if (caseOnly) arch.Children.Add(new TextBlock { Text = "ამ დღეს ცალკე ჩანაწერი არ არის — ნაჩვენებია იმავე შემთხვევის ჩანაწერები.", FontSize = 11.5, Foreground = Ui.INK3, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 0, 0, 2) });
            // Every key VisitSectionKey can return is created here, so the indexer below always
            // finds its list.
            var secs = new SectionTexts { texts = new Dictionary<string, List<string>> { ["c"] = new(), ["a"] = new(), ["o"] = new(), ["z"] = new(), ["r"] = new(), ["x"] = new() } };
            // Texts are sorted by MvRank before being sorted into sections, so that rank sets the
            // order inside each section.
            foreach (var t in texts.OrderBy(t => MvRank(t.Item)))
            {
                string k = VisitSectionKey(t.Item);
                // Entries in x keep their item name as a heading line, since "სხვა ველები" alone
                // would not say which field they came from.
                secs.texts[k].Add(k == "x" && t.Item.Trim() != "" ? t.Item.Trim() + ":\n" + t.Value : t.Value);
            }
            var sp = new SectionsPanel { sp = new StackPanel { Margin = new Thickness(2, 0, 0, 0) } };
            // Sections come out in this fixed order whatever order the texts had.
            foreach (var (k, label) in new[] { ("c", "ჩივილები"), ("a", "ანამნეზი"), ("o", "ობიექტური სტატუსი"), ("z", "დასკვნა / დიაგნოზი"), ("r", "რეკომენდაცია / მკურნალობა"), ("x", "სხვა ველები") })
                AddSection(label, JoinTexts(k, ref secs), ref sp);
            arch.Children.Add(sp.sp);
        }
        if (docsT.Result.Count > 0)
        {
            var dHead = (FrameworkElement)Ui.SectionHeader("დოკუმენტები", Ui.ACC, docsT.Result.Count);
            dHead.Margin = new Thickness(2, 14, 0, Ui.S2);
            arch.Children.Add(dHead);
            foreach (var d in docsT.Result)
            {
                string fn = Db.S(d[0]).Trim(), dt = Db.S(d[1]), cat = Db.S(d[2]), path = Db.S(d[3]).Trim();
                // The file is opened by the last segment of file_path, or of file_name when
                // file_path is blank. file_name is passed as the extra text only when it differs.
                string file = System.IO.Path.GetFileName(path != "" ? path : fn);
                // Passing the row's category lets an image page through the others in that
                // category.
                arch.Children.Add(DocRow(DocDisplayName(file, dt), fn != file ? fn : "", Ui.SURF2, Ui.INK2, cat, () => OpenDocFile(patientUid, file, cat)));
            }
        }
        page.Children.Add(Ui.SectionHeader("არქივი — eTicket", Ui.INK3));
        var acard = Ui.Card(arch, new Thickness(18, 14, 18, 14));
        acard.Margin = new Thickness(0, 0, 0, 16);
        page.Children.Add(acard);

        // ექიმის ჩანაწერი ამ ვიზიტზე
        var recBox = new StackPanel();
        var (rc, rj) = recT.Result;
        // The record block needs a recId, status 200 and a "record" property. Otherwise the
        // fallback text tells a failed load apart from no record yet.
        if (recId > 0 && rc == 200 && rj is JsonElement rj0 && rj0.TryGetProperty("record", out var rec))
        {
            var badge = recSigned ? Ui.Badge("ხელმოწერილი", Ui.OKSOFT, Ui.OK) : Ui.Badge("მონახაზი", Ui.WARNSOFT, Ui.WARN);
            badge.Margin = new Thickness(0, 0, 0, 4);
            recBox.Children.Add(badge);
            var js = new RecordJson { json = rec };
            var sp = new SectionsPanel { sp = new StackPanel() };
            foreach (var (k, label) in new[] { ("complaints", "ჩივილები"), ("anamnesis", "ანამნეზი"), ("objective", "ობიექტური სტატუსი"), ("conclusion", "დასკვნა"), ("recommendation", "რეკომენდაცია"), ("addendum", "დამატება") })
                AddSection(label, JsonStr(k, ref js), ref sp);
            // Diagnoses come from the response's "dx" array, one trimmed "code name" line per
            // item, and are shown only when the array is non-empty.
            if (rj0.TryGetProperty("dx", out var rdx) && rdx.ValueKind == JsonValueKind.Array && rdx.GetArrayLength() > 0)
                AddSection("დიაგნოზი", string.Join("\n", rdx.EnumerateArray().Select(x => (DocApi.JS(x, "icd10_code") + " " + DocApi.JS(x, "icd10_name")).Trim())), ref sp);
            recBox.Children.Add(sp.sp);
            var acts = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
            // Signed records offer view, edit and history. Drafts offer continue editing and
            // print.
            if (recSigned)
            {
                acts.Children.Add(ActionChip(0xF02F, "ნახვა / ბეჭდვა", "", scope.PrintRecord));
                acts.Children.Add(ActionChip(0xF044, "ჩასწორება", "ხელმოწერილის რედაქტირება", scope.EditSigned));
                acts.Children.Add(ActionChip(0xF1DA, "ისტორია", "წინა ვერსიები", scope.ShowHistory));
            }
            else
            {
                acts.Children.Add(ActionChip(0xF044, "გაგრძელება", "ჩანაწერის რედაქტორი", scope.OpenForm));
                acts.Children.Add(ActionChip(0xF02F, "ბეჭდვა", "", scope.PrintRecord));
            }
            recBox.Children.Add(acts);
        }
        else
        {
            recBox.Children.Add(new TextBlock { Text = recId > 0 ? "ჩანაწერი ვერ ჩაიტვირთა — შეამოწმეთ კავშირი." : "ამ ვიზიტზე თქვენი ჩანაწერი ჯერ არ არის.", FontSize = 12.5, Foreground = Ui.INK3, TextWrapping = TextWrapping.Wrap });
            var acts = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
            // With a recId, the record exists but failed to load, so opening the editor is
            // offered. Without one, a new record is created from the eTicket texts and diagnoses,
            // and the returned task is not awaited.
            acts.Children.Add(recId > 0
                ? ActionChip(0xF044, "გახსნა", "ჩანაწერის რედაქტორი", scope.OpenForm)
                : ActionChip(0xF067, "ჩანაწერის შექმნა", "eTicket-ის ტექსტი და დიაგნოზები გადმოვა", () => _ = VfEditLegacyVisit(visitId, patientUid, pn, texts, dxs)));
            recBox.Children.Add(acts);
        }
        page.Children.Add(Ui.SectionHeader("ექიმის ჩანაწერი", Ui.OK));
        page.Children.Add(Ui.Card(recBox, new Thickness(18, 14, 18, 14)));
        // Reached only after both placeholder checks have passed, so the finished page replaces
        // the loading block.
        Host.Child = page;
    }
}
