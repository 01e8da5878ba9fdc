/*
 * Opens a visit record in an editor screen: it creates the record on the server first when no id
 * is given, loads it, and builds a page with a patient card on the left and the record form on the
 * right. The record status sets one of three modes (draft, signed read-only, or editing a signed
 * record), and that mode decides which header buttons, fields and bottom actions appear. Editor
 * state lives in the window's shared `_vf*` and `_f*` fields, which later handlers read. For
 * unsigned records it can restore a locally saved draft, then starts a three-second timer that
 * calls `SaveAll` whenever the form is dirty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Text.Json;
using GalveLix.I18n;

namespace brariNia
{
    public partial class DocMainWindow : Window
    {
        // ================= ეკრანი: ბარათი + ფორმა =================
        private async Task RenderEditor(long recordId, long patientUid, string patientName, long apptId, long visitId)
        {
            // Shows a loading placeholder at once, because the create and load calls below are
            // awaited before any form exists.
            Host.Child = Ui.LoadingBlock("ჩანაწერი იხსნება…");
            // The `_vf*` fields are shared by every record opened in this window, so diagnoses,
            // e-prescription rows, EHR status and flags are cleared first; otherwise values from
            // the previous record would leak into this one.
            _vfDx.Clear(); _vfRxMoh.Clear(); _vfEhrStatus = ""; _vfEhrError = "";
            _vfDirty = false; _vfSigned = false; _vfEditingSigned = false;
            _vfPatientUid = patientUid;
            // The "edit signed" marker only holds for the record it was set for; opening any other
            // record drops it, so that record opens in its normal signed or draft mode.
            if (_vfEditSignedId != recordId) _vfEditSignedId = 0;
            _vfPatName = patientName;
            _vfCaseType = "";

            // A record id of zero or less means "new": the server record is created first, so
            // everything after this block always works with a real id.
            if (recordId <= 0)
            {
                // ახალი ჩანაწერი — პაციენტთან (და ჯავშანთან/ვიზიტთან, თუ არის) მიბმულად.
                var (cStatus, cJson) = await DocApi.CreateRecord(patientUid, apptId > 0 ? apptId : null, visitId > 0 ? visitId : null);
                // A 404 from the create call shows a warning card with no retry button, since
                // retrying cannot help until the server side changes.
                if (cStatus == 404)
                {
                    Host.Child = Ui.Card(new TextBlock { Text = "სერვერს განახლება სჭირდება — ჩანაწერის სერვისი ჯერ არ არის დაყენებული. მიმართე ადმინისტრატორს.", Foreground = Ui.WARN, FontSize = 13, TextWrapping = TextWrapping.Wrap });
                    return;
                }
                // Any other non-200 status, or an empty body, shows an error with a retry that
                // calls this method again with id 0, so the retry repeats the creation step.
                if (cStatus != 200 || cJson is null)
                {
                    Host.Child = Ui.ErrorBlock("ჩანაწერი ვერ შეიქმნა — შეამოწმეთ კავშირი.", () => _ = RenderEditor(0, patientUid, patientName, apptId, visitId));
                    return;
                }
                // From here on the new server id replaces the 0 the caller passed.
                recordId = DocApi.JN(cJson.Value, "id");
            }
            // Stored in a field so that callbacks built later, such as the EHR action and the
            // local draft key, use the id in effect when they run.
            _vfRecordId = recordId;

            // Defaults to empty strings so the form can be built the same way whether or not the
            // record supplied each value.
            string normComplaints = "", normAnamnesis = "", normObjective = "", normConclusion = "", normRec = "", normAddendum = "",
                   signedAt = "", normBp = "", normPulse = "", normTemp = "", normWeight = "", normHeight = "", normResp = "",
                   normCourse = "", normComplication = "", normComorb = "", normTreatment = "", normExams = "", normOutcome = "";
            // Prescription rows are collected here instead of added at once, because the row list
            // panel `_vfRxList` is created only further down; they are replayed into it after the
            // table header is built.
            var rxLocal = new List<(string Medication, string Dose, string Freq, string Dur, long Mid, string Qty, string Recipe, long Local, string Schedule, bool Sent)>();
            int editCount = 0;
            string editedAt = "";
            var (rStatus, rJson) = await DocApi.GetRecord(recordId);
            // Every failure leads to the `else` branch: a non-200 status, a null body, or a body
            // without a `record` object.
            if (rStatus == 200 && rJson is not null && rJson.Value.TryGetProperty("record", out var rec))
            {
                var st = DocApi.JS(rec, "status");
                bool signedRaw = st == "signed";
                // A signed record opens for editing only when the edit marker matches this id;
                // otherwise it is treated as plain signed. So `_vfSigned` and `_vfEditingSigned`
                // are never both true.
                _vfEditingSigned = signedRaw && _vfEditSignedId == recordId;     // რედაქტირებულს ვხსნით
                _vfSigned = signedRaw && !_vfEditingSigned;
                signedAt = DocApi.JS(rec, "signed_at");
                // The edit count drives the "edited N times" note in the subtitle and whether the
                // history button appears.
                editCount = (int)DocApi.JN(rec, "edit_count");
                editedAt = DocApi.JS(rec, "edited_at");
                normComplaints = DocApi.JS(rec, "complaints"); normAnamnesis = DocApi.JS(rec, "anamnesis");
                normObjective = DocApi.JS(rec, "objective"); normConclusion = DocApi.JS(rec, "conclusion");
                normRec = DocApi.JS(rec, "recommendation");
                normAddendum = DocApi.JS(rec, "addendum");
                _vfCaseType = DocApi.JS(rec, "case_type");
                _vfEhrStatus = DocApi.JS(rec, "ehr_status");
                _vfEhrError = DocApi.JS(rec, "ehr_error");
                normBp = DocApi.JS(rec, "v_bp"); normPulse = DocApi.JS(rec, "v_pulse");
                normTemp = DocApi.JS(rec, "v_temp"); normWeight = DocApi.JS(rec, "v_weight");
                normHeight = DocApi.JS(rec, "v_height"); normResp = DocApi.JS(rec, "v_resp");
                normCourse = DocApi.JS(rec, "disease_course"); normComplication = DocApi.JS(rec, "complication");
                normComorb = DocApi.JS(rec, "comorbidity");
                normTreatment = DocApi.JS(rec, "treatment_done"); normExams = DocApi.JS(rec, "exams_done");
                normOutcome = DocApi.JS(rec, "outcome");
                // When the caller passed no patient uid, the one stored on the record is used, so
                // the avatar, local draft key and EHR action still get a patient.
                if (_vfPatientUid <= 0) _vfPatientUid = DocApi.JN(rec, "patient_uid");
                // Diagnoses go straight into `_vfDx` as (code, name, primary) tuples; the primary
                // flag is true only when its text, lower-cased, is exactly "true".
                if (rJson.Value.TryGetProperty("dx", out var dxJa) && dxJa.ValueKind == JsonValueKind.Array)
                    foreach (var d in dxJa.EnumerateArray())
                        _vfDx.Add((DocApi.JS(d, "icd10_code"), DocApi.JS(d, "icd10_name"),
                                   DocApi.JS(d, "is_primary").ToLowerInvariant() == "true"));
                if (rJson.Value.TryGetProperty("rx", out var rxJa) && rxJa.ValueKind == JsonValueKind.Array)
                    foreach (var x in rxJa.EnumerateArray())
                    {
                        // A row counts as sent when its MOH status is "sent" or it already has a
                        // recipe number. For example, status "error" with recipe number "123"
                        // still gives true.
                        rxLocal.Add((DocApi.JS(x, "medication"), DocApi.JS(x, "dose"), DocApi.JS(x, "frequency"),
                            DocApi.JS(x, "duration"), DocApi.JN(x, "moh_product_id"),
                            DocApi.JS(x, "qty"), DocApi.JS(x, "moh_recipe_no"),
                            DocApi.JN(x, "id"), DocApi.JS(x, "schedule"), DocApi.JS(x, "moh_status") == "sent" || DocApi.JS(x, "moh_recipe_no") != ""));
                        // The same server row is also kept in `_vfRxMoh` with its MOH status,
                        // error and identifiers, separate from the editable row data above.
                        _vfRxMoh.Add((DocApi.JN(x, "id"), DocApi.JS(x, "medication"), DocApi.JS(x, "dose"),
                            DocApi.JS(x, "frequency"), DocApi.JS(x, "duration"), DocApi.JS(x, "moh_status"),
                            DocApi.JS(x, "moh_recipe_no"), DocApi.JS(x, "moh_error"), DocApi.JS(x, "moh_unid"),
                            DocApi.JN(x, "moh_product_id")));
                    }
            }
            else
            {   // ცარიელი ფორმა არ იხსნება — ავტოშენახვა შენახულ ჩანაწერს ცარიელი ველებით გადააწერდა
                // Status 0 gets the message that asks the user to check the connection, and any
                // other failure gets the plain one. The retry reloads the same id.
                Host.Child = Ui.ErrorBlock(rStatus == 0 ? "ჩანაწერი ვერ ჩაიტვირთა — შეამოწმეთ კავშირი." : "ჩანაწერი ვერ ჩაიტვირთა.", () => _ = RenderEditor(recordId, patientUid, patientName, apptId, visitId));
                return;
            }

            var page = new StackPanel();
            // The save indicator text and its pill are kept in fields so the save logic can update
            // them after this method returns.
            _vfSaveInd = new TextBlock { Text = "", FontSize = 12, FontWeight = FontWeights.Medium, Foreground = Ui.INK3, VerticalAlignment = VerticalAlignment.Center };
            _vfSavePill = new Border { Child = _vfSaveInd, CornerRadius = new CornerRadius(8), Padding = new Thickness(11, 4, 11, 4), Background = Brushes.Transparent, VerticalAlignment = VerticalAlignment.Center };
            // The page title and subtitle follow the mode. In signed mode the subtitle joins the
            // signing time when known, then the edit count and last edit time when the count is
            // above zero. For example, two edits give "…ჩასწორდა 2-ჯერ, ბოლოს " plus the time.
            string pageSub = _vfEditingSigned ? "ვიზიტის ჩანაწერი — რედაქტირება" : (_vfSigned ? "ვიზიტის ჩანაწერი (ხელმოწერილი)" : "ვიზიტის ჩანაწერი");
            string sub = _vfEditingSigned ? "✏\uFE0F ხელმოწერილი ჩანაწერის რედაქტირება — ცვლილება „ცვლილებების შენახვა“-ზე ინახება, ძველი ვერსია ისტორიაში რჩება. დანიშნულებაც იცვლება; e-რეცეპტში უკვე გაგზავნილი სტრიქონი უცვლელია." :
                         (_vfSigned ? (signedAt != "" ? "ხელმოწერილია: " + signedAt + " — შესწორება „ჩასწორება“ ღილაკით (ძველი ვერსია ინახება)" : "ხელმოწერილია — შესწორება „ჩასწორება“ ღილაკით") + (editCount > 0 ? " · ჩასწორდა " + editCount + "-ჯერ" + (editedAt != "" ? ", ბოლოს " + editedAt : "") : "") : "🔒 ავტომატურად ინახება (ლოკალურადაც) — სინათლის გათიშვისას არ იკარგება");

            Border homeBtn = Ui.HdrPillBtn(0xF060, "ჩემი დღე", false, () => _ = RenderToday());
            // Copies of the ids and name for the button lambdas, so each click uses the values
            // this render was built with.
            long reRec = recordId, reApt = apptId, reVis = visitId;
            string reNm = patientName;
            // Signed mode gets an "edit" button and edit-signed mode gets a "cancel" button; both
            // call `OpenEditSigned` with the same arguments. A draft gets neither.
            Border? bc = _vfSigned ? Ui.HdrPillBtn(0xF044, "ჩასწორება", true, () => _ = OpenEditSigned(reRec, reApt, reVis, reNm)) : (_vfEditingSigned ? Ui.HdrPillBtn(0xF00D, "გაუქმება", false, () => _ = OpenEditSigned(reRec, reApt, reVis, reNm)) : null);
            // Delete is offered for drafts and plain signed records but not while a signed record
            // is being edited. History appears only when the record has been edited at least once.
            Border? delVar = (recordId > 0 && !_vfEditingSigned) ? Ui.HdrPillBtn(0xF2ED, "წაშლა", false, () => _ = DeleteDraft(recordId)) : null;
            Border? prtVar = recordId > 0 ? Ui.HdrPillBtn(0xF02F, "ბეჭდვა", false, () => OpenPrint()) : null;
            Border? histVar = (recordId > 0 && editCount > 0) ? Ui.HdrPillBtn(0xF1DA, "ისტორია (" + editCount + ")", false, () => _ = OpenHistory(recordId)) : null;

            // The EHR action reads `_vfRecordId`, `_vfPatientUid` and `_vfPatName` when it is
            // clicked, not when it is built. Buttons left null for this mode are filtered out
            // before the header gets the array.
            page.Children.Add(Ui.PageHeaderRich(pageSub, sub, null,
                () => _ = RunEhrAction(EhrCard.Open(this, Router.Win, _vfRecordId, _vfPatientUid, _vfPatName)),
                new UIElement?[] { homeBtn, bc, prtVar, histVar, VfTemplatesBtn(), _vfSigned ? null : VfFromExamBtn(), VfCardBtn(patientUid, patientName), delVar, _vfSavePill }
                    .Where(x => x != null).Select(x => x!).ToArray()));
            // შიგთის ორი არე ერთ ზოლზე: მარცხნივ პაციენტის ბარათი, მარჯვნივ ფორმა იზრდება.
            var body = new Grid();
            // A fixed 270-pixel patient column, a 20-pixel gap, and a form column that takes all
            // remaining width.
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(270) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            {
                // პაციენტის ბარათი მარცხნივ.
                var doc = new StackPanel();
                var avatar = Ui.PhotoAvatar(_vfPatientUid, patientName, 84);
                avatar.HorizontalAlignment = HorizontalAlignment.Center;
                avatar.Margin = new Thickness(0, 4, 0, 10);
                avatar.BorderBrush = Ui.ACCBORDER; avatar.BorderThickness = new Thickness(2);
                doc.Children.Add(avatar);
                var docName = new TextBlock { Text = Ui.CleanName(patientName), FontFamily = Ui.F_DISP, FontSize = 18, FontWeight = FontWeights.Bold, Foreground = Ui.INK, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap };
                doc.Children.Add(docName);
                // The age line starts as an ellipsis placeholder and is passed with the name and
                // the empty `fill` panel to `FillPatientPanel`, which gets them after the card is
                // in the grid.
                var docAge = new TextBlock { Text = "…", FontSize = 12, Foreground = Ui.INK3, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 4, 0, 0) };
                doc.Children.Add(docAge);
                var fill = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
                doc.Children.Add(fill);
                var leftCard = Ui.Card(doc, new Thickness(16, 18, 16, 16));
                leftCard.VerticalAlignment = VerticalAlignment.Top;
                Grid.SetColumn(leftCard, 0);
                body.Children.Add(leftCard);
                FillPatientPanel(docName, docAge, fill);
            }

            var form = new StackPanel();
            // Clears any exam recheck hook from a previous render before the exam banner is
            // rebuilt for this record.
            _vfExamRecheck = null;

            var examHost = new ContentControl();
            form.Children.Add(examHost);
            VfExamBanner(examHost);

            form.Children.Add(new TextBlock { Text = "შემთხვევის ტიპი", FontSize = 12.5, FontWeight = FontWeights.Medium, Foreground = Ui.INK2, Margin = new Thickness(2, 0, 0, 5) });
            var ctRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
            string[] caseTypes = { "გეგმიური", "პირველადი", "გადაუდებელი" };
            // Chips are indexed by their label so `RestyleCase` can find the chip for the current
            // `_vfCaseType`. That value comes from the server and may not match any chip, for
            // instance when it is empty.
            _vfCtRefs = new Dictionary<string, Border>();
            foreach (var cl in caseTypes)
            {
                var cl2 = cl;
                var chip = new Border
                {
                    Background = Ui.SURF, BorderBrush = Ui.LINE2, BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 7, 14, 7),
                    Margin = new Thickness(0, 0, 8, 0), Cursor = _vfSigned ? Cursors.Arrow : Cursors.Hand,
                    Child = new TextBlock { Text = cl2, FontSize = 12.5, FontWeight = FontWeights.Medium, Foreground = Ui.INK2 },
                };
                // Clicks are wired only when the record is not signed, and only a change of type
                // marks the form dirty. Clicking the chip that is already selected does nothing.
                if (!_vfSigned) chip.MouseLeftButtonUp += (_, __) => { if (_vfCaseType != cl2) { _vfCaseType = cl2; RestyleCase(); VfMarkDirty(); MarkLocalDirty(); } };
                _vfCtRefs[cl2] = chip;
                ctRow.Children.Add(chip);
            }
            form.Children.Add(ctRow);
            // Styles the chips for the loaded case type; the same routine is kept in
            // `_vfRestyleCase` so other code can restyle after changing the type.
            RestyleCase();
            _vfRestyleCase = RestyleCase;

            form.Children.Add(new TextBlock { Text = "ვიტალები", FontSize = 12.5, FontWeight = FontWeights.Medium, Foreground = Ui.INK2, Margin = new Thickness(2, 0, 0, 5) });
            vitals = new Grid { Margin = new Thickness(0, 0, 0, 14) };
            // Six equal columns, one for each vital box. The last argument to `VfVitalBox` is its
            // column index, 0 to 5.
            for (int j = 0; j < 6; j++) vitals.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _fBp = VfVitalBox(R.S("v.bp"), normBp, 0);
            _fPulse = VfVitalBox(R.S("v.pulse"), normPulse, 1);
            _fTemp = VfVitalBox(R.S("v.temp"), normTemp, 2);
            _fWeight = VfVitalBox(R.S("v.weight"), normWeight, 3);
            _fHeight = VfVitalBox(R.S("v.height"), normHeight, 4);
            _fResp = VfVitalBox(R.S("v.resp"), normResp, 5);
            form.Children.Add(vitals);

            // The five main fields pass null as the last argument, while the extra fields below
            // pass the `extra` panel that becomes the expander's content.
            _fComplaints = VfFieldBox("ჩივილები", normComplaints, minHeight: 74, ctxKey: "vfComplaints", null);
            _fAnamnesis = VfFieldBox("ანამნეზი", normAnamnesis, minHeight: 74, ctxKey: "vfAnamnesis", null);
            _fObjective = VfFieldBox("ობიექტური მდგომარეობა", normObjective, minHeight: 74, ctxKey: "vfObjective", null);
            _fConclusion = VfFieldBox("დასკვნა", normConclusion, minHeight: 90, ctxKey: "vfConclusion", null);
            _fRecommendation = VfFieldBox("რეკომენდაცია / დანიშნულების შენიშვნა", normRec, minHeight: 74, ctxKey: "vfRecommendation", null);
            // The expander opens on load only when at least one extra field has non-blank text, so
            // filled data is never hidden behind a collapsed section.
            bool hasExtra = new[] { normCourse, normComplication, normComorb, normTreatment, normExams, normOutcome }
                .Any(s => s.Trim() != "");
            var extra = new StackPanel();
            _fCourse = VfFieldBox("ავადმყოფობის მიმდინარეობა", normCourse, 60, "", extra);
            _fExams = VfFieldBox("ჩატარებული გამოკვლევები / კონსულტაციები", normExams, 60, "", extra);
            _fTreatment = VfFieldBox("ჩატარებული მკურნალობა", normTreatment, 60, "", extra);
            _fComplication = VfFieldBox("დაავადების გართულება", normComplication, 50, "", extra);
            _fComorbidity = VfFieldBox("თანმხლები დაავადება", normComorb, 50, "", extra);
            _fOutcome = VfFieldBox("მკურნალობის გამოსავალი / შედეგი", normOutcome, 50, "", extra);
            var exJ = new Expander
            {
                Header = "დამატებითი ველები (გართულება, თანმხლები, გამოსავალი…)", Content = extra, IsExpanded = hasExtra,
                Margin = new Thickness(0, 0, 0, 12), Foreground = Ui.ACC, FontSize = 12.5,
            };
            form.Children.Add(exJ);

            // დიაგნოზი
            form.Children.Add(new TextBlock { Text = "დიაგნოზი (ICD-10)", FontSize = 12.5, FontWeight = FontWeights.Medium, Foreground = Ui.INK2, Margin = new Thickness(2, 4, 0, 5) });
            _vfDxList = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };
            form.Children.Add(_vfDxList);
            // The diagnosis list is drawn from `_vfDx`, which was filled while loading the record.
            VfRenderDx();

            // The ICD-10 search box is added only when not signed. Search results go into
            // `dxResults`, directly below the box.
            if (!_vfSigned)
            {
                // ხელმოწერილზე ICD-10 ძიება ამოიშლება — დამატება/წაშლა მხოლოდ რედაქტირებისას.
                var dxResults = new StackPanel();
                var dxSearch = Ui.SearchBox("ICD-10 ძებნა (კოდი ან დასახელება)…", q => _ = SearchVfDx(q, dxResults), out var dxBox);
                GalveLix.Ax.Aid(dxBox, "vfIcdSearch");
                form.Children.Add(dxSearch);
                form.Children.Add(dxResults);
            }

            // დანიშნულება
            form.Children.Add(new TextBlock { Text = "დანიშნულება (მედიკამენტები)", FontSize = 12.5, FontWeight = FontWeights.Medium, Foreground = Ui.INK2, Margin = new Thickness(2, 8, 0, 5) });
            _vfRxHead = new Grid { Margin = new Thickness(0, 0, 0, 4) };
            // A width of 0 in `VfRxCols` means a star column that takes the leftover space; any
            // other value is a fixed pixel width.
            foreach (var w in VfRxCols) _vfRxHead.ColumnDefinitions.Add(new ColumnDefinition
                { Width = w == 0 ? new GridLength(1, GridUnitType.Star) : new GridLength(w) });
            string[] rxHeadLabels = { R.S("rx.med"), R.S("rx.dose"), R.S("rx.freq"), R.S("rx.dur"), R.S("rx.qty") };
            for (int c = 0; c < rxHeadLabels.Length; c++)
                VfRxTh(rxHeadLabels[c], c);
            // The sixth header cell, an empty one at index 5, is added only when prescription rows
            // can be changed.
            if (!VfRxLocked) VfRxTh("", 5);
            form.Children.Add(_vfRxHead);
            _vfRxList = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };
            form.Children.Add(_vfRxList);
            // Replays the buffered server rows now that `_vfRxList` exists, keeping each row's
            // local id, recipe number and sent flag.
            foreach (var rr2 in rxLocal) VfAddRxRow(rr2.Medication, rr2.Dose, rr2.Freq, rr2.Dur, rr2.Mid, rr2.Qty, rr2.Recipe, rr2.Local, rr2.Schedule, rr2.Sent);
            if (!VfRxLocked)
            {
                // Adding a row first awaits the medication catalogue, then adds a blank row and
                // marks the form dirty for both the server save and the local draft.
                var addRx = Ui.IconButton(0xF067, "მედიკამენტის დამატება", false, async () => { await VfEnsureRxCatalog(); VfAddRxRow("", "", "", ""); VfMarkDirty(); MarkLocalDirty(); });
                addRx.HorizontalAlignment = HorizontalAlignment.Left;
                addRx.Margin = new Thickness(0, 2, 0, 8);
                form.Children.Add(addRx);
            }
            // The sheet gets true when the prescription list has no rows at the moment of the
            // click.
            var openRx = Ui.IconButton(0xF484, "დანიშნულების ფურცელი — ნახვა და ბეჭდვა", true, async () => await VfRxSheet(_vfRxList!.Children.Count == 0));
            openRx.HorizontalAlignment = HorizontalAlignment.Left; openRx.Margin = new Thickness(0, 0, 0, 4);
            form.Children.Add(openRx);
            form.Children.Add(new TextBlock { Text = "შევსების შემდეგ დააჭირე — გაიხსნება ფურცელი პაციენტის მონაცემებით და დანიშნულებით, ქვემოთ კი ექიმის მონაცემები და ხელმოწერა.", FontSize = 11, Foreground = Ui.INK3, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 0, 0, 14) });

            // დოკუმენტები
            form.Children.Add(new Border { Height = 1, Background = Ui.LINE, Margin = new Thickness(0, 6, 0, 12) });
            var docsHdr = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2, 0, 0, 8) };
            docsHdr.Children.Add(new TextBlock { Text = "\uF15C", FontFamily = Ui.F_FA, FontSize = 13, Foreground = Ui.ACC, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
            docsHdr.Children.Add(new TextBlock { Text = "ოფიციალური დოკუმენტები", FontSize = 13, FontWeight = FontWeights.Medium, Foreground = Ui.INK2, VerticalAlignment = VerticalAlignment.Center });
            form.Children.Add(docsHdr);
            var wrow = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
            wrow.Children.Add(VfDocChip(0xF02F, "ვიზიტის ფურცელი", "IV-200-5/ა", () => OpenVizitis()));
            wrow.Children.Add(VfDocChip(0xF0A3, "ცნობა ჯანმრთელობაზე", "IV-100/ა · AI ან ჩემი ჩანაწერით", () => OpenCert()));
            wrow.Children.Add(VfDocChip(0xF02F, "ცნობა — სწრაფი ბეჭდვა", "შენახვის გარეშე", () => QuickPrint()));
            wrow.Children.Add(VfDocChip(0xF484, "დანიშნულების ფურცელი", "", () => OpenRxSheet()));
            wrow.Children.Add(VfDocChip(0xF573, "თანხმობა — მომსახურება", "IV-200-8/ა", () => OpenConsent("s8")));
            wrow.Children.Add(VfDocChip(0xF023, "თანხმობა — პ. მონაცემები", "", () => OpenConsent("pii")));
            wrow.Children.Add(VfDocChip(0xF0EE, "თანხმობა — EHR", "", () => OpenEhrConsent()));
            form.Children.Add(wrow);

            TextBox? fAdd = null;
            // The addendum box exists only in plain signed mode; `fAdd` stays null otherwise, and
            // that decides below whether an addendum save button appears.
            if (_vfSigned)
            {
                // დანამატი — ხელმოწერილ ჩანაწერში მხოლოდ ეს იწერება.
                form.Children.Add(TextZoom.LabelRow(new TextBlock { Text = "დანამატი (addendum)", FontSize = 12.5, FontWeight = FontWeights.Medium, Foreground = Ui.INK2 }, "vf:addendum", new Thickness(2, 8, 0, 5)));
                var addIn = new TextBox
                {
                    Text = normAddendum,
                    FontSize = 13.5,
                    Foreground = Ui.INK, Background = Ui.SURF, BorderBrush = Ui.LINE2, BorderThickness = new Thickness(1),
                    Padding = new Thickness(10, 8, 10, 8), MinHeight = 64, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true,
                };
                fAdd = TextZoom.Attach(addIn, "vf:addendum");
                form.Children.Add(new Border { Child = fAdd, CornerRadius = new CornerRadius(9), Margin = new Thickness(0, 0, 0, 12), ClipToBounds = true });
            }

            // MOH სინქრონიზაცია — ხელმოწერილ ჩანაწერებში
            if (_vfSigned) form.Children.Add(VfMohSection());

            // შეცდომა
            var err = new TextBlock { FontSize = 12.5, Foreground = Ui.RED, Margin = new Thickness(2, 0, 0, 8), Visibility = Visibility.Collapsed, TextWrapping = TextWrapping.Wrap };
            form.Children.Add(err);

            var bot = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 24) };
            // Reset first so a signed record leaves no sign action from an earlier render in the
            // shared field.
            _vfSignAction = null;
            // Edit-signed mode saves the changes through `SignDone`. In draft mode `SaveAll` is
            // the plain save and `SignDone` signs.
            if (_vfEditingSigned)
            {
                _vfSignAction = () => _ = SignDone(reRec, reApt, reVis, reNm);
                bot.Children.Add(Ui.PrimaryButton("ცვლილებების შენახვა", () => _ = SignDone(reRec, reApt, reVis, reNm)));
            }
            else if (!_vfSigned)
            {
                // The flag blocks a second sign while the first `SignDone` is still awaited. The
                // `finally` clears it even when signing throws, so the button works again.
                bool signBusy = false;
                Action signAction = async () =>
                {
                    if (signBusy) return;
                    signBusy = true;
                    try { await SignDone(reRec, reApt, reVis, reNm); }
                    finally { signBusy = false; }
                };
                _vfSignAction = signAction;
                bot.Children.Add(Ui.IconButton(0xF0C7, "შენახვა", false, () => _ = SaveAll()));
                bot.Children.Add(Ui.PrimaryButton("ხელმოწერა და დასრულება", signAction));
            }
            else if (fAdd != null)
            {
                // In signed mode the only bottom action saves the addendum.
                bot.Children.Add(Ui.IconButton(0xF0C7, "დანამატის შენახვა", true, () => _ = SaveAll()));
            }
            form.Children.Add(bot);

            var formCard = Ui.Card(form, new Thickness(22, 20, 22, 10));
            _vfMainHost = new ContentControl { Content = formCard };
            // Each render starts on the "record" tab with no full-card view built yet.
            _vfCardView = null; _vfTab = "record";
            _vfTabRefs = new Dictionary<string, Border>();
            var tabsRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
            tabsRow.Children.Add(VfTab("record", "ჩანაწერი"));
            tabsRow.Children.Add(VfTab("card", "სრული ბარათი"));
            VfTabRefresh("record");
            var rightCol = new StackPanel();
            rightCol.Children.Add(tabsRow);
            rightCol.Children.Add(_vfMainHost);
            Grid.SetColumn(rightCol, 2);
            body.Children.Add(rightCol);
            page.Children.Add(body);
            Host.Child = page;
            // ლოკალური draft — ქსელის გარეშეც არ იკარგება
            _vfLocalTimer?.Stop();
            if (!_vfSigned)
            {
                // The local draft timer exists only for unsigned records. On each 500 ms tick it
                // calls `MarkLocalDirty` while the form is dirty.
                _vfLocalTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
                _vfLocalTimer.Tick += (_, __) => { if (_vfDirty) MarkLocalDirty(); };
                // A draft is looked up by record id and patient uid, and it is offered only when
                // it is a JSON object.
                if (LocalDraft.Load(_vfRecordId, _vfPatientUid) is JsonElement ldoc && ldoc.ValueKind == JsonValueKind.Object)
                {
                    // The saved time is shown in the prompt only when `savedAt` is a string. Any
                    // other kind of value, or a missing one, leaves it out.
                    string savedAt = ldoc.TryGetProperty("savedAt", out var sa) && sa.ValueKind == JsonValueKind.String ? sa.GetString()! : "";
                    if (MessageBox.Show(string.Concat("ნაპოვნია ლოკალურად შენახული შევსება", savedAt != "" ? " (" + savedAt + ")" : "", ".\nსავარაუდოდ სინათლე ან პროგრამა შენახვამდე გაითიშა. აღვადგინო?"), "მონახაზის აღდგენა", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        // Each field takes the draft value and falls back to the value loaded from
                        // the server, which is passed as the default, so a key missing from the
                        // draft keeps the server text.
                        if (_fComplaints != null) _fComplaints.Text = LocalDraft.Field(ldoc, "complaints", normComplaints);
                        if (_fAnamnesis != null) _fAnamnesis.Text = LocalDraft.Field(ldoc, "anamnesis", normAnamnesis);
                        if (_fObjective != null) _fObjective.Text = LocalDraft.Field(ldoc, "objective", normObjective);
                        if (_fConclusion != null) _fConclusion.Text = LocalDraft.Field(ldoc, "conclusion", normConclusion);
                        if (_fRecommendation != null) _fRecommendation.Text = LocalDraft.Field(ldoc, "recommendation", normRec);
                        if (_fBp != null) _fBp.Text = LocalDraft.Field(ldoc, "bp", normBp);
                        if (_fPulse != null) _fPulse.Text = LocalDraft.Field(ldoc, "pulse", normPulse);
                        if (_fTemp != null) _fTemp.Text = LocalDraft.Field(ldoc, "temp", normTemp);
                        if (_fWeight != null) _fWeight.Text = LocalDraft.Field(ldoc, "weight", normWeight);
                        if (_fHeight != null) _fHeight.Text = LocalDraft.Field(ldoc, "height", normHeight);
                        if (_fResp != null) _fResp.Text = LocalDraft.Field(ldoc, "resp", normResp);
                        if (_fCourse != null) _fCourse.Text = LocalDraft.Field(ldoc, "diseaseCourse", normCourse);
                        if (_fComplication != null) _fComplication.Text = LocalDraft.Field(ldoc, "complication", normComplication);
                        if (_fComorbidity != null) _fComorbidity.Text = LocalDraft.Field(ldoc, "comorbidity", normComorb);
                        if (_fTreatment != null) _fTreatment.Text = LocalDraft.Field(ldoc, "treatmentDone", normTreatment);
                        if (_fExams != null) _fExams.Text = LocalDraft.Field(ldoc, "examsDone", normExams);
                        if (_fOutcome != null) _fOutcome.Text = LocalDraft.Field(ldoc, "outcome", normOutcome);
                        // The case type is restored the same way, then the chips are restyled to
                        // match it.
                        _vfCaseType = LocalDraft.Field(ldoc, "caseType", _vfCaseType);
                        RestyleCase();
                        // Diagnoses are replaced only when the draft holds an array; a primary
                        // flag counts only when it is the JSON literal true.
                        if (ldoc.TryGetProperty("dx", out var LdDx) && LdDx.ValueKind == JsonValueKind.Array)
                        {
                            _vfDx.Clear();
                            foreach (var d in LdDx.EnumerateArray())
                            {
                                bool prim = d.TryGetProperty("primary", out var pr) && pr.ValueKind == JsonValueKind.True;
                                _vfDx.Add((DocApi.JS(d, "code"), DocApi.JS(d, "name"), prim));
                            }
                            VfRenderDx();
                        }
                        // Draft prescription rows replace the server rows. They carry no recipe
                        // number and are not marked as sent.
                        if (ldoc.TryGetProperty("rx", out var LdRx) && LdRx.ValueKind == JsonValueKind.Array && _vfRxList != null)
                        {
                            _vfRxList.Children.Clear();
                            foreach (var x in LdRx.EnumerateArray())
                                VfAddRxRow(DocApi.JS(x, "medication"), DocApi.JS(x, "dose"), DocApi.JS(x, "frequency"),
                                    DocApi.JS(x, "duration"), DocApi.JN(x, "productId"), DocApi.JS(x, "qty"), "",
                                    DocApi.JN(x, "id"), DocApi.JS(x, "schedule"), false);
                        }
                        // Marking the form dirty lets the autosave timer push the restored values
                        // to the server.
                        VfMarkDirty();
                    }
                    else
                    {
                        // Choosing "No" deletes the stored draft, so the prompt does not come back
                        // on the next open.
                        LocalDraft.Clear(_vfRecordId, _vfPatientUid);
                    }
                }
            }
            _vfTimer?.Stop();
            if (!_vfSigned)
            {
                // Every three seconds the form is saved through `SaveAll` when it is dirty. Signed
                // records get no autosave; their addendum is saved only with its button.
                _vfTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
                _vfTimer.Tick += (_, __) => { if (_vfDirty) _ = SaveAll(); };
                _vfTimer.Start();
            }
        }
    }
}
