/*
 * Helpers for the document window: they build WPF pieces (labelled text sections, clickable action
 * chips, document rows with a view/print button, identifier badges), pull values out of JSON and
 * field lists, and turn free text or file names into numbers. Several helpers take a `ref` scope
 * argument whose member (sp, json, idChips, texts, fields) is the panel or data they read or add
 * to. The rest of the file holds data shapes for schedule slots, visit texts and history rows.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace brariNia;

public partial class DocMainWindow : Window
{
    //  ლეიბლიანი ტექსტის სექცია (ცარიელი ტექსტი გამოტოვდება)
    private static void AddSection(string label, string text, ref SectionsPanel scope)
    {
        // Null or whitespace-only text returns before anything is added, so the label never
        // appears without a body.
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }
        else
        {
            TextBlock item = new TextBlock
            {
                Text = label,
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = Ui.ACCS,
                Margin = new Thickness(0.0, 8.0, 0.0, 2.0)
            };
            // The label goes in before the body, so the two show up in that order in scope.sp.
            scope.sp.Children.Add(item);
            // The body is trimmed and wraps, while the label stays a separate, shorter and bolder
            // line above it.
            TextBlock item2 = new TextBlock
            {
                Text = text.Trim(),
                FontSize = 12.5,
                Foreground = Ui.INK,
                TextWrapping = TextWrapping.Wrap
            };
            scope.sp.Children.Add(item2);
        }
    }

    //  მოქმედების კომპაქტური ღილაკი — ხატულა, სათაური და (სურვილისამებრ) ქვეტექსტი
    internal static Border ActionChip(int glyph, string label, string sub, Action onClick)
    {
        Border bd = new Border
        {
            Background = Ui.SURF,
            BorderBrush = Ui.LINE2,
            BorderThickness = new Thickness(1.0),
            CornerRadius = new CornerRadius(9.0),
            Padding = new Thickness(13.0, 9.0, 13.0, 9.0),
            Margin = new Thickness(0.0, 0.0, 8.0, 8.0),
            Cursor = Cursors.Hand
        };
        StackPanel stackPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal
        };
        // The int glyph is cast to a single char and drawn in Ui.F_FA, so only values up to 0xFFFF
        // keep their full value.
        TextBlock item = new TextBlock
        {
            Text = ((char)glyph).ToString(),
            FontFamily = Ui.F_FA,
            FontSize = 14.0,
            Foreground = Ui.ACC,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0.0, 0.0, 9.0, 0.0)
        };
        stackPanel.Children.Add(item);
        StackPanel stackPanel2 = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        TextBlock item2 = new TextBlock
        {
            Text = label,
            FontSize = 12.5,
            FontWeight = FontWeights.Medium,
            Foreground = Ui.INK
        };
        stackPanel2.Children.Add(item2);
        // With no sub line, the label alone sits vertically centred beside the glyph.
        if (sub != "")
        {
            TextBlock item3 = new TextBlock
            {
                Text = sub,
                FontSize = 10.0,
                Foreground = Ui.INK3
            };
            stackPanel2.Children.Add(item3);
        }
        stackPanel.Children.Add(stackPanel2);
        bd.Child = stackPanel;
        // Hover switches to Ui.ACCSOFT and leaving restores Ui.SURF, so any other background set
        // on the chip is replaced the next time the mouse leaves.
        bd.MouseEnter += delegate
        {
            bd.Background = Ui.ACCSOFT;
        };
        bd.MouseLeave += delegate
        {
            bd.Background = Ui.SURF;
        };
        // onClick runs when the left button is released over the chip, not when it is pressed.
        bd.MouseLeftButtonUp += delegate
        {
            onClick();
        };
        return bd;
    }

    //  JSON ელემენტიდან სტრიქონული ველის ამოღება (თუ არ არის — ცარიელი)
    private static string JsonStr(string k, ref RecordJson scope)
    {
        JsonElement jsonElement;
        string result;
        // A missing key and a non-string value (number, null, object) both give "", so callers
        // can't tell them apart; with {"n":5}, key "n" returns "".
        if (!scope.json.TryGetProperty(k, out jsonElement) || jsonElement.ValueKind != JsonValueKind.String)
        {
            result = "";
        }
        else
        {
            result = jsonElement.GetString();
        }
        return result;
    }

    //  იდენტიფიკატორის ჩიპის დამატება (ცარიელი ტექსტი გამოტოვდება)
    private static void AddIdChip(string txt, Brush soft, Brush fg, ref IdChipRow scope)
    {
        // Null and "" are skipped, but whitespace-only text still makes a badge, unlike
        // AddSection.
        if (!string.IsNullOrEmpty(txt))
        {
            Border item = Ui.Badge(txt, soft, fg);
            item.Margin = new Thickness(3.0, 0.0, 3.0, 0.0);
            scope.idChips.Children.Add(item);
        }
    }

    //  დოკუმენტის სტრიქონი: სათაური + ეტიკეტი + ქვეტექსტი + „ნახვა / ბეჭდვა“ ღილაკი
    internal static Border DocRow(string title, string sub, Brush badgeBg, Brush badgeFg, string badge, System.Action open)
    {
        Grid grid = new Grid();
        // The star column takes the width left over for the text block, and the Auto column is
        // only as wide as the button.
        grid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1.0, GridUnitType.Star)
        });
        grid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = GridLength.Auto
        });
        StackPanel stackPanel = new StackPanel();
        StackPanel stackPanel2 = new StackPanel
        {
            Orientation = Orientation.Horizontal
        };
        TextBlock item = new TextBlock
        {
            Text = title,
            FontSize = 13.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = Ui.INK,
            VerticalAlignment = VerticalAlignment.Center
        };
        stackPanel2.Children.Add(item);
        // The badge is always added next to the title, even when the badge text is empty.
        Border item2 = Ui.Badge(badge, badgeBg, badgeFg);
        item2.Margin = new Thickness(8.0, 0.0, 0.0, 0.0);
        item2.VerticalAlignment = VerticalAlignment.Center;
        stackPanel2.Children.Add(item2);
        stackPanel.Children.Add(stackPanel2);
        if (sub != "")
        {
            TextBlock item3 = new TextBlock
            {
                Text = sub,
                FontSize = 12.0,
                Foreground = Ui.INK2,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0.0, 3.0, 0.0, 0.0)
            };
            stackPanel.Children.Add(item3);
        }
        grid.Children.Add(stackPanel);
        Border border = Ui.SmallButton(0xF02F, "ნახვა / ბეჭდვა", false, open);
        border.VerticalAlignment = VerticalAlignment.Center;
        border.Margin = new Thickness(10.0, 0.0, 0.0, 0.0);
        // Column 1 keeps the button on the right, whatever the length of the title.
        Grid.SetColumn(border, 1);
        grid.Children.Add(border);
        Border border2 = Ui.Card(grid, new Thickness(14.0, 11.0, 14.0, 11.0));
        // The bottom margin spaces out rows stacked one after another.
        border2.Margin = new Thickness(0.0, 0.0, 0.0, 8.0);
        return border2;
    }

    //  გასაღების ყველა ტექსტის გაერთიანება ცარიელი სტრიქონით გამოყოფით
    private static string JoinTexts(string k, ref SectionTexts scope)
    {
        // For key k, the entries ["a","b"] become "a\n\nb".
        return string.Join("\n\n", scope.texts[k]);
    }

    //  ველის მნიშვნელობა გასაღებით: ჯერ ზუსტი დამთხვევა, შემდეგ შემცველი (ხელმოწერის ველების გარეშე)
    private static string FieldValue(string key, ref VisitFields scope)
    {
        // Exact matches on the trimmed name come first, then names that contain key but not
        // "ხელმოწერ". The first non-empty trimmed value wins, otherwise "". For example, fields
        // ("Age ","") and ("Patient Age","42") with key "Age": the exact match is empty and
        // skipped, so "42" is returned.
        return (from f in (from f in scope.fields
            where f.Item1.Trim() == key
            select f).Concat((from f in scope.fields
            where f.Item1.Contains(key) && !f.Item1.Contains("ხელმოწერ")
            select f))
            select f.Item2.Trim()).FirstOrDefault((string v) => v != "") ?? "";
    }

    //  ტექსტის ციფრებიდან 14-ნიშნა რიცხვი (აკლებული ნაწილი ნულებით ივსება)
    internal static long DigitsCode14(string t)
    {
        // Null counts as empty and every non-digit is dropped, so "12-34" becomes "1234".
        string text = new string((from c in t ?? ""
            where char.IsDigit(c)
            select c).ToArray());
        // Keeping at most 14 digits lets the padded value fit in a long.
        if (text.Length > 14)
        {
            text = text.Substring(0, 14);
        }
        long result;
        // Right-padding makes "1234" into 12340000000000, and empty input pads to all zeros, which
        // gives 0. Any failed parse also gives 0.
        if (!long.TryParse(text.PadRight(14, '0'), out result))
        {
            result = 0L;
        }
        return result;
    }

    //  ფაილის სახელიდან „__<რიცხვი>.<გაფართოება>“ ბოლოსართის რიცხვის ამოღება
    internal static long FileTicks(string fn)
    {
        // The match is anchored at the end: digits after "__", then a single extension made only
        // of letters. "scan__5120.pdf" gives 5120, while "a__12.tar.gz" doesn't match.
        Match match = Regex.Match(fn ?? "", "__(\\d+)\\.[A-Za-z]+$");
        long result = 0L;
        // Digits too many to fit in a long fail TryParse and also give 0.
        if (!match.Success || !long.TryParse(match.Groups[1].Value, out result))
        {
            result = 0L;
        }
        return result;
    }

    //  გრაფიკის ერთი სლოტი — დღე/დრო + დაჯავშნულია თუ არა + ვინ ან წყარო
    private sealed class SchedSlot
    {
        /// <summary>
        /// Text fields start as "", so a new slot needs no null checks before display.
        /// </summary>
        public string Date = "";

        public string Time = "";

        public long Puid;

        /// <summary>
        /// Booked, Attended, NoShow and Rescheduled are separate flags that all start false, and
        /// nothing here keeps them consistent with each other.
        /// </summary>
        public bool Booked;

        public bool Attended;

        public bool NoShow;

        public bool Rescheduled;

        public string Name = "";

        public string Source = "";
    }

    //  ვიზიტის ტექსტური ჩანაწერი — ფორმა, პუნქტი, მნიშვნელობა, შექმნის დრო
    public record VisitText(string Form, string Item, string Value, string Created);

    //  ისტორიის სიის ერთი მწკრივი — ტიპი, ჩანაწერი, ბარათი, პაციენტი, დრო, მიზეზი, მონახაზი
    private sealed record DcItem(long Id, string Kind, long RecordId, long CardUid, string Patient, string Time, string Why, bool Draft);

}
