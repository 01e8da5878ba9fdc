/*
 * Edits one visit record inside the doctor's main window. Opening a record first saves or confirms
 * the one already open. Leaving runs VfClose, which stops the autosave timers and resets the
 * current-record fields, so later calls see no open record. The left patient panel runs a local
 * persons query and a server medical-card request at the same time, and drops both results if the
 * patient changed during the wait. The diagnosis handlers keep `_vfDx` with one primary entry, and
 * an ICD-10 search counter hides late replies. Two tabs swap the right-hand host between the
 * record view and a full-card view built when first needed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace brariNia
{
    public partial class DocMainWindow
    {
        // ===================== ვიზიტის ჩანაწერის რედაქტორი: გახსნა, ველები, დიაგნოზი, ჩანართები =====================

        Grid? vitals;                                              // ვიტალების ბადე (RenderEditor ქმნის, VfVitalBox ავსებს)
        /// <summary>
        /// VfTabRefresh swaps this host's content; while it is null, tab switching does nothing.
        /// </summary>
        ContentControl? _vfMainHost;                               // მარჯვენა არე: „ჩანაწერი“ ან „სრული ბარათი“
        /// <summary>
        /// Created by `??=` on the first switch to the card tab and reused on later switches.
        /// </summary>
        UIElement? _vfCardView;                                    // „სრული ბარათის“ ხედი (ზარმაცად იქმნება)
        /// <summary>
        /// Taken from the host when it switches away from the record tab, so switching back
        /// restores the same element with its typed content.
        /// </summary>
        UIElement? _vfRecordView;                                  // „ჩანაწერის“ ხედი (ჩანართების გადართვისას ინახება)
        /// <summary>
        /// Tab key to chip border, filled by VfTab; VfTabRefresh restyles every entry so only the
        /// chosen key looks active.
        /// </summary>
        Dictionary<string, Border> _vfTabRefs = new();
        /// <summary>
        /// Compared in the click handler so that clicking the active tab rebuilds nothing.
        /// </summary>
        string _vfTab = "record";
        /// <summary>
        /// RestyleCase highlights the chip whose key equals `_vfCaseType` and resets all others.
        /// </summary>
        Dictionary<string, Border> _vfCtRefs = new();              // შემთხვევის ტიპის ჩიპები
        /// <summary>
        /// Incremented by each search and by each pick from the results; an awaited reply whose
        /// captured value no longer matches is discarded.
        /// </summary>
        int _vfDxSeq;                                              // ICD-10 ძებნის თანმიმდევრობა (ძველი პასუხი აღარ ჩანს)

        /// <summary>IV-200-5/ა (გასინჯვის ფურცელი) გრაფა → ჩანაწერის/შაბლონის გასაღები (VfTplTargets).</summary>
        static readonly (string from, string to)[] Iv5ToRecord =
        {
            ("complaints", "complaints"), ("anamnesis", "anamnesis"), ("objective", "objective"),
            ("conclusion", "conclusion"), ("recommendation", "recommendation"),
            ("course", "diseaseCourse"), ("complication", "complication"), ("comorbidity", "comorbidity"),
            ("treatment", "treatmentDone"), ("exams", "examsDone"), ("outcome", "outcome"),
        };

        // ---------- გახსნა / გასვლა ----------

        /// <summary>ჩანაწერის გახსნა (recordId ≤ 0 — ახალი, ჯავშანზე/ვიზიტზე მიბმული). წინა ჩანაწერი ჯერ ინახება.</summary>
        private void OpenVisitForm(long recordId, long patientUid, string patientName, long apptId, long visitId)
            => _ = VfOpenAsync(recordId, patientUid, patientName, apptId, visitId);

        /// <summary>
        /// Runs behind OpenVisitForm as a fire-and-forget task, so callers do not wait for the
        /// previous record to be saved.
        /// </summary>
        private async Task VfOpenAsync(long recordId, long patientUid, string patientName, long apptId, long visitId)
        {
            // VfLeaveEditor ends in VfClose, which sets `_vfEditSignedId` to 0. The requested
            // value is read before leaving and written back after, so edit mode survives the
            // switch.
            long editSigned = _vfEditSignedId;                     // გამომძახებელმა შეიძლება ჩასწორების რეჟიმი მოითხოვა
            // Only applies when a record is open. If the user chooses to stay, the new record is
            // not opened.
            if (_vfRecordId > 0 && !await VfLeaveEditor()) return;  // წინა ჩანაწერი ჯერ ინახება
            _vfEditSignedId = editSigned;
            HostScroll?.ScrollToTop();
            await RenderEditor(recordId, patientUid, patientName, apptId, visitId);
        }

        /// <summary>„ჩემი დღე“: ჩანაწერი ინახება (ან ლოკალურად რჩება) და ბრუნდება მთავარ გვერდზე.</summary>
        private async Task RenderToday()
        {
            // If the leave prompt is refused, the editor stays open and no navigation happens.
            if (!await VfLeaveEditor()) return;
            Navigate("myday");
        }

        /// <summary>რედაქტორიდან გასვლა: შეუნახავი ცვლილებების შენახვა/დადასტურება, ტაიმერების გაჩერება.
        /// false — მომხმარებელმა დარჩენა აირჩია.</summary>
        private async Task<bool> VfLeaveEditor()
        {
            while (_vfSaving) await Task.Delay(100);
            // Only unsaved changes in an open record that is not signed need handling; every other
            // case goes straight to closing.
            if (_vfDirty && _vfRecordId > 0 && !_vfSigned)
            {
                // A signed record being edited is not autosaved through SaveAll; the user picks
                // between saving, discarding and staying.
                if (_vfEditingSigned)
                {
                    // Yes saves with VfPutFull, No throws the changes away, and Cancel keeps the
                    // editor open.
                    var a = MessageBox.Show("ხელმოწერილ ჩანაწერში ცვლილებები ჯერ არ არის შენახული.\n\nდიახ — შენახვა (ძველი ვერსია ისტორიაში დარჩება)\nარა — ცვლილებების გაუქმება\nგაუქმება — რედაქტორში დარჩენა",
                        "ჩასწორება", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                    // Cancel keeps the editor open; nothing is cleared.
                    if (a == MessageBoxResult.Cancel) return false;
                    // A failed full save also keeps the editor open, so the edits are not lost.
                    // The local draft is cleared only after a successful save or a No answer.
                    if (a == MessageBoxResult.Yes && !await VfPutFull(_vfRecordId, "ცვლილებები ვერ შეინახა")) return false;
                    LocalDraft.Clear(_vfRecordId, _vfPatientUid);
                }
                else
                {
                    // For an ordinary draft SaveAll runs first. If `_vfDirty` is still set
                    // afterwards, the server save failed, and the user must confirm leaving with
                    // only the local copy kept.
                    await SaveAll();
                    if (_vfDirty && MessageBox.Show("სერვერზე შენახვა ვერ მოხერხდა — შევსება ამ კომპიუტერზე ინახება და ჩანაწერის ხელახლა გახსნისას აღდგება.\n\nმაინც გავიდე?",
                            "ჩანაწერი", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return false;
                }
            }
            // Reached on every path that leaves the editor; every path that stays has already
            // returned false.
            VfClose();
            return true;
        }

        /// <summary>რედაქტორის მდგომარეობის დახურვა (ტაიმერები, ხელმოწერის კლავიში, მიმდინარე ჩანაწერი).</summary>
        private void VfClose()
        {
            // Stopping both timers keeps autosave from firing for a record that is no longer open.
            _vfTimer?.Stop(); _vfLocalTimer?.Stop();
            // Clearing the sign action means a stale signing shortcut cannot act on the closed
            // record.
            _vfSignAction = null;
            _vfDirty = false;
            // With the id at 0, a later VfLeaveEditor or VfOpenAsync skips the save prompts.
            _vfRecordId = 0;
            // Resets the request to edit a signed record, so the next record opens in its normal
            // mode unless a caller sets this again.
            _vfEditSignedId = 0;
            _vfEditingSigned = false;
        }

        /// <summary>„ჩასწორება“ — ხელმოწერილის რედაქტირებაზე გადასვლა; „გაუქმება“ — რედაქტირების შეწყვეტა.</summary>
        private async Task OpenEditSigned(long recordId, long apptId, long visitId, string patientName)
        {
            // Acts as a toggle: if this same record is already in signed-edit mode, the call
            // cancels editing instead of starting it.
            if (_vfEditingSigned && _vfEditSignedId == recordId)
            {
                // Asks for confirmation only when there are unsaved corrections; otherwise
                // cancelling happens silently.
                if (_vfDirty && MessageBox.Show("შეტანილი ჩასწორებები არ შეინახება. გავაუქმო რედაქტირება?", "ჩასწორების გაუქმება",
                        MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
                while (_vfSaving) await Task.Delay(100);
                // Timers stop after any save in progress finishes, so no autosave runs between
                // clearing the draft and the re-render.
                _vfTimer?.Stop(); _vfLocalTimer?.Stop();
                // Drops the locally stored corrections so they are not restored when the record is
                // rendered again.
                LocalDraft.Clear(recordId, _vfPatientUid);
                _vfDirty = false;
                // With the id at 0, the re-render below does not ask for edit mode.
                _vfEditSignedId = 0;
            }
            else _vfEditSignedId = recordId;
            // Re-renders the same record for the same patient; only `_vfEditSignedId` decides
            // whether edit mode is requested.
            await RenderEditor(recordId, _vfPatientUid, patientName, apptId, visitId);
        }

        /// <summary>ჩანაწერის წაშლა (სანაგვეში; მიზეზს DocApi კითხულობს). წარმატებისას — „ჩემი დღე“.</summary>
        private async Task DeleteDraft(long recordId)
        {
            // A record with id 0 or below has never been stored on the server, so there is nothing
            // to delete.
            if (recordId <= 0) return;
            // The prompt names the record as signed or not, and the user must confirm before
            // anything is sent.
            if (MessageBox.Show((_vfSigned ? "ხელმოწერილი ჩანაწერი" : "ჩანაწერი") + " წაიშლება — გადავა სანაგვეში, საიდანაც აღდგენა შესაძლებელია („დოკუმენტები“ → სანაგვე).\n\nგავაგრძელო?",
                    "ჩანაწერის წაშლა", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            // Remembers whether autosave was running, so it can be restarted if the delete fails.
            bool autosave = _vfTimer?.IsEnabled == true;
            // Autosave is stopped and any save in progress is awaited, so no save races the delete
            // request.
            _vfTimer?.Stop();
            while (_vfSaving) await Task.Delay(100);
            // On success the local draft and the editor state are cleared before returning to the
            // day view.
            var (code, j) = await DocApi.DeleteRecord(recordId);
            if (code == 200)
            {
                LocalDraft.Clear(recordId, _vfPatientUid);
                VfClose();
                Navigate("myday");
                return;
            }
            // Autosave resumes only if it had been running and the same record is still open.
            if (autosave && _vfRecordId == recordId) _vfTimer?.Start();
            // A 499 code means the reason dialog was closed, so no error message is shown.
            if (code == 499) return;                                   // მიზეზის ფანჯარა დაიხურა
            // Any other failure code is turned into a message by VfErr, with the fallback text
            // given here.
            MessageBox.Show(VfErr(code, j, "ჩანაწერი ვერ წაიშალა"),
                "ჩანაწერის წაშლა", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>ბეჭდვა / PDF / პაციენტის ფაილებში — ჯერ ინახება, მერე სერვერის ვერსია იხსნება DocForms-ში.</summary>
        private async Task OpenPrint()
        {
            // A record that was never saved has no server version to print.
            if (_vfRecordId <= 0) return;
            while (_vfSaving) await Task.Delay(100);
            // Only ordinary drafts are saved before printing; signed records and signed-record
            // edits print whatever the server already holds.
            if (_vfDirty && !_vfSigned && !_vfEditingSigned) await SaveAll();
            VfPrintRecord(_vfRecordId, _vfPatientUid, _vfPatName);
        }

        /// <summary>ჩასწორების ისტორია და ძველი ვერსიების ბეჭდვა.</summary>
        private Task OpenHistory(long recordId)
        {
            // Runs synchronously and returns a completed task, so it fits handlers that expect a
            // Task.
            VfShowHistory(recordId, _vfPatientUid, _vfPatName);
            return Task.CompletedTask;
        }

        // ---------- პაციენტის ბარათი მარცხნივ ----------

        private void FillPatientPanel(TextBlock name, TextBlock age, StackPanel fill) => _ = VfFillPatient(name, age, fill);

        /// <summary>
        /// Runs behind FillPatientPanel as a fire-and-forget task; the labels and panel passed in
        /// are filled after the two lookups finish.
        /// </summary>
        private async Task VfFillPatient(TextBlock name, TextBlock age, StackPanel fill)
        {
            // The patient id is captured so a switch to another patient during the await can be
            // detected.
            long uid = _vfPatientUid;
            fill.Children.Clear();
            // With no linked patient, the age label is blanked and only a notice is shown; no
            // lookups run.
            if (uid <= 0) { age.Text = ""; fill.Children.Add(new TextBlock { Text = "პაციენტი არ არის მიბმული.", FontSize = 12, Foreground = Ui.INK3, TextWrapping = TextWrapping.Wrap }); return; }
            // The local row query and the server medical-card request start together and are
            // awaited with WhenAll.
            var rowsT = SafeRows("SELECT COALESCE(full_name,''), COALESCE(pid,''), COALESCE(dob,''), COALESCE(gender,''), COALESCE(phone,''), COALESCE(address,'') FROM persons WHERE user_id=@u LIMIT 1", ("@u", uid));
            var mcT = DocApi.GetMedcard(uid);
            await Task.WhenAll(rowsT, mcT);
            // If the editor moved to another patient while waiting, the results are dropped and
            // the panel is left untouched.
            if (uid != _vfPatientUid) return;
            var rows = rowsT.Result;
            var (mcs, mcj) = mcT.Result;
            // Returns column i of the first row, trimmed, or "" when there is no row or the row is
            // short. With no rows every field is "", so the name is left alone and the age label
            // shows "—".
            string S(int i) => rows.Count > 0 && rows[0].Length > i ? GalveLix.Db.S(rows[0][i]).Trim() : "";
            // Only an empty or "—" name label is replaced, so a name already shown by the caller
            // is kept.
            if ((name.Text.Trim() == "" || name.Text == "—") && S(0) != "") name.Text = Ui.CleanName(S(0));
            // Joins only the non-empty age and gender parts with " · ", so one missing part leaves
            // no stray separator.
            string ageTxt = string.Join(" · ", new[] { Ui.AgeShort(S(2)), Ui.GenderLabel(S(3)) }.Where(s => s != ""));
            age.Text = ageTxt == "" ? "—" : ageTxt;

            // Adds a label/value pair to the panel, skipping values that are empty or "—".
            void Line(string label, string value, Brush? fg = null)
            {
                if (value == "" || value == "—") return;
                var sp = new StackPanel { Margin = new Thickness(0, 0, 0, 9) };
                sp.Children.Add(new TextBlock { Text = label, FontSize = 11, Foreground = Ui.INK3 });
                sp.Children.Add(new TextBlock { Text = value, FontSize = 13, FontWeight = FontWeights.Medium, Foreground = fg ?? Ui.INK, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1, 0, 0) });
                fill.Children.Add(sp);
            }
            Line("პირადი ნომერი", Ui.CleanPid(S(1)));
            Line("დაბადების თარიღი", Ui.CleanDate(S(2)));
            Line("ტელეფონი", S(4));
            Line("მისამართი", S(5));
            // Card fields appear only when the request returned 200 with a JSON object; any other
            // reply leaves out the allergy and blood lines.
            if (mcs == 200 && mcj is { ValueKind: JsonValueKind.Object } mc)
            {
                string allergies = DocApi.JS(mc, "allergies").Trim();
                // When the card is loaded, an allergy line is always shown: red text when
                // allergies are filled in, grey placeholder text when they are not.
                Line("ალერგია", allergies == "" ? "არ არის მითითებული" : allergies, allergies == "" ? Ui.INK3 : Ui.RED);
                // Blood group and Rh are joined with a space and trimmed; if both are empty, Line
                // skips the row.
                Line("სისხლის ჯგუფი", (DocApi.JS(mc, "blood_group") + " " + DocApi.JS(mc, "rh")).Trim());
            }
            // If nothing was added, the message tells apart a missing person row from a person
            // with no extra data.
            if (fill.Children.Count == 0)
                fill.Children.Add(new TextBlock { Text = rows.Count == 0 ? "პაციენტის მონაცემები ვერ ჩაიტვირთა." : "დამატებითი მონაცემები არ არის.", FontSize = 12, Foreground = Ui.INK3, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center });
        }

        // ---------- შემთხვევის ტიპი, ვიტალები, ტექსტური ველები ----------

        private void RestyleCase()
        {
            // Every chip is restyled on each call, so exactly the chip matching `_vfCaseType`
            // looks selected, or none if no key matches.
            foreach (var (k, b) in _vfCtRefs)
            {
                bool on = k == _vfCaseType;
                b.Background = on ? Ui.ACCSOFT : Ui.SURF;
                b.BorderBrush = on ? Ui.ACC : Ui.LINE2;
                if (b.Child is TextBlock t) { t.Foreground = on ? Ui.ACCS : Ui.INK2; t.FontWeight = on ? FontWeights.SemiBold : FontWeights.Medium; }
            }
        }

        /// <summary>
        /// Creates a vital-sign box under its label and places it in the given column of the
        /// `vitals` grid.
        /// </summary>
        private TextBox VfVitalBox(string label, string value, int col)
        {
            // Uses VfBox, so in a signed record the box is read-only and typing cannot mark the
            // record dirty.
            var box = VfBox(value, 0);
            box.Padding = new Thickness(8, 6, 8, 6);
            // Every column except the last gets an 8-unit right gap. With four columns, columns
            // 0–2 get the gap and column 3 gets none.
            var sp = new StackPanel { Margin = new Thickness(0, 0, vitals != null && col < vitals.ColumnDefinitions.Count - 1 ? 8 : 0, 0) };
            sp.Children.Add(new TextBlock { Text = label, FontSize = 11.5, Foreground = Ui.INK3, Margin = new Thickness(2, 0, 0, 3), TextTrimming = TextTrimming.CharacterEllipsis });
            sp.Children.Add(new Border { Child = box, CornerRadius = new CornerRadius(8), ClipToBounds = true });
            Grid.SetColumn(sp, col);
            // If `vitals` is null, the box is still returned but is not placed in any grid.
            vitals?.Children.Add(sp);
            return box;
        }

        /// <summary>ეტიკეტიანი მრავალხაზოვანი ველი; host == null — ემატება ფორმას (ვიტალების მშობელს), ვიტალების შემდეგ.</summary>
        private TextBox VfFieldBox(string label, string text, double minHeight, string ctxKey, StackPanel? host)
        {
            // With no host given, the field is added to the panel that holds `vitals`. If `vitals`
            // or its parent panel is missing, the field is created but not shown.
            var box = VfBox(text, minHeight);
            box.TextWrapping = TextWrapping.Wrap;
            box.AcceptsReturn = true;
            box.VerticalContentAlignment = VerticalAlignment.Top;
            // The context aid is attached only when a key is given.
            if (!string.IsNullOrEmpty(ctxKey)) GalveLix.Ax.Aid(box, ctxKey);
            TextZoom.Attach(box, "vf:text");
            var wrap = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
            wrap.Children.Add(new TextBlock { Text = label, FontSize = 12.5, FontWeight = FontWeights.Medium, Foreground = Ui.INK2, Margin = new Thickness(2, 0, 0, 5) });
            wrap.Children.Add(new Border { Child = box, CornerRadius = new CornerRadius(9), ClipToBounds = true });
            (host ?? vitals?.Parent as Panel)?.Children.Add(wrap);
            return box;
        }

        /// <summary>
        /// All editor text boxes share this styling. In a signed record the box is read-only with a
        /// grey background, and no handlers are attached.
        /// </summary>
        private TextBox VfBox(string text, double minHeight)
        {
            var box = new TextBox
            {
                Text = text, FontSize = 13.5, MinHeight = minHeight, IsReadOnly = _vfSigned,
                Foreground = Ui.INK, Background = _vfSigned ? Ui.SURF2 : Ui.SURF, BorderBrush = Ui.LINE2, BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 8, 10, 8),
            };
            if (!_vfSigned)
            {
                // Every keystroke in an editable box marks the record as changed through
                // VfMarkDirty.
                box.TextChanged += (_, __) => VfMarkDirty();
                box.GotFocus += (_, __) => box.BorderBrush = Ui.ACC;
                box.LostFocus += (_, __) => box.BorderBrush = Ui.LINE2;
            }
            return box;
        }

        // ---------- დიაგნოზები (ICD-10) ----------

        private void VfRenderDx()
        {
            // Nothing is drawn until the list panel exists.
            if (_vfDxList == null) return;
            _vfDxList.Children.Clear();
            // An empty diagnosis list shows a placeholder line instead of rows.
            if (_vfDx.Count == 0)
            {
                _vfDxList.Children.Add(new TextBlock { Text = "დიაგნოზი ჯერ არ არის დამატებული.", FontSize = 12, Foreground = Ui.INK3, Margin = new Thickness(2, 0, 0, 4) });
                return;
            }
            // The whole list is rebuilt on every call, so the row indexes always match `_vfDx`
            // after any change.
            for (int i = 0; i < _vfDx.Count; i++)
            {
                // Each row's handlers use their own copy of the index, not the shared loop
                // variable.
                int idx = i;
                var (code, name, primary) = _vfDx[i];
                var g = new Grid();
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var cb = Ui.Badge(code == "" ? "—" : code, Ui.ACCSOFT, Ui.ACCS);
                cb.VerticalAlignment = VerticalAlignment.Center; cb.Margin = new Thickness(0, 0, 10, 0);
                g.Children.Add(cb);
                var nt = new TextBlock { Text = name, FontSize = 13, Foreground = Ui.INK, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(nt, 1); g.Children.Add(nt);
                FrameworkElement prim;
                // The primary diagnosis gets a badge. In an editable record the others get a link
                // to make them primary; in a signed record they get an empty block.
                if (primary) prim = Ui.Badge("ძირითადი", Ui.OKSOFT, Ui.OK);
                else if (!_vfSigned)
                {
                    var pt = new TextBlock { Text = "ძირითადად მონიშვნა", FontSize = 11.5, Foreground = Ui.ACC, Cursor = Cursors.Hand, ToolTip = "ეს დიაგნოზი გახდეს ძირითადი" };
                    pt.MouseLeftButtonUp += (_, e) =>
                    {
                        e.Handled = true;
                        // Sets the primary flag on row idx and clears it on all other rows, so
                        // exactly one diagnosis is primary.
                        for (int k = 0; k < _vfDx.Count; k++) { var (c2, n2, _) = _vfDx[k]; _vfDx[k] = (c2, n2, k == idx); }
                        // Redraws the list and marks the record changed both for the server save
                        // and for the local draft.
                        VfRenderDx(); VfMarkDirty(); MarkLocalDirty();
                    };
                    prim = pt;
                }
                else prim = new TextBlock();
                prim.VerticalAlignment = VerticalAlignment.Center; prim.Margin = new Thickness(10, 0, 0, 0);
                Grid.SetColumn(prim, 2); g.Children.Add(prim);
                // Delete handles are added only when the record can be edited.
                if (!_vfSigned)
                {
                    var del = new TextBlock { Text = "✕", FontSize = 13, Foreground = Ui.INK3, Cursor = Cursors.Hand, Margin = new Thickness(12, 0, 2, 0), VerticalAlignment = VerticalAlignment.Center, ToolTip = "დიაგნოზის წაშლა" };
                    del.MouseLeftButtonUp += (_, e) =>
                    {
                        e.Handled = true;
                        // If the deleted row was primary, the first remaining row becomes primary.
                        // For example, deleting A from [A*, B, C] gives [B*, C].
                        bool wasPrimary = _vfDx[idx].Item3;
                        _vfDx.RemoveAt(idx);
                        if (wasPrimary && _vfDx.Count > 0) { var (c0, n0, _) = _vfDx[0]; _vfDx[0] = (c0, n0, true); }
                        VfRenderDx(); VfMarkDirty(); MarkLocalDirty();
                    };
                    Grid.SetColumn(del, 3); g.Children.Add(del);
                }
                _vfDxList.Children.Add(new Border
                {
                    Child = g, Background = Ui.SURF, BorderBrush = primary ? Ui.ACCBORDER : Ui.LINE, BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(9), Padding = new Thickness(10, 7, 10, 7), Margin = new Thickness(0, 0, 0, 6),
                });
            }
        }

        /// <summary>ICD-10 ძებნა (კოდი ან დასახელება); არჩევა ამატებს დიაგნოზს (პირველი — ძირითადი).</summary>
        private async Task SearchVfDx(string query, StackPanel results)
        {
            // Each call takes a new sequence number before awaiting. Only the reply whose number
            // still matches `_vfDxSeq` is drawn.
            int my = ++_vfDxSeq;
            results.Children.Clear();
            string q = (query ?? "").Trim();
            // Queries shorter than 2 characters only clear the results. The sequence number has
            // already been bumped, so an older search still in flight will not draw.
            if (q.Length < 2) return;
            var (code, j) = await DocApi.Icd10(q);
            // A newer search or a pick happened during the await, so this reply is discarded.
            if (my != _vfDxSeq) return;
            results.Children.Clear();
            TextBlock Note(string t) => new TextBlock { Text = t, FontSize = 12, Foreground = Ui.INK3, Margin = new Thickness(4, 0, 0, 10), TextWrapping = TextWrapping.Wrap };
            if (code != 200 || j is null)
            {
                // The message depends on the code: 0 means no connection, 404 means the search is
                // not available on the server, any other code is shown as a number.
                results.Children.Add(Note(code == 0 ? "სერვერთან კავშირი ვერ დამყარდა." : code == 404 ? "ICD-10 ძებნა სერვერზე ჯერ არ არის დაყენებული." : "ძებნა ვერ მოხერხდა (" + code + ")."));
                return;
            }
            // Accepts either a bare JSON array or an object with a "rows" array; any other shape
            // becomes default and is reported as not found.
            var arr = j.Value.ValueKind == JsonValueKind.Array ? j.Value
                : j.Value.ValueKind == JsonValueKind.Object && j.Value.TryGetProperty("rows", out var rr) && rr.ValueKind == JsonValueKind.Array ? rr : default;
            if (arr.ValueKind != JsonValueKind.Array || arr.GetArrayLength() == 0) { results.Children.Add(Note("„" + q + "“ — ვერ მოიძებნა.")); return; }
            var list = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            // At most 20 results are shown.
            foreach (var x in arr.EnumerateArray().Take(20))
            {
                string c = DocApi.JS(x, "code").Trim(), n = DocApi.JS(x, "name").Trim();
                // Entries with neither a code nor a name are skipped.
                if (c == "" && n == "") continue;
                var rg = new Grid();
                rg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                rg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                rg.Children.Add(new TextBlock { Text = c, FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = Ui.ACCS, MinWidth = 64, Margin = new Thickness(0, 0, 8, 0) });
                var nb = new TextBlock { Text = n, FontSize = 12.5, Foreground = Ui.INK, TextTrimming = TextTrimming.CharacterEllipsis };
                Grid.SetColumn(nb, 1); rg.Children.Add(nb);
                var row = new Border { Child = rg, Padding = new Thickness(10, 6, 10, 6), CornerRadius = new CornerRadius(7), Background = Brushes.Transparent, Cursor = Cursors.Hand, ToolTip = n };
                row.MouseEnter += (_, __) => row.Background = Ui.ACCSOFT;
                row.MouseLeave += (_, __) => row.Background = Brushes.Transparent;
                row.MouseLeftButtonUp += (_, e) =>
                {
                    e.Handled = true;
                    // Bumping the sequence makes any search still in flight discard its reply
                    // after this pick.
                    ++_vfDxSeq;
                    results.Children.Clear();
                    // A diagnosis already in the list with the same code and name is not added
                    // again.
                    if (_vfDx.Any(d => d.Item1 == c && d.Item2 == n)) return;
                    // The new diagnosis becomes primary only when no entry is primary yet, so the
                    // first one added to an empty list is primary.
                    _vfDx.Add((c, n, !_vfDx.Any(d => d.Item3)));
                    VfRenderDx(); VfMarkDirty(); MarkLocalDirty();
                };
                list.Children.Add(row);
            }
            results.Children.Add(new Border { Child = list, Background = Ui.SURF, BorderBrush = Ui.LINE2, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(9), Padding = new Thickness(4), Margin = new Thickness(0, -6, 0, 12) });
        }

        // ---------- ჩანართები: „ჩანაწერი“ / „სრული ბარათი“ ----------

        private UIElement VfTab(string key, string label)
        {
            // Builds a clickable tab chip and registers it under its key. A second tab with the
            // same key replaces the first in `_vfTabRefs`.
            var b = new Border
            {
                BorderBrush = Ui.LINE2, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(9),
                Padding = new Thickness(Ui.S3, 8, Ui.S3, 8), Margin = new Thickness(0, 0, 8, 0), Cursor = Cursors.Hand,
                Child = new TextBlock { Text = label, FontFamily = Ui.F_ACC, FontSize = 13, FontWeight = FontWeights.Medium, Foreground = Ui.INK2 },
            };
            Ui.TabChrome(b, false);
            // Clicking the tab that is already active does nothing.
            b.MouseLeftButtonUp += (_, e) => { e.Handled = true; if (_vfTab != key) VfTabRefresh(key); };
            _vfTabRefs[key] = b;
            return b;
        }

        /// <summary>
        /// Before switching, saves the host's current content as the record view unless it is the
        /// card view, so the record view can be put back later.
        /// </summary>
        private void VfTabRefresh(string key)
        {
            if (_vfMainHost == null) return;
            if (_vfMainHost.Content is UIElement cur && !ReferenceEquals(cur, _vfCardView)) _vfRecordView = cur;
            _vfTab = key;
            foreach (var (k, b) in _vfTabRefs) VfTabStyle(b, k == key);
            if (key == "card")
            {
                // The card view is built on the first switch and reused after that.
                _vfCardView ??= VfBuildCardView();
                _vfMainHost.Content = _vfCardView;
            }
            else _vfMainHost.Content = _vfRecordView;
        }

        /// <summary>
        /// The chip's child may be a panel of text blocks or a single text block; every text in it
        /// gets the active or inactive colour.
        /// </summary>
        private static void VfTabStyle(Border b, bool on)
        {
            Ui.TabChrome(b, on);
            b.BorderBrush = on ? Ui.ACC : Ui.LINE2;
            var texts = b.Child is Panel p ? p.Children.OfType<TextBlock>() : b.Child is TextBlock one ? new[] { one } : Array.Empty<TextBlock>();
            foreach (var t in texts) t.Foreground = on ? Ui.WHITE : Ui.INK2;
        }

        /// <summary>„სრული ბარათი“ რედაქტორის შიგნით: პაციენტის ბარათის ჩანართები (ShowPcTab / PcSet / PcLoadCounts)
        /// ამ ხედის ჩანართების ზოლში და შიგთავსში.</summary>
        private UIElement VfBuildCardView()
        {
            // Shares the `_pc*` state of the patient-card screen. Switching to another patient
            // resets the tab to "history" and clears the counters; the same patient keeps its last
            // tab.
            long uid = _vfPatientUid;
            // With no linked patient, an empty-state card is returned instead.
            if (uid <= 0) return Ui.Card(Ui.EmptyState("პაციენტი არ არის მიბმული.", 0xF2C2), new Thickness(22, 20, 22, 16));
            if (uid != _pcUid) { _pcTab = "history"; Array.Clear(_pcCnt); }
            _pcUid = uid;
            _pcName = Ui.CleanName(_vfPatName);
            _pcCache.Clear();                        // ქეშის ელემენტები სხვა ბარათის პანელს ეკუთვნის
            _pcCacheUid = uid;
            var bar = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
            var content = new StackPanel();
            // The tab bar and content panel are assigned before ShowPcTab, so it draws into this
            // view.
            _pcTabBar = bar;
            _pcContent = content;
            ShowPcTab(_pcTab);
            var sp = new StackPanel();
            sp.Children.Add(bar);
            sp.Children.Add(content);
            return Ui.Card(sp, new Thickness(22, 20, 22, 16));
        }
    }
}
