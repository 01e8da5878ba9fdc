/*
 * Turns a DocFormData record into a Georgian clinical form laid out as a WPF FlowDocument, and
 * lets the user preview it, print it, save it as a PDF or upload it to the patient's dossier.
 * Show, the PDF path and the print path all go through Build, which picks a builder by Kind (cert,
 * visit, rx, letter, consent kinds, card200, etk, etk_consent) and falls back to a generic
 * letterhead layout for any other kind. TitleOf and RunHeader turn the kind into the title and
 * running header, which go with Footer to FormPaginator for paged output. MakePdf paginates at A4,
 * while DoPrint paginates at the chosen printer's printable area. FromData and MapCardField fill a
 * DocFormData from collected key/value data before rendering, and every output builds a new
 * document from that data, so paging settings never touch the on-screen copy.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace brariNia
{
    /// <summary>
    /// Every member is static and the only fields are read-only brushes, fonts, page-size constants
    /// and the month table, so any entry point can be called without setup. The builders create WPF
    /// elements such as Image and Border, which need an STA thread.
    /// </summary>
    public static class DocForms
    {
        // A4 page size in device independent units (96 DPI) for screen/print layout.
        private const double A4W = 794, A4H = 1123;
        /// <summary>
        /// Default foreground for the document created in Build; builders inherit it through the
        /// FlowDocument because none of them reset Foreground.
        /// </summary>
        private static readonly Brush Blk = Brushes.Black;
        /// <summary>
        /// Mid-grey, 0x55 on each of red, green and blue, used for labels, reference notes and
        /// watermark text; one instance is shared by every document built.
        /// </summary>
        private static readonly Brush Gray = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55));
        // Force the Georgian font everywhere — clinics' Windows often default to Cambria, which can't
        // shape Georgian. Sylfaen ships with Windows and has full Georgian glyphs.
        private static readonly FontFamily F_SANS = new FontFamily("Sylfaen");
        /// <summary>
        /// Used only for the clinic name in the generic letterhead; it names the same family as
        /// F_SANS, so letterhead and body text render in one face.
        /// </summary>
        private static readonly FontFamily F_DISP = new FontFamily("Sylfaen");

        // Document type key → display title.
        public static string TitleOf(DocFormData d)
        {
            // Kinds not listed, including "visit" and any unknown key, fall to the default
            // visit-sheet title. The two eTicket kinds are the only ones whose title comes from
            // the data rather than from a constant.
            switch (d.Kind)
            {
                case "cert": return "ცნობა ჯანმრთელობის მდგომარეობის შესახებ";
                case "rx": return "დანიშნულების ფურცელი";
                case "letter": return "ხელწერილი";
                case "consent_med": return "ინფორმირებული თანხმობა სამედიცინო მომსახურებაზე";
                case "consent_data": return "თანხმობა პერსონალურ მონაცემთა დამუშავებაზე";
                case "consent_ehr": return "თანხმობა სამედიცინო ჩანაწერების EHR-ში ატვირთვაზე";
                case "card200": return "ამბულატორიული პაციენტის სამედიცინო ბარათი";
                // Both eTicket kinds share this branch. A blank or whitespace FormTitle gives the
                // fixed fallback title; otherwise the trimmed FormTitle is used, so stray spaces
                // never reach the header, window caption or file name.
                case "etk_consent":
                case "etk": // click-through eTicket consents
                    return string.IsNullOrWhiteSpace(d.FormTitle) ? "eTicket-ის ფორმა" : d.FormTitle.Trim();
                default: return "ვიზიტის ფურცელი";
            }
        }

        /// <summary>Render the document to a PDF the user can save or print themselves.</summary>
        public static byte[] Pdf(DocFormData d) => MakePdf(d, TitleOf(d));

        /// <summary>
        /// Opens a modal preview: a scrollable view of the built document above a right-aligned bar
        /// with dossier upload, PDF save, print and close. ShowDialog blocks the caller until the
        /// window closes, and the owner keeps it centred and on top.
        /// </summary>
        public static void Show(Window owner, DocFormData d)
        {
            // The title is computed once and reused for the window caption, message boxes, PDF
            // file name and print job name, so all of them agree.
            string title = TitleOf(d);
            // This document instance belongs to the viewer. Save, upload and print each build
            // their own copy from d, so paging changes made for output never reshape what is on
            // screen.
            var doc = Build(d, title);
            var viewer = new FlowDocumentScrollViewer { Document = doc, Background = Brushes.White,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0) };
            var save = new Button { Content = "  PDF-ად შენახვა  ", Padding = new Thickness(6),
                Margin = new Thickness(0, 0, 8, 0), FontSize = 13, FontWeight = FontWeights.SemiBold, FontFamily = F_SANS };
            // Each click renders a new PDF from d; nothing is cached between clicks.
            save.Click += (s, e) => SavePdfFile(d, title);
            // Direct into the patient's dossier (documents area) — no file dialog.
            var dossier = new Button { Content = "  პაციენტის დოსიეში შენახვა  ", Padding = new Thickness(6),
                Margin = new Thickness(0, 0, 8, 0), FontSize = 13, FontFamily = F_SANS,
                Visibility = d.PatientUid > 0 ? Visibility.Visible : Visibility.Collapsed };
            // Async lambda: the UI stays responsive during the upload, and the handler resumes on
            // the UI thread after the await, which is why it can update the button there.
            dossier.Click += async (s, e) =>
            {
                var pdf = MakePdf(d, title);
                // MakePdf returns null on any rendering exception; the warning ends the handler
                // before the button is touched or the API is called.
                if (pdf == null) { MessageBox.Show("დოკუმენტის მომზადება ვერ მოხერხდა.", title, MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                // Disabling the button and swapping its caption while the upload runs stops a
                // second click from starting a parallel upload of the same PDF.
                dossier.IsEnabled = false; dossier.Content = "  იტვირთება…  ";
                // Sends the bytes for this patient uid with the PdfName file name and the title as
                // the last argument; the middle tuple element is discarded, and msg is shown only
                // when the upload fails.
                var (okUp, _, msg) = await GalveLix.ApiClient.UploadPatientBytes(d.PatientUid, pdf, PdfName(d, title), title);
                // The caption restored here must match the one set when the button was created,
                // because the same text is written in both places.
                dossier.IsEnabled = true; dossier.Content = "  პაციენტის დოსიეში შენახვა  ";
                MessageBox.Show(okUp ? "დოკუმენტი შენახულია პაციენტის დოსიეში." : "ვერ აიტვირთა: " + msg,
                    title, MessageBoxButton.OK, okUp ? MessageBoxImage.Information : MessageBoxImage.Warning);
            };
            var print = new Button { Content = "  ბეჭდვა  ", Padding = new Thickness(6),
                Margin = new Thickness(0, 0, 8, 0), FontSize = 13, FontFamily = F_SANS };
            // Print builds a fresh document because DoPrint rewrites PageWidth, PageHeight and
            // ColumnWidth for the printer; d.Kind is passed so the printer for this form can be
            // preselected.
            print.Click += (s, e) => DoPrint(Build(d, title), title, RunHeader(d, title), Footer(d), d.Kind);
            var close = new Button { Content = "  დახურვა  ", Padding = new Thickness(6), FontSize = 13, FontFamily = F_SANS };
            var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12), HorizontalAlignment = HorizontalAlignment.Right };
            bar.Children.Add(dossier); bar.Children.Add(save); bar.Children.Add(print); bar.Children.Add(close);
            var page = new DockPanel();
            // The bar is docked to the bottom and added first, so the viewer, added last, fills
            // the remaining space under a DockPanel's default last-child fill.
            DockPanel.SetDock(bar, Dock.Bottom);
            page.Children.Add(bar);
            page.Children.Add(viewer);
            // Fixed 780×900 window; on screen the document reflows to this width, while PDF and
            // print output are paginated separately at their own page sizes.
            var win = new Window { Title = title, Content = page, Width = 780, Height = 900, Owner = owner,
                WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Brushes.White };
            // Wired after the window exists because the handler needs win; closing the window ends
            // ShowDialog and returns control to the caller.
            close.Click += (s, e) => win.Close();
            win.ShowDialog();
        }

        // Page-bottom line: clinic name plus the document stamp, on every page.
        private static string Footer(DocFormData d) =>
            d.ClinicName + (string.IsNullOrWhiteSpace(d.DocStamp) ? "" : "   ·   " + d.DocStamp.Trim());

        // The bold running-header line (document identity under the logo), per kind.
        private static string RunHeader(DocFormData d, string title)
        {
            // The running header is separate from TitleOf: cert, visit, consent_med and card200
            // get a form-number prefix, rx and letter keep their plain titles, and every other
            // kind, including the eTicket kinds and unknown kinds, repeats the title passed in.
            switch (d.Kind)
            {
                case "cert": return "ფორმა № IV-100/ა — ჯანმრთელობის მდგომარეობის შესახებ ცნობა";
                case "visit": return "ფორმა № IV-200-5/ა — პაციენტის გასინჯვის ფურცელი";
                case "rx": return "დანიშნულების ფურცელი";
                case "letter": return "ხელწერილი";
                case "consent_med": return "ფორმა № IV-200-8/ა — " + title;
                case "card200": return "ფორმა № IV-200/ა — ამბულატორიული პაციენტის სამედიცინო ბარათი";
                default: return title; // data/EHR consents have their own letterhead title
            }
        }

        /// <summary>The document flow, sized to A4 and paginated into a real PDF byte[].</summary>
        private static byte[] MakePdf(DocFormData d, string title)
        {
            // Any exception during build, pagination or export is swallowed and reported as null,
            // so callers must test the result for null instead of catching.
            try
            {
                var doc = Build(d, title);
                // An infinite column width keeps a paginated FlowDocument in a single column; with
                // the default width, a wide page is split into several columns.
                doc.ColumnWidth = double.PositiveInfinity;
                // 794 × 1123 units at 96 per inch is 210 × 297 mm (794 / 96 × 25.4 ≈ 210.0, 1123 /
                // 96 × 25.4 ≈ 297.1), so PDF pages are A4 whatever printer is installed.
                doc.PageWidth = A4W; doc.PageHeight = A4H;
                // The paginator is taken from the document and given the same size, since the
                // paginator's PageSize decides where page breaks fall.
                var src = ((IDocumentPaginatorSource)doc).DocumentPaginator;
                src.PageSize = new Size(A4W, A4H);
                // FormPaginator gets the base paginator plus the running header and footer
                // strings, and PdfExport.Render turns its pages into the byte array returned.
                var pages = new FormPaginator(src, RunHeader(d, title), Footer(d));
                return PdfExport.Render(pages);
            }
            catch { return null; }
        }

        /// <summary>Suggested PDF file name: title + patient + date.</summary>
        private static string PdfName(DocFormData d, string title)
        {
            // A null patient name becomes empty, so the name part is dropped from the file name
            // below.
            string who = (d.PatientName ?? "").Trim();
            // strip characters not allowed in file names
            foreach (var ch in Path.GetInvalidFileNameChars()) { who = who.Replace(ch, ' '); title = title.Replace(ch, ' '); }
            // Trim again after substitution, because a character replaced at either end leaves a
            // space behind.
            who = who.Trim();
            // The name is capped at 40 characters so long names don't make oversized file names;
            // the title itself is not capped.
            if (who.Length > 40) who = who.Substring(0, 40);
            // The result is the title, then " — name" when a name remains, then the local date as
            // yyyy-MM-dd and ".pdf"; e.g. title "A/B" and name "X" give "A B — X <date>.pdf",
            // since "/" is an invalid file-name character.
            return title + (who == "" ? "" : " — " + who) + " " + System.DateTime.Now.ToString("yyyy-MM-dd") + ".pdf";
        }

        /// <summary>"PDF-ად შენახვა": render the document to a PDF and save it to disk.</summary>
        private static void SavePdfFile(DocFormData d, string title)
        {
            // Rendering comes first, so a failed render is reported before the save dialog opens
            // and the user never picks a path for a file that can't be produced.
            var bytes = MakePdf(d, title);
            if (bytes == null) { MessageBox.Show("PDF ვერ შეიქმნა.", "PDF-ად შენახვა", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            // The suggested name comes from PdfName, so it is already free of invalid file-name
            // characters.
            var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "PDF (*.pdf)|*.pdf", FileName = PdfName(d, title), DefaultExt = ".pdf" };
            // ShowDialog returns a nullable bool; anything other than true (cancel or closing the
            // dialog) ends without writing.
            if (dlg.ShowDialog() != true) return;
            try
            {
                File.WriteAllBytes(dlg.FileName, bytes);
                // Opens the saved file with its associated program. This has its own try, so a
                // missing PDF viewer doesn't turn a successful save into the error message below.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dlg.FileName) { UseShellExecute = true }); } catch { }
            }
            catch (System.Exception ex) { MessageBox.Show("ფაილი ვერ შეინახა: " + ex.Message, "PDF-ად შენახვა", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        /// <summary>
        /// Prints a given document through the system dialog, paginated to the selected printer's
        /// printable area rather than A4, with the same running header and footer as the PDF path.
        /// </summary>
        private static void DoPrint(FlowDocument doc, string title, string runHeader, string footer, string kind)
        {
            var pd = new PrintDialog();
            // Preselects the printer that DeviceConfig.FormPrinterFor returns for this kind before
            // the dialog opens; the user can still choose another.
            GalveLix.DeviceConfig.Preselect(pd, GalveLix.DeviceConfig.FormPrinterFor(kind));
            if (pd.ShowDialog() != true) return;
            // Layout is set only after the user confirms, because the printable area is known only
            // once a printer and paper are chosen.
            doc.ColumnWidth = double.PositiveInfinity;
            doc.PageWidth = pd.PrintableAreaWidth;
            doc.PageHeight = pd.PrintableAreaHeight;
            var src = ((IDocumentPaginatorSource)doc).DocumentPaginator;
            src.PageSize = new Size(pd.PrintableAreaWidth, pd.PrintableAreaHeight);
            // The title becomes the print job description shown in the print queue.
            var pages = new FormPaginator(src, runHeader, footer);
            pd.PrintDocument(pages, title);
        }

        // ══════════════════════════════ FLOW DOCUMENT ══════════════════════════════

        private static FlowDocument Build(DocFormData d, string title)
        {
            // Base settings for every kind. Each per-kind builder then resets the font family,
            // size and page padding, so those three values shape only the generic layout, while
            // Foreground, Background and ColumnWidth carry through to all of them.
            var doc = new FlowDocument
            {
                FontFamily = F_SANS, FontSize = 12, Foreground = Blk,
                PagePadding = new Thickness(48),
                ColumnWidth = double.PositiveInfinity,
                Background = Brushes.White
            };
            // Dispatch is first match wins: exact kinds, then any kind starting with "consent", so
            // consent_med, consent_data and consent_ehr all go to BuildConsent. "etk_consent" does
            // not start with "consent" and reaches its own builder; only unrecognised kinds fall
            // through to the generic layout below.
            if (d.Kind == "cert") { BuildCert(doc, d); return doc; }
            if (d.Kind == "visit") { BuildVisit(doc, d); return doc; }
            if (d.Kind == "rx") { BuildRx(doc, d); return doc; }
            if (d.Kind == "letter") { BuildLetter(doc, d); return doc; }
            if (d.Kind.StartsWith("consent")) { BuildConsent(doc, d, title); return doc; }
            if (d.Kind == "card200") { BuildCard200(doc, d); return doc; }
            if (d.Kind == "etk") { BuildEtk(doc, d, title); return doc; }
            if (d.Kind == "etk_consent") { BuildEtkConsent(doc, d); return doc; }

            // Letterhead: clinic name (display), document title (bold), small ფორმა №.
            var head = new Paragraph(new Run(d.ClinicName)) { FontFamily = F_DISP, FontSize = 17, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 2) };
            doc.Blocks.Add(head);
            var doctype = new Paragraph { TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 1) };
            doctype.Inlines.Add(new Run(title) { FontSize = 14, FontWeight = FontWeights.Bold });
            doc.Blocks.Add(doctype);
            // The form-number line is chosen by kind: rx and consent kinds get none and other
            // kinds get the visit form number. An empty result skips the paragraph.
            string formNo = d.Kind == "cert" ? "ფორმა IV-100/ა" : d.Kind == "consent_med" ? "ფორმა N IV-200-8/ა" : d.Kind == "rx" ? "" : d.Kind.StartsWith("consent") ? "" : "ფორმა N IV-200-5/ა";
            if (formNo != "") doc.Blocks.Add(new Paragraph(new Run(formNo)) { FontSize = 10.5, Foreground = Gray, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 10) });
            doc.Blocks.Add(Rule());

            // Patient block — clean lines, no tables: name, then pid · dob · gender · phone.
            var pat = new Paragraph { Margin = new Thickness(0, 8, 0, 8), FontSize = 12 };
            // Local helper that appends "label: value" runs to the patient paragraph and skips
            // blank or "—" values entirely. A spacer follows each value unless last is set, so the
            // phone, when present, closes the line without padding.
            void f(string label, string val, bool last = false) { if (string.IsNullOrWhiteSpace(val) || val == "—") return; pat.Inlines.Add(new Run(label + ": ") { Foreground = Gray }); pat.Inlines.Add(new Run(val) { FontWeight = FontWeights.Bold }); if (!last) pat.Inlines.Add(new Run("      ")); }
            // This call order is the printed order; only the phone passes true as the final item.
            f("პაციენტი", d.PatientName); f("პ/ნ", d.Pid); f("დაბ. თარიღი", d.Dob); f("სქესი", d.Gender); f("ტელ", d.Phone, true);
            doc.Blocks.Add(pat);

            // Case meta (case type · blood · date), no separate boxed table.
            if (d.CaseType != "" || d.Date != "" || d.BloodGroup != "")
            {
                // The block appears when any of case type, date or blood group is non-empty. The
                // date label is always written, even when only case type or blood group caused the
                // block to appear.
                var meta = new Paragraph { Margin = new Thickness(0, 0, 0, 8), FontSize = 11.5 };
                if (d.CaseType != "") { meta.Inlines.Add(new Run("შემთხვევა: ") { Foreground = Gray }); meta.Inlines.Add(new Run(d.CaseType + " ამბულატორია")); meta.Inlines.Add(new Run("      ")); }
                if (d.BloodGroup != "") { meta.Inlines.Add(new Run("სისხლი: ") { Foreground = Gray }); meta.Inlines.Add(new Run(d.BloodGroup)); meta.Inlines.Add(new Run("      ")); }
                meta.Inlines.Add(new Run("თარიღი: ") { Foreground = Gray }); meta.Inlines.Add(new Run(d.Date));
                doc.Blocks.Add(meta);
            }

            // isConsent controls two steps below: the allergy warning is left out, and ConsentBody
            // replaces the clinical sections and the doctor signature.
            bool isConsent = d.Kind.StartsWith("consent");
            // Allergy: visible, always. Skipped for consent docs.
            if (!isConsent && d.Allergies.Trim() != "")
            {
                var al = new Paragraph { Margin = new Thickness(0, 0, 0, 8), FontSize = 12 };
                al.Inlines.Add(new Run("⚠ ალერგია:  ") { FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(0xA3, 0x2D, 0x2D)) });
                al.Inlines.Add(new Run(d.Allergies.Trim()) { FontWeight = FontWeights.Bold });
                doc.Blocks.Add(al);
            }
            // The rule closes the header area on every path, before either the consent body or the
            // clinical fields.
            doc.Blocks.Add(Rule());

            // Consent documents stop here, because ConsentBody supplies its own signature and date
            // lines.
            if (isConsent) { ConsentBody(doc, d); return doc; }

            // Document-type content.
            if (d.Kind == "rx")
            {
                // Prescription order: diagnoses, then the drug list, then the recommendation; each
                // helper adds nothing when its data is empty.
                DxBlock(doc, d); RxBlock(doc, d, true);
                Field(doc, "რეკომენდაცია", d.Recommendation);
            }
            else if (d.Kind == "cert")
            {
                Field(doc, "ჩივილები", d.Complaints); Field(doc, "მოკლე ანამნეზი", d.Anamnesis);
                Field(doc, "ობიექტური მდგომარეობა", d.Objective); Vitals(doc, d);
                DxBlock(doc, d);
                Field(doc, "ჩატარებული გამოკვლევები / კონსულტაციები", d.Exams);
                Field(doc, "ჩატარებული მკურნალობა", d.Treatment);
                Field(doc, "დასკვნა ჯანმრთელობის მდგომარეობის შესახებ", d.Conclusion);
                Field(doc, "რეკომენდაცია", d.Recommendation);
            }
            else
            {
                // Clinical order for every other kind reaching this point: vitals first, then
                // history, findings, diagnoses, conclusion, prescriptions and outcome. Field and
                // Vitals skip empty values, so sections without data leave no label.
                Vitals(doc, d);
                Field(doc, "ჩივილები", d.Complaints); Field(doc, "ანამნეზი", d.Anamnesis);
                Field(doc, "ობიექტური მდგომარეობა", d.Objective); Field(doc, "ავადმყოფობის მიმდინარეობა", d.Course);
                Field(doc, "ჩატარებული გამოკვლევები / კონსულტაციები", d.Exams);
                Field(doc, "ჩატარებული მკურნალობა", d.Treatment);
                Field(doc, "დაავადების გართულება", d.Complication);
                Field(doc, "თანმხლები დაავადება", d.Comorbidity);
                DxBlock(doc, d);
                Field(doc, "დასკვნა", d.Conclusion);
                RxBlock(doc, d, false);
                Field(doc, "სამკურნალო და შრომითი რეკომენდაციები", d.Recommendation);
                Field(doc, "მკურნალობის გამოსავალი / შედეგი", d.Outcome);
            }

            // Signature block: doctor's name, then the signature image or a signature line.
            doc.Blocks.Add(new Paragraph { Margin = new Thickness(0, 18, 0, 0) });
            // The blank paragraph added above gives 18 units of space before this doctor line,
            // which shows the name in bold.
            var sig = new Paragraph { Margin = new Thickness(0, 8, 0, 0), FontSize = 12 };
            sig.Inlines.Add(new Run("ექიმი: ") { Foreground = Gray });
            sig.Inlines.Add(new Run(d.DoctorName) { FontWeight = FontWeights.Bold });
            doc.Blocks.Add(sig);
            // A stored signature image replaces the typed line. Without an image, Signed chooses
            // between the electronic-signature note and a blank underline for a hand signature.
            var sigBytes = d.DoctorSignaturePng;
            if (sigBytes != null && sigBytes.Length > 0)
                doc.Blocks.Add(new BlockUIContainer(SigImage(d.DoctorSignaturePng)) { Margin = new Thickness(0, 2, 0, 2) });
            else
            {
                var line = new Paragraph { FontSize = 12, Margin = new Thickness(0, 6, 0, 0) };
                line.Inlines.Add(new Run("ხელმოწერა: ") { Foreground = Gray });
                line.Inlines.Add(new Run(d.Signed ? "ხელმოწერილია ელექტრონულად" : "________________________"));
                doc.Blocks.Add(line);
            }
            return doc;
        }

        // ── Shared ministerial form header ──
        // Clinic letterhead: optional logo + the right-side ministerial reference note.
        private static void FormHead(FlowDocument doc, DocFormData d, string formCode, string title1, string title2)
        {
            // FormHead overrides the defaults set in Build, so every builder that calls it gets
            // the ministerial form font, size and padding.
            doc.FontFamily = new FontFamily("Sylfaen");
            doc.FontSize = 11.5;
            doc.PagePadding = new Thickness(48, 44, 48, 48);

            // Letterhead band: optional logo (left) + the right-side ministerial reference note.
            var head = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 4) };
            // Star widths 2.6 and 4 split the row about 39% / 61% (2.6 / 6.6 ≈ 0.39), with the
            // logo on the left and the reference note on the right.
            head.Columns.Add(new TableColumn { Width = new GridLength(2.6, GridUnitType.Star) });
            head.Columns.Add(new TableColumn { Width = new GridLength(4, GridUnitType.Star) });
            var hrg = new TableRowGroup();
            head.RowGroups.Add(hrg);
            var hrow = new TableRow();
            hrg.Rows.Add(hrow);
            var left = new TableCell { BorderThickness = new Thickness(0), Padding = new Thickness(0) };
            // Without a logo the left cell still gets an empty paragraph, so the row keeps both
            // columns and the note stays in its right-hand column.
            if (d.LogoPng != null && d.LogoPng.Length > 0)
                left.Blocks.Add(new BlockUIContainer(new Image { Source = Png(d.LogoPng), Width = 92, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left }) { Margin = new Thickness(0) });
            else
                left.Blocks.Add(new Paragraph());
            hrow.Cells.Add(left);
            var ref2 = new TableCell { BorderThickness = new Thickness(0), Padding = new Thickness(0) };
            // The embedded newlines break the reference note into three fixed lines inside the
            // right cell.
            ref2.Blocks.Add(new Paragraph(new Run("საქართველოს შრომის, ჯანმრთელობისა\nდა სოციალური დაცვის მინისტრის\n2007 წ. 9 აგვისტოს № 338/ნ ბრძანებით"))
            { FontSize = 10, Foreground = Gray, TextAlignment = TextAlignment.Right, Margin = new Thickness(0) });
            hrow.Cells.Add(ref2);
            doc.Blocks.Add(head);

            // Form code, then the two-line title block.
            if (formCode != "")
                doc.Blocks.Add(new Paragraph(new Run(formCode))
                { FontSize = 11, Foreground = Gray, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 6, 0, 2) });
            // The stacked title lines share spacing. The top margin is 6 only when no form-code
            // line has already supplied that gap, and the bottom margin is 12 only when this is
            // the last header line, with no second title and no demo watermark after it.
            doc.Blocks.Add(new Paragraph(new Run(title1)) { FontSize = 18, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, formCode == "" ? 6 : 0, 0, title2 == "" && !d.DemoWatermark ? 12 : 0) });
            // A second title line, when given, takes the 12-unit gap unless the watermark line
            // follows and supplies that gap itself.
            if (title2 != "") doc.Blocks.Add(new Paragraph(new Run(title2)) { FontSize = 15, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, d.DemoWatermark ? 2 : 12) });
            // The watermark line always closes the header with the 12-unit gap, which is why the
            // title lines above shrink their bottom margins to 0 or 2 when it is on.
            if (d.DemoWatermark)
                doc.Blocks.Add(new Paragraph(new Run("დემო — სამართლებრივი ძალა არ აქვს")) { FontSize = 11, Foreground = Gray, TextAlignment = TextAlignment.Center, FontStyle = FontStyles.Italic, Margin = new Thickness(0, 0, 0, 12) });
        }
        /// <summary>
        /// Group heading for the ministerial layouts: bold, 14 pt, with 16 units above to separate
        /// groups.
        /// </summary>
        private static void Grp(FlowDocument doc, string title)
            => doc.Blocks.Add(new Paragraph(new Run(title)) { FontWeight = FontWeights.Bold, FontSize = 14, Margin = new Thickness(0, 16, 0, 6) });
        /// <summary>
        /// Ministerial field: a label paragraph plus a value paragraph. Unlike Field, a blank value
        /// is not skipped but printed as "—", so the form always shows every label.
        /// </summary>
        private static void Fld(FlowDocument doc, string label, string value)
        {
            doc.Blocks.Add(new Paragraph(new Run(label)) { FontWeight = FontWeights.Bold, FontSize = 12, Margin = new Thickness(0, 9, 0, 2) });
            // Only null or whitespace values become the dash; any other value is trimmed and
            // justified.
            doc.Blocks.Add(new Paragraph(new Run(string.IsNullOrWhiteSpace(value) ? "—" : value.Trim())) { FontSize = 11.5, Margin = new Thickness(0, 0, 0, 2), TextAlignment = TextAlignment.Justify });
        }
        /// <summary>
        /// Doctor sign-off shared by the visit, prescription and consent layouts: heading, name
        /// with optional specialty, optional signature image, then a date line labelled by the
        /// caller.
        /// </summary>
        private static void SigBlock(FlowDocument doc, DocFormData d, string dateLabel)
        {
            doc.Blocks.Add(new Paragraph(new Run("მკურნალი ექიმი")) { FontWeight = FontWeights.Bold, FontSize = 12, Margin = new Thickness(0, 9, 0, 2) });
            // The specialty clause is added only when it is non-blank, and the line always ends
            // with a period.
            doc.Blocks.Add(new Paragraph(new Run("სახელი და გვარი: " + d.DoctorName + (d.DoctorSpecialty.Trim() != "" ? ". სპეციალობა: " + d.DoctorSpecialty.Trim() : "") + ".")) { FontSize = 11.5, Margin = new Thickness(0, 0, 0, 2) });
            if (d.DoctorSignaturePng != null && d.DoctorSignaturePng.Length > 0)
                doc.Blocks.Add(new BlockUIContainer(SigImage(d.DoctorSignaturePng)) { Margin = new Thickness(0, 2, 0, 2) });
            var p = new Paragraph { FontSize = 11.5, Margin = new Thickness(0, 6, 0, 0) };
            p.Inlines.Add(new Run(dateLabel + ": "));
            // IssueDateTime is used when non-blank; otherwise the visit Date is printed, which may
            // itself be empty.
            p.Inlines.Add(new Run(d.IssueDateTime.Trim() != "" ? d.IssueDateTime.Trim() : d.Date) { FontWeight = FontWeights.Bold });
            doc.Blocks.Add(p);
        }
        /// <summary>
        /// Appends the small italic test-data note naming formName. It does nothing when the
        /// watermark is off, so callers can invoke it unconditionally.
        /// </summary>
        private static void DemoNote(FlowDocument doc, DocFormData d, string formName)
        {
            if (!d.DemoWatermark) return;
            doc.Blocks.Add(new Paragraph(new Run("შენიშვნა: დოკუმენტში გამოყენებული პაციენტის მონაცემები, თარიღები და სამედიცინო ჩანაწერები სატესტოა. ნიმუში შექმნილია კლინიკის პროგრამაში " + formName + "-ის განლაგებისა და PDF-გენერაციის ტექნიკური დავალებისთვის."))
            { FontSize = 9.5, Foreground = Gray, FontStyle = FontStyles.Italic, TextAlignment = TextAlignment.Justify, Margin = new Thickness(0, 18, 0, 0) });
        }
        // Diagnoses list: "code. name", joined.
        private static string DxLine(DocFormData d)
        {
            // Builds "code. name" for each diagnosis, dropping ". name" when the name is empty;
            // the primary flag is ignored here, unlike in DxBlock. Example: (A, "N1") and (B, "")
            // join as "A. N1;   B".
            var parts = new List<string>();
            foreach (var (code, name, _) in d.Dx)
                parts.Add(code + (name != "" ? ". " + name : ""));
            // An empty diagnosis list yields an empty string, which callers use to fall back to
            // the conclusion text.
            return string.Join(";   ", parts);
        }

        // Prescription lines: [drug dose · form · frequency · duration]
        private static string RxLines(DocFormData d)
        {
            // Each prescription becomes a "• " bullet line formatted by RxText.Line; the lines are
            // joined with newlines into one string so they fit a single Fld value paragraph.
            var lines = new List<string>();
            foreach (var (med, dose, freq, dur) in d.Rx)
                lines.Add("• " + RxText.Line(med, dose, freq, dur));
            return string.Join("\n", lines);
        }

        // ── "პაციენტის გასინჯვის ფურცელი №IV-200-5/ა" ──
        private static void BuildVisit(FlowDocument doc, DocFormData d)
        {
            // Fills the ministerial visit layout; the empty second title keeps the header to one
            // title line.
            FormHead(doc, d, "სამედიცინო დოკუმენტაცია  ფორმა № IV-200-5/ა", "პაციენტის გასინჯვის ფურცელი", "");

            Grp(doc, "პაციენტის მონაცემები");
            // The phone is appended to the name rather than given its own field; with no phone the
            // value is the name alone.
            Fld(doc, "სახელი და გვარი", d.PatientName + (d.Phone.Trim() != "" ? ".   ტელ: " + d.Phone.Trim() : ""));
            Fld(doc, "პირადი ნომერი", d.Pid);
            Fld(doc, "დაბადების თარიღი", d.Dob);
            Fld(doc, "სქესი", d.Gender);
            Fld(doc, "მისამართი", d.PatientAddress);
            // A missing date prints "—" in its place, and the case type with its suffix is added
            // only when present, so this field is never blank.
            Fld(doc, "ვიზიტის თარიღი და შემთხვევის ტიპი", (d.Date.Trim() != "" ? d.Date.Trim() : "—") + (d.CaseType.Trim() != "" ? "  ·  " + d.CaseType.Trim() + " ამბულატორია" : ""));
            // The allergy field is added only when present, unlike the fields around it, which
            // print "—" when empty.
            if (d.Allergies.Trim() != "") Fld(doc, "ალერგია", d.Allergies);

            Grp(doc, "ჩივილები, ანამნეზი და ობიექტური მდგომარეობა");
            Fld(doc, "ჩივილები", d.Complaints);
            Fld(doc, "ანამნეზი", d.Anamnesis);
            Fld(doc, "ობიექტური მდგომარეობა", d.Objective);
            var vit = new List<string>();
            // Local helper that collects "label value" pairs for non-blank vitals only; if none
            // are present the joined string is empty and Fld prints "—".
            void V(string l, string v) { if (v.Trim() != "") vit.Add(l + " " + v.Trim()); }
            V("წნევა", d.Bp); V("პულსი", d.Pulse); V("ტემპ.", d.Temp); V("წონა", d.Weight); V("სიმაღლე", d.Height); V("სუნთქვა", d.Resp);
            Fld(doc, "ვიტალური მაჩვენებლები", string.Join("   ·   ", vit));
            Fld(doc, "ავადმყოფობის მიმდინარეობა", d.Course);

            Grp(doc, "დიაგნოზი, მკურნალობა და დანიშნულება");
            Fld(doc, "ჩატარებული გამოკვლევები / კონსულტაციები", d.Exams);
            // Diagnosis and conclusion merge into one field: diagnoses first, then ".   " and the
            // conclusion. With no diagnoses only the conclusion remains, and with neither Fld
            // prints "—".
            string diag = DxLine(d);
            if (d.Conclusion.Trim() != "") diag = (diag != "" ? diag + ".   " : "") + d.Conclusion.Trim();
            Fld(doc, "დიაგნოზი / დასკვნა", diag);
            Fld(doc, "თანმხლები დაავადება", d.Comorbidity);
            Fld(doc, "დაავადების გართულება", d.Complication);
            Fld(doc, "ჩატარებული მკურნალობა", d.Treatment);
            // The prescription field appears only when prescriptions exist, while the
            // recommendation field is always added.
            if (d.Rx.Count > 0) Fld(doc, "დანიშნულება", RxLines(d));
            Fld(doc, "სამკურნალო და შრომითი რეკომენდაციები", d.Recommendation);
            Fld(doc, "მკურნალობის გამოსავალი / შედეგი", d.Outcome);

            Grp(doc, "დამოწმება");
            SigBlock(doc, d, "თარიღი");
            DemoNote(doc, d, "ფორმა № IV-200-5/ა");
        }

        // ── "დანიშნულების ფურცელი" ──
        private static void BuildRx(FlowDocument doc, DocFormData d)
        {
            // Prescription sheet on the ministerial header but with no form-code line, so the
            // title line takes the top gap in FormHead.
            FormHead(doc, d, "", "დანიშნულების ფურცელი", "");
            Grp(doc, "პაციენტი");
            Fld(doc, "სახელი და გვარი", d.PatientName + (d.Phone.Trim() != "" ? ".   ტელ: " + d.Phone.Trim() : ""));
            // Personal number and birth date share one field, each falling back to "—" on its own;
            // e.g. a missing birth date gives "<pid>   ·   —".
            Fld(doc, "პირადი ნომერი / დაბადების თარიღი", (d.Pid.Trim() != "" ? d.Pid.Trim() : "—") + "   ·   " + (d.Dob.Trim() != "" ? d.Dob.Trim() : "—"));
            Grp(doc, "დიაგნოზი და დანიშნულება");
            // Uses the coded diagnoses when any exist, otherwise the free-text conclusion.
            Fld(doc, "დიაგნოზი (ICD-10)", DxLine(d) != "" ? DxLine(d) : d.Conclusion);
            // With prescriptions, drugs and recommendation get separate fields; without them a
            // single combined field carries only the recommendation text.
            if (d.Rx.Count > 0) { Fld(doc, "დანიშნულება", RxLines(d)); Fld(doc, "რეკომენდაცია / რეჟიმი", d.Recommendation); }
            else Fld(doc, "დანიშნულება და რეკომენდაცია", d.Recommendation);
            Grp(doc, "დამოწმება");
            SigBlock(doc, d, "გაცემის თარიღი");
            DemoNote(doc, d, "დანიშნულების ფურცელი");
        }

        // ── Consent (ინფორმირებული თანხმობა): shared header; patient sign-off ──
        private static void BuildConsent(FlowDocument doc, DocFormData d, string title)
        {
            // Only consent_med has a form-code line; consent_data and consent_ehr show just the
            // title from TitleOf.
            string formNo = d.Kind == "consent_med" ? "სამედიცინო დოკუმენტაცია  ფორმა № IV-200-8/ა" : "";
            FormHead(doc, d, formNo, title, "");
            doc.Blocks.Add(new Paragraph(new Run(ConsentText(d)))
            { FontSize = 12, TextAlignment = TextAlignment.Justify, LineHeight = 22, Margin = new Thickness(0, 10, 0, 16) });
            // For consent_med, a non-blank Objective is shown as the procedure; FromData places
            // the collected procedure text there.
            if (d.Kind == "consent_med" && d.Objective.Trim() != "") Fld(doc, "პროცედურა / სამედიცინო მომსახურება", d.Objective);
            Grp(doc, "დამოწმება");
            doc.Blocks.Add(new Paragraph(new Run("პაციენტი / კანონიერი წარმომადგენელი")) { FontWeight = FontWeights.Bold, FontSize = 12, Margin = new Thickness(0, 9, 0, 2) });
            // Patient identity: the name, plus the trimmed personal number in parentheses unless
            // it is blank or "—".
            doc.Blocks.Add(new Paragraph(new Run(d.PatientName + (d.Pid.Trim() != "" && d.Pid != "—" ? "  (პ/ნ " + d.Pid.Trim() + ")" : ""))) { FontSize = 11.5, Margin = new Thickness(0, 0, 0, 2) });
            // The patient's drawn signature replaces the blank line, and SigBlock then adds the
            // doctor's block, so the consent carries both signatures.
            if (d.SignaturePng != null && d.SignaturePng.Length > 0)
                doc.Blocks.Add(new BlockUIContainer(SigImage(d.SignaturePng)) { Margin = new Thickness(0, 2, 0, 2) });
            else
                doc.Blocks.Add(new Paragraph(new Run("ხელმოწერა: ________________________")) { FontSize = 11.5, Margin = new Thickness(0, 4, 0, 2) });
            SigBlock(doc, d, "თარიღი");
            DemoNote(doc, d, title);
        }

        // ── "ხელწერილი" — the patient's request that the consultation documentation be
        // e-mailed to them. ──
        private static void BuildLetter(FlowDocument doc, DocFormData d)
        {
            // The letter does not use FormHead: it sets its own font, wider side padding and a
            // simpler centred letterhead.
            doc.FontFamily = new FontFamily("Sylfaen");
            doc.FontSize = 12;
            doc.PagePadding = new Thickness(56, 48, 56, 48);

            // Clinic letterhead (simple, narrative-letter register — NOT the ministerial note).
            if (d.LogoPng != null && d.LogoPng.Length > 0)
                doc.Blocks.Add(new BlockUIContainer(new Image { Source = Png(d.LogoPng), Width = 84, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center }) { Margin = new Thickness(0, 0, 0, 2) });
            doc.Blocks.Add(new Paragraph(new Run(d.ClinicName)) { FontSize = 12.5, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 2) });
            // The title's bottom gap shrinks to 2 when the watermark line follows, and that line
            // then supplies the 16-unit gap.
            doc.Blocks.Add(new Paragraph(new Run("ხელწერილი")) { FontSize = 18, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 6, 0, d.DemoWatermark ? 2 : 16) });
            if (d.DemoWatermark)
                doc.Blocks.Add(new Paragraph(new Run("დემო — სამართლებრივი ძალა არ აქვს")) { FontSize = 11, Foreground = Gray, FontStyle = FontStyles.Italic, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 16) });

            // Sentence fallbacks: the pid is appended only when present and not "—", the document
            // reference defaults to the certificate form, the consult date falls back to the visit
            // date, and a missing e-mail leaves an underline to fill in by hand.
            string who = d.PatientName + (d.Pid.Trim() != "" && d.Pid != "—" ? ", პ/ნ " + d.Pid.Trim() : "");
            string docRef = d.DocRef.Trim() != "" ? d.DocRef.Trim() : "ფორმა IV-100/ა";
            // If both dates are empty, consultDate is empty and the date phrase below is left out
            // of the sentence.
            string consultDate = d.ConsultDate.Trim() != "" ? d.ConsultDate.Trim() : d.Date.Trim();
            string email = d.Email.Trim() != "" ? d.Email.Trim() : "________________________";

            var p = new Paragraph { FontSize = 13, TextAlignment = TextAlignment.Justify, LineHeight = 26, Margin = new Thickness(0, 0, 0, 20) };
            p.Inlines.Add(new Run("მე, პაციენტი "));
            p.Inlines.Add(new Run(who) { FontWeight = FontWeights.Bold });
            p.Inlines.Add(new Run(", ვითხოვ, რომ ჩემი "));
            // The date run and its suffix are added together, so no stray suffix appears when
            // there is no date.
            if (consultDate != "") { p.Inlines.Add(new Run(consultDate) { FontWeight = FontWeights.Bold }); p.Inlines.Add(new Run("-ს ")); }
            p.Inlines.Add(new Run("ჩატარებული კონსულტაციის ამსახველი სამედიცინო დოკუმენტაცია — "));
            p.Inlines.Add(new Run(docRef) { FontWeight = FontWeights.Bold });
            p.Inlines.Add(new Run(" — გამომეგზავნოს ჩემ მიერ მითითებულ ელექტრონულ ფოსტაზე: "));
            p.Inlines.Add(new Run(email) { FontWeight = FontWeights.Bold });
            p.Inlines.Add(new Run(". ვადასტურებ, რომ მითითებული ელფოსტა ჩემია და თანახმა ვარ დოკუმენტი ამ არხით მივიღო."));
            doc.Blocks.Add(p);

            // Patient signature (authorised-person sign-off).
            doc.Blocks.Add(new Paragraph(new Run("პაციენტი / კანონიერი წარმომადგენელი: " + d.PatientName)) { FontSize = 12, Margin = new Thickness(0, 24, 0, 2) });
            doc.Blocks.Add(new Paragraph(new Run("ხელმოწერა:")) { FontSize = 12, Foreground = Gray, Margin = new Thickness(0, 6, 0, 0) });
            // Without an image the patient gets an underline for a hand signature; unlike the
            // consent layouts, the letter has no doctor sign-off.
            if (d.SignaturePng != null && d.SignaturePng.Length > 0)
                doc.Blocks.Add(new BlockUIContainer(SigImage(d.SignaturePng)) { Margin = new Thickness(0, 2, 0, 2) });
            else
                doc.Blocks.Add(new Paragraph(new Run("________________________")) { FontSize = 13, Margin = new Thickness(0, 8, 0, 2) });
            var date = new Paragraph { FontSize = 12, Margin = new Thickness(0, 10, 0, 0) };
            date.Inlines.Add(new Run("თარიღი: "));
            date.Inlines.Add(new Run(d.Date) { FontWeight = FontWeights.Bold });
            doc.Blocks.Add(date);

            DemoNote(doc, d, "ხელწერილი");
        }

        // ── "ცნობა ჯანმრთელობის მდგომარეობის შესახებ" — full fields 1–20 ──
        private static void BuildCert(FlowDocument doc, DocFormData d)
        {
            // The certificate builds its own letterhead instead of calling FormHead, with a fixed
            // form-code line, a letter-spaced first title line and a second title line; the
            // spacing matches FormHead.
            doc.FontFamily = new FontFamily("Sylfaen");
            doc.FontSize = 11.5;
            doc.PagePadding = new Thickness(48, 44, 48, 48);

            // Letterhead band: logo (top-left) + ministerial reference note (top-right).
            var head = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 4) };
            head.Columns.Add(new TableColumn { Width = new GridLength(2.6, GridUnitType.Star) });
            head.Columns.Add(new TableColumn { Width = new GridLength(4, GridUnitType.Star) });
            var hrg = new TableRowGroup();
            head.RowGroups.Add(hrg);
            var hrow = new TableRow();
            hrg.Rows.Add(hrow);
            var left = new TableCell { BorderThickness = new Thickness(0), Padding = new Thickness(0) };
            if (d.LogoPng != null && d.LogoPng.Length > 0)
                left.Blocks.Add(new BlockUIContainer(new Image { Source = Png(d.LogoPng), Width = 92, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left }) { Margin = new Thickness(0) });
            else
                left.Blocks.Add(new Paragraph());
            hrow.Cells.Add(left);
            var ref2 = new TableCell { BorderThickness = new Thickness(0), Padding = new Thickness(0) };
            ref2.Blocks.Add(new Paragraph(new Run("საქართველოს შრომის, ჯანმრთელობისა\nდა სოციალური დაცვის მინისტრის\n2007 წ. 9 აგვისტოს № 338/ნ ბრძანებით"))
            { FontSize = 10, Foreground = Gray, TextAlignment = TextAlignment.Right, Margin = new Thickness(0) });
            hrow.Cells.Add(ref2);
            doc.Blocks.Add(head);

            doc.Blocks.Add(new Paragraph(new Run("სამედიცინო დოკუმენტაცია  ფორმა № IV-100/ა"))
            { FontSize = 11, Foreground = Gray, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 6, 0, 2) });
            doc.Blocks.Add(new Paragraph(new Run("ც ნ ო ბ ა")) { FontSize = 18, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, Margin = new Thickness(0) });
            doc.Blocks.Add(new Paragraph(new Run("ჯანმრთელობის მდგომარეობის შესახებ"))
            { FontSize = 15, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, d.DemoWatermark ? 2 : 12) });

            if (d.DemoWatermark)
                doc.Blocks.Add(new Paragraph(new Run("დემო — სამართლებრივი ძალა არ აქვს"))
                { FontSize = 11, Foreground = Gray, TextAlignment = TextAlignment.Center, FontStyle = FontStyles.Italic, Margin = new Thickness(0, 0, 0, 12) });
            // The journal number line appears only when JournalNo is non-blank, below any
            // watermark line.
            if (!string.IsNullOrWhiteSpace(d.JournalNo))
                doc.Blocks.Add(new Paragraph(new Run("სარეგისტრაციო ჟურნალის № " + d.JournalNo.Trim()))
                { FontSize = 11, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 12) });

            // Local helpers: Group matches Grp, and Field prefixes the official item number, e.g.
            // Field(5, label, "") prints "5. label" then "—". Inside this method the local Field
            // hides the class-level Field.
            void Group(string title) => doc.Blocks.Add(new Paragraph(new Run(title)) { FontWeight = FontWeights.Bold, FontSize = 14, Margin = new Thickness(0, 16, 0, 6) });
            void Field(int n, string label, string value)
            {
                doc.Blocks.Add(new Paragraph(new Run(n + ". " + label)) { FontWeight = FontWeights.Bold, FontSize = 12, Margin = new Thickness(0, 9, 0, 2) });
                doc.Blocks.Add(new Paragraph(new Run(string.IsNullOrWhiteSpace(value) ? "—" : value.Trim())) { FontSize = 11.5, Margin = new Thickness(0, 0, 0, 2), TextAlignment = TextAlignment.Justify });
            }
            Group("დაწესებულებისა და პაციენტის ძირითადი მონაცემები");
            // Issuer joins the clinic name, the address after a comma and the phone after a
            // period, each optional part skipped when blank.
            string issuer = d.ClinicName + (d.ClinicAddress.Trim() != "" ? ", " + d.ClinicAddress.Trim() : "") + (d.ClinicPhone.Trim() != "" ? ". ტელეფონი: " + d.ClinicPhone.Trim() : "");
            Field(1, "ცნობის გამცემი დაწესებულების დასახელება და მისამართი", issuer);
            // The recipient falls back to a fixed default phrase when SentTo is blank.
            Field(2, "დაწესებულების დასახელება და მისამართი, სადაც იგზავნება ცნობა", d.SentTo.Trim() != "" ? d.SentTo.Trim() : "მოთხოვნისამებრ");
            Field(3, "პაციენტის სახელი და გვარი", d.PatientName + (d.Phone.Trim() != "" ? ".   ტელ: " + d.Phone.Trim() : ""));
            Field(4, "დაბადების თარიღი (რიცხვი/თვე/წელი)", d.Dob);
            Field(5, "პირადი ნომერი", d.Pid);
            Field(6, "მისამართი", d.PatientAddress);
            Field(7, "სამუშაო ადგილი და თანამდებობა ან სასწავლო დაწესებულება და კლასი/კურსი", d.WorkPlace);
            // Referral date uses ReferralDate, then the visit Date, then "—"; the other three
            // dates in item 8 are always printed as "—".
            string refDate = d.ReferralDate.Trim() != "" ? d.ReferralDate.Trim() : d.Date.Trim();
            Field(8, "თარიღები", "ამბულატორიაში მიმართვის თარიღი: " + (refDate != "" ? refDate : "—") + ". სტაციონარში გაგზავნა: —. სტაციონარში მოთავსება: —. გაწერის თარიღი: —.");

            Group("სამედიცინო ინფორმაცია");
            // Same "code. name" formatting as DxLine but joined with ";  " (two spaces); the
            // conclusion is then appended after ".  " when present.
            var dxs = new List<string>();
            foreach (var (code, name, _) in d.Dx)
                dxs.Add(code + (name != "" ? ". " + name : ""));
            string diagnosis = string.Join(";  ", dxs);
            if (d.Conclusion.Trim() != "") diagnosis = (diagnosis != "" ? diagnosis + ".  " : "") + d.Conclusion.Trim();
            Field(9, "დასკვნა ჯანმრთელობის მდგომარეობის შესახებ ან სრული დიაგნოზი", diagnosis);
            Field(10, "გადატანილი დაავადებები", d.PastDiseases);

            // Item 11 is built from complaints, anamnesis, prefixed objective findings and a
            // vitals sentence, each added only when non-blank and joined with single spaces.
            var anam = new List<string>();
            if (d.Complaints.Trim() != "") anam.Add(d.Complaints.Trim());
            if (d.Anamnesis.Trim() != "") anam.Add(d.Anamnesis.Trim());
            if (d.Objective.Trim() != "") anam.Add("ობიექტურად: " + d.Objective.Trim());
            var vit = new List<string>();
            void V(string lbl, string v) { if (v.Trim() != "") vit.Add(lbl + " " + v.Trim()); }
            // Only blood pressure, pulse and temperature feed the certificate; weight, height and
            // respiration are not printed here.
            V("წნევა", d.Bp); V("პულსი", d.Pulse); V("ტემპ.", d.Temp);
            // The vitals sentence appears only when at least one of the three values exists; e.g.
            // only a pulse of 72 gives the vitals prefix, the pulse label, " 72" and a closing
            // period.
            if (vit.Count > 0) anam.Add("ვიტალები: " + string.Join(", ", vit) + ".");
            Field(11, "მოკლე ანამნეზი", string.Join(" ", anam));

            Field(12, "ჩატარებული დიაგნოსტიკური გამოკვლევები და კონსულტაციები", d.Exams);
            Field(13, "ავადმყოფობის მიმდინარეობა", d.Course);

            Group("მკურნალობა, რეკომენდაციები და დამოწმება");
            Field(14, "ჩატარებული მკურნალობა", d.Treatment);
            // Items 15 and 16 are always passed an empty value, so they print "—".
            Field(15, "მდგომარეობა სტაციონარში გაგზავნისას", "");
            Field(16, "მდგომარეობა სტაციონარიდან გაწერისას", "");
            // Item 17 lists the recommendation first, then one bullet per prescription, joined by
            // newlines.
            var rec = new List<string>();
            if (d.Recommendation.Trim() != "") rec.Add(d.Recommendation.Trim());
            foreach (var (med, dose, freq, dur) in d.Rx)
                rec.Add("• " + RxText.Line(med, dose, freq, dur));
            Field(17, "სამკურნალო და შრომითი რეკომენდაციები", string.Join("\n", rec));

            // Item 18 is written out here instead of through Field because the optional signature
            // image has to sit between the doctor's name and item 19.
            doc.Blocks.Add(new Paragraph(new Run("18. მკურნალი ექიმი")) { FontWeight = FontWeights.Bold, FontSize = 12, Margin = new Thickness(0, 9, 0, 2) });
            doc.Blocks.Add(new Paragraph(new Run("სახელი და გვარი: " + d.DoctorName + (d.DoctorSpecialty.Trim() != "" ? ". სპეციალობა: " + d.DoctorSpecialty.Trim() : "") + ".")) { FontSize = 11.5, Margin = new Thickness(0, 0, 0, 2) });
            if (d.DoctorSignaturePng != null && d.DoctorSignaturePng.Length > 0)
                doc.Blocks.Add(new BlockUIContainer(SigImage(d.DoctorSignaturePng)) { Margin = new Thickness(0, 2, 0, 2) });
            // The head-of-institution name, or an underline for a hand signature when it is blank.
            Field(19, "დაწესებულების ხელმძღვანელის ან ხელმძღვანელის მოადგილის ხელმოწერა", d.HeadDoctorName.Trim() != "" ? d.HeadDoctorName.Trim() : "________________________");
            // Issue date: IssueDateTime when present, otherwise the visit Date.
            Field(20, "ცნობის გაცემის თარიღი", d.IssueDateTime.Trim() != "" ? d.IssueDateTime.Trim() : d.Date);

            // Same wording as DemoNote, with the certificate form name written inline.
            if (d.DemoWatermark)
                doc.Blocks.Add(new Paragraph(new Run("შენიშვნა: დოკუმენტში გამოყენებული პაციენტის მონაცემები, თარიღები და სამედიცინო ჩანაწერები სატესტოა. ნიმუში შექმნილია კლინიკის პროგრამაში ფორმა № IV-100/ა-ს განლაგებისა და PDF-გენერაციის ტექნიკური დავალებისთვის."))
                { FontSize = 9.5, Foreground = Gray, FontStyle = FontStyles.Italic, TextAlignment = TextAlignment.Justify, Margin = new Thickness(0, 18, 0, 0) });
        }

        // Decode a stored PNG into a WPF image.
        private static BitmapImage Png(byte[] bytes)
        {
            // Decodes stored PNG bytes into a frozen bitmap for the logo; callers check for null
            // or empty bytes before calling.
            var bi = new BitmapImage();
            // OnLoad makes EndInit read the whole stream, so the bitmap no longer depends on the
            // MemoryStream afterwards; Freeze makes it immutable and usable across threads.
            bi.BeginInit(); bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.StreamSource = new MemoryStream(bytes); bi.EndInit(); bi.Freeze();
            return bi;
        }

        // Georgian month abbreviations for DobGe.
        private static readonly string[] GeMon = { "იან","თებ","მარ","აპრ","მაი","ივნ","ივლ","აგვ","სექ","ოქტ","ნოე","დეკ" };

        /// <summary>Maps a card-field label onto the matching DocFormData property. Returns whether
        /// the label was a known card field.</summary>
        public static bool MapCardField(DocFormData d, string item, string val)
        {
            // Classifies a free-form card label by substring and writes val into one property; the
            // first match wins, so order matters, e.g. a label containing both a blood-group word
            // and "Rh" lands in BloodGroup. Lower-casing only affects letters with case, such as
            // "Rh" becoming "rh".
            string k = (item ?? "").ToLowerInvariant();
            if (k.Contains("შეზღუდ")) d.Disability = val;
            else if (k.Contains("გადასხმ")) d.Transfusions = val;
            else if (k.Contains("სისხლის ჯგუფ")) d.BloodGroup = val;
            else if (k.Contains("rh") || k.Contains("რეზუს")) d.Rh = val;
            else if (k.Contains("ქირურგ")) d.Surgeries = val;
            else if (k.Contains("ინფექც")) d.Infections = val;
            else if (k.Contains("ქრონიკ") || k.Contains("მავნე")) d.Chronic = val;
            else if (k.Contains("პოლის")) d.PolicyNo = val;
            else if (k.Contains("სადაზღვევო") || k.Contains("კომპანია")) d.Insurer = val;
            else if (k.Contains("სამუშაო") || k.Contains("პროფესი")) d.WorkPlace = val;
            else if (k.Contains("ალერგ")) d.Allergies = val;
            else return false;
            // Reached only after one branch has assigned a property; unknown labels return false
            // above and leave d untouched.
            return true;
        }

        /// <summary>Builds a DocFormData from collected clinical data for the requested
        /// form type and lets the same renderers show it.</summary>
        public static DocFormData FromData(string ft, Dictionary<string, string> data)
        {
            // G returns the value for key k, or an empty string when data is null, the key is
            // missing or the stored value is null, so every property set below is non-null.
            string G(string k) => data != null && data.TryGetValue(k, out var v) ? v ?? "" : "";
            // Form-type codes map to kinds: iv100 to cert, iv200_8 to consent_med, rx_sheet to rx
            // and letter to letter; anything else, iv200_3 included, becomes a visit sheet.
            var d = new DocFormData
            {
                Kind = ft == "iv100" ? "cert" : ft == "iv200_8" ? "consent_med"
                    : ft == "rx_sheet" ? "rx" : ft == "letter" ? "letter" : "visit",
                CaseType = G("case_type"),
                Complaints = G("complaints"), Anamnesis = G("anamnesis"),
                Objective = G("objective"), Conclusion = G("conclusion"),
                Recommendation = G("recommendation"),
                Bp = G("bp"), Pulse = G("pulse"), Temp = G("temp"), Weight = G("weight"),
                Height = G("height"), Resp = G("resp"), Course = G("course"),
                Comorbidity = G("comorbidity"), Complication = G("complication"),
                Exams = G("exams"), Treatment = G("treatment"), Outcome = G("outcome")
            };
            // The card form returns early with its own fields, so the medication, content, note
            // and validity merging below never applies to it.
            if (ft == "iv200_1a")
            {
                // "ფორმა №IV-200/ა" — the patient card: each collected field maps to a
                // DocFormData property; the contact phone goes into the extra fields.
                d.Kind = "card200";
                d.BloodGroup = G("blood_group"); d.Rh = G("rh");
                d.Allergies = G("allergy"); d.Chronic = G("chronic");
                d.Infections = G("infections"); d.Surgeries = G("surgeries");
                d.Transfusions = G("transfusions"); d.WorkPlace = G("workplace");
                d.Disability = G("disability"); d.Insurer = G("insurer");
                d.PolicyNo = G("policy_no");
                // The contact phone becomes an extra labelled field only when non-blank;
                // BuildCard200 prints such extra fields after its fixed lines.
                if (G("contact_phone").Trim() != "") d.Fields.Add(("საკონტაქტო ტელეფონი", G("contact_phone")));
                return d;
            }
            // For iv200_3 the diagnoses text replaces Conclusion.
            if (ft == "iv200_3") d.Conclusion = G("diagnoses");
            // Prescription sheets merge medications and recommendation into Recommendation with a
            // blank line between; e.g. "A" and "B" give "A\n\nB", while empty medications leave
            // just "B" after trimming.
            if (ft == "rx_sheet") d.Recommendation = (G("medications") + (G("recommendation") != "" ? "\n\n" + G("recommendation") : "")).Trim();
            // Procedure text for the medical consent goes into Objective, where BuildConsent reads
            // it.
            if (ft == "iv200_8") d.Objective = G("procedure");
            // The client sends medications as free-text lines — for non-prescription forms
            // (visit/cert) put them under "დანიშნული მკურნალობა" within the recommendation.
            if (ft != "rx_sheet" && G("medications").Trim() != "")
            {
                // Normalises free-text medication lines: carriage returns removed, each line
                // trimmed, empty lines dropped, and a "• " prefix added unless a line already
                // starts with "•" or "-"; e.g. " A\r\n- B\n\n" becomes "• A" and "- B".
                var lines = G("medications").Replace("\r", "").Split('\n')
                    .Select(l => l.Trim()).Where(l => l != "")
                    .Select(l => l.StartsWith("•") || l.StartsWith("-") ? l : "• " + l);
                // Appends the heading and bullet list after any existing recommendation, separated
                // by one newline; with no earlier recommendation the heading starts the text.
                d.Recommendation = (d.Recommendation.Trim() + (d.Recommendation.Trim() != "" ? "\n" : "")
                                    + "დანიშნული მკურნალობა:\n" + string.Join("\n", lines)).Trim();
            }
            // Free-text content is appended to the objective findings.
            if (G("content") != "") d.Objective = (d.Objective + "\n" + G("content")).Trim();
            // Note and validity text are appended in that order, each on a new line only when
            // something precedes it.
            if (G("note") != "") d.Recommendation = (d.Recommendation + (d.Recommendation != "" ? "\n" : "") + G("note")).Trim();
            if (G("valid_for") != "") d.Recommendation = (d.Recommendation + (d.Recommendation != "" ? "\n" : "") + "ცნობა გაიცემა: " + G("valid_for")).Trim();
            // Letter-only fields; other form types leave Email, DocRef and ConsultDate unchanged.
            if (ft == "letter") { d.Email = G("email"); d.DocRef = G("doc_ref"); d.ConsultDate = G("consult_date"); }
            return d;
        }

        // ── "ფორმა № IV-200/ა" — ambulatory patient medical card ──
        private static void BuildCard200(FlowDocument doc, DocFormData d)
        {
            // Val trims, turns null into empty and hides the "—" placeholder, so absent values
            // print as nothing after their label.
            string Val(string v) { v = (v ?? "").Trim(); return v == "—" ? "" : v; }
            // Line writes "label  value" with the value semi-bold; top sets the gap above, and a
            // non-empty hint adds a centred explanatory line underneath.
            void Line(string label, string value, double top = 7, string hint = "")
            {
                var p = new Paragraph { Margin = new Thickness(0, top, 0, 0) };
                p.Inlines.Add(new Run(label + "  "));
                p.Inlines.Add(new Run(Val(value)) { FontWeight = FontWeights.SemiBold });
                doc.Blocks.Add(p);
                if (hint != "")
                    doc.Blocks.Add(new Paragraph(new Run(hint)) { FontSize = 11.5, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 4, 0, 0) });
            }
            // Pair puts two label/value pairs on one line, separated by a run of spaces, for
            // fields printed side by side.
            void Pair(string l1, string v1, string l2, string v2, double top = 7)
            {
                var p = new Paragraph { Margin = new Thickness(0, top, 0, 0) };
                p.Inlines.Add(new Run(l1 + "  "));
                p.Inlines.Add(new Run(Val(v1)) { FontWeight = FontWeights.SemiBold });
                p.Inlines.Add(new Run("            " + l2 + "  "));
                p.Inlines.Add(new Run(Val(v2)) { FontWeight = FontWeights.SemiBold });
                doc.Blocks.Add(p);
            }

            // The card sets its own font size and wider side padding instead of calling FormHead,
            // and it has no ministerial reference note.
            doc.FontFamily = new FontFamily("Sylfaen");
            doc.FontSize = 12.5;
            doc.PagePadding = new Thickness(56, 44, 56, 48);

            // Letterhead band: logo (left) + the form code (right).
            var head = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 6) };
            // Two equal star columns: logo on the left, italic form code on the right, pushed down
            // by the cell's 30-unit top padding.
            head.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
            head.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
            var hrg = new TableRowGroup();
            head.RowGroups.Add(hrg);
            var hrow = new TableRow();
            hrg.Rows.Add(hrow);
            var left = new TableCell { BorderThickness = new Thickness(0), Padding = new Thickness(0) };
            if (d.LogoPng != null && d.LogoPng.Length > 0)
                left.Blocks.Add(new BlockUIContainer(new Image { Source = Png(d.LogoPng), Width = 110, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left }) { Margin = new Thickness(0) });
            else
                left.Blocks.Add(new Paragraph());
            hrow.Cells.Add(left);
            var right = new TableCell { BorderThickness = new Thickness(0), Padding = new Thickness(0, 30, 0, 0) };
            right.Blocks.Add(new Paragraph(new Run("ფორმა № IV-200/ა")) { FontSize = 14, FontStyle = FontStyles.Italic, TextAlignment = TextAlignment.Right, Margin = new Thickness(0) });
            hrow.Cells.Add(right);
            doc.Blocks.Add(head);

            var provider = new Paragraph { Margin = new Thickness(0, 4, 0, 16), FontSize = 12.5 };
            provider.Inlines.Add(new Run("ამბულატორიული მომსახურების მიმწოდებელი\nპირის/დაწესებულების დასახელება"));
            if (!string.IsNullOrWhiteSpace(d.ClinicName))
            {
                provider.Inlines.Add(new Run("   "));
                provider.Inlines.Add(new Run(d.ClinicName.Trim()) { FontWeight = FontWeights.Bold });
            }
            doc.Blocks.Add(provider);

            // Card number: CardNo when set, else the patient uid when positive, else empty, which
            // leaves the space after "№" blank.
            string cardNo = d.CardNo.Trim() != "" ? d.CardNo.Trim() : d.PatientUid > 0 ? d.PatientUid.ToString() : "";
            doc.Blocks.Add(new Paragraph(new Run("ამბულატორიული პაციენტის სამედიცინო ბარათი №  " + cardNo))
            { FontSize = 14, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 12) });

            Line("გვარი, სახელი", d.PatientName, 2);
            // Gender and birth date are normalised for print: GenderGe maps codes to the bilingual
            // label and DobGe reformats recognised dates.
            Line("სქესი:", GenderGe(d.Gender), 7);
            Pair("დაბადების თარიღი", DobGe(d.Dob), "ტელეფონი", d.Phone, 7);
            Line("პირადი ნომერი (ასეთის არსებობის შემთხვევაში)", d.Pid, 16);
            Line("მისამართი", d.PatientAddress, 16);
            Line("სამუშაო ადგილი, პროფესია", "", 16);
            // The work-place label always prints with no value; the value, when present, goes on
            // its own line below it.
            if (Val(d.WorkPlace) != "")
                doc.Blocks.Add(new Paragraph(new Run(Val(d.WorkPlace)) { FontWeight = FontWeights.SemiBold }) { Margin = new Thickness(0, 4, 0, 0) });
            Line("შესაძლებლობის შეზღუდვის სტატუსი:", d.Disability, 30);
            Pair("სისხლის ჯგუფი", d.BloodGroup, "Rh-ფაქტორი", d.Rh, 4);
            Line("სისხლის გადასხმები", d.Transfusions, 4, "(როდის და რამდენი)");
            Line("ალერგია", d.Allergies, 8, "(მედიკამენტი, საკვები და სხვა. რეაქციის ტიპი)");
            Line("ქირურგიული ჩარევები", d.Surgeries, 20);
            Line("გადატანილი ინფექციური დაავადებები", d.Infections, 34);
            Line("ქრონიკული დაავადებები (მ.შ. გენეტიკური დაავადებები) და მავნე ჩვევები", d.Chronic, 30);
            Line("სადაზღვევო პოლისის ნომერი", d.PolicyNo, 34);
            Line("სადაზღვევო კომპანია", d.Insurer, 12);
            // Extra labelled fields, such as the contact phone added by FromData, follow the fixed
            // lines in list order.
            foreach (var (label, value) in d.Fields)
                Line(label, value, 12);

            var foot = new Paragraph { Margin = new Thickness(0, 30, 0, 0), FontSize = 11, Foreground = Gray };
            if (Val(d.Date) != "") foot.Inlines.Add(new Run("შევსების თარიღი: " + Val(d.Date)));
            // Date and doctor share the footer line; the spacer is added only when a date comes
            // before the doctor, and the paragraph is left out if both are empty.
            if (Val(d.DoctorName) != "") foot.Inlines.Add(new Run((Val(d.Date) != "" ? "      " : "") + "ექიმი: " + Val(d.DoctorName)));
            if (foot.Inlines.Count > 0) doc.Blocks.Add(foot);
        }

        /// <summary>
        /// Maps gender codes to a bilingual label: "1", "m", "male" or a Georgian male stem give
        /// male, and "2", "f", "female" or a female stem give female. Matching runs after trimming
        /// and lower-casing, so "Male " matches; any other input comes back trimmed, with null
        /// becoming empty.
        /// </summary>
        public static string GenderGe(string g)
        {
            string v = (g ?? "").Trim().ToLowerInvariant();
            // Male is checked first, so input containing both a male and a female stem is labelled
            // male.
            if (v == "1" || v == "m" || v == "male" || v.Contains("მამ") || v.Contains("კაც")) return "მამრობითი/Male";
            if (v == "2" || v == "f" || v == "female" || v.Contains("მდედ") || v.Contains("ქალ")) return "მდედრობითი/Female";
            return (g ?? "").Trim();
        }

        /// <summary>ISO-ish API date ("1985-03-14") → "14-მარ-1985".</summary>
        public static string DobGe(string raw)
        {
            // Parses in one of four year-first or day-first patterns and prints day-month-year
            // with a Georgian month abbreviation; a parsed year of 1900 or earlier counts as
            // unparsed.
            string s = (raw ?? "").Trim();
            // Only the first 10 characters are parsed, so time text after a yyyy-MM-dd date is
            // ignored; the day is padded to two digits and month 3, for example, prints as
            // GeMon[2].
            if (s.Length >= 10 && System.DateTime.TryParseExact(s.Substring(0, 10),
                new[] { "yyyy-MM-dd", "dd/MM/yyyy", "dd.MM.yyyy", "dd-MM-yyyy" },
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dt)
                && dt.Year > 1900)
                return dt.Day.ToString("00") + "-" + GeMon[dt.Month - 1] + "-" + dt.Year.ToString();
            // Unparsed input is returned trimmed, and the "—" placeholder becomes empty.
            return s == "—" ? "" : s;
        }

        private static void BuildEtk(FlowDocument doc, DocFormData d, string title)
        {
            // Title lines carry a form code ("…( №IV-300-18/ა ) ფორმა"). Split the code out
            // into the header's form-code line and keep the rest as the title.
            var codeM = System.Text.RegularExpressions.Regex.Match(title, @"(ფორმა\s*)?((N|№)\s*)?IV[-–\s]?\d+[^,)/]*/ა");
            // Worked case: for "ფორმა №IV-100/ა - X" the match is the whole "ფორმა №IV-100/ა", the
            // remainder " - X" is trimmed of spaces, dashes and dots to "X", and the code goes to
            // FormHead's form-code line.
            string code = codeM.Success ? codeM.Value.Trim() : "";
            string titleOnly = code != "" ? title.Replace(codeM.Value, "").Trim(new char[] { ' ', '-', '–', '·' }) : title;
            // If the title was nothing but the code, the full title is kept and the code line
            // dropped, so the header always has a title line.
            if (titleOnly == "") { titleOnly = title; code = ""; }
            // Uses the ministerial header with no second title, so FormHead's spacing rules for a
            // single title line apply.
            FormHead(doc, d, code, titleOnly, "");

            // Patient refresher (same slot as the native letterhead block) so the record can
            // be matched to the right person without leaving the document.
            var pat = new Paragraph { Margin = new Thickness(0, 2, 0, 6), FontSize = 11.5 };
            // F skips blank or "—" values and inserts the spacer before every item except the
            // first, so the line neither starts nor ends with padding.
            void F(string label, string val) { val = (val ?? "").Trim(); if (val == "" || val == "—") return;
                if (pat.Inlines.Count > 0) pat.Inlines.Add(new Run("      "));
                pat.Inlines.Add(new Run(label + ": ") { Foreground = Gray }); pat.Inlines.Add(new Run(val) { FontWeight = FontWeights.Bold }); }
            F("პაციენტი", d.PatientName); F("პ/ნ", d.Pid); F("დაბ. თარიღი", d.Dob); F("სქესი", d.Gender); F("ტელ", d.Phone);
            if (pat.Inlines.Count > 0) doc.Blocks.Add(pat);
            // The address gets its own line only when it is non-blank.
            if ((d.PatientAddress ?? "").Trim() != "") doc.Blocks.Add(new Paragraph(new Run("მისამართი: " + d.PatientAddress.Trim())) { FontSize = 11.5, Margin = new Thickness(0, 0, 0, 6) });
            // The rule separates the patient block from the form's statement fields, which follow
            // in list order through Fld; an empty label falls back to a generic label and an empty
            // value prints "—".
            doc.Blocks.Add(Rule());

            // The form's statement lines, then the date and doctor at the bottom of the content.
            foreach (var (ln, val) in d.Fields)
                Fld(doc, ln == "" ? "ველი" : ln, val);
            var end = new Paragraph { Margin = new Thickness(0, 22, 0, 0), FontSize = 11.5 };
            // Date and doctor each appear only when present (the doctor also not "—"), with the
            // spacer only between them; the paragraph is left out if both are absent.
            if ((d.Date ?? "").Trim() != "") { end.Inlines.Add(new Run("თარიღი: ") { Foreground = Gray }); end.Inlines.Add(new Run(d.Date.Trim()) { FontWeight = FontWeights.Bold }); }
            if ((d.DoctorName ?? "").Trim() != "" && d.DoctorName.Trim() != "—")
            { if (end.Inlines.Count > 0) end.Inlines.Add(new Run("      ")); end.Inlines.Add(new Run("ექიმი: ") { Foreground = Gray }); end.Inlines.Add(new Run(d.DoctorName.Trim()) { FontWeight = FontWeights.Bold }); }
            if (end.Inlines.Count > 0) doc.Blocks.Add(end);
        }

        /// <summary>The entity named in the consent as processing the personal data, taken from
        /// the clinic profile.</summary>
        private static string EtkDataEntity => GalveLix.ClinicProfile.ConsentEntity;

        /// <summary>
        /// Builds the click-through consent from up to three independent parts, selected by
        /// EtkMedPart, EtkDataPart and a non-empty EhrStatus; with none of them set, only the
        /// clinic line is produced.
        /// </summary>
        private static void BuildEtkConsent(FlowDocument doc, DocFormData d)
        {
            // Click-through consent: a medical part and/or a personal-data part, each with its
            // own sign-off, plus an optional EHR status acknowledgement.
            Paragraph Center(string t, double size, double top, double bottom)
                => new Paragraph(new Run(t)) { FontSize = size, FontWeight = FontWeights.Bold,
                    TextAlignment = TextAlignment.Center, Margin = new Thickness(0, top, 0, bottom) };

            doc.FontFamily = new FontFamily("Sylfaen");
            doc.FontSize = 12.5;
            doc.PagePadding = new Thickness(56, 40, 56, 44);

            // Head: small clinic line above the consent parts.
            string clinicLine = EtkV(d.ClinicName);
            // Prefixes the clinic word unless the name already starts with it, so either stored
            // form reads the same; an empty or "—" name drops the line.
            clinicLine = clinicLine == "" ? "" : (clinicLine.StartsWith("კლინიკა") ? clinicLine : "კლინიკა " + clinicLine);
            if (clinicLine != "")
                doc.Blocks.Add(new Paragraph(new Run(clinicLine)) { FontWeight = FontWeights.SemiBold, FontSize = 12, Margin = new Thickness(0, 0, 0, 14) });

            string who = EtkV(d.PatientName);
            string doctor = EtkV(d.DoctorName);
            // med also affects the data part: its heading gets a 30-unit top gap, and the patient
            // does not sign a second time there.
            bool med = d.EtkMedPart;

            if (med)
            {
                doc.Blocks.Add(Center("ფორმა №IV-200-8/ა", 14.5, 0, 2));
                doc.Blocks.Add(Center("პაციენტის წერილობითი ინფორმირებული თანხმობა სამედიცინო მომსახურების გაწევაზე", 14.5, 0, 16));
                // ── part 1: medical (patient and doctor statements) ──
                var pp = EtkPara();
                pp.Inlines.Add(new Run("მე  "));
                pp.Inlines.Add(new Run(who) { FontWeight = FontWeights.Bold });
                pp.Inlines.Add(new Run("  მივიღე ინფორმაცია სამედიცინო მომსახურების გაწევის შესახებ. მკურნალმა ექიმმა განმიმარტა სამედიცინო მომსახურების მიზანი, მისი მიმდინარეობა, თავისებურებები და მოსალოდნელი გართულებები. ასევე, ჩემთვის ცნობილია სამედიცინო მომსახურებაზე უარის შემთხვევაში დამდგარი შედეგის შესახებ."));
                doc.Blocks.Add(pp);
                // The patient signs right after the patient statement; the doctor's statement and
                // signature follow, and one date line closes the medical part.
                EtkSig(doc, d.SignaturePng);
                var dp = EtkPara(14);
                dp.Inlines.Add(new Run("მე, ექიმი  "));
                dp.Inlines.Add(new Run(doctor) { FontWeight = FontWeights.Bold });
                dp.Inlines.Add(new Run("  ვადასტურებ, რომ პაციენტს პასუხი გაეცა ყველა შეკითხვაზე, რაც შეეხება მის ჯანმრთელობას, დაავადებას, მკურნალობას. ასევე მიიღო პასუხი მკურნალობის ალტერნატიულ მეთოდებზე და მის ღირებულებაზე."));
                doc.Blocks.Add(dp);
                EtkSig(doc, d.DoctorSignaturePng);
                EtkDateLine(doc, d, 18);
            }

            if (d.EtkDataPart)
            {
                // ── part 2: personal-data processing (patient/representative consents) ──
                doc.Blocks.Add(Center("თანხმობა პერსონალური მონაცემების დამუშავების თაობაზე", 14.5, med ? 30 : 0, 14));
                // The city line is a fixed constant, not taken from the clinic data.
                doc.Blocks.Add(new Paragraph(new Run("ქ. თბილისი")) { Margin = new Thickness(0, 0, 0, 12) });
                var p2 = EtkPara();
                string pid = EtkV(d.Pid), addr = EtkV(d.PatientAddress);
                p2.Inlines.Add(new Run("მე, "));
                p2.Inlines.Add(new Run(who) { FontWeight = FontWeights.Bold });
                p2.Inlines.Add(new Run(", პ/ნ: "));
                // A missing personal number or address prints an underline to fill in by hand.
                p2.Inlines.Add(new Run(pid == "" ? "__________" : pid) { FontWeight = FontWeights.Bold });
                p2.Inlines.Add(new Run("  მცხოვრები: "));
                p2.Inlines.Add(new Run(addr == "" ? "______________________" : addr) { FontWeight = FontWeights.Bold });
                p2.Inlines.Add(new Run(", ქვემოთ ხელმოწერით ვადასტურებ და ინფორმირებული ვარ, რომ " + EtkDataEntity + " მიერ მუშავდება ჩემი პერსონალური მონაცემები, რაც მოწოდებულია ჩემ/ჩემი წარმომადგენლის მიერ და მოიცავს შემდეგს: სახელი, გვარი, სქესი, პირადი ნომერი, დაბადების თარიღი, საცხოვრებელი მისამართი, ელექტრონული ფოსტა, ტელეფონის ნომერი. ინფორმირებული ვარ პერსონალურ მონაცემთა დაცვის შესახებ საქართველოს კანონით მინიჭებული ჩემი უფლებების (მათ შორის ინფორმაციის მოთხოვნის, გაცნობის, ასლების მიღების, არასწორი და არაზუსტი ინფორმაციის გასწორების და განახლების, დამატების, დაბლოკვის, წაშლის, განადგურების, გასაჩივრების) თაობაზე, რომელთა რეალიზაცია შემიძლია ჩემი წერილობითი მოთხოვნის საფუძველზე. ამასთან, ინფორმირებული ვარ, რომ ნებისმიერ დროს შემიძლია, კანონმდებლობით დადგენილ ფარგლებში, უარი ვთქვა ჩემი პერსონალური მონაცემების დამუშავებაზე."));
                doc.Blocks.Add(p2);
                // In the combined variant the patient has already signed above; the data-only
                // variant takes the patient's signature here.
                if (!med) EtkSig(doc, d.SignaturePng);
                // In the data-only case the patient's signature sits just above and the gap is 8;
                // in the combined case it is 18.
                EtkDateLine(doc, d, med ? 18 : 8);
            }

            // ── part 3 (optional): EHR episode-status acknowledgement, on its own page ──
            if (EtkV(d.EhrStatus) != "")
            {
                // BreakPageBefore starts the EHR acknowledgement on a new page in paginated output
                // such as the PDF and print paths.
                var eh = EtkPara();
                eh.BreakPageBefore = true;
                eh.Inlines.Add(new Run("მე, პაციენტი  "));
                eh.Inlines.Add(new Run(who) { FontWeight = FontWeights.Bold });
                eh.Inlines.Add(new Run(" , ვადასტურებ, რომ ექიმმა გამაცნო ჩემი ჯანმრთელობის მდგომარეობის შესახებ ელექტრონული ჩანაწერების წარმოების წესი და მომცა ინფორმაცია, რომ თავად მაქვს უფლება ავირჩიო ჩანაწერის სისტემაში ჩემი ეპიზოდის სტატუსი. ქვემოთ ხელმოწერით ვადასტურებ არჩეული ეპიზოდის სტატუსს."));
                doc.Blocks.Add(eh);
                var st = new Paragraph { Margin = new Thickness(0, 12, 0, 0) };
                st.Inlines.Add(new Run("სტატუსი:  "));
                st.Inlines.Add(new Run(EtkV(d.EhrStatus)) { FontWeight = FontWeights.Bold });
                doc.Blocks.Add(st);
                // The EHR part always takes the patient's signature again, even when the medical
                // part already has one.
                EtkSig(doc, d.SignaturePng);
                EtkDateLine(doc, d, 18);
            }
        }

        /// <summary>Trimmed value, blank when absent or “—”.</summary>
        internal static string EtkV(string v) { v = (v ?? "").Trim(); return v == "—" ? "" : v; }

        /// <summary>Justified line of flowing text (consent forms read as running prose).</summary>
        internal static Paragraph EtkPara(double top = 0)
            => new Paragraph { TextAlignment = TextAlignment.Justify, LineHeight = 21, Margin = new Thickness(0, top, 0, 4) };

        /// <summary>
        /// Adds a signature image, or a labelled underline when the bytes are missing or can't be
        /// decoded; the try returns early on success, so the fallback runs only after a failure.
        /// </summary>
        private static void EtkSig(FlowDocument doc, byte[] png)
        {
            if (png != null && png.Length > 0)
            {
                try { doc.Blocks.Add(new BlockUIContainer(SigImage(png)) { Margin = new Thickness(0, 4, 0, 10) }); return; } catch { }
            }
            doc.Blocks.Add(new Paragraph(new Run("ხელმოწერა: ________________________"))
            { Margin = new Thickness(0, 12, 0, 10) });
        }

        /// <summary>The "თარიღი:" sign-off line with the encounter date.</summary>
        private static void EtkDateLine(FlowDocument doc, DocFormData d, double top)
        {
            // Date line shared by every eTicket consent part; EtkV blanks a "—" date, leaving the
            // label with nothing after it.
            var p = new Paragraph { Margin = new Thickness(0, top, 0, 0) };
            p.Inlines.Add(new Run("თარიღი:  "));
            p.Inlines.Add(new Run(EtkV(d.Date)) { FontWeight = FontWeights.Bold });
            doc.Blocks.Add(p);
        }

        /// <summary>
        /// Consent body for the generic layout: consent text, patient name, signature image or
        /// underline, then date and doctor on one line.
        /// </summary>
        private static void ConsentBody(FlowDocument doc, DocFormData d)
        {
            doc.Blocks.Add(new Paragraph(new Run(ConsentText(d)))
            { FontSize = 12.5, TextAlignment = TextAlignment.Justify, LineHeight = 23, Margin = new Thickness(0, 8, 0, 18) });
            var sig = new Paragraph { FontSize = 12, Margin = new Thickness(0, 22, 0, 2) };
            sig.Inlines.Add(new Run("პაციენტი / კანონიერი წარმომადგენელი:  ") { Foreground = Gray });
            sig.Inlines.Add(new Run(d.PatientName) { FontWeight = FontWeights.Bold });
            doc.Blocks.Add(sig);
            if (d.SignaturePng != null && d.SignaturePng.Length > 0)
                doc.Blocks.Add(new BlockUIContainer(SigImage(d.SignaturePng)) { Margin = new Thickness(0, 2, 0, 2) });
            else
                doc.Blocks.Add(new Paragraph(new Run("ხელმოწერა: ________________________")) { FontSize = 12, Margin = new Thickness(0, 8, 0, 6) });
            var date = new Paragraph { FontSize = 12, Margin = new Thickness(0, 12, 0, 0) };
            date.Inlines.Add(new Run("თარიღი: ") { Foreground = Gray });
            date.Inlines.Add(new Run(d.Date));
            date.Inlines.Add(new Run("            ექიმი: ") { Foreground = Gray });
            date.Inlines.Add(new Run(d.DoctorName));
            doc.Blocks.Add(date);
        }

        private static string ConsentText(DocFormData d)
        {
            // Patient phrase: the name, plus the personal number in parentheses with its label
            // when the number is neither empty nor "—".
            string who = d.PatientName + (d.Pid != "" && d.Pid != "—" ? " (პ/ნ " + d.Pid + ")" : "");
            // consent_data and consent_ehr get their own wording with the clinic name inserted;
            // every other kind, consent_med included, gets the medical informed-consent text.
            switch (d.Kind)
            {
                case "consent_data":
                    return "მე, " + who + ", თანახმა ვარ, რომ " + d.ClinicName + "-მა დაამუშაოს ჩემი პერსონალური და განსაკუთრებული კატეგორიის (ჯანმრთელობის მდგომარეობის) მონაცემები სამედიცინო მომსახურების გაწევის, აღრიცხვისა და საქართველოს კანონმდებლობით დაკისრებული ვალდებულებების შესრულების მიზნით. ინფორმირებული ვარ ჩემი უფლების შესახებ, მოვითხოვო ინფორმაცია მონაცემთა დამუშავებაზე, მათი წვდომა, შესწორება ან წაშლა კანონით დადგენილი წესით.";
                case "consent_ehr":
                    return "მე, " + who + ", თანახმა ვარ, რომ " + d.ClinicName + "-ის მიერ ჩემთვის გაწეული სამედიცინო მომსახურების ჩანაწერები (მათ შორის დიაგნოზი, დანიშნულება და გამოკვლევის შედეგები) აიტვირთოს საქართველოს ჯანმრთელობის დაცვის სამინისტროს ელექტრონული ჯანმრთელობის (EHR) სისტემაში მოქმედი კანონმდებლობის შესაბამისად.";
                default:
                    return "მე, " + who + ", ვადასტურებ, რომ მკურნალმა ექიმმა გასაგები ფორმით გამაცნო ჩემი ჯანმრთელობის მდგომარეობა, დაავადების ხასიათი, დაგეგმილი სამედიცინო მომსახურების/მკურნალობის მიზანი, მოსალოდნელი შედეგები, შესაძლო რისკები, გართულებები და ალტერნატიული მეთოდები. ჩემს ყველა კითხვას გაეცა ამომწურავი პასუხი. ინფორმირებული და თანახმა ვარ, ჩამიტარდეს შემოთავაზებული სამედიცინო მომსახურება.";
            }
        }

        /// <summary>
        /// Decodes signature PNG bytes with the same steps as Png into an Image boxed at 210 × 66
        /// units; Uniform stretch fits it inside that box without distortion, left-aligned.
        /// </summary>
        private static Image SigImage(byte[] png)
        {
            var bi = new BitmapImage();
            bi.BeginInit(); bi.CacheOption = BitmapCacheOption.OnLoad; bi.StreamSource = new MemoryStream(png); bi.EndInit(); bi.Freeze();
            return new Image { Source = bi, Width = 210, Height = 66, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left };
        }

        private static BlockUIContainer Rule()
        {
            // A 1-unit-high light grey Border inside a BlockUIContainer serves as a horizontal
            // rule across the text width.
            var line = new Border { Height = 1, Background = new SolidColorBrush(Color.FromRgb(0xC8, 0xCF, 0xD4)) };
            return new BlockUIContainer(line) { Margin = new Thickness(0, 0, 0, 0) };
        }

        /// <summary>
        /// Generic-layout field: bold "label:" then the trimmed value in one paragraph; a blank
        /// value adds nothing, unlike Fld, which prints "—".
        /// </summary>
        private static void Field(FlowDocument doc, string label, string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            var p = new Paragraph { Margin = new Thickness(0, 0, 0, 9), FontSize = 12 };
            p.Inlines.Add(new Run(label + ":  ") { FontWeight = FontWeights.Bold });
            p.Inlines.Add(new Run(value.Trim()));
            doc.Blocks.Add(p);
        }

        /// <summary>
        /// Collects non-blank vitals as "label value" joined with "   ·   "; e.g. pressure "120/80"
        /// and pulse "72" give "&lt;bp label&gt; 120/80   ·   &lt;pulse label&gt; 72". No paragraph
        /// is added when none are set.
        /// </summary>
        private static void Vitals(FlowDocument doc, DocFormData d)
        {
            var parts = new List<string>();
            void A(string lbl, string v) { if (!string.IsNullOrWhiteSpace(v)) parts.Add(lbl + " " + v.Trim()); }
            A("წნევა", d.Bp); A("პულსი", d.Pulse); A("ტემპ.", d.Temp); A("წონა", d.Weight); A("სიმაღლე", d.Height); A("სუნთქვა", d.Resp);
            if (parts.Count == 0) return;
            var p = new Paragraph { Margin = new Thickness(0, 0, 0, 9), FontSize = 12 };
            p.Inlines.Add(new Run("ვიტალები:  ") { FontWeight = FontWeights.Bold });
            p.Inlines.Add(new Run(string.Join("   ·   ", parts)));
            doc.Blocks.Add(p);
        }

        /// <summary>
        /// Lists diagnoses as "code — name", marking primary ones with "★ "; e.g. (A, "N", true)
        /// and (B, "", false) give "★ A — N;   B". An empty list adds nothing.
        /// </summary>
        private static void DxBlock(FlowDocument doc, DocFormData d)
        {
            if (d.Dx.Count == 0) return;
            var parts = new List<string>();
            foreach (var (code, name, primary) in d.Dx)
                parts.Add((primary ? "★ " : "") + code + (name != "" ? " — " + name : ""));
            var p = new Paragraph { Margin = new Thickness(0, 0, 0, 9), FontSize = 12 };
            p.Inlines.Add(new Run("დიაგნოზი (ICD-10):  ") { FontWeight = FontWeights.Bold });
            p.Inlines.Add(new Run(string.Join(";   ", parts)));
            doc.Blocks.Add(p);
        }

        /// <summary>
        /// Adds a bold heading and a disc-bulleted list with one item per prescription, each
        /// formatted by RxText.Line; with no prescriptions nothing is added.
        /// </summary>
        private static void RxBlock(FlowDocument doc, DocFormData d, bool asTable)
        {
            if (d.Rx.Count == 0) return;
            doc.Blocks.Add(new Paragraph(new Run("დანიშნულება:")) { FontWeight = FontWeights.Bold, FontSize = 12, Margin = new Thickness(0, 0, 0, 4) });
            // Rendered as a plain bulleted list in both layouts.
            var list = new List { MarkerStyle = TextMarkerStyle.Disc, Margin = new Thickness(18, 0, 0, 9), FontSize = 12 };
            foreach (var (med, dose, freq, dur) in d.Rx)
            {
                var li = new Paragraph(new Run(RxText.Line(med, dose, freq, dur))) { Margin = new Thickness(0, 0, 0, 2) };
                list.ListItems.Add(new ListItem(li));
            }
            doc.Blocks.Add(list);
        }
    }
}
