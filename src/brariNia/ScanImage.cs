/*
 * Converts raw scanner image bytes into a JPEG and flags pages that look empty. ToJpeg decodes the
 * first frame, converts it to Gray8 or Bgr24, runs IsBlank on that converted bitmap, and encodes
 * the result at quality 85.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GalveLix;

/// <summary>WIA-ს სტრიმის ბაიტები (BMP/PNG) → ეკრანზე ჩვენებისთვისაც და PDF-ინსერტისთვისაც JPEG (+ე.წ. „ცარიელი გვერდის" ტესტი).</summary>
public static class ScanImage
{
    public static (byte[] jpeg, int pxW, int pxH, bool blank) ToJpeg(byte[] raw, bool gray)
    {
        BitmapSource src = BitmapDecoder.Create(new MemoryStream(raw),
            BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        var target = gray ? PixelFormats.Gray8 : PixelFormats.Bgr24;
        // Conversion before the blank test and encoding means both see the same pixel format.
        if (src.Format != target) src = new FormatConvertedBitmap(src, target, null, 0);
        int w = src.PixelWidth, h = src.PixelHeight;
        bool blank = IsBlank(src);
        var enc = new JpegBitmapEncoder { QualityLevel = 85 };
        enc.Frames.Add(BitmapFrame.Create(src));
        var ms = new MemoryStream();
        enc.Save(ms);
        return (ms.ToArray(), w, h, blank);
    }

    /// <summary>მთელი გვერდა თეთრი ან თითქმის შავი — ფხვიერად დადებული ფურცელი სკანერში.</summary>
    private static bool IsBlank(BitmapSource src)
    {
        try
        {
            // Downscales so that the longer side is at most 200 px. For example, 2480×3508 becomes
            // scale ≈0.057, about 141×200.
            double scale = Math.Min(1, 200.0 / Math.Max(1, Math.Max(src.PixelWidth, src.PixelHeight)));
            var small = new FormatConvertedBitmap(new TransformedBitmap(src, new ScaleTransform(scale, scale)),
                PixelFormats.Gray8, null, 0);
            int sw = small.PixelWidth, sh = small.PixelHeight;
            // Gray8 uses one byte per pixel, so the row stride equals the width.
            int stride = sw;
            var px = new byte[stride * sh];
            small.CopyPixels(px, stride, 0);
            if (px.Length == 0) return true;
            double sum = 0;
            foreach (var p in px) sum += p;
            double mean = sum / px.Length;
            double variance = 0;
            foreach (var p in px) variance += (p - mean) * (p - mean);
            double std = Math.Sqrt(variance / px.Length);
            // A page counts as blank if it is near-white and flat (mean>245, std<6) or near-black
            // and flat (mean<8, std<4).
            return (mean > 245 && std < 6) || (mean < 8 && std < 4);
        }
        catch { return false; }
    }
}
