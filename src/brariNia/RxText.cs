using System.Linq;
using System.Text.RegularExpressions;

namespace brariNia;

/// <summary>Display normalisation for medication lines in receipts/printouts. The brand name is kept
/// as entered, but (1) the strength is split out of the name so formatting is consistent:
/// "Panpyrin Forte 150 mg" → ("Panpyrin Forte", "150 მგ"), and (2) a strength already printed in the
/// dose column is not repeated in the name.
/// Never invents a number — the total only counts when quantity and frequency are explicit &amp;
/// unambiguous (x N, N-ჯერ დღეში, ყოველ N სთ, დილა/საღამო marks); "ან"/range/weekly/PRN/tapering → "".
/// </summary>
public static class RxText
{
    private const RegexOptions RO = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
    private const string Num = @"\d+(?:[.,]\d+)?";
    // strength: number + unit, optionally "/ [number] unit" — "150 მგ", "500მლ", "30 მგ/2 მლ"
    private static readonly Regex StrengthRx = new(
        @"(?<![\p{L}\d.,])(\d+(?:[.,]\d+)?)\s*(მკგ|მგ|მლ|სე|mcg|µg|μg|mg|ml|iu|გ|g)(?:\s*/\s*(\d+(?:[.,]\d+)?)?\s*(მლ|ml|მგ|mg|დოზა|dose))?(?![\p{L}])", RO);
    // quantity per administration: "1 ტაბ.", "½ ტაბლეტი", "5 წვეთი", "1/2 ტ"
    private static readonly Regex QtyRx = new(
        @"(?<![\d/.,])(\d+(?:[.,]\d+)?(?:\s*/\s*\d+)?|½|¼)\s*-?\s*(ტაბლეტ\p{L}*|ტაბ|ტ|აბ\p{L}*|კაფსულ\p{L}*|კაფს|კაფ|წვეთ\p{L}*|ამპულ\p{L}*|ამპ|ცალ\p{L}*|tab\p{L}*|caps\p{L}*)(?![\p{L}])\.?", RO);
    private static readonly Regex TimesRx = new(
        @"(\d+)\s*-?\s*ჯერ|(?<![\p{L}])[x×]\s*(\d+)(?!\d)|(?<![\d/])(\d+)\s*[x×](?![\p{L}\d])", RO);
    private static readonly Regex EveryHRx = new(@"ყოველ\s*(\d+)\s*სთ|ყოველ\s*(\d+)\s*საათ", RO);
    /// <summary>
    /// Each mark counts at most once. "(?&lt;!სა)ღამ" keeps "საღამო" from also counting as night.
    /// </summary>
    private static readonly Regex[] DayMarks =
    {
        new(@"დილ", RO), new(@"შუადღ|სადილ", RO), new(@"საღამო", RO), new(@"ძილის\s*წინ|(?<!სა)ღამ", RO),
    };
    // ambiguity/PRN/variable/titration markers → never auto-total
    private static readonly Regex AmbigRx = new(@"\sან\s|(დღეში|კვირაში|კვირის|დღის)\s*(-|–|—|შემდეგ|მერე)|ერთ\s*კვირაში|კვირაში|გაიზარდ|გაზარდ|შეამცირ|შემცირ|საჭიროებ|სჭირდებ|prn|\d\s*[-–—]\s*\d\s*დღ|შემდეგ|ხანგრძლივ|→|თვეში|(\d+|ორ|სამ)\s*დღეში\s*ერთხელ", RO);
    // duration column: "5" / "5 დღ." / "8days", "2 week"
    private static readonly Regex DurRx = new(@"^\s*(\d+)\s*(დღ\p{L}*|დ\.?|კვირ\p{L}*|თვ\p{L}*|days?|weeks?|months?)?\s*\.?\s*$", RO);
    /// <summary>
    /// Latin units map to the Georgian forms. Anything else comes back lowercased as is.
    /// </summary>
    private static string NormUnit(string u)
    {
        var l = u.ToLowerInvariant();
        return l switch { "mg" => "მგ", "µg" or "μg" or "mcg" => "მკგ", "ml" => "მლ", "g" => "გ",
            "iu" => "სე", "dose" => "დოზა", _ => l };
    }
    private static string NormStrength(Match m)
    {
        // Decimal commas become dots: "2,5 mg" → "2.5 მგ". The "/ …" part is added only when its
        // unit matched.
        string s = m.Groups[1].Value.Replace(',', '.') + " " + NormUnit(m.Groups[2].Value);
        if (m.Groups[4].Success)
            s += "/" + (m.Groups[3].Success ? m.Groups[3].Value.Replace(',', '.') + " " : "") + NormUnit(m.Groups[4].Value);
        return s;
    }
    private static string Squash(string s)
    {
        // Collapses runs of spaces and spaces around "/": "A / B" → "A/B".
        s = Regex.Replace(s, @"\s{2,}", " "); s = Regex.Replace(s, @"\s+/\s*|\s*/\s+", "/");
        return s.Trim().Trim(',', '-', '–', '(', '/').Trim();
    }
    /// <summary>Split a catalog name into (brand/inn name, canonical strength):
    /// "Panpyrin Forte 150 mg" → ("Panpyrin Forte", "150 მგ"); "Caffetin 30 მგ/2 მლ" → ("Caffetin","30 მგ/2 მლ");
    /// no strength found → (full, "").</summary>
    public static (string Name, string Strength) SplitName(string full)
    {
        full = (full ?? "").Trim();
        var m = StrengthRx.Match(full);
        if (!m.Success) return (full, "");
        string name = Squash(full[..m.Index]);
        // A name shorter than 2 chars, e.g. when the strength starts the string, keeps the full
        // text with no strength.
        return name.Length >= 2 ? (name, NormStrength(m)) : (full, "");
    }
    /// <summary>Canonical strength of an affix string, normalised, or "".</summary>
    public static string StrengthOf(string? s)
    {
        var m = StrengthRx.Match(s ?? "");
        return m.Success ? NormStrength(m) : "";
    }
    /// <summary>Remove from the name the strength that is ALSO printed in the dose column.
    /// Only when at least 2 chars precede it in its slash-separated part (keeps the drug name,
    /// drops dangling [/,(–]).</summary>
    private static string StripDupStrength(string med, string dose)
    {
        var ds = new System.Collections.Generic.HashSet<string>(StrengthRx.Matches(dose).Select(NormStrength));
        if (ds.Count == 0) return med;
        var parts = med.Split('/');
        for (int i = 0; i < parts.Length; i++)
        {
            var t = StrengthRx.Match(parts[i]);
            // Example: "Paracetamol 500 mg / Codeine 30 mg" with dose "500 mg" →
            // "Paracetamol/Codeine 30 mg".
            if (t.Success && t.Index > 1 && ds.Contains(NormStrength(t)))
                parts[i] = parts[i][..t.Index];
        }
        // combination drugs: removing one half leaves an empty part between slashes — drop it
        return Squash(string.Join("/", parts.Select(x => x.Trim()).Where(x => x != "")));
    }
    /// <summary>Appends the recipe number as "  (N'…')" when one is given.</summary>
    public static string WithMohCode(string line, string? recipeNo)
        => string.IsNullOrWhiteSpace(recipeNo) ? line : line + "  (N'" + recipeNo.Trim() + "')";

