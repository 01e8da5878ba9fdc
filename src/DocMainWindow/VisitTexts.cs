/*
 * Loads, shows and converts the text fields of legacy visits in the doctor's main window.
 * ShowLegacyVisit and ShowExamSheet read the visit row, then load field texts through
 * LoadVisitTextsIso and diagnoses and prescriptions through LoadVisitDxRx at the same time, and
 * hand everything to ShowVisitWindow together with a callback into VfEditLegacyVisit. That method
 * either reopens this doctor's newest record for the visit or creates one through DocApi and fills
 * its sections from the loaded texts and diagnoses. The template helpers read and write the record
 * editor's text boxes and the _vfDx list, and they refuse to write once _vfSigned is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using GalveLix;

namespace brariNia;

public partial class DocMainWindow : Window
{
      // ── ძველი (eTicket) ვიზიტის ჩასწორება ───
      private async Task VfEditLegacyVisit(long visitId, long patUid, string patName,
            List<VisitText> texts, List<object[]> dxs)
      {
            // me is the doctor's uid; when it or visitId is not positive the lookup is skipped, so
            // the user is always offered a new record.
            long me = await EnsureDocUid();
            // A record matches either by visit_id or by appointment_id equal to visitId plus
            // 900000000, so visit 42 also matches appointment 900000042; only this doctor's newest
            // match is used.
            var exist = visitId <= 0 || me <= 0 ? new List<object[]>() : await SafeRows(
                  "SELECT id, COALESCE(status,'') FROM doc_records WHERE (visit_id=@v OR appointment_id=@a) AND doctor_uid=@d "
                  + "ORDER BY created_at DESC LIMIT 1",
                  ("@v", visitId), ("@a", visitId + 900000000L), ("@d", me));
            if (exist.Count > 0)
            {
                  long rid = Ui.ToL(exist[0][0]);
                  // The id of a signed record is stored in _vfEditSignedId before the form opens,
                  // so the form can tell it is editing a signed record.
                  if (Db.S(exist[0][1]) == "signed") _vfEditSignedId = rid;
                  OpenVisitForm(rid, patUid, patName, 0, visitId);
                  return;
            }
            // Any answer other than Yes cancels, and no record is created.
            if (MessageBox.Show("ეს ვიზიტი ძველი სისტემიდანაა (eTicket) — მისი ტექსტი არქივში უცვლელი რჩება.\n\n"
                  + "ჩასწორებისთვის ამ ვიზიტზე შეიქმნება ჩანაწერი, რომელშიც eTicket-ის ტექსტი და დიაგნოზები გადმოვა; "
                  + "შემდეგ შეგიძლიათ შეასწოროთ, შეინახოთ და დაბეჭდოთ.\n\nგავაგრძელო?",
                  "ვიზიტის ჩასწორება", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                  return;
            // A non-positive visitId is sent as null, so the record is created without a visit
            // link.
            var (c1, jr) = await DocApi.CreateRecord(patUid, null, visitId > 0 ? visitId : null);
            // The id is read only on status 200 with a JSON body; any other result leaves id at 0,
            // and 403 gets its own message below.
            long id = c1 == 200 && jr is JsonElement j1 ? DocApi.JN(j1, "id") : 0;
            if (id <= 0)
            {
                  MessageBox.Show(c1 == 403 ? "ჩანაწერის შექმნა მხოლოდ ექიმს შეუძლია." : "ჩანაწერი ვერ შეიქმნა — შეამოწმეთ კავშირი.",
                        "ვიზიტის ჩასწორება", MessageBoxButton.OK, MessageBoxImage.Warning);
                  return;
            }
            // If the server reports the record as already existing, its content is left alone and
            // only the form opens; the sections are filled only for a newly created record.
            if (!(jr is JsonElement j2 && DocApi.JS(j2, "existing").ToLowerInvariant() == "true"))
            {
                  var sec = new Dictionary<string, List<string>>
                  {
                        ["c"] = new(), ["a"] = new(), ["o"] = new(), ["z"] = new(), ["r"] = new()
                  };
                  // Texts are visited in MvRank order, so the lines inside each section follow the
                  // clinical order rather than the query order.
                  foreach (var t in texts.OrderBy(t => MvRank(t.Item)))
                  {
                        string v = (t.Value ?? "").Trim();
                        if (v == "") continue;
                        string item = (t.Item ?? "").Trim();
                        string il = item.ToLowerInvariant();
                        // Substrings of the item name pick one of five section keys, tested in
                        // this order with the first match winning; the keys map to complaints,
                        // anamnesis, objective, conclusion and recommendation in the PutRecord
                        // body.
                        string r = il.Contains("ჩივ") ? "c" :
                                   il.Contains("ანამნ") ? "a" :
                                   il.Contains("ობიექტ") || il.Contains("სტატუს") ? "o" :
                                   il.Contains("დასკვ") || il.Contains("დიაგნ") ? "z" :
                                   il.Contains("რეკომენდ") || il.Contains("დანიშნ") || il.Contains("მკურნ") ? "r" : "";
                        // Unmatched items go to objective, prefixed with their item name so the
                        // label is kept; an empty item name adds no prefix.
                        if (r == "") { r = "o"; if (item != "") v = item + ":\n" + v; }
                        sec[r].Add(v);
                  }
                  var lst = new List<object>();
                  // Only the first diagnosis with a non-empty code is marked primary; rows with
                  // blank codes are skipped and do not use up the primary flag.
                  bool prim = true;
                  foreach (var dd in dxs)
                  {
                        string code = Db.S(dd[0]).Trim(), name = Db.S(dd[1]).Trim();
                        if (code == "") continue;
                        lst.Add(new { code, name, primary = prim });
                        prim = false;
                  }
                  // Each section's lines are joined with newlines, and an empty section becomes an
                  // empty string.
                  var (ck, _) = await DocApi.PutRecord(id, new
                  {
                        complaints = string.Join("\n", sec["c"]), anamnesis = string.Join("\n", sec["a"]),
                        objective = string.Join("\n", sec["o"]), conclusion = string.Join("\n", sec["z"]),
                        recommendation = string.Join("\n", sec["r"]), diagnoses = lst
                  });
                  // The record already exists at this point, so it still opens below, empty, after
                  // this warning.
                  if (ck != 200) MessageBox.Show("ჩანაწერი შეიქმნა, მაგრამ eTicket-ის ტექსტი ვერ გადმოვიდა — შეგიძლიათ „ტექსტის კოპირებით“ ჩასვათ.",
                        "ვიზიტის ჩასწორება", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            OpenVisitForm(id, patUid, patName, 0, visitId);
      }


      // ── შაბლონები — ჩანაწერის რედაქტორი (ცოცხალი ველები) ───────────
      private UIElement VfTemplatesBtn() =>
            Ui.HdrPillBtn('\uF02D', "შაბლონები", false, () => _ = VfShowTemplates());

      /// <summary>
      /// Snapshot of the live editor fields used when saving a template; a null box gives an empty
      /// string, and vitals are not included.
      /// </summary>
      private object VfTemplateData() => new
      {
            complaints = _fComplaints?.Text ?? "",
            anamnesis = _fAnamnesis?.Text ?? "",
            objective = _fObjective?.Text ?? "",
            conclusion = _fConclusion?.Text ?? "",
            recommendation = _fRecommendation?.Text ?? "",
            caseType = _vfCaseType,
            diseaseCourse = _fCourse?.Text ?? "",
            complication = _fComplication?.Text ?? "",
            comorbidity = _fComorbidity?.Text ?? "",
            treatmentDone = _fTreatment?.Text ?? "",
            examsDone = _fExams?.Text ?? "",
            outcome = _fOutcome?.Text ?? "",
            dx = _vfDx.Select(d => new { code = d.Code, name = d.Name, primary = d.Primary }).ToList()
      };

      private static string TS(JsonElement d, string k) => TemplateLibrary.S(d, k);

      /// <summary>
      /// When the record is signed, null is passed as the data provider, so nothing can be saved as
      /// a template; applying a template goes through VfApplyTemplateAsk.
      /// </summary>
      private Task VfShowTemplates() =>
            TemplateLibrary.Show(this, VfTplType,
                  VfApplyTemplateAsk,
                  _vfSigned ? null : () => VfTemplateData(),
                  "ველების ტექსტი და დიაგნოზები შეინახება; ვიტალები — არა.");

      private bool VfApplyTemplateAsk(JsonElement data)
      {
            // Returning false tells TemplateLibrary that nothing was applied.
            if (_vfSigned)
            {
                  MessageBox.Show("ჩანაწერი ხელმოწერილია — შაბლონის ჩასმა აღარ შეიძლება.",
                        "შაბლონები", MessageBoxButton.OK, MessageBoxImage.Information);
                  return false;
            }
            if (data.ValueKind != JsonValueKind.Object) return false;
            var targets = VfTplTargets();
            // The mode prompt treats the form as filled only if some field has both a non-empty
            // template value and existing box text, that is, only when text could be overwritten.
            bool filled = targets.Any(x => TS(data, x.Key).Trim() != "" && (x.Box?.Text ?? "").Trim() != "");
            var mode = TemplateLibrary.AskMode(filled);
            if (mode == TemplateLibrary.Mode.Cancel) return false;
            bool append = mode == TemplateLibrary.Mode.Append;
            foreach (var (key, box) in targets)
            {
                  string v = TS(data, key).Trim();
                  if (box == null || v == "") continue;
                  // In append mode a non-empty box gets a newline and then the template value;
                  // otherwise the value replaces the box text. An empty template value never
                  // clears a box.
                  box.Text = append && box.Text.Trim() != "" ? box.Text.TrimEnd() + "\n" + v : v;
            }
            string ct = TS(data, "caseType").Trim();
            // The case type changes only if the template carries one; the restyle callback, when
            // set, refreshes how the case type is shown.
            if (ct != "") { _vfCaseType = ct; _vfRestyleCase?.Invoke(); }
            if (data.TryGetProperty("dx", out var dxs) && dxs.ValueKind == JsonValueKind.Array)
            {
                  // Replace mode clears the diagnoses first; both modes skip code and name pairs
                  // that are already present.
                  if (!append) _vfDx.Clear();
                  foreach (var x in dxs.EnumerateArray())
                  {
                        string code = TS(x, "code"), name = TS(x, "name");
                        if (code == "" && name == "") continue;
                        if (_vfDx.Any(d => d.Code == code && d.Name == name)) continue;
                        bool pr = x.TryGetProperty("primary", out var p) && p.ValueKind == JsonValueKind.True;
                        // A template diagnosis stays primary only if no primary exists yet, so
                        // appending a primary diagnosis to a list that already has one adds it as
                        // secondary.
                        _vfDx.Add((code, name, pr && !_vfDx.Any(d => d.Primary)));
                  }
                  VfRenderDx();
            }
            // The record is marked dirty even when every template field was empty.
            VfMarkDirty();
            return true;
      }

      /// <summary>
      /// Keys match the property names written by VfTemplateData; caseType and dx are handled
      /// separately in VfApplyTemplateAsk.
      /// </summary>
      private (string Key, TextBox Box)[] VfTplTargets() => new[]
      {
            ("complaints", _fComplaints), ("anamnesis", _fAnamnesis), ("objective", _fObjective),
            ("conclusion", _fConclusion), ("recommendation", _fRecommendation),
            ("diseaseCourse", _fCourse), ("complication", _fComplication), ("comorbidity", _fComorbidity),
            ("treatmentDone", _fTreatment), ("examsDone", _fExams), ("outcome", _fOutcome)
      };

      /// <summary>
      /// Turns a leading dd/mm/yyyy into yyyy-mm-dd, for example "dd/mm/yyyy hh:mm" becomes
      /// "yyyy-mm-dd"; any other shape gives "".
      /// </summary>
      private static string DmyToIso(string dmy) =>
            dmy.Length >= 10 && dmy[2] == '/' && dmy[5] == '/' ? dmy.Substring(6, 4) + "-" + dmy.Substring(3, 2) + "-" + dmy.Substring(0, 2) : "";

      /// <summary>
      /// Accepts the form number written with either a hyphen or an en dash, or the sheet's name.
      /// </summary>
      private static bool IsExamForm(string form) =>
            form.Contains("200-5") || form.Contains("200–5") || form.Contains("გასინჯვის ფურცელ");

      private Task<(List<VisitText> Texts, bool CaseOnly)> LoadVisitTexts(long patientUid, long medCaseId, string dmy) => LoadVisitTextsIso(patientUid, medCaseId, DmyToIso(dmy));

      private async Task<(List<VisitText> Texts, bool CaseOnly)> LoadVisitTextsIso(long patientUid, long medCaseId, string iso)
      {
            var outL = new List<VisitText>();
            // With neither a date nor a case there is nothing to match, so the query is skipped.
            if (iso == "" && medCaseId <= 0) return (outL, false);
            // created is normalised to ISO inside SQL: dd/mm/yyyy values are rearranged, and other
            // values have underscores replaced by spaces and are cut to 10 characters. Column 4
            // flags rows from the requested day, and rows also match by med case when @m is
            // positive. At most 400 rows are returned.
            string sql = "SELECT COALESCE(f.name,''), COALESCE(i.name,''), COALESCE(v.value,''), COALESCE(v.created,''), "
                        + "CASE WHEN (CASE WHEN v.created LIKE '__/__/____%' THEN substr(v.created,7,4)||'-'||substr(v.created,4,2)||'-'||substr(v.created,1,2) "
                        + "ELSE substr(replace(COALESCE(v.created,''),'_',' '),1,10) END)=@iso THEN 1 ELSE 0 END same "
                        + "FROM med_values v LEFT JOIN med_items i ON i.id=v.data_item_id LEFT JOIN med_files f ON f.id=i.file_id "
                        + "WHERE v.patient_id=@u AND ("
                        + "(CASE WHEN v.created LIKE '__/__/____%' THEN substr(v.created,7,4)||'-'||substr(v.created,4,2)||'-'||substr(v.created,1,2) "
                        + "ELSE substr(replace(COALESCE(v.created,''),'_',' '),1,10) END)=@iso OR (@m > 0 AND v.med_case_id=@m)) "
                        + "ORDER BY v.created, v.id LIMIT 400";
            var rows = await SafeRows(sql, ("@u", patientUid), ("@iso", iso), ("@m", medCaseId));
            // If any row is from the exact day, rows matched only through the case are dropped;
            // otherwise all case rows are kept, and CaseOnly is true when any text remains.
            bool anySame = rows.Any(r => Ui.ToL(r[4]) == 1);
            // Formatting runs off the UI thread; a null result falls back to the non-background
            // formatter, which runs on the calling thread.
            var bg = await Task.Run(
                  () => rows.Select(r => PrettyMedValueBg(Db.S(r[2]))).ToArray());
            for (int i = 0; i < rows.Count; i++)
            {
                  var r = rows[i];
                  if (anySame && Ui.ToL(r[4]) != 1) continue;
                  string v = bg[i] ?? PrettyMedValue(Db.S(r[2]));
                  // Values that format to an empty string are left out.
                  if (v != "") outL.Add(new VisitText(Db.S(r[0]).Trim(), Db.S(r[1]).Trim(), v, Db.S(r[3])));
            }
            return (outL, !anySame && outL.Count > 0);
      }

      /// <summary>
      /// The rank is the index of the first keyword the item contains, ignoring case; an item
      /// matching none ranks 8, after all others.
      /// </summary>
      private static int MvRank(string item)
      {
            string[] order = { "ჩივილ", "ანამნეზ", "ობიექტ", "ფსიქიკ", "სტატუს", "დიაგ", "მკურნ", "რეკომენდ" };
            for (int i = 0; i < order.Length; i++) if (item.Contains(order[i], StringComparison.OrdinalIgnoreCase)) return i;
            return order.Length;
      }

      private static string PrettyMedValue(string raw) => PrettyMedValueCore(raw, false);
      private static string PrettyMedValueBg(string raw) => PrettyMedValueCore(raw, true);

      private static string PrettyMedValueCore(string raw, bool bg) => MedText.PrettyCore(raw, bg);   // ერთი წესი

      // ── მხოლოდ-კითხვადი ტექსტი, რომლის შიგნიდან სქროლიც შემოხვევს ───
      private static TextBox SelectableText(string text, double size = 13)
      {
            var tb = new TextBox
            {
                  Text = text, IsReadOnly = true, BorderThickness = new Thickness(0),
                  Background = Brushes.Transparent, Foreground = Ui.INK, FontSize = size,
                  FontFamily = Ui.F_SANS, TextWrapping = TextWrapping.Wrap, Padding = new Thickness(0),
                  Cursor = Cursors.IBeam
            };
            // ტექსტის აინპუტი თავისთავად ჭამს სქროლს; გადაცემა მხოლოდ ფურცლის სქროლერისკენ
            tb.PreviewMouseWheel += (s, e) =>
            {
                  // Without a UIElement parent the event is not handled here, and the text box
                  // scrolls as usual.
                  if (tb.Parent is not UIElement parent) return;
                  // Marking the event handled stops the box's own scrolling; the copy raised on
                  // the parent bubbles up to the sheet's scroller.
                  e.Handled = true;
                  parent.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                        { RoutedEvent = MouseWheelEvent, Source = tb });
            };
            return tb;
      }

      private UIElement VisitTextsBlock(List<VisitText> rows, bool caseOnly)
      {
            var box = new StackPanel();
            // The "read:visit" key is shared by this size control and every text box below, so
            // they scale together.
            box.Children.Add(TextZoom.LabelRow(new TextBlock { Text = "ტექსტის ზომა", FontSize = 11, Foreground = Ui.INK3 }, "read:visit", new Thickness(0, 0, 0, 2)));
            if (caseOnly)
                  box.Children.Add(new TextBlock
                  {
                        Text = "ამ დღეს ცალკე ჩანაწერი არ არის — ნაჩვენებია იმავე შემთხვევის ჩანაწერები (თარიღით).",
                        FontSize = 11.5, Foreground = Ui.INK3, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4)
                  });
            // ჯერ გასინჯვის ფურცელი (200-5), შემდეგ დანარჩენი ფორმები — პირველი გამოჩენის მიხედვით
            var groups = rows.Select((r, i) => (r, i)).GroupBy(x => x.r.Form)
                  .OrderBy(g => IsExamForm(g.Key) ? 0 : 1).ThenBy(g => g.Min(x => x.i)).ToList();
            // Group headers appear when there are several groups or the form has a name; a single
            // unnamed group gets no header.
            bool multi = groups.Count > 1;
            foreach (var g in groups)
            {
                  if (multi || g.Key != "")
                        box.Children.Add(new TextBlock
                        {
                              Text = g.Key == "" ? "სხვა ველები" : g.Key, FontSize = 12, FontWeight = FontWeights.SemiBold,
                              Foreground = Ui.INK2, Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap
                        });
                  // Inside a group, items sort by MvRank, and ties keep their load order.
                  foreach (var (r, _) in g.OrderBy(x => MvRank(x.r.Item)).ThenBy(x => x.i))
                  {
                        // In case-only mode the rows come from different days, so each label gets
                        // the first 10 characters of created, passed through Ui.CleanDate.
                        string label = (r.Item == "" ? "ველი" : r.Item)
                              + (caseOnly && r.Created != "" ? "  ·  " + Ui.CleanDate(r.Created.Length >= 10 ? r.Created.Substring(0, 10) : r.Created) : "");
                        box.Children.Add(new TextBlock
                        {
                              Text = label, FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = Ui.ACCS,
                              Margin = new Thickness(0, 9, 0, 2), TextWrapping = TextWrapping.Wrap
                        });
                        box.Children.Add(TextZoom.Attach(SelectableText(r.Value), "read:visit"));
                  }
            }
            return box;
      }

      /// <summary>
      /// Plain copy text orders items by MvRank, keeping load order for ties, and separates them
      /// with blank lines; an empty item name adds no label.
      /// </summary>
      private static string VisitTextsPlain(List<VisitText> rows) =>
            string.Join("\n\n", rows.OrderBy(r => MvRank(r.Item)).Select(r => (r.Item == "" ? "" : r.Item + ":\n") + r.Value));

      private async void ShowLegacyVisit(long visitId, long patientUid, string patientName)
      {
            // The visit must belong to this patient, or the not-found message is shown.
            var vr = await SafeRows("SELECT COALESCE(med_case_id,0), COALESCE(start,''), COALESCE(service,''), COALESCE(doctor,'') "
                  + "FROM visits WHERE id=@v AND patient_id=@u LIMIT 1", ("@v", visitId), ("@u", patientUid));
            if (vr.Count == 0) { MessageBox.Show("ვიზიტი ვერ მოიძებნა.", "ვიზიტი", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            long medCaseId = Ui.ToL(vr[0][0]);
            string start = Db.S(vr[0][1]);
            string service = Db.S(vr[0][2]).Trim();
            string doctor = Ui.CleanName(Db.S(vr[0][3]));
            // The first 10 characters of start are taken as dd/mm/yyyy; a shorter start gives "",
            // and then texts match only by med case.
            string dmy = start.Length >= 10 ? start.Substring(0, 10) : "";
            var textsT = LoadVisitTexts(patientUid, medCaseId, dmy);
            var dxRxT = LoadVisitDxRx(patientUid, dmy, medCaseId);
            // Both loads run at the same time; reading Result afterwards does not block because
            // both tasks are complete.
            await Task.WhenAll(textsT, dxRxT);
            var (texts, caseOnly) = textsT.Result;
            var (dxs, rxs) = dxRxT.Result;
            // The edit callback captures the texts and diagnoses just loaded, so the new record is
            // filled with what the window shows.
            ShowVisitWindow(patientUid, patientName, dmy, doctor, service, texts, caseOnly, dxs, rxs,
                  () => OpenVisitDetail(visitId, patientUid, patientName),
                  null, () => VfEditLegacyVisit(visitId, patientUid, patientName, texts, dxs));
      }

      private async void ShowExamSheet(long patientUid, string patientName, string iso, string doctor, Action? openImage = null)
      {
            // Converts yyyy-mm-dd back to dd/mm/yyyy only when iso has exactly 10 characters;
            // otherwise dmy stays "" and the visit query is skipped.
            string dmy = iso.Length == 10 ? iso.Substring(8, 2) + "/" + iso.Substring(5, 2) + "/" + iso.Substring(0, 4) : "";
            var textsT = LoadVisitTextsIso(patientUid, 0, iso);
            // Picks the earliest visit whose start begins with that day's date.
            var vrT = dmy == "" ? Task.FromResult(new List<object[]>())
                  : SafeRows("SELECT COALESCE(id,0), COALESCE(service,'') FROM visits WHERE patient_id=@u AND start LIKE @d ORDER BY start LIMIT 1",
                        ("@u", patientUid), ("@d", dmy + "%"));
            var dxRxT = LoadVisitDxRx(patientUid, dmy, 0);
            await Task.WhenAll(textsT, vrT, dxRxT);
            var (texts, _) = textsT.Result;
            var vr = vrT.Result;
            long visitId = vr.Count > 0 ? Ui.ToL(vr[0][0]) : 0;          // eTicket-ის ჩანაწერი ამ დღეს
            var (dxs, rxs) = dxRxT.Result;
            // caseOnly is false because no med case is used; the detail link is given only when a
            // visit was found, while the edit callback is always given, and with visitId 0
            // VfEditLegacyVisit creates a record without a visit link.
            ShowVisitWindow(patientUid, patientName, dmy, doctor, vr.Count > 0 ? Db.S(vr[0][1]).Trim() : "", texts, false, dxs, rxs,
                  visitId > 0 ? () => OpenVisitDetail(visitId, patientUid, patientName) : null, openImage,
                  () => VfEditLegacyVisit(visitId, patientUid, patientName, texts, dxs));
      }
}
