/*
 * Checks the prescription text rules, the staged-schedule JSON, the scan-to-PDF builder, the
 * saving and restoring of a session, and the device settings, all without a server. RxText turns
 * the dose, frequency and duration boxes into one line with a computed total, and it returns an
 * empty total whenever the input cannot be stated exactly. RxSchedule parses a stage list, and a
 * usable one replaces the prose frequency in RxText.Total. The session tests first write
 * session.dat and then call ApiClient.TryRestoreSession. Test parallelization is turned off for
 * the assembly, because these tests set static state such as ApiClient.Token,
 * ApiClient.SessionFolder, Auth and DeviceConfig.
 */
using System.Text;
using System.Text.Json;
using brariNia;
using GalveLix;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace brariNia.Tests;

/// <summary>The rules under the prescription lines, the scan PDF and the session restore; no server needed.</summary>
public class RuleTests
{
    [Fact]
    public void RxText_splits_the_strength_out_of_a_catalogue_name()
    {
        // The strength is split off the end of the name, and "mg" comes back as the Georgian unit.
        // A name with no strength gives an empty second part.
        Assert.Equal(("Panpyrin Forte", "150 მგ"), RxText.SplitName("Panpyrin Forte 150 mg"));
        Assert.Equal(("Caffetin", "30 მგ/2 მლ"), RxText.SplitName("Caffetin 30 მგ/2 მლ"));
        Assert.Equal(("Aspirin", ""), RxText.SplitName("Aspirin"));
        // StrengthOf also finds a strength with no space before its unit, so "500mcg" becomes "500
        // მკგ". A null argument gives an empty string.
        Assert.Equal("500 მკგ", RxText.StrengthOf("ampoule 500mcg"));
        Assert.Equal("", RxText.StrengthOf(null));
    }

    [Fact]
    public void RxText_line_drops_the_repeated_strength_and_adds_the_total()
    {
        // Worked case: a dose of 1 tablet three times a day gives 3 tablets a day, and 3 × 500 =
        // 1500 mg. Over 7 days that is 21 tablets, and 21 × 500 = 10500 mg. The strength is passed
        // separately, so it is not printed twice after the name.
        Assert.Equal("Amoxicillin — 500 mg, 1 ტაბ. 3-ჯერ დღეში, 7 დღე (ჯამში: დღეში 3 ტაბ. = 1500 მგ; სულ 7 დღეზე — 21 ტაბ. = 10500 მგ)",
            RxText.Line("Amoxicillin 500 mg", "500 mg", "1 ტაბ. 3-ჯერ დღეში", "7 დღე"));
    }

    /// <summary>
    /// Traces for each row. Every 8 hours gives 24 / 8 = 3 a day, and 3 × 5 days = 15. Morning and
    /// evening gives 2 a day, and 2 weeks = 14 days gives 28. Half a tablet twice gives 1 a day,
    /// with no duration part because the duration is empty. 5 drops × 2 gives 10 a day, and 1 month
    /// = 30 days gives 300. The expected text carries no milligram amount for drops.
    /// </summary>
    [Theory]
    [InlineData("", "1 კაფს. ყოველ 8 სთ", "5", "ჯამში: დღეში 3 კაფს.; სულ 5 დღეზე — 15 კაფს.")]
    [InlineData("", "1 ტაბ. დილით და საღამოს", "2 კვირა", "ჯამში: დღეში 2 ტაბ.; სულ 14 დღეზე — 28 ტაბ.")]
    [InlineData("", "½ ტაბ. ორჯერ", "", "ჯამში: დღეში 1 ტაბ.")]
    [InlineData("10 mg", "5 წვეთი x 2", "1 თვე", "ჯამში: დღეში 10 წვეთი; სულ 30 დღეზე — 300 წვეთი")]
    public void RxText_total_counts_each_explicit_form(string dose, string freq, string dur, string total)
        => Assert.Equal(total, RxText.Total(dose, freq, dur));

    /// <summary>
    /// An empty total is expected in every case that is ambiguous, not daily, taken as needed,
    /// implausibly frequent, or missing a quantity or a frequency.
    /// </summary>
    [Theory]
    [InlineData("", "1 ან 2 ტაბ. 3-ჯერ დღეში", "5")]              // either-or
    [InlineData("", "1 ტაბ. დილით, 5 წვეთი საღამოს", "5")]         // two units in one line
    [InlineData("", "1 ტაბ. კვირაში ერთხელ", "4 კვირა")]            // weekly
    [InlineData("", "1 ტაბ. საჭიროებისამებრ", "")]                 // when needed
    [InlineData("", "1 ტაბ. 20-ჯერ", "")]                          // implausible count
    [InlineData("", "3-ჯერ დღეში", "5")]                            // no quantity
    [InlineData("1 ტაბ.", "", "10")]                                 // no frequency
    [InlineData("", "1 ტაბ. თვეში ერთხელ", "3 თვე")]                 // monthly
    [InlineData("", "1 ტაბ. 2 დღეში ერთხელ", "10")]                  // every other day
    public void RxText_total_refuses_what_it_cannot_state(string dose, string freq, string dur)
        => Assert.Equal("", RxText.Total(dose, freq, dur));

