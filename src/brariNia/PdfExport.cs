/*
 * Converts a paginated WPF document to PDF bytes without a PDF library. Render rasterizes each
 * page at 150 dpi onto a white background, JPEG-encodes it, and keeps the bytes together with the
 * pixel size. Build then writes a PDF 1.4 file by hand in which each page is a single full-page
 * image. Build numbers objects in sequence and records each object's byte offset as it writes, so
 * the cross-reference table at the end matches the order of writing.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace brariNia;

/// <summary>
/// WPF FixedDocument-ს PDF-ში გადმოიყვანს ავტონომიურად (PDF ბიბლიოთეკის გარეშე):
/// თითო გვერდს ვხატავთ 150 dpi-ზე → JPEG კომპრესია → ხელით აწყობილი PDF/JPEG
/// სტანდარტი.
/// </summary>
public static class PdfExport
{
    /// <summary>
    /// Raster resolution. Build also uses it to turn pixels back into points, so both steps must
    /// share the same value.
    /// </summary>
    private const double Dpi = 150;
    private const int JpegQuality = 88;

    /// <summary>აბრუნებს PDF ბაიტებს, ან null თუ (იშვიათი) რენდერი ვერ მოხერხდა.</summary>
    public static byte[]? Render(DocumentPaginator paginator)
    {
        // Null input, a render failure or a document with no usable pages gives null rather than
        // an empty PDF.
        if (paginator == null) return null;
        var pages = new List<(byte[] Jpeg, int W, int H)>();
        try
        {
            // Forces full pagination so that PageCount is final before the loop reads it.
            paginator.ComputePageCount();
            for (int i = 0; i < paginator.PageCount; i++)
            {
                using DocumentPage page = paginator.GetPage(i);
                // Pages without a visual or with a non-positive size are skipped, so the PDF can
                // have fewer pages than the paginator.
                if (page?.Visual == null) continue;
                double wDip = page.Size.Width, hDip = page.Size.Height;
                if (wDip <= 0 || hDip <= 0) continue;
                // WPF sizes are in units of 1/96 inch. An A4 width of about 793.7 units gives 1240
                // pixels at 150 dpi.
                int pw = (int)System.Math.Round(wDip * Dpi / 96.0);
                int ph = (int)System.Math.Round(hDip * Dpi / 96.0);
                var dv = new DrawingVisual();
                using (DrawingContext dc = dv.RenderOpen())
                {
                    // The white rectangle gives the JPEG, which has no alpha channel, an opaque
                    // background behind any transparent areas.
                    dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, wDip, hDip));
                    // An absolute viewbox over the page size maps the page visual 1:1 into the
                    // same rectangle, so nothing is scaled or cropped.
                    dc.DrawRectangle(
                        new VisualBrush(page.Visual) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top,
                            ViewboxUnits = BrushMappingMode.Absolute, Viewbox = new Rect(0, 0, wDip, hDip) },   // the whole page, margins included
                        null, new Rect(0, 0, wDip, hDip));
                }
                // Rendering at Dpi rather than 96 scales the drawing up to the pw by ph pixel
                // grid.
                var bmp = new RenderTargetBitmap(pw, ph, Dpi, Dpi, PixelFormats.Pbgra32);
                bmp.Render(dv);
                var jpg = new JpegBitmapEncoder { QualityLevel = JpegQuality };
                jpg.Frames.Add(BitmapFrame.Create(bmp));
                using var ms = new MemoryStream();
                jpg.Save(ms);
                pages.Add((ms.ToArray(), pw, ph));
            }
        }
        catch { return null; }
        return pages.Count == 0 ? null : Build(pages);
    }

    private static byte[] Build(List<(byte[] Jpeg, int W, int H)> pages)
    {
        using var outMs = new MemoryStream();
        var offsets = new List<long>();
        // Latin-1 writes each character as one byte, so stream positions and the computed Length
        // match the character counts of the text written.
        Encoding latin = Encoding.GetEncoding("ISO-8859-1");

        void W(string s)
        {
            byte[] b = latin.GetBytes(s);
            outMs.Write(b, 0, b.Length);
        }

        // Records the offset before the object header is written. Offsets must be appended in
        // object-number order 1, 2, 3 and so on, because the xref lists them in that order.
        void Obj(int n)
        {
            offsets.Add(outMs.Position);
            W(n + " 0 obj\n");
        }

        int pc = pages.Count;
        W("%PDF-1.4\n");

        // კატალოგი
        Obj(1);
        W("<</Type/Catalog/Pages 2 0 R>>\nendobj\n");

        // გვერდების ხე
        var kids = new StringBuilder();
        // გვერდის სტრუქტურა: Page=3+i*3, Content=4+i*3, Image=5+i*3
        for (int i = 0; i < pc; i++) kids.Append((3 + i * 3) + " 0 R ");
        Obj(2);
        W($"<</Type/Pages/Kids[{kids.ToString().TrimEnd()}]/Count {pc}>>\nendobj\n");

        for (int i = 0; i < pc; i++)
        {
            var (jpeg, w, h) = pages[i];
            int pageNo = 3 + i * 3;
            int contentNo = pageNo + 1;
            int imgNo = pageNo + 2;
            // Converts pixels back to points: 1240 px at 150 dpi is 595.2 pt, the A4 width.
            double wp = w * 72.0 / Dpi, hp = h * 72.0 / Dpi;
            string wps = wp.ToString("0.##", CultureInfo.InvariantCulture);
            string hps = hp.ToString("0.##", CultureInfo.InvariantCulture);

            Obj(pageNo);
            W($"<</Type/Page/Parent 2 0 R/MediaBox[0 0 {wps} {hps}]"
              + $"/Resources<</XObject<</Im0 {imgNo} 0 R>>/ProcSet[/PDF/ImageC]>>"
              + $"/Contents {contentNo} 0 R>>\nendobj\n");

            // The cm operator scales the image's unit square to the full page. For 1240 by 1754
            // pixels this gives q 595.2 0 0 841.92 0 0 cm /Im0 Do Q.
            string content = $"q {wps} 0 0 {hps} 0 0 cm /Im0 Do Q\n";
            Obj(contentNo);
            W($"<</Length {latin.GetByteCount(content)}>>\nstream\n{content}endstream\nendobj\n");

            Obj(imgNo);
            // The JPEG is embedded unchanged with DCTDecode. Length is its exact byte count, and
            // the newline before endstream falls outside it.
            W($"<</Type/XObject/Subtype/Image/Width {w}/Height {h}"
              + $"/ColorSpace/DeviceRGB/BitsPerComponent 8/Filter/DCTDecode/Length {jpeg.Length}>>\nstream\n");
            outMs.Write(jpeg, 0, jpeg.Length);
            W("\nendstream\nendobj\n");
        }

        // xref + trailer
        long xrefPos = outMs.Position;
        // Counts object 0, the catalog, the page tree and three objects per page, so two pages
        // give Size 9.
        int objCount = 3 + pc * 3;
        // Each xref entry is exactly 20 bytes: a ten-digit offset, a space, a five-digit
        // generation, a space, the type, a space and a newline. The first entry is the free-list
        // head for object 0.
        W($"xref\n0 {objCount}\n0000000000 65535 f \n");
        foreach (long off in offsets)
            W(off.ToString("0000000000") + " 00000 n \n");
        // startxref gives the byte position where the xref keyword begins.
        W($"trailer\n<</Size {objCount}/Root 1 0 R>>\nstartxref\n{xrefPos}\n%%EOF\n");

        return outMs.ToArray();
    }
}
