/*
 * Brings examination-sheet data from the web API into the visit-record editor, shows the exam
 * status strip for the open record, and builds printable documents for the record and its earlier
 * versions. To paste a form, VfPasteFromIv200 lists the patient's forms through VfIv200Forms, lets
 * the user choose with VfPickIv200 when there is more than one, maps the form's fields into an
 * update passed to VfApplyTemplateAsk, and then writes the vital signs straight into their text
 * boxes. VfExamBanner stores a redraw closure in _vfExamRecheck; its buttons post to SendToExams
 * and call that closure again. VfPrintRecord and VfShowHistory both build their output through
 * VfDocFromJson, which adds patient details from the database and the medcard. The methods share
 * the editor state _vfSigned, _vfRecordId and _vfPatientUid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace brariNia
{
    public partial class DocMainWindow
    {
        /// <summary>
        /// Keeps only rows whose formType is "iv200_5", in server order. Returns an empty list,
        /// never null, when the uid is not positive, the status is not 200, the body is null, or
        /// "rows" is missing or not an array.
        /// </summary>
        private async Task<List<(long Id, string Created, string Author, string Status)>> VfIv200Forms(long patUid)
        {
            var res = new List<(long Id, string Created, string Author, string Status)>();
            // No request is made for a uid of zero or less.
            if (patUid <= 0) return res;
            var (status, j) = await DocApi.Forms(patUid);
            if (status != 200 || j is null || !j.Value.TryGetProperty("rows", out var rows) || rows.ValueKind != JsonValueKind.Array) return res;
            foreach (var r in rows.EnumerateArray())
                if (DocApi.JS(r, "formType") == "iv200_5")
                    res.Add((DocApi.JN(r, "id"), DocApi.JS(r, "created"), DocApi.JS(r, "author"), DocApi.JS(r, "status")));
            return res;
        }

        // ცალკე ფანჯარა — პაციენტზე გაცემულ ფორმებს შორის არჩევა (მხოლოდ 200/ა-ები)
        private long VfPickIv200(List<(long Id, string Created, string Author, string Status)> forms)
        {
            // Stays 0 unless a row is clicked. Cancel, Escape or closing the window all return 0,
            // and the caller reads 0 as no choice.
            long chosen = 0;
            // Owner together with CenterOwner and ShowDialog below makes the picker modal over the
            // main window.
            var dlg = new Window { Title = "ფორმა 200/ა — რომელი?", Width = 520, Height = 520, Background = Ui.BG, FontFamily = Ui.F_SANS, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this, ShowInTaskbar = false };
            var dp = new DockPanel();
            var head = new Border { Background = Ui.SURF, BorderBrush = Ui.LINE, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(20, 15, 20, 13) };
            var hp = new StackPanel();
            hp.Children.Add(new TextBlock { Text = "აირჩიეთ გასინჯვის ფურცელი", FontFamily = Ui.F_DISP, FontSize = 18, FontWeight = FontWeights.Bold, Foreground = Ui.INK });
            hp.Children.Add(new TextBlock { Text = "ფორმის გრაფები ჩანაწერის შესაბამის ველებში ჩაჯდება (ჩივილები, ანამნეზი, ობიექტური, დასკვნა, რეკომენდაცია, დამატებითი ველები, ვიტალები).", FontSize = 12, Foreground = Ui.INK3, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
            head.Child = hp; DockPanel.SetDock(head, Dock.Top); dp.Children.Add(head);
            var foot = new Border { Background = Ui.SURF, BorderBrush = Ui.LINE, BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(16, 10, 16, 10) };
            var cancel = Ui.SmallButton("გაუქმება", false, () => dlg.Close());
            cancel.HorizontalAlignment = HorizontalAlignment.Right;
            foot.Child = cancel; DockPanel.SetDock(foot, Dock.Bottom); dp.Children.Add(foot);
            var list = new StackPanel { Margin = new Thickness(16, 14, 16, 14) };
            // Local date in yyyy-MM-dd form, matched as a prefix of Created, so this relies on
            // Created starting with an ISO date.
            string todayIso = DateTime.Now.ToString("yyyy-MM-dd");
            foreach (var f in forms)
            {
                var g = new Grid();
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var left = new WrapPanel();
                // For today's forms, the label keeps the text from index 11 onward. For a value
                // shaped "YYYY-MM-DD hh:mm" that leaves "hh:mm". Math.Min makes a short string
                // yield "" instead of throwing.
                string datePart = f.Created.StartsWith(todayIso) ? ("დღეს · " + f.Created.Substring(Math.Min(11, f.Created.Length))) : f.Created;
                left.Children.Add(new TextBlock { Text = datePart, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Ui.ACCS, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center });
                if (f.Author != "") left.Children.Add(new TextBlock { Text = f.Author, FontSize = 12.5, Foreground = Ui.INK2, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center });
                // Any status other than exactly "signed" shows the draft badge.
                var badge = f.Status == "signed" ? Ui.Badge("ხელმოწერილი", Ui.ACCSOFT, Ui.ACCS) : Ui.Badge("მონახაზი", Ui.WARNSOFT, Ui.WARN);
                badge.VerticalAlignment = VerticalAlignment.Center;
                left.Children.Add(badge);
                g.Children.Add(left);
                var arrow = Ui.Fa(0xF105, 13, Ui.INK3); arrow.Margin = new Thickness(10, 0, 0, 0); Grid.SetColumn(arrow, 1); g.Children.Add(arrow);
                var row = new Border { Background = Ui.SURF, BorderBrush = Ui.LINE, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 0, 0, 7), Child = g, Cursor = Cursors.Hand };
                row.MouseEnter += (_, __) => row.Background = Ui.ACCSOFT;
                row.MouseLeave += (_, __) => row.Background = Ui.SURF;
                // Each click handler captures its own row's Id.
                var fid = f.Id;
                // chosen is set before Close, so the value is already in place when ShowDialog
                // returns.
                row.MouseLeftButtonUp += (_, __) => { chosen = fid; dlg.Close(); };
                list.Children.Add(row);
            }
            // Added last, so the DockPanel gives the scroll area the space left between header and
            // footer.
            dp.Children.Add(Ui.SlimScroll(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }));
            dlg.Content = dp;
            dlg.KeyDown += (_, e) => { if (e.Key == Key.Escape) dlg.Close(); };
            // Blocks until the window closes; the picked Id, or 0, is then returned.
            dlg.ShowDialog();
            return chosen;
        }

        /// <summary>
        /// A positive formId skips the lookup. Null or a value of zero or less makes it list the
        /// patient's forms first.
        /// </summary>
        private async Task VfPasteFromIv200(long? formId)
        {
            // A signed record is refused before any network call.
            if (_vfSigned) { MessageBox.Show("ჩანაწერი ხელმოწერილია — ჩასასმელად ჯერ დააჭირეთ „რედაქტირებას“.", "ფორმა 200/ა", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            long fid = formId ?? 0;
            if (fid <= 0)
            {
                var forms = await VfIv200Forms(_vfPatientUid);
                if (forms.Count == 0)
                { MessageBox.Show("ამ პაციენტზე შენახული ფორმა IV-200-5/ა (გასინჯვის ფურცელი) ვერ მოიძებნა.\n\nჯერ შეავსეთ და შეინახეთ ფორმა („სრული ბარათი“ → ფორმები → გასინჯვის ფურცელი), შემდეგ აქ დააჭირეთ „ფორმა 200/ა-დან“.", "ფორმა 200/ა", MessageBoxButton.OK, MessageBoxImage.Information); return; }
                // A single form is used directly with no dialog. With several, the picker decides,
                // and 0 from it means the user cancelled.
                fid = forms.Count == 1 ? forms[0].Id : VfPickIv200(forms);
                if (fid <= 0) return;
            }
            var (status, file) = await DocApi.GetForm(fid);
            // The form must carry a "data" object; otherwise a connection warning is shown and
            // nothing changes.
            if (status != 200 || file is null || !file.Value.TryGetProperty("data", out var d) || d.ValueKind != JsonValueKind.Object)
            { MessageBox.Show("ფორმა ვერ ჩაიტვირთა — შეამოწმეთ კავშირი.", "ფორმა 200/ა", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            var upd = new Dictionary<string, object?>();
            // Iv5ToRecord pairs a form key with a record field. Values that are blank after
            // trimming are skipped, so they never overwrite existing record text.
            foreach (var (from, to) in Iv5ToRecord)
            {
                string v = TemplateLibrary.S(d, from).Trim();
                if (v != "") upd[to] = v;
            }
            // Checks the three keywords in array order, ignoring case, and the first one found in
            // case_type becomes caseType. If the text holds several, the earlier keyword wins.
            string caseRaw = TemplateLibrary.S(d, "case_type");
            foreach (var want in new[] { "გეგმიური", "პირველადი", "გადაუდებელი" })
                if (caseRaw.Contains(want, StringComparison.OrdinalIgnoreCase)) { upd["caseType"] = want; break; }

            // Counts vital boxes actually filled; PutVital increments it.
            int vit = 0;
            bool VitalEmpty(string k) => TemplateLibrary.S(d, k).Trim() == "";
            // A null box or a blank value is skipped without counting.
            void PutVital(TextBox box, string k)
            {
                string v = TemplateLibrary.S(d, k).Trim();
                if (v == "" || box is null) return;
                box.Text = v; vit++;
            }
            // Stops with a notice only when there is no text field, no caseType, and all six
            // vitals are blank.
            if (upd.Count == 0 && new[] { "bp", "pulse", "temp", "weight", "height", "resp" }.All(VitalEmpty))
            { MessageBox.Show("ამ ფორმაში შევსებული გრაფა არ არის.", "ფორმა 200/ა", MessageBoxButton.OK, MessageBoxImage.Information); return; }

            if (upd.Count > 0)
            {
                // The dictionary is serialized and parsed back so VfApplyTemplateAsk receives a
                // JsonElement. Clone detaches it from doc, which is disposed when this block ends.
                using var doc = JsonDocument.Parse(JsonSerializer.Serialize(upd));
                // If VfApplyTemplateAsk returns false, the method returns here and the vitals are
                // not touched either.
                if (!VfApplyTemplateAsk(doc.RootElement.Clone())) return;
            }
            // ვიტალები (გრაფა bp...)
            PutVital(_fBp, "bp"); PutVital(_fPulse, "pulse"); PutVital(_fTemp, "temp"); PutVital(_fWeight, "weight"); PutVital(_fHeight, "height"); PutVital(_fResp, "resp");
            // Only the vitals need this call. The text fields were already handed to
            // VfApplyTemplateAsk.
            if (vit > 0) VfMarkDirty();
            // caseType is left out of the count. For example, 3 text fields plus caseType plus 2
            // vitals reports 3 + 2 = 5 fields.
            string summary = "✓ 200/ა ჩაისვა · " + (upd.Count(kv => kv.Key != "caseType") + vit) + " გრაფა";
            VfSaveInd(summary, Ui.OKSOFT, Ui.OK);
        }

        // გასინჯვის სტატუსის ზოლი; _vfExamRecheck მას თავიდან ხატავს
        private void VfExamBanner(ContentControl host)
        {
            // A signed record gets no strip, and _vfExamRecheck keeps its previous value.
            if (_vfSigned) return;
            long rec = _vfRecordId;          // ამ ჩანაწერის ID (ცვლადი არა — ადგილობრივად)
            // Kept in a field so the strip's own buttons, and any other caller, can redraw it.
            // Every run reads the record ID captured above, even if _vfRecordId changes later.
            _vfExamRecheck = async () =>
            {
                // Clears the strip once the record is signed or has no ID.
                if (_vfSigned || rec <= 0) { host.Content = null; return; }
                var (st, j) = await DocApi.GetRecord(rec);
                if (st != 200 || j is null || !j.Value.TryGetProperty("record", out var r)) { host.Content = null; return; }
                string key = DocApi.JS(r, "exam_key");
                // The style templates carry __BG__, __BD__ and __C__ placeholders, which are
                // replaced per state below.
                const string sf = "display:flex;gap:10px;flex-wrap:wrap;align-items:center;background:__BG__;border:1px solid __BD__;border-radius:10px;padding:10px 12px;margin:10px 0 0";
                const string sp = "padding:8px 14px;border-radius:8px;border:1px solid #B6CCBE;background:#DCE4D8;color:#2E5A3A;font-weight:700;font-size:12.5px;font-family:inherit;cursor:pointer";
                const string ss = "padding:8px 12px;border-radius:8px;border:1px solid __BD__;background:#fff;color:__C__;font-weight:600;font-size:12.5px;font-family:inherit;cursor:pointer";
                string body;
                // Checks run in order: send_to_exams, then negative, then before. A key matching
                // several takes the first branch, and a key matching none clears the strip.
                if (key.Contains("send_to_exams"))
                    body = "<b style=\"color:#2E5A3A;font-size:12.5px;flex:1;min-width:220px\">→ გაგზავნილია გასინჯვაში — ინვოისი აღდგება ავტომატურად (ახლა გაქვთ ჩანაწერის ცვლილება)</b>"
                         + "<button id=\"hdrSend\" style=\"" + sp + "\">↩ ისევ გაგზავნა გასინჯვაში</button>";
                else if (key.Contains("negative"))
                    body = "<b style=\"color:#2E5A3A;font-size:12.5px;flex:1;min-width:220px\">→ მონაცემები (ანალიზი/სერთიფიკატი) შეტანილია</b>"
                         + "<button id=\"hdrSend\" style=\"" + sp + "\">↩ ისევ გაგზავნა გასინჯვაში</button>";
                else if (key.Contains("before"))
                    body = "<b style=\"color:#8A6214;font-size:12.5px;flex:1;min-width:220px\">→ ჯერ არ გამოცდია — მონაცემი შეიტანეთ ან გაგზავნეთ გასინჯვაში; გაგზავნის შემთხვევაში ანალიზი/სერთიფიკატი იჩეხება ინვოისებიდანაც, მენიუდანაც და სტატისტიკიდანაც. ხელმოწერა აგზავნის ავტომატურად (კვნესის ყუთში).</b>"
                         + "<button id=\"hdrTested\" style=\"" + ss.Replace("__C__", "#8A6214") + "\">ისევ ჯერ არ გამოცდია</button>"
                         + "<button id=\"hdrKvn\" style=\"" + ss.Replace("__C__", "#992D2D").Replace("__BD__", "#E6C0C0") + "\">↗ გაგზავნა კვნესისთვის</button>";
                else { host.Content = null; return; }
                // The first two states get green background and border colours. The "before"
                // state, the only other one that reaches here, gets amber.
                host.Content = Ui.Raw(sf.Replace("__BG__", key.Contains("negative") || key.Contains("send_to_exams") ? "#E2EADF" : "#F5EBD4").Replace("__BD__", key.Contains("negative") || key.Contains("send_to_exams") ? "#B6CCBE" : "#E6D09A") + ";margin:0 0 10px", body);
                // Handlers are attached to every button in the freshly built content. Each redraw
                // replaces the content, so the new buttons get new handlers.
                foreach (var all in host.GetSelfAndAllDescendants())
                {
                    if (all is Button hb) hb.Click += async (_, __) =>
                    {
                        // Every button is disabled while the request runs, which stops a second
                        // click from sending again.
                        foreach (var x in host.GetSelfAndAllDescendants()) if (x is Button bb) bb.IsEnabled = false;
                        int marker = 0; string nextKey = "";
                        // Resulting keys: hdrSend gives "__send_to_exams", hdrTested (marker 1)
                        // gives "__before_exam", hdrKvn (marker 2) gives "__send_to_exams", and
                        // any other button name gives "__before_exam".
                        if (hb.Name == "hdrSend") nextKey = "__send_to_exams";
                        else if (hb.Name == "hdrTested") marker = 1;
                        else if (hb.Name == "hdrKvn") marker = 2;
                        else nextKey = "__before_exam";
                        var (ok, info, _, code) = await DocApi.SendToExams(rec, marker == 1 ? "__before_exam" : marker == 2 ? "__send_to_exams" : nextKey, false);
                        if (!ok)
                        {
                            // Buttons are re-enabled only on failure. On success the redraw
                            // replaces them.
                            foreach (var x in host.GetSelfAndAllDescendants()) if (x is Button bb) bb.IsEnabled = true;
                            // The server's info text is preferred. A 409 is shown as a warning and
                            // any other failure as an error.
                            MessageBox.Show(info != "" ? info : "ვერ გაიგზავნა გასინჯვაში", "გასინჯვა", MessageBoxButton.OK, code == 409 ? MessageBoxImage.Warning : MessageBoxImage.Error);
                            return;
                        }
                        // On success the record is fetched again and the strip is redrawn to its
                        // new state.
                        _vfExamRecheck?.Invoke();
                    };
                }
            };
            // First draw starts right away; the method does not wait for it to finish.
            _vfExamRecheck();
        }

        // ჩაწოდებული JSON-იდან DocFormData
        private async Task<DocFormData?> VfDocFromJson(JsonElement rec, long patUid, string patName, string stamp)
        {
            // Fills the document from flat record keys, with vitals read from the v_-prefixed
            // fields. A blank clinic name falls back to a fixed literal.
            var dd = new DocFormData
            {
                Kind = VfTplType,
                ClinicName = string.IsNullOrWhiteSpace(GalveLix.Auth.ClinicName) ? "valmeRex" : GalveLix.Auth.ClinicName,
                DoctorName = Ui.CleanName(GalveLix.Auth.FullName),
                CaseType = DocApi.JS(rec, "case_type"),
                Date = VfDocDate(DocApi.JS(rec, "signed_at"), DocApi.JS(rec, "created_at")),
                Complaints = DocApi.JS(rec, "complaints"), Anamnesis = DocApi.JS(rec, "anamnesis"), Objective = DocApi.JS(rec, "objective"),
                Conclusion = DocApi.JS(rec, "conclusion"), Recommendation = DocApi.JS(rec, "recommendation"),
                Bp = DocApi.JS(rec, "v_bp"), Pulse = DocApi.JS(rec, "v_pulse"), Temp = DocApi.JS(rec, "v_temp"),
                Weight = DocApi.JS(rec, "v_weight"), Height = DocApi.JS(rec, "v_height"), Resp = DocApi.JS(rec, "v_resp"),
                Course = DocApi.JS(rec, "disease_course"), Complication = DocApi.JS(rec, "complication"), Comorbidity = DocApi.JS(rec, "comorbidity"),
                Treatment = DocApi.JS(rec, "treatment_done"), Exams = DocApi.JS(rec, "exams_done"), Outcome = DocApi.JS(rec, "outcome"),
                Signed = DocApi.JS(rec, "status") == "signed", DocStamp = stamp, PatientUid = patUid,
            };
            string addendum = DocApi.JS(rec, "addendum").Trim();
            // The addendum is appended to Recommendation under a label. Trim stops an empty
            // recommendation from leaving leading blank lines.
            if (addendum != "") dd.Recommendation = (dd.Recommendation.TrimEnd() + "\n\nდამატება: " + addendum).Trim();
            // is_primary counts as true only when its text, lowercased, is "true".
            if (rec.TryGetProperty("dx", out var dxEl) && dxEl.ValueKind == JsonValueKind.Array)
                foreach (var x in dxEl.EnumerateArray()) dd.Dx.Add((DocApi.JS(x, "icd10_code"), DocApi.JS(x, "icd10_name"), DocApi.JS(x, "is_primary").ToLowerInvariant() == "true"));
            // Prescriptions with a blank medication are dropped; the other fields are trimmed.
            if (rec.TryGetProperty("rx", out var rxEl) && rxEl.ValueKind == JsonValueKind.Array)
                foreach (var x in rxEl.EnumerateArray())
                    if (DocApi.JS(x, "medication").Trim() != "")
                        dd.Rx.Add((DocApi.JS(x, "medication").Trim(), DocApi.JS(x, "dose").Trim(), DocApi.JS(x, "frequency").Trim(), DocApi.JS(x, "duration").Trim()));
            // პაციენტი
            if (patUid > 0)
            {
                // Reads the first persons row for this user_id. The columns are read below by
                // index 0 to 4, in the order of this SELECT.
                var rows = await SafeRows("SELECT full_name, pid, dob, gender, phone FROM persons WHERE user_id=@u LIMIT 1", ("@u", patUid));
                if (rows.Count > 0)
                {
                    dd.PatientName = Ui.CleanName(GalveLix.Db.S(rows[0][0])); dd.Pid = Ui.CleanPid(GalveLix.Db.S(rows[0][1]));
                    dd.Dob = Ui.CleanDate(GalveLix.Db.S(rows[0][2])); dd.Gender = Ui.GenderLabel(GalveLix.Db.S(rows[0][3])); dd.Phone = GalveLix.Db.S(rows[0][4]).Trim();
                }
                // Allergies and blood group come from the medcard. Group and rh are joined with a
                // space and trimmed, so a missing part leaves no stray space.
                var (mStatus, mj) = await DocApi.GetMedcard(patUid);
                if (mStatus == 200 && mj is not null) { var m = mj.Value;
                    if (m.ValueKind == JsonValueKind.Object) {
                    dd.Allergies = DocApi.JS(m, "allergies"); dd.BloodGroup = (DocApi.JS(m, "blood_group") + " " + DocApi.JS(m, "rh")).Trim(); } }
            }
            // Falls back to the passed name when the database gave none or the uid was not
            // positive.
            if (dd.PatientName == "") dd.PatientName = Ui.CleanName(patName);
            // The current user's signature image is fetched on every build.
            dd.DoctorSignaturePng = await DocApi.MySignature();
            return dd;
        }

        /// <summary>
        /// Walks up from o and returns true when it reaches container, including when o is
        /// container itself. Visual and Visual3D nodes go up the visual tree, other nodes up the
        /// logical tree. Reaching the root without a match returns false.
        /// </summary>
        private static bool VfIsInside(DependencyObject? o, DependencyObject container) { while (o != null) { if (o == container) return true; o = (o is Visual || o is System.Windows.Media.Media3D.Visual3D) ? VisualTreeHelper.GetParent(o) : LogicalTreeHelper.GetParent(o); } return false; }

        /// <summary>
        /// Uses signedAt when present, otherwise createdAt, and turns "YYYY-MM-DD…" into
        /// "DD.MM.YYYY". A value shorter than 10 characters or without '-' at index 4 gives today's
        /// local date instead.
        /// </summary>
        private static string VfDocDate(string signedAt, string createdAt)
        {
            string d = (signedAt != "" ? signedAt : createdAt).Trim();
            if (d.Length < 10 || d[4] != '-') return DateTime.Now.ToString("dd.MM.yyyy");
            return d.Substring(8, 2) + "." + d.Substring(5, 2) + "." + d.Substring(0, 4);
        }

        // ჩანაწერის ბეჭდვა
        private async void VfPrintRecord(long recordId, long patUid, string patName)
        {
            var (status, j) = await DocApi.GetRecord(recordId);
            // A 404 gets its own message; any other failure, or a missing "record", gets a general
            // load message.
            if (status != 200 || j is null || !j.Value.TryGetProperty("record", out var rec))
            { MessageBox.Show(status == 404 ? "ჩანაწერი ვერ მოიძებნა (ან სხვა ექიმისაა)." : "ჩანაწერი ვერ ჩაიტვირთა.", "ბეჭდვა", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            // dx/rx ჩაისმება rec-ში
            var raw = System.Text.Json.Nodes.JsonNode.Parse(rec.GetRawText())!.AsObject();
            // When dx or rx is absent from the response, the record object is left as it is for
            // that key.
            if (j.Value.TryGetProperty("dx", out var dxEl)) raw["dx"] = System.Text.Json.Nodes.JsonNode.Parse(dxEl.GetRawText());
            if (j.Value.TryGetProperty("rx", out var rxEl)) raw["rx"] = System.Text.Json.Nodes.JsonNode.Parse(rxEl.GetRawText());
            using var doc = JsonDocument.Parse(raw.ToJsonString());
            // An edit_count above zero adds the number of edits and edited_at to the stamp.
            int ec = (int)DocApi.JN(rec, "edit_count");
            string stamp = "ჩანაწერი №" + recordId + (ec > 0 ? " · ჩასწორებული (" + ec + "-ჯერ), ბოლოს " + DocApi.JS(rec, "edited_at") : "");
            // Uses the record's own patient_uid when no positive uid was passed.
            var dd = await VfDocFromJson(doc.RootElement, patUid > 0 ? patUid : DocApi.JN(rec, "patient_uid"), patName, stamp);
            // VfDocFromJson, as written above, always returns a value, so the null-forgiving
            // operator holds.
            DocForms.Show(this, dd!);
        }

        // ჩასწორების ისტორია: მიმდინარე ვერსია + ყველა წინა (ძველი ვერსია იბეჭდება მის დროინდელ მდგომარეობაში)
        private async void VfShowHistory(long recordId, long patUid, string patName)
        {
            // The response must be an array of earlier versions; anything else shows a warning and
            // no window.
            var (st, j) = await DocApi.RecordVersions(recordId);
            if (st != 200 || j is null || j.Value.ValueKind != JsonValueKind.Array)
            { MessageBox.Show(st == 404 ? "ისტორია ხელმისაწვდომი არ არის — სერვერი ჯერ არ განახლებულა ან ჩანაწერი სხვა ექიმისაა." : "ისტორია ვერ ჩაიტვირთა.", "ისტორია", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            var dlg = new Window { Title = "ჩასწორების ისტორია — " + Ui.CleanName(patName), Width = 620, Height = 520, Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Ui.BG, FontFamily = Ui.F_SANS };
            var dp = new DockPanel { Margin = new Thickness(18) };
            var head = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
            head.Children.Add(new TextBlock { Text = "ვიზიტის ჩანაწერი №" + recordId, FontFamily = Ui.F_DISP, FontSize = 18, FontWeight = FontWeights.Bold, Foreground = Ui.INK });
            // An empty array means the record was never edited and only the current version
            // exists.
            head.Children.Add(new TextBlock { Text = j.Value.GetArrayLength() == 0 ? "ჩანაწერი ჯერ არ ჩასწორებულა — არსებობს მხოლოდ მიმდინარე ვერსია." : "ყოველი ჩასწორებისას ძველი შიგთავსი აქ ინახება. „ნახვა / ბეჭდვა“ ხსნის იმ მომენტის ფურცელს.",
                FontSize = 12.5, Foreground = Ui.INK2, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
            DockPanel.SetDock(head, Dock.Top); dp.Children.Add(head);
            var list = new StackPanel();
            // The current-version row goes through VfPrintRecord, so it fetches the live record
            // again.
            list.Children.Add(DocRow("მიმდინარე ვერსია", "ის, რაც ახლა ჩანაწერშია.", Ui.OKSOFT, Ui.OK, "ბოლო", () => VfPrintRecord(recordId, patUid, patName)));
            int total = j.Value.GetArrayLength();
            int idx = 0;
            foreach (var v in j.Value.EnumerateArray())
            {
                // With 3 earlier versions, the first element is numbered 3 and the last is
                // numbered 1, shown as the original. idx also advances for skipped entries, so
                // numbers keep matching array positions.
                int no = total - idx++;           // ყველაზე ახალი წინა ვერსია პირველი
                string at = DocApi.JS(v, "at"), by = Ui.CleanName(DocApi.JS(v, "by"));
                if (!v.TryGetProperty("snapshot", out var snap) || snap.ValueKind != JsonValueKind.Object) continue;
                // Clone gives the click closure an element that does not depend on the response
                // document staying alive.
                var snapCopy = snap.Clone();
                // The conclusion preview is cut to 110 characters with an ellipsis added.
                string sumLine = DocApi.JS(snap, "conclusion").Trim(); if (sumLine.Length > 110) sumLine = sumLine.Substring(0, 110) + "…";
                // The editor name is omitted when it is blank or "—"; the preview line is added
                // only when non-empty.
                string caption = "ჩაასწორა " + at + (by != "" && by != "—" ? " · " + by : "") + (sumLine != "" ? "\nდასკვნა: " + sumLine : "");
                list.Children.Add(DocRow(no == 1 ? "თავდაპირველი ვერსია" : "ვერსია " + no, caption, Ui.SURF2, Ui.INK2, "ჩასწორებამდე", async () =>
                {
                    // The snapshot is passed as the record itself, so diagnoses and prescriptions
                    // appear only if the snapshot holds dx and rx arrays.
                    var pdd = await VfDocFromJson(snapCopy, patUid, patName, "ჩანაწერი №" + recordId + " · ძველი ვერსია " + no + " (ჩასწორებამდე, " + at + ")");
                    DocForms.Show(dlg, pdd!);   // owner = ეს ისტორიის ფანჯარა
                }));
            }
            dp.Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            // Modal; the method finishes only when the history window is closed.
            dlg.Content = dp; dlg.ShowDialog();
        }
    }
}