    const string Staged = "{\"u\":\"ტაბ.\",\"p\":20,\"s\":[{\"q\":1,\"n\":2,\"d\":7,\"w\":\"\"},{\"q\":0.5,\"n\":1,\"d\":0,\"w\":\"\"}]}";

    [Fact]
    public void RxSchedule_reads_writes_and_totals_a_staged_schedule()
    {
        var s = RxSchedule.Parse(Staged)!;
        Assert.Equal(2, s.Stages.Count);
        var again = RxSchedule.Parse(s.ToJson())!;   // round trip keeps unit, pack and every stage
        Assert.Equal((s.Unit, s.Pack, s.FreqText()), (again.Unit, again.Pack, again.FreqText()));
        Assert.Equal("1 ტაბ. 2-ჯერ დღეში — 7 დღე; შემდეგ 1/2 ტაბ. — ხანგრძლივად", s.FreqText());
        Assert.Equal("7 დღე, შემდეგ ხანგრძლივად", s.DurText());
        // Stage one gives 1 × 2 × 7 = 14 tablets, and 14 × 500 = 7000 mg. The open stage gives 0.5
        // tablet a day, which is 250 mg. The pack count covers only the 14 tablets of the fixed
        // stage, and 14 fit in one pack of 20.
        Assert.Equal("ჯამში: 14 ტაბ. = 7000 მგ 7 დღეზე; შემდეგ დღეში 0.5 ტაბ. = 250 მგ ხანგრძლივად · 1 შეფუთვა (ხანგრძლივი ეტაპის გარეშე)",
            s.Total(500));
        // the structured schedule wins over the prose of the frequency box
        Assert.Equal(s.Total(500), RxText.Total("500 mg", "1 ან 2 ტაბ.", "", Staged));
        // Frac writes the whole part and then a half as "1/2", so 1.5 becomes "1 1/2".
        Assert.Equal("1 1/2", RxSchedule.Frac(1.5));
    }

    /// <summary>
    /// Parse returns null for text that is not JSON, for an empty string, and for a stage list
    /// whose only stage has a quantity of 0.
    /// </summary>
    [Theory]
    [InlineData("not json")]
    [InlineData("{\"s\":[{\"q\":0,\"d\":3}]}")]
    [InlineData("")]
    public void RxSchedule_parse_gives_null_for_no_usable_stage(string json) => Assert.Null(RxSchedule.Parse(json));

    /// <summary>
    /// Builds the smallest JPEG the colour-space probe reads. The SOF0 segment length is 8 + 3 per
    /// component: two bytes of length, one of precision, two of height, two of width and one of
    /// component count. Height and width are both 16.
    /// </summary>
    static byte[] Jpeg(byte components)
    {   // SOI, SOF0 (precision, height, width, component count), EOI: enough for the colour-space probe
        var sof = new List<byte> { 0xFF, 0xD8, 0xFF, 0xC0, 0, (byte)(8 + 3 * components), 8, 0, 16, 0, 16, components };
        // Each component takes three bytes: its id, a 0x11 sampling factor and quantisation table
        // 0.
        for (int i = 0; i < components; i++) sof.AddRange(new byte[] { (byte)(i + 1), 0x11, 0 });
        sof.AddRange(new byte[] { 0xFF, 0xD9 });
        return sof.ToArray();
    }

    [Fact]
    public void JpegPdf_makes_one_page_per_scan_with_its_size_and_colour_space()
    {
        // Latin1 maps each byte to one char, so the PDF markers can be searched as text. A dpi of
        // 0 selects the default of 200.
        var pdf = Encoding.Latin1.GetString(JpegPdf.Build(new()
        {
            (Jpeg(1), 850, 1100, 100),   // a grey A-letter page at 100 dpi
            (Jpeg(3), 1654, 2339, 0),    // colour A4 at the default 200 dpi
        }));
        Assert.StartsWith("%PDF-1.4", pdf);
        Assert.Contains("/Count 2", pdf);
        // Points are pixels / dpi × 72, so 850 / 100 × 72 = 612 and 1100 / 100 × 72 = 792.
        Assert.Contains("/MediaBox [0 0 612 792]", pdf);
        // At 200 dpi, 1654 × 0.36 = 595.44 and 2339 × 0.36 = 842.04.
        Assert.Contains("/MediaBox [0 0 595.44 842.04]", pdf);
        Assert.Equal(1, Count(pdf, "/ColorSpace /DeviceGray"));
        Assert.Equal(1, Count(pdf, "/ColorSpace /DeviceRGB"));
        Assert.EndsWith("%%EOF", pdf);
        // A page with zero width makes Build throw.
        Assert.Throws<InvalidOperationException>(() => JpegPdf.Build(new() { (Jpeg(3), 0, 100, 200) }));
    }

    /// <summary>
    /// Counts occurrences from the length that removing them takes away. For example, "abab" with
    /// "ab" gives (4 − 0) / 2 = 2.
    /// </summary>
    static int Count(string s, string part) => (s.Length - s.Replace(part, "").Length) / part.Length;

