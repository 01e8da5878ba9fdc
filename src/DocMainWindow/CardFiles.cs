/*
 * Builds parts of the patient card in DocMainWindow: prescription rows, document thumbnails and
 * icons, display titles for uploaded files, uploads from a file dialog or a scanner, and the forms
 * tab. Both upload paths ask for a title through PromptDocName and send it with ApiClient. On
 * success they clear _pcCache and redraw the docs or files tab if it is open. Thumbnail fetches
 * pass through _thumbGate and share the _thumbImgOk flag. The forms tab loads three sources in
 * parallel, groups forms by category, and opens each one through OpenForm, whose close callback
 * clears the cache and redraws the forms tab.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using GalveLix;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WpfButton = System.Windows.Controls.Button;
using WpfColor = System.Windows.Media.Color;
using WpfImage = System.Windows.Controls.Image;

namespace brariNia;

public partial class DocMainWindow : Window
{
    /// <summary>
    /// Lays out a three-column row: the ℞ glyph, then the medication name with an optional second
    /// line, then the date and a source badge. An empty sub adds no second line, and a date of ""
    /// or "—" is left out. The ours flag picks both the badge text and its colours.
    /// </summary>
    Border RxRow(string med, string sub, string date, bool ours)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var rx = new TextBlock { Text = "℞", FontSize = 17, Foreground = Ui.ACC, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 11, 0) };
        Grid.SetColumn(rx, 0); g.Children.Add(rx);
        var mid = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        mid.Children.Add(new TextBlock { Text = med, FontSize = 13, Foreground = Ui.INK, FontWeight = FontWeights.Medium, TextWrapping = TextWrapping.Wrap });
        if (sub != "") mid.Children.Add(new TextBlock { Text = sub, FontSize = 11.5, Foreground = Ui.INK3, Margin = new Thickness(0, 2, 0, 0) });
        Grid.SetColumn(mid, 1); g.Children.Add(mid);
        var right = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        if (date != "" && date != "—") right.Children.Add(new TextBlock { Text = Ui.CleanDate(date), FontSize = 11.5, Foreground = Ui.INK3, Margin = new Thickness(0, 0, 8, 0) });
        right.Children.Add(Ui.Badge(ours ? "ჩვენი" : "eTicket", ours ? Ui.OKSOFT : Ui.SURF2, ours ? Ui.OK : Ui.INK3));
        Grid.SetColumn(right, 2); g.Children.Add(right);
        return new Border { Background = Ui.SURF, BorderBrush = Ui.LINE, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 0, 0, 6), Child = g };
    }

    // ━━━━━━━━━━━━━━━━ დოკუმენტები — ბარათის მინიატურა ━━━━━━━━━━━━━━━━
    static bool DocIsImg(string? n) { var x = (Path.GetExtension(n) ?? "").ToLowerInvariant(); return x == ".png" || x == ".jpg" || x == ".jpeg" || x == ".gif" || x == ".bmp"; }

    /// <summary>
    /// Starts the async load and drops the Task, so the caller never waits on the network. Failures
    /// inside the async method are caught there and leave the header as it was.
    /// </summary>
    void LoadDocThumb(Border header, long uid, string? name, bool pdf = false)
    {
        _ = LoadDocThumbAsync(header, uid, name, pdf);   // fire-and-forget — fill-ი არ იბლოკება
    }

    /// <summary>
    /// Fetches the bytes while holding _thumbGate, then decodes them off the UI thread and paints
    /// them as the header background. Any fetch or decode failure, or an empty result, leaves the
    /// header unchanged.
    /// </summary>
    async Task LoadDocThumbAsync(Border header, long uid, string? name, bool pdf)
    {
        byte[]? bytes = null;
        // The gate covers only the network calls. The finally block releases it before decoding,
        // so a slow decode never holds up other thumbnails.
        await _thumbGate.WaitAsync();
        try
        {
            // PDFs only ever use the server thumbnail. Images try it only while _thumbImgOk is
            // still true.
            if (pdf || _thumbImgOk)
                bytes = await ApiClient.FileThumb(uid, name);
            if (!pdf)
            {
                // For an image, an empty or missing thumbnail clears _thumbImgOk for good, then
                // downloads the whole file. Example: the first image's thumb comes back empty, so
                // its full bytes are fetched. Every later image then skips FileThumb and calls
                // FileBytes directly.
                if (bytes == null || bytes.Length == 0) { _thumbImgOk = false; bytes = await ApiClient.FileBytes(uid, name); }
            }
        }
        catch { }
        finally { _thumbGate.Release(); }
        if (bytes == null || bytes.Length == 0) return;
        try
        {
            // OnLoad makes EndInit read the whole stream, so the MemoryStream is not needed
            // afterwards. DecodePixelWidth 300 keeps the decoded bitmap small. Freeze lets a
            // bitmap made on a pool thread be used by the UI.
            var bmp = await Task.Run(() =>
            {
                var img = new BitmapImage();
                img.BeginInit();
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.DecodePixelWidth = 300;
                img.StreamSource = new MemoryStream(bytes);
                img.EndInit();
                img.Freeze();
                return img;
            });
            // Clearing Child removes whatever placeholder the header held so the image shows
            // through.
            header.Background = new ImageBrush(bmp) { Stretch = Stretch.UniformToFill };
            header.Child = null;
        }
        catch { }
    }

    /// <summary>
    /// Returns an icon glyph code and background/foreground brushes for three cases: image
    /// extensions from DocIsImg, .pdf, and everything else. A null name falls through to the
    /// generic case.
    /// </summary>
    static (int glyph, Brush bg, Brush fg) DocIcon(string? n)
    {
        if (DocIsImg(n)) return (0xF03E, Ui.ACCSOFT, Ui.ACCS);
        if ((Path.GetExtension(n) ?? "").ToLowerInvariant() == ".pdf") return (0xF1C1, Ui.REDSOFT, Ui.RED);
        return (0xF15B, Ui.SURF2, Ui.INK2);
    }

    /// <summary>ატვირთული ფაილის ქართული სათაური დოკუმენტის ტიპიდან / ფაილის სახელისგან.
    ///  ტიპი ცარიელი ან ძველი "ატვირთული დოკუმენტი" → ფაილის სახელი (ცარიელი → "სკანი");
    ///  ბოლოს მოსჭრის "(uid-YYYYMMDD-HHmmss)". ცარიელი → "ფაილი".</summary>
    static string DocDisplayName(string? fileName, string? docType)
    {
        // Fixed type codes map to Georgian labels, and poa_ and birth_ prefixes map to fixed
        // labels. Any other non-empty type is shown as is, unless it is one of the generic
        // placeholder values. Those placeholders, like an empty type, fall back to the file name.
        var t = (docType ?? "").Trim();
        switch (t)
        {
            case "id_front":  return "პირადობა (წინა)";
            case "id_back":   return "პირადობა (უკანა)";
            case "passport":  return "პასპორტი";
            case "signature": return "ხელმოწერა";
        }
        if (t.StartsWith("poa_"))   return "მინდობილობა";
        if (t.StartsWith("birth_")) return "დაბადების მოწმობა";
        if (t != "" && t != "ფაილი" && t != "ატვირთული" && t != "ატვირთული დოკუმენტი") return t;
        string fn = Path.GetFileNameWithoutExtension(fileName ?? "").Trim();
        // An empty file name, the placeholder name, or a name starting with that placeholder plus
        // "__" all show as "სკანი".
        if (fn == "" || fn == "ფაილი" || fn.StartsWith("ფაილი__")) return "სკანი";
        // Strips a trailing "(digits-8 digits-6 digits)" group and the whitespace before it.
        // Example: "report (7-12345678-123456)" becomes "report".
        fn = System.Text.RegularExpressions.Regex.Replace(fn, @"\s*\(\d+-\d{8}-\d{6}\)$", "");
        // If the stripped group was the whole name, e.g. "(7-12345678-123456)", the result is ""
        // and the title becomes "ფაილი".
        return fn == "" ? "ფაილი" : fn;
    }

    /// <summary>ფაილის არჩევა + სახელის დასმა (PromptDocName) + ატვირთვა.
    /// ნებადართულია PDF/სურათი (მაქს. 25MB).</summary>
    async void UploadDocFor(long uid)
    {
        // The filter also offers "all files", so the extension is not enforced here.
        var dlg = new Microsoft.Win32.OpenFileDialog
        { Title = "დოკუმენტის არჩევა", Filter = "დოკუმენტები (PDF/სურათი)|*.pdf;*.png;*.jpg;*.jpeg;*.bmp|ყველა ფაილი|*.*", Multiselect = false };
        if (dlg.ShowDialog() != true) return;
        // The limit is 25,000,000 bytes. If reading the file size throws, the catch lets the
        // upload go ahead unchecked.
        try { if (new FileInfo(dlg.FileName).Length > 25_000_000) { MessageBox.Show("ფაილი ძალიან დიდია (მაქს. 25MB).", "brariNia"); return; } } catch { }
        // PromptDocName returns null on cancel. The suggested title is the file name without its
        // extension.
        string? title = PromptDocName(Path.GetFileNameWithoutExtension(dlg.FileName));
        if (title == null) return;
        var (ok, _, err) = await ApiClient.UploadPatientFile(uid, dlg.FileName, title.Trim());
        if (ok)
        {
            // The cleared cache makes the redrawn tab fetch the list again, so the new file shows
            // up. Only the docs and files tabs list files, so other tabs are not redrawn.
            _pcCache.Clear();                     // ფაილი ახალია
            if (_pcTab == "docs" || _pcTab == "files") ShowPcTab(_pcTab);
        }
        else MessageBox.Show("ატვირთვა ვერ მოხერხდა: " + (err == "" ? "სცადეთ თავიდან" : err), "brariNia");
    }

    /// <summary>სკანერით დოკუმენტის გადაღება (ScanFlow) + სახელის დასმა + ატვირთვა.</summary>
    async void ScanDocFor(long uid)
    {
        (byte[] bytes, string suggestExt)? res;
        // Scan runs synchronously and is owned by Host's window. A thrown error is reported and
        // stops the flow. A null result is treated as a cancelled scan.
        try { res = ScanFlow.Scan(Window.GetWindow(Host)); }
        catch (Exception ex) { MessageBox.Show("სკანირება ვერ მოხერხდა: " + ex.Message, "brariNia"); return; }
        if (res == null) return;
        // The default title is "სკანი" plus the current day and time.
        string? title = PromptDocName("სკანი " + DateTime.Now.ToString("dd.MM.yyyy HH:mm"));
        if (title == null) return;
        // The stored file name is the trimmed title with the extension from the scan result
        // appended directly.
        string fileName = title.Trim() + res.Value.suggestExt;
        var (ok, _, err) = await ApiClient.UploadPatientBytes(uid, res.Value.bytes, fileName, title.Trim());
        if (ok)
        {
            _pcCache.Clear();                     // ფაილი ახალია
            if (_pcTab == "docs" || _pcTab == "files") ShowPcTab(_pcTab);
        }
        else MessageBox.Show("ატვირთვა ვერ მოხერხდა: " + (err == "" ? "სცადეთ თავიდან" : err), "brariNia");
    }

    /// <summary>კომპაქტური სახელის დიალოგი (430×auto).</summary>
    string? PromptDocName(string suggested)
    {
        // Builds a modal window centred on Host's window with a text box and two buttons. result
        // is set only by the upload button or Enter. Cancel, Escape and closing the window all
        // return null. An empty box returns "", not null, and trimming is left to the callers.
        var win = new Window { Title = "დოკუმენტის სახელი", Width = 430, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Ui.BG, FontFamily = Ui.F_SANS, ResizeMode = ResizeMode.NoResize, Owner = Window.GetWindow(Host) };
        var sp = new StackPanel { Margin = new Thickness(22, 18, 22, 16) };
        sp.Children.Add(new TextBlock { Text = "დაარქვი სახელი დოკუმენტს", FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Ui.INK, Margin = new Thickness(0, 0, 0, 4) });
        sp.Children.Add(new TextBlock { Text = "ეს სახელი გამოჩნდება პაციენტის ბარათში.", FontSize = 11.5, Foreground = Ui.INK3, Margin = new Thickness(0, 0, 0, 10) });
        var tb = new TextBox { Text = suggested, FontSize = 13.5, Foreground = Ui.INK, Background = Ui.SURF, BorderBrush = Ui.LINE2, BorderThickness = new Thickness(1), Padding = new Thickness(10, 8, 10, 8) };
        sp.Children.Add(tb);
        string? result = null;
        var btns = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        var cancel = Ui.SmallButton("გაუქმება", false, () => win.Close());
        cancel.Margin = new Thickness(0, 0, 10, 0);
        var ok = Ui.PrimaryButton("ატვირთვა", () => { result = tb.Text; win.Close(); });
        btns.Children.Add(cancel); btns.Children.Add(ok);
        sp.Children.Add(btns);
        tb.KeyDown += (s, e) => { if (e.Key == Key.Enter) { result = tb.Text; win.Close(); } else if (e.Key == Key.Escape) { win.Close(); } };
        win.Content = sp;
        // Focusing and selecting all on load lets typing replace the suggested title at once.
        win.Loaded += (s, e) => { tb.Focus(); tb.SelectAll(); };
        win.ShowDialog();
        return result;
    }

    async void FillFormsTab(long uid)
    {
        // All three requests start before the single await, so they run at the same time.
        var prT = SafeRows("SELECT full_name, pid, dob, gender, phone, COALESCE(address,'') FROM persons WHERE user_id=@u LIMIT 1", ("@u", uid));
        var medT = DocApi.GetMedcard(uid);
        var formsT = DocApi.Forms(uid);
        await Task.WhenAll(prT, medT, formsT);
        // The user may have switched tabs during the await. In that case the results are dropped
        // instead of drawing over another tab.
        if (_pcTab != "forms") return;
        // meta starts as default, and fields stay unset when no persons row is found.
        var prRows = prT.Result; FormEditorWindow.PatMeta meta = default;
        if (prRows.Count > 0)
        {
            meta.Pid = Ui.CleanPid(Db.S(prRows[0][1]));
            meta.Dob = Ui.CleanDate(Db.S(prRows[0][2]));
            meta.Gender = Ui.GenderLabel(Db.S(prRows[0][3]));
            meta.Phone = Db.S(prRows[0][4]).Trim();
            meta.Address = Db.S(prRows[0][5]).Trim();
        }
        var (mSc, mcRoot) = medT.Result;
        // Allergies and blood group are filled only for a 200 response with a JSON object. Blood
        // joins group and rh with a space and trims, e.g. "A" and "+" give "A +", and two empty
        // values give "".
        if (mSc == 200 && mcRoot.HasValue)
        {
            var mc = mcRoot.GetValueOrDefault();
            if (mc.ValueKind == System.Text.Json.JsonValueKind.Object) { meta.Allergies = DocApi.JS(mc, "allergies"); meta.Blood = (DocApi.JS(mc, "blood_group") + " " + DocApi.JS(mc, "rh")).Trim(); }
        }
        var (fsc, froot) = formsT.Result;
        var fPanel = new StackPanel();
        var fHead = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
        fHead.Children.Add(Ui.IconButton(0xF067, "ახალი ფორმა", true, () => NewForm(uid, meta)));
        fPanel.Children.Add(fHead);

        // Status 0 is shown as a connection failure. Any other non-200 status shows a generic load
        // error. Both still draw the new-form button.
        if (fsc != 200) { fPanel.Children.Add(Ui.EmptyState(fsc == 0 ? "სერვერთან კავშირი ვერ დამყარდა." : "ფორმები ვერ ჩაიტვირთა.", 0xF15C, 0)); PcSet(fPanel, uid); return; }
        // A missing root, a missing or non-array "rows", or an empty array all lead to the same
        // empty-state message.
        if (!froot.HasValue || !(froot.Value.TryGetProperty("rows", out var fr) && fr.ValueKind == System.Text.Json.JsonValueKind.Array) || fr.GetArrayLength() == 0)
        { fPanel.Children.Add(Ui.EmptyState("ფორმა ჯერ არ შექმნილა. დააჭირე „ახალი ფორმა“-ს.", 0xF15C, 0)); PcSet(fPanel, uid); return; }

        // Dictionary does not promise enumeration order, so the order list keeps categories in the
        // order they first appear.
        var groups = new Dictionary<string, List<System.Text.Json.JsonElement>>();
        var order = new List<string>();
        foreach (var f in fr.EnumerateArray())
        {
            // Forms with no category are grouped under "სხვა".
            var cat = DocApi.JS(f, "category"); if (cat == "") cat = "სხვა";
            if (!groups.ContainsKey(cat)) { groups[cat] = new List<System.Text.Json.JsonElement>(); order.Add(cat); }
            // Clone makes each element independent of the response's JsonDocument, because the
            // elements are used later in click handlers.
            groups[cat].Add(f.Clone());
        }
        foreach (var cat in order)
        {
            fPanel.Children.Add(Ui.SectionHeader(cat, Ui.ACC, groups[cat].Count));
            foreach (var f in groups[cat])
            {
                long fid = DocApi.JN(f, "id");
                string type = DocApi.JS(f, "formType"), title = DocApi.JS(f, "title"), status = DocApi.JS(f, "status"), author = DocApi.JS(f, "author"), created = DocApi.JS(f, "created");
                int ver = (int)DocApi.JN(f, "version");
                // A form counts as signed only when status is exactly "signed". The AI flag is set
                // only when JS returns exactly "True".
                bool signed = status == "signed"; bool isAi = DocApi.JS(f, "ai") == "True";

                var frow = new Grid { Margin = new Thickness(0, 0, 0, 6) };
                frow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                frow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                frow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });    // ღილაკები
                frow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });    // ✕ ფორმის წაშლა

                // The trash button in column 3 deletes the form through DocCall. It is labelled
                // with the title, or the type when the title is empty.
                var fTrash = PcTrashBtn("„" + (title == "" ? type : title) + "“", () => DocCall(DocApi.DeleteForm(fid)), "forms");
                Grid.SetColumn(fTrash, 3);
                frow.Children.Add(fTrash);

                var fIcon = new Border { Width = 38, Height = 38, CornerRadius = new CornerRadius(9), Background = signed ? Ui.OKSOFT : Ui.WARNSOFT, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center, Child = Ui.Fa(signed ? 0xF273 : 0xF044, 15, signed ? Ui.OK : Ui.WARN) };
                Grid.SetColumn(fIcon, 0); frow.Children.Add(fIcon);
                var mid = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                mid.Children.Add(new TextBlock { Text = title == "" ? type : title, FontSize = 13, Foreground = Ui.INK, FontWeight = FontWeights.Medium, TextTrimming = TextTrimming.CharacterEllipsis });
                mid.Children.Add(new TextBlock { Text = (isAi ? "AI-ვერსია · " : "") + (signed ? "ხელმოწერილი" : "მუშა ვერსია") + " · v" + ver + (author != "" ? " · " + author : "") + (created != "" ? " · " + created : ""), FontSize = 11.5, Foreground = isAi ? Ui.PURP : Ui.INK3, TextTrimming = TextTrimming.CharacterEllipsis });
                Grid.SetColumn(mid, 1); frow.Children.Add(mid);
                // The open button reads "view" for signed forms and "fill" otherwise. Both open
                // the editor with no automatic action.
                var openBtn = Ui.SmallButton(signed ? "ნახვა" : "შევსება", false, () => OpenForm(uid, fid, type, title, DocApi.JS(f, "category"), meta));
                openBtn.VerticalAlignment = VerticalAlignment.Center; openBtn.Margin = new Thickness(0);
                var fAct = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                var fcat = DocApi.JS(f, "category");
                fAct.Children.Add(Ui.SmallButton(0xF02F, "ბეჭდვა", false, () => OpenForm(uid, fid, type, title, fcat, meta, null, "print")));
                // The versions button appears only after a second version exists. Revise appears
                // only on signed forms.
                if (ver > 1) fAct.Children.Add(Ui.SmallButton(0xF1DA, "ვერსიები", false, () => OpenForm(uid, fid, type, title, fcat, meta, null, "versions")));
                if (signed) fAct.Children.Add(Ui.SmallButton(0xF044, "ჩასწორება", false, () => OpenForm(uid, fid, type, title, fcat, meta, null, "revise")));
                fAct.Children.Add(openBtn);
                Grid.SetColumn(fAct, 2); frow.Children.Add(fAct);
                var fRowCard = new Border { Background = Ui.SURF, BorderBrush = Ui.LINE, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 0, 0, 6), Cursor = System.Windows.Input.Cursors.Hand, Child = frow };
                fRowCard.MouseEnter += (s, e) => fRowCard.Background = Ui.ACCSOFT; fRowCard.MouseLeave += (s, e) => fRowCard.Background = Ui.SURF;
                // Clicks on the action buttons or the trash button are skipped here, so using them
                // does not also open the form. VfIsInside checks where the click started.
                fRowCard.MouseLeftButtonUp += (s, e) => { if (e.OriginalSource is System.Windows.DependencyObject fd && (VfIsInside(fd, fAct) || VfIsInside(fd, fTrash))) return; OpenForm(uid, fid, type, title, DocApi.JS(f, "category"), meta); };
                fPanel.Children.Add(fRowCard);
            }
        }
        PcSet(fPanel, uid);
    }

    /// <summary>
    /// Opens the editor modally over the card. Its close callback clears _pcCache and redraws the
    /// forms tab if it is still showing, so status and version changes appear.
    /// </summary>
    void OpenForm(long uid, long formId, string type, string title, string category, FormEditorWindow.PatMeta meta, string? examDay = null, string auto = "")
    {
        var ew = new FormEditorWindow(formId, uid, _pcName, type, title, category, meta, () => { _pcCache.Clear(); if (_pcTab == "forms") ShowPcTab("forms"); }) { Owner = Window.GetWindow(_pcContent) };
        // Filling from the exam sheet applies only to type "iv100" with a non-null examDay. An
        // empty examDay is passed on as null.
        if (examDay != null && type == "iv100")
            ew.Loaded += async (s, e) => await ew.FillFromExamSheet(examDay == "" ? null : examDay);
        // A non-empty auto value (print, versions or revise from the row buttons) runs once the
        // editor has loaded.
        if (auto != "") ew.Loaded += (s, e) => ew.RunAfterLoad(auto);   // ბეჭდვა/ვერსიები/ჩასწორება
        ew.ShowDialog();
    }
}
