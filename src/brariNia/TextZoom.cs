using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GalveLix;

namespace brariNia {
    // data entry ზონებისთვის ტექსტის ზომის ცალკე (ჰოლისტიკური) mode: თითო კლასის ჯგუფს
    // საკუთარი მულტიპლიკატორი აქვს (100%-ზე = არსებული ზომა). მნიშვნელობა ინახება
    // localappdata-ზე. ცვლილება მაშინვე გამოიყენება
    // ცოცხალ (უკვე ნაჩვენებ) UI-ზეც და ყველაფერზეც, ვისაც მერე შექმნიან.
    public static class TextZoom
    {
        static readonly string FilePath = Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            "brariNia", "textzoom.json");
        public const double Min = 0.8, Max = 2.0, Step = 0.1;
        static Dictionary<string, double>? _map;
        // attach-ით დამატებული კონტროლები (თუნდაც მაგ დროს 100%-იანი), რომ ცვლილებისას
        // ზომა ხელახლა გადავითვალოთ.
        static readonly List<(WeakReference<Control> Ref, string Key, double Base)> _bound = new();
        static Dictionary<string, double> Map()
        {
            if (_map != null) return _map;
            // The file is read only on the first call. A missing, unreadable or "null" file gives
            // an empty map, so every key reads as 100%.
            try { _map = File.Exists(FilePath) ? JsonSerializer.Deserialize<Dictionary<string, double>>(File.ReadAllText(FilePath)) : null; }
            catch { _map = null; }
            return _map ?? (_map = new Dictionary<string, double>());
        }
        static void Save()
        {
            // Write failures are ignored. The new scale still applies in memory for this session.
            try { Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!); File.WriteAllText(FilePath, JsonSerializer.Serialize(Map())); }
            catch { }
        }
        public static double Scale(string key)
            => Map().TryGetValue(key, out var v) ? Math.Clamp(v, Min, Max) : 1.0;
        public static void SetScale(string key, double v)
        {
            // Rounding to two decimals stops repeated Step additions from drifting: 1.0 + 0.1 +
            // 0.1 gives 1.2000000000000002, which is stored as 1.2.
            v = Math.Round(Math.Clamp(v, Min, Max), 2);
            // A scale of 100% is removed rather than stored, because Scale returns 1.0 for a
            // missing key. The 0.001 tolerance covers float error, such as 0.9 + 0.1.
            if (Math.Abs(v - 1.0) < 0.001) Map().Remove(key); else Map()[key] = v;
            Save();
            // live apply: ყველა დამატებული (ევიჩა 100%-იანიც კი) კონტროლი ეხლავ ახალ ზომაზე
            _bound.RemoveAll(b => !b.Ref.TryGetTarget(out _));
            foreach (var b in _bound)
                if (b.Key == key && b.Ref.TryGetTarget(out var c)) c.FontSize = b.Base * v;
            _labels.RemoveAll(lb => !lb.Ref.TryGetTarget(out _));
            foreach (var lb in _labels)
                if (lb.Key == key && lb.Ref.TryGetTarget(out var t)) t.Text = Pct(v);
        }
        static string Pct(double v) => Math.Round(v * 100).ToString() + "%";
        // ზოლების % ეტიკეტები — იმავე key-ის ცვლილებისას ყველა ზოლში განახლდება.
        static readonly List<(WeakReference<TextBlock> Ref, string Key)> _labels = new();

        // ფონტზე დამატება: bat-ზე ფიქსირდება ამჟამინდელი ზომა (ჩვეულებრივ XAML-ით დადებული)
        // და მისი × ნაზომია — რომ უკვე შენახული ზომის მქონე ზონებიც სწორად გადაილოდყვათ.
        public static T Attach<T>(T c, string key) where T : Control
        {
            // The size before scaling is recorded as the base, so every later change is base ×
            // scale and steps never compound. Attaching the same control again would record its
            // already scaled size as the base.
            double b = c.FontSize;
            _bound.Add((new WeakReference<Control>(c), key, b));
            c.FontSize = b * Scale(key);
            // Ctrl + wheel — ბრაუზერების ტერმინოლოგიით, მხოლოდ ტექსტისთვის
            c.PreviewMouseWheel += (s, e) =>
            {
                if ((Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
                // Marking the event handled keeps Ctrl + wheel from also scrolling the control or
                // its parent.
                e.Handled = true;
                // Only the sign of Delta counts, so each wheel event moves exactly one Step.
                SetScale(key, Scale(key) + (e.Delta > 0 ? Step : -Step));
            };
            return c;
        }

        // ზოლი — ზონის ტექსტის ზომის მართვა: "[A-][80%][A+]".
        // A− ზომას ამცირებს, A+ ზრდის (0.8–2.0 ფარგლებში). label(%)-ზე click — სტანდარტულ
        // (100%) ზომაზე დაბრუნება.
        public static FrameworkElement Bar(string key)
        {
            Border Btn(string text, double size, string tip, Action click)
            {
                var b = new Border { Width = 26, Height = 22, CornerRadius = new CornerRadius(6), Background = Theme.SURF, BorderBrush = Theme.LINE2, BorderThickness = new Thickness(1), Cursor = Cursors.Hand, ToolTip = tip,
                    Child = new TextBlock { Text = text, FontFamily = Theme.Sans, FontSize = size, FontWeight = FontWeights.SemiBold, Foreground = Theme.INK2, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
                b.MouseEnter += (s, e) => { b.BorderBrush = Theme.ACCBORDER; b.Background = Theme.ACCSOFT; };
                b.MouseLeave += (s, e) => { b.BorderBrush = Theme.LINE2; b.Background = Theme.SURF; };
                b.MouseLeftButtonUp += (s, e) => { e.Handled = true; click(); };
                return b;
            }
            var bar = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
            var lbl = new TextBlock { Text = Pct(Scale(key)), FontFamily = Theme.Sans, FontSize = 11, Foreground = Theme.INK3, MinWidth = 38, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.Hand, ToolTip = "ნაგულისხმევი ზომა (100%)" };
            lbl.MouseLeftButtonUp += (s, e) => { e.Handled = true; SetScale(key, 1.0); };
            // Every bar for the same key is registered, so a change from any bar or wheel updates
            // all their labels.
            _labels.Add((new WeakReference<TextBlock>(lbl), key));
            bar.Children.Add(Btn("A−", 11, "ტექსტის დაპატარავება (Ctrl + ბორბალი)", () => SetScale(key, Scale(key) - Step)));
            bar.Children.Add(lbl);
            bar.Children.Add(Btn("A+", 13, "ტექსტის გაზრდა (Ctrl + ბორბალი)", () => SetScale(key, Scale(key) + Step)));
            return bar;
        }

        // ველის ეტიკეტი (Grid: ეტიკეტი + ზოლი გასწვრივ) — data entry ზონებში
        // ერთიანი ფორმატი: ზოლი იგივე ხაზზე, რაც ველი ან წარწერა.
        public static FrameworkElement LabelRow(UIElement label, string key, Thickness margin)
        {
            var g = new Grid { Margin = margin };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The Auto column keeps the bar at its natural width. The star column gives the label
            // the rest.
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            if (label is FrameworkElement fe) fe.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(label, 0); g.Children.Add(label);
            var bar = Bar(key); Grid.SetColumn(bar, 1); g.Children.Add(bar);
            return g;
        }
    }
}
