/*
 * Keeps the visit record in step with the server and a local draft, and signs it. Edits call
 * VfMarkDirty, which bumps the _vfGen counter, sets _vfDirty and starts the local-draft timer;
 * SaveAll then picks an addendum-only PUT for signed records, a local draft only while a signed
 * record is being edited, or a full VfPut. VfPut snapshots _vfGen before the request and clears
 * the dirty flag and draft only if the counter is unchanged afterwards, so edits typed during the
 * request stay pending. _vfSaving serializes saves: SaveAll and SignDone poll it every 100 ms
 * before going on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace brariNia
{
    public partial class DocMainWindow
    {
        // ===================== ვიზიტის ჩანაწერი: ავტოშენახვა, ლოკალური მონახაზი, ხელმოწერა =====================

        int _vfGen;                                                // ცვლილებების მთვლელი: შენახვისას ახალი ცვლილება არ უნდა დაიკარგოს

        /// <summary>ცვლილება მოხდა: ავტოშენახვა (3 წმ) და ლოკალური მონახაზი (0.5 წმ) ამას ელოდება.</summary>
        private void VfMarkDirty()
        {
            // Signed records and records without an id never become dirty.
            if (_vfSigned || _vfRecordId <= 0) return;
            _vfDirty = true;
            _vfGen++;
            VfSaveInd(_vfEditingSigned ? "შეუნახავი ჩასწორებები" : "შეუნახავია…", Ui.WARNSOFT, Ui.WARN);
            // The timer is started only when idle, so a burst of edits does not restart it.
            if (_vfLocalTimer != null && !_vfLocalTimer.IsEnabled) _vfLocalTimer.Start();
        }

        /// <summary>სათაურის „შენახულია“ ნიშანი.</summary>
        private void VfSaveInd(string text, Brush bg, Brush fg)
        {
            if (_vfSaveInd == null) return;
            _vfSaveInd.Text = text;
            _vfSaveInd.Foreground = fg;
            // Empty text makes the pill transparent.
            if (_vfSavePill != null) _vfSavePill.Background = text == "" ? Brushes.Transparent : bg;
        }

        /// <summary>მიმდინარე შევსება ლოკალურ მონახაზში (სინათლის/პროგრამის გათიშვისას აღდგება).</summary>
        private void MarkLocalDirty()
        {
            // Without a record, on a signed record, or when the complaints box is absent, nothing
            // is written.
            if (_vfRecordId <= 0 || _vfSigned || _fComplaints == null) return;
            // The local body form stores diagnoses under "dx"; LocalDraft.Save skips content
            // identical to its last write.
            LocalDraft.Save(_vfRecordId, _vfPatientUid, VfRecordBody(true).body);
        }

        /// <summary>ჩანაწერის შენახვა სერვერზე (PUT). ხელმოწერილზე — მხოლოდ დანამატი;
        /// ხელმოწერილის ჩასწორებისას — მხოლოდ ლოკალურად (სერვერზე „ცვლილებების შენახვა“ აგზავნის).</summary>
        private async Task SaveAll()
        {
            // The record id is captured so a switch to another record during the awaits can be
            // noticed.
            long rid = _vfRecordId;
            if (rid <= 0) return;
            if (_vfSaving)
            {
                // შენახვა უკვე მიმდინარეობს: ველოდებით და ვინახავთ ხელახლა, მხოლოდ თუ მას შემდეგ რამე შეიცვალა
                while (_vfSaving) await Task.Delay(100);
                // After waiting, a new save runs only if something is still dirty and the editor
                // has not moved to a different non-zero record.
                if (!_vfDirty || (_vfRecordId != rid && _vfRecordId != 0)) return;
            }
            if (_vfSigned) { await VfSaveAddendum(rid); return; }
            if (_vfEditingSigned)
            {
                MarkLocalDirty();
                VfSaveInd("ლოკალურად ინახება — სერვერზე „ცვლილებების შენახვა“ გაგზავნის", Ui.WARNSOFT, Ui.WARN);
                return;
            }
            VfSaveInd("ინახება…", Ui.SURF2, Ui.INK3);
            var (code, _) = await VfPut(rid);
            // If another record was opened during the PUT, the indicator is left alone.
            if (rid != _vfRecordId) return;
            // _vfDirty can be true again when edits came in during the request (VfPut keeps it set
            // then), so the indicator shows unsaved instead of the save time.
            if (code == 200)
                VfSaveInd(_vfDirty ? "შეუნახავია…" : "✓ შენახულია " + DateTime.Now.ToString("HH:mm"), _vfDirty ? Ui.WARNSOFT : Ui.OKSOFT, _vfDirty ? Ui.WARN : Ui.OK);
            else
            {
                // A failed PUT keeps the work in the local draft.
                MarkLocalDirty();
                VfSaveInd(code == 0 ? "კავშირი არ არის — ლოკალურად ინახება" : "ვერ შეინახა (" + code + ") — ლოკალურად ინახება", Ui.WARNSOFT, Ui.WARN);
            }
        }

        /// <summary>
        /// Saves only the addendum text and does nothing when no editable addendum box is found;
        /// _vfSaving is set so other saves wait.
        /// </summary>
        private async Task VfSaveAddendum(long rid)
        {
            var box = VfAddendumBox();
            if (box == null) return;
            _vfSaving = true;
            try
            {
                VfSaveInd("ინახება…", Ui.SURF2, Ui.INK3);
                var (code, j) = await DocApi.PutRecord(rid, new Dictionary<string, object?> { ["addendum"] = box.Text.Trim() });
                if (code == 200) { VfSaveInd("✓ დანამატი შენახულია", Ui.OKSOFT, Ui.OK); return; }
                VfSaveInd("დანამატი ვერ შეინახა", Ui.WARNSOFT, Ui.WARN);
                MessageBox.Show(VfErr(code, j, "დანამატი ვერ შეინახა"), "დანამატი", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally { _vfSaving = false; }
        }

        /// <summary>„ხელმოწერა და დასრულება“: შენახვა → ხელმოწერა → „ჩემი დღე“.
        /// ხელმოწერილის ჩასწორებისას („ცვლილებების შენახვა“): შენახვა (ძველი ვერსია ისტორიაში) და ხელახლა გახსნა.</summary>
        private async Task SignDone(long recordId, long apptId, long visitId, string patientName)
        {
            // Waits for a running save so the final PUT does not overlap it.
            if (recordId <= 0 || _vfSigned) return;
            while (_vfSaving) await Task.Delay(100);
            if (_vfEditingSigned)
            {
                // Both timers are stopped and the draft deleted before the editor is re-rendered
                // for the saved version.
                if (!await VfPutFull(recordId, "ცვლილებები ვერ შეინახა")) return;
                _vfTimer?.Stop(); _vfLocalTimer?.Stop();
                LocalDraft.Clear(recordId, _vfPatientUid);
                _vfDirty = false;
                _vfEditSignedId = 0;
                await RenderEditor(recordId, _vfPatientUid, patientName, apptId, visitId);
                VfSaveInd("✓ ცვლილებები შენახულია — ძველი ვერსია ისტორიაშია", Ui.OKSOFT, Ui.OK);
                return;
            }
            // A missing diagnosis only asks; Yes continues to signing.
            if (_vfDx.Count == 0 && MessageBox.Show("დიაგნოზი (ICD-10) არ არის მითითებული. მაინც მოვაწერო ხელი?", "ხელმოწერა",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            VfSaveInd("ინახება…", Ui.SURF2, Ui.INK3);
            // Signing happens only after a successful full save; VfPutFull has already kept the
            // draft and shown the error.
            if (!await VfPutFull(recordId, "ჩანაწერი ვერ შეინახა — ხელმოწერა არ შესრულდა")) { VfSaveInd("ვერ შეინახა — ლოკალურად ინახება", Ui.WARNSOFT, Ui.WARN); return; }
            var (code, j) = await DocApi.Sign(recordId);
            if (code != 200)
            {
                VfSaveInd("შენახულია, ხელი არ მოეწერა", Ui.WARNSOFT, Ui.WARN);
                MessageBox.Show(VfErr(code, j, "ხელმოწერა ვერ მოხერხდა"), "ხელმოწერა", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // After signing, the draft is removed, the editor closed and the day view opened.
            LocalDraft.Clear(recordId, _vfPatientUid);
            VfClose();
            Navigate("myday");
        }

        // ---------- PUT ----------

        /// <summary>სრული ჩანაწერის PUT; თუ ამასობაში ახალი ცვლილება არ მომხდარა — dirty იხსნება და ლოკალური მონახაზი იშლება;
        /// ახალ დანიშნულების სტრიქონებს სერვერის id ენიჭება (პასუხის rx[] იმავე რიგით).</summary>
        private async Task<(int code, JsonElement? j)> VfPut(long rid)
        {
            // Generation and patient id are snapshotted, and the body built, before the await, so
            // the request carries the state of this moment.
            int gen = _vfGen;
            long puid = _vfPatientUid;
            var (body, rxBoxes) = VfRecordBody(false);
            _vfSaving = true;
            try
            {
                var (code, j) = await DocApi.PutRecord(rid, body);
                // Example: gen is 7 at start, the user types during the request so _vfGen becomes
                // 8; the flag stays set and the draft is kept.
                if (code == 200 && gen == _vfGen) { _vfDirty = false; LocalDraft.Clear(rid, puid); }
                if (code == 200 && rid == _vfRecordId)
                {
                    // Ids are applied only when the response rx count equals the sent lines;
                    // element i pairs with box i, and elements with no positive id leave the
                    // mapping as it was.
                    if (j is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty("rx", out var rx) && rx.ValueKind == JsonValueKind.Array && rx.GetArrayLength() == rxBoxes.Count)
                    {
                        int i = 0;
                        foreach (var x in rx.EnumerateArray())
                        {
                            long id = DocApi.JN(x, "id");
                            if (id > 0) _vfRxId[rxBoxes[i]] = id;
                            i++;
                        }
                    }
                }
                return (code, j);
            }
            finally { _vfSaving = false; }
        }

        /// <summary>
        /// Runs VfPut; on failure it writes the local draft and shows the server error, returning
        /// whether the PUT succeeded.
        /// </summary>
        private async Task<bool> VfPutFull(long rid, string what)
        {
            var (code, j) = await VfPut(rid);
            if (code == 200) return true;
            MarkLocalDirty();
            MessageBox.Show(VfErr(code, j, what), "ჩანაწერი", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        /// <summary>ყველა ველი, რასაც RenderEditor არედაქტირებს. local=true — ლოკალური მონახაზის ფორმა (dx),
        /// სხვაგვარად PutRecord-ის სხეული (diagnoses). rxBoxes — გაგზავნილი rx სტრიქონების მედიკამენტის ველები, იმავე რიგით.</summary>
        private (Dictionary<string, object?> body, List<TextBox> rxBoxes) VfRecordBody(bool local)
        {
            // A null box counts as empty text.
            static string T(TextBox? b) => (b?.Text ?? "").Trim();
            var body = new Dictionary<string, object?>
            {
                ["complaints"] = T(_fComplaints), ["anamnesis"] = T(_fAnamnesis), ["objective"] = T(_fObjective),
                ["conclusion"] = T(_fConclusion), ["recommendation"] = T(_fRecommendation),
                ["caseType"] = _vfCaseType,
                ["bp"] = T(_fBp), ["pulse"] = T(_fPulse), ["temp"] = T(_fTemp),
                ["weight"] = T(_fWeight), ["height"] = T(_fHeight), ["resp"] = T(_fResp),
                ["diseaseCourse"] = T(_fCourse), ["complication"] = T(_fComplication), ["comorbidity"] = T(_fComorbidity),
                ["treatmentDone"] = T(_fTreatment), ["examsDone"] = T(_fExams), ["outcome"] = T(_fOutcome),
            };
            // The diagnosis key differs between the draft ("dx") and the PUT body ("diagnoses").
            body[local ? "dx" : "diagnoses"] = _vfDx.Select(d => new { code = d.Item1, name = d.Item2, primary = d.Item3 }).ToList();
            var rx = new List<object>();
            var boxes = new List<TextBox>();
            if (_vfRxList != null)
                foreach (var child in _vfRxList.Children)
                {
                    // Only Border children whose Grid Tag holds the four cell TextBoxes are rx
                    // rows; anything else is skipped.
                    if (child is not Border { Child: Grid g } || g.Tag is not ValueTuple<TextBox, TextBox, TextBox, TextBox> t) continue;
                    var (m, dz, fr, du) = t;
                    string qty = _vfRxQty.TryGetValue(m, out var qb) ? T(qb) : "";
                    // Fully blank rows (four cells and quantity) are neither sent nor added to
                    // boxes, which keeps boxes aligned index by index with rx.
                    if (T(m) == "" && T(dz) == "" && T(fr) == "" && T(du) == "" && qty == "") continue;
                    // A line without a server id is sent with id 0.
                    rx.Add(new
                    {
                        medication = T(m), dose = T(dz), frequency = T(fr), duration = T(du),
                        productId = _vfRxPid.TryGetValue(m, out var pid) ? pid : 0L,
                        qty,
                        id = _vfRxId.TryGetValue(m, out var xid) ? xid : 0L,
                        schedule = _vfRxSched.TryGetValue(m, out var sc) ? sc : "",
                    });
                    boxes.Add(m);
                }
            body["rx"] = rx;
            return (body, boxes);
        }

        /// <summary>ხელმოწერილი ჩანაწერის დანამატის ველი (ფორმაში ვიტალების გვერდით, ერთადერთი რედაქტირებადი ჩარჩოიანი ველი).</summary>
        private TextBox? VfAddendumBox() =>
            (vitals?.Parent as Panel)?.Children.OfType<Border>().Select(b => b.Child).OfType<TextBox>()
                .FirstOrDefault(t => !t.IsReadOnly && t.AcceptsReturn);

        /// <summary>
        /// Code 0 means no connection; otherwise the server's error text is appended, or the code.
        /// Example: code 500 with no error text gives "what (500)."
        /// </summary>
        private static string VfErr(int code, JsonElement? j, string what)
        {
            if (code == 0) return what + " — სერვერთან კავშირი ვერ დამყარდა.";
            string e = j is { ValueKind: JsonValueKind.Object } o ? DocApi.JS(o, "error") : "";
            return what + (e != "" ? ": " + e : " (" + code + ").");
        }
    }
}
