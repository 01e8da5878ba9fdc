using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using GalveLix;

namespace brariNia;

/// <summary>ექიმის საქმიანობის აპლიკაცია — იგივე ავთენტიფიკაცია და სერვერი, რეცფშენის valmeRex-ის მსგავს როლზე ორიენტირებული ად. პანელებით.</summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        ReasonPrompt.Install();
        // The pool creates up to 200 worker and I/O threads on demand before its usual injection
        // delay starts.
        System.Threading.ThreadPool.SetMinThreads(200, 200);
        WindowFit.Install();   // smaller laptops: windows shrink to the work area instead of spilling off-screen
        // last-resort handlers — a silent crash looks like "the app hangs then closes" for the customer
        string crashLog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "brariNia", "crash.log");
        DispatcherUnhandledException += (_, ev) =>
            {
                try { Directory.CreateDirectory(Path.GetDirectoryName(crashLog)!); File.WriteAllText(crashLog, ev.Exception.ToString()); } catch { }
                MessageBox.Show(ev.Exception.Message, "brariNia — შეცდომა");
                ev.Handled = true;
            };
        // Until the main window exists, closing the login dialog or the staff picker must not end
        // the process, which the default shutdown mode would do once the last window closes.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        try { DeviceConfig.Load(); } catch { }
        Updater.Channel = "doc";
        ApiClient.SessionFolder = "brariNia";
        LoginWindow.BrandTitle = "valmeRex ექიმი — შესვლა";
        LoginWindow.BrandSubtitle = "ექიმის სამუშაო სივრცე";
        LoginWindow.DoctorApp = true;
        try
        {
            // True means an update was applied and this process has to exit. Any failure here is
            // ignored, so start-up goes on with the current version.
            if (Updater.CheckAndApply(askIfOptional: false)) { Shutdown(); return; }
        }
        catch { }

        AppPrefs.ThemeApply = Theme.Apply;
        AppPrefs.ApplyCachedForStartup();   // before any window → first paint already in the doctor's theme

        if (!ApiClient.TryRestoreSession())
        {
            var login = new LoginWindow();
            if (login.ShowDialog() != true) { Shutdown(); return; }
        }
        // This runs for a restored session too, so the role check is never skipped.
        if (!ReadyToWork()) { Shutdown(); return; }

        var win = new DocMainWindow();
        MainWindow = win;
        win.Show();
        // after an update: what's new, or why it did not go through — each shown once
        if (Updater.TakeWhatsNew() is { } news)
            MessageBox.Show(win, $"განახლდა v{news.from} → v{news.to}" + (string.IsNullOrWhiteSpace(news.notes) ? "" : "\n\n" + news.notes.Trim()),
                            "brariNia — განახლება", MessageBoxButton.OK, MessageBoxImage.Information);
        if (Updater.TakeFailure() is { Length: > 0 } failed)
            MessageBox.Show(win, "ბოლო განახლება ვერ დასრულდა — მუშაობს წინა ვერსია.\n" + failed + "\nთუ განმეორდება, მიმართეთ ადმინისტრატორს.",
                            "brariNia — განახლება", MessageBoxButton.OK, MessageBoxImage.Warning);
        // The main window now exists, so closing it ends the app.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
    }

    /// <summary>After sign-in (also a new sign-in or a clinic switch from DocMainWindow): an administrator picks
    /// the staff member to work as, then the role gate. false = the program must not go on.</summary>
    internal static bool ReadyToWork()
    {
        if (Auth.Super)
        {
            // administrator sign-in: pick the staff member to work as, same picker as the reception app
            var pick = new ClinicStaffPicker("valmeRex ექიმი — ადმინისტრატორი", ClinicStaffPicker.DoctorRoles, allowBack: false);
            // Cancelling the picker ends the program. There is no way back to the login.
            if (pick.ShowDialog() != true) return false;
        }
        string role = Auth.Role;
        // Only these two roles may continue. Every other role is shown the message and signed out.
        if (role != "doctor" && role != "admin")
        {
            MessageBox.Show($"ეს აპლიკაცია ექიმებისთვისაა. თქვენი ანგარიშის როლი: „{Auth.Role}“.\n" +
                            "გამოიყენეთ valmeRex (რესეფშენის აპი) ან მიმართეთ ადმინისტრატორს.", "brariNia");
            Auth.Logout();   // the saved session would bring the same account back at every start
            return false;
        }
        return true;
    }
}
