using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace brariNia;

/// <summary>Structured dosing: ordered stages, each a complete clinical event
/// (quantity, times/day, duration in days or until finished). Stored as JSON next
/// to the free text; totals read the schedule instead of re-parsing prose.</summary>
public sealed class RxSchedule
{
    public string Unit = "ტაბ.";
    /// <summary>
    /// 0 means no pack size is known; Packs() then returns 0 and no pack count is printed.
    /// </summary>
    public int Pack;
    public List<Stage> Stages = new();

    public sealed class Stage
    {
        public double Q;          // units PER administration (0.5 = half a tablet)
        public int D;             // days; 0 = until finished
        public int N = 1;         // times/day (ჯერ)
        public string W = "";     // same-day schedule: "დღეში 2-ჯერ · დილა და საღამოს"
    }

    /// <summary>Common dosage forms — pickable, not a closed list.</summary>
    public static readonly string[] Units = { "ტაბ.", "კაფს.", "წვეთი", "მლ", "ამპ.", "ცალი" };

    /// <summary>Tolerant read: malformed schedules yield null instead of throwing,
    /// and unknown properties are ignored.</summary>
    public static RxSchedule? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            var s = new RxSchedule();
            if (r.TryGetProperty("u", out var u) && u.ValueKind == JsonValueKind.String) s.Unit = u.GetString() ?? "ტაბ.";
            // GetInt32 throws on a fractional or out-of-range number. The catch then returns null
            // for the whole schedule, not just the pack size.
            if (r.TryGetProperty("p", out var p) && p.ValueKind == JsonValueKind.Number) s.Pack = p.GetInt32();
            if (r.TryGetProperty("s", out var arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (var st in arr.EnumerateArray())
                    s.Stages.Add(new Stage
                    {
                        Q = st.TryGetProperty("q", out var q) && q.ValueKind == JsonValueKind.Number ? q.GetDouble() : 0,
                        D = st.TryGetProperty("d", out var d) && d.ValueKind == JsonValueKind.Number ? Math.Max(0, d.GetInt32()) : 0,
                        N = st.TryGetProperty("n", out var n) && n.ValueKind == JsonValueKind.Number ? Math.Max(1, n.GetInt32()) : 1,
                        W = st.TryGetProperty("w", out var w) && w.ValueKind == JsonValueKind.String ? w.GetString() ?? "" : "",
                    });
            // Stages with Q ≤ 0 are dropped. If none remain the result is null, so any parsed
            // schedule has at least one positive stage.
            s.Stages.RemoveAll(st => st.Q <= 0);
            return s.Stages.Count == 0 ? null : s;
        }
        catch { return null; }
    }

    /// <summary>
    /// Applies the same rules Parse does (Q &gt; 0 only, N ≥ 1, D ≥ 0), with Q rounded to 4
    /// decimals, so the output round-trips through Parse.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(new
    {
        u = Unit,
        p = Pack,
        s = Stages.Where(x => x.Q > 0).Select(x => new
        {
            q = Math.Round(x.Q, 4), n = Math.Max(1, x.N), d = Math.Max(0, x.D),
            w = (x.W ?? "").Trim()
        }).ToArray()
    });

    /// Quarters, halves and thirds print as fractions (1.5 → "1 1/2"); anything else as a plain number.
    public static string Frac(double v)
    {
        // The tiny epsilon keeps a value like 2.9999999999 from flooring to 2.
        double whole = Math.Floor(v + 0.000000001);
        double frac = v - whole;
        // Tolerance is 0.01, so 0.33 prints as "1/3" and 1.5 as "1 1/2". A value such as 1.2 has
        // no matching fraction and prints as "1.2".
        string f = Math.Abs(frac - 0.25) < 0.01 ? "1/4" : Math.Abs(frac - 0.5) < 0.01 ? "1/2"
                 : Math.Abs(frac - 0.75) < 0.01 ? "3/4" : Math.Abs(frac - 1.0 / 3) < 0.01 ? "1/3"
                 : Math.Abs(frac - 2.0 / 3) < 0.01 ? "2/3" : "";
        if (f == "") return RxText.FmtNum(v);
        return whole > 0 ? RxText.FmtNum(whole) + " " + f : f;
    }

    public string StageText(Stage s)
    {
        string n = Frac(s.Q) + " " + Unit;
        string sch = (s.W ?? "").Trim();
        if (sch != "") n += " " + sch;
        else if (s.N > 1) n += " " + s.N + "-ჯერ დღეში";
        return n + (s.D > 0 ? " — " + s.D + " დღე" : " — ხანგრძლივად");
    }

    public string FreqText()
    {
        var parts = Stages.Where(s => s.Q > 0).Select(StageText).ToList();
        return parts.Count == 0 ? "" : parts.Count == 1 ? parts[0] : string.Join("; შემდეგ ", parts);
    }

    /// <summary>Sum of the days of the dated stages.</summary>
    public int FiniteDays => Stages.Where(s => s.Q > 0 && s.D > 0).Sum(s => s.D);

    public bool HasOpen => Stages.Any(s => s.Q > 0 && s.D == 0);

    /// <summary>
    /// Example: Q 0.5, N 2, D 10 → 10 units. Open-ended stages are excluded because they have no
    /// day count.
    /// </summary>
    public double FiniteUnits => Stages.Where(s => s.Q > 0 && s.D > 0).Sum(s => s.Q * Math.Max(1, s.N) * s.D);

    /// The (last) open-ended maintenance stage, or null.
    public Stage? OpenStage => Stages.LastOrDefault(s => s.Q > 0 && s.D == 0);

    public string DurText()
    {
        int d = FiniteDays;
        if (d > 0) return HasOpen ? d + " დღე, შემდეგ ხანგრძლივად" : d + " დღე";
        return HasOpen ? "ხანგრძლივად" : "";
    }

    /// <summary>
    /// The epsilon keeps exact multiples from rounding up: 40 units / pack 20 → 2, not 3; 30 / 20 →
    /// 2.
    /// </summary>
    public int Packs() => Pack <= 0 || FiniteUnits <= 0 ? 0 : (int)Math.Ceiling(FiniteUnits / Pack - 0.000000001);

    /// <summary>Whole-schedule total: units over the dated stages, then the daily amount of the
    /// open-ended stage, plus packs when a pack size is set.
    /// mgPerUnit>0 prints " = N მგ" per amount for tablets, capsules and ampoules.</summary>
    public string Total(double mgPerUnit = 0)
    {
        bool mgOk = mgPerUnit > 0 && Unit is "ტაბ." or "კაფს." or "ამპ.";
        string Amt(double u) => RxText.FmtNum(u) + " " + Unit + (mgOk ? " = " + RxText.FmtNum(u * mgPerUnit) + " მგ" : "");
        var parts = new List<string>();
        if (FiniteUnits > 0) parts.Add(Amt(FiniteUnits) + " " + FiniteDays + " დღეზე");
        var open = OpenStage;
        // An open stage contributes only its daily amount (Q × N), since it has no end.
        if (open != null) parts.Add((parts.Count > 0 ? "შემდეგ " : "") + "დღეში " + Amt(open.Q * Math.Max(1, open.N)) + " ხანგრძლივად");
        if (parts.Count == 0) return "";
        string t = "ჯამში: " + string.Join("; ", parts);
        int packs = Packs();
        // The pack count covers only the dated stages. The note says so when an open stage exists.
        if (packs > 0) t += " · " + packs + " შეფუთვა" + (HasOpen ? " (ხანგრძლივი ეტაპის გარეშე)" : "");
        return t;
    }
}
