/*
 * Collects a signature as PNG bytes in a modal window, either drawn with the mouse on an ink
 * canvas or fetched as an image from a local signature-tablet HTTP service. TopazImport asks
 * TopazSigWeb for the image, shows it as the canvas background and stores it in Png. Accept then
 * keeps those bytes unchanged, or, once strokes exist, flattens background and strokes into a new
 * PNG through RenderInk. Callers read Png after the dialog returns true.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace brariNia
{
    /// <summary>
    /// ხელმოწერის ფანჯარა: ტილო + სტატუსი + გამოსახულების აღება Topaz პადიდან
    /// (localhost:47289 — Topaz SigWeb). პად არ არის — ვრჩებით ხელით დახაზვაზე.
    /// </summary>
    public class SignaturePad : Window
    {
        /// <summary>
        /// The canvas's Strokes and its Background (the imported image) are the two layers the
        /// final PNG is built from.
        /// </summary>
        private readonly InkCanvas _ink;
        /// <summary>
        /// Each action sets both text and colour, so an earlier warning colour does not carry over.
        /// </summary>
        private readonly TextBlock _status;

        // PNG ბაიტები — დადასტურებული ხელმოწერა
        public byte[] Png { get; private set; }

        public SignaturePad(string who)
        {
            Title = "ხელმოწერა — " + who;
            Width = 600;
            Height = 380;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = Ui.BG;
            FontFamily = Ui.F_SANS;
            ResizeMode = ResizeMode.NoResize;

            var stack = new StackPanel { Margin = new Thickness(20, 16, 20, 16) };
            stack.Children.Add(new TextBlock
            {
                Text = "ხელმოწერა — " + who, FontFamily = Ui.F_DISP, FontSize = 17,
                FontWeight = FontWeights.Bold, Foreground = Ui.INK, Margin = new Thickness(0, 0, 0, 4),
            });
            _status = new TextBlock
            {
                Text = "მოაწერეთ Topaz პადზე ან დახაზეთ მაუსით ქვემოთ",
                FontSize = 12, Foreground = Ui.INK3, Margin = new Thickness(0, 0, 0, 10),
            };
            stack.Children.Add(_status);

            // RenderInk falls back to this same 200 height when the canvas has no layout size yet.
            _ink = new InkCanvas { Background = Brushes.White, Height = 200 };
            _ink.DefaultDrawingAttributes = new DrawingAttributes
            {
                Color = Colors.Black, Width = 2.4, Height = 2.4, FitToCurve = true,
            };
            var box = new Border
            {
                Child = _ink, BorderBrush = Ui.LINE2, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(9), ClipToBounds = true,
                Margin = new Thickness(0, 0, 0, 12),
            };
            stack.Children.Add(box);

            var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var topaz = Ui.SmallButton("Topaz პადიდან აღება", false, () => TopazImport());
            topaz.Margin = new Thickness(0, 0, 8, 0);
            // Png is cleared along with strokes and background, so a cleared pad cannot still be
            // accepted through an earlier imported image.
            var clear = Ui.SmallButton("გასუფთავება", false, () => { _ink.Strokes.Clear(); _ink.Background = Brushes.White; Png = null; });
            clear.Margin = new Thickness(0, 0, 8, 0);
            var cancel = Ui.SmallButton("გაუქმება", false, () => { DialogResult = false; Close(); });
            cancel.Margin = new Thickness(0, 0, 8, 0);
            var accept = Ui.PrimaryButton("დადასტურება", Accept);
            row.Children.Add(topaz); row.Children.Add(clear); row.Children.Add(cancel); row.Children.Add(accept);
            stack.Children.Add(row);

            Content = stack;
        }

        /// <summary>
        /// Three outcomes: no strokes but an imported image accepts those bytes unchanged; no
        /// strokes and no image shows a red warning and keeps the window open; any strokes
        /// re-render the canvas and replace Png with the flattened result.
        /// </summary>
        private void Accept()
        {
            if (_ink.Strokes.Count == 0)
            {
                if (Png != null)
                {
                    DialogResult = true;
                    Close();
                    return;
                }
                _status.Text = "ხელმოწერა ცარიელია — მოაწერეთ ან გააუქმეთ";
                _status.Foreground = Ui.RED;
                return;
            }
            Png = RenderInk();
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// At 96 DPI one device-independent unit is one pixel, so a 520×200 canvas gives a 520×200
        /// bitmap. Layers are painted in order: white fill, the imported image brush when Png is
        /// set, then the strokes on top.
        /// </summary>
        private byte[] RenderInk()
        {
            // Before layout ActualWidth/Height are 0, which would give an empty bitmap. The cast
            // to int truncates fractional sizes.
            double w = _ink.ActualWidth > 0 ? _ink.ActualWidth : 520;
            double h = _ink.ActualHeight > 0 ? _ink.ActualHeight : 200;
            var rtb = new RenderTargetBitmap((int)w, (int)h, 96, 96, PixelFormats.Pbgra32);
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                // A Pbgra32 target starts transparent; the white fill keeps undrawn areas white in
                // the PNG.
                dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, w, h));
                if (Png != null) dc.DrawRectangle(_ink.Background, null, new Rect(0, 0, w, h));   // Topaz-იდან აღებული ხელმოწერა შტრიხების ქვეშ
                _ink.Strokes.Draw(dc);
            }
            rtb.Render(dv);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(rtb));
            using var ms = new MemoryStream();
            enc.Save(ms);
            return ms.ToArray();
        }

        /// <summary>Topaz პადიდან გამოსახულების აღება და ტილოზე ჩვენება.
        /// პად არ არის/პასუხი ვერ მოვიდა — სტატუსში გაფრთხილება.</summary>
        private async void TopazImport()
        {
            // The status is reset to the neutral colour first because the two requests can each
            // wait up to the client's 3-second timeout.
            _status.Foreground = Ui.INK3;
            _status.Text = "Topaz პადს ვუკავშირდები…";
            byte[] png = await TopazSigWeb.TryGetSignature();
            // TryGetSignature turns every failure into null, so no request exception reaches this
            // method.
            if (png == null)
            {
                _status.Foreground = Ui.WARN;
                _status.Text = "Topaz პადი ვერ მოიძებნა — გამოიყენეთ მაუსი/ეკრანი";
                return;
            }
            try
            {
                var bi = new BitmapImage();
                bi.BeginInit();
                // OnLoad decodes the whole image during EndInit, so the bitmap no longer needs the
                // stream. Undecodable bytes throw here and fall into the catch.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.StreamSource = new MemoryStream(png);
                bi.EndInit();
                bi.Freeze();
                // The imported image starts without strokes; strokes drawn afterwards are merged
                // on top of it by RenderInk on accept.
                _ink.Strokes.Clear();
                _ink.Background = new ImageBrush(bi) { Stretch = Stretch.Uniform };
                Png = png;
                _status.Foreground = Ui.OK;
                _status.Text = "Topaz ხელმოწერა აღებულია — დააჭირეთ „დადასტურება“";
            }
            catch
            {
                _status.Foreground = Ui.RED;
                _status.Text = "Topaz გამოსახულება ვერ წაიკითხა";
            }
        }
    }

    /// <summary>
    /// Topaz SigWeb-ის HTTP მუშაკი (localhost:47289):
    /// /SigWeb/TabletState (ჩართვა) → /SigWeb/SigImageB64 (base64 გამოსახულება).
    /// </summary>
    internal static class TopazSigWeb
    {
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
        private const string Base = "http://localhost:47289";

        /// <summary>ხელმოწერა. null თუ კომპონენტი არ უპასუხებს ან გამოსახულება ცარიელია.</summary>
        public static async Task<byte[]> TryGetSignature()
        {
            // First posts "1" to the tablet-state endpoint and discards the reply, then fetches
            // the image as base64 text. Timeouts, refused connections and bad base64 all end in
            // the catch and give null.
            try
            {
                using (var onC = new StringContent("1", Encoding.ASCII))
                using (await _http.PostAsync(Base + "/SigWeb/TabletState", onC).ConfigureAwait(false)) { }

                using HttpResponseMessage rv = await _http.GetAsync(Base + "/SigWeb/SigImageB64").ConfigureAwait(false);
                if (!rv.IsSuccessStatusCode) return null;
                // Trimming and dropping double quotes turns a body sent as a quoted JSON string
                // into bare base64.
                string b64 = (await rv.Content.ReadAsStringAsync().ConfigureAwait(false)).Trim().Replace("\"", "");
                // Bodies shorter than 40 characters are treated as no image.
                if (b64.Length < 40) return null;
                // For "data:image/png;base64,XYZ", everything up to and including the first comma
                // is cut, leaving "XYZ".
                if (b64.StartsWith("data:"))      // data-URL ზოგჯერ ბრუნდება
                {
                    int cut = b64.IndexOf(',');
                    if (cut > 0) b64 = b64.Substring(cut + 1);
                }
                return Convert.FromBase64String(b64);
            }
            catch
            {
                return null; // პად არ არის / კომპონენტი არ რუნავს — ჩუმად
            }
        }
    }
}