    /// <summary>Canonical 1-line "what/how/for how long" (+total); a strength in the dose column
    /// is not duplicated in the name.</summary>
    public static string Line(string med, string dose, string freq, string dur)
    {
        med = (med ?? "").Trim(); dose = (dose ?? "").Trim(); freq = (freq ?? "").Trim(); dur = (dur ?? "").Trim();
        if (dose != "") med = StripDupStrength(med, dose); // a strength in the dose column is not also in the name
        string drug = med.Split('/')[0].Trim();
        // Only the first slash part is used as the drug name, and it must be at least 3 chars
        // before it is stripped from the frequency.
        if (drug.Length >= 3 && freq.StartsWith(drug, System.StringComparison.OrdinalIgnoreCase))
            freq = freq[drug.Length..].TrimStart(' ', ',', '-', '–', ':').Trim(); // drug name typed into the frequency box
        var sch = new System.Collections.Generic.List<string>();
        foreach (var raw in new[] { dose, freq, dur })
        {
            var p = raw.TrimEnd(',', ';', '.', ' ');
            if (p == "" || sch.Any(x => x.Equals(p, System.StringComparison.OrdinalIgnoreCase))) continue;
            // A piece of 4+ chars already contained in the name is not repeated after the dash.
            if (p.Length >= 4 && med.IndexOf(p, System.StringComparison.OrdinalIgnoreCase) >= 0) continue;
            sch.Add(p);
        }
        string line = med + (sch.Count > 0 ? " — " + string.Join(", ", sch) : "");
        string total = Total(dose, freq, dur);
        return total == "" ? line : line + " (" + total + ")";
    }

