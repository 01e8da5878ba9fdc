/*
 * Handles the patient card's documents and files: upload and scan for the open card's patient,
 * moving a file to the trash, and opening a file. Trash buttons await a callback that reports
 * success; on success the card cache is cleared and the tab is redrawn if it is still shown. A PNG
 * or JPEG opens in an in-app viewer together with the patient's other images of the same category,
 * which come from database rows kept only when their name is in the file store listing, grouped by
 * day. Any other file is downloaded to a temporary folder and opened through the shell.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GalveLix;

namespace brariNia;

// პაციენტის ბარათი — „დოკუმენტები“ / „ფაილები“: ატვირთვა, სკანირება, გახსნა (სურათების სანახავი / სისტემის პროგრამა), სანაგვე.
public partial class DocMainWindow : Window
{
    // მინიატურები: ერთდროულად მაქს. 4 ჩამოტვირთვა; თუ სერვერი სურათის ესკიზს არ იძლევა — შემდეგ პირდაპირ მთლიანი ფაილი.
    readonly SemaphoreSlim _thumbGate = new(4, 4);
    bool _thumbImgOk = true;

    /// <summary>„დოკუმენტის ატვირთვა“ — ღია ბარათის პაციენტისთვის.</summary>
    void DocNew() { if (_pcUid > 0) UploadDocFor(_pcUid); }

    /// <summary>„სკანირება“ — ღია ბარათის პაციენტისთვის.</summary>
    void Scan() { if (_pcUid > 0) ScanDocFor(_pcUid); }

    /// <summary>✕ — სანაგვეში გადატანა. onDelete თავად კითხულობს მიზეზს და აბრუნებს, შესრულდა თუ არა;
    /// შესრულებისას tab ჩანართი (თუ ისევ ღიაა) თავიდან იტვირთება.</summary>
    FrameworkElement PcTrashBtn(string what, Func<Task<bool>> onDelete, string tab)
    {
        var ic = Ui.Fa(0xF2ED, 12, Ui.INK3);
        var b = new Border { Width = 28, Height = 28, CornerRadius = new CornerRadius(7), Background = Brushes.Transparent, Child = ic,
            Margin = new Thickness(8, 0, 0, 0), Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center, ToolTip = what + " — წაშლა (სანაგვეში)" };
        // busy is shared only by this one button's handlers. While onDelete is still running, a
        // second click is ignored and hover colouring is suppressed.
        bool busy = false;
        b.MouseEnter += (_, _) => { if (!busy) { b.Background = Ui.REDSOFT; ic.Foreground = Ui.RED; } };
        b.MouseLeave += (_, _) => { b.Background = Brushes.Transparent; ic.Foreground = Ui.INK3; };
        b.MouseLeftButtonUp += async (_, e) =>
        {
            // Marking the event handled first keeps the click from bubbling to the element under
            // the button.
            e.Handled = true;
            if (busy) return;
            busy = true; b.Opacity = 0.45;
            bool ok;
            // finally restores the button whether onDelete returns or throws.
            try { ok = await onDelete(); }
            finally { busy = false; b.Opacity = 1; }
            // _pcTab is read after the await because the user may have switched tabs meanwhile,
            // and only the same tab is redrawn.
            if (ok && _pcTab == tab) ShowPcTab(tab);
        };
        return b;
    }

    /// <summary>ბარათიდან წაშლის / გაუქმების მოთხოვნის შედეგი: 499 (მიზეზის კითხვა გაუქმდა) — არაფერი; შეცდომა — შეტყობინება;
    /// შესრულება — ბარათის ქეში სუფთავდება. true = შესრულდა.</summary>
    async Task<bool> DocCall(Task<(int, JsonElement?)> call, string what = "წაშლა")
    {
        var (code, body) = await call;
        // 499 means the reason prompt was cancelled, so no message is shown.
        if (code == 499) return false;
        if (code != 200)
        {
            // The server's "error" text is used only when the body is a JSON object. Status 0
            // reads as no connection, and a non-empty error wins over the generic text. For
            // example, 500 with no error field shows what + " ვერ მოხერხდა (500)."
            string err = body is { ValueKind: JsonValueKind.Object } rb ? DocApi.JS(rb, "error") : "";
            MessageBox.Show(code == 0 ? "სერვერთან კავშირი ვერ დამყარდა." : err != "" ? err : what + " ვერ მოხერხდა (" + code + ").",
                what, MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        // Clearing the card cache on success keeps cached card data from being reused after the
        // change.
        _pcCache.Clear();
        return true;
    }

    /// <summary>ფაილი სანაგვეში (აღდგენა — „დოკუმენტები → წაშლილი“). fileEntryId — documents.doc_id: სერვერზე შენახული
    /// ზუსტი სახელი იქიდან იკითხება, fileName — თუ ვერ მოიძებნა.</summary>
    async Task<bool> DocFileTrash(long fileEntryId, string fileName)
    {
        // uid is copied before any await, so the trash call targets the patient who was open when
        // the click started.
        long uid = _pcUid;
        if (uid <= 0) return false;
        var rows = await SafeRows("SELECT COALESCE(file_name,'') FROM documents WHERE user_id=@u AND doc_id=@i LIMIT 1", ("@u", uid), ("@i", fileEntryId));
        // The stored file_name is preferred when it is non-blank; otherwise the caller's fileName
        // is used, for example when no row matches.
        string name = rows.Count > 0 && Db.S(rows[0][0]).Trim() != "" ? Db.S(rows[0][0]) : fileName;
        var (ok, _, err) = await ApiClient.DocTrash(uid, name);
        if (!ok)
        {
            // On failure with an empty err, nothing is shown and false is returned.
            if (err != "") MessageBox.Show("ფაილი ვერ წაიშალა: " + err, "წაშლა", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        _pcCache.Clear();
        return true;
    }

    /// <summary>
    /// The extension check ignores case, and a null name is treated as empty. Only .png, .jpg and
    /// .jpeg count.
    /// </summary>
    static bool DocIsPhoto(string? n) { var x = Path.GetExtension(n ?? "").ToLowerInvariant(); return x == ".png" || x == ".jpg" || x == ".jpeg"; }

    /// <summary>ჩანართიდან ფაილის გახსნა. სურათი — სანახავში იმავე კატეგორიის სხვა სურათებთან ერთად (ახალი პირველი, ◀ ▶);
    /// სხვა ფაილი — OpenPatientFile.</summary>
    async void OpenDocFile(long uid, string fileName, string category)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return;
        if (!DocIsPhoto(fileName)) { OpenPatientFile(uid, fileName, category); return; }
        // Rows are filtered to the tab's category. PatientImages puts the store name at [1] and
        // the category at [2].
        var rows = (await PatientImages(uid)).Where(r => Db.S(r[2]) == category).ToList();
        // The clicked file can be absent from that list, for example when it is past the 400-row
        // limit or missing from the store listing. It is then appended with an empty day so the
        // viewer can still open on it.
        if (!rows.Any(r => Db.S(r[1]) == fileName)) rows.Add(new object[] { "", fileName });
        // want 0 puts the newest day first. The title falls back to the file's display name when
        // the category is empty.
        ShowImages(uid, category == "" ? DocDisplayName(fileName, "") : category, rows, 0, fileName);
    }

    /// <summary>პაციენტის ფაილის გახსნა: PNG/JPEG — პროგრამის სურათების სანახავში, სხვა (PDF, …) — სისტემის პროგრამით.</summary>
    void OpenPatientFile(long uid, string fileName, string title)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return;
        // A single row with no day, so the viewer shows only this image, with no ◀ ▶ buttons.
        if (DocIsPhoto(fileName)) ShowImages(uid, title != "" ? title : DocDisplayName(fileName, ""), new List<object[]> { new object[] { "", fileName } }, 0, fileName);
        else _ = OpenWithSystem(uid, fileName);
    }

    /// <summary>ფაილი დროებით საქაღალდეში (%TEMP%\brariNia\…) და სისტემის პროგრამით გახსნა.</summary>
    async Task OpenWithSystem(long uid, string fileName)
    {
        var bytes = await ApiClient.FileBytes(uid, fileName);
        // A null result and an empty byte array are both treated as a failed download.
        if (bytes == null || bytes.Length == 0) { MessageBox.Show("ფაილი ვერ ჩაიტვირთა — შეამოწმეთ კავშირი.", "ფაილი", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        try
        {
            // Each open gets its own random 8-hex-character subfolder, so two files with the same
            // name do not overwrite each other.
            var dir = Path.Combine(Path.GetTempPath(), "brariNia", Guid.NewGuid().ToString("N")[..8]);
            Directory.CreateDirectory(dir);
            var bad = Path.GetInvalidFileNameChars();
            // Any directory part is dropped, then characters invalid in file names become '_', so
            // "a?b.pdf" becomes "a_b.pdf". A name that trims to empty is saved as "file".
            string safe = new string(Path.GetFileName(fileName).Select(c => bad.Contains(c) ? '_' : c).ToArray()).Trim();
            var path = Path.Combine(dir, safe == "" ? "file" : safe);
            await File.WriteAllBytesAsync(path, bytes);
            // UseShellExecute lets the shell open the file with its associated program instead of
            // trying to run it as an executable.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex) { MessageBox.Show("ფაილი ვერ გაიხსნა: " + ex.Message, "ფაილი", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    /// <summary>პაციენტის სურათები (PNG/JPEG), რომლებიც საცავშია და წაშლილი არ არის: [0] დღე (yyyy-MM-dd), [1] ფაილის სახელი,
    /// [2] კატეგორია (როგორც ჩანართში), [3] doc_type, [4] form_type, [5] file_name.</summary>
    async Task<List<object[]>> PatientImages(long uid)
    {
        // Returned columns are [0] day, [1] file_path, [2] file_name, [3] category, [4] doc_type,
        // [5] form_type. The category falls back to doc_type, then 'ფაილი'. Files with an
        // unrestored deletion row are excluded, and results run newest first, capped at 400.
        var rowsT = SafeRows("SELECT substr(COALESCE(created,''),1,10), COALESCE(file_path,''), COALESCE(file_name,''), COALESCE(NULLIF(category,''), NULLIF(doc_type,''), 'ფაილი')," +
            " COALESCE(doc_type,''), COALESCE(form_type,'') FROM documents WHERE user_id=@u" +
            " AND NOT EXISTS (SELECT 1 FROM document_deletions x WHERE x.user_id=documents.user_id AND x.file_name=documents.file_name AND x.restored_at IS NULL)" +
            " ORDER BY created DESC LIMIT 400", ("@u", uid));
        // The database query and the file-store listing run concurrently, and .Result is read only
        // after WhenAll.
        var diskT = ApiClient.Files(uid);
        await Task.WhenAll(rowsT, diskT);
        var seen = new HashSet<string>();
        var res = new List<object[]>();
        foreach (var r in rowsT.Result)
        {
            string fp = Db.S(r[1]).Trim(), fn = Db.S(r[2]).Trim();
            // The store name is the last segment of file_path, or of file_name when file_path is
            // blank.
            string name = Path.GetFileName(fp != "" ? fp : fn);
            // Rows are skipped for non-images, names absent from the store, and repeats. Because
            // rows are newest first, seen keeps the newest row per name.
            if (!DocIsPhoto(name) || !diskT.Result.Contains(name) || !seen.Add(name)) continue;
            res.Add(new object[] { Db.S(r[0]), name, Db.S(r[3]), Db.S(r[4]), Db.S(r[5]), fn });
        }
        return res;
    }

    /// <summary>სურათების სანახავი. rows: [0] დღე, [1] ფაილის სახელი. დღეებად ჯგუფდება (GroupOrderKey: want = 0 — ახალი დღე
    /// პირველი, სხვაგვარად — want-თან უახლოესი), დღის შიგნით სკანირების რიგით (FileTicks). ◀ ▶ ღილაკები ან ისრები.</summary>
    void ShowImages(long uid, string title, List<object[]> rows, long want, string start)
    {
        // Days are grouped and ordered by GroupOrderKey. Within a day, files are ordered by
        // FileTicks, with ordinal name as tie-break. The result is a flat list of (day, file)
        // pairs that idx walks across day boundaries.
        var list = rows.GroupBy(r => Db.S(r[0])).OrderBy(g => GroupOrderKey(g, want))
            .SelectMany(g => g.OrderBy(r => FileTicks(Db.S(r[1]))).ThenBy(r => Db.S(r[1]), StringComparer.Ordinal))
            .Select(r => (day: Db.S(r[0]), fn: Db.S(r[1]))).ToList();
        if (list.Count == 0) return;
        // FindIndex returns -1 when start is absent, and Math.Max turns that into the first image.
        int idx = Math.Max(0, list.FindIndex(x => x.fn == start));
        var img = new Image { Stretch = Stretch.Uniform, Margin = new Thickness(16) };
        RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
        var msg = new TextBlock { FontSize = 13, Foreground = Ui.INK3, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var cap = new TextBlock { FontSize = 12.5, Foreground = Ui.INK2, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 10, 0) };
        var win = new Window { Title = title, Width = 980, Height = 820, Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Ui.BG, FontFamily = Ui.F_SANS };
        // gen numbers each Load call. A download that finishes after the user has already moved on
        // sees a newer gen and is dropped, so it cannot replace the current image.
        int gen = 0;
        async void Load()
        {
            int my = ++gen;
            var (day, fn) = list[idx];
            cap.Text = (day != "" ? Ui.CleanDate(day) + "  ·  " : "") + DocDisplayName(fn, "") + (list.Count > 1 ? "  ·  " + (idx + 1) + " / " + list.Count : "");
            img.Source = null; msg.Text = "იტვირთება…"; msg.Visibility = Visibility.Visible;
            var bytes = await FetchImageBytes(uid, fn);
            if (my != gen) return;
            if (bytes == null) { msg.Text = "სურათი ვერ ჩაიტვირთა — სცადეთ სისტემურ პროგრამაში."; return; }
            try
            {
                var bmp = new BitmapImage();
                // OnLoad decodes the whole stream during EndInit. Freeze makes the bitmap
                // immutable before it is assigned.
                bmp.BeginInit(); bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.StreamSource = new MemoryStream(bytes); bmp.EndInit(); bmp.Freeze();
                img.Source = bmp; msg.Visibility = Visibility.Collapsed;
            }
            catch { msg.Text = "სურათი ვერ გაიხსნა."; }
        }
        // Navigation wraps around. With 5 images, Go(-1) at idx 0 gives (0-1+5)%5 = 4, and Go(1)
        // at idx 4 gives 0. With fewer than two images it does nothing.
        void Go(int d) { if (list.Count < 2) return; idx = (idx + d + list.Count) % list.Count; Load(); }

        var bar = new DockPanel { Margin = new Thickness(14, 10, 14, 10), LastChildFill = false };
        var nav = new StackPanel { Orientation = Orientation.Horizontal };
        if (list.Count > 1)
        {
            nav.Children.Add(Ui.SmallButton(0xF053, "წინა", false, () => Go(-1)));
            nav.Children.Add(Ui.SmallButton(0xF054, "შემდეგი", false, () => Go(1)));
        }
        nav.Children.Add(cap);
        DockPanel.SetDock(nav, Dock.Left); bar.Children.Add(nav);
        var right = new StackPanel { Orientation = Orientation.Horizontal };
        // list[idx] is read at click time, so the button opens the image currently shown.
        right.Children.Add(Ui.SmallButton(0xF35D, "სისტემურ პროგრამაში", false, () => _ = OpenWithSystem(uid, list[idx].fn)));
        var close = Ui.SmallButton("დახურვა", true, () => win.Close()); close.Margin = new Thickness(0);
        right.Children.Add(close);
        DockPanel.SetDock(right, Dock.Right); bar.Children.Add(right);
        var barHost = new Border { Background = Ui.SURF, BorderBrush = Ui.LINE, BorderThickness = new Thickness(0, 1, 0, 0), Child = bar };
        var page = new DockPanel();
        DockPanel.SetDock(barHost, Dock.Bottom); page.Children.Add(barHost);
        var stage = new Grid { Background = Ui.SURF2 };
        // msg is added before img, so once an image is set it draws over the message in the same
        // cell.
        stage.Children.Add(msg); stage.Children.Add(img);
        page.Children.Add(stage);
        win.Content = page;
        win.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Left) { Go(-1); e.Handled = true; }
            else if (e.Key == Key.Right) { Go(1); e.Handled = true; }
            else if (e.Key == Key.Escape) win.Close();
        };
        // The first Load starts before ShowDialog. Its continuation runs inside the modal window's
        // message loop.
        Load();
        win.ShowDialog();
    }

    /// <summary>ჯგუფის გასაღები (დღე „yyyy-MM-dd“ ან „dd/MM/yyyy“, შეიძლება დროითაც) → რიცხვი yyyyMMddHHmmss; ცარიელი — 0.</summary>
    static long KeyToNumber(string key)
    {
        // If DmyToIso gives nothing, the trimmed key is used as is. Otherwise the ISO day replaces
        // the first ten characters, and any time part after them is kept for DigitsCode14.
        string k = (key ?? "").Trim(), iso = DmyToIso(k);
        return DigitsCode14(iso != "" ? iso + k.Substring(10) : k);
    }
}
