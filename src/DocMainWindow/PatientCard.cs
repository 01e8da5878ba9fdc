/*
 * Builds the patient card inside the doctor's main window: a header with photo, name and
 * identifier chips, a row of tab pills with counters, and a content area below them.
 * OpenPatientCard resets the shared card state (_pcUid, _pcTab, _pcCnt, _pcCache), lays out the
 * page and hands control to ShowPcTab, which either shows cached tab content or shows a loading
 * block and starts that tab's async filler. Fillers capture the patient id at request time, and
 * their results reach the screen through PcSet, which drops them if another patient is open by
 * then and caches them per tab. Whenever the cache is empty, ShowPcTab also runs PcLoadCounts,
 * which queries all tab sources in parallel, fills _pcCnt and repaints the tab pills.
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
    // პაციენტის ბარათის ჩანართები — რიგი ემთხვევა _pcCnt-ის ინდექსებს
    static readonly (string Key, string Label)[] PcTabs =
    {
        ("history", "ისტორია"), ("docs", "დოკუმენტები"), ("files", "ფაილები"),
        ("forms", "ფორმები"), ("visits", "ვიზიტები (eTicket)"), ("procedures", "პროცედურები")
    };

    // ── პაციენტის ბარათი: თავი (ფოტო, სახელი, იდენტიფიკატორები), ჩანართები, შიგთავსი ───
    private void OpenPatientCard(long uid, string name)
    {
        // A non-positive id opens nothing and leaves the current card state untouched.
        if (uid <= 0) return;
        // Tab and counters reset only when switching to another patient; reopening the same
        // patient keeps the last tab and its old counts until PcLoadCounts replaces them.
        if (uid != _pcUid) { _pcTab = "history"; Array.Clear(_pcCnt); }
        _pcUid = uid;
        _pcName = Ui.CleanName(name);
        // With the cache emptied here, the ShowPcTab call below finds it empty and starts
        // PcLoadCounts as well as the tab filler.
        _pcCache.Clear();                       // ყოველ გახსნაზე — ახალი მონაცემები
        _pcCacheUid = uid;

        var page = new StackPanel();
        var head = new Grid();
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var av = Ui.PhotoAvatar(uid, _pcName, 56);
        av.Margin = new Thickness(0, 0, 14, 0);
        av.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(av, 0); head.Children.Add(av);
        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        info.Children.Add(new TextBlock { Text = _pcName, FontFamily = Ui.F_DISP, FontSize = 22, FontWeight = FontWeights.Bold, Foreground = Ui.INK, TextTrimming = TextTrimming.CharacterEllipsis });
        var chips = new WrapPanel { Margin = new Thickness(-3, 6, 0, 0) };
        info.Children.Add(chips);
        Grid.SetColumn(info, 1); head.Children.Add(info);
        // Goes back to the section stored in _cur, or to the patient list when _cur is empty.
        var back = Ui.SmallButton(0xF053, "უკან", false, () => Navigate(_cur == "" ? "patients" : _cur));
        back.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(back, 2); head.Children.Add(back);
        page.Children.Add(Ui.Card(head, new Thickness(18, 14, 18, 14)));

        _pcTabBar = new WrapPanel { Margin = new Thickness(0, 16, 0, 14) };
        page.Children.Add(_pcTabBar);
        _pcContent = new StackPanel();
        page.Children.Add(_pcContent);
        Host.Child = page;
        HostScroll.ScrollToTop();

        // The tab load starts before the header query; the chips panel is passed on because
        // PcLoadHead fills it only after its query returns.
        ShowPcTab(_pcTab);
        PcLoadHead(uid, chips);
    }

    private async void PcLoadHead(long uid, WrapPanel chips)
    {
        var rows = await SafeRows("SELECT COALESCE(pid,''), COALESCE(dob,''), COALESCE(gender,''), COALESCE(phone,'') FROM persons WHERE user_id=@u LIMIT 1", ("@u", uid));
        // A result for a patient that is no longer open is dropped, so a slow query cannot put
        // another patient's identifiers on the card; no matching person row leaves the chips
        // empty.
        if (rows.Count == 0 || uid != _pcUid) return;
        var scope = new IdChipRow { idChips = chips };
        string pid = Ui.CleanPid(Db.S(rows[0][0]));
        // When CleanPid yields the dash placeholder, the personal-number chip gets an empty label
        // instead of "პ/ნ —".
        AddIdChip(pid != "—" ? "პ/ნ " + pid : "", Ui.ACCSOFT, Ui.ACCS, ref scope);
        AddIdChip(Ui.AgeShort(Db.S(rows[0][1])), Ui.SURF2, Ui.INK2, ref scope);
        AddIdChip(Ui.GenderLabel(Db.S(rows[0][2])), Ui.SURF2, Ui.INK2, ref scope);
        AddIdChip(Db.S(rows[0][3]).Trim(), Ui.SURF2, Ui.INK2, ref scope);
    }

    // ჩანართების მთვლელები (_pcCnt): ჩანაწერები, დოკუმენტები (+eTicket ფორმები), ფაილები, ფორმები, ვიზიტები, პროცედურები
    private async void PcLoadCounts(long uid)
    {
        // Excludes a document when a deletion record with the same user and file name exists and
        // has not been restored.
        const string notDeleted = " AND NOT EXISTS (SELECT 1 FROM document_deletions x WHERE x.user_id=documents.user_id AND x.file_name=documents.file_name AND x.restored_at IS NULL)";
        var recT = DocApi.PatientRecords(uid);
        // Column 1 sorts each document into 'docs' or 'files' by PC_FILES_PRED, so one query
        // serves both tab counters.
        var docT = SafeRows("SELECT substr(COALESCE(created,''),1,10), CASE WHEN NOT " + PC_FILES_PRED + " THEN 'docs' WHEN " + PC_FILES_PRED + " THEN 'files' END, '', COALESCE(doc_type,''), '', COALESCE(form_type,''), ''," +
            " COALESCE((SELECT t.title FROM document_titles t WHERE t.clinic_id=documents.clinic_id AND t.user_id=documents.user_id AND t.file_name=documents.file_name),'') FROM documents WHERE user_id=@u" + notDeleted, ("@u", uid));
        // Counts only visits whose start text begins in a two/two/four character shape with
        // slashes, as LIKE '_' matches any single character.
        var visT = SafeRows("SELECT COUNT(*) FROM visits WHERE patient_id=@u AND start LIKE '__/__/____%'", ("@u", uid));
        var formsT = DocApi.Forms(uid);
        var procT = DocApi.ProcedureOrders(uid);
        var cardT = LoadEtkFormDays(uid);
        // All six requests run together; the empty catch lets counting go on, and each counter
        // below is set only if its own task completed successfully, so one failure leaves just
        // that counter unchanged.
        try { await Task.WhenAll(recT, docT, visT, formsT, procT, cardT); }
        catch { }
        // If the user opened another patient meanwhile, these counts belong to the old one and are
        // discarded.
        if (uid != _pcUid) return;
        // Counts the "rows" array of a 200 response whose body is an object; any other status or
        // shape gives 0. Example: (200, {"rows":[a,b,c]}) gives 3.
        static int Rows((int, JsonElement?) r) =>
            r.Item1 == 200 && r.Item2 is JsonElement j && j.ValueKind == JsonValueKind.Object && j.TryGetProperty("rows", out var a) && a.ValueKind == JsonValueKind.Array ? a.GetArrayLength() : 0;
        _pcCardCnt = cardT.IsCompletedSuccessfully ? cardT.Result.Count : 0;
        if (recT.IsCompletedSuccessfully) _pcCnt[0] = Rows(recT.Result);
        if (docT.IsCompletedSuccessfully)
        {   // as FillDocsTab lists them
            // The docs counter merges document rows with eTicket form days through
            // DocsWithCardForms; when the form-day task failed, an empty list is merged in.
            _pcCnt[1] = DocsWithCardForms(docT.Result.Where(r => Db.S(r[1]) == "docs").ToList(), cardT.IsCompletedSuccessfully ? cardT.Result : new()).Count;
            _pcCnt[2] = docT.Result.Count(r => Db.S(r[1]) == "files");
        }
        if (formsT.IsCompletedSuccessfully) _pcCnt[3] = Rows(formsT.Result);
        // COUNT(*) returns one row, and its first cell is the number of visits.
        if (visT.IsCompletedSuccessfully && visT.Result.Count > 0) _pcCnt[4] = (int)Ui.ToL(visT.Result[0][0]);
        if (procT.IsCompletedSuccessfully) _pcCnt[5] = Rows(procT.Result);
        PcPaintTabs();
    }

    private void PcPaintTabs()
    {
        // The tab bar is null until a card has been opened.
        if (_pcTabBar == null) return;
        _pcTabBar.Children.Clear();
        for (int i = 0; i < PcTabs.Length; i++)
        {
            string key = PcTabs[i].Key;
            // key is a fresh local on each pass, so every pill's click handler switches to its own
            // tab.
            var pill = Ui.TabPill(PcTabs[i].Label, _pcTab == key, () => ShowPcTab(key), _pcCnt[i]);
            pill.Margin = new Thickness(0, 0, 8, 8);
            _pcTabBar.Children.Add(pill);
        }
    }

    // ჩანართზე გადასვლა: ქეშიდან, ან ჩატვირთვა შესაბამისი შემვსებით (ის PcSet-ით დასვამს შედეგს)
    private void ShowPcTab(string tab)
    {
        // Unknown tab keys fall back to the history tab.
        if (!PcTabs.Any(t => t.Key == tab)) tab = "history";
        _pcTab = tab;
        PcPaintTabs();
        if (_pcContent == null) return;
        // The cache belongs to a single patient and is emptied when _pcUid has moved on.
        if (_pcCacheUid != _pcUid) { _pcCache.Clear(); _pcCacheUid = _pcUid; }
        if (_pcCache.Count == 0) PcLoadCounts(_pcUid);   // a new card, or data changed: the tab counts anew
        _pcContent.Children.Clear();
        // A cached tab is shown at once, with no new query.
        if (_pcCache.TryGetValue(tab, out var cached)) { _pcContent.Children.Add(cached); return; }
        _pcContent.Children.Add(Ui.LoadingBlock("იტვირთება…"));
        // The id is copied so that the filler tags its result with the patient it was started for,
        // and PcSet can drop it if the card changed.
        long uid = _pcUid;
        switch (tab)
        {
            case "docs": FillDocsTab(uid, false); break;
            case "files": FillDocsTab(uid, true); break;
            case "forms": FillFormsTab(uid); break;
            case "visits": FillVisitsTab(uid); break;
            case "procedures": PcLoadProcedures(uid); break;
            default: FillHistoryTab(uid); break;
        }
    }

    // ჩანართის შიგთავსის დასმა (მხოლოდ იმავე პაციენტზე) + ქეში
    private void PcSet(UIElement content, long uid)
    {
        if (uid != _pcUid || _pcContent == null) return;
        // Content is cached under whichever tab is current when it arrives, and only for the
        // patient it was loaded for.
        _pcCache[_pcTab] = content;
        _pcCacheUid = uid;
        _pcContent.Children.Clear();
        _pcContent.Children.Add(content);
    }

    // მონაცემების ხელახლა ჩატვირთვა (მაგ. სია/ბადე გადართვის შემდეგ)
    private void PcRefreshData()
    {
        // An empty cache makes ShowPcTab reload both the tab counters and the current tab's data.
        _pcCache.Clear();
        ShowPcTab(_pcTab);
    }

    // ── „ისტორია“: ექიმების ჩანაწერები + დანიშნულებები (ჩვენი და eTicket) ───
    private async void FillHistoryTab(long uid)
    {
        var recT = DocApi.PatientRecords(uid);
        var etkT = SafeRows("SELECT COALESCE(v.medication,''), COALESCE(v.dose,''), COALESCE(v.frequency,''), COALESCE(v.duration,''), " + MV_DAY + " d "
            + "FROM med_prescriptions v WHERE v.patient_id=@u AND TRIM(COALESCE(v.medication,''))<>'' ORDER BY d DESC, v.id DESC LIMIT 100", ("@u", uid));
        var meT = EnsureDocUid();
        await Task.WhenAll(recT, etkT, meT);
        // The result is dropped if the user left the history tab or opened another patient while
        // the requests ran.
        if (_pcTab != "history" || uid != _pcUid) return;
        var (code, body) = recT.Result;
        long me = meT.Result;
        var box = new StackPanel();
        var rxAll = new List<(string Med, string Sub, string Date, bool Ours)>();
        // The header count is -1 when the records response is not a usable "rows" array.
        box.Children.Add(Ui.SectionHeader("ექიმის ჩანაწერები", Ui.ACC,
            code == 200 && body is JsonElement b0 && b0.TryGetProperty("rows", out var r0) && r0.ValueKind == JsonValueKind.Array ? r0.GetArrayLength() : -1));
        // The message depends on the status: 0 means no connection, 404 means the server lacks the
        // history endpoint, and anything else is a generic load failure.
        if (code != 200 || body is not JsonElement root || !root.TryGetProperty("rows", out var rows) || rows.ValueKind != JsonValueKind.Array)
            box.Children.Add(Ui.EmptyState(code == 0 ? "სერვერთან კავშირი ვერ დამყარდა." : code == 404 ? "ისტორია ხელმისაწვდომი არ არის — სერვერი ჯერ არ განახლებულა." : "ისტორია ვერ ჩაიტვირთა.", 0xF1DA, 0));
        else if (rows.GetArrayLength() == 0)
            box.Children.Add(Ui.EmptyState("ექიმის ჩანაწერი ჯერ არ არის.", 0xF1DA, 0));
        else
        {
            // The history counter is corrected from this fresh response, and the pills are
            // repainted to show it.
            _pcCnt[0] = rows.GetArrayLength();
            PcPaintTabs();
            foreach (var r in rows.EnumerateArray())
            {
                string date = DocApi.JS(r, "signed_at") != "" ? DocApi.JS(r, "signed_at") : DocApi.JS(r, "created_at");
                // Clone lets the element outlive the JsonDocument behind the response, since the
                // row's buttons use it later.
                box.Children.Add(PcRecordRow(r.Clone(), uid, me));
                if (r.TryGetProperty("rx", out var rx) && rx.ValueKind == JsonValueKind.Array)
                    foreach (var x in rx.EnumerateArray())
                        rxAll.Add((DocApi.JS(x, "medication"), RxSub(DocApi.JS(x, "dose"), DocApi.JS(x, "frequency"), DocApi.JS(x, "duration")), date.Length >= 10 ? date.Substring(0, 10) : date, true));
            }
        }
        // eTicket prescriptions are flagged Ours=false and take their date from the d column built
        // by MV_DAY.
        foreach (var x in etkT.Result)
            rxAll.Add((Db.S(x[0]).Trim(), RxSub(Db.S(x[1]), Db.S(x[2]), Db.S(x[3])), Db.S(x[4]), false));
        // Blank medications are dropped, and both sources are interleaved by an ordinal descending
        // sort of their date text.
        rxAll = rxAll.Where(x => x.Med.Trim() != "").OrderByDescending(x => x.Date, StringComparer.Ordinal).ToList();
        var rxHead = Ui.SectionHeader("დანიშნულებები", Ui.PURP, rxAll.Count);
        ((FrameworkElement)rxHead).Margin = new Thickness(2, 16, 0, Ui.S2);
        box.Children.Add(rxHead);
        if (rxAll.Count == 0) box.Children.Add(Ui.EmptyState("დანიშნულება არ არის.", 0xF484, 0));
        foreach (var x in rxAll) box.Children.Add(RxRow(x.Med, x.Sub, x.Date, x.Ours));
        PcSet(box, uid);
    }

    /// <summary>
    /// Joins the non-blank trimmed parts with " · ". Example: dose "5 mg", freq "", dur " 7 days "
    /// gives "5 mg · 7 days"; all blank gives "".
    /// </summary>
    private static string RxSub(string dose, string freq, string dur) =>
        string.Join(" · ", new[] { dose, freq, dur }.Select(s => (s ?? "").Trim()).Where(s => s != ""));

    // ერთი ჩანაწერი: თარიღი, ექიმი, სტატუსი, დიაგნოზები, დასკვნა; ნახვა/ბეჭდვა, გაგრძელება (ჩემი მონახაზი), ვიზიტი
    private Border PcRecordRow(JsonElement r, long uid, long me)
    {
        long id = DocApi.JN(r, "id"), visitId = DocApi.JN(r, "visit_id"), apptId = DocApi.JN(r, "appointment_id");
        bool signed = DocApi.JS(r, "status") == "signed";
        // A record counts as mine only when the current doctor's id is known (me > 0) and equals
        // the record's doctor_uid.
        bool mine = me > 0 && DocApi.JN(r, "doctor_uid") == me;
        // Signed records show their signing time; drafts, or records without signed_at, show the
        // creation time.
        string date = Ui.CleanDate(signed && DocApi.JS(r, "signed_at") != "" ? DocApi.JS(r, "signed_at") : DocApi.JS(r, "created_at"));
        string doctor = Ui.CleanName(DocApi.JS(r, "doctor"));
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Signed records get the OK colours, and drafts get the warning colours.
        var ic = new Border { Width = 38, Height = 38, CornerRadius = new CornerRadius(9), Background = signed ? Ui.OKSOFT : Ui.WARNSOFT, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Top, Child = Ui.Fa(signed ? 0xF273 : 0xF044, 15, signed ? Ui.OK : Ui.WARN) };
        Grid.SetColumn(ic, 0); g.Children.Add(ic);
        var mid = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var line = new WrapPanel();
        line.Children.Add(new TextBlock { Text = date, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Ui.ACCS, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center });
        if (doctor != "—") line.Children.Add(new TextBlock { Text = "Dr. " + doctor, FontSize = 12.5, Foreground = Ui.INK2, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center });
        var st = signed ? Ui.Badge("ხელმოწერილი", Ui.OKSOFT, Ui.OK) : Ui.Badge("მონახაზი", Ui.WARNSOFT, Ui.WARN);
        st.VerticalAlignment = VerticalAlignment.Center;
        line.Children.Add(st);
        mid.Children.Add(line);
        if (r.TryGetProperty("dx", out var dx) && dx.ValueKind == JsonValueKind.Array && dx.GetArrayLength() > 0)
        {
            var dxw = new WrapPanel { Margin = new Thickness(0, 5, 0, 0) };
            foreach (var d in dx.EnumerateArray())
            {
                bool prim = d.TryGetProperty("is_primary", out var p) && p.ValueKind == JsonValueKind.True;
                // The primary diagnosis chip uses the accent colours, and the others use the
                // neutral ones.
                var chip = Ui.Badge((DocApi.JS(d, "icd10_code") + " " + DocApi.JS(d, "icd10_name")).Trim(), prim ? Ui.ACCSOFT : Ui.SURF2, prim ? Ui.ACCS : Ui.INK2);
                chip.Margin = new Thickness(0, 0, 5, 4);
                dxw.Children.Add(chip);
            }
            mid.Children.Add(dxw);
        }
        string concl = DocApi.JS(r, "conclusion").Trim();
        // Long conclusions are cut to 220 characters plus an ellipsis.
        if (concl != "") mid.Children.Add(new TextBlock { Text = concl.Length > 220 ? concl.Substring(0, 220) + "…" : concl, FontSize = 12, Foreground = Ui.INK2, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) });
        Grid.SetColumn(mid, 1); g.Children.Add(mid);
        var act = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
        if (visitId > 0) act.Children.Add(Ui.SmallButton(0xF05A, "ვიზიტი", false, () => OpenVisitDetail(visitId, uid, _pcName)));
        // Only the current doctor's own drafts can be continued; appointment ids of 900000000 or
        // more are passed on as 0.
        if (mine && !signed) act.Children.Add(Ui.SmallButton(0xF044, "გაგრძელება", true, () => OpenVisitForm(id, uid, _pcName, apptId >= 900000000L ? 0 : apptId, visitId)));
        act.Children.Add(Ui.SmallButton(0xF02F, "ნახვა / ბეჭდვა", false, () => VfPrintRecord(id, uid, _pcName)));
        Grid.SetColumn(act, 2); g.Children.Add(act);
        return new Border { Background = Ui.SURF, BorderBrush = Ui.LINE, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 0, 0, 6), Child = g };
    }
}