    // ---------- total = qty/unit × times/day × days (only when provably correct) ----------
    private static double ParseQty(string q)
    {
        q = q.Replace(" ", "").Replace(',', '.');
        if (q == "½") return 0.5; if (q == "¼") return 0.25;
        int s = q.IndexOf('/');
        if (s > 0 && double.TryParse(q[..s], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double a)
            && double.TryParse(q[(s + 1)..], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double b) && b > 0)
            return a / b;
        return double.TryParse(q, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double v) ? v : 0;
    }
    private static string UnitLabel(string u)
    {
        u = u.ToLowerInvariant();
        if (u.StartsWith("კაფ") || u.StartsWith("caps")) return "კაფს.";
        if (u.StartsWith("წვეთ")) return "წვეთი";
        if (u.StartsWith("ამპ")) return "ამპ.";
        if (u.StartsWith("ცალ")) return "ცალი";
        return "ტაბ.";
    }
    private static string Fmt(double v) => System.Math.Round(v, 2).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    private sealed class LineState
    {
        public string freq = "";
        public string unit = "";
        public double mg; public string mgUnit = "";
        internal int WordTimes(string w) => Regex.IsMatch(freq, w, RO) ? 1 : 0;
        internal bool HasMark(Regex r) => r.IsMatch(freq);
        internal string Amount(double u) => Fmt(u) + " " + unit + (mg > 0 ? " = " + Fmt(u * mg) + " " + mgUnit : "");
    }

