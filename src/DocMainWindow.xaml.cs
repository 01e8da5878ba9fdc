/*
 * Builds the document-queue lists (pending form approvals, and a merged list of deleted forms,
 * visit records and files) and the "my activity" page. Each loader clears its panel, shows a
 * loading block, awaits DocApi, and then discards the response if `_cur` or the tab changed
 * meanwhile. Otherwise it renders an error block (with the same loader as retry), an empty state,
 * or a count header followed by rows. Every row builder feeds the shared card in DqRow. Restore
 * and open actions call the API or a modal editor and then reload the list through DqLoad.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using GalveLix;

namespace brariNia;

public partial class DocMainWindow : Window
{
    // ── დოკუმენტები / ჩემი საქმიანობა ─────────────────────────────────────
    private async void DqLoad()
    {
        // Nothing to fill until the page has created `_dqList`.
        if (_dqList is null) return;
        // The tab is captured before any await so that a response arriving after the user switched
        // tabs can be recognised as stale and dropped.
        int tab = _dqTab;
        _dqList.Children.Clear();
        _dqList.Children.Add(Ui.LoadingBlock("იტვირთება…"));
        (int code, JsonElement? body) r;
        // Tab 1 merges three sources, so DqLoadDeleted renders it and this method returns without
        // touching the panel again.
        if (tab == 1) { await DqLoadDeleted(); return; }   // წაშლილი ფორმები / ვიზიტის ჩანაწერები / ფაილები
        r = tab == 0 ? await DocApi.FormApprovals() : await DocApi.DeletedForms();
        // Stale-response guard: if the user left the docs page or changed tab during the await, a
        // newer load owns the panel, so this result is discarded.
        if (_cur != "docs" || _dqTab != tab) return;
        _dqList.Children.Clear();
        // Code 0 is treated as no connection; any other non-200 gets a generic failure text. The
        // error block's retry re-runs DqLoad.
        if (r.code != 200) { _dqList.Children.Add(Ui.ErrorBlock(r.code == 0 ? "სერვერთან კავშირი ვერ დამყარდა." : "ვერ ჩაიტვირთა.", DqLoad)); return; }
        // `qm` is compared as the string "True" because it is read through DocApi.JS; a missing
        // body or field yields false.
        bool qm = r.body is { } rb0 && DocApi.JS(rb0, "qm") == "True";
        // When the server's `qm` differs from the cached `_dqQm`, the cache is updated and the
        // docs page is rebuilt through Navigate instead of rendering these rows.
        if (qm != _dqQm) { _dqQm = qm; Navigate("docs"); return; }
        // A missing body, a missing `rows` or a non-array `rows` all become a default JsonElement
        // (ValueKind Undefined), which the next check treats the same as an empty array.
        JsonElement arr = r.body is { } rb && rb.TryGetProperty("rows", out var a) && a.ValueKind == JsonValueKind.Array ? a : default;
        if (arr.ValueKind != JsonValueKind.Array || arr.GetArrayLength() == 0)
            _dqList.Children.Add(Ui.EmptyState(tab == 0 ? "დასადასტურებელი დოკუმენტი არ არის." : "წაშლილი დოკუმენტი არ არის.",
                tab == 0 ? 0xF0E0 : 0xF2ED));
        else
        {
            // Count header above the rows, e.g. 4 rows gives "4" followed by the document label.
            _dqList.Children.Add(new TextBlock { Text = arr.GetArrayLength() + " დოკუმენტი", FontSize = 12, Foreground = Ui.INK3,
                Margin = new Thickness(2, 0, 0, 10) });
            // Tab 0 renders approval rows; any other tab reaching here renders deleted-form rows.
            foreach (var e in arr.EnumerateArray())
                _dqList.Children.Add(tab == 0 ? DqApprovalRow(e) : DqDeletedRow(e));
        }
    }

    /// <summary>საერთო ბარათი — მარცხნივ ავატარი, შუაში შიგთავსი, მარჯვნივ ღილაკი; ბარათზე დაჭერა ხსნის.</summary>
    private Border DqRow(long uid, string patient, UIElement mid, UIElement right, Action open)
    {
        // Three columns: avatar (auto), content (star, takes the remaining width so its text trims
        // with ellipsis), action (auto).
        Grid g = new();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var photo = Ui.PhotoAvatar(uid, patient, 36);
        photo.Margin = new Thickness(0, 0, 12, 0); photo.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(photo, 0); g.Children.Add(photo);
        Grid.SetColumn(mid, 1); g.Children.Add(mid);
        ((FrameworkElement)right).VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(right, 2); g.Children.Add(right);
        var bd = new Border { Background = Ui.SURF, BorderBrush = Ui.LINE, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(11),
            Padding = new Thickness(13, 10, 13, 10), Margin = new Thickness(0, 0, 0, 7), Cursor = System.Windows.Input.Cursors.Hand, Child = g };
        bd.MouseEnter += (_, _) => bd.BorderBrush = Ui.ACCBORDER;
        bd.MouseLeave += (_, _) => bd.BorderBrush = Ui.LINE;
        // A left-button release anywhere on the card runs `open`, so callers pass an empty action
        // when the card should do nothing.
        bd.MouseLeftButtonUp += (_, _) => open();
        return bd;
    }

    /// <summary>გასადასტურებელი დოკუმენტი — ფორმის სახელი, ავტორი, ვერსია, სტატუსი + «დასტურის შემდეგ გაიგზავნება: ...».</summary>
    private UIElement DqApprovalRow(JsonElement r)
    {
        // `id` is the form id passed to the editor; `uid` drives the avatar and the persons
        // lookup.
        long id = DocApi.JN(r, "id"), uid = DocApi.JN(r, "patientUid");
        string patient = Ui.CleanName(DocApi.JS(r, "patient")), title = DocApi.JS(r, "title"), ft = DocApi.JS(r, "formType");
        string author = DocApi.JS(r, "author"), updated = DocApi.JS(r, "updated"), send = DocApi.JS(r, "sendEmail");
        int ver = (int)DocApi.JN(r, "version"); string status = DocApi.JS(r, "status");
        StackPanel mid = new() { VerticalAlignment = VerticalAlignment.Center };
        mid.Children.Add(new TextBlock { Text = patient == "" ? "—" : patient, FontSize = 13.5, FontWeight = FontWeights.Medium,
            Foreground = Ui.INK, TextTrimming = TextTrimming.CharacterEllipsis });
        // The title falls back to formType. For example, title "", formType "F", version 3, status
        // "signed", author "A" gives "F · v3 · signed · A"; any other status is labelled as a
        // working version.
        mid.Children.Add(new TextBlock { Text = (title == "" ? ft : title) + "  ·  v" + ver + (status == "signed" ? " · ხელმოწერილი" : " · მუშა ვერსია")
            + (author != "" ? "  ·  " + author : "") + (updated != "" ? "  ·  " + updated : ""),
            FontSize = 11.5, Foreground = Ui.INK3, TextTrimming = TextTrimming.CharacterEllipsis });
        // The send-after-approval line appears only when `sendEmail` is non-empty.
        if (send != "")
            mid.Children.Add(new TextBlock { Text = "დასტურის შემდეგ გაიგზავნება: " + send, FontSize = 11.5,
                Foreground = Ui.ACCS, Margin = new Thickness(0, 2, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });
        // ფორმა-100-ის დავალება (requestId > 0) და პაციენტის მოთხოვნა (requestNote)
        long reqId = DocApi.JN(r, "requestId");
        string reqNote = DocApi.JS(r, "requestNote").Trim();
        // A positive `requestId` marks a form-100 task with a badge; the patient's note is shown
        // only under that badge and only when it is non-blank after trimming.
        if (reqId > 0)
        {
            var badge = Ui.Badge("ფორმა-100 · დავალება", Ui.ACCSOFT, Ui.ACCS);
            badge.Margin = new Thickness(0, 5, 0, 0);
            mid.Children.Add(badge);
            if (reqNote != "")
                mid.Children.Add(new TextBlock { Text = "პაციენტის მოთხოვნა: " + reqNote, FontSize = 11.5, Foreground = Ui.INK3,
                    Margin = new Thickness(0, 3, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });
        }
        // The button and the whole card open the same editor; `category` is read from `r` at click
        // time.
        var openBtn = Ui.SmallButton("გახსნა", true, () => DqOpenForm(id, uid, patient, ft, title, DocApi.JS(r, "category")));
        openBtn.Margin = new Thickness(0);
        return DqRow(uid, patient, mid, openBtn, () => DqOpenForm(id, uid, patient, ft, title, DocApi.JS(r, "category")));
    }

    /// <summary>წაშლილი დოკუმენტები — ფორმები, ვიზიტის ჩანაწერები და ფაილები, წაშლის თარიღით დალაგებული (ახალი ზემოთ).</summary>
    private async Task DqLoadDeleted()
    {
        // All three requests are started before awaiting, so they run concurrently.
        Task<(int code, JsonElement? body)> fT = DocApi.DeletedForms(), rT = DocApi.DeletedRecords(), xT = DocApi.DeletedFiles();
        await Task.WhenAll(fT, rT, xT);
        // Same stale guard as DqLoad, with tab 1 fixed. `_dqList` is rechecked because the page
        // may have been torn down during the await.
        if (_cur != "docs" || _dqTab != 1 || _dqList is null) return;
        _dqList.Children.Clear();
        var r = fT.Result;
        // Only the forms request decides between error and list. Failures of the records or files
        // requests only add a note to the count header.
        if (r.code != 200) { _dqList.Children.Add(Ui.ErrorBlock(r.code == 0 ? "სერვერთან კავშირი ვერ დამყარდა." : "ვერ ჩაიტვირთა.", DqLoad)); return; }
        bool qm = r.body is { } rb0 && DocApi.JS(rb0, "qm") == "True";
        if (qm != _dqQm) { _dqQm = qm; Navigate("docs"); return; }
        var items = new List<(string key, UIElement el)>();
        // Skips any result whose body has no `rows` array, which includes failed requests, so each
        // source contributes zero or more rows independently.
        void Add((int code, JsonElement? body) res, Func<JsonElement, UIElement> fn)
        {
            if (res.body is not { } b || !b.TryGetProperty("rows", out var arr) || arr.ValueKind != JsonValueKind.Array) return;
            foreach (var e in arr.EnumerateArray())
                items.Add((DocApi.JS(e, "deletedAt") + "#" + DocApi.JN(e, "id").ToString().PadLeft(12), fn(e)));
        }
        Add(r, DqDeletedRow);
        Add(rT.Result, DqDeletedRecordRow);
        Add(xT.Result, DqDeletedFileRow);
        if (items.Count == 0)
        {
            _dqList.Children.Add(Ui.EmptyState("წაშლილი დოკუმენტი არ არის.", 0xF2ED));
            return;
        }
        // Comparing b to a gives descending order, with the newest deletions first, as far as
        // `deletedAt` strings sort ordinally.
        items.Sort((a, b) => string.CompareOrdinal(b.key, a.key));            // წაშლის თარიღით, ახალი ზემოთ
        // Appends a partial-load note when the records or files request returned anything but 200.
        _dqList.Children.Add(new TextBlock { Text = items.Count + " დოკუმენტი" +
            (rT.Result.code != 200 || xT.Result.code != 200 ? " (ნაწილი ვერ ჩაიტვირთა)" : ""),
            FontSize = 12, Foreground = Ui.INK3, Margin = new Thickness(2, 0, 0, 10) });
        foreach (var (_, el) in items)
            _dqList.Children.Add(el);
    }

    /// <summary>წაშლილი ვიზიტის ჩანაწერი — აღდგენა DocApi.RestoreRecord-ით.</summary>
    private UIElement DqDeletedRecordRow(JsonElement r)
    {
        long id = DocApi.JN(r, "id"), uid = DocApi.JN(r, "patientUid");
        string patient = Ui.CleanName(DocApi.JS(r, "patient"));
        string status = DocApi.JS(r, "status"), created = DocApi.JS(r, "created"), deletedAt = DocApi.JS(r, "deletedAt"), deletedBy = DocApi.JS(r, "deletedBy");
        string summary = DocApi.JS(r, "summary").Trim();
        StackPanel mid = new() { VerticalAlignment = VerticalAlignment.Center };
        mid.Children.Add(new TextBlock { Text = patient == "" ? "—" : patient, FontSize = 13.5, FontWeight = FontWeights.Medium,
            Foreground = Ui.INK, TextTrimming = TextTrimming.CharacterEllipsis });
        mid.Children.Add(new TextBlock { Text = "ვიზიტის ჩანაწერი (გასინჯვის ფურცელი)  ·  " + (status == "signed" ? "ხელმოწერილი" : "მონახაზი") + (created != "" ? "  ·  " + created : ""),
            FontSize = 11.5, Foreground = Ui.INK3, TextTrimming = TextTrimming.CharacterEllipsis });
        if (summary != "")
            mid.Children.Add(new TextBlock { Text = summary, FontSize = 11.5, Foreground = Ui.INK2,
                TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 2, 0, 0) });
        mid.Children.Add(new TextBlock { Text = "წაშლილია " + deletedAt + (deletedBy != "" ? " · " + deletedBy : ""),
            FontSize = 11.5, Foreground = Ui.RED, Margin = new Thickness(0, 2, 0, 0) });
        // The lambda creates the RestoreRecord request only when the button is clicked;
        // DqRestoreCall then handles its result.
        var restore = Ui.SmallButton(0xF0E2, "აღდგენა", false, () => DqRestoreCall(DocApi.RestoreRecord(id)));
        restore.Margin = new Thickness(0);
        // Visit-record cards have an empty open action, so the restore button is the only
        // interaction.
        return DqRow(uid, patient, mid, restore, () => { });
    }

    /// <summary>წაშლილი ფაილი — აღდგენა ApiClient.DocRestore-ით; ბარათზე დაჭერა ფაილს ხსნის.</summary>
    private UIElement DqDeletedFileRow(JsonElement r)
    {
        long id = DocApi.JN(r, "id"), uid = DocApi.JN(r, "patientUid");
        string patient = Ui.CleanName(DocApi.JS(r, "patient"));
        string title = DocApi.JS(r, "title"), fn = DocApi.JS(r, "fileName");
        string created = DocApi.JS(r, "created"), deletedAt = DocApi.JS(r, "deletedAt"), deletedBy = DocApi.JS(r, "deletedBy");
        StackPanel mid = new() { VerticalAlignment = VerticalAlignment.Center };
        mid.Children.Add(new TextBlock { Text = patient == "" ? "—" : patient, FontSize = 13.5, FontWeight = FontWeights.Medium,
            Foreground = Ui.INK, TextTrimming = TextTrimming.CharacterEllipsis });
        // Only the first 10 characters of `created` are shown, and only when it has at least 10;
        // shorter values are omitted entirely.
        mid.Children.Add(new TextBlock { Text = "ფაილი  ·  " + (title == "" ? fn : title) + (created.Length >= 10 ? "  ·  " + created[..10] : ""),
            FontSize = 11.5, Foreground = Ui.INK3, TextTrimming = TextTrimming.CharacterEllipsis });
        // `deletedAt` is cut to its first 16 characters when longer and shown whole otherwise.
        mid.Children.Add(new TextBlock { Text = "წაშლილია " + (deletedAt.Length > 16 ? deletedAt[..16] : deletedAt) + (deletedBy != "" ? " · " + deletedBy : ""),
            FontSize = 11.5, Foreground = Ui.RED, Margin = new Thickness(0, 2, 0, 0) });
        var restore = Ui.SmallButton(0xF0E2, "აღდგენა", false, () => DqRestoreFile(uid, id));
        restore.Margin = new Thickness(0);
        // Clicking the card opens the file by patient and the name part of `fileName`, since
        // Path.GetFileName drops any directory prefix.
        return DqRow(uid, patient, mid, restore, () => OpenPatientFile(uid, Path.GetFileName(fn), ""));
    }

    /// <summary>
    /// File restore goes through ApiClient, which reports (ok, err) rather than an HTTP code.
    /// </summary>
    private async Task DqRestoreFile(long uid, long delId)
    {
        var (ok, err) = await ApiClient.DocRestore(uid, delId);
        // An empty error string falls back to a generic failure message.
        if (!ok) { MessageBox.Show(err is "" ? "აღდგენა ვერ მოხერხდა." : err, "აღდგენა", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        // `_pcCache` is cleared before reloading, so patient data cached elsewhere is fetched
        // fresh after the restore.
        _pcCache.Clear();
        DqLoad();
    }

    /// <summary>აღდგენის მოთხოვნის შედეგი — შეცდომისას შეტყობინება, წარმატებისას ქეშის გასუფთავება და სია ხელახლა.</summary>
    private async Task DqRestoreCall(Task<(int code, JsonElement? body)> call)
    {
        // Awaits a request that the caller already started, which lets one handler serve any
        // restore endpoint returning (code, body).
        var (code, body) = await call;
        if (code != 200)
        {
            // The server's `error` text is read only when the body is a JSON object; otherwise it
            // is empty.
            string err = body is { } rb && rb.ValueKind == JsonValueKind.Object ? DocApi.JS(rb, "error") : "";
            // Message priority: code 0 gives the connection message, then the server error text,
            // then a generic text with the code, e.g. 500 with no error field shows "(500)".
            MessageBox.Show(code == 0 ? "სერვერთან კავშირი ვერ დამყარდა." : err != "" ? err : "აღდგენა ვერ მოხერხდა (" + code + ").",
                "აღდგენა", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        _pcCache.Clear();
        DqLoad();
    }

    /// <summary>წაშლილი ფორმა — აღდგენა DocApi.RestoreForm-ით.</summary>
    private UIElement DqDeletedRow(JsonElement r)
    {
        // Unlike record rows, a deleted form's card still opens it in the editor, and the button
        // restores it.
        long id = DocApi.JN(r, "id"), uid = DocApi.JN(r, "patientUid");
        string patient = Ui.CleanName(DocApi.JS(r, "patient"));
        string title = DocApi.JS(r, "title"), ft = DocApi.JS(r, "formType"), author = DocApi.JS(r, "author");
        string deletedAt = DocApi.JS(r, "deletedAt"), deletedBy = DocApi.JS(r, "deletedBy");
        int ver = (int)DocApi.JN(r, "version");
        StackPanel mid = new() { VerticalAlignment = VerticalAlignment.Center };
        mid.Children.Add(new TextBlock { Text = patient == "" ? "—" : patient, FontSize = 13.5, FontWeight = FontWeights.Medium,
            Foreground = Ui.INK, TextTrimming = TextTrimming.CharacterEllipsis });
        mid.Children.Add(new TextBlock { Text = "ფორმა  ·  " + (title == "" ? ft : title) + "  ·  v" + ver + (author != "" ? "  ·  " + author : ""),
            FontSize = 11.5, Foreground = Ui.INK3, TextTrimming = TextTrimming.CharacterEllipsis });
        mid.Children.Add(new TextBlock { Text = "წაშლილია " + deletedAt + (deletedBy != "" ? " · " + deletedBy : ""),
            FontSize = 11.5, Foreground = Ui.RED, Margin = new Thickness(0, 2, 0, 0) });
        var restore = Ui.SmallButton(0xF0E2, "აღდგენა", false, () => DqRestore(id));
        restore.Margin = new Thickness(0);
        return DqRow(uid, patient, mid, restore, () => DqOpenForm(id, uid, patient, ft, title, DocApi.JS(r, "category")));
    }

    private async Task DqRestore(long id)
    {
        // Same error handling as DqRestoreCall; on success it reloads the list without clearing
        // `_pcCache`.
        var (code, body) = await DocApi.RestoreForm(id);
        if (code != 200)
        {
            string err = body is { } rb && rb.ValueKind == JsonValueKind.Object ? DocApi.JS(rb, "error") : "";
            MessageBox.Show(code == 0 ? "სერვერთან კავშირი ვერ დამყარდა." : err != "" ? err : "აღდგენა ვერ მოხერხდა (" + code + ").",
                "აღდგენა", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        DqLoad();
    }

    /// <summary>ფორმის გახსნა რედაქტორში — პაციენტის მონაცემები (პ/ნ, დაბადება, სქესი, ტელეფონი, მისამართი) persons-იდან.</summary>
    private async Task DqOpenForm(long id, long uid, string patient, string ft, string title, string category)
    {
        // `meta` starts as default and is filled only if the persons lookup returns a row.
        FormEditorWindow.PatMeta meta = default;
        // Any exception from the lookup is swallowed, so the editor still opens with whatever
        // `meta` holds.
        try
        {
            // The parameterised query reads at most one persons row for the user; COALESCE makes
            // the address an empty string rather than NULL.
            var prows = await SafeRows("SELECT pid, dob, gender, phone, COALESCE(address,'') FROM persons WHERE user_id=@u LIMIT 1", ("@u", uid));
            if (prows.Count > 0)
            {
                // Columns are read by position: pid, dob, gender, phone, address, matching the
                // SELECT order.
                meta.Pid = Ui.CleanPid(Db.S(prows[0][0])); meta.Dob = Ui.CleanDate(Db.S(prows[0][1]));
                meta.Gender = Ui.GenderLabel(Db.S(prows[0][2])); meta.Phone = Db.S(prows[0][3]).Trim(); meta.Address = Db.S(prows[0][4]).Trim();
            }
        }
        catch { }
        // The editor gets DqLoad as a callback so it can refresh the list while open. Its title
        // falls back to the form type, and its owner is the window hosting `Host`.
        var win = new FormEditorWindow(id, uid, patient, ft, title == "" ? ft : title, category, meta, () => DqLoad()) { Owner = Window.GetWindow(Host) };
        // ShowDialog blocks until the editor closes; the list is then reloaded once more to
        // reflect any changes.
        win.ShowDialog();
        DqLoad();
    }

    // ── ჩემი საქმიანობა — ჩემ მიერ შექმნილი ჩანაწერები, დანიშულებები, ფორმები ──────
    private UIElement PageMyActivity()
    {
        StackPanel p = new();
        p.Children.Add(DocHeader("ჩემი საქმიანობა", "ჩემ მიერ შექმნილი ჩანაწერები, დანიშულებები და ფორმები — ყველა პაციენტზე",
            new[] {
                "აქ ერთად ჩანს ყველაფერი, რაც შენ შექმენი — ყველა პაციენტზე.",
                "„ჟურნალი“ — ვიზიტის ჩანაწერები · „დანიშულებები“ — გამოწერილი წამლები · „დოკუმენტები“ — ფორმა 100/ცნობები.",
                "ჩანაწერზე დაჭერით პირდაპირ პაციენტის ბარათზე გადახვალ.",
                "სია მოიცავს eTicket-ის ძველ ჩანაწერებსაც; 🔄 ღილაკი განაახლებს." }));
        // The segment starts on the remembered `_maTab`; each selection stores the index and
        // reloads. Index 0 is the journal, 1 prescriptions, 2 forms.
        var seg = Ui.Segmented(new[] { "ჟურნალი", "დანიშულებები", "დოკუმენტები" }, _maTab, i => { _maTab = i; MaLoad(); },
            new[] { 0xF022, 0xF484, 0xF15C });
        seg.Margin = new Thickness(0, 0, 0, 14);
        p.Children.Add(seg);
        // `_maList` is replaced on every page build, so MaLoad always writes into the panel of the
        // page currently shown.
        _maList = new StackPanel();
        p.Children.Add(_maList);
        MaLoad();
        return p;
    }

    /// <summary>
    /// Follows the same load, stale-check and render pattern as DqLoad, keyed on the page
    /// "myactivity" and `_maTab`.
    /// </summary>
    private async void MaLoad()
    {
        if (_maList is null) return;
        int tab = _maTab;
        _maList.Children.Clear();
        _maList.Children.Add(Ui.LoadingBlock("იტვირთება…"));
        (int code, JsonElement? body) r = tab switch { 1 => await DocApi.MyPrescriptions(), 2 => await DocApi.MyForms(), _ => await DocApi.MyJournal() };
        // Drops the response if the user left the page or switched tabs during the await.
        if (_cur != "myactivity" || _maTab != tab) return;
        _maList.Children.Clear();
        if (r.code != 200) { _maList.Children.Add(Ui.ErrorBlock(r.code == 0 ? "სერვერთან კავშირი ვერ დამყარდა." : "ვერ ჩაიტვირთა.", MaLoad)); return; }
        // A missing or non-array `rows` becomes Undefined and is shown as the empty state for the
        // current tab.
        JsonElement arr = r.body is { } rb && rb.TryGetProperty("rows", out var a) && a.ValueKind == JsonValueKind.Array ? a : default;
        if (arr.ValueKind != JsonValueKind.Array || arr.GetArrayLength() == 0)
            _maList.Children.Add(Ui.EmptyState(tab == 1 ? "დანიშულება ჯერ არ არის." : tab == 2 ? "ფორმა ჯერ არ არის." : "ჩანაწერი ჯერ არ არის.",
                0xF022));
        else
        {
            // A count of 300 or more gets a plus sign, e.g. 300 rows shows "300+".
            _maList.Children.Add(new TextBlock { Text = arr.GetArrayLength() + (arr.GetArrayLength() >= 300 ? "+ ჩანაწერი" : " ჩანაწერი"),
                FontSize = 12, Foreground = Ui.INK3, Margin = new Thickness(2, 0, 0, 10) });
            // Tab 1 renders prescription rows, tab 2 form rows, and any other index journal rows.
            foreach (var e in arr.EnumerateArray())
                _maList.Children.Add(tab switch { 1 => MaRxRow(e), 2 => MaFormRow(e), _ => MaJournalRow(e) });
        }
    }
}
