// Stand-in for the clinic's server (the real one can't be had), written from the client's calls: the visit record
// (create, read, save, sign, old versions, trash), ICD-10, templates, the exam status, the e-prescription and EHR calls
// and the doctor's activity lists (src/brariNia/DocApi.cs; callers DocMainWindow/RecordEditor.cs,
// DocMainWindow/Visit*.cs, DataVisit.cs, EhrCard.cs, VisitTexts.cs, TemplateLibrary.cs, ClinicLocal.cs,
// ErxForeignPnWindow.cs, MyDayPage.cs, DocMainWindow.xaml.cs). The national e-prescription, EHR and
// foreign-patient registry services are not rebuilt: each request and its answer is kept in moh_outbox.
using System.Text.Json;
using Npgsql;

namespace ClinicServer;

static class Records
{
    record CreateReq(long patientUid, long? appointmentId, long? visitId);
    record ExamReq(string? key, bool? force);
    record TplReq(string? form_type, string? name, JsonElement data, bool? shared);
    record ErxReq(long? productId, string? medication, string? dose, string? frequency, string? duration, string? qty, string? schedule,
                  string? icd10, string? pn);
    record PnReq(string? docType, string? docId, string? country, string? name, string? pn);

    static IResult NoRecord => Http.Err(404, "ჩანაწერი ვერ მოიძებნა");
    static readonly JsonSerializerOptions Plain = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    const string Mine = "doctor_uid=@me AND deleted_at IS NULL";

    /// <summary>PUT body key → doc_records column.</summary>
    static readonly (string Key, string Col)[] Body =
    [
        ("complaints", "complaints"), ("anamnesis", "anamnesis"), ("objective", "objective"), ("conclusion", "conclusion"),
        ("recommendation", "recommendation"), ("addendum", "addendum"), ("caseType", "case_type"),
        ("bp", "v_bp"), ("pulse", "v_pulse"), ("temp", "v_temp"), ("weight", "v_weight"), ("height", "v_height"), ("resp", "v_resp"),
        ("diseaseCourse", "disease_course"), ("complication", "complication"), ("comorbidity", "comorbidity"),
        ("treatmentDone", "treatment_done"), ("examsDone", "exams_done"), ("outcome", "outcome"),
    ];

    static readonly string[] Texts =
    [
        "complaints", "anamnesis", "objective", "conclusion", "recommendation", "addendum", "case_type", "ehr_status", "ehr_error",
        "v_bp", "v_pulse", "v_temp", "v_weight", "v_height", "v_resp", "disease_course", "complication", "comorbidity",
        "treatment_done", "exams_done", "outcome", "exam_key", "signed_at", "edited_at",
    ];

    static readonly string RecordSql = "SELECT id, status, created_at, edit_count, COALESCE(patient_uid, 0) AS patient_uid, appointment_id, visit_id, "
        + string.Join(", ", Texts.Select(c => $"COALESCE({c}, '') AS {c}")) + " FROM doc_records";
    const string DxSql = "SELECT icd10_code, icd10_name, is_primary FROM doc_record_dx WHERE record_id=@id ORDER BY id";
    const string RxSql = """
        SELECT id, medication, COALESCE(dose, '') AS dose, COALESCE(frequency, '') AS frequency, COALESCE(duration, '') AS duration,
               COALESCE(qty, '') AS qty, COALESCE(schedule, '') AS schedule, COALESCE(moh_product_id, 0) AS moh_product_id,
               COALESCE(moh_status, '') AS moh_status, COALESCE(moh_recipe_no, '') AS moh_recipe_no, COALESCE(moh_error, '') AS moh_error,
               COALESCE(moh_unid, '') AS moh_unid
        FROM doc_record_rx WHERE record_id=@id ORDER BY pos, id
        """;
    const string Locked = "(COALESCE(moh_status, '')='sent' OR COALESCE(moh_recipe_no, '')<>'')";
    const string PatientName = "LEFT JOIN LATERAL (SELECT full_name FROM persons WHERE user_id=r.patient_uid ORDER BY clinic_id=@c DESC LIMIT 1) p ON true";

    // ───────────── helpers ─────────────
    /// <summary>Rows as name → value (the column names are the JSON keys); c = inside a transaction, null = own connection.</summary>
    static async Task<List<Dictionary<string, object?>>> Maps(NpgsqlConnection? c, string sql, params (string, object?)[] ps)
    {
        await using var conn = c == null ? await Pg.Src.OpenConnectionAsync() : null;
        await using var cmd = Pg.Cmd(c ?? conn, sql, ps);
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<Dictionary<string, object?>>();
        while (await r.ReadAsync())
        {
            var d = new Dictionary<string, object?>();
            for (int i = 0; i < r.FieldCount; i++) d[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i);
            list.Add(d);
        }
        return list;
    }

    static async Task<object?> Sc(NpgsqlConnection c, string sql, params (string, object?)[] ps)
    {
        await using var cmd = Pg.Cmd(c, sql, ps);
        var v = await cmd.ExecuteScalarAsync();
        return v is DBNull ? null : v;
    }

