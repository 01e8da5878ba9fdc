// Stand-in for the clinic's server (the real one can't be had), written from the client's calls (SERVER.md, AUTH_FILES_CONTRACT).
// Start: CLINIC_DB="Host=127.0.0.1;Username=postgres;Password=postgres;Database=clinic" \
//        dotnet run --project stubs/ClinicServer -- --urls http://127.0.0.1:5080
using System.Diagnostics;
using System.Text.Encodings.Web;
using ClinicServer;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5080");
builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = 64L * 1024 * 1024);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning).AddSimpleConsole(o => o.SingleLine = true);
builder.Services.Configure<RouteHandlerOptions>(o => o.ThrowOnBadRequest = true);   // a bad body answers {error} too
builder.Services.ConfigureHttpJsonOptions(o =>
{
    o.SerializerOptions.PropertyNamingPolicy = null;   // keys exactly as written
    o.SerializerOptions.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping;   // Georgian text unescaped
});
var app = builder.Build();
var log = app.Logger;
Http.Log = log;

await Pg.Start(Environment.GetEnvironmentVariable("CLINIC_DB") ?? "Host=127.0.0.1;Username=postgres;Database=clinic", log);
Tokens.Key = Convert.FromBase64String(await Pg.Setting("token_secret"));
Secrets.Key = Convert.FromBase64String(await Pg.Setting("eprx_key"));

app.Use(async (ctx, next) =>   // one log line per request; an unexpected failure answers 500 {error}
{
    var t = Stopwatch.StartNew();
    try { await next(ctx); }
    catch (BadHttpRequestException ex) when (!ctx.Response.HasStarted)
    {
        ctx.Response.StatusCode = ex.StatusCode;
        await ctx.Response.WriteAsJsonAsync(new { error = "არასწორი მოთხოვნა: " + ex.Message });
    }
    catch (Exception ex) when (!ctx.Response.HasStarted)
    {
        log.LogError(ex, "{Method} {Path}", ctx.Request.Method, ctx.Request.Path);
        ctx.Response.Clear();
        ctx.Response.StatusCode = 500;
        await ctx.Response.WriteAsJsonAsync(new { error = "სერვერის შეცდომა: " + ex.Message });
    }
    log.LogInformation("{Method} {Path}{Query} -> {Status} ({Ms} ms)", ctx.Request.Method, ctx.Request.Path,
        ctx.Request.QueryString, ctx.Response.StatusCode, t.ElapsedMilliseconds);
});
app.Use(Http.Authenticate);

Auth.Map(app);
Files.Map(app);
Query.Map(app);
Card.Map(app);
Forms.Map(app);
MyDay.Map(app);
Records.Map(app);
app.Run();

namespace ClinicServer
{
    using System.Text.Json;
    using Npgsql;

    /// <summary>Who sent the request: the token's payload.</summary>
    public record Who(long Uid, long ClinicId, bool Adm);

    static class Http
    {
        public static ILogger Log = null!;

        public static IResult Err(int code, string msg) => Results.Json(new { error = msg }, statusCode: code);
        public static IResult Ok(object? body = null) => Results.Json(body ?? new { ok = true });
        public static Who Who(this HttpContext c) => (Who)c.Items["who"]!;
        public static string Now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

        /// <summary>Every request needs a valid token except sign-in, password recovery, the update check and its packages.</summary>
        public static async Task Authenticate(HttpContext ctx, RequestDelegate next)
        {
            var r = ctx.Request;
            bool open = HttpMethods.IsPost(r.Method) && (r.Path.Equals("/api/v1/auth/login", StringComparison.OrdinalIgnoreCase)
                                                         || r.Path.StartsWithSegments("/api/v1/auth/recover"))
                        || HttpMethods.IsGet(r.Method) && (r.Path.Equals("/app/version", StringComparison.OrdinalIgnoreCase)
                                                          || r.Path.StartsWithSegments("/app/files"));
            if (!open)
            {
                var h = r.Headers.Authorization.ToString();
                var who = h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? Tokens.Check(h[7..].Trim()) : null;
                if (who == null)
                {
                    ctx.Response.StatusCode = 401;
                    await ctx.Response.WriteAsJsonAsync(new { error = "სესიას ვადა გაუვიდა" });
                    return;
                }
                ctx.Items["who"] = who;
            }
            await next(ctx);
        }

        /// <summary>Bytes as a file response; 404 {error} when there are none.</summary>
        public static IResult Bytes(object? b, string name = "")
            => b is byte[] { Length: > 0 } bytes ? Results.File(bytes, Mime(bytes, name)) : Err(404, "ფაილი არ მოიძებნა");

