/*
 * Packs already-encoded JPEG pages into a multi-page PDF 1.4 byte array, with each JPEG embedded
 * unchanged as a DCTDecode image stream. Build writes the catalog and the page tree, then three
 * objects per page, then a cross-reference table built from the byte offsets it recorded along the
 * way. JpegComponents reads the JPEG header to choose the colour space, and F formats the point
 * sizes without depending on the current culture.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace GalveLix;

/// <summary>მინიმალური მრავალგვერდიანი PDF — DCTDecode JPEG-ით (WPF PrintDialog-ს გარეშე).</summary>
public static class JpegPdf
{
    public static byte[] Build(List<(byte[] jpeg, int pxW, int pxH, int dpi)> pages)
    {
        var ms = new MemoryStream();
        void W(string s) { var b = Encoding.Latin1.GetBytes(s); ms.Write(b, 0, b.Length); }
        void WB(byte[] a) { ms.Write(a, 0, a.Length); }
        int n = pages.Count;
        // Object numbers are fixed: 1 is the catalog and 2 is the page tree, then page i gets
        // image 3+3i, content 4+3i and page 5+3i. With n=2 that gives pages 5 and 8 and total 8.
        int firstXObj = 3, firstPage = 5, firstContent = 4;
        int total = 2 + 3 * n;
        // Slot 0 stays unused because xref entry 0 is the free-list head written separately below.
        var offs = new long[total + 1];
        W("%PDF-1.4\n%âãÏÓ\n");
        // 1: Catalog
        offs[1] = ms.Position;
        W("1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
        // 2: Pages tree
        var kids = new StringBuilder();
        for (int i = 0; i < n; i++) kids.Append((firstPage + i * 3) + " 0 R ");
        offs[2] = ms.Position;
        W("2 0 obj\n<< /Type /Pages /Kids [ " + kids.ToString().Trim() + " ] /Count " + n + " >>\nendobj\n");
        for (int i = 0; i < n; i++)
        {
            var p = pages[i];
            // The page size in points is pixels·72/dpi. For example, 1700 px at 200 dpi gives 612
            // pt; a missing dpi falls back to 200.
            int dpi = p.dpi > 0 ? p.dpi : 200;
            int w = p.pxW, h = p.pxH;
            if (w <= 0 || h <= 0)
                throw new InvalidOperationException("გვერდის ზომა უცნობია");
            double pw = w * 72.0 / dpi, ph = h * 72.0 / dpi;
            string cs = JpegComponents(p.jpeg) switch { 1 => "/DeviceGray", 4 => "/DeviceCMYK", _ => "/DeviceRGB" };
            // Image XObject
            int xo = firstXObj + i * 3, pg = firstPage + i * 3, ct = firstContent + i * 3;
            offs[xo] = ms.Position;
            W(xo + " 0 obj\n<< /Type /XObject /Subtype /Image /Width " + w + " /Height " + h +
              " /ColorSpace " + cs + " /BitsPerComponent 8 /Filter /DCTDecode /Length " +
              p.jpeg.Length + " >>\nstream\n");
            WB(p.jpeg); W("\nendstream\nendobj\n");
            // The cm operator scales the unit-square image to fill the whole MediaBox.
            string content = "q " + F(pw) + " 0 0 " + F(ph) + " 0 0 cm /Im0 Do Q";
            var cb = Encoding.ASCII.GetBytes(content);
            offs[ct] = ms.Position;
            W(ct + " 0 obj\n<< /Length " + cb.Length + " >>\nstream\n");
            WB(cb); W("\nendstream\nendobj\n");
            offs[pg] = ms.Position;
            W(pg + " 0 obj\n<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + F(pw) + " " + F(ph) +
              "] /Resources << /XObject << /Im0 " + xo + " 0 R >> >> /Contents " + ct + " 0 R >>\nendobj\n");
        }
        long xref = ms.Position;
        W("xref\n0 " + (total + 1) + "\n");
        W("0000000000 65535 f \n");
        // Each xref entry must be exactly 20 bytes, so offsets are zero-padded to 10 digits.
        for (int i = 1; i <= total; i++) W(offs[i].ToString("D10") + " 00000 n \n");
        W("trailer\n<< /Size " + (total + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF");
        return ms.ToArray();
    }

    /// <summary>
    /// The invariant culture keeps the decimal point as "." in the PDF syntax, and at most three
    /// decimals are written.
    /// </summary>
    private static string F(double d) => d.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>JPEG-ის SOF მარკერიდან კომპონენტების რაოდენობა (1=გრეიკეეილი, 3=RGB, 4=CMYK).</summary>
    private static int JpegComponents(byte[] j)
    {
        // Starts past the SOI marker. Non-0xFF bytes are stepped over one at a time.
        int i = 2;
        while (i + 9 < j.Length)
        {
            if (j[i] != 0xFF) { i++; continue; }
            int m = j[i + 1];
            // These markers have no length field, so only the two marker bytes are skipped.
            if (m == 0xD8 || m == 0xD9 || m == 0x01 || (m >= 0xD0 && m <= 0xD7)) { i += 2; continue; }
            int len = (j[i + 2] << 8) | j[i + 3];
            // SOF markers are C0–CF except C4, C8 and CC. The component count sits after FF,
            // marker, length(2), precision(1), height(2) and width(2), which is offset i+9.
            if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC)
                return j[i + 9];
            i += 2 + len;
        }
        // If no SOF is found, RGB is assumed.
        return 3;
    }
}
