using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace brariNia
{
    public partial class DocMainWindow
    {
        // ===================== ოფიციალური დოკუმენტები ჩანაწერიდან + EHR =====================
        private bool _vfDocBusy;

        /// <summary>დოკუმენტის ღილაკი „ოფიციალური დოკუმენტების“ ზოლში.</summary>
        private UIElement VfDocChip(int glyph, string title, string sub, Action click)
        {
            var ic = Ui.Fa(glyph, 15, Ui.ACC);
            ic.VerticalAlignment = VerticalAlignment.Center; ic.Margin = new Thickness(0, 0, 10, 0);
            var tx = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            tx.Children.Add(new TextBlock { Text = title, FontSize = 12.5, FontWeight = FontWeights.Medium, Foreground = Ui.INK });
            // Without a subtitle the chip holds one line, and MinHeight keeps it level with
            // two-line chips.
            if (sub != "") tx.Children.Add(new TextBlock { Text = sub, FontSize = 10.5, Foreground = Ui.INK3, Margin = new Thickness(0, 1, 0, 0) });
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            sp.Children.Add(ic); sp.Children.Add(tx);
            var b = new Border
            {
                Background = Ui.SURF, BorderBrush = Ui.LINE2, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 8, 14, 8), Margin = new Thickness(0, 0, 8, 8), MinHeight = 46, Cursor = Cursors.Hand, Child = sp,
            };
            b.MouseEnter += (_, _) => { b.Background = Ui.ACCSOFT; b.BorderBrush = Ui.ACCBORDER; };
            b.MouseLeave += (_, _) => { b.Background = Ui.SURF; b.BorderBrush = Ui.LINE2; };
            // Handled stops the bubbling mouse-up from also reaching clickable parents.
            b.MouseLeftButtonUp += (_, e) => { e.Handled = true; click(); };
            return b;
        }

        // ორმაგი დაწკაპუნება ერთსა და იმავე დოკუმენტს ორჯერ არ ხსნის
        private async Task VfDocGuard(Func<Task> job)
        {
            // One flag covers every document chip. While any document job runs, including the time
            // its modal dialogs are open, clicks on any chip are ignored. The finally block clears
            // the flag even when the job throws.
            if (_vfDocBusy) return;
            _vfDocBusy = true;
            try { await job(); }
            finally { _vfDocBusy = false; }
        }

        /// <summary>ვიზიტის ფურცელი IV-200-5/ა: დღევანდელი ფორმა, ან ახალი — ამ ჩანაწერის გრაფებით.</summary>
        private Task OpenVizitis() => VfDocGuard(() => VfRecordForm("iv200_5", "პაციენტის გასინჯვის ფურცელი (IV-200-5/ა)", "გასინჯვა", true, false));

        /// <summary>ცნობა IV-100/ა — AI-ით ან ჩემი ჩანაწერით შევსებული ახალი ფორმა.</summary>
        private Task OpenCert() => VfDocGuard(async () =>
        {
            const string title = "ცნობა ჯანმრთელობის მდგომარეობის შესახებ (IV-100/ა)";
            string? how = Ui.AskChoice(this, "ცნობა IV-100/ა", "როგორ შევავსოთ ცნობა ჯანმრთელობის მდგომარეობის შესახებ?",
                (0xF0D0, "AI-ით", "AI შეავსებს პაციენტის ჩანაწერებიდან — შემდეგ გადახედავთ და შეინახავთ", "ai"),
                (0xF15C, "ჩემი ჩანაწერით", "ამ ვიზიტის გრაფები (ჩივილები, დიაგნოზი, დანიშნულება…) გადავა ცნობაში", "record"));
            // null means the choice dialog was dismissed. No form is created.
            if (how == null) return;
            // reuseToday is false, so every certificate becomes a new form.
            await VfRecordForm("iv100", title, "ცნობა", false, how == "ai");
        });

        /// <summary>ცნობა IV-100/ა ჩანაწერიდან — ნახვა/ბეჭდვა, ფორმის შენახვის გარეშე.</summary>
        private Task QuickPrint() => VfDocGuard(async () =>
        {
            var d = await VfDocNow("cert");
            if (d != null) DocForms.Show(this, d);
        });

        private Task OpenRxSheet() => VfDocGuard(() => VfRxSheet(VfRxLinesNow().Count == 0));

        /// <summary>"s8" — ინფორმირებული თანხმობა IV-200-8/ა; "pii" — პერსონალური მონაცემების დამუშავება.</summary>
        private Task OpenConsent(string kind) => VfDocGuard(() => VfConsent(kind == "pii" ? "consent_data" : "consent_med"));

        private Task OpenEhrConsent() => VfDocGuard(() => VfConsent("consent_ehr"));

        /// <summary>დანიშნულების ფურცელი: პაციენტი, დიაგნოზი, სტრიქონები (გაგზავნილზე N'…), რეკომენდაცია, ექიმის ხელმოწერა.</summary>
        private async Task VfRxSheet(bool empty)
        {
            // The list is read again here because lines may have changed since the caller checked.
            // Any answer but Yes cancels.
            if ((empty || VfRxLinesNow().Count == 0)
                && MessageBox.Show("დანიშნულებაში მედიკამენტი არ არის. გავხსნა ფურცელი მხოლოდ რეკომენდაციით?", "დანიშნულების ფურცელი",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            var d = await VfDocNow("rx");
            if (d != null) DocForms.Show(this, d);
        }

        /// <summary>თანხმობის ფურცელი პაციენტის ხელმოწერით (პადი ან მაუსი; გაუქმება — ხელმოწერის ხაზი რჩება).</summary>
        private async Task VfConsent(string kind)
        {
            var d = await VfDocNow(kind);
            if (d == null) return;
            // IV-200-8/ა-ს „პროცედურა / მომსახურება“ — ჩატარებული მკურნალობა (არა ობიექტური მონაცემები)
            d.Objective = kind == "consent_med" ? (_fTreatment?.Text ?? "").Trim() : "";
            // Falls back to a generic label when the patient name is blank.
            var pad = new SignaturePad(d.PatientName.Trim() != "" ? d.PatientName : "პაციენტი") { Owner = this };
            // If the pad is cancelled or returns an empty image, SignaturePng is left unset. The
            // sheet still opens, with a blank signature line.
            if (pad.ShowDialog() == true && pad.Png is { Length: > 0 } png) d.SignaturePng = png;
            DocForms.Show(this, d);
        }

        /// <summary>ფორმა პაციენტზე (DocApi.Forms/CreateForm/PutForm) და FormEditorWindow. ახალი ფორმის გრაფები —
        ///  AI-დან (AiFillForm) ან ამ ჩანაწერიდან (DocForms.FromData-ის გასაღებები).</summary>
        private async Task VfRecordForm(string formType, string title, string category, bool reuseToday, bool ai)
        {
            // Forms belong to a patient, so nothing is created without a patient id.
            if (_vfPatientUid <= 0) { MessageBox.Show("პაციენტი უცნობია — ფორმა ვერ შეიქმნება.", title, MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            long id = 0;
            if (reuseToday)
            {
                var (fc, fj) = await DocApi.Forms(_vfPatientUid);
                string today = DateTime.Now.ToString("yyyy-MM-dd");
                // The form counts as today's when its "created" string begins with the local
                // yyyy-MM-dd date. FirstOrDefault returns 0 when nothing matches.
                if (fc == 200 && fj is { } fb && fb.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array)
                    id = rows.EnumerateArray().Where(r => DocApi.JS(r, "formType") == formType && DocApi.JS(r, "created").StartsWith(today))
                             .Select(r => DocApi.JN(r, "id")).FirstOrDefault();
            }
            // Reached when reuse is off, when no form of this type was created today, or when the
            // list call failed. Each of these creates a fresh form.
            if (id <= 0)
            {
                var (cc, cj) = await DocApi.CreateForm(new { patientUid = _vfPatientUid, formType, title, category });
                // id stays 0 unless the status is 200 and the body is a JSON object.
                id = cc == 200 && cj is { ValueKind: JsonValueKind.Object } cb ? DocApi.JN(cb, "id") : 0;
                if (id <= 0) { MessageBox.Show(cc == 0 ? "სერვერთან კავშირი ვერ დამყარდა." : "ფორმა ვერ შეიქმნა (" + cc + ").", title, MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                Dictionary<string, string>? data = null;
                if (ai)
                {
                    var (ac, aj) = await DocApi.AiFillForm(id);
                    data = VfFormFields(aj);
                    // An AI failure or an empty AI result never leaves the form blank. The record
                    // fields are used instead, and the user is told.
                    if (ac != 200 || data.Count == 0)
                    {
                        data = null;
                        MessageBox.Show("AI-მ ფორმა ვერ შეავსო" + (ac == 0 ? " (კავშირი ვერ დამყარდა)" : "") + " — გრაფები ამ ჩანაწერიდან შეივსო.", title, MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                // Fills the data from the record when AI wasn't chosen or its result was
                // discarded.
                data ??= VfFormDataNow();
                var (pc, _) = await DocApi.PutForm(id, new { data });
                // A failed PutForm doesn't abort. The editor still opens on the created form so
                // the fields can be filled by hand.
                if (pc != 200) MessageBox.Show("ფორმა შეიქმნა, მაგრამ გრაფები ვერ ჩაიწერა — შეავსეთ ფანჯარაში.", title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            var meta = await VfCardMeta(_vfPatientUid);
            // A reused form opens with its stored data as is. Only a newly created form gets
            // prefilled.
            var w = new FormEditorWindow(id, _vfPatientUid, _vfPatName, formType, title, category, meta, null) { Owner = this };
            w.ShowDialog();
        }

        /// <summary>AI-ს პასუხის გრაფები: "fields" ან "data" ობიექტის არაცარიელი სტრიქონები.</summary>
        private static Dictionary<string, string> VfFormFields(JsonElement? j)
        {
            var d = new Dictionary<string, string>();
            // Null or non-object input returns an empty dictionary, which VfRecordForm treats as
            // an AI failure.
            if (j is not { ValueKind: JsonValueKind.Object } b) return d;
            // "fields" is tried first. "data" is read only when "fields" yields no usable entry.
            foreach (var k in new[] { "fields", "data" })
            {
                if (!b.TryGetProperty(k, out var o) || o.ValueKind != JsonValueKind.Object) continue;
                foreach (var p in o.EnumerateObject())
                    if (p.Value.ValueKind == JsonValueKind.String && (p.Value.GetString() ?? "").Trim() != "") d[p.Name] = p.Value.GetString()!;
                if (d.Count > 0) break;
            }
            return d;
        }

        /// <summary>ჩანაწერის გრაფები ფორმის გასაღებებით (იგივე, რასაც DocForms.FromData კითხულობს).</summary>
        private Dictionary<string, string> VfFormDataNow()
        {
            string T(TextBox? b) => b?.Text.Trim() ?? "";
            // OrderByDescending on the bool puts the primary diagnosis first and keeps the others
            // in list order. Example: [(B, b, false), (A, a, true)] gives "A — a; B — b". A
            // diagnosis with an empty name gives its code alone.
            string dx = string.Join("; ", _vfDx.OrderByDescending(d => d.Item3).Select(d => d.Item1 + (d.Item2 != "" ? " — " + d.Item2 : "")));
            // "conclusion" puts the diagnoses first. The newline is added only when both the
            // diagnoses and the text are non-empty. "medications" holds one line per editor row.
            return new Dictionary<string, string>
            {
                ["case_type"] = _vfCaseType, ["complaints"] = T(_fComplaints), ["anamnesis"] = T(_fAnamnesis), ["objective"] = T(_fObjective),
                ["conclusion"] = (dx + (dx != "" && T(_fConclusion) != "" ? "\n" : "") + T(_fConclusion)).Trim(),
                ["recommendation"] = T(_fRecommendation),
                ["bp"] = T(_fBp), ["pulse"] = T(_fPulse), ["temp"] = T(_fTemp), ["weight"] = T(_fWeight), ["height"] = T(_fHeight), ["resp"] = T(_fResp),
                ["course"] = T(_fCourse), ["exams"] = T(_fExams), ["treatment"] = T(_fTreatment),
                ["complication"] = T(_fComplication), ["comorbidity"] = T(_fComorbidity), ["outcome"] = T(_fOutcome),
                ["medications"] = string.Join("\n", VfRxLinesNow().Select(l => RxText.WithMohCode(RxText.Line(l.Med, l.Dose, l.Freq, l.Dur), l.Recipe))),
            };
        }

        /// <summary>რედაქტორის დანიშნულების სტრიქონები (ცარიელი მედიკამენტის გარეშე) + გაგზავნილის რეცეპტის №.</summary>
        private List<(string Med, string Dose, string Freq, string Dur, string Qty, string Recipe)> VfRxLinesNow()
        {
            var res = new List<(string, string, string, string, string, string)>();
            if (_vfRxList == null) return res;
            // Only rows shaped as Border → Grid tagged with four TextBoxes count. Other children,
            // and rows with a blank medication, are skipped.
            foreach (var ch in _vfRxList.Children)
                if (ch is Border { Child: Grid { Tag: (TextBox m, TextBox dz, TextBox fr, TextBox du) } } && m.Text.Trim() != "")
                {
                    // The MoH recipe number is looked up through the medication box's id. When no
                    // entry matches, FirstOrDefault yields a default tuple whose Item7 is null,
                    // giving "".
                    string recipe = _vfRxId.TryGetValue(m, out var id) ? _vfRxMoh.FirstOrDefault(x => x.Item1 == id).Item7 ?? "" : "";
                    res.Add((m.Text.Trim(), dz.Text.Trim(), fr.Text.Trim(), du.Text.Trim(), _vfRxQty.TryGetValue(m, out var q) ? q.Text.Trim() : "", recipe));
                }
            return res;
        }

        /// <summary>ჩანაწერი ისე, როგორც GetRecord აბრუნებს (სტატუსი/თარიღები/დანამატი სერვერიდან), რედაქტორის მიმდინარე გრაფებით.</summary>
        private async Task<JsonElement> VfRecordJsonNow()
        {
            // This starts from the server copy so that keys the editor doesn't hold (status,
            // dates) stay in the result. With no saved id, or a failed fetch, the object holds
            // only editor fields.
            var o = new JsonObject();
            if (_vfRecordId > 0)
            {
                var (st, j) = await DocApi.GetRecord(_vfRecordId);
                if (st == 200 && j is { } b && b.TryGetProperty("record", out var rec) && rec.ValueKind == JsonValueKind.Object)
                    o = JsonNode.Parse(rec.GetRawText())!.AsObject();
            }
            // A null box leaves the server value in place. Text is kept untrimmed here, unlike
            // VfFormDataNow.
            void Put(string k, TextBox? box) { if (box != null) o[k] = box.Text; }
            Put("complaints", _fComplaints); Put("anamnesis", _fAnamnesis); Put("objective", _fObjective);
            Put("conclusion", _fConclusion); Put("recommendation", _fRecommendation);
            // These keys follow the GetRecord record shape (v_*, disease_course, treatment_done).
            // They differ from the form keys in VfFormDataNow.
            Put("v_bp", _fBp); Put("v_pulse", _fPulse); Put("v_temp", _fTemp); Put("v_weight", _fWeight); Put("v_height", _fHeight); Put("v_resp", _fResp);
            Put("disease_course", _fCourse); Put("complication", _fComplication); Put("comorbidity", _fComorbidity);
            Put("treatment_done", _fTreatment); Put("exams_done", _fExams); Put("outcome", _fOutcome);
            o["case_type"] = _vfCaseType;
            var dx = new JsonArray();
            foreach (var (code, name, primary) in _vfDx) dx.Add(new JsonObject { ["icd10_code"] = code, ["icd10_name"] = name, ["is_primary"] = primary });
            o["dx"] = dx;
            var rx = new JsonArray();
            foreach (var l in VfRxLinesNow())
                rx.Add(new JsonObject { ["medication"] = l.Med, ["dose"] = l.Dose, ["frequency"] = l.Freq, ["duration"] = l.Dur, ["qty"] = l.Qty, ["moh_recipe_no"] = l.Recipe });
            o["rx"] = rx;
            // The JsonDocument is disposed when the method returns, so the root must be cloned. An
            // element of a disposed document can't be read.
            using var doc = JsonDocument.Parse(o.ToJsonString());
            return doc.RootElement.Clone();
        }

        /// <summary>დოკუმენტი (DocForms-ის kind) მიმდინარე ჩანაწერიდან: VfDocFromJson + მისამართი + სტრიქონები MoH კოდით.</summary>
        private async Task<DocFormData?> VfDocNow(string kind)
        {
            var rec = await VfRecordJsonNow();
            // The record label is added only when the record has a server id.
            var d = await VfDocFromJson(rec, _vfPatientUid, _vfPatName, _vfRecordId > 0 ? "ჩანაწერი №" + _vfRecordId : "");
            if (d == null) return null;
            d.Kind = kind;
            // Rx is rebuilt from the editor so unsaved lines also print. Each medication name
            // carries its MoH code.
            d.Rx.Clear();
            foreach (var l in VfRxLinesNow()) d.Rx.Add((RxText.WithMohCode(l.Med, l.Recipe), l.Dose, l.Freq, l.Dur));
            // Address comes from a separate card fetch. A null address becomes "".
            if (_vfPatientUid > 0) d.PatientAddress = (await VfCardMeta(_vfPatientUid)).Address ?? "";
            return d;
        }

        /// <summary>EHR ბარათზე არჩეული მოქმედება: გაგზავნა (SubmitEhr), კავშირის შემოწმება (EhrTest), თანხმობა.</summary>
        private async Task RunEhrAction(Task<string?> card)
        {
            string? act = await card;
            long rid = _vfRecordId;
            if (act == "consent") { await OpenEhrConsent(); return; }
            if (act == "test")
            {
                var (c, j) = await DocApi.EhrTest();
                // Success needs status 200 and an "ok" field that reads "true" in any letter case.
                bool ok = c == 200 && j is { ValueKind: JsonValueKind.Object } b && DocApi.JS(b, "ok").ToLowerInvariant() == "true";
                string msg = j is { ValueKind: JsonValueKind.Object } b2 ? DocApi.JS(b2, ok ? "message" : "error") : "";
                MessageBox.Show(ok ? "✓ EHR სისტემასთან კავშირი გამართულია." + (msg != "" ? "\n" + msg : "")
                                   : c == 0 ? "სერვერთან კავშირი ვერ დამყარდა." : "EHR კავშირი ვერ შემოწმდა: " + (msg != "" ? msg : "შეცდომა " + c),
                    "EHR", MessageBoxButton.OK, ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
                return;
            }
            // Submitting needs a saved record. An unknown action, or a record with no id, returns
            // silently.
            if (act != "submit" || rid <= 0) return;
            var (code, r) = await DocApi.SubmitEhr(rid);
            string status = r is { ValueKind: JsonValueKind.Object } rb ? DocApi.JS(rb, "status") : "";
            string err = r is { ValueKind: JsonValueKind.Object } rb2 ? DocApi.JS(rb2, "error") : "";
            // The reply is stored only on status 200 and only if the editor still shows the record
            // that was sent. rid was captured before SubmitEhr was awaited, so switching records
            // meanwhile leaves the new record untouched.
            if (code == 200 && rid == _vfRecordId) { _vfEhrStatus = status; _vfEhrError = err; }
            // Status 200 alone isn't success. A status of "error" or any error text counts as a
            // rejection.
            bool sent = code == 200 && status != "error" && err == "";
            MessageBox.Show(sent ? "✓ ჩანაწერი გაიგზავნა EHR-ში" + (status != "" ? " (" + EhrCard.StatusText(status) + ")" : "") + "."
                                 : code == 0 ? "სერვერთან კავშირი ვერ დამყარდა — ჩანაწერი არ გაიგზავნა." : "EHR-მა ჩანაწერი არ მიიღო: " + (err != "" ? err : "შეცდომა " + code),
                "EHR", MessageBoxButton.OK, sent ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
    }
}
