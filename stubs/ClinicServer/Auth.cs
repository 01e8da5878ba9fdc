// Stand-in for the clinic's server (the real one can't be had), written from the client's calls: tokens, sign-in,
// one-time codes, clinics, staff, passwords, e-prescription credentials (src/Net.Session.cs, Net.cs, Net.Auth.cs).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ClinicServer;

/// <summary>header.payload.signature, base64url; payload {uid, clinicId, adm, exp}; HMAC-SHA256; 12 hours.</summary>
static class Tokens
{
    public static byte[] Key = [];
    static readonly string Header = B64(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));

    static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    static byte[] UnB64(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
    }
    static string Sign(string hp) => B64(HMACSHA256.HashData(Key, Encoding.ASCII.GetBytes(hp)));

    public static string Issue(long uid, long clinicId, bool adm)
    {
        var exp = DateTimeOffset.UtcNow.AddHours(12).ToUnixTimeSeconds();
        var hp = Header + "." + B64(JsonSerializer.SerializeToUtf8Bytes(new { uid, clinicId, adm, exp }));
        return hp + "." + Sign(hp);
    }

    public static Who? Check(string token)
    {
        try
        {
            var p = token.Split('.');
            if (p.Length != 3 || !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Sign(p[0] + "." + p[1])), Encoding.ASCII.GetBytes(p[2])))
                return null;
            var j = JsonDocument.Parse(UnB64(p[1])).RootElement;
            if (j.GetProperty("exp").GetInt64() <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return null;
            return new Who(j.GetProperty("uid").GetInt64(), j.GetProperty("clinicId").GetInt64(), j.GetProperty("adm").GetBoolean());
        }
        catch { return null; }
    }
}

/// <summary>The e-prescription password must be usable later, so it is encrypted (AES-GCM), not hashed.</summary>
static class Secrets
{
    public static byte[] Key = [];
    public static byte[] Seal(string text)
    {
        var plain = Encoding.UTF8.GetBytes(text);
        var box = new byte[12 + 16 + plain.Length];   // nonce | tag | cipher
        RandomNumberGenerator.Fill(box.AsSpan(0, 12));
        using var aes = new AesGcm(Key, 16);
        aes.Encrypt(box.AsSpan(0, 12), plain, box.AsSpan(28), box.AsSpan(12, 16));
        return box;
    }
}

static class Auth
{
    record LoginReq(string? username, string? password, string? otp, long? clinicId, string? deviceToken, string? source);
    record RecoverReq(string? username, string? code, string? new_password, string? source);
    record PwReq(string? old_password, string? new_password);
    record UidReq(long uid);
    record ClinicReq(long clinicId);
    record ErxReq(string? user, string? pwd);
    record Clinic(long id, string name);
    record User(long Id, string Name, string Role, bool Super, bool Otp, string Phone, bool MustChange, string? Modules);

    const string Bad = "არასწორი მომხმარებელი ან პაროლი";
    const string BadCode = "კოდი არასწორია ან ვადა გაუვიდა";

    static async Task<User?> FindUser(string where, params (string, object?)[] ps)
    {
        var r = await Pg.Row("SELECT id, full_name, role, is_super, otp_enabled, phone, must_change_password, modules::text FROM users WHERE active AND " + where, ps);
        return r == null ? null : new User((long)r[0]!, (string)r[1]!, (string)r[2]!, (bool)r[3]!, (bool)r[4]!, (string)r[5]!, (bool)r[6]!, (string?)r[7]);
    }

    static async Task<List<Clinic>> Clinics(long uid)
        => (await Pg.Rows("SELECT c.id, c.name FROM clinics c JOIN user_clinics uc ON uc.clinic_id=c.id WHERE uc.user_id=@u ORDER BY c.id", ("@u", uid)))
           .Select(r => new Clinic((long)r[0]!, (string)r[1]!)).ToList();

