/*
 * Keeps the chosen printers, receipt copy count and scanner settings in static fields that the
 * whole app shares, and stores them as JSON in the user's local application data folder. Load
 * reads the file into the fields and Save writes the fields back. Both end by calling Apply, so
 * the receipt printer reaches ThermalPrinter.PrinterOverride whether or not the file was read or
 * written. FormPrinterFor picks a printer for each form kind from FormPrinters and falls back to
 * FormPrinter. The remaining methods ask the local print server for its queues and preselect a
 * queue in a WPF PrintDialog.
 */
using System.IO;
using System.Text.Json;
using System.Printing;

namespace GalveLix;

/// <summary>პრინტერისა და სკანერის არჩევანი — ადგილობრივად ინახება.</summary>
public static class DeviceConfig
{
    public static string ReceiptPrinter = "";   // ქვითარი · ჩეკი / დისკონტი
    /// <summary>
    /// When read from the file, Load clamps this to the range 1–9.
    /// </summary>
    public static int ReceiptCopies = 3;        // ქვითრის ეგზ. (1–9)
    public static string FormPrinter = "";      // ფორმა 100 / ფორმები
    public static string A4Printer = "";        // სრული ჩანაწერი / A4
    public static string Scanner = "";          // სკანერი
    public static int ScanDpi = 200;            // სკანირების გარჩევადობა (DPI)
    public static string ScanColor = "color";   // color | gray
    public static string ScanFormat = "pdf";    // სკანირების ფორმატი
    public static bool ScanUseDialog = false;   // სკანირება დიალოგით
    /// <summary>
    /// Keys are form kinds as listed in FormKinds, and Load keeps only non-empty string values.
    /// </summary>
    public static Dictionary<string, string> FormPrinters = new(); // თითო ფორმის პრინტერი (ცარიელი = default)

    /// <summary>პრინტერი თითო საბეჭდ ფორმაზე — თუ ჩაწერილი არაა, FormPrinter-ს უბრუნდება.</summary>
    public static string FormPrinterFor(string kind)
    {
        // Any kind that starts with "consent" shares the single consent entry, so "consentEhr"
        // maps to "consent". Null or empty becomes "" and goes straight to the fallback.
        var k = string.IsNullOrEmpty(kind) ? "" : (kind.StartsWith("consent") ? "consent" : kind);
        // A stored value that is blank or whitespace also falls back to FormPrinter.
        return k.Length > 0 && FormPrinters.TryGetValue(k, out var p) && !string.IsNullOrWhiteSpace(p) ? p : FormPrinter;
    }
    /// <summary>
    /// Key matches the keys used in FormPrinters, and Label and Note are display text.
    /// </summary>
    public static readonly (string Key, string Label, string Note)[] FormKinds = {
        ("cert","ცნობა — ფორმა IV-100/ა","ჯანმრთელობის მდგომარეობის ცნობა"),
        ("visit","გასინჯვის ფურცელი — IV-200-5/ა","პაციენტის გასინჯვა"),
        ("rx","დანიშნულების ფურცელი","მედიკამენტების დანიშნულება"),
        ("consent","თანხმობის ფორმები","ინფორმირებული · პ. მონაცემები · EHR"),
        ("letter","ხელწერილი","ფორმა 100-ის ელფოსტით მიღება")};

