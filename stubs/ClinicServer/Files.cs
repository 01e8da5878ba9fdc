// Stand-in for the clinic's server (the real one can't be had), written from the client's calls: clinic images,
// patient photo and signature, staff photo, the patient's file storage with its trash (src/Net.Files.cs, Net.cs).
namespace ClinicServer;

static class Files
{
    static readonly string[] Images = [".png", ".jpg", ".jpeg", ".bmp", ".gif"];
    const string NotDeleted = "NOT EXISTS (SELECT 1 FROM document_deletions x WHERE x.user_id=f.user_id AND x.file_name=f.file_name AND x.restored_at IS NULL)";
    static IResult NoPatient => Http.Err(404, "პაციენტი ვერ მოიძებნა");

    /// <summary>A stored file of the patient; a deleted one too, since the trash opens it.</summary>
    static Task<object?> Stored(long uid, string name)
        => Pg.Scalar("SELECT f.bytes FROM patient_files f WHERE f.user_id=@u AND f.file_name=@n", ("@u", uid), ("@n", name));

    /// <summary>A safe file name not yet used for the patient: "x.pdf", "x (2).pdf", "x (3).pdf"…</summary>
    static async Task<string> FreeName(long uid, string raw)
    {
        var name = new string(Path.GetFileName(raw.Replace('\\', '/')).Where(c => !char.IsControl(c) && c is not ('/' or ':')).ToArray()).Trim();
        if (name is "" or "." or "..") name = "file";
        var used = (await Pg.Rows("SELECT file_name FROM patient_files WHERE user_id=@u UNION SELECT file_name FROM documents WHERE user_id=@u", ("@u", uid)))
                   .Select(r => (string?)r[0]).ToHashSet(StringComparer.OrdinalIgnoreCase);
        string stem = Path.GetFileNameWithoutExtension(name), ext = Path.GetExtension(name), pick = name;
        for (int n = 2; used.Contains(pick); n++) pick = $"{stem} ({n}){ext}";
        return pick;
    }

