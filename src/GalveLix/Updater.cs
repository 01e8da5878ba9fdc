/*
 * Updates the running program in place from a version endpoint on a fixed update server. Peek asks
 * for the latest version on the chosen channel and decides whether it is installable. Apply then
 * downloads the zip on a background task while a progress window stays live, checks its SHA-256
 * and the new executable's Authenticode signer, and writes a batch script. That script replaces
 * the files after the program exits and starts it again. Later runs learn the result from files in
 * StateDir: TakeWhatsNew reports a completed update and TakeFailure reports a copy error, each
 * only once.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace GalveLix;

/// <summary>
/// მარტივი ავტო-განახლება: შემოწმდება სერვერის /app/version-ი, თუ მეტი ვერსიაა —
/// ჩამოიტვირთება zip, SHA256-ით დადასტურდება და დამოუკიდებელი .bat დაელოდება პროგრამას,
/// გაშლის ფაილებს და პროგრამას თვითონ გაუშვებს.
/// წარუმატებლობა არასდროს არღვევს პროგრამას — ყოველთვის მიდის ძველ ვერსიაზე.
/// </summary>
public static class Updater
{
    private const string BASE = "https://updates.example";
    /// <summary>განახლების არხი — სერვერს ეგზავნება channel პარამეტრად.</summary>
    public static string Channel = "stable";

    /// <summary>
    /// Two clients share the base address but get different second arguments (900 for the zip
    /// download, 10 for the quick version check in Peek).
    /// </summary>
    private static readonly HttpClient _http = GalveLix.Net.New(BASE, 900);
    private static readonly HttpClient _peek = GalveLix.Net.New(BASE, 10);

    public static string CurrentVersion
    {
        get
        {
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    /// <summary>მდგომარეობის საქაღალდე (%LOCALAPPDATA%\valmeRex).</summary>
    public static string StateDir
    {
        get
        {
            // The directory is created on every read, and a failed creation is ignored, so callers
            // always get a path back, but writes into it may still throw.
            string d = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "valmeRex");
            try { System.IO.Directory.CreateDirectory(d); } catch { }
            return d;
        }
    }

    /// <summary>
    /// Error is "" on success, "HTTP &lt;code&gt;" for a non-success reply, or an exception type
    /// name; Available is false whenever Error is set.
    /// </summary>
    public sealed record Info(string Version, string Url, string Sha, string Notes, bool Mandatory, bool Available, string Error);

    public static Info Peek()
    {
        try
        {
            using var msg = new HttpRequestMessage(HttpMethod.Get, "/app/version?channel=" + Uri.EscapeDataString(Channel));
            using var resp = _peek.Send(msg);
            if (!resp.IsSuccessStatusCode)
                return new Info("", "", "", "", false, false, "HTTP " + (int)resp.StatusCode);
            using var stream = resp.Content.ReadAsStream();
            // Clone lets the root element outlive the parsed document, which is never disposed
            // here.
            var root = JsonDocument.Parse(stream).RootElement.Clone();
            var ver = Str(root, "version");
            // Only a JSON literal true counts as mandatory; a missing property, "true" as a
            // string, or 1 all leave it false.
            var mandatory = root.TryGetProperty("mandatory", out var m) && m.ValueKind == JsonValueKind.True;
            var url = Str(root, "url");
            // A mandatory release may also be older: with current 1.4.2, a mandatory 1.4.1 is
            // available, a non-mandatory one is not, and an identical version never is.
            var available = !string.IsNullOrWhiteSpace(ver) && !string.IsNullOrWhiteSpace(url)
                            && ver != CurrentVersion && (IsNewer(ver, CurrentVersion) || mandatory);
            return new Info(ver, url, Str(root, "sha256"), Str(root, "notes"), mandatory, available, "");
        }
        catch (Exception ex) { return new Info("", "", "", "", false, false, ex.GetType().Name); }
    }

    /// <summary>
    /// Never throws; false means no update, a declined prompt, or any failure, and true means the
    /// replacement script has been started.
    /// </summary>
    public static bool CheckAndApply(bool askIfOptional = true)
    {
        try
        {
            var info = Peek();
            if (!info.Available) return false;
            return Apply(info, askIfOptional);
        }
        catch { return false; }
    }

    /// <summary>
    /// Every failure path closes the progress window, shows a message and returns false, so the
    /// caller keeps running the old version.
    /// </summary>
    public static bool Apply(Info info, bool askIfOptional)
    {
        UpdateProgressWindow? win = null;
        try
        {
            var remote = info.Version;
            var url = info.Url;
            string sha = info.Sha;
            string notes = info.Notes;

            // Mandatory updates, or calls with askIfOptional false, skip the prompt and go
            // straight to downloading.
            if (!info.Mandatory && askIfOptional)
            {
                var r = System.Windows.MessageBox.Show(
                    $"ხელმისაწვდომია ახალი ვერსია {remote} (მიმდინარე {CurrentVersion})."
                    + (string.IsNullOrWhiteSpace(notes) ? "" : "\n\n" + notes)
                    + "\n\nგანვაახლოთ ახლა?\n\nგანახლება ჩამოიწერება (~1 წთ) და პროგრამა თვითონ გაიხსნება.\nგთხოვთ დაელოდოთ — ხელახლა ნუ გახსნით.",
                    "valmeRex — განახლება", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Information);
                if (r != System.Windows.MessageBoxResult.Yes) return false;
            }

            var tempRoot = Path.Combine(Path.GetTempPath(), "valmerex_update");
            // Leftovers from an earlier attempt are removed so they cannot mix into the new
            // extraction; if deletion fails, extraction still overwrites files of the same name.
            try { if (Directory.Exists(tempRoot)) Directory.Delete(tempRoot, true); } catch { }
            Directory.CreateDirectory(tempRoot);
            var zip = Path.Combine(tempRoot, "update.zip");

            // ჩვენებადი ჩამოტვირთვა: ფონურ ნაკადში, პროგრესი პატარა ფანჯრით
            win = new UpdateProgressWindow(remote);
            win.Show();
            Exception? dlErr = null;
            // PushFrame runs a nested message loop on the UI thread, so the window repaints and
            // the Dispatcher.Invoke calls from the task are serviced until the task's finally
            // clears frame.Continue.
            var frame = new System.Windows.Threading.DispatcherFrame();
            _ = Task.Run(() =>
            {
                try
                {
                    // With 15 MB of 60 received, the bar shows 25 and the text "15 / 60 MB"
                    // through integer division; an unknown length (total 0) gives -1, which makes
                    // the bar indeterminate.
                    DownloadWithProgress(url, zip, (got, total) =>
                        win.Dispatcher.Invoke(() => win.Report(total > 0 ? got * 100.0 / total : -1, total > 0 ? $"იტვირთება… {got / 1048576} / {total / 1048576} MB" : "იტვირთება…")));
                }
                catch (Exception ex) { dlErr = ex; }
                finally { win.Dispatcher.BeginInvoke(() => frame.Continue = false); }
            });
            // Blocks here until the download ends; dlErr is written by the task before the frame
            // is released, so it can be read safely afterwards.
            System.Windows.Threading.Dispatcher.PushFrame(frame);
            if (dlErr != null)
            {
                win.Close();
                System.Windows.MessageBox.Show("განახლების ფაილი ვერ ჩამოიტვირთა.\n" + dlErr.Message, "valmeRex");
                return false;
            }
            win.Report(-1, "მოწმდება…");

            if (!string.IsNullOrWhiteSpace(sha))
            {
                using var fs2 = File.OpenRead(zip);
                using var sha2 = SHA256.Create();
                // Hex is lowered on both sides and the expected value is trimmed, so case and
                // surrounding whitespace in the server's sha256 do not matter; a blank sha skips
                // this comparison.
                var got = Convert.ToHexString(sha2.ComputeHash(fs2)).ToLowerInvariant();
                if (got != sha.Trim().ToLowerInvariant())
                {
                    win.Close();
                    System.Windows.MessageBox.Show("განახლების ფაილი დაზიანებულია (ჰეში არ ემთხვევა).", "valmeRex");
                    return false;
                }
            }

            win.Report(-1, "მუშავდება… პროგრამა გადაიტვირთება");
            var extractDir = Path.Combine(tempRoot, "new");
            Directory.CreateDirectory(extractDir);
            System.IO.Compression.ZipFile.ExtractToDirectory(zip, extractDir, true);

            // MainModule can be null, so the fallback builds the path from the base directory and
            // the entry assembly name plus ".exe".
            var curExe = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName ?? Path.Combine(AppContext.BaseDirectory, System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name + ".exe");
            // Trimming the trailing backslash keeps the quoted robocopy destination from ending in
            // \", which cmd and robocopy would read as an escaped quote.
            var appDir = (Path.GetDirectoryName(curExe) ?? AppContext.BaseDirectory).TrimEnd('\\');
            var exeName = Path.GetFileName(curExe);

            // ძირითადი .exe უნდა არსებობდეს გაშლილ პაკეტში
            var newExe = Path.Combine(extractDir, exeName);
            if (!File.Exists(newExe)) { win.Close(); System.Windows.MessageBox.Show("განახლების პაკეტში " + exeName + " არ არის.", "valmeRex"); return false; }

            // უსაფრთხოება: ახალი .exe უნდა იყოს ხელმოწერილი იმავე სერტიფიკატით, რითაც მიმდინარე, და ხელმოწერა ნამდვილი უნდა იყოს.
            var curThumb = Thumbprint(curExe);
            var newThumb = SignatureValid(newExe) ? Thumbprint(newExe) : "";
            // Acceptance needs the new file's signature to verify and its signer thumbprint to
            // equal the running executable's; an unsigned or invalid new file gets "" and fails
            // the comparison.
            if (curThumb != "" && newThumb != curThumb)
            {
                win.Close();
                System.Windows.MessageBox.Show("განახლება უარყოფილია: ახალი ვერსია სხვა სერტიფიკატითაა ხელმოწერილი"
                    + (newThumb == "" ? " (ხელმოწერა არ აქვს)." : ".") + "\nმიმართეთ ადმინისტრატორს.", "valmeRex — უსაფრთხოება",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return false;
            }

            win.Close();

            // შემდეგ გაშვებაზე WhatsNew-ის საჩვენებლად
            try
            {
                // Written before the script runs; TakeWhatsNew on the next start shows these notes
                // only if the version actually running equals "to".
                File.WriteAllText(Path.Combine(StateDir, "pending_update.json"),
                    JsonSerializer.Serialize(new { from = CurrentVersion, to = remote, notes, at = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm") }),
                    new UTF8Encoding(false));
                // ძველი წარუმატებლობის მარკერი იშლება
                var old = Path.Combine(StateDir, "update_failed.txt"); if (File.Exists(old)) File.Delete(old);
            }
            catch { }

            var updLog = Path.Combine(StateDir, "update.log");
            var failedMark = Path.Combine(StateDir, "update_failed.txt");
            // The log is appended to by every update, so it is deleted once it exceeds 500 KB
            // rather than trimmed.
            try { if (File.Exists(updLog) && new FileInfo(updLog).Length > 500 * 1024) File.Delete(updLog); } catch { }

            // სერვერიდან მიღებული ვერსია .bat-ში მხოლოდ უსაფრთხო სიმბოლოებით
            var remoteSafe = new string((remote ?? "").Where(ch => char.IsAsciiLetterOrDigit(ch) || ch == '.' || ch == '-').ToArray());

            var script = Path.Combine(tempRoot, "apply.bat");
            // Order matters: short wait, force-kill every process with this exe name, wait for
            // file handles to close, copy all files over the install with retries, mark failure,
            // then relaunch. Robocopy exit codes of 8 or more mean copy errors, and /IS /IT make
            // unchanged-looking files copy too. The carets escape the parentheses and > inside the
            // if block so they are echoed literally.
            var bat = "@echo off\r\n"
                    + "chcp 65001 >nul\r\n"   // სკრიპტი UTF-8-შია — cmd-მა გზები OEM კოდგვერდით არ წაიკითხოს
                    + "echo ==== %DATE% %TIME%  " + CurrentVersion + " -> " + remoteSafe + " >> \"" + updLog + "\"\r\n"
                    + "timeout /t 1 /nobreak >nul\r\n"
                    + "taskkill /F /IM \"" + exeName + "\" >nul 2>&1\r\n"
                    + "timeout /t 2 /nobreak >nul\r\n"
                    + "robocopy \"" + extractDir + "\" \"" + appDir + "\" /E /IS /IT /R:5 /W:2 /NFL /NDL /NJH /NP /LOG+:\"" + updLog + "\" >nul\r\n"
                    + "if %ERRORLEVEL% GEQ 8 (echo %DATE% %TIME% robocopy errorlevel %ERRORLEVEL% ^(" + CurrentVersion + " -^> " + remoteSafe + "^) > \"" + failedMark + "\")\r\n"
                    + "timeout /t 1 /nobreak >nul\r\n"
                    + "start \"\" \"" + curExe + "\"\r\n";
            // Written without a BOM so the first line is read as @echo off rather than with stray
            // bytes in front.
            File.WriteAllText(script, bat, new UTF8Encoding(false));

            // cmd runs hidden and detached from this process, so it keeps running after taskkill
            // ends the program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/c \"" + script + "\"",
                CreateNoWindow = true,
                UseShellExecute = false,
                WorkingDirectory = tempRoot
            });
            return true;
        }
        catch (Exception ex)
        {
            try { win?.Close(); System.Windows.MessageBox.Show("განახლება ვერ დაიწყო: " + ex.Message, "valmeRex"); } catch { }
            return false;
        }
    }

    /// <summary>ბოლო განახლების შესახებ ინფორმაცია pending_update.json-დან (from/to/notes).</summary>
    public static (string from, string to, string notes)? TakeWhatsNew()
    {
        try
        {
            var path = Path.Combine(StateDir, "pending_update.json");
            if (!File.Exists(path)) return null;
            // The file is deleted right after a successful read, so the notes appear once; a parse
            // failure leaves it in place and returns null.
            var j = JsonDocument.Parse(File.ReadAllText(path)).RootElement;
            File.Delete(path);
            var to = Str(j, "to");
            // A mismatch means the copy did not take effect (the failure marker may explain why),
            // so no "what's new" is shown.
            if (to != CurrentVersion) return null;
            return (Str(j, "from"), to, Str(j, "notes"));
        }
        catch { return null; }
    }

    /// <summary>წარუმატებელი განახლების ჩანაწერი — ერთხელ იკითხება და იშლება.</summary>
    public static string? TakeFailure()
    {
        try
        {
            var path = Path.Combine(StateDir, "update_failed.txt");
            if (!File.Exists(path)) return null;
            // Contains the robocopy line written by the batch script; returned once and then
            // deleted, and an empty file yields "".
            var txt = File.ReadAllText(path).Trim();
            File.Delete(path);
            return txt;
        }
        catch { return null; }
    }

    /// <summary>ფაილის ციფრული ხელმოწერის Thumbprint — "" თუ ხელმოწერა არ აქვს/წაკითხვადი არ არის.</summary>
    private static string Thumbprint(string path)
    {
        try
        {
            // Reads the signer certificate embedded in the file without validating it; any
            // exception, including an unsigned file, yields "".
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            return cert.Thumbprint ?? "";
        }
        catch { return ""; }
    }

    /// <summary>Authenticode-ის კრიპტოგრაფიული შემოწმება (WinVerifyTrust): ფაილის ჰეში ხელმოწერას ემთხვევა. ძირეული
    /// სერტიფიკატი ამ კომპიუტერზე უცნობი შეიძლება იყოს — ნდობას მიმდინარე .exe-ს Thumbprint-თან თანხვედრა იძლევა.</summary>
    private static bool SignatureValid(string path)
    {
        var file = Marshal.StringToHGlobalUni(path);
        // On 64-bit, four 8-byte slots give a 32-byte struct; the first slot's low four bytes
        // carry cbStruct as a DWORD.
        var info = Marshal.AllocHGlobal(4 * IntPtr.Size);   // WINTRUST_FILE_INFO: cbStruct, pcwszFilePath, hFile, pgKnownSubject
        try
        {
            Marshal.WriteInt32(info, 4 * IntPtr.Size);
            Marshal.WriteIntPtr(info, IntPtr.Size, file);
            Marshal.WriteIntPtr(info, 2 * IntPtr.Size, IntPtr.Zero);
            Marshal.WriteIntPtr(info, 3 * IntPtr.Size, IntPtr.Zero);
            // Fields left at zero mean no revocation checking and no state action, so there is no
            // verification state handle to close afterwards.
            var data = new WinTrustData { cbStruct = (uint)Marshal.SizeOf<WinTrustData>(), dwUIChoice = 2 /* WTD_UI_NONE */, dwUnionChoice = 1 /* WTD_CHOICE_FILE */, pFile = info };
            int r = WinVerifyTrust(IntPtr.Zero, new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"), ref data);   // WINTRUST_ACTION_GENERIC_VERIFY_V2
            return r == 0 || r == unchecked((int)0x800B0109);   // CERT_E_UNTRUSTEDROOT: ხელმოწერა ნამდვილია, ძირი — უცნობი
        }
        catch { return false; }
        finally { Marshal.FreeHGlobal(info); Marshal.FreeHGlobal(file); }
    }

    /// <summary>
    /// Sequential layout with this exact field order mirrors the native WINTRUST_DATA, whose size
    /// is passed in cbStruct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public uint cbStruct; public IntPtr pPolicyCallbackData, pSIPClientData;
        public uint dwUIChoice, fdwRevocationChecks, dwUnionChoice; public IntPtr pFile;
        public uint dwStateAction; public IntPtr hWVTStateData, pwszURLReference;
        public uint dwProvFlags, dwUIContext; public IntPtr pSignatureSettings;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref WinTrustData data);

    private static void DownloadWithProgress(string url, string dest, Action<long, long> progress)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        // ResponseHeadersRead streams the body instead of buffering the whole zip in memory before
        // copying it.
        using var resp = _http.Send(req, HttpCompletionOption.ResponseHeadersRead);
        resp.EnsureSuccessStatusCode();
        // Missing Content-Length becomes 0, which the caller shows as an indeterminate bar.
        var total = resp.Content.Headers.ContentLength ?? 0;
        using var src = resp.Content.ReadAsStream();
        using var dst = File.Create(dest);
        var buf = new byte[81920];
        long got = 0; long lastTicked = -1;
        int n;
        while ((n = src.Read(buf, 0, buf.Length)) > 0)
        {
            dst.Write(buf, 0, n); got += n;
            // პროგრესი მხოლოდ ~მეგაბაიტზე ერთხელ — პროგრესის ფანჯარა რომ არ გადაიტვირთოს
            long tick = got / (1024 * 1024);
            // The first chunk always reports because lastTicked starts at -1; afterwards a report
            // fires each time the total crosses a new whole megabyte, e.g. at 1 MiB, 2 MiB and so
            // on.
            if (tick != lastTicked) { lastTicked = tick; progress(got, total); }
        }
        // A final report after the loop gives the exact total even when the last megabyte boundary
        // was not crossed.
        progress(got, total);
    }

    /// <summary>
    /// Returns "" for a non-object element, a missing property, or a non-string value, so a numeric
    /// "version": 2 reads as "".
    /// </summary>
    private static string Str(JsonElement j, string name)
        => j.ValueKind == JsonValueKind.Object && j.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Compares the first three numeric parts in order: "1.10.0" against "1.9.3" gives [1,10,0]
    /// against [1,9,3], and 10 &gt; 9 returns true; equal versions return false.
    /// </summary>
    private static bool IsNewer(string a, string b)
    {
        var x = Parse(a); var y = Parse(b);
        for (int i = 0; i < 3; i++) { if (x[i] != y[i]) return x[i] > y[i]; }
        return false;
    }
    private static int[] Parse(string v)
    {
        // Splitting on '-' and '+' separates suffixes; a failed TryParse stores 0, so "2.1-beta"
        // parses as [2,1,0] and missing parts stay 0.
        var parts = (v ?? "").Split('.', '-', '+');
        var r = new int[3];
        for (int i = 0; i < 3 && i < parts.Length; i++) int.TryParse(parts[i], out r[i]);
        return r;
    }
}

