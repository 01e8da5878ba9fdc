// Stand-in for the clinic's server (the real one can't be had), written from the client's calls: the SQL endpoint
// that src/Core/Db.cs posts to, and the update check of src/GalveLix/Updater.cs.
using System.Globalization;
using System.Text.Json;
using Npgsql;

namespace ClinicServer;

static class Query
{
    record Req(string? sql, Dictionary<string, JsonElement>? args);

    /// <summary>JSON argument → parameter: integer → bigint, other number → double, string → text, bool, null.</summary>
    static object Arg(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.Number => v.TryGetInt64(out var l) ? l : v.GetDouble(),
        JsonValueKind.String => v.GetString()!,
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Null or JsonValueKind.Undefined => DBNull.Value,
        _ => v.GetRawText(),
    };

    /// <summary>Column value → JSON: text, integers and numerics as numbers, bool, null; anything else as its text.</summary>
    static object? Cell(NpgsqlDataReader r, int i)
    {
        if (r.IsDBNull(i)) return null;
        var v = r.GetValue(i);
        return v switch
        {
            string or bool or long or decimal => v,
            short or int or byte => Convert.ToInt64(v),
            double d when double.IsFinite(d) => d,
            float f when float.IsFinite(f) => (double)f,
            DateTime t => (t.Kind == DateTimeKind.Utc ? t.ToLocalTime() : t).ToString(r.GetDataTypeName(i) == "date" ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss"),
            DateOnly d => d.ToString("yyyy-MM-dd"),
            byte[] b => "\\x" + Convert.ToHexStringLower(b),
            Array a => "{" + string.Join(",", a.Cast<object?>().Select(x => x == null ? "NULL" : Convert.ToString(x, CultureInfo.InvariantCulture))) + "}",
            _ => Convert.ToString(v, CultureInfo.InvariantCulture),
        };
    }

    public static void Map(WebApplication app)
    {
        // the client's own SQL, read-only, as the clinic_query role (which cannot read passwords, codes or the token secret)
        app.MapPost("/api/v1/query", async (Req q) =>
        {
            if (string.IsNullOrWhiteSpace(q.sql)) return Http.Err(400, "SQL არ არის");
            await using var c = await Pg.Src.OpenConnectionAsync();
            await using var tx = await c.BeginTransactionAsync();
            await using (var set = new NpgsqlCommand("SET TRANSACTION READ ONLY; SET LOCAL ROLE clinic_query; SET LOCAL statement_timeout = '20s'", c))
                await set.ExecuteNonQueryAsync();
            try
            {
                await using var cmd = Pg.Cmd(c, q.sql, (q.args ?? []).Select(a => (a.Key, (object?)Arg(a.Value))));
                await using var r = await cmd.ExecuteReaderAsync();
                return Http.Ok(new { rows = await Pg.Read(r, Cell) });
            }
            catch (Exception ex) when (ex is NpgsqlException or InvalidOperationException or ArgumentException or NotSupportedException or InvalidCastException)
            {
                Http.Log.LogWarning("query failed: {Error}\n{Sql}", ex.Message, q.sql);
                return Http.Err(400, ex is PostgresException pe ? pe.MessageText : ex.Message);
            }
        });

        app.MapGet("/app/version", async (string? channel) =>
        {
            var r = await Pg.Row("SELECT version, url, sha256, notes, mandatory FROM app_versions WHERE channel=@ch ORDER BY created DESC, id DESC LIMIT 1",
                ("@ch", channel ?? "stable"));
            return r == null ? Http.Err(404, "ამ არხისთვის ვერსია არ არის")
                : Http.Ok(new { version = r[0], url = r[1], sha256 = r[2], notes = r[3], mandatory = r[4] });
        });

        // published update packages: the files in CLINIC_UPDATES (default ./updates), that app_versions.url names as /app/files/NAME
        app.MapGet("/app/files/{name}", async (string name) =>
        {
            var path = Path.Combine(Environment.GetEnvironmentVariable("CLINIC_UPDATES") ?? "updates", Path.GetFileName(name));
            return Http.Bytes(File.Exists(path) ? await File.ReadAllBytesAsync(path) : null, name);
        });
    }
}