    private static string PathJson
    {
        get
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "valmeRex", "devices.json");
        }
    }

    public static void Load()
    {
        try
        {
            var p = PathJson;
            if (File.Exists(p))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(p));
                var r = doc.RootElement;
                ReceiptPrinter = Str(r, "receipt");
                // A missing or non-integer value gives 3, and an integer is clamped, so 12 becomes
                // 9 and 0 becomes 1.
                ReceiptCopies = r.TryGetProperty("receiptCopies", out var rc) && rc.TryGetInt32(out var ci) ? Math.Max(1, Math.Min(9, ci)) : 3;
                FormPrinter = Str(r, "form");
                A4Printer = Str(r, "a4");
                Scanner = Str(r, "scanner");
                // The stored integer is taken as is, and an absent or non-integer value gives 200.
                ScanDpi = r.TryGetProperty("scanDpi", out var dp) && dp.TryGetInt32(out var di) ? di : 200;
                // An empty or missing string restores the default.
                ScanColor = Str(r, "scanColor") is { Length: > 0 } c ? c : "color";
                ScanFormat = Str(r, "scanFormat") is { Length: > 0 } f ? f : "pdf";
                // Only a JSON true enables the dialog, while false, a missing key or any other
                // type disables it.
                ScanUseDialog = r.TryGetProperty("scanDialog", out var sd) && sd.ValueKind == JsonValueKind.True;
                // The dictionary is cleared before it is refilled, so entries that are absent from
                // the file do not survive from earlier state.
                FormPrinters.Clear();
                if (r.TryGetProperty("formPrinters", out var fp) && fp.ValueKind == JsonValueKind.Object)
                    foreach (var kv in fp.EnumerateObject()) if (kv.Value.ValueKind == JsonValueKind.String && (kv.Value.GetString() ?? "").Length > 0) FormPrinters[kv.Name] = kv.Value.GetString()!;
            }
        }
        catch { }
        // Any exception while reading or parsing is swallowed, so fields assigned before the
        // failure keep their new values and the rest stay unchanged. Apply still runs afterwards.
        Apply();
    }

    private static string Str(JsonElement r, string k) => r.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>false — ფაილი ვერ ჩაიწერა (პარამეტრები მხოლოდ ამ სესიაშია).</summary>
    public static bool Save()
    {
        bool ok = true;
        try
        {
            var p = PathJson;
            // Creates the folder on the first save and does nothing if it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            var obj = new Dictionary<string, object?>
            {
                ["receipt"] = ReceiptPrinter, ["receiptCopies"] = ReceiptCopies, ["form"] = FormPrinter, ["a4"] = A4Printer,
                ["scanner"] = Scanner, ["scanDpi"] = ScanDpi, ["scanColor"] = ScanColor, ["scanFormat"] = ScanFormat, ["scanDialog"] = ScanUseDialog,
                ["formPrinters"] = FormPrinters
            };
            // Overwrites the whole file, using the same keys that Load reads.
            File.WriteAllText(p, JsonSerializer.Serialize(obj, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { ok = false; }
        // Runs even when writing failed, so the session's values take effect although they were
        // not stored.
        Apply();
        return ok;
    }

    /// <summary>ჩეკის პრინტერი — ThermalPrinter-ზე (default-ის მიუხედავად).</summary>
    public static void Apply() { ThermalPrinter.PrinterOverride = ReceiptPrinter ?? ""; }

    // ---- დაინსტალირებული პრინტერები ----

    public static List<string> InstalledPrinters()
    {
        var list = new List<string>();
        try
        {
            using var srv = new LocalPrintServer();
            // On failure it returns the names gathered so far, which may be an empty list.
            foreach (var q in srv.GetPrintQueues()) list.Add(q.Name);
        }
        catch { }
        return list;
    }

    public static string DefaultPrinter()
    {
        // Returns an empty string when there is no default queue or the server cannot be queried.
        try { using var srv = new LocalPrintServer(); return srv.DefaultPrintQueue?.Name ?? ""; } catch { return ""; }
    }

    /// <summary>PrintDialog-ში კონკრეტული პრინტერის ცხადად არჩევა (წინასწარ მოსანიშნად).</summary>
    public static void Preselect(System.Windows.Controls.PrintDialog pd, string printerName)
    {
        // A blank name leaves the dialog's current queue untouched.
        if (string.IsNullOrWhiteSpace(printerName)) return;
        try
        {
            var srv = new LocalPrintServer();
            // If the queue cannot be opened, the exception is ignored and the dialog keeps its
            // previous queue.
            pd.PrintQueue = new PrintQueue(srv, printerName);
        }
        catch { }
    }
}