    /// Total for one complete prescription line, or "" when it can't be safely stated (ambiguity,
    /// weekly/PRN/range, unknown or MIXED units).
    public static string Total(string dose, string freq, string dur, string? schedule = null)
    {
        // freq may still be null here. It is normalised below, after the schedule check.
        var t = new LineState { freq = freq };
        // structured schedule wins — removes freq prose parsing ambiguity (before regex fallback)
        if (!string.IsNullOrWhiteSpace(schedule) && RxSchedule.Parse(schedule) is { } sch) return sch.Total(StrengthMg(dose));
        dose = (dose ?? "").Trim(); t.freq = (t.freq ?? "").Trim(); dur = (dur ?? "").Trim();
        if (t.freq == "" && dose == "") return "";
        // Padding lets "\sან\s" match "ან" at the very start or end of the text.
        var amb = " " + t.freq + " ";
        if (AmbigRx.IsMatch(amb)) return "";
        // Quantities are taken from the frequency first and from the dose only when the frequency
        // has none.
        var qs = QtyRx.Matches(t.freq); if (qs.Count == 0) qs = QtyRx.Matches(dose);
        if (qs.Count == 0) return "";
        var units = qs.Select(m => UnitLabel(m.Groups[2].Value)).Distinct().ToList();
        if (units.Count != 1) return ""; // mixed tablet+drop rows are not one printed line
        t.unit = units[0];
        // All quantities are summed: "1 ტაბ. დილ., 1 ტაბ. ღამ." gives 2 per day.
        double per = qs.Sum(m => ParseQty(m.Groups[1].Value)); if (per <= 0) return "";
        double perDay;
        var tm = TimesRx.Match(t.freq);
        var eh = EveryHRx.Match(t.freq);
        // Each word counts once, e.g. "ორჯერ" → 2. Combining several words adds them together.
        int timesInWords = t.WordTimes("ერთხელ") + t.WordTimes("ორჯერ") * 2 + t.WordTimes("სამჯერ") * 3 + t.WordTimes("ოთხჯერ") * 4;
        // Priority: numeric count, then "every N h", then count words, then several quantities,
        // then time-of-day marks.
        if (tm.Success)
        {
            int n = int.TryParse(tm.Groups[1].Success ? tm.Groups[1].Value : tm.Groups[2].Success ? tm.Groups[2].Value : tm.Groups[3].Value, out var x) ? x : 0;
            // Counts outside 1..12 are rejected, with no total.
            if (n <= 0 || n > 12) return "";
            if (qs.Count != 1) return ""; // merged rows are not one dose
            perDay = per * n;
        }
        else if (eh.Success)
        {
            int h = int.TryParse(eh.Groups[1].Success ? eh.Groups[1].Value : eh.Groups[2].Value, out var x) ? x : 0;
            if (h <= 0 || h > 24 || qs.Count != 1) return "";
            // Example: 1 tablet every 8 h → 24/8 = 3 per day.
            perDay = per * (24.0 / h);
        }
        else if (timesInWords > 0)
        {
            if (qs.Count != 1) return "";
            perDay = per * timesInWords;
        }
        else if (qs.Count > 1)
            perDay = per; // merged row ("დილ. 1.+ ღამ. 1.") — დღეში 2
        else
        {
            // Counts distinct times of day, e.g. morning + evening → 2.
            int parts = DayMarks.Count(t.HasMark);
            if (parts == 0) return "";   // no frequency given: not assumed to be once a day
            perDay = per * parts;
        }
        // mg per one unit for tablet/capsule/ampoule counts
        t.mg = 0; t.mgUnit = "";
        bool mgOk = t.unit is "ტაბ." or "კაფს." or "ამპ.";
        // A strength with a "/" part (a concentration) gives no mg figure. A strength in ml sets
        // mg back to 0.
        if (mgOk) { var sm = StrengthRx.Match(dose); if (sm.Success && !sm.Groups[4].Success && double.TryParse(sm.Groups[1].Value.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var m1))
            { t.mg = m1; t.mgUnit = NormUnit(sm.Groups[2].Value); if (t.mgUnit == "მლ") t.mg = 0; } }
        string sfx = "დღეში " + t.Amount(perDay);
        var dm = DurRx.Match(dur);
        if (dm.Success && int.TryParse(dm.Groups[1].Value, out int dn) && dn > 0)
        {
            var dlow = dm.Groups[2].Value.ToLowerInvariant();
            // Weeks count as 7 days and months as 30: "2 კვირა" → 14.
            int days = dlow.StartsWith("კვირ") || dlow.StartsWith("week") ? dn * 7
                     : dlow.StartsWith("თვ") || dlow.StartsWith("month") ? dn * 30 : dn;
            // Past 3660 days only the daily amount is printed.
            if (days <= 3660) sfx += "; სულ " + days + " დღეზე — " + t.Amount(perDay * days);
        }
        // Example: dose "500 mg", freq "1 ტაბ. 3-ჯერ დღეში", dur "5" → "ჯამში: დღეში 3 ტაბ. = 1500
        // მგ; სულ 5 დღეზე — 15 ტაბ. = 7500 მგ".
        return "ჯამში: " + sfx;
    }

    /// <summary>
    /// Returns 0 unless the first strength is plain mg with no "/" part. "30 მგ/2 მლ" → 0.
    /// </summary>
    internal static double StrengthMg(string dose)
    {
        var m = StrengthRx.Match(dose ?? "");
        if (!m.Success || m.Groups[4].Success) return 0;
        if (NormUnit(m.Groups[2].Value) != "მგ") return 0;
        return double.TryParse(m.Groups[1].Value.Replace(',', '.'), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;
    }

    internal static string FmtNum(double v) => Fmt(v);
}
