/*
 * Runs one scan session driven by the DeviceConfig settings and returns the resulting bytes with a
 * file extension, or null if nothing is produced. In PDF mode it repeatedly scans JPEG pages
 * through WiaScanner, re-encodes each with ScanImage, asks the user about blank pages and about
 * scanning more, then hands the collected pages to JpegPdf.Build. Otherwise it scans once, and for
 * JPEG output it re-encodes and checks for blankness, keeping the raw scanner bytes if that fails.
 */
using System.Windows;

namespace GalveLix;

/// <summary>
/// სკანირების ერთი ციკლი: WIA-დან დაპარამეტრებული გადაღება → (PDF-ის შემთხვევაში) მრავალგვერდიანი
/// შეჯახება JPEG-ებიდან და სხვა ფორმატებში ბაიტ-ექსტენშენით დაბრუნება. შენახვასა და ანალიზს
/// არა გააკეთებს (ეს დარჩება მსუბუქ ფურცელზე).
/// </summary>
public static class ScanFlow
{
    /// <summary>
    /// Any value other than "gray" or "bw" maps to colour.
    /// </summary>
    private static int Intent(string color) => color switch { "gray" => WiaScanner.INTENT_GRAY,
        "bw" => WiaScanner.INTENT_BW, _ => WiaScanner.INTENT_COLOR };

    /// <returns>დასანახი/შესანახი ბაიტები + ფაილის ექსტენშენი (.jpg/.png/.pdf) ან null თუ გაუქმდა.</returns>
    public static (byte[] data, string ext)? Scan(Window owner)
    {
        if (!WiaScanner.Available())
        {
            MessageBox.Show("WIA სკანერის სერვისი ამ კომპიუტერზე მიუწვდომელია.", "სკანირება");
            return null;
        }
        int dpi = DeviceConfig.ScanDpi;
        int intent = Intent(DeviceConfig.ScanColor);
        string fmt = DeviceConfig.ScanFormat;
        bool useDlg = DeviceConfig.ScanUseDialog;
        string preferred = DeviceConfig.Scanner;

        if (fmt == "pdf")
        {
            var pages = new List<(byte[], int, int, int)>();
            while (true)
            {
                // Returning null on the first page means nothing was produced; on a later page,
                // the pages collected so far are still built into the PDF.
                var r = WiaScanner.Scan(preferred, dpi, intent, WiaScanner.FMT_JPEG, useDialog: useDlg);
                if (r == null) { if (pages.Count == 0) return null; break; }   // PDF-ში პირველი გვერდის გაუქმება = არაფერი, დანარჩენი → ვაგებთ
                (byte[] jpeg, int w, int h, bool blank) pg;
                // Non-colour intents are re-encoded as 8-bit grayscale. A decode failure on the
                // first page aborts, while later failures keep the earlier pages.
                try { pg = ScanImage.ToJpeg(r.Value.Data, intent != WiaScanner.INTENT_COLOR); }
                catch (Exception ex) { MessageBox.Show("სკანერმა გვერდი ვერ წასაკითხ ფორმატში დააბრუნა: " + ex.Message +
                    "\n\nსცადეთ ხელახლა ან შეცვალეთ სკანირების ფორმატი (მოწყობილობები → სკანერი).", "სკანირება");
                    if (pages.Count == 0) return null; break; }
                if (pg.blank)
                {
                    var ans = MessageBox.Show("ეს გვერდი ცარიელი ჩანს (თეთრი/შავი) — ქაღალდი სწორად დევს?\n\n" +
                        "დიახ — თავიდან დავასკანერო\nარა — მაინც დავამატო\nგაუქმება — დასრულება",
                        "სკანირება — ცარიელი გვერდი", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
                    // Yes rescans without adding the blank page, No falls through and adds it
                    // anyway, and Cancel finishes with what is already collected.
                    if (ans == MessageBoxResult.Yes) continue;
                    if (ans == MessageBoxResult.Cancel) { if (pages.Count == 0) return null; break; }
                }
                // The configured dpi is stored with each page so that JpegPdf can derive its
                // physical size.
                pages.Add((pg.jpeg, pg.w, pg.h, dpi));
                var more = MessageBox.Show("დამატებული გვერდები: " + pages.Count + "\n\nდავასკანერო კიდევ ერთი გვერდი?",
                    "სკანირება — PDF", MessageBoxButton.YesNo, MessageBoxImage.Question);
                // Any answer other than Yes, including closing the box, ends the loop.
                if (more != MessageBoxResult.Yes) break;
            }
            try { return (JpegPdf.Build(pages), ".pdf"); }
            catch (Exception ex) { MessageBox.Show("PDF-ის აგება ვერ მოხერხდა: " + ex.Message, "სკანირება"); return null; }
        }

        // ერთი გვერდი: PNG / JPEG
        string wiaFormat = fmt == "png" ? WiaScanner.FMT_PNG : WiaScanner.FMT_JPEG;
        var one = WiaScanner.Scan(preferred, dpi, intent, wiaFormat, useDialog: useDlg);
        if (one == null) return null;
        // JPEG output is decoded and re-encoded so that the blank check can run and gray intents
        // become grayscale. PNG output is returned exactly as the scanner produced it.
        if (fmt != "png")
        {
            try
            {
                var enc = ScanImage.ToJpeg(one.Value.Data, intent != WiaScanner.INTENT_COLOR);
                if (enc.blank && MessageBox.Show("სურათი ცარიელი ჩანს (თეთრი/შავი). მაინც შევინახო?", "სკანირება",
                        MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return null;
                return (enc.jpeg, ".jpg");
            }
            catch { /* JPEG კოდირება ვერ წავიდა — ჩვენება/შენახვა უცვლელ ფორმატში */ }
        }
        // This is reached for PNG, or when JPEG re-encoding threw, in which case the raw bytes are
        // labelled .jpg.
        return (one.Value.Data, fmt == "png" ? ".png" : ".jpg");
    }
}
