/*
 * Holds the low-level JSON readers and HTTP helpers that the other ApiClient parts build on. The
 * readers take a possibly null element and fall back to an empty string, false, 0 or null when the
 * key is absent or has the wrong kind, so callers never check shapes themselves. Every request is
 * built by Req, which attaches the current Token as a bearer header. The send helpers catch
 * transport exceptions and return status 0 with an error flag, or null for bytes. Card and
 * ParsePidConflict map a personal-number conflict body onto typed cards.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace GalveLix;

public static partial class ApiClient
{
    // ───────────── JSON readers ─────────────
    static bool Has(JsonElement? j, string key, out JsonElement v)
    {
        // v must be assigned on every path, including when j is null or not an object.
        v = default;
        return j is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty(key, out v);
    }
    /// <summary>
    /// Numbers and booleans become their ToString text, for example 42 → "42". Null, objects and
    /// arrays give an empty string, as does a missing key.
    /// </summary>
    static string S(JsonElement? j, string key) => !Has(j, key, out var v) ? ""
        : v.ValueKind == JsonValueKind.String ? v.GetString() ?? ""
        : v.ValueKind is JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False ? v.ToString() : "";
    /// <summary>
    /// Only a literal JSON true counts; the string "true" or the number 1 both read as false.
    /// </summary>
    static bool B(JsonElement? j, string key) => Has(j, key, out var v) && v.ValueKind == JsonValueKind.True;
    static long L(JsonElement j, string key) => LN(j, key);
    /// <summary>
    /// Fractions and values beyond the long range, for example 1.5, also read as 0 because
    /// TryGetInt64 fails on them.
    /// </summary>
    static long LN(JsonElement? j, string key) =>
        Has(j, key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : 0;
    /// <summary>
    /// Non-string items are skipped rather than failing. A missing key gives null, not an empty
    /// array, so callers can tell "absent" from "empty".
    /// </summary>
    static string[]? SA(JsonElement? j, string key) => Has(j, key, out var v) && v.ValueKind == JsonValueKind.Array
        ? v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToArray() : null;

    // ───────────── requests ─────────────
    /// <summary>ვინ შედის: სერვერი აპლიკაციას სესიის საქაღალდით არჩევს (valmeRex / brariNia).</summary>
    static string LoginSource => SessionFolder;
    /// <summary>წაშლის მიზეზის კითხვა (ReasonPrompt.Install აყენებს); null = გაუქმდა.</summary>
    public static Func<string, Task<string?>>? AskDeleteReason;

    static JsonElement? Json(string txt)
    {
        // Clone detaches the root element from the JsonDocument. Blank or malformed text yields
        // null, which every reader above treats as "no keys".
        try { return string.IsNullOrWhiteSpace(txt) ? null : JsonDocument.Parse(txt).RootElement.Clone(); } catch { return null; }
    }
    static HttpRequestMessage Req(HttpMethod m, string path, object? body)
    {
        var req = new HttpRequestMessage(m, path);
        // Only a non-null body is serialized, so GET and DELETE requests carry no content.
        if (body != null) req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        // An empty Token means no Authorization header at all.
        if (!string.IsNullOrEmpty(Token)) req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Token);
        return req;
    }
    static async Task<(int status, string body, bool err)> PostRaw(string path, object body)
    {
        try
        {
            // Status 0 with err set marks a transport exception, never a real HTTP status; the
            // body text is returned raw for Post to parse.
            using var resp = await _http.SendAsync(Req(HttpMethod.Post, path, body));
            return ((int)resp.StatusCode, await resp.Content.ReadAsStringAsync(), false);
        }
        catch { return (0, "", true); }
    }
    static async Task<(int status, JsonElement? data, bool err)> Post(string path, object body)
    {
        var (st, txt, err) = await PostRaw(path, body);
        return (st, Json(txt), err);
    }
    /// <summary>
    /// A caller may pass another client; without one the shared _http is used.
    /// </summary>
    static async Task<(int status, JsonElement? json, bool neterr)> PostRawStatus(HttpMethod method, string path, object body, HttpClient? http = null)
    {
        try
        {
            using var resp = await (http ?? _http).SendAsync(Req(method, path, body));
            return ((int)resp.StatusCode, Json(await resp.Content.ReadAsStringAsync()), false);
        }
        catch { return (0, null, true); }
    }
    static async Task<byte[]?> GetBytes(string path)
    {
        try
        {
            using var resp = await _http.SendAsync(Req(HttpMethod.Get, path, null));
            // A non-success status and an exception both give null, so callers cannot tell a
            // missing image from a network error.
            return resp.IsSuccessStatusCode ? await resp.Content.ReadAsByteArrayAsync() : null;
        }
        catch { return null; }
    }
    /// <summary>
    /// Only the status counts; the parsed body is thrown away.
    /// </summary>
    static async Task<bool> PutOk(string path, object body)
        => (await PostRawStatus(HttpMethod.Put, path, body)).status is >= 200 and < 300;

    /// <summary>
    /// The failed Result is built without a body, so its message depends only on the status and the
    /// network flag.
    /// </summary>
    static Result Err(int status, bool neterr) => new Result { Status = status, Error = ErrPat(status, null, neterr) };

    /// <summary>
    /// Missing fields read as 0 or an empty string, so a null element yields a blank card rather
    /// than null.
    /// </summary>
    static PidCard Card(JsonElement? j) => new PidCard
    {
        Uid = LN(j, "uid"), PersonId = LN(j, "personId"), History = LN(j, "history"),
        Name = S(j, "name"), Pid = S(j, "pid"), Dob = S(j, "dob"), Phone = S(j, "phone"), Src = S(j, "src"),
    };
    /// <summary>პირადი ნომრის კონფლიქტი (409 / pid-owner): მფლობელის და მიმდინარე ბარათი.</summary>
    static PidConflict? ParsePidConflict(JsonElement? j)
    {
        // A non-object body, including null from a failed parse, means there is no conflict data.
        if (j is not { ValueKind: JsonValueKind.Object } o) return null;
        return new PidConflict
        {
            Owner = Card(o.TryGetProperty("owner", out var ow) ? ow : null),
            Current = Card(o.TryGetProperty("current", out var cu) ? cu : null),
            CanMerge = B(j, "canMerge"), NameMatch = B(j, "nameMatch"), DobMatch = B(j, "dobMatch"),
            MergeNeedsAdmin = B(j, "mergeNeedsAdmin"), Approver = B(j, "approver"),
            PendingRequestId = LN(j, "pendingRequestId"), Error = S(j, "error"),
        };
    }
}
