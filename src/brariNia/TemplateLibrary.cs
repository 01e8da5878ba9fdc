/*
 * Runs a modal window for choosing, saving and deleting per-form templates stored on a server
 * through DocApi. Show loads the templates for one form type and renders each as a card with a
 * one-line preview from Summary. Clicking a card passes that template's data object to the
 * caller's apply function, and the window closes only when apply returns true. When collect is
 * given, SaveCurrent stores the current form contents as a new template. Both saving and deleting
 * close the window and call Show again, so the list is fetched anew. S reads string fields without
 * throwing; AskMode turns a field conflict into a replace, append or cancel choice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace brariNia
{
    /// <summary>
    /// ფორმების შაბლონები: საკუთარი შევსების შენახვა + ჩამოტვირთვა-და-გამოყენება.
    /// apply(data) ააწყობს ველებს და აბრუნებს წარმატებას.
    /// </summary>
    public static class TemplateLibrary
    {
        /// <summary>d.key როგორც სტრინგი; სხვა ტიპზე ("") — არასოდეს ვაგდებ.</summary>
        public static string S(JsonElement d, string k)
            => d.ValueKind == JsonValueKind.Object && d.TryGetProperty(k, out JsonElement v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() ?? "" : "";

        /// <summary>შაბლონის პირველი მნიშვნელოვანი შიგთავსი: დიაგნოზების კოდები dx-ში; თუ არ არის —
        /// პირველი არაცარიელი სტრინგ-მნიშვნელობა, გადატანების გარეშე.</summary>
        public static string Summary(JsonElement d)
        {
            // Non-object input, including the default element used for templates without a data
            // object, gives the empty-template label.
            if (d.ValueKind != JsonValueKind.Object) return "ცარიელი შაბლონი";

            if (d.TryGetProperty("dx", out JsonElement dx) && dx.ValueKind == JsonValueKind.Array)
            {
                // Example: dx = [{"code":"A"},{"name":"x"},{"code":"B"}] gives "A · B". Entries
                // without a string code yield "" and are dropped, and at most four codes are
                // joined.
                List<string> codes = dx.EnumerateArray().Select(x => S(x, "code")).Where(c => c != "").Take(4).ToList();
                if (codes.Count > 0) return string.Join(" · ", codes);
            }
            // Falls back to the first string property in the object's own order; numbers, arrays
            // and nested objects are skipped.
            foreach (var prop in d.EnumerateObject())
            {
                if (prop.Value.ValueKind != JsonValueKind.String) continue;
                // Line breaks become spaces so the preview stays on one line. A whitespace-only
                // value counts as empty and the search continues.
                string v = (prop.Value.GetString() ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
                // A 100-character value is shown as its first 70 characters plus an ellipsis.
                if (v != "") return v.Length > 70 ? v.Substring(0, 70) + "…" : v;
            }
            return "ცარიელი შაბლონი";
        }

        /// <summary>
        /// Returned by AskMode; Cancel means the caller should leave the fields unchanged.
        /// </summary>
        public enum Mode { Cancel, Replace, Append }

        /// <summary>ჩასმის რეჟიმის კითხვა: კონფლიქტი არ არის — ჩუმად ჩანაცვლება;
        /// სხვაგვარად დიალოგი — დიახ=ჩანაცვლება, არა=ბოლოში დამატება, გაუქმება=არაფერი.</summary>
        public static Mode AskMode(bool clash)
        {
            // clash says whether the target fields already hold text. Without a clash nothing can
            // be lost, so Replace is returned without a dialog.
            if (!clash) return Mode.Replace;
            switch (MessageBox.Show("ველებში უკვე წერია ტექსტი.\n\nდიახ — შაბლონით ჩანაცვლება (არსებული ტექსტი წაიშლება)\nარა — შაბლონი ბოლოში დაემატოს\nგაუქმება — არაფერი შეიცვალოს",
                "შაბლონის ჩასმა", MessageBoxButton.YesNoCancel, MessageBoxImage.Question))
            {
                case MessageBoxResult.Yes: return Mode.Replace;
                case MessageBoxResult.No: return Mode.Append;
                // The Cancel button, and any result other than Yes or No, maps to Cancel.
                default: return Mode.Cancel;
            }
        }

        // ---- ფანჯარა ----

        // collect == null → მხოლოდ არჩევა. collect != null → "მიმდინარე შევსება შაბლონად".
        public static async System.Threading.Tasks.Task Show(Window owner, string formType, Func<JsonElement, bool> apply, Func<object> collect, string saveHint)
        {
            (int code, JsonElement? body) = await DocApi.FormTemplates(formType);
            // Code 0 is reported as a failed connection and any other non-200 code is shown with
            // its number; no window opens in either case.
            if (code != 200)
            {
                MessageBox.Show(code == 0 ? "სერვერთან კავშირი ვერ დამყარდა." : $"შაბლონები ვერ ჩამოიტვირთა ({code}).", "შაბლონები", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var win = new Window
            {
                Title = "შაბლონები", Width = 470, Height = 560, Background = Ui.BG, FontFamily = Ui.F_SANS,
                WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = owner,
            };
            var dock = new DockPanel { Margin = new Thickness(16) };

            // Without collect the window only lists templates for choosing. The save area is
            // docked at the bottom before the list is added, so the list fills the remaining
            // space.
            if (collect != null)
            {
                var bottom = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
                Border save = Ui.SmallButton(0xF0C7, "მიმდინარე შევსება შაბლონად", true, () => SaveCurrent(win, formType, collect, apply));
                save.HorizontalAlignment = HorizontalAlignment.Stretch;
                bottom.Children.Add(save);
                // An empty saveHint, as passed when reopening after a save, shows no hint line.
                if (saveHint != "")
                    bottom.Children.Add(new TextBlock { Text = saveHint, FontSize = 11.5, Foreground = Ui.INK3, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 7, 0, 0) });
                DockPanel.SetDock(bottom, Dock.Bottom);
                dock.Children.Add(bottom);
            }

            var list = new StackPanel();
            // A body without a "rows" array is handled like an empty list.
            List<JsonElement> templates = body is JsonElement root && root.TryGetProperty("rows", out JsonElement rows) && rows.ValueKind == JsonValueKind.Array
                ? rows.EnumerateArray().ToList() : new List<JsonElement>();

            if (templates.Count == 0)
            {
                var empty = new StackPanel();
                empty.Children.Add(new TextBlock
                {
                    Text = "შაბლონები ჯერ არ არის", FontFamily = Ui.F_DISP, FontSize = 16, FontWeight = FontWeights.Bold,
                    Foreground = Ui.INK, Margin = new Thickness(0, 0, 0, 6),
                });
                empty.Children.Add(new TextBlock
                {
                    Text = (collect != null
                        ? "შეავსე ფორმა ისე, როგორც ტიპურ შემთხვევაში წერ, და დააჭირე ქვემოთ „მიმდინარე შევსება შაბლონად“. შემდეგ ჯერზე ერთი დაწკაპუნებით ჩაისმება."
                        : "ამ ფორმის შაბლონები ჯერ არ შეგიქმნია."),
                    FontSize = 12.5, Foreground = Ui.INK2, TextWrapping = TextWrapping.Wrap,
                });
                list.Children.Add(Ui.Card(empty, new Thickness(16)));
            }

            foreach (JsonElement t in templates)
            {
                // A missing or non-numeric id becomes 0, which hides the delete button below.
                long id = t.TryGetProperty("id", out JsonElement idEl) && idEl.ValueKind == JsonValueKind.Number ? idEl.GetInt64() : 0;
                string name = S(t, "name");
                // Both flags count only when they are JSON true; any other value or absence means
                // false.
                bool mine = t.TryGetProperty("mine", out JsonElement mineEl) && mineEl.ValueKind == JsonValueKind.True;
                bool shared = t.TryGetProperty("shared", out JsonElement sharedEl) && sharedEl.ValueKind == JsonValueKind.True;
                // Clone gives an element that stays valid after the parsed response document is
                // gone, since it is read later by click handlers. A missing data object leaves
                // default, which Summary labels as empty.
                JsonElement data = t.TryGetProperty("data", out JsonElement dataEl) && dataEl.ValueKind == JsonValueKind.Object ? dataEl.Clone() : default;

                var row = new Grid();
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                var titleLine = new StackPanel { Orientation = Orientation.Horizontal };
                titleLine.Children.Add(new TextBlock { Text = name, FontSize = 13.5, FontWeight = FontWeights.SemiBold, Foreground = Ui.INK, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
                // Clinic-wide templates get an accent-coloured badge; the user's own get a neutral
                // one.
                titleLine.Children.Add(new Border
                {
                    Background = shared ? Ui.ACCSOFT : Ui.SURF2,
                    CornerRadius = new CornerRadius(7), Padding = new Thickness(7, 2, 7, 2),
                    Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock { Text = shared ? "კლინიკის" : "ჩემი", FontSize = 10.5, Foreground = shared ? Ui.ACCS : Ui.INK2 },
                });
                info.Children.Add(titleLine);
                info.Children.Add(new TextBlock { Text = Summary(data), FontSize = 11.5, Foreground = Ui.INK3, Margin = new Thickness(0, 3, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });
                Grid.SetColumn(info, 0);
                row.Children.Add(info);

                // Only the user's own templates with a positive id get a delete button.
                if (mine && id > 0)
                {
                    var del = new Border
                    {
                        CornerRadius = new CornerRadius(7), Padding = new Thickness(8, 5, 8, 5),
                        Cursor = Cursors.Hand, Background = Brushes.Transparent,
                        VerticalAlignment = VerticalAlignment.Center, ToolTip = "შაბლონის წაშლა",
                        Child = new TextBlock { Text = "✕", FontSize = 13, Foreground = Ui.INK3 },
                    };
                    del.MouseEnter += (s, e) => { del.Background = Ui.REDSOFT; if (del.Child is TextBlock tbEnter) tbEnter.Foreground = Ui.RED; };
                    del.MouseLeave += (s, e) => { del.Background = Brushes.Transparent; if (del.Child is TextBlock tbLeave) tbLeave.Foreground = Ui.INK3; };
                    // Per-card copies, so each handler deletes exactly the template on its own
                    // card.
                    long delId = id; string delName = name;
                    del.MouseLeftButtonUp += async (s, e) =>
                    {
                        e.Handled = true; // ბარათის არჩევა არ გაეშვას
                        if (MessageBox.Show($"წაიშალოს შაბლონი „{delName}“?", "შაბლონის წაშლა", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                        (int code, _) = await DocApi.DeleteTemplate(delId);
                        // On success the window closes and Show runs again, which refetches the
                        // list and opens a fresh window. A 409 gets the author-only message, 499
                        // shows nothing, and other codes are shown with their number.
                        if (code == 200) { win.Close(); await Show(owner, formType, apply, collect, saveHint); }
                        else if (code != 499) MessageBox.Show(code == 409 ? "წაშლა მხოლოდ ავტორს შეუძლია." : $"ვერ წაიშალა ({code}).", "შაბლონები", MessageBoxButton.OK, MessageBoxImage.Warning);
                    };
                    Grid.SetColumn(del, 1);
                    row.Children.Add(del);
                }

                Border card = Ui.Card(row, new Thickness(14, 12, 10, 12));
                card.Margin = new Thickness(0, 0, 0, 8);
                card.Cursor = Cursors.Hand;
                card.MouseEnter += (s, e) => card.BorderBrush = Ui.ACC;
                card.MouseLeave += (s, e) => card.BorderBrush = Ui.LINE;
                JsonElement applyData = data; // closure — JsonElement struct-ის სწორი გადმოცემა
                // apply decides whether the window closes; a false result leaves the list open for
                // another choice.
                card.MouseLeftButtonUp += (s, e) => { if (apply(applyData)) win.Close(); };
                list.Children.Add(card);
            }

            // Added last, the scroll viewer takes the space left by the docked save area.
            dock.Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            win.Content = dock;
            // ShowDialog blocks until the window closes, so the Task from Show completes only
            // then.
            win.ShowDialog();
        }

        /// <summary>
        /// Order: read the form, ask for a name, ask about sharing, post, then reopen the list.
        /// </summary>
        private static async System.Threading.Tasks.Task SaveCurrent(Window listWin, string formType, Func<object> collect, Func<JsonElement, bool> apply)
        {
            object data;
            // Any exception from collect shows a warning and stops before the name prompt.
            try { data = collect(); }
            catch { MessageBox.Show("მიმდინარე შევსება ვერ წავიკითხე.", "შაბლონები", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            string? name = Ui.PromptText("შაბლონის სახელი", "მაგ.: ტრანსსექსუალიზმი");
            // A null or blank name ends the save without a message.
            if (string.IsNullOrWhiteSpace(name)) return;

            // Yes shares the template with the clinic; No keeps it private to the user.
            bool share = MessageBox.Show("შაბლონი კლინიკის სხვა ექიმებსაც გაუზიაროთ?\n\nარა — დარჩება მხოლოდ შენს საცავში.", "შაბლონის გაზიარება", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
            (int code, _) = await DocApi.CreateTemplate(new { form_type = formType, name = name.Trim(), data, shared = share });
            if (code != 200)
            { MessageBox.Show(code == 0 ? "სერვერთან კავშირი ვერ დამყარდა." : $"შაბლონი ვერ შეინახა ({code}).", "შაბლონები", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            MessageBox.Show($"შაბლონი „{name.Trim()}“ შენახულია.", "შაბლონები", MessageBoxButton.OK, MessageBoxImage.Information);
            // Owner is read before Close so the list can be reopened over the same window, with an
            // empty hint. Without an owner no list is reopened.
            Window? owner = listWin.Owner;
            listWin.Close();
            if (owner != null) await Show(owner, formType, apply, collect, "");
        }
    }
}