/// <summary>ჩამოტვირთვის პროგრესის პატარა ფანჯარა.</summary>
public sealed class UpdateProgressWindow : System.Windows.Window
{
    private readonly System.Windows.Controls.ProgressBar _bar;
    private readonly System.Windows.Controls.TextBlock _txt;

    public UpdateProgressWindow(string version)
    {
        // AllowsTransparency works only with WindowStyle None, which gives the window no frame so
        // the rounded card with its shadow forms its visible shape.
        WindowStyle = System.Windows.WindowStyle.None;
        ResizeMode = System.Windows.ResizeMode.NoResize;
        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
        Width = 440; Height = 170;
        Topmost = true; ShowInTaskbar = false;
        AllowsTransparency = true; Background = System.Windows.Media.Brushes.Transparent;

        var card = new System.Windows.Controls.Border
        {
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 255, 255)),
            CornerRadius = new System.Windows.CornerRadius(16),
            Padding = new System.Windows.Thickness(28, 24, 28, 24),
            BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(231, 236, 239)),
            BorderThickness = new System.Windows.Thickness(1),
        };
        card.Effect = new System.Windows.Media.Effects.DropShadowEffect
        {
            Color = System.Windows.Media.Colors.Black, Opacity = 0.18, BlurRadius = 24, ShadowDepth = 4, Direction = 270
        };
        var panel = new System.Windows.Controls.StackPanel();
        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "valmeRex — განახლება " + version, FontSize = 17, FontWeight = System.Windows.FontWeights.Bold,
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(19, 32, 42))
        });
        _txt = new System.Windows.Controls.TextBlock
        {
            Text = "მზადდება…", FontSize = 13, Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(86, 104, 117)), Margin = new System.Windows.Thickness(0, 8, 0, 14)
        };
        panel.Children.Add(_txt);
        _bar = new System.Windows.Controls.ProgressBar
        {
            Height = 10, Minimum = 0, Maximum = 100, Value = 0,
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(14, 124, 138))
        };
        panel.Children.Add(_bar);
        card.Child = panel;
        Content = card;
    }

    public void Report(double pct, string text)
    {
        // A negative pct switches the bar to indeterminate, while other values are clamped to
        // 0–100; a null text keeps the previous message.
        if (pct >= 0) { _bar.IsIndeterminate = false; _bar.Value = Math.Max(0, Math.Min(100, pct)); }
        else { _bar.IsIndeterminate = true; }
        if (text != null) _txt.Text = text;
    }
}

public static class Ax
{
    /// <summary>
    /// Sets the UI Automation id and, when the element has no automation name yet, reuses the id as
    /// its name; returning the element allows chaining where the control is created.
    /// </summary>
    public static T Aid<T>(this T e, string id) where T : System.Windows.DependencyObject
    {
        System.Windows.Automation.AutomationProperties.SetAutomationId(e, id);
        if (string.IsNullOrEmpty(System.Windows.Automation.AutomationProperties.GetName(e)))
            System.Windows.Automation.AutomationProperties.SetName(e, id);
        return e;
    }
}
