/*
 * Builds the patient card's Documents or Files tab and its Visits tab. FillDocsTab starts three
 * loads at once: the documents query, the server file list from ApiClient, and the eTicket form
 * days (docs tab only). DocsWithCardForms then merges the form days into the document rows. Each
 * row is classified as a card form, an exam form, a consent form or a plain file, and drawn as a
 * tile or a list row. Both fill methods compare _pcTab after awaiting, so a result for a tab the
 * user has already left is dropped rather than passed to PcSet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GalveLix;

namespace brariNia;

public partial class DocMainWindow : Window
{
    /// <summary>The Documents tab's rows (also its count, PcLoadCounts): the documents with the eTicket form days (LoadEtkFormDays).</summary>
    static List<object[]> DocsWithCardForms(List<object[]> rows, List<object[]> cardDays)
    {
        // Each form day becomes a seven-column row in the same positions as the query rows: day, a
        // fixed category label, form name, empty type and path, the mark, and the name from c[2].
        // The ordinal descending sort on the day string puts the newest first. Without form days,
        // the query's created-DESC order is kept.
        if (cardDays.Count > 0)
        {
            rows = rows.Concat(cardDays.Select(c => new object[] { Db.S(c[1]), "ფორმა", Db.S(c[0]), "", "", ETK_DOC_MARK, Db.S(c[2]) }))
                       .OrderByDescending(r => Db.S(r[0]), StringComparer.Ordinal).ToList();
        }
        // Collapse duplicates: a card row wins over other rows with the same title and day; other duplicates show once.
        {
            // The keys are CardFormTitle plus "|" plus day for card rows that have a title. For
            // example, a card row titled X on day D gives "X|D".
            var virt = new HashSet<string>(rows.Where(r => Db.S(r[5]) == ETK_DOC_MARK && CardFormTitle(r) != "")
                .Select(r => CardFormTitle(r) + "|" + Db.S(r[0])));
            var seen = new HashSet<string>();
            rows = rows.Where(r =>
            {
                // Card rows are always kept, even when two of them share a key.
                if (Db.S(r[5]) == ETK_DOC_MARK) return true;
                var hh = CardFormTitle(r);
                // A row with no card title is never collapsed.
                if (hh == "") return true;
                var hi = hh + "|" + Db.S(r[0]);
                // A plain row with key "X|D" is dropped if a card row made that key. Otherwise
                // seen.Add returns false from the second occurrence on, so only the first in the
                // current order survives.
                return !virt.Contains(hi) && seen.Add(hi);
            }).ToList();
        }
        return rows;
    }

    /// <summary>
    /// filesTab chooses between PC_FILES_PRED and its negation, and decides whether form days are
    /// loaded at all.
    /// </summary>
    async void FillDocsTab(long uid, bool filesTab)
    {
        var tab = filesTab ? "files" : "docs";
        var typeClause = filesTab ? " AND " + PC_FILES_PRED
                                   : " AND NOT " + PC_FILES_PRED;
        // Columns are read by position below: 0 day, 1 category, 2 file name, 3 type, 4 path, 5
        // form type, 6 pad, 7 title, 8 doc_id. The empty pad keeps slot 6, which card rows use for
        // a name, so that title and id sit at 7 and 8. Files with an unrestored deletion are
        // excluded, and only the 200 newest are kept.
        var rowsT = SafeRows(
            "SELECT substr(COALESCE(created,''),1,10) d, COALESCE(NULLIF(category,''), NULLIF(doc_type,''), 'ფაილი') cat," +
            " COALESCE(file_name,'') fn, COALESCE(doc_type,'') dt, COALESCE(file_path,'') fp, COALESCE(form_type,'') ft, '' pad," +
            $" COALESCE((SELECT t.title FROM document_titles t WHERE t.clinic_id=documents.clinic_id AND t.user_id=documents.user_id AND t.file_name=documents.file_name),'') ttl, COALESCE(doc_id,0) did FROM documents WHERE user_id=@u{typeClause}" +
            " AND NOT EXISTS (SELECT 1 FROM document_deletions x WHERE x.user_id=documents.user_id AND x.file_name=documents.file_name AND x.restored_at IS NULL)" +
            " ORDER BY created DESC LIMIT 200",
            ("@u", uid));
        // All three tasks are created before the single await, so they run concurrently.
        var onDiskT = ApiClient.Files(uid);
        Task<List<object[]>> cardT = filesTab ? Task.FromResult(new List<object[]>()) : LoadEtkFormDays(uid);
        await Task.WhenAll(rowsT, onDiskT, cardT);
        if (_pcTab != tab) return; // stale
        var rows = DocsWithCardForms(rowsT.Result, cardT.Result);
        var box = new StackPanel();
        var actRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        actRow.Children.Add(Ui.IconButton(0xf093, "დოკუმენტის ატვირთვა", true, () => DocNew()));
        actRow.Children.Add(Ui.IconButton(0xf02f, "სკანირება", false, () => Scan()));
        box.Children.Add(actRow);
        // With no rows, the upload and scan buttons still show, but the view toggle and footer do
        // not.
        if (rows.Count == 0) { box.Children.Add(Ui.EmptyState("დოკუმენტი არ არის ატვირთული.", 0xf15b)); PcSet(box, uid); return; }
        var onDisk = onDiskT.Result;
        // moreHere counts the rows that can be opened and picks which footer hint is shown.
        int moreHere = 0;
        // Switching view saves the preference and refreshes, which calls this fill again with the
        // new _docsGrid.
        var docSwitch = Ui.ViewToggle(_docsGrid, toGrid => { PrefSet("viewDocs", toGrid); PcRefreshData(); });
        docSwitch.Margin = new Thickness(0, 0, 0, 12);
        box.Children.Add(docSwitch);
        if (_docsGrid)
        {
            var wrap0 = new WrapPanel();
            foreach (var r in rows)
            {
                var isoD = Db.S(r[0]); var catC = Db.S(r[1]);
                var fn = Db.S(r[2]).Trim(); var dtC = Db.S(r[3]);
                // nameC is the last segment of the stored path, falling back to file_name. It is
                // the key for the server file list, for opening the file and for choosing its
                // icon.
                var path0 = Db.S(r[4]).Trim(); var nameC = Path.GetFileName(path0 != "" ? path0 : fn);
                bool cardDoc = Db.S(r[5]) == ETK_DOC_MARK;
                bool exRow = !cardDoc && (IsExamForm(Db.S(r[5])) || IsExamForm(fn) || IsExamForm(dtC));
                // Consent is checked only for rows that are neither card nor exam rows. Medical
                // consent is tested before data consent, so it wins if both match.
                string consentTitle = !cardDoc && !exRow ? (IsMedConsentForm(Db.S(r[5])) || IsMedConsentForm(dtC) || IsMedConsentForm(fn) ? MED_CONSENT_FORM : (IsDataConsentForm(Db.S(r[5])) || IsDataConsentForm(dtC) || IsDataConsentForm(fn) ? DATA_CONSENT_FORM : "")) : "";
                bool isConsent = consentTitle != "";
                // A consent row is treated as a card form under its fixed title, so it opens
                // through OpenCardForm and uses the card display and icon.
                if (isConsent) { cardDoc = true; fn = consentTitle; }
                // Only real card rows pass a name from column 6; consent rows pass an empty name.
                string cardName = cardDoc && !isConsent && r.Length > 6 ? Ui.CleanName(Db.S(r[6])) : "";
                Action open = cardDoc ? () => OpenCardForm(uid, isoD, fn, cardName)
                    : exRow ? () => OpenExamPicker(uid, this)
                    : () => OpenDocFile(uid, nameC, catC);
                // Card forms show EtkShort plus their code, and IsCardForm forms get the fixed
                // IV-200/ა suffix instead. Other rows use the document_titles title if one is set,
                // else DocDisplayName.
                string disp = cardDoc
                    ? EtkShort(fn) + (EtkCode(fn) != "" && !IsCardForm(fn) ? " " + EtkCode(fn) : IsCardForm(fn) ? " IV-200/ა" : "")
                    : (r.Length > 7 && Db.S(r[7]).Trim() != "" ? Db.S(r[7]).Trim() : DocDisplayName(nameC, dtC));
                // Card and exam rows count as available whatever the file list says; plain rows
                // only when the server list contains nameC.
                var onDiskHere = (nameC != "" && onDisk.Contains(nameC)) || exRow || cardDoc;
                if (onDiskHere) moreHere++;
                int sg; Brush icon, sco;
                if (!cardDoc) (sg, icon, sco) = DocIcon(nameC);
                else if (!IsCardForm(fn)) { icon = Ui.PURPSOFT; sco = Ui.PURP; sg = 0xf15c; }
                else { icon = Ui.ACCSOFT; sco = Ui.ACCS; sg = 0xf2c2; }
                var wrapper = new Border { Width = 150, Margin = new Thickness(0, 0, 12, 12), Background = Ui.SURF, BorderBrush = Ui.LINE, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), ClipToBounds = true };
                // Unavailable tiles get neither the hand cursor nor any click handlers, and are
                // dimmed instead.
                if (onDiskHere) wrapper.Cursor = Cursors.Hand;
                else wrapper.Opacity = 0.62;
                var h = new StackPanel();
                var thumb = new Border { Height = 92, Background = icon }; thumb.Child = Ui.Fa(sg, 30, sco); h.Children.Add(thumb);
                // The exam glyph replaces the default icon. Image thumbnails load only for
                // available non-card rows, while a PDF thumbnail loads for any available row whose
                // nameC ends in .pdf.
                if (exRow) thumb.Child = Ui.Fa(0xf46d, 30, sco);
                else if (!cardDoc && onDiskHere && DocIsImg(nameC)) LoadDocThumb(thumb, uid, nameC, false);
                else if (onDiskHere && Path.GetExtension(nameC).ToLowerInvariant() == ".pdf") LoadDocThumb(thumb, uid, nameC, true);
                var body = new StackPanel { Margin = new Thickness(11, 9, 11, 11) };
                var nm = new TextBlock { Text = disp, FontSize = 12, Foreground = Ui.INK, FontWeight = FontWeights.Medium, TextTrimming = TextTrimming.CharacterEllipsis };
                // No tooltip is set for an empty name or for the plain scan label.
                if (disp != "" && disp != "სკანი") nm.ToolTip = disp;
                body.Children.Add(nm);
                if (isoD != "" && isoD != "—") body.Children.Add(new TextBlock { Text = Ui.CleanDate(isoD), FontSize = 10.5, Foreground = Ui.INK3, Margin = new Thickness(0, 2, 0, 0) });
                if (!onDiskHere) body.Children.Add(new TextBlock { Text = "მხოლოდ eTicket-ში", FontSize = 10, Foreground = Ui.INK3, Margin = new Thickness(0, 3, 0, 0) });
                // Card rows have only seven columns, so they get id 0 and no trash button.
                var fileEntryId = r.Length > 8 ? Ui.ToL(r[8]) : 0L;
                if (fileEntryId > 0)
                {
                    var tBtn = PcTrashBtn("„" + disp + "“", () => DocFileTrash(fileEntryId, fn), tab);
                    tBtn.HorizontalAlignment = HorizontalAlignment.Right; tBtn.Margin = new Thickness(0, 2, 0, 0);
                    body.Children.Add(tBtn);
                }
                h.Children.Add(body);
                wrapper.Child = h;
                if (onDiskHere)
                {
                    wrapper.MouseEnter += (s2, e2) => wrapper.Background = Ui.SURF2;
                    wrapper.MouseLeave += (s2, e2) => wrapper.Background = Ui.SURF;
                    // Marking the click handled stops it from reaching handlers on parent
                    // elements.
                    wrapper.MouseLeftButtonUp += (s2, e2) => { e2.Handled = true; open(); };
                }
                wrap0.Children.Add(wrapper);
            }
            box.Children.Add(wrap0);
        }
        else
        {
            // The list view repeats the tile view's classification step by step, so a change to
            // one branch must be mirrored in the other.
            foreach (var r in rows)
            {
                var isoD = Db.S(r[0]); var catC = Db.S(r[1]);
                var fn = Db.S(r[2]).Trim(); var dtC = Db.S(r[3]);
                var path0 = Db.S(r[4]).Trim(); var nameC = Path.GetFileName(path0 != "" ? path0 : fn);
                bool cardDoc = Db.S(r[5]) == ETK_DOC_MARK;
                bool exRow = !cardDoc && (IsExamForm(Db.S(r[5])) || IsExamForm(fn) || IsExamForm(dtC));
                string consentTitle = !cardDoc && !exRow ? (IsMedConsentForm(Db.S(r[5])) || IsMedConsentForm(dtC) || IsMedConsentForm(fn) ? MED_CONSENT_FORM : (IsDataConsentForm(Db.S(r[5])) || IsDataConsentForm(dtC) || IsDataConsentForm(fn) ? DATA_CONSENT_FORM : "")) : "";
                bool isConsent = consentTitle != "";
                if (isConsent) { cardDoc = true; fn = consentTitle; }
                string cardName = cardDoc && !isConsent && r.Length > 6 ? Ui.CleanName(Db.S(r[6])) : "";
                Action open = cardDoc ? () => OpenCardForm(uid, isoD, fn, cardName)
                    : exRow ? () => OpenExamPicker(uid, this)
                    : () => OpenDocFile(uid, nameC, catC);
                string disp = cardDoc
                    ? EtkShort(fn) + (EtkCode(fn) != "" && !IsCardForm(fn) ? " " + EtkCode(fn) : IsCardForm(fn) ? " IV-200/ა" : "")
                    : (r.Length > 7 && Db.S(r[7]).Trim() != "" ? Db.S(r[7]).Trim() : DocDisplayName(nameC, dtC));
                var onDiskHere = (nameC != "" && onDisk.Contains(nameC)) || exRow || cardDoc;
                if (onDiskHere) moreHere++;
                int sg; Brush icon, sco;
                if (!cardDoc) (sg, icon, sco) = DocIcon(nameC);
                else if (!IsCardForm(fn)) { icon = Ui.PURPSOFT; sco = Ui.PURP; sg = 0xf15c; }
                else { icon = Ui.ACCSOFT; sco = Ui.ACCS; sg = 0xf2c2; }
                // Exam rows swap only the glyph here; the colours come from DocIcon.
                if (exRow) sg = 0xf46d;
                // There are five columns: icon, name (taking the rest of the width), date, open
                // button or badge, and trash.
                var rowG = new Grid();
                rowG.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                rowG.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                rowG.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                rowG.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                rowG.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var fileEntryId = r.Length > 8 ? Ui.ToL(r[8]) : 0L;
                if (fileEntryId > 0) { var tBtn = PcTrashBtn("„" + disp + "“", () => DocFileTrash(fileEntryId, fn), tab); Grid.SetColumn(tBtn, 4); rowG.Children.Add(tBtn); }
                var iconBg = new Border { Width = 38, Height = 38, CornerRadius = new CornerRadius(9), Background = icon, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center }; iconBg.Child = Ui.Fa(sg, 15, sco);
                var dt = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                dt.Children.Add(new TextBlock { Text = disp, FontSize = 13, Foreground = Ui.INK, FontWeight = FontWeights.Medium, TextTrimming = TextTrimming.CharacterEllipsis });
                // The raw file name appears as a second line unless it is empty, the text NULL, an
                // auto-named ფაილი__ entry, or the same as the display name.
                if (fn != "" && !fn.Equals("NULL", StringComparison.OrdinalIgnoreCase) && !fn.StartsWith("ფაილი__") && fn != disp)
                    dt.Children.Add(new TextBlock { Text = fn, FontSize = 11.5, Foreground = Ui.INK3, TextTrimming = TextTrimming.CharacterEllipsis });
                Grid.SetColumn(dt, 1);
                rowG.Children.Add(iconBg); rowG.Children.Add(dt);
                if (isoD != "" && isoD != "—")
                {
                    var dt2 = new TextBlock { Text = Ui.CleanDate(isoD), FontSize = 11.5, Foreground = Ui.INK3, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) }; Grid.SetColumn(dt2, 2); rowG.Children.Add(dt2);
                }
                if (onDiskHere)
                {
                    // Card and exam rows get the view-text label with the flag set to true; plain
                    // files get the open label.
                    var btn = Ui.SmallButton(exRow || cardDoc ? "ტექსტის ნახვა" : "გახსნა", exRow || cardDoc, open);
                    btn.VerticalAlignment = VerticalAlignment.Center; btn.Margin = new Thickness(0); Grid.SetColumn(btn, 3); rowG.Children.Add(btn);
                }
                else
                {
                    // Rows not on the server get a badge in the button's column, so they offer
                    // nothing to click.
                    var bExA = Ui.Badge("მხოლოდ eTicket-ში", Ui.SURF2, Ui.INK3);
                    bExA.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(bExA, 3); rowG.Children.Add(bExA);
                }
                var sc = new Border { Background = Ui.SURF, BorderBrush = Ui.LINE, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 0, 0, 6), Child = rowG };
                if (onDiskHere)
                {
                    sc.Cursor = Cursors.Hand;
                    sc.MouseEnter += (s, e) => sc.Background = Ui.SURF2;
                    sc.MouseLeave += (s, e) => sc.Background = Ui.SURF;
                    sc.MouseLeftButtonUp += (s, e) => { e.Handled = true; open(); };
                }
                else sc.Opacity = 0.65;
                box.Children.Add(sc);
            }
        }
        // The hint differs depending on whether at least one row could be opened.
        box.Children.Add(new TextBlock { Text = moreHere > 0
            ? "დააკლიკე ხელმისაწვდომ ფაილს გასახსნელად. „მხოლოდ eTicket-ში“ მონიშნულის შიგთავსი ჯერ ძველ სისტემაშია."
            : "ამ პაციენტის ფაილების შიგთავსი ჯერ მხოლოდ ძველ eTicket სისტემაშია (მეტამონაცემი ჩანს; გახსნა — რესეფშენიდან).",
            FontSize = 11, Foreground = Ui.INK3, Margin = new Thickness(4, 8, 0, 0), TextWrapping = TextWrapping.Wrap });
        PcSet(box, uid);
    }

    async void FillVisitsTab(long uid)
    {
        var tab = "visits";
        var box = new StackPanel();
        // start is stored as dd/mm/yyyy text. The LIKE pattern keeps only that shape, and the
        // ORDER BY rebuilds yyyymmdd so the string sort runs newest first, with at most 80 rows.
        // For example, 05/03/2021 sorts as 20210305.
        var vrT = SafeRows("SELECT substr(start,1,10) d, COALESCE(NULLIF(doctor,''),'') doc, COALESCE(service,'') svc, COALESCE(id,0) FROM visits WHERE patient_id=@u AND start LIKE '__/__/____%' ORDER BY substr(start,7,4)||substr(start,4,2)||substr(start,1,2) DESC LIMIT 80", ("@u", uid));
        var daysT = VisitTextDays(uid);
        await Task.WhenAll(vrT, daysT);
        // As in the documents tab, results are discarded if the user has moved to another tab.
        if (_pcTab != tab) return;
        var vr = vrT.Result;
        if (vr.Count == 0) { box.Children.Add(Empty("ლეგასი ვიზიტი არ არის.")); PcSet(box, uid); return; }
        var docDaysV = daysT.Result;
        // Every row receives the same set of days that have text values, and the visit id comes
        // from column 3.
        foreach (var z in vr) box.Children.Add(LegacyVisitRow(uid, Ui.ToL(z[3]), Db.S(z[0]), Db.S(z[1]), Db.S(z[2]), docDaysV, true));
        PcSet(box, uid);
    }

    /// <summary>
    /// Returns the distinct MV_DAY values from the patient's med_values rows as strings; duplicates
    /// collapse into the set.
    /// </summary>
    async Task<HashSet<string>> VisitTextDays(long uid)
        => new HashSet<string>((await SafeRows("SELECT DISTINCT " + MV_DAY + " FROM med_values v WHERE v.patient_id=@u", ("@u", uid))).Select(r => Db.S(r[0])));
}