    public static void Map(WebApplication app)
    {
        // ───────────── images ─────────────
        app.MapGet("/api/v1/clinic/nav-background", async Task<IResult> (HttpContext ctx) =>
            Http.Bytes(await Pg.Scalar("SELECT nav_background FROM clinics WHERE id=@c", ("@c", ctx.Who().ClinicId))));
        app.MapGet("/api/v1/clinic/logo", async Task<IResult> (HttpContext ctx) =>
            Http.Bytes(await Pg.Scalar("SELECT logo FROM clinics WHERE id=@c", ("@c", ctx.Who().ClinicId))));
        app.MapGet("/api/v1/booking/staff/{uid:long}/photo", async (long uid) =>
            Http.Bytes(await Pg.Scalar("SELECT photo FROM users WHERE id=@u", ("@u", uid))));
        app.MapGet("/api/v1/patients/{uid:long}/photo", async (long uid) =>
            Http.Bytes(await Pg.Scalar("SELECT bytes FROM patient_photos WHERE user_id=@u", ("@u", uid))));

        app.MapPost("/api/v1/patients/{uid:long}/photo", async (long uid, HttpContext ctx) =>
        {
            if (!await Pg.PatientExists(uid)) return NoPatient;
            var b = await Http.ReadAll((await Http.Form(ctx.Request))?.Files["file"]);
            if (b == null) return Http.Err(400, "ფოტო არ არის გამოგზავნილი");
            await Pg.Exec("INSERT INTO patient_photos (user_id, clinic_id, bytes) VALUES (@u, @c, @b) " +
                          "ON CONFLICT (user_id) DO UPDATE SET bytes=EXCLUDED.bytes, clinic_id=EXCLUDED.clinic_id, updated=now()",
                ("@u", uid), ("@c", ctx.Who().ClinicId), ("@b", b));
            return Http.Ok();
        });

        app.MapPost("/api/v1/patients/{uid:long}/signature", async (long uid, HttpContext ctx) =>
        {
            if (!await Pg.PatientExists(uid)) return NoPatient;
            var b = await Http.ReadAll((await Http.Form(ctx.Request))?.Files["file"]);
            if (b == null) return Http.Err(400, "ხელმოწერა არ არის გამოგზავნილი");
            var w = ctx.Who();
            var id = await Pg.Scalar("INSERT INTO patient_signatures (user_id, clinic_id, bytes, created_by) VALUES (@u, @c, @b, @by) RETURNING id",
                ("@u", uid), ("@c", w.ClinicId), ("@b", b), ("@by", w.Uid));
            return Http.Ok(new { ok = true, id });
        });

        // ───────────── patient files ─────────────
        app.MapGet("/api/v1/patients/{uid:long}/files", async (long uid) =>
        {
            var rows = await Pg.Rows($"SELECT f.file_name, f.title, f.created, length(f.bytes) FROM patient_files f WHERE f.user_id=@u AND {NotDeleted} " +
                                     "ORDER BY f.created DESC, f.id DESC", ("@u", uid));
            return Http.Ok(new { rows = rows.Select(r => new { fileName = r[0], title = r[1], created = r[2], size = r[3] }) });
        });

        app.MapGet("/api/v1/patients/{uid:long}/files/{fileName}", async (long uid, string fileName) => Http.Bytes(await Stored(uid, fileName), fileName));

        app.MapGet("/api/v1/patients/{uid:long}/files/{fileName}/thumb", async (long uid, string fileName) =>
            Images.Contains(Path.GetExtension(fileName).ToLowerInvariant()) ? Http.Bytes(await Stored(uid, fileName), fileName)
                                                                             : Http.Err(404, "ესკიზი მხოლოდ სურათს აქვს"));

        app.MapPost("/api/v1/patients/{uid:long}/files", async (long uid, HttpContext ctx) =>
        {
            if (!await Pg.PatientExists(uid)) return NoPatient;
            var form = await Http.Form(ctx.Request);
            var file = form?.Files["file"];
            var bytes = await Http.ReadAll(file);
            if (bytes == null) return Http.Err(400, "ფაილი არ არის გამოგზავნილი");
            var w = ctx.Who();
            var name = await FreeName(uid, file!.FileName);
            // storage, the documents row (doc_id = its own id) and the title, in one statement
            await Pg.Exec("""
                WITH f AS (INSERT INTO patient_files (user_id, clinic_id, file_name, title, bytes, created, uploaded_by)
                           VALUES (@u, @c, @n, @t, @b, @now, @by)),
                     d AS (INSERT INTO documents (id, user_id, clinic_id, created, category, doc_type, file_name, file_path, form_type, doc_id)
                           SELECT i, @u, @c, @now, 'დოკუმენტი', '', @n, @p, '', i FROM nextval(pg_get_serial_sequence('documents', 'id')) i)
                INSERT INTO document_titles (clinic_id, user_id, file_name, title) VALUES (@c, @u, @n, @t)
                ON CONFLICT (clinic_id, user_id, file_name) DO UPDATE SET title=EXCLUDED.title
                """,
                ("@u", uid), ("@c", w.ClinicId), ("@n", name), ("@t", form!["title"].ToString()), ("@b", bytes), ("@now", Http.Now()),
                ("@by", w.Uid), ("@p", $"patients/{uid}/{name}"));
            return Http.Ok(new { ok = true, fileName = name });
        });

        app.MapDelete("/api/v1/patients/{uid:long}/files/{fileName}", async (long uid, string fileName, HttpContext ctx) =>
        {
            var w = ctx.Who();
            var id = await Pg.Scalar("""
                INSERT INTO document_deletions (user_id, clinic_id, file_name, reason, deleted_at, deleted_by)
                SELECT @u, @c, @n, @r, @now, @by
                WHERE (EXISTS (SELECT 1 FROM patient_files WHERE user_id=@u AND file_name=@n) OR EXISTS (SELECT 1 FROM documents WHERE user_id=@u AND file_name=@n))
                  AND NOT EXISTS (SELECT 1 FROM document_deletions WHERE user_id=@u AND file_name=@n AND restored_at IS NULL)
                RETURNING id
                """,
                ("@u", uid), ("@c", w.ClinicId), ("@n", fileName), ("@r", Uri.UnescapeDataString(ctx.Request.Headers["X-Reason"].ToString())),
                ("@now", Http.Now()), ("@by", w.Uid));
            return id == null ? Http.Err(404, "ფაილი ვერ მოიძებნა") : Http.Ok(new { ok = true, id });
        });

        app.MapPost("/api/v1/patients/{uid:long}/files/deleted/{id:long}/restore", async (long uid, long id, HttpContext ctx) =>
            await Pg.Exec("UPDATE document_deletions SET restored_at=@now, restored_by=@by WHERE id=@i AND user_id=@u AND restored_at IS NULL",
                ("@now", Http.Now()), ("@by", ctx.Who().Uid), ("@i", id), ("@u", uid)) == 0
                ? Http.Err(404, "წაშლილი ფაილი ვერ მოიძებნა") : Http.Ok());

        app.MapGet("/api/v1/doc/files/deleted", async Task<IResult> (HttpContext ctx) =>
        {
            var rows = await Pg.Rows("""
                SELECT x.id, x.user_id, COALESCE(p.full_name, ''), COALESCE(NULLIF(t.title, ''), f.title, ''), x.file_name,
                       COALESCE(f.created, d.created, ''), x.deleted_at, COALESCE(u.full_name, '')
                FROM document_deletions x
                LEFT JOIN LATERAL (SELECT full_name FROM persons WHERE user_id=x.user_id ORDER BY clinic_id=x.clinic_id DESC LIMIT 1) p ON true
                LEFT JOIN patient_files f ON f.user_id=x.user_id AND f.file_name=x.file_name
                LEFT JOIN LATERAL (SELECT created FROM documents WHERE user_id=x.user_id AND file_name=x.file_name ORDER BY id DESC LIMIT 1) d ON true
                LEFT JOIN document_titles t ON t.clinic_id=x.clinic_id AND t.user_id=x.user_id AND t.file_name=x.file_name
                LEFT JOIN users u ON u.id=x.deleted_by
                WHERE x.clinic_id=@c AND x.restored_at IS NULL
                ORDER BY x.deleted_at DESC, x.id DESC LIMIT 300
                """, ("@c", ctx.Who().ClinicId));
            return Http.Ok(new { rows = rows.Select(r => new { id = r[0], patientUid = r[1], patient = r[2], title = r[3], fileName = r[4],
                                                               created = r[5], deletedAt = r[6], deletedBy = r[7] }) });
        });
    }
}
