/*
 * Runs SQL on the server by posting the query text and its named arguments as JSON, adding the
 * session's bearer token when one is set. The reply's rows array becomes a list of object arrays.
 * Rows blocks and RowsAsync awaits, but both take the same steps and never throw: any failure
 * yields an empty or partly filled list. Fail and Mark keep Online and LastError current and raise
 * StateChanged when the connection state flips, and Scalar builds on Rows.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace GalveLix
{
    /// <summary>
    /// SQL მოთხოვნები სერვერის /api/v1/query-ზე (bearer-token). ერთი HttpClient მთელი პროცესისთვის.
    /// </summary>
    public static class Db
    {
        private const string BASE = "https://app.medcloud.example";
        /// <summary>
        /// The client is built once, when the class is first used, with a 30-second timeout and the
        /// shared handler from Net.
        /// </summary>
        private static readonly HttpClient _http = Net.New(BASE, 30);

        /// <summary>Rows-ის ასინქრონული ვარიანტი.</summary>
        public static async Task<System.Collections.Generic.List<object[]>> RowsAsync(string sql, params (string, object)[] ps)
        {
            var rows = new System.Collections.Generic.List<object[]>();
            try
            {
                // If a name repeats in ps, the later value overwrites the earlier one.
                var args = new System.Collections.Generic.Dictionary<string, object>();
                foreach (var (k, v) in ps) args[k] = v;
                // The anonymous type serializes to an object with sql and args properties, where
                // args is a JSON object keyed by parameter name.
                var payload = JsonSerializer.Serialize(new { sql, args });
                using var req = new HttpRequestMessage(HttpMethod.Post,
                    "/api/v1/query");
                req.Content = new StringContent(payload, Encoding.UTF8, "application/json");
                // With no token, as after Logout, the request goes out without an Authorization
                // header.
                if (!string.IsNullOrEmpty(ApiClient.Token))
                    req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + ApiClient.Token);
                // Because of ConfigureAwait(false), the rest of the method may run on a pool
                // thread. StateChanged handlers can therefore be called off the caller's thread.
                using var res = await _http.SendAsync(req).ConfigureAwait(false);
                // Only 401 and 5xx codes change the connection state. For example, a 404 returns
                // an empty list while Online and LastError stay as they were.
                if (!res.IsSuccessStatusCode) { Fail((int)res.StatusCode); return rows; }
                               var raw = await res.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                using var doc = JsonDocument.Parse(raw);
                // TryGetProperty throws when the root is not an object, and that lands in the
                // catch. A root object without a rows array is reported here instead.
                if (!doc.RootElement.TryGetProperty("rows", out var jr) || jr.ValueKind != JsonValueKind.Array)
                {
                    Mark(false, "პასუხის ფორმატი მოულოდნელია"); return rows;
                }
                foreach (var r in jr.EnumerateArray())
                {
                    // Each row must be a JSON array; any other value throws, and rows read before
                    // it remain in the returned list.
                    var cols = new object[r.GetArrayLength()];
                    int i = 0;
                    foreach (var c in r.EnumerateArray()) cols[i++] = Conv(c);
                    rows.Add(cols);
                }
                // Reached only after every row has been converted, so a success marks the
                // connection online again.
                Mark(true);
            }
            catch (Exception ex) { Mark(false, ex.Message); }
            return rows;
        }

                /// <summary>
        /// სინქრონული მოთხოვნა — აბრუნებს სტრიქონებს; შეცდომისას ცარიელ სიას.
        /// </summary>
        public static System.Collections.Generic.List<object[]> Rows(string sql, params (string, object)[] ps)
        {
            var rows = new System.Collections.Generic.List<object[]>();
            try
            {
                var args = new System.Collections.Generic.Dictionary<string, object>();
                foreach (var (k, v) in ps) args[k] = v;
                var payload = JsonSerializer.Serialize(new { sql, args });
                using var req = new HttpRequestMessage(HttpMethod.Post,
                    "/api/v1/query");
                req.Content = new StringContent(payload, Encoding.UTF8, "application/json");
                if (!string.IsNullOrEmpty(ApiClient.Token))
                    req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + ApiClient.Token);
                // This is a blocking send on the same shared client; the steps below mirror
                // RowsAsync.
                using var res = _http.Send(req);
                if (!res.IsSuccessStatusCode) { Fail((int)res.StatusCode); return rows; }
                using var stream = res.Content.ReadAsStream();
                using var doc = JsonDocument.Parse(stream);
                if (!doc.RootElement.TryGetProperty("rows", out var jr) || jr.ValueKind != JsonValueKind.Array)
                {
                    Mark(false, "პასუხის ფორმატი მოულოდნელია"); return rows;
                }
                foreach (var r in jr.EnumerateArray())
                {
                                        var cols = new object[r.GetArrayLength()]; int i = 0;
                    foreach (var c in r.EnumerateArray()) cols[i++] = Conv(c);
                    rows.Add(cols);
                }
                Mark(true);
            }
            catch (Exception ex) { Mark(false, ex.Message); }
            return rows;
        }

        public static long Scalar(string sql, params (string, object)[] ps)
        {
            var rows = Rows(sql, ps);
            // No rows, or a first row with no columns, gives 0.
            if (rows.Count == 0 || rows[0].Length == 0) return 0;
            // The first cell is parsed as text. A long 42 gives 42, while 4.5, true or an empty
            // string give 0.
            return long.TryParse(S(rows[0][0]), out var v) ? v : 0;
        }

        public static string S(object? o) => o?.ToString() ?? "";

        /// <summary>
        /// Integral numbers that fit a long come back as long and others as double: 42 gives 42L,
        /// while 4.5 and 1e20 give doubles. JSON null becomes an empty string, so callers cannot
        /// tell it apart from "". Nested objects or arrays come back as their raw JSON text.
        /// </summary>
        private static object Conv(JsonElement e) => e.ValueKind switch
        {
            JsonValueKind.String => e.GetString() ?? "",
            JsonValueKind.Number => e.TryGetInt64(out var l) ? l : e.GetDouble(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Null => "",
            _ => e.ToString(),
        };

        /// <summary>
        /// Volatile because whichever thread finishes a query writes it, while other threads read
        /// it.
        /// </summary>
        public static volatile bool Online = true;
        public static string LastError = "";


        /// <summary>HTTP სტატუს-კოდის ტექსტი მომხმარებლისთვის.</summary>
        private static string HttpMsg(int code) => code switch
        {
            >= 500 => "სერვერის შეცდომა " + code,
            401 => "სესია ამოიწურა — გამოდი და ხელახლა შედი",
            403 => "წვდომა შეზღუდულია",
            _ => "სერვერმა დააბრუნა " + code,
        };

        /// <summary>
        /// წარუმატებელი პასუხი — 401 და 5xx კავშირს ოფლაინად მონიშნავს.
        /// </summary>
        private static void Fail(int code)
        {
            // Other failing codes, such as 403 or 404, leave Online and LastError untouched.
            if (code == 401 || code >= 500) Mark(false, HttpMsg(code));
        }

        /// <summary>
        /// კავშირის მდგომარეობის განახლება; ცვლილებისას StateChanged-ს იძახებს.
        /// </summary>
        private static void Mark(bool ok, string err = "")
        {
            // When the state does not change, nothing is raised: while offline only the error text
            // is refreshed, and a success while online does nothing.
            if (Online == ok) { if (!ok) LastError = err; return; }
            Online = ok; LastError = ok ? "" : err;
            // Handler exceptions are swallowed so a throwing subscriber cannot break the query
            // that reported the state.
            try { StateChanged?.Invoke(); } catch { }
        }

        public static event Action? StateChanged;
    }
}
