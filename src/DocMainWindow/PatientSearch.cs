/*
 * Builds the doctor's patient-search page and redraws its result list whenever the query, the
 * scope or the view changes. PagePatients assembles the header, scope toggle, search box, view
 * toggle and result panel, and stores the box and panel in fields so the two toggles can re-run
 * the search. PatSearch queries either the doctor's own patients or the whole persons table, and
 * uses a generation counter to discard answers that arrive after a newer search has begun. Each
 * returned row is drawn either as a grid card or as a list row, and both open the patient card on
 * click.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using GalveLix;

namespace brariNia
{
public partial class DocMainWindow
{
    UIElement PagePatients()
    {
        var root = new StackPanel();
        root.Children.Add(DocHeader("პაციენტები", "მოძებნე სახელით, პ/ნ-ით ან ტელეფონით", new[] {
            "„ჩემი პაციენტები“ — ვინც შენთან იყო; „ყველა“ — კლინიკის მთელი ბაზა (ძებნით).",
            "ეძებე სახელით, პირადი ნომრით ან ტელეფონით; სია/ბადე გადამრთველით ხედს შეცვლი.",
            "პაციენტზე დაჭერით იხსნება სრული ბარათი — ისტორია, დიაგნოზები, წამლები, ფორმები, დოკუმენტები.",
            "Ctrl+F — სწრაფად ძებნაზე გადასვლა." },
            PatScopeToggle()));
        // The panel is kept in _patResults and the box in _patSearchBox so the scope and view
        // toggles can re-run the current search.
        var results = new StackPanel();
        _patResults = results;
        TextBox box;
        root.Children.Add(Ui.SearchBox("პაციენტის ძებნა…", q => PatSearch(results, q), out box));
        Ax.Aid(box, "patSearch");
        _patSearchBox = box;
        // When switching between grid and list, the current query is re-run so the results are
        // redrawn in the new layout. Text equal to the box's Tag counts as no query.
        var toggle = Ui.ViewToggle(_patGrid, g =>
        {
            _patGrid = g;
            var q = (_patSearchBox != null && _patSearchBox.Text != (string)_patSearchBox.Tag) ? _patSearchBox.Text.Trim() : "";
            if (_patResults != null) PatSearch(_patResults, q);
        });
        toggle.Margin = new Thickness(0, 0, 0, 12);
        root.Children.Add(toggle);
        root.Children.Add(results);
        // Runs an initial empty search. In "mine" mode this lists the doctor's patients, and in
        // "all" mode it shows the prompt to type.
        PatSearch(results, "");
        return root;
    }

    UIElement PatScopeToggle()
    {
        // Index 0 selects the doctor's own patients and index 1 selects everyone. The selected
        // index comes from the current _patMineOnly value.
        return Ui.Segmented(new[] { "ჩემი პაციენტები", "ყველა" }, _patMineOnly ? 0 : 1, i =>
        {
            var m = (i == 0);
            // Clicking the segment that is already active does nothing, which avoids a redundant
            // query.
            if (_patMineOnly == m) return;
            _patMineOnly = m;
            var q = (_patSearchBox != null && _patSearchBox.Text != (string)_patSearchBox.Tag) ? _patSearchBox.Text.Trim() : "";
            if (_patResults != null) PatSearch(_patResults, q);
        }, null);
    }

    async void PatSearch(StackPanel box, string q)
    {
        // Every call takes a new generation number. After each await, a result whose number is no
        // longer current is dropped, so a slow earlier query never overwrites a newer one.
        int gen = ++_psGen;
        q = (q ?? "").Trim();
        long doc = 0;
        // The doctor's uid is resolved only in "mine" mode. The generation is checked again
        // because typing can continue while this await runs.
        if (_patMineOnly) { doc = await EnsureDocUid(); if (gen != _psGen) return; }
        // Searching the whole base needs at least two characters. For example, "a" shows the
        // prompt, while "ab" runs the query. In "mine" mode an empty query is allowed.
        if (!_patMineOnly && q.Length < 2)
        {
            box.Children.Clear();
            box.Children.Add(new TextBlock { Text = "ჩაწერე სახელი, პ/ნ ან ტელეფონი…", Foreground = Ui.INK3, FontSize = 13, Margin = new Thickness(4, 6, 0, 0) });
            return;
        }
        // The query is wrapped for a substring match. For example, "555" becomes "%555%" and is
        // bound as a parameter.
        var like = "%" + q + "%";

        List<object[]> rows;
        if (_patMineOnly)
        {
            // With no resolved uid (0 or less), the "mine" query cannot be run, so a warning is
            // shown instead.
            if (doc <= 0)
            {
                box.Children.Clear();
                box.Children.Add(new TextBlock { Text = "ვერ დადგინდა თქვენი იდენტიფიკატორი — გახსენით „ჩემი დღე\u201c ერთხელ, შემდეგ დაბრუნდით.", Foreground = Ui.WARN, FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 6, 0, 0) });
                return;
            }
            // A patient counts as the doctor's if their user_id appears in that doctor's records,
            // visits or appointments. The name is matched case-insensitively with ILIKE, while pid
            // and phone use LIKE. When @q is empty, the filter passes every row.
            rows = await SafeRows(@"SELECT p.person_id, p.user_id, p.full_name, p.pid, p.dob, p.gender, p.phone FROM persons p
JOIN ( SELECT patient_uid uid FROM doc_records WHERE doctor_uid=@d AND patient_uid IS NOT NULL
 UNION SELECT patient_id FROM visits WHERE doctor_id=@d AND patient_id IS NOT NULL
 UNION SELECT patient_id FROM appointments WHERE doctor_id=@d AND patient_id IS NOT NULL) mine ON mine.uid=p.user_id
WHERE p.is_employee=0 AND (@q='' OR p.full_name ILIKE @like OR p.pid LIKE @like OR p.phone LIKE @like)
ORDER BY p.full_name LIMIT 60",
                ("@d", doc), ("@q", q), ("@like", like));
        }
        else
        {
            // The whole-base query is capped at 25 rows.
            rows = await SafeRows(@"SELECT person_id, user_id, full_name, pid, dob, gender, phone FROM persons
WHERE (full_name ILIKE @like OR pid LIKE @like OR phone LIKE @like) AND is_employee=0
ORDER BY full_name LIMIT 25", ("@like", like));
        }
        // This second stale check comes before the panel is cleared, so an outdated result never
        // replaces the visible list.
        if (gen != _psGen) return;
        box.Children.Clear();
        if (rows.Count == 0)
        {
            // An empty query in "mine" mode means the doctor has no linked patients yet. Any other
            // empty result shows "not found".
            box.Children.Add(new TextBlock { Text = (_patMineOnly && q == "") ? "თქვენ ჯერ არ გყავთ დაფიქსირებული პაციენტი." : "ვერ მოიძებნა", Foreground = Ui.INK3, FontSize = 13, Margin = new Thickness(4, 6, 0, 0) });
            return;
        }
        // The count gets a "+" when it reaches the LIMIT of 60, since 60 rows may mean more exist.
        if (_patMineOnly)
            box.Children.Add(new TextBlock { Text = "ჩემი პაციენტები — " + rows.Count + (rows.Count >= 60 ? "+" : ""), FontSize = 12, Foreground = Ui.INK3, Margin = new Thickness(4, 0, 0, 8) });
        if (_patGrid)
        {
            var wp = new WrapPanel();
            foreach (var r in rows) wp.Children.Add(
                PatGridCard(r));
            box.Children.Add(wp);
            return;
        }
        var stack = new StackPanel();
        foreach (var r in rows) stack.Children.Add(PatResultRow(r));
        box.Children.Add(Ui.Card(stack, new Thickness(6, 2, 6, 2)));
    }

    /// <summary>
    /// Draws a 184-wide card from a row laid out as person_id, user_id, full_name, pid, dob,
    /// gender, phone. The phone is not shown on this card.
    /// </summary>
    Border PatGridCard(object[] r)
    {
        var uid = Ui.ToL(r[1]);
        var nm = Ui.CleanName(Db.S(r[2]));
        var pid = Ui.CleanPid(Db.S(r[3]));
        // Age and gender are joined with a dot, and empty parts are skipped. For example, if
        // gender is empty, only the age remains.
        var sub = string.Join("  ·  ", new[] { Ui.AgeShort(Db.S(r[4])), Ui.GenderLabel(Db.S(r[5])) }.Where(x => x != ""));
        var card = new Border
        {
            Width = 184, Margin = new Thickness(0, 0, 12, 12),
            Background = Ui.SURF, BorderBrush = Ui.LINE, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14), Padding = new Thickness(14, 16, 14, 14),
            Cursor = System.Windows.Input.Cursors.Hand
        };
        var sp = new StackPanel();
        var av = Ui.PhotoAvatar(uid, nm, 56);
        av.HorizontalAlignment = HorizontalAlignment.Center;
        av.Margin = new Thickness(0, 0, 0, 10);
        sp.Children.Add(av);
        sp.Children.Add(new TextBlock { Text = nm, FontSize = 13.5, FontWeight = FontWeights.SemiBold, Foreground = Ui.INK, TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
        // The pid line is shown only when CleanPid returned something other than "—".
        if (pid != "—") sp.Children.Add(new TextBlock { Text = "პ/ნ " + pid, FontSize = 11, Foreground = Ui.INK3, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 2, 0, 0) });
        if (sub != "") sp.Children.Add(new TextBlock { Text = sub, FontSize = 11.5, Foreground = Ui.INK3, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 1, 0, 0) });
        var btn = Ui.SmallButton("ბარათი",
            false, () => OpenPatientCard(uid, nm));
        btn.HorizontalAlignment = HorizontalAlignment.Center;
        btn.Margin = new Thickness(0, 10, 0, 0);
        sp.Children.Add(btn);
        card.Child = sp;
        // Hover swaps the border and background to accent colours, and leaving the card restores
        // them.
        card.MouseEnter += (s, e) => { card.BorderBrush = Ui.ACCBORDER; card.Background = Ui.ACCSOFT; };
        card.MouseLeave += (s, e) => { card.BorderBrush = Ui.LINE; card.Background = Ui.SURF; };
        // Releasing the mouse anywhere on the card opens the same patient card as the button.
        card.MouseLeftButtonUp += (s, e) => OpenPatientCard(uid, nm);
        return card;
    }

    /// <summary>
    /// The list-row form puts the avatar in an auto-width column, the text in a column that takes
    /// the remaining width, and the button in a second auto-width column.
    /// </summary>
    Border PatResultRow(object[] r)
    {
        var uid = Ui.ToL(r[1]);
        var nm = Ui.CleanName(Db.S(r[2]));
        var pid = Ui.CleanPid(Db.S(r[3]));
        // The subtitle combines pid, age, gender and the trimmed phone, leaving out whichever
        // parts are empty.
        var sub = string.Join("  ·  ", new[] { (pid != "—") ? "პ/ნ " + pid : "", Ui.AgeShort(Db.S(r[4])), Ui.GenderLabel(Db.S(r[5])), Db.S(r[6]).Trim() }.Where(x => x != ""));
        var g = new Grid { Margin = new Thickness(10, 8, 10, 8) };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var av = Ui.PhotoAvatar(uid, nm, 36);
        av.Margin = new Thickness(0, 0, 11, 0);
        av.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(av, 0); g.Children.Add(av);
        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        info.Children.Add(new TextBlock { Text = nm, FontSize = 13.5, FontWeight = FontWeights.SemiBold, Foreground = Ui.INK });
        info.Children.Add(new TextBlock { Text = sub, FontSize = 11.5, Foreground = Ui.INK3 });
        Grid.SetColumn(info, 1); g.Children.Add(info);
        var btn = Ui.SmallButton("ბარათი", false, () => OpenPatientCard(uid, nm));
        btn.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(btn, 2); g.Children.Add(btn);
        // A bottom-only border separates rows. The transparent background is restored on mouse
        // leave after the hover colour.
        var bd = new Border { Child = g, BorderBrush = Ui.LINE, BorderThickness = new Thickness(0, 0, 0, 1), Background = System.Windows.Media.Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand };
        bd.MouseEnter += (s, e) => bd.Background = Ui.ACCSOFT;
        bd.MouseLeave += (s, e) => bd.Background = System.Windows.Media.Brushes.Transparent;
        // მთელი რიგით გადასვლა პაციენტის ბარათზე (ღილაკის მსგავსად).
        bd.MouseLeftButtonUp += (s, e) => OpenPatientCard(uid, nm);
        return bd;
    }
}
}
