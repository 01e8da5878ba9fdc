/*
 * Shows a modal card with one visit record's EHR state and returns the action the user picks,
 * without performing it. Open fetches the record, shows its signed or draft badge, the EHR status
 * badge and any error text, and offers buttons that set a local choice and close the window.
 * Closing any other way returns null. StatusText and StatusColors group the same trimmed,
 * lower-cased ehr_status values into a label and a colour pair. Router returns the active
 * application window, or the main window when none is active.
 */
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace brariNia
{
    /// <summary>სად იხსნება აპის ფანჯრები: Win — წინა პლანზე მყოფი ფანჯარა (დიალოგის მფლობელი).</summary>
    public static class Router
    {
        /// <summary>
        /// Yields null when there is no current Application. Otherwise it takes the first window
        /// reporting IsActive, falling back to MainWindow, which can itself be null.
        /// </summary>
        public static Window? Win =>
            Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current?.MainWindow;
    }

    /// <summary>ვიზიტის ჩანაწერის EHR ბარათი: ჩანაწერის და EHR-ის სტატუსი (ehr_status / ehr_error), როგორ მუშაობს,
    ///  და მოქმედების არჩევა — "submit" (EHR-ში გაგზავნა), "test" (კავშირის შემოწმება), "consent" (პაციენტის თანხმობა);
    ///  null = დახურვა. არჩეულს DocMainWindow.Run ასრულებს.</summary>
    public static class EhrCard
    {
        public static async Task<string?> Open(Window owner, Window? front, long recordId, long patientUid, string patientName)
        {
            const string T = "EHR — ელექტრონული ჯანმრთელობის ჩანაწერი";
            // A non-positive id means the record has not been saved yet, so no request is made.
            if (recordId <= 0) { MessageBox.Show("ჩანაწერი ჯერ არ შექმნილა.", T, MessageBoxButton.OK, MessageBoxImage.Information); return null; }
            var (st, j) = await DocApi.GetRecord(recordId);
            // A non-200 status, a missing body, or a body without "record" ends here. Status 0
            // reads as no connection, and 404 reads as not found or owned by another doctor.
            if (st != 200 || j is not { } body || !body.TryGetProperty("record", out var rec))
            {
                MessageBox.Show(st == 0 ? "სერვერთან კავშირი ვერ დამყარდა." : st == 404 ? "ჩანაწერი ვერ მოიძებნა (ან სხვა ექიმისაა)." : "ჩანაწერი ვერ ჩაიტვირთა (" + st + ").",
                    T, MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }
            // Only a status exactly "signed" counts as signed; anything else is shown as a draft.
            bool signed = DocApi.JS(rec, "status") == "signed";
            string ehr = DocApi.JS(rec, "ehr_status"), err = DocApi.JS(rec, "ehr_error"), signedAt = DocApi.JS(rec, "signed_at");
            // When the caller has no uid, the record's patient_uid is used for the subtitle.
            if (patientUid <= 0) patientUid = DocApi.JN(rec, "patient_uid");

            // choice stays null unless an action button sets it before closing, so Escape, the
            // close button and the title-bar close all return null.
            string? choice = null;
            var w = new Window
            {
                Title = T, Width = 540, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
                Background = Ui.BG, FontFamily = Ui.F_SANS, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = front is { IsVisible: true } ? front : owner,
            };
            var sp = new StackPanel { Margin = new Thickness(22, 18, 22, 18) };
            sp.Children.Add(new TextBlock { Text = "ელექტრონული ჯანმრთელობის ჩანაწერი (EHR)", FontFamily = Ui.F_DISP, FontSize = 19, FontWeight = FontWeights.Bold, Foreground = Ui.INK, TextWrapping = TextWrapping.Wrap });
            sp.Children.Add(new TextBlock { Text = Ui.CleanName(patientName) + "  ·  ჩანაწერი №" + recordId + (patientUid > 0 ? "  ·  პაციენტი #" + patientUid : ""), FontSize = 12.5, Foreground = Ui.INK3, Margin = new Thickness(0, 4, 0, 14) });

            void Line(string label, Border badge)
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
                row.Children.Add(new TextBlock { Text = label, Width = 110, FontSize = 12.5, Foreground = Ui.INK2, VerticalAlignment = VerticalAlignment.Center });
                row.Children.Add(badge);
                sp.Children.Add(row);
            }
            Line("ჩანაწერი:", signed ? Ui.Badge("ხელმოწერილია" + (signedAt != "" ? " · " + signedAt : ""), Ui.ACCSOFT, Ui.ACCS) : Ui.Badge("მონახაზი", Ui.WARNSOFT, Ui.WARN));
            // An empty or unknown status gets the neutral colour pair.
            var (bg, fg) = StatusColors(ehr);
            Line("EHR:", Ui.Badge(StatusText(ehr), bg, fg));
            // Error text is shown only when non-blank after trimming, with a ✗ prefix.
            if (err.Trim() != "")
                sp.Children.Add(new TextBlock { Text = "✗ " + err.Trim(), FontSize = 12, Foreground = Ui.RED, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
            sp.Children.Add(new TextBlock
            {
                Text = "ხელმოწერილი ჩანაწერი (დიაგნოზი, დანიშნულება, ვიტალები, დასკვნა) იგზავნება სამინისტროს EHR სისტემაში. " +
                       "საჭიროა პაციენტის თანხმობა — „თანხმობა — EHR“ პაციენტის ხელმოწერით. შეცდომისას გაასწორეთ ჩანაწერი („ჩასწორება“) და გაგზავნეთ ხელახლა.",
                FontSize = 12, Foreground = Ui.INK3, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 10),
            });
            if (!signed)
                sp.Children.Add(new TextBlock { Text = "გასაგზავნად ჯერ მოაწერეთ ხელი ჩანაწერს („ხელმოწერა და დასრულება“).", FontSize = 12, FontWeight = FontWeights.Medium, Foreground = Ui.WARN, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });

            var bar = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 6, 0, 0) };
            void Btn(Border b) { b.Margin = new Thickness(6, 0, 0, 6); bar.Children.Add(b); }
            Btn(Ui.SmallButton(0xF0EE, "თანხმობა — EHR", false, () => { choice = "consent"; w.Close(); }));
            Btn(Ui.SmallButton(0xF1E6, "კავშირის შემოწმება", false, () => { choice = "test"; w.Close(); }));
            // Submit is offered only for signed records. Its label switches to resend once
            // ehr_status holds any value.
            if (signed) Btn(Ui.SmallButton(0xF1D8, ehr == "" ? "EHR-ში გაგზავნა" : "ხელახლა გაგზავნა", true, () => { choice = "submit"; w.Close(); }));
            Btn(Ui.SmallButton("დახურვა", false, w.Close));
            sp.Children.Add(bar);
            w.Content = sp;
            w.KeyDown += (_, e) => { if (e.Key == Key.Escape) w.Close(); };
            // ShowDialog blocks until the window closes, so choice is read after the user has
            // acted.
            w.ShowDialog();
            return choice;
        }

        /// <summary>ehr_status → ქართული წარწერა.</summary>
        public static string StatusText(string s) => (s ?? "").Trim().ToLowerInvariant() switch
        {
            "" => "არ არის გაგზავნილი",
            "sent" or "accepted" or "ok" => "გაგზავნილია",
            "pending" or "queued" => "მუშავდება",
            "error" or "rejected" or "failed" => "შეცდომა",
            var other => other,
        };

        /// <summary>
        /// Uses the same status groups as StatusText: null and empty are handled alike, and unknown
        /// values get neutral colours.
        /// </summary>
        private static (Brush Bg, Brush Fg) StatusColors(string s) => (s ?? "").Trim().ToLowerInvariant() switch
        {
            "sent" or "accepted" or "ok" => (Ui.OKSOFT, Ui.OK),
            "pending" or "queued" => (Ui.WARNSOFT, Ui.WARN),
            "error" or "rejected" or "failed" => (Ui.REDSOFT, Ui.RED),
            _ => (Ui.SURF2, Ui.INK2),
        };
    }
}