    /// <summary>
    /// Base64url without padding, which is how JWT segments are encoded.
    /// </summary>
    static string B64(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    /// <summary>
    /// The third segment is fixed text, not a computed HMAC.
    /// </summary>
    static string Tok(string payload) => B64("{\"alg\":\"HS256\"}") + "." + B64(payload) + ".sig";

    /// <summary>Writes session.dat as SessionStore.Save does, with the given token and boot time.</summary>
    static string SaveSession(string token, long bootShift = 0)
    {
        // A new folder for every call keeps each test's session.dat apart.
        ApiClient.SessionFolder = "brariNia-test-" + Guid.NewGuid().ToString("N");
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ApiClient.SessionFolder);
        Directory.CreateDirectory(dir);
        // The boot moment is found as the current UTC time minus the uptime from TickCount64, in
        // Unix seconds. A bootShift of -3600 stamps the file one hour before this boot.
        long boot = (long)((DateTime.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64)) - DateTime.UnixEpoch).TotalSeconds + bootShift;
        var file = Path.Combine(dir, "session.dat");
        File.WriteAllText(file, JsonSerializer.Serialize(new { token, name = "ნინო ექიმი", role = "doctor", clinic = "კლინიკა",
            slug = "c1", clinicId = 3, modules = new[] { "myday" }, uid = 10, super = false, adm = true, st = "", sn = "", boot }));
        return file;
    }

    [Theory]
    [InlineData("{\"uid\":10,\"exp\":EXP_PAST}", 0, false)]    // expired
    [InlineData("{\"uid\":10,\"exp\":EXP_EDGE}", 0, false)]    // within the 30 s margin
    [InlineData("{\"uid\":10,\"exp\":EXP_FUTURE}", 0, true)]
    [InlineData("{\"uid\":10}", 0, true)]                      // no exp: never expires
    [InlineData("{\"uid\":10,\"exp\":EXP_FUTURE}", -3600, false)] // saved before a reboot
    public void Session_restores_only_an_unexpired_token_of_this_boot(string payload, long bootShift, bool restored)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // EXP_EDGE lies only 10 seconds ahead, which is inside the 30-second margin, so it is
        // refused like an expired token.
        payload = payload.Replace("EXP_PAST", (now - 60).ToString()).Replace("EXP_EDGE", (now + 10).ToString())
                         .Replace("EXP_FUTURE", (now + 3600).ToString());
        var file = SaveSession(Tok(payload), bootShift);
        ApiClient.Token = "";
        Assert.Equal(restored, ApiClient.TryRestoreSession());
        // A refused session also has its file deleted, while a restored one keeps its file until
        // ClearSession.
        Assert.Equal(restored, File.Exists(file));
        if (!restored) return;
        Assert.Equal(Tok(payload), ApiClient.Token);
        Assert.Equal(("ნინო ექიმი", "doctor", 3L, 10L, true), (Auth.FullName, Auth.Role, Auth.ClinicId, Auth.Uid, Auth.AdminSession));
        Assert.Contains("myday", Auth.Modules!);
        ApiClient.ClearSession();
        Assert.False(File.Exists(file));
    }

    [Fact]
    public void Device_settings_round_trip_and_pick_the_printer_of_each_form()
    {
        DeviceConfig.FormPrinter = "HP A4";
        DeviceConfig.FormPrinters = new() { ["consent"] = "Canon Consent", ["rx"] = "" };
        DeviceConfig.ReceiptPrinter = "XP-80"; DeviceConfig.ReceiptCopies = 2; DeviceConfig.ScanDpi = 300; DeviceConfig.ScanColor = "gray";
        // Any form kind that starts with "consent" resolves to the printer stored under "consent".
        Assert.Equal("Canon Consent", DeviceConfig.FormPrinterFor("consent_pii"));   // every consent kind shares one printer
        // An empty per-form entry, like an empty form kind, falls back to FormPrinter.
        Assert.Equal("HP A4", DeviceConfig.FormPrinterFor("rx"));                   // empty entry: the form printer
        Assert.Equal("HP A4", DeviceConfig.FormPrinterFor(""));
        DeviceConfig.Save();
        // Save pushes the receipt printer into ThermalPrinter.PrinterOverride.
        Assert.Equal("XP-80", ThermalPrinter.PrinterOverride);
        // The in-memory values are cleared first, so the assertions after Load can only pass from
        // what was saved.
        DeviceConfig.ReceiptPrinter = ""; DeviceConfig.ScanDpi = 0; DeviceConfig.FormPrinters = new();
        DeviceConfig.Load();
        Assert.Equal(("XP-80", 2, 300, "gray"), (DeviceConfig.ReceiptPrinter, DeviceConfig.ReceiptCopies, DeviceConfig.ScanDpi, DeviceConfig.ScanColor));
        Assert.Equal("Canon Consent", DeviceConfig.FormPrinterFor("consent_s8"));
        // The empty "rx" entry is not kept through Save and Load.
        Assert.False(DeviceConfig.FormPrinters.ContainsKey("rx"));
    }
}
