namespace GalveLix.I18n;

/// <summary>
/// ეკრანის წარწერები გასაღებით: ვიტალური მაჩვენებლები (v.*) და დანიშნულების სვეტები (rx.*).
/// სიტყვები იგივეა, რაც ფორმებსა და ბეჭდვაში (DocForms, ClinicLocal). უცნობი გასაღები ბრუნდება თვითონ.
/// </summary>
public static class R
{
    /// <summary>
    /// Ordinal lookup is case-sensitive, so "V.bp" misses and S returns it unchanged. A null key
    /// also misses and S returns "" for it, so callers always get a non-null string.
    /// </summary>
    private static readonly Dictionary<string, string> Ka = new(StringComparer.Ordinal)
    {
        // ვიტალები — ექვსი ვიწრო ველი ერთ რიგში
        ["v.bp"] = "წნევა",
        ["v.pulse"] = "პულსი",
        ["v.temp"] = "ტემპ.",
        ["v.weight"] = "წონა",
        ["v.height"] = "სიმაღლე",
        ["v.resp"] = "სუნთქვა",
        // დანიშნულების ცხრილის სათაურები
        ["rx.med"] = "მედიკამენტი",
        ["rx.dose"] = "დოზა",
        ["rx.freq"] = "სიხშირე",
        ["rx.dur"] = "ხანგრძლ.",
        ["rx.qty"] = "რაოდ.",
    };

    /// <summary>The Georgian label for <paramref name="key"/>; an unknown key comes back as itself.</summary>
    public static string S(string key) => key != null && Ka.TryGetValue(key, out var s) ? s : key ?? "";
}