    /// <summary>The success body of sign-in, work-as and switch-clinic: a fresh token for (user, clinic).</summary>
    static async Task<IResult> Session(User u, long clinicId, bool adm, bool super, bool mustChange, string? deviceToken = null)
    {
        var c = await Pg.Row("SELECT name, slug FROM clinics WHERE id=@c", ("@c", clinicId));
        var body = new Dictionary<string, object?>
        {
            ["token"] = Tokens.Issue(u.Id, clinicId, adm), ["role"] = u.Role, ["name"] = u.Name,
            ["clinic"] = c?[0], ["slug"] = c?[1], ["clinicId"] = clinicId,
            ["modules"] = u.Modules == null ? null : JsonDocument.Parse(u.Modules).RootElement,
            ["uid"] = u.Id, ["super"] = super, ["adm"] = adm, ["mustChangePassword"] = mustChange,
        };
        if (deviceToken != null) body["deviceToken"] = deviceToken;
        return Results.Json(body);
    }

    static string Mask(string phone)
    {
        var d = new string(phone.Where(char.IsDigit).ToArray());
        return d.Length < 3 ? "***" : d[0] + "** *** *" + d[^2..];
    }

    static string Sha(string s) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(s)));

    /// <summary>A fresh 6-digit code into `table` (login_codes / password_resets), the SMS outbox and the log.</summary>
    static async Task SendCode(string table, User u, string text, int minutes)
    {
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        await Pg.Exec($"INSERT INTO {table} (user_id, code, expires_at) VALUES (@u, @c, now() + make_interval(mins => @m))",
            ("@u", u.Id), ("@c", code), ("@m", minutes));
        await Pg.Exec("INSERT INTO sms_outbox (phone, text) VALUES (@p, @t)", ("@p", u.Phone), ("@t", text + code));
        Http.Log.LogWarning("SMS to {Phone} ({User}): {Text}{Code}", u.Phone, u.Id, text, code);
    }

    /// <summary>The id of the user's newest live code when `code` matches it (at most 5 tries per code), else 0.</summary>
    static async Task<long> CheckCode(string table, long uid, string? code)
    {
        var r = await Pg.Row($"UPDATE {table} SET attempts = attempts + 1 WHERE id = (SELECT id FROM {table} WHERE user_id=@u AND used_at IS NULL " +
                             "AND expires_at > now() ORDER BY id DESC LIMIT 1) RETURNING id, code, attempts", ("@u", uid));
        return r != null && (int)r[2]! <= 5 && CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes((string)r[1]!), Encoding.UTF8.GetBytes((code ?? "").Trim())) ? (long)r[0]! : 0;
    }

    static async Task<IResult> Login(LoginReq q, HttpContext ctx)
    {
        var u = await FindUser("lower(username)=lower(@n) AND pw_hash = crypt(@p, pw_hash)", ("@n", q.username?.Trim() ?? ""), ("@p", q.password ?? ""));
        if (u == null) return Http.Err(401, Bad);
        long codeId = 0;
        if (u.Otp && !(q.deviceToken is { Length: > 0 } dt
                       && await Pg.Exec("UPDATE trusted_devices SET last_used=now() WHERE user_id=@u AND token_hash=@h", ("@u", u.Id), ("@h", Sha(dt))) > 0))
        {
            if (string.IsNullOrWhiteSpace(q.otp))
            {
                await SendCode("login_codes", u, "ვალმერექსი — შესვლის კოდი: ", 10);
                return Results.Json(new { otpRequired = true, sent = true, phone = Mask(u.Phone) });
            }
            if ((codeId = await CheckCode("login_codes", u.Id, q.otp)) == 0) return Http.Err(401, BadCode);
        }
        var clinics = await Clinics(u.Id);   // the code stays valid until sign-in completes (a clinic choice may come between)
        long cid = q.clinicId ?? 0;
        if (clinics.Count == 0) return Http.Err(403, "მომხმარებელი არცერთ კლინიკას არ ეკუთვნის");
        if (cid == 0 && clinics.Count > 1) return Results.Json(new { chooseClinic = true, clinics });
        if (cid == 0) cid = clinics[0].id;
        else if (!clinics.Any(c => c.id == cid)) return Http.Err(403, "ამ კლინიკაში წვდომა არ გაქვთ");
        string? device = null;
        if (codeId > 0)
        {
            await Pg.Exec("UPDATE login_codes SET used_at=now() WHERE id=@i", ("@i", codeId));
            device = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            await Pg.Exec("INSERT INTO trusted_devices (user_id, token_hash, device) VALUES (@u, @h, @d)",
                ("@u", u.Id), ("@h", Sha(device)), ("@d", ctx.Request.Headers["X-Device"].ToString()));
        }
        return await Session(u, cid, u.Role == "admin", u.Role == "admin" && u.Super, u.MustChange, device);
    }

    static async Task<IResult> RecoverStart(RecoverReq q)
    {
        var u = await FindUser("lower(username)=lower(@n)", ("@n", q.username?.Trim() ?? ""));
        if (u == null) return Http.Err(404, "მომხმარებელი ვერ მოიძებნა");
        await SendCode("password_resets", u, "ვალმერექსი — პაროლის აღდგენის კოდი: ", 15);
        return Http.Ok(new { ok = true, sent = true, phone = Mask(u.Phone) });
    }

    static async Task<IResult> RecoverVerify(RecoverReq q)
    {
        var pwd = q.new_password ?? "";
        if (pwd.Length < 6) return Http.Err(400, "ახალი პაროლი მინიმუმ 6 სიმბოლო უნდა იყოს");
        var u = await FindUser("lower(username)=lower(@n)", ("@n", q.username?.Trim() ?? ""));
        long id = u == null ? 0 : await CheckCode("password_resets", u.Id, q.code);
        if (id == 0) return Http.Err(400, BadCode);
        await Pg.Exec("UPDATE password_resets SET used_at=now() WHERE id=@i", ("@i", id));
        await Pg.Exec("UPDATE users SET pw_hash=crypt(@p, gen_salt('bf', 8)), must_change_password=false WHERE id=@u", ("@p", pwd), ("@u", u!.Id));
        return Http.Ok();
    }

    static async Task<IResult> ChangePassword(PwReq q, HttpContext ctx)
    {
        string old = q.old_password ?? "", pwd = q.new_password ?? "";
        if (pwd.Length < 6) return Http.Err(400, "ახალი პაროლი მინიმუმ 6 სიმბოლო უნდა იყოს");
        if (pwd == old) return Http.Err(400, "ახალი პაროლი ძველს არ უნდა ემთხვეოდეს");
        var n = await Pg.Exec("UPDATE users SET pw_hash=crypt(@n, gen_salt('bf', 8)), must_change_password=false WHERE id=@u AND pw_hash=crypt(@o, pw_hash)",
            ("@n", pwd), ("@o", old), ("@u", ctx.Who().Uid));
        return n == 0 ? Http.Err(400, "ძველი პაროლი არასწორია") : Http.Ok();
    }

    public static void Map(WebApplication app)
    {
        app.MapPost("/api/v1/auth/login", Login);
        app.MapPost("/api/v1/auth/recover/start", RecoverStart);
        app.MapPost("/api/v1/auth/recover/verify", RecoverVerify);
        app.MapPost("/api/v1/auth/change-password", ChangePassword);

        app.MapGet("/api/v1/auth/my-clinics", async Task<IResult> (HttpContext ctx) => Http.Ok(new { clinics = await Clinics(ctx.Who().Uid) }));

        app.MapGet("/api/v1/clinic/profile", async Task<IResult> (HttpContext ctx) =>
            await Pg.Scalar("SELECT profile::text FROM clinics WHERE id=@c", ("@c", ctx.Who().ClinicId)) is string p
                ? Results.Content(p, "application/json; charset=utf-8") : Http.Err(404, "კლინიკა ვერ მოიძებნა"));

        app.MapGet("/api/v1/auth/prefs", async Task<IResult> (HttpContext ctx) =>
            await Pg.Scalar("SELECT prefs::text FROM user_prefs WHERE user_id=@u AND clinic_id=@c", ("@u", ctx.Who().Uid), ("@c", ctx.Who().ClinicId)) is string p
                ? Results.Content(p, "application/json; charset=utf-8") : Http.Err(404, "პარამეტრები ანგარიშზე ჯერ არ შენახულა"));

        app.MapPut("/api/v1/auth/prefs", async (JsonElement q, HttpContext ctx) =>
        {
            await Pg.Exec("INSERT INTO user_prefs (user_id, clinic_id, prefs) VALUES (@u, @c, @p::jsonb) " +
                          "ON CONFLICT (user_id, clinic_id) DO UPDATE SET prefs=excluded.prefs, updated=now()",
                ("@u", ctx.Who().Uid), ("@c", ctx.Who().ClinicId), ("@p", q.GetRawText()));
            return Http.Ok();
        });

        app.MapGet("/api/v1/auth/staff", async Task<IResult> (HttpContext ctx) =>
        {
            var w = ctx.Who();
            if (!w.Adm) return Http.Err(403, "მხოლოდ ადმინისტრატორისთვის");
            var rows = await Pg.Rows("SELECT u.id, u.full_name, u.role FROM users u JOIN user_clinics uc ON uc.user_id=u.id " +
                                     "WHERE uc.clinic_id=@c AND u.active AND u.role IN ('admin','doctor','cashier') ORDER BY u.full_name", ("@c", w.ClinicId));
            return Http.Ok(new { rows = rows.Select(r => new { uid = r[0], name = r[1], role = r[2] }) });
        });

        app.MapPost("/api/v1/auth/work-as", async (UidReq q, HttpContext ctx) =>
        {
            var w = ctx.Who();
            if (!w.Adm) return Http.Err(403, "მხოლოდ ადმინისტრატორისთვის");
            var u = await FindUser("id=@id AND EXISTS (SELECT 1 FROM user_clinics x WHERE x.user_id=users.id AND x.clinic_id=@c)", ("@id", q.uid), ("@c", w.ClinicId));
            return u == null ? Http.Err(404, "თანამშრომელი ამ კლინიკაში ვერ მოიძებნა") : await Session(u, w.ClinicId, adm: true, super: false, mustChange: false);
        });

        app.MapPost("/api/v1/auth/switch-clinic", async (ClinicReq q, HttpContext ctx) =>
        {
            var w = ctx.Who();
            var u = await FindUser("id=@id", ("@id", w.Uid));
            if (u == null) return Http.Err(401, "სესიას ვადა გაუვიდა");
            if (!(await Clinics(u.Id)).Any(c => c.id == q.clinicId)) return Http.Err(403, "ამ კლინიკაში წვდომა არ გაქვთ");
            return await Session(u, q.clinicId, w.Adm, u.Role == "admin" && u.Super, u.MustChange);
        });

        app.MapGet("/api/v1/doc/eprescription/credentials", async Task<IResult> (HttpContext ctx) =>
        {
            var r = await Pg.Row("SELECT eprx_user, eprx_pwd IS NOT NULL FROM users WHERE id=@u", ("@u", ctx.Who().Uid));
            return Http.Ok(new { eprx_user = r?[0] ?? "", has_pwd = r?[1] ?? false });
        });

        app.MapPut("/api/v1/doc/eprescription/credentials", async (ErxReq q, HttpContext ctx) =>
        {
            var user = q.user?.Trim() ?? "";
            if (user == "" || string.IsNullOrWhiteSpace(q.pwd)) return Http.Ok(new { ok = false, error = "ჩაწერეთ მომხმარებელი და პაროლი" });
            await Pg.Exec("UPDATE users SET eprx_user=@n, eprx_pwd=@p WHERE id=@u", ("@n", user), ("@p", Secrets.Seal(q.pwd)), ("@u", ctx.Who().Uid));
            return Http.Ok(new { ok = true, message = "შენახულია" });
        });
    }
}