        static string Mime(byte[] b, string name) => Path.GetExtension(name).ToLowerInvariant() switch
        {
            ".pdf" => "application/pdf", ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif", ".bmp" => "image/bmp", ".txt" => "text/plain; charset=utf-8",
            _ => b[0] == 0x89 ? "image/png" : b.Length > 1 && b[0] == 0xFF && b[1] == 0xD8 ? "image/jpeg" : "application/octet-stream",
        };

        /// <summary>The multipart form of a request, or null when it is not one.</summary>
        public static async Task<IFormCollection?> Form(HttpRequest r) => r.HasFormContentType ? await r.ReadFormAsync() : null;

        public static async Task<byte[]?> ReadAll(IFormFile? f)
        {
            if (f == null || f.Length == 0) return null;
            using var ms = new MemoryStream();
            await f.CopyToAsync(ms);
            return ms.ToArray();
        }
    }

    /// <summary>The database: a few helpers so handlers stay one statement long.</summary>
    static class Pg
    {
        public static NpgsqlDataSource Src = null!;

        public static async Task Start(string cs, ILogger log)
        {
            Src = NpgsqlDataSource.Create(cs);
            try { await using var c = await Src.OpenConnectionAsync(); }
            catch (PostgresException e) when (e.SqlState == "3D000")   // the database does not exist yet: create it
            {
                var b = new NpgsqlConnectionStringBuilder(cs);
                var db = b.Database!;
                b.Database = "postgres";
                await using var admin = new NpgsqlConnection(b.ConnectionString);
                await admin.OpenAsync();
                await new NpgsqlCommand($"CREATE DATABASE \"{db.Replace("\"", "\"\"")}\"", admin).ExecuteNonQueryAsync();
                log.LogInformation("created database {Db}", db);
            }
            if ((bool)(await Scalar("SELECT to_regclass('public.persons') IS NULL"))!)
            {
                var dir = AppContext.BaseDirectory;
                await using var c = await Src.OpenConnectionAsync();
                await using var tx = await c.BeginTransactionAsync();
                // schema.sql and seed.sql first, then each area's own tables and rows (forms.sql, records.sql …)
                var files = new[] { "schema.sql", "seed.sql" }.Concat(Directory.GetFiles(dir, "*.sql").Select(Path.GetFileName)
                    .Where(f => f is not ("schema.sql" or "seed.sql")).Order(StringComparer.Ordinal));
                foreach (var f in files)
                    await new NpgsqlCommand(await File.ReadAllTextAsync(Path.Combine(dir, f!)), c, tx).ExecuteNonQueryAsync();
                await tx.CommitAsync();
                log.LogInformation("empty database: ran {Files}", string.Join(", ", files));
            }
            foreach (var key in new[] { "token_secret", "eprx_key" })   // created at the first start, kept across restarts
                await Exec("INSERT INTO settings (key, value) VALUES (@k, @v) ON CONFLICT (key) DO NOTHING",
                    ("@k", key), ("@v", Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32))));
        }

        public static async Task<string> Setting(string key) => (string)(await Scalar("SELECT value FROM settings WHERE key=@k", ("@k", key)))!;

        public static NpgsqlCommand Cmd(NpgsqlConnection? c, string sql, IEnumerable<(string, object?)> ps)
        {
            var cmd = c == null ? Src.CreateCommand(sql) : new NpgsqlCommand(sql, c);
            foreach (var (k, v) in ps) cmd.Parameters.AddWithValue(k, v ?? DBNull.Value);
            return cmd;
        }

        public static async Task<List<object?[]>> Rows(string sql, params (string, object?)[] ps)
        {
            await using var cmd = Cmd(null, sql, ps);
            await using var r = await cmd.ExecuteReaderAsync();
            return await Read(r, (rd, i) => rd.IsDBNull(i) ? null : rd.GetValue(i));
        }

        public static async Task<List<object?[]>> Read(NpgsqlDataReader r, Func<NpgsqlDataReader, int, object?> cell)
        {
            var rows = new List<object?[]>();
            while (await r.ReadAsync())
            {
                var row = new object?[r.FieldCount];
                for (int i = 0; i < row.Length; i++) row[i] = cell(r, i);
                rows.Add(row);
            }
            return rows;
        }

        public static async Task<object?[]?> Row(string sql, params (string, object?)[] ps) => (await Rows(sql, ps)).FirstOrDefault();
        public static async Task<object?> Scalar(string sql, params (string, object?)[] ps) => (await Row(sql, ps))?[0];

        public static async Task<int> Exec(string sql, params (string, object?)[] ps)
        {
            await using var cmd = Cmd(null, sql, ps);
            return await cmd.ExecuteNonQueryAsync();
        }

        public static async Task<bool> PatientExists(long uid) => await Scalar("SELECT 1 FROM persons WHERE user_id=@u LIMIT 1", ("@u", uid)) != null;
    }
}