    static async Task Ex(NpgsqlConnection c, string sql, params (string, object?)[] ps)
    {
        await using var cmd = Pg.Cmd(c, sql, ps);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>A JSON value as stored text: strings as they are, numbers and bools as written, anything else NULL.</summary>
    static string? Str(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.String => v.GetString(),
        JsonValueKind.Number => v.GetRawText(),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        _ => null,
    };
    static string S(JsonElement o, string k) => o.TryGetProperty(k, out var v) ? Str(v) ?? "" : "";
    static long L(JsonElement o, string k) => o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : 0;
    static JsonElement Parse(string json) => JsonDocument.Parse(json).RootElement.Clone();

    /// <summary>GetRecord's body: {record, dx, rx} of the doctor's own, not deleted record; null when there is none.</summary>
    static async Task<Dictionary<string, object?>?> Full(NpgsqlConnection? c, long id, long me)
    {
        var rec = (await Maps(c, RecordSql + " WHERE id=@id AND " + Mine, ("@id", id), ("@me", me))).FirstOrDefault();
        if (rec == null) return null;
        return new() { ["record"] = rec, ["dx"] = await Maps(c, DxSql, ("@id", id)), ["rx"] = await Maps(c, RxSql, ("@id", id)) };
    }

    /// <summary>The record fields with dx[] and rx[] inside, as the history window reads a version.</summary>
    static async Task<string> Snapshot(NpgsqlConnection c, long id, long me)
    {
        var f = (await Full(c, id, me))!;
        var s = new Dictionary<string, object?>((Dictionary<string, object?>)f["record"]!) { ["dx"] = f["dx"], ["rx"] = f["rx"] };
        return JsonSerializer.Serialize(s);
    }

    /// <summary>The doctor's MoH (e-prescription) account name, or "" when the account or its password is not saved.</summary>
    static async Task<string> MohUser(long uid)
        => await Pg.Row("SELECT eprx_user, eprx_pwd IS NOT NULL FROM users WHERE id=@u", ("@u", uid)) is [string u, true] ? u : "";

    /// <summary>The national service's connection test: ok once the doctor's credentials are stored, with the count sent so far.</summary>
    static async Task<IResult> MohTest(Who w, string kind, string noCredentials, string sentLabel)
    {
        var user = await MohUser(w.Uid);
        if (user == "") return Http.Ok(new { ok = false, message = "", error = noCredentials });
        var n = await Pg.Scalar("SELECT count(*) FROM moh_outbox WHERE kind=@k AND status='sent' AND doctor_uid=@d", ("@k", kind), ("@d", w.Uid));
        return Http.Ok(new { ok = true, message = $"მომხმარებელი {user} · {sentLabel}: {n}", error = "" });
    }

    static Task Outbox(string kind, Who w, long? patient, long? record, long? rx, object request, string status, string reply)
        => Pg.Exec("INSERT INTO moh_outbox (kind, doctor_uid, patient_uid, record_id, rx_id, request, status, reply, at) " +
                   "VALUES (@k, @d, @p, @r, @x, @q::jsonb, @s, @y, @at)",
            ("@k", kind), ("@d", w.Uid), ("@p", patient), ("@r", record), ("@x", rx), ("@q", JsonSerializer.Serialize(request, Plain)),
            ("@s", status), ("@y", reply), ("@at", Http.Now()));

    /// <summary>The prescription lines of a PUT: kept by id, new ones added, missing ones removed — except lines already
    /// sent to the e-prescription service, which stay exactly as they are. The ids in the order of the lines sent.</summary>
    static async Task<List<long>> SaveRx(NpgsqlConnection c, long rid, JsonElement lines)
    {
        var have = (await Maps(c, $"SELECT id, {Locked} AS locked FROM doc_record_rx WHERE record_id=@r", ("@r", rid)))
                   .ToDictionary(x => (long)x["id"]!, x => (bool)x["locked"]!);
        var ids = new List<long>();
        int pos = 0;
        foreach (var l in lines.EnumerateArray())
        {
            long id = L(l, "id"), pid = L(l, "productId");
            pos++;
            var ps = new (string, object?)[]
            {
                ("@r", rid), ("@x", id), ("@pos", pos), ("@m", S(l, "medication")), ("@d", S(l, "dose")), ("@f", S(l, "frequency")),
                ("@du", S(l, "duration")), ("@q", S(l, "qty")), ("@s", S(l, "schedule") is { Length: > 0 } s ? s : null), ("@p", pid > 0 ? pid : null),
            };
            if (id > 0 && have.TryGetValue(id, out var locked))
                await Ex(c, locked ? "UPDATE doc_record_rx SET pos=@pos WHERE id=@x"
                                   : "UPDATE doc_record_rx SET moh_status=NULL, moh_error=NULL WHERE id=@x AND (medication, dose, frequency, duration, qty, schedule, moh_product_id) IS DISTINCT FROM (@m, @d, @f, @du, @q, @s, @p); " +
                                     "UPDATE doc_record_rx SET medication=@m, dose=@d, frequency=@f, duration=@du, qty=@q, schedule=@s, moh_product_id=@p, pos=@pos WHERE id=@x", ps);
            else
                id = (long)(await Sc(c, "INSERT INTO doc_record_rx (record_id, medication, dose, frequency, duration, qty, schedule, moh_product_id, pos) " +
                                        "VALUES (@r, @m, @d, @f, @du, @q, @s, @p, @pos) RETURNING id", ps))!;
            ids.Add(id);
        }
        var gone = have.Where(h => !h.Value && !ids.Contains(h.Key)).Select(h => h.Key).ToArray();
        if (gone.Length > 0) await Ex(c, "DELETE FROM doc_record_rx WHERE id = ANY(@g)", ("@g", gone));
        return ids;
    }

    // ───────────── handlers ─────────────
    static async Task<IResult> Create(CreateReq q, HttpContext ctx)
    {
        var w = ctx.Who();
        if (await Pg.Scalar("SELECT role FROM users WHERE id=@u AND active", ("@u", w.Uid)) is not ("doctor" or "admin"))
            return Http.Err(403, "ჩანაწერის შექმნა მხოლოდ ექიმს შეუძლია");
        if (!await Pg.PatientExists(q.patientUid)) return Http.Err(400, "პაციენტი ვერ მოიძებნა");
        long appt = q.appointmentId ?? 0, visit = q.visitId ?? 0;
        foreach (var (id, table, what) in new[] { (appt, "appointments", "ჯავშანი"), (visit, "visits", "ვიზიტი") })
        {
            if (id <= 0) continue;
            var r = await Pg.Row($"SELECT patient_id FROM {table} WHERE id=@i AND clinic_id=@c", ("@i", id), ("@c", w.ClinicId));
            if (r == null) return Http.Err(400, what + " ვერ მოიძებნა");
            if (r[0] is long p && p != q.patientUid) return Http.Err(400, what + " სხვა პაციენტისაა");
        }
        if ((appt > 0 || visit > 0)
            && await Pg.Scalar("SELECT id FROM doc_records WHERE " + Mine + " AND ((@a > 0 AND appointment_id=@a) OR (@v > 0 AND (visit_id=@v OR appointment_id=@v + 900000000))) " +
                               "ORDER BY id DESC LIMIT 1", ("@me", w.Uid), ("@a", appt), ("@v", visit)) is long existing)
            return Http.Ok(new { id = existing, existing = true });
        var nid = await Pg.Scalar("INSERT INTO doc_records (doctor_uid, patient_uid, appointment_id, visit_id, clinic_id, created_at) " +
                                  "VALUES (@me, @p, @a, @v, @c, @now) RETURNING id",
            ("@me", w.Uid), ("@p", q.patientUid), ("@a", appt > 0 ? appt : null), ("@v", visit > 0 ? visit : null), ("@c", w.ClinicId), ("@now", Http.Now()));
        return Http.Ok(new { id = nid, existing = false });
    }

    /// <summary>PUT: the fields present in the body, dx and rx. A body of only {addendum} sets the addendum (a signed record
    /// takes nothing else without a full save). A change of a signed record keeps it signed, counts the edit and keeps
    /// the state before it in record_versions.</summary>
    static async Task<IResult> Put(long id, JsonElement body, HttpContext ctx)
    {
        if (body.ValueKind != JsonValueKind.Object) return Http.Err(400, "ჩანაწერის მონაცემები არასწორია");
        foreach (var (key, kind) in new[] { ("diagnoses", JsonValueKind.Array), ("rx", JsonValueKind.Array) })
            if (body.TryGetProperty(key, out var a) && (a.ValueKind != kind || a.EnumerateArray().Any(x => x.ValueKind != JsonValueKind.Object)))
                return Http.Err(400, "ჩანაწერის მონაცემები არასწორია: " + key);
        var w = ctx.Who();
        await using var c = await Pg.Src.OpenConnectionAsync();
        await using var tx = await c.BeginTransactionAsync();
        var cur = (await Maps(c, "SELECT status, COALESCE(exam_key, '') AS exam_key, COALESCE(objective, '') AS objective, COALESCE(conclusion, '') AS conclusion, " +
                                 "COALESCE(exams_done, '') AS exams_done FROM doc_records WHERE id=@id AND " + Mine + " FOR UPDATE", ("@id", id), ("@me", w.Uid))).FirstOrDefault();
        if (cur == null) return NoRecord;
        if (body.EnumerateObject().Select(p => p.Name).SequenceEqual(["addendum"]))
        {
            await Ex(c, "UPDATE doc_records SET addendum=@a WHERE id=@id", ("@a", S(body, "addendum").Trim()), ("@id", id));
            await tx.CommitAsync();
            return Http.Ok(new { ok = true, rx = Array.Empty<object>() });
        }
        string? before = (string)cur["status"]! == "signed" ? await Snapshot(c, id, w.Uid) : null;

        var sets = Body.Where(f => body.TryGetProperty(f.Key, out _)).ToList();
        if (sets.Count > 0)
            await Ex(c, "UPDATE doc_records SET " + string.Join(", ", sets.Select(f => $"{f.Col}=@{f.Col}")) + " WHERE id=@id",
                sets.Select(f => ("@" + f.Col, (object?)Str(body.GetProperty(f.Key)))).Append(("@id", (object?)id)).ToArray());
        if (body.TryGetProperty("diagnoses", out var dx))
        {
            await Ex(c, "DELETE FROM doc_record_dx WHERE record_id=@id", ("@id", id));
            foreach (var d in dx.EnumerateArray())
                if (S(d, "code").Trim() != "" || S(d, "name").Trim() != "")
                    await Ex(c, "INSERT INTO doc_record_dx (record_id, icd10_code, icd10_name, is_primary) VALUES (@id, @c, @n, @p)",
                        ("@id", id), ("@c", S(d, "code").Trim()), ("@n", S(d, "name").Trim()),
                        ("@p", d.TryGetProperty("primary", out var p) && p.ValueKind == JsonValueKind.True));
        }
        var ids = body.TryGetProperty("rx", out var rx) ? await SaveRx(c, id, rx) : new List<long>();
        // the exam banner: "not yet examined" turns into "data entered" once the findings are written
        if (((string)cur["exam_key"]!).Contains("before")
            && new[] { ("objective", "objective"), ("conclusion", "conclusion"), ("examsDone", "exams_done") }
                .Any(f => S(body, f.Item1).Trim() is { Length: > 0 } v && v != ((string)cur[f.Item2]!).Trim()))
            await Ex(c, "UPDATE doc_records SET exam_key='negative' WHERE id=@id", ("@id", id));
        if (before != null && await Snapshot(c, id, w.Uid) != before)
        {
            var now = Http.Now();
            await Ex(c, "INSERT INTO record_versions (record_id, at, by, snapshot) VALUES (@id, @now, @by, @s::jsonb)",
                ("@id", id), ("@now", now), ("@by", w.Uid), ("@s", before));
            await Ex(c, "UPDATE doc_records SET edit_count=edit_count + 1, edited_at=@now WHERE id=@id", ("@id", id), ("@now", now));
        }
        await tx.CommitAsync();
        return Http.Ok(new { ok = true, rx = ids.Select(x => new { id = x }) });
    }

    public static void Map(WebApplication app)
    {
        // ───────────── the record ─────────────
        app.MapPost("/api/v1/doc/records", Create);
        app.MapPut("/api/v1/doc/records/{id:long}", Put);

        app.MapGet("/api/v1/doc/records/{id:long}", async Task<IResult> (long id, HttpContext ctx) =>
            await Full(null, id, ctx.Who().Uid) is { } f ? Http.Ok(f) : NoRecord);

        app.MapPost("/api/v1/doc/records/{id:long}/sign", async Task<IResult> (long id, HttpContext ctx) =>
        {
            var w = ctx.Who();
            var now = Http.Now();
            if (await Pg.Exec("UPDATE doc_records SET status='signed', signed_at=@now WHERE id=@id AND status<>'signed' AND " + Mine,
                    ("@now", now), ("@id", id), ("@me", w.Uid)) > 0)
                return Http.Ok(new { ok = true, status = "signed", signed_at = now });
            return await Pg.Scalar("SELECT 1 FROM doc_records WHERE id=@id AND " + Mine, ("@id", id), ("@me", w.Uid)) == null
                ? NoRecord : Http.Err(409, "ჩანაწერი უკვე ხელმოწერილია");
        });

        app.MapGet("/api/v1/doc/records/{id:long}/versions", async Task<IResult> (long id, HttpContext ctx) =>
        {
            var w = ctx.Who();
            if (await Pg.Scalar("SELECT 1 FROM doc_records WHERE id=@id AND " + Mine, ("@id", id), ("@me", w.Uid)) == null) return NoRecord;
            var rows = await Pg.Rows("SELECT v.at, COALESCE(u.full_name, ''), v.snapshot::text FROM record_versions v LEFT JOIN users u ON u.id=v.by " +
                                     "WHERE v.record_id=@id ORDER BY v.id DESC", ("@id", id));
            return Http.Ok(rows.Select(r => new { at = r[0], by = r[1], snapshot = Parse((string)r[2]!) }));
        });

        // ───────────── the trash ─────────────
        app.MapDelete("/api/v1/doc/records/{id:long}", async Task<IResult> (long id, HttpContext ctx) =>
        {
            var w = ctx.Who();
            var r = await Pg.Row($"SELECT doctor_uid, status, EXISTS (SELECT 1 FROM doc_record_rx WHERE record_id=@id AND {Locked}) FROM doc_records WHERE id=@id AND deleted_at IS NULL",
                ("@id", id));
            if (r == null) return NoRecord;
            if ((long)r[0]! != w.Uid) return Http.Err(403, "ჩანაწერის წაშლა მხოლოდ მის ავტორს შეუძლია");
            if ((bool)r[2]!) return Http.Err(409, "ჩანაწერის დანიშნულება უკვე გაგზავნილია e-რეცეპტში — ჩანაწერი არ იშლება");
            var now = Http.Now();
            var del = await Pg.Scalar("""
                WITH d AS (UPDATE doc_records SET deleted_at=@now WHERE id=@id AND deleted_at IS NULL RETURNING id)
                INSERT INTO record_deletions (record_id, reason, deleted_at, deleted_by) SELECT id, @r, @now, @by FROM d RETURNING id
                """, ("@now", now), ("@id", id), ("@r", Uri.UnescapeDataString(ctx.Request.Headers["X-Reason"].ToString()).Trim()), ("@by", w.Uid));
            return del == null ? NoRecord : Http.Ok(new { ok = true, id = del });
        });

        app.MapGet("/api/v1/doc/records/deleted", async Task<IResult> (HttpContext ctx) =>
        {
            var w = ctx.Who();
            var rows = await Pg.Rows($"""
                SELECT x.id, COALESCE(r.patient_uid, 0), COALESCE(p.full_name, ''), r.status, r.created_at, x.deleted_at, COALESCE(u.full_name, ''),
                       concat_ws(' · ', NULLIF(d.icd10_code, ''), NULLIF(left(COALESCE(NULLIF(r.conclusion, ''), r.complaints, ''), 100), ''))
                FROM record_deletions x JOIN doc_records_all r ON r.id=x.record_id
                {PatientName}
                LEFT JOIN LATERAL (SELECT icd10_code FROM doc_record_dx WHERE record_id=r.id ORDER BY is_primary DESC, id LIMIT 1) d ON true
                LEFT JOIN users u ON u.id=x.deleted_by
                WHERE x.restored_at IS NULL AND (r.doctor_uid=@me OR (@adm AND r.clinic_id=@c))
                ORDER BY x.deleted_at DESC, x.id DESC LIMIT 300
                """, ("@me", w.Uid), ("@adm", w.Adm), ("@c", w.ClinicId));
            return Http.Ok(new { rows = rows.Select(r => new { id = r[0], patientUid = r[1], patient = r[2], status = r[3], created = r[4],
                                                               deletedAt = r[5], deletedBy = r[6], summary = r[7] }) });
        });

        app.MapPost("/api/v1/doc/records/deleted/{deletedId:long}/restore", async Task<IResult> (long deletedId, HttpContext ctx) =>
        {
            var w = ctx.Who();
            var r = await Pg.Row("""
                SELECT r.id, r.doctor_uid, COALESCE(r.appointment_id, 0), COALESCE(r.visit_id, 0)
                FROM record_deletions x JOIN doc_records_all r ON r.id=x.record_id
                WHERE x.id=@d AND x.restored_at IS NULL AND (r.doctor_uid=@me OR (@adm AND r.clinic_id=@c))
                """, ("@d", deletedId), ("@me", w.Uid), ("@adm", w.Adm), ("@c", w.ClinicId));
            if (r == null) return Http.Err(404, "წაშლილი ჩანაწერი ვერ მოიძებნა");
            if (await Pg.Scalar("SELECT 1 FROM doc_records WHERE doctor_uid=@d AND deleted_at IS NULL AND id<>@id " +
                                "AND ((@a > 0 AND appointment_id=@a) OR (@v > 0 AND (visit_id=@v OR appointment_id=@v + 900000000)))",
                    ("@d", r[1]), ("@id", r[0]), ("@a", r[2]), ("@v", r[3])) != null)
                return Http.Err(409, "ამ ვიზიტზე უკვე არის სხვა ჩანაწერი — აღდგენა შეუძლებელია");
            await Pg.Exec("""
                WITH x AS (UPDATE record_deletions SET restored_at=@now, restored_by=@by WHERE id=@d RETURNING record_id)
                UPDATE doc_records_all SET deleted_at=NULL WHERE id=(SELECT record_id FROM x)
                """, ("@now", Http.Now()), ("@by", w.Uid), ("@d", deletedId));
            return Http.Ok(new { ok = true, id = r[0] });
        });

        // ───────────── exam status (the banner of DataVisit.VfExamBanner) ─────────────
        app.MapPost("/api/v1/doc/records/{id:long}/exam-key", async Task<IResult> (long id, ExamReq q, HttpContext ctx) =>
        {
            var w = ctx.Who();
            string? key = (q.key ?? "") switch { "__send_to_exams" => "send_to_exams", "__before_exam" or "" => "before", _ => null };
            if (key == null) return Http.Err(400, "უცნობი სტატუსი: " + q.key);
            var st = await Pg.Scalar("SELECT status FROM doc_records WHERE id=@id AND " + Mine, ("@id", id), ("@me", w.Uid));
            if (st == null) return NoRecord;
            if ((string)st == "signed") return Http.Err(409, "ჩანაწერი ხელმოწერილია — გასინჯვის სტატუსი აღარ იცვლება");
            await Pg.Exec("UPDATE doc_records SET exam_key=@k WHERE id=@id", ("@k", key), ("@id", id));
            return Http.Ok(new { ok = true, examKey = key,
                                 message = key == "before" ? "მონიშნულია: ჯერ არ გამოცდია" : "გაგზავნილია გასინჯვაში" });
        });

        // ───────────── ICD-10 ─────────────
        app.MapGet("/api/v1/doc/icd10", async (string? q) =>
        {
            var t = (q ?? "").Trim().Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
            var rows = t == "" ? [] : await Pg.Rows("SELECT code, name FROM icd10 WHERE code ILIKE @p OR name ILIKE @l ORDER BY (code ILIKE @p) DESC, code LIMIT 50",
                ("@p", t + "%"), ("@l", "%" + t + "%"));
            return Http.Ok(new { rows = rows.Select(r => new { code = r[0], name = r[1] }) });
        });

        // ───────────── templates: the doctor's own and the clinic's shared ones ─────────────
        app.MapGet("/api/v1/doc/form-templates", async Task<IResult> (string? formType, HttpContext ctx) =>
        {
            var w = ctx.Who();
            var rows = await Pg.Rows("SELECT id, name, author_uid=@me, shared, data::text FROM form_templates " +
                                     "WHERE clinic_id=@c AND form_type=@t AND deleted_at IS NULL AND (author_uid=@me OR shared) ORDER BY author_uid=@me DESC, name, id",
                ("@me", w.Uid), ("@c", w.ClinicId), ("@t", formType ?? ""));
            return Http.Ok(new { rows = rows.Select(r => new { id = r[0], name = r[1], mine = r[2], shared = r[3], data = Parse((string)r[4]!) }) });
        });

        app.MapPost("/api/v1/doc/form-templates", async Task<IResult> (TplReq q, HttpContext ctx) =>
        {
            var w = ctx.Who();
            string type = (q.form_type ?? "").Trim(), name = (q.name ?? "").Trim();
            if (type == "" || name == "") return Http.Err(400, "შაბლონს სახელი და ფორმის ტიპი სჭირდება");
            if (q.data.ValueKind != JsonValueKind.Object) return Http.Err(400, "შაბლონის შიგთავსი არასწორია");
            var id = await Pg.Scalar("INSERT INTO form_templates (clinic_id, author_uid, form_type, name, data, shared, created) " +
                                     "VALUES (@c, @me, @t, @n, @d::jsonb, @s, @now) RETURNING id",
                ("@c", w.ClinicId), ("@me", w.Uid), ("@t", type), ("@n", name), ("@d", q.data.GetRawText()), ("@s", q.shared ?? false), ("@now", Http.Now()));
            return Http.Ok(new { ok = true, id });
        });

        app.MapDelete("/api/v1/doc/form-templates/{id:long}", async Task<IResult> (long id, HttpContext ctx) =>
        {
            var w = ctx.Who();
            var author = await Pg.Scalar("SELECT author_uid FROM form_templates WHERE id=@i AND clinic_id=@c AND deleted_at IS NULL AND (author_uid=@me OR shared)",
                ("@i", id), ("@c", w.ClinicId), ("@me", w.Uid));
            if (author == null) return Http.Err(404, "შაბლონი ვერ მოიძებნა");
            if ((long)author != w.Uid) return Http.Err(409, "შაბლონის წაშლა მხოლოდ მის ავტორს შეუძლია");
            await Pg.Exec("UPDATE form_templates SET deleted_at=@now, delete_reason=@r WHERE id=@i",
                ("@now", Http.Now()), ("@r", Uri.UnescapeDataString(ctx.Request.Headers["X-Reason"].ToString()).Trim()), ("@i", id));
            return Http.Ok();
        });

        // ───────────── e-prescription (the national service is not rebuilt) ─────────────
        app.MapGet("/api/v1/doc/eprescription/products", async (string? q) =>
        {
            var t = (q ?? "").Trim().Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
            var rows = t.Length < 2 ? [] : await Pg.Rows("""
                SELECT product_id, COALESCE(NULLIF(geo_name, ''), eng_name, ''), COALESCE(generic, ''), COALESCE(dose, ''), COALESCE(form, ''),
                       COALESCE(manufacturer, ''), active<>0
                FROM drugs WHERE is_local=0 AND (geo_name ILIKE @l OR eng_name ILIKE @l OR generic ILIKE @l OR alias ILIKE @l)
                ORDER BY active DESC, 2, product_id LIMIT 50
                """, ("@l", "%" + t + "%"));
            return Http.Ok(new { rows = rows.Select(r => new { productId = r[0], name = r[1], generic = r[2], dose = r[3], form = r[4], manufacturer = r[5], active = r[6] }) });
        });

        app.MapPost("/api/v1/doc/records/{rid:long}/rx/{rxId:long}/submit-erx", async Task<IResult> (long rid, long rxId, ErxReq q, HttpContext ctx) =>
        {
            var w = ctx.Who();
            var rec = await Pg.Row("SELECT COALESCE(r.patient_uid, 0), COALESCE(p.pid, '') FROM doc_records r " +
                                   "LEFT JOIN LATERAL (SELECT pid FROM persons WHERE user_id=r.patient_uid LIMIT 1) p ON true " +
                                   "WHERE r.id=@r AND r.doctor_uid=@me AND r.deleted_at IS NULL",
                ("@r", rid), ("@me", w.Uid));
            if (rec == null) return NoRecord;
            var line = await Pg.Row($"SELECT {Locked} FROM doc_record_rx WHERE id=@x AND record_id=@r", ("@x", rxId), ("@r", rid));
            if (line == null) return Http.Err(404, "დანიშნულების სტრიქონი ვერ მოიძებნა");
            if ((bool)line[0]!) return Http.Err(409, "ეს სტრიქონი უკვე გაგზავნილია e-რეცეპტში");
            long patient = (long)rec[0]!, product = q.productId ?? 0;
            string pid = ((string)rec[1]!).Trim(), pn = (q.pn ?? "").Trim();
            if (!(pid.Length == 11 && pid.All(char.IsDigit)) && pn == "")
                pn = (string?)await Pg.Scalar("SELECT pn FROM moh_pn WHERE user_id=@u", ("@u", patient)) ?? "";
            var drug = product > 0 ? await Pg.Row("SELECT is_local, active FROM drugs WHERE product_id=@p", ("@p", product)) : null;
            string error = await MohUser(w.Uid) == "" ? "e-რეცეპტის მომხმარებელი და პაროლი არ არის შენახული (მენიუ „e-რეცეპტი“)"
                : product <= 0 ? "MoH-ის პროდუქტი არ არის არჩეული"
                : drug == null || (int)drug[0]! != 0 ? "პროდუქტი ეროვნულ კატალოგში ვერ მოიძებნა (ID " + product + ")"
                : (int)drug[1]! == 0 ? "პროდუქტი არააქტიურია — აირჩიეთ სხვა"
                : (q.medication ?? "").Trim() == "" ? "მედიკამენტი არ არის მითითებული"
                : (q.icd10 ?? "").Trim() == "" ? "დიაგნოზი (ICD-10) არ არის მითითებული"
                : !(pid.Length == 11 && pid.All(char.IsDigit)) && pn == "" ? "პაციენტს არც პირადი ნომერი აქვს და არც MoH-ის ნომერი"
                : "";
            if (error != "")
            {
                await Pg.Exec("UPDATE doc_record_rx SET moh_status='error', moh_error=@e WHERE id=@x", ("@e", error), ("@x", rxId));
                await Outbox("erx", w, patient, rid, rxId, q, "error", error);
                return Http.Ok(new { status = "error", error });
            }
            var recipe = (string)(await Pg.Scalar("SELECT 'RX-' || to_char(localtimestamp, 'YYYY') || '-' || lpad(nextval('erx_recipe_seq')::text, 6, '0')"))!;
            var unid = Guid.NewGuid().ToString("N")[..12].ToUpperInvariant();
            await Pg.Exec("UPDATE doc_record_rx SET moh_status='sent', moh_recipe_no=@n, moh_unid=@u, moh_product_id=@p, moh_error=NULL WHERE id=@x",
                ("@n", recipe), ("@u", unid), ("@p", product), ("@x", rxId));
            await Outbox("erx", w, patient, rid, rxId, q, "sent", recipe);
            return Http.Ok(new { status = "sent", recipeNo = recipe, unid });
        });

        app.MapGet("/api/v1/doc/eprescription/test", Task<IResult> (HttpContext ctx) =>
            MohTest(ctx.Who(), "erx", "e-რეცეპტის მომხმარებელი და პაროლი არ არის შენახული", "გაგზავნილი რეცეპტები"));

        app.MapGet("/api/v1/doc/patients/{uid:long}/moh-pn", async Task<IResult> (long uid) =>
        {
            var r = await Pg.Row("""
                SELECT COALESCE(NULLIF(m.name, ''), p.full_name), COALESCE(m.doc_id, ''), p.pid, COALESCE(m.doc_type, ''), COALESCE(m.country, ''),
                       p.dob ~ '^\d{4}-\d{2}-\d{2}' AND left(p.dob, 10) NOT IN ('1900-01-01', '2000-01-01'), left(p.dob, 10), COALESCE(m.pn, '')
                FROM persons p LEFT JOIN moh_pn m ON m.user_id=p.user_id WHERE p.user_id=@u LIMIT 1
                """, ("@u", uid));
            return r == null ? Http.Err(404, "პაციენტი ვერ მოიძებნა")
                : Http.Ok(new { name = r[0], docId = r[1], pid = r[2], docType = r[3], country = r[4], dobOk = r[5], dob = r[6], pn = r[7] });
        });

        app.MapPost("/api/v1/doc/patients/{uid:long}/moh-pn", async Task<IResult> (long uid, PnReq q, HttpContext ctx) =>
        {
            var w = ctx.Who();
            var p = await Pg.Row("SELECT full_name, dob ~ '^\\d{4}-\\d{2}-\\d{2}' FROM persons WHERE user_id=@u LIMIT 1", ("@u", uid));
            if (p == null) return Http.Err(404, "პაციენტი ვერ მოიძებნა");
            string type = (q.docType ?? "").Trim(), doc = (q.docId ?? "").Trim(), country = (q.country ?? "").Trim(),
                   name = (q.name ?? "").Trim() is { Length: > 0 } n ? n : (string)p[0]!, pn = (q.pn ?? "").Trim(), raw = "";
            if (pn == "")
            {
                string error = type == "" || country == "" ? "მიუთითეთ დოკუმენტის ტიპი და ქვეყანა"
                    : !(doc.Length is > 0 and <= 9 && doc.All(char.IsDigit)) ? "დოკუმენტის ნომერი: MoH იღებს მხოლოდ ციფრებს, მაქსიმუმ 9"
                    : !(bool)p[1]! ? "პაციენტის დაბადების თარიღი არ არის შევსებული" : "";
                if (error != "") { await Outbox("pn", w, uid, null, null, q, "error", error); return Http.Err(400, error); }
                pn = "9" + ((long)(await Pg.Scalar("SELECT nextval('moh_pn_seq')"))!).ToString("D10");
                raw = JsonSerializer.Serialize(new { PersonalNo = pn, DocumentType = type, DocumentNo = doc, Country = country, Name = name, Status = "Registered" }, Plain);
            }
            await Pg.Exec("""
                INSERT INTO moh_pn (user_id, doc_type, doc_id, country, name, pn, raw, updated_at, updated_by) VALUES (@u, @t, @d, @c, @n, @pn, @raw, @now, @by)
                ON CONFLICT (user_id) DO UPDATE SET doc_type=EXCLUDED.doc_type, doc_id=EXCLUDED.doc_id, country=EXCLUDED.country, name=EXCLUDED.name,
                    pn=EXCLUDED.pn, raw=EXCLUDED.raw, updated_at=EXCLUDED.updated_at, updated_by=EXCLUDED.updated_by
                """, ("@u", uid), ("@t", type), ("@d", doc), ("@c", country), ("@n", name), ("@pn", pn), ("@raw", raw), ("@now", Http.Now()), ("@by", w.Uid));
            await Outbox("pn", w, uid, null, null, q, "sent", pn);
            return Http.Ok(new { ok = true, empty = false, pn, raw });
        });

        // ───────────── EHR (the national system is not rebuilt) ─────────────
        app.MapPost("/api/v1/doc/records/{id:long}/submit-ehr", async Task<IResult> (long id, HttpContext ctx) =>
        {
            var w = ctx.Who();
            var r = await Pg.Row("SELECT status, COALESCE(patient_uid, 0), (SELECT count(*) FROM doc_record_dx WHERE record_id=@id) FROM doc_records WHERE id=@id AND " + Mine,
                ("@id", id), ("@me", w.Uid));
            if (r == null) return NoRecord;
            string error = (string)r[0]! != "signed" ? "ჩანაწერი ხელმოწერილი არ არის — EHR-ში მხოლოდ ხელმოწერილი იგზავნება"
                : (long)r[2]! == 0 ? "ჩანაწერს დიაგნოზი (ICD-10) არ აქვს"
                : await MohUser(w.Uid) == "" ? "MoH-ის მომხმარებელი და პაროლი არ არის შენახული (მენიუ „e-რეცეპტი“)" : "";
            string status = error == "" ? "sent" : "error";
            await Pg.Exec("UPDATE doc_records SET ehr_status=@s, ehr_error=@e WHERE id=@id", ("@s", status), ("@e", error == "" ? null : error), ("@id", id));
            await Outbox("ehr", w, (long)r[1]!, id, null, new { recordId = id }, status, error);
            return Http.Ok(new { status, error });
        });

        app.MapGet("/api/v1/doc/ehr/test", Task<IResult> (HttpContext ctx) =>
            MohTest(ctx.Who(), "ehr", "MoH-ის მომხმარებელი და პაროლი არ არის შენახული (მენიუ „e-რეცეპტი“)", "EHR-ში გაგზავნილი ჩანაწერები"));

        // ───────────── my activity (the doctor of the token, this clinic) ─────────────
        app.MapGet("/api/v1/doc/my-journal", async Task<IResult> (HttpContext ctx) =>
        {
            var w = ctx.Who();
            var rows = await Pg.Rows($"""
                SELECT COALESCE(r.patient_uid, 0), COALESCE(p.full_name, ''), r.status, COALESCE(d.icd10_code, ''),
                       left(COALESCE(NULLIF(r.conclusion, ''), NULLIF(r.complaints, ''), ''), 120), COALESCE(r.signed_at, r.created_at) AS at, 'record'
                FROM doc_records r
                {PatientName}
                LEFT JOIN LATERAL (SELECT icd10_code FROM doc_record_dx WHERE record_id=r.id ORDER BY is_primary DESC, id LIMIT 1) d ON true
                WHERE r.doctor_uid=@me AND r.clinic_id=@c AND r.deleted_at IS NULL
                UNION ALL
                SELECT COALESCE(v.patient_id, 0), COALESCE(p.full_name, ''), '', COALESCE(split_part(dv.value, ' ', 1), ''), COALESCE(v.service, ''),
                       to_char(to_timestamp(v.start, 'DD/MM/YYYY HH24:MI'), 'YYYY-MM-DD HH24:MI'), 'eticket'
                FROM visits v
                LEFT JOIN persons p ON p.user_id=v.patient_id AND p.clinic_id=v.clinic_id
                LEFT JOIN LATERAL (SELECT mv.value FROM med_values mv JOIN med_items mi ON mi.id=mv.data_item_id
                                   WHERE mv.patient_id=v.patient_id AND mv.med_case_id=v.med_case_id AND mi.name='დიაგნოზი' ORDER BY mv.id LIMIT 1) dv ON true
                WHERE v.doctor_id=@me AND v.clinic_id=@c AND v.start LIKE '__/__/____%'
                  AND NOT EXISTS (SELECT 1 FROM doc_records x WHERE (x.visit_id=v.id OR x.appointment_id=v.id + 900000000) AND x.deleted_at IS NULL)
                ORDER BY at DESC LIMIT 300
                """, ("@me", w.Uid), ("@c", w.ClinicId));
            return Http.Ok(new { rows = rows.Select(r => new { patientUid = r[0], patient = r[1], status = r[2], dx = r[3], brief = r[4], at = r[5], source = r[6] }) });
        });

        app.MapGet("/api/v1/doc/my-prescriptions", async Task<IResult> (HttpContext ctx) =>
        {
            var w = ctx.Who();
            var rows = await Pg.Rows($"""
                SELECT COALESCE(r.patient_uid, 0), COALESCE(p.full_name, ''), x.medication, COALESCE(x.dose, ''), COALESCE(x.frequency, ''),
                       COALESCE(x.duration, ''), COALESCE(r.signed_at, r.created_at) AS at, COALESCE(x.moh_status, ''), 'record'
                FROM doc_record_rx x JOIN doc_records r ON r.id=x.record_id
                {PatientName}
                WHERE r.doctor_uid=@me AND r.clinic_id=@c AND r.deleted_at IS NULL AND TRIM(x.medication)<>''
                ORDER BY at DESC, r.id DESC, x.pos, x.id LIMIT 300
                """, ("@me", w.Uid), ("@c", w.ClinicId));
            return Http.Ok(new { rows = rows.Select(r => new { patientUid = r[0], patient = r[1], med = r[2], dose = r[3], frequency = r[4], duration = r[5],
                                                               at = r[6], mohStatus = r[7], source = r[8] }) });
        });
    }
}
