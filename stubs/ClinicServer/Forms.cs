// Part of the stand-in for the clinic's server (the real one can't be had), written from the client's calls: the doctor's
// forms — catalogue, patient forms, versions, signing, approval, AI (not rebuilt), sending (to an outbox), trash — the
// doctors' signatures and the patient's shared medical card (src/brariNia/DocApi.cs; Services/FormEditorWindow.cs,
// the forms tab, the docs page, my activity).
using System.Text.Json;

namespace ClinicServer;

/// <summary>
/// Serves the doctors' form endpoints over the database helper Pg, scoping every lookup to the
/// caller's clinic from ctx.Who(). Most handlers load a form through Find, and those that change
/// one go through Writable (which refuses a deleted form and, when asked, a signed one) before
/// stamping updated and updated_by via Touch. Deleting adds a form_deletions row instead of
/// removing the form; Live and the deleted-at column hide or flag any form with an unrestored row,
/// and restore closes that row. Revise copies the signed row into form_versions and reopens it as a
/// draft with the next version number. Approval runs in order: pending via the approval call, then
/// reject, approve-prepare or approve, the last two needing Approver and a pending form. Approve
/// stores the uploaded PDF as a patient file and marks the form signed; sending writes form_outbox
/// and sms_outbox rows and delivers nothing itself.
/// </summary>
static class Forms
{
    record NewReq(long patientUid, string? formType, string? title, string? category, JsonElement? data);
    record PutReq(JsonElement? data);
    record ApprovalReq(bool requireApproval);
    record NoteReq(string? note);
    record EmailReq(string? email);
    record SendReq(string? phone, string? email, bool sms, bool mail);

    /// <summary>One form row as the handlers use it.</summary>
    record F(long Id, long Uid, string Type, string Title, string Cat, string Data, string Status, int Version, bool Ai, bool Req,
             string Approval, string Note, string SendEmail, long RequestId, string RequestNote, long Author, string AuthorName,
             string Created, string? Updated, string? SignedAt, long? SignedBy, string? DeletedAt, string Patient)
    {
        public bool Pending => Req && Approval == "pending";
        public JsonElement Json => JsonDocument.Parse(Data).RootElement;
    }

    const string Live = "NOT EXISTS (SELECT 1 FROM form_deletions x WHERE x.form_id=f.id AND x.restored_at IS NULL)";
    const string PatientName = "COALESCE((SELECT full_name FROM persons WHERE user_id=f.patient_uid ORDER BY clinic_id=f.clinic_id DESC LIMIT 1), '')";
    const string Cols = $"""
        f.id, f.patient_uid, f.form_type, f.title, f.category, f.data::text, f.status, f.version, f.ai, f.require_approval,
        f.approval, f.approval_note, f.send_email, f.request_id, f.request_note, f.created_by, COALESCE(u.full_name, ''),
        f.created, f.updated, f.signed_at, f.signed_by,
        (SELECT x.deleted_at FROM form_deletions x WHERE x.form_id=f.id AND x.restored_at IS NULL ORDER BY x.id DESC LIMIT 1), {PatientName}
        """;

    static F Map(object?[] r) => new((long)r[0]!, (long)r[1]!, (string)r[2]!, (string)r[3]!, (string)r[4]!, (string)r[5]!, (string)r[6]!,
        (int)r[7]!, (bool)r[8]!, (bool)r[9]!, (string)r[10]!, (string)r[11]!, (string)r[12]!, (long)r[13]!, (string)r[14]!, (long)r[15]!,
        (string)r[16]!, (string)r[17]!, (string?)r[18], (string?)r[19], (long?)r[20], (string?)r[21], (string)r[22]!);

    /// <summary>A form of the caller's clinic (deleted ones too), or null.</summary>
    static async Task<F?> Find(long id, Who w)
    {
        var r = await Pg.Row($"SELECT {Cols} FROM forms f LEFT JOIN users u ON u.id=f.created_by WHERE f.id=@i AND f.clinic_id=@c", ("@i", id), ("@c", w.ClinicId));
        return r == null ? null : Map(r);
    }

    static IResult NoForm => Http.Err(404, "ფორმა ვერ მოიძებნა");
    static IResult Locked => Http.Err(409, "ხელმოწერილი ფორმა ჩაკეტილია — შესაცვლელად დააჭირეთ „ჩასწორებას“");
    static IResult InTrash => Http.Err(409, "ფორმა წაშლილია — ჯერ აღადგინეთ");
    static IResult NotApprover => Http.Err(403, "ფორმების დადასტურება მხოლოდ დამდასტურებელს შეუძლია");
    static IResult NotPending => Http.Err(409, "ფორმა დასტურს არ ელოდება");

    /// <summary>The caller approves forms in this clinic: an administrator's session, or a form_approvers row.</summary>
    static async Task<bool> Approver(Who w) =>
        w.Adm || await Pg.Scalar("SELECT 1 FROM form_approvers WHERE user_id=@u AND clinic_id=@c", ("@u", w.Uid), ("@c", w.ClinicId)) != null;

    static async Task<string> UserName(long uid) => (string?)await Pg.Scalar("SELECT full_name FROM users WHERE id=@u", ("@u", uid)) ?? "";

    /// <summary>A live form the caller may change; otherwise the error to answer.</summary>
    static async Task<(F? f, IResult? err)> Writable(long id, Who w, bool unsignedOnly)
    {
        var f = await Find(id, w);
        if (f == null) return (null, NoForm);
        if (f.DeletedAt != null) return (null, InTrash);
        if (unsignedOnly && f.Status == "signed") return (null, Locked);
        return (f, null);
    }

    static async Task Touch(long id, Who w, string set, params (string, object?)[] ps)
        => await Pg.Exec($"UPDATE forms SET {set}, updated=@now, updated_by=@by WHERE id=@i",
            ps.Append(("@now", Http.Now())).Append(("@by", w.Uid)).Append(("@i", id)).ToArray());

    static string Min(string? s) => s is { Length: >= 16 } ? s[..16] : s ?? "";

    // ───────────── what each form type holds (the keys DocForms.FromData reads) ─────────────
    static readonly string[] Vitals = ["bp", "pulse", "temp", "weight", "height", "resp"];
    static string[] Keys(string type) => type switch
    {
        "iv200_1a" => ["blood_group", "rh", "contact_phone", "workplace", "disability", "insurer", "policy_no", "allergy", "chronic", "infections", "surgeries", "transfusions"],
        "iv100" => ["complaints", "anamnesis", "objective", "bp", "pulse", "temp", "exams", "course", "treatment", "conclusion", "medications", "recommendation", "valid_for", "note"],
        "rx_sheet" => ["conclusion", "medications", "recommendation", "note"],
        "iv200_8" => ["procedure", "content"],
        "letter" => ["consult_date", "doc_ref", "email"],
        _ => ["case_type", .. Vitals, "complaints", "anamnesis", "objective", "course", "exams", type == "iv200_3" ? "diagnoses" : "conclusion",
              "comorbidity", "complication", "treatment", "medications", "recommendation", "outcome", "note"],
    };

    /// <summary>The AI filler is not rebuilt: its proposal is the patient's latest visit record by this doctor (plus the
    /// medcard and the phone for the patient card), limited to the form's own fields.</summary>
    static async Task<(Dictionary<string, string> fields, long? recordId)> Proposal(F f, Who w)
    {
        var all = new Dictionary<string, string>();
        var r = await Pg.Row("""
            SELECT id, complaints, anamnesis, objective, conclusion, recommendation, case_type, v_bp, v_pulse, v_temp, v_weight, v_height, v_resp,
                   disease_course, comorbidity, complication, treatment_done, exams_done, outcome, created_at
            FROM doc_records WHERE patient_uid=@p AND doctor_uid=@d AND deleted_at IS NULL ORDER BY created_at DESC, id DESC LIMIT 1
            """, ("@p", f.Uid), ("@d", w.Uid));
        long? recordId = null;
        if (r != null)
        {
            recordId = (long)r[0]!;
            string[] keys = ["", "complaints", "anamnesis", "objective", "conclusion", "recommendation", "case_type", .. Vitals,
                             "course", "comorbidity", "complication", "treatment", "exams", "outcome"];
            for (int i = 1; i < keys.Length; i++) all[keys[i]] = ((string?)r[i] ?? "").Trim();
            var dx = (await Pg.Rows("SELECT icd10_code, icd10_name FROM doc_record_dx WHERE record_id=@r ORDER BY is_primary DESC, id", ("@r", recordId)))
                     .Select(d => ((string)d[0]! + " " + (string)d[1]!).Trim()).ToList();
            all["diagnoses"] = string.Join("\n", dx);
            if (all["conclusion"] == "") all["conclusion"] = all["diagnoses"];
            all["medications"] = string.Join("\n", (await Pg.Rows("SELECT medication, dose, frequency, duration FROM doc_record_rx WHERE record_id=@r ORDER BY id", ("@r", recordId)))
                .Select(x => ((string)x[0]! + " " + (x[1] ?? "")).Trim() + string.Concat(new[] { x[2], x[3] }.Select(v => (string?)v).Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => ", " + v!.Trim()))));
            if (((string)r[19]!).Length >= 10) all["consult_date"] = $"{((string)r[19]!)[8..10]}.{((string)r[19]!)[5..7]}.{((string)r[19]!)[..4]}";
        }
        var mc = await Pg.Row("SELECT allergies, blood_group, rh FROM medcards WHERE user_id=@u", ("@u", f.Uid));
        if (mc != null) { all["allergy"] = (string)mc[0]!; all["blood_group"] = (string)mc[1]!; all["rh"] = (string)mc[2]!; }
        all["contact_phone"] = (string?)await Pg.Scalar("SELECT phone FROM persons WHERE user_id=@u ORDER BY clinic_id=@c DESC LIMIT 1", ("@u", f.Uid), ("@c", w.ClinicId)) ?? "";
        var fields = Keys(f.Type).Where(k => all.TryGetValue(k, out var v) && v.Trim() != "").ToDictionary(k => k, k => all[k].Trim());
        return (fields, recordId);
    }

    static async Task AiLog(long formId, string kind, long? recordId, long? resultId, object fields, Who w)
        => await Pg.Exec("INSERT INTO form_ai_requests (form_id, kind, record_id, result_id, fields, created, created_by) VALUES (@f, @k, @r, @x, @j::jsonb, @now, @by)",
            ("@f", formId), ("@k", kind), ("@r", recordId), ("@x", resultId), ("@j", JsonSerializer.Serialize(fields)), ("@now", Http.Now()), ("@by", w.Uid));

    /// <summary>A safe file name not yet used for the patient: "x.pdf", "x (2).pdf"…</summary>
    static async Task<string> FreeName(long uid, string raw)
    {
        var name = new string(Path.GetFileName(raw.Replace('\\', '/')).Where(c => !char.IsControl(c) && c is not ('/' or ':' or '*' or '?' or '"' or '<' or '>' or '|')).ToArray()).Trim();
        if (name is "" or "." or "..") name = "document.pdf";
        var used = (await Pg.Rows("SELECT file_name FROM patient_files WHERE user_id=@u UNION SELECT file_name FROM documents WHERE user_id=@u", ("@u", uid)))
                   .Select(r => (string?)r[0]).ToHashSet(StringComparer.OrdinalIgnoreCase);
        string stem = Path.GetFileNameWithoutExtension(name), ext = Path.GetExtension(name), pick = name;
        for (int n = 2; used.Contains(pick); n++) pick = $"{stem} ({n}){ext}";
        return pick;
    }

    /// <summary>A form made for a Form-100 task: the action goes into the task's history (form100_events, myday.sql).</summary>
    static async Task TaskEvent(long formId, string action, string note, Who w)
        => await Pg.Exec("INSERT INTO form100_events (request_id, action, at, by_uid, note) SELECT request_id, @a, @now, @by, @n FROM forms WHERE id=@f AND request_id > 0",
            ("@f", formId), ("@a", action), ("@now", Http.Now()), ("@by", w.Uid), ("@n", note));

    /// <summary>Queued for the patient; a Form-100 task records it (sent / emailed) and is sent.</summary>
    static async Task Outbox(long formId, string channel, string address, string? file, Who w)
    {
        await Pg.Exec("INSERT INTO form_outbox (form_id, channel, address, file_name, created, created_by) VALUES (@f, @ch, @a, @fn, @now, @by)",
            ("@f", formId), ("@ch", channel), ("@a", address), ("@fn", file), ("@now", Http.Now()), ("@by", w.Uid));
        await TaskEvent(formId, channel == "sms" ? "sent" : "emailed", address, w);
        await Pg.Exec("UPDATE form100_requests SET status='sent' WHERE id=(SELECT request_id FROM forms WHERE id=@f)", ("@f", formId));
    }

    static bool EmailOk(string e) => e.Contains('@') && e.Contains('.') && !e.Any(char.IsWhiteSpace);

    /// <summary>A medcard's fields (empty strings when the patient has none yet).</summary>
    static async Task<(string allergies, string blood, string rh, string? updated)> Medcard(long uid)
    {
        var r = await Pg.Row("SELECT allergies, blood_group, rh, updated FROM medcards WHERE user_id=@u", ("@u", uid));
        return r == null ? ("", "", "", null) : ((string)r[0]!, (string)r[1]!, (string)r[2]!, (string)r[3]!);
    }

    public static void Map(WebApplication app)
    {
        // ───────────── catalogue, lists ─────────────
        app.MapGet("/api/v1/doc/form-catalog", async () =>
        {
            var rows = await Pg.Rows("SELECT form_type, title, category FROM form_catalog ORDER BY sort, form_type");
            return Http.Ok(new { rows = rows.Select(r => new { formType = r[0], title = r[1], category = r[2] }) });
        });

        app.MapGet("/api/v1/doc/forms", async Task<IResult> (long? patient, HttpContext ctx) =>
        {
            if (patient is not > 0) return Http.Err(400, "პაციენტი არ არის მითითებული");
            var rows = (await Pg.Rows($"SELECT {Cols} FROM forms f LEFT JOIN users u ON u.id=f.created_by WHERE f.patient_uid=@p AND f.clinic_id=@c AND {Live} " +
                                      "ORDER BY f.created DESC, f.id DESC", ("@p", patient), ("@c", ctx.Who().ClinicId))).Select(Map);
            return Http.Ok(new { rows = rows.Select(f => new { id = f.Id, formType = f.Type, title = f.Title, category = f.Cat, status = f.Status,
                author = f.AuthorName, created = Min(f.Created), version = f.Version, ai = f.Ai, approval = f.Approval, requireApproval = f.Req }) });
        });

        app.MapGet("/api/v1/doc/my-forms", async Task<IResult> (HttpContext ctx) =>
        {
            var w = ctx.Who();
            var ours = (await Pg.Rows($"SELECT {Cols} FROM forms f LEFT JOIN users u ON u.id=f.created_by WHERE f.created_by=@u AND f.clinic_id=@c AND {Live} " +
                                      "ORDER BY f.created DESC, f.id DESC LIMIT 300", ("@u", w.Uid), ("@c", w.ClinicId))).Select(Map)
                .Select(f => new { id = f.Id, patientUid = f.Uid, patient = f.Patient, title = f.Title, formType = f.Type, category = f.Cat,
                                   status = f.Status, at = Min(f.Updated ?? f.Created), source = "", ai = f.Ai, version = f.Version });
            // eTicket's forms of this doctor's legacy visits: the form values grouped by visit and form
            var legacy = (await Pg.Rows("""
                SELECT DISTINCT ON (v.id, mf.id) v.patient_id, COALESCE(p.full_name, ''), COALESCE(mf.name, ''),
                       to_char(to_timestamp(v.start, 'DD/MM/YYYY HH24:MI'), 'YYYY-MM-DD HH24:MI')
                FROM visits v
                JOIN med_values mv ON mv.med_case_id=v.med_case_id AND mv.patient_id=v.patient_id
                JOIN med_items mi ON mi.id=mv.data_item_id JOIN med_files mf ON mf.id=mi.file_id
                LEFT JOIN persons p ON p.user_id=v.patient_id AND p.clinic_id=v.clinic_id
                WHERE v.doctor_id=@u AND v.clinic_id=@c
                """, ("@u", w.Uid), ("@c", w.ClinicId)))
                .Select(r => new { id = 0L, patientUid = (long)r[0]!, patient = (string)r[1]!, title = (string)r[2]!, formType = "", category = "eTicket",
                                   status = "signed", at = (string)r[3]!, source = "eticket", ai = false, version = 1 });
            return Http.Ok(new { rows = ours.Concat(legacy).OrderByDescending(r => r.at, StringComparer.Ordinal).Take(300) });
        });

        // ───────────── one form ─────────────
        app.MapGet("/api/v1/doc/forms/{id:long}", async Task<IResult> (long id, HttpContext ctx) =>
        {
            var w = ctx.Who();
            var f = await Find(id, w);
            if (f == null) return NoForm;
            return Http.Ok(new
            {
                id = f.Id, patientUid = f.Uid, patient = f.Patient, formType = f.Type, title = f.Title, category = f.Cat, data = f.Json,
                status = f.Status, version = f.Version, ai = f.Ai, requireApproval = f.Req, approval = f.Approval, approvalNote = f.Note,
                author = f.AuthorName, signedAt = f.SignedAt ?? "", updated = f.Updated ?? "", created = f.Created, sendEmail = f.SendEmail,
                requestId = f.RequestId, requestNote = f.RequestNote, deleted = f.DeletedAt != null,
                canApprove = f.Pending && f.DeletedAt == null && await Approver(w),
            });
        });

        app.MapPost("/api/v1/doc/forms", async Task<IResult> (NewReq q, HttpContext ctx) =>
        {
            var w = ctx.Who();
            if (!await Pg.PatientExists(q.patientUid)) return Http.Err(404, "პაციენტი ვერ მოიძებნა");
            var cat = await Pg.Row("SELECT title, category FROM form_catalog WHERE form_type=@t", ("@t", q.formType ?? ""));
            if (cat == null) return Http.Err(400, "უცნობი ფორმის ტიპი: " + q.formType);
            if (q.data is { } d && d.ValueKind is not (JsonValueKind.Object or JsonValueKind.Null or JsonValueKind.Undefined))
                return Http.Err(400, "ფორმის მონაცემები ობიექტი უნდა იყოს");
            if (q.formType == "iv200_1a"   // the patient card: one per patient
                && await Pg.Scalar($"SELECT f.id FROM forms f WHERE f.patient_uid=@p AND f.clinic_id=@c AND f.form_type='iv200_1a' AND {Live} ORDER BY f.id LIMIT 1",
                    ("@p", q.patientUid), ("@c", w.ClinicId)) is long card)
                return Http.Ok(new { ok = true, id = card, existing = true });
            var id = await Pg.Scalar("""
                INSERT INTO forms (clinic_id, patient_uid, form_type, title, category, data, created_by, created, updated, updated_by)
                VALUES (@c, @p, @t, @ti, @ca, @d::jsonb, @by, @now, @now, @by) RETURNING id
                """, ("@c", w.ClinicId), ("@p", q.patientUid), ("@t", q.formType), ("@ti", string.IsNullOrWhiteSpace(q.title) ? cat[0] : q.title.Trim()),
                ("@ca", string.IsNullOrWhiteSpace(q.category) ? cat[1] : q.category.Trim()),
                ("@d", q.data is { ValueKind: JsonValueKind.Object } o ? o.GetRawText() : "{}"), ("@by", w.Uid), ("@now", Http.Now()));
            return Http.Ok(new { ok = true, id, existing = false });
        });

        app.MapPut("/api/v1/doc/forms/{id:long}", async Task<IResult> (long id, PutReq q, HttpContext ctx) =>
        {
            var w = ctx.Who();
            if (q.data is not { ValueKind: JsonValueKind.Object } d) return Http.Err(400, "ფორმის მონაცემები ობიექტი უნდა იყოს");
            var (f, err) = await Writable(id, w, unsignedOnly: true);
            if (err != null) return err;
            await Touch(id, w, "data=@d::jsonb", ("@d", d.GetRawText()));
            return Http.Ok(new { ok = true, version = f!.Version });
        });

        app.MapPost("/api/v1/doc/forms/{id:long}/sign", async Task<IResult> (long id, HttpContext ctx) =>
        {
            var w = ctx.Who();
            var (f, err) = await Writable(id, w, unsignedOnly: true);
            if (err != null) return err;
            if (!f!.Json.EnumerateObject().Any(p => p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString()!.Trim() != "" : p.Value.ValueKind is not (JsonValueKind.Null or JsonValueKind.False)))
                return Http.Err(400, "ცარიელ ფორმას ხელს ვერ მოაწერთ");
            var now = Http.Now();
            await Touch(id, w, "status='signed', signed_at=@s, signed_by=@by", ("@s", now));
            return Http.Ok(new { ok = true, signedAt = now, version = f.Version });
        });

        // a signed form goes back to draft as the next version; the signed one is kept in form_versions
        app.MapPost("/api/v1/doc/forms/{id:long}/revise", async Task<IResult> (long id, HttpContext ctx) =>
        {
            var w = ctx.Who();
            var (f, err) = await Writable(id, w, unsignedOnly: false);
            if (err != null) return err;
            if (f!.Status != "signed") return Http.Err(409, "ფორმა ჯერ ხელმოწერილი არ არის — ჩასწორება არ სჭირდება");
            await Pg.Exec("""
                INSERT INTO form_versions (form_id, version, data, status, signed_at, signed_by, saved_at, saved_by)
                SELECT id, version, data, status, signed_at, signed_by, @now, @by FROM forms WHERE id=@i
                """, ("@i", id), ("@now", Http.Now()), ("@by", w.Uid));
            // an approved version stays approved in the history; the new one needs its own request
            await Touch(id, w, "version=version+1, status='draft', signed_at=NULL, signed_by=NULL" +
                               (f.Approval == "approved" ? ", require_approval=false, approval='', approval_note=''" : ""));
            return Http.Ok(new { ok = true, id, version = f.Version + 1 });
        });

        app.MapGet("/api/v1/doc/forms/{id:long}/versions/{n:int}", async Task<IResult> (long id, int n, HttpContext ctx) =>
        {
            var f = await Find(id, ctx.Who());
            if (f == null) return NoForm;
            if (n == f.Version)
                return Http.Ok(new { id, version = n, data = f.Json, status = f.Status, signedAt = f.SignedAt ?? "", at = f.Updated ?? f.Created,
                                     author = f.AuthorName, by = f.AuthorName });
            var v = await Pg.Row("""
                SELECT v.data::text, v.status, COALESCE(v.signed_at, ''), v.saved_at, COALESCE(s.full_name, '')
                FROM form_versions v LEFT JOIN users s ON s.id=v.signed_by WHERE v.form_id=@i AND v.version=@n
                """, ("@i", id), ("@n", n));
            if (v == null) return Http.Err(404, $"ვერსია {n} ვერ მოიძებნა");
            return Http.Ok(new { id, version = n, data = JsonDocument.Parse((string)v[0]!).RootElement, status = v[1], signedAt = v[2],
                                 at = v[3], author = f.AuthorName, by = v[4] });
        });

        // ───────────── AI (not rebuilt) ─────────────
        app.MapPost("/api/v1/doc/forms/{id:long}/ai-fill", async Task<IResult> (long id, HttpContext ctx) =>
        {
            var w = ctx.Who();
            var (f, err) = await Writable(id, w, unsignedOnly: true);
            if (err != null) return err;
            var (fields, recordId) = await Proposal(f!, w);
            await AiLog(id, "fill", recordId, null, fields, w);
            return Http.Ok(new { ok = true, fields, ai = fields.Count > 0, recordId = recordId ?? 0 });
        });

        // the AI copy: a new form (ai=true) with the original's text tidied and its empty fields filled from the proposal
        app.MapPost("/api/v1/doc/forms/{id:long}/ai-copy", async Task<IResult> (long id, HttpContext ctx) =>
        {
            var w = ctx.Who();
            var (f, err) = await Writable(id, w, unsignedOnly: false);
            if (err != null) return err;
            var (prop, recordId) = await Proposal(f!, w);
            var data = new Dictionary<string, object?>();
            foreach (var p in f!.Json.EnumerateObject())
                data[p.Name] = p.Value.ValueKind == JsonValueKind.String
                    ? (object?)string.Join("\n", p.Value.GetString()!.Replace("\r", "").Split('\n').Select(l => string.Join(" ", l.Split(' ', StringSplitOptions.RemoveEmptyEntries)))).Trim()
                    : p.Value;
            foreach (var (k, v) in prop)
                if (!data.TryGetValue(k, out var old) || old is string { Length: 0 } || old is JsonElement { ValueKind: JsonValueKind.Null }) data[k] = v;
            var now = Http.Now();
            var copy = (long)(await Pg.Scalar("""
                INSERT INTO forms (clinic_id, patient_uid, form_type, title, category, data, ai, created_by, created, updated, updated_by, copied_from)
                SELECT clinic_id, patient_uid, form_type, title, category, @d::jsonb, true, @by, @now, @now, @by, id FROM forms WHERE id=@i RETURNING id
                """, ("@i", id), ("@d", JsonSerializer.Serialize(data)), ("@by", w.Uid), ("@now", now)))!;
            await AiLog(id, "copy", recordId, copy, data, w);
            return Http.Ok(new { ok = true, id = copy, data, ai = true });
        });

        // ───────────── trash ─────────────
        app.MapDelete("/api/v1/doc/forms/{id:long}", async Task<IResult> (long id, HttpContext ctx) =>
        {
            var w = ctx.Who();
            var reason = Uri.UnescapeDataString(ctx.Request.Headers["X-Reason"].ToString()).Trim();
            if (reason == "") return Http.Err(400, "მიუთითეთ წაშლის მიზეზი");
            var f = await Find(id, w);
            if (f == null) return NoForm;
            if (f.DeletedAt != null) return Http.Err(409, "ფორმა უკვე წაშლილია");
            if (f.Author != w.Uid && !await Approver(w)) return Http.Err(403, "ფორმის წაშლა მხოლოდ მის ავტორს შეუძლია");
            await Pg.Exec("INSERT INTO form_deletions (form_id, reason, deleted_at, deleted_by) VALUES (@i, @r, @now, @by)",
                ("@i", id), ("@r", reason), ("@now", Http.Now()), ("@by", w.Uid));
            return Http.Ok();
        });

        app.MapPost("/api/v1/doc/forms/{id:long}/restore", async Task<IResult> (long id, HttpContext ctx) =>
        {
            var w = ctx.Who();
            var f = await Find(id, w);
            if (f == null) return NoForm;
            if (f.DeletedAt == null) return Http.Err(409, "ფორმა წაშლილი არ არის");
            if (f.Author != w.Uid && !await Approver(w)) return Http.Err(403, "ფორმის აღდგენა მხოლოდ მის ავტორს შეუძლია");
            await Pg.Exec("UPDATE form_deletions SET restored_at=@now, restored_by=@by WHERE form_id=@i AND restored_at IS NULL",
                ("@i", id), ("@now", Http.Now()), ("@by", w.Uid));
            return Http.Ok();
        });

        // the caller's own deleted forms; an approver sees the clinic's
        app.MapGet("/api/v1/doc/forms/deleted", async Task<IResult> (HttpContext ctx) =>
        {
            var w = ctx.Who();
            bool qm = await Approver(w);
            var rows = await Pg.Rows($"""
                SELECT f.id, f.patient_uid, {PatientName}, f.title, f.form_type, COALESCE(u.full_name, ''), f.version, x.deleted_at,
                       COALESCE(d.full_name, ''), f.category, x.reason
                FROM form_deletions x JOIN forms f ON f.id=x.form_id
                LEFT JOIN users u ON u.id=f.created_by LEFT JOIN users d ON d.id=x.deleted_by
                WHERE x.restored_at IS NULL AND f.clinic_id=@c AND (@qm OR f.created_by=@u)
                ORDER BY x.deleted_at DESC, x.id DESC LIMIT 300
                """, ("@c", w.ClinicId), ("@qm", qm), ("@u", w.Uid));
            return Http.Ok(new { qm, rows = rows.Select(r => new { id = r[0], patientUid = r[1], patient = r[2], title = r[3], formType = r[4], author = r[5],
                                                                   version = r[6], deletedAt = r[7], deletedBy = r[8], category = r[9], reason = r[10] }) });
        });

        // ───────────── approval ─────────────
        // an approver's queue: the clinic's forms waiting for approval; anyone else's: their own forms sent for approval or returned
        app.MapGet("/api/v1/doc/forms/approvals", async Task<IResult> (HttpContext ctx) =>
        {
            var w = ctx.Who();
            bool qm = await Approver(w);
            var rows = (await Pg.Rows($"""
                SELECT {Cols} FROM forms f LEFT JOIN users u ON u.id=f.created_by
                WHERE f.clinic_id=@c AND f.require_approval AND {Live}
                  AND (@qm AND f.approval='pending' OR NOT @qm AND f.created_by=@u AND f.approval IN ('pending', 'rejected'))
                ORDER BY COALESCE(f.updated, f.created), f.id LIMIT 300
                """, ("@c", w.ClinicId), ("@qm", qm), ("@u", w.Uid))).Select(Map);
            return Http.Ok(new { qm, rows = rows.Select(f => new { id = f.Id, patientUid = f.Uid, patient = f.Patient, title = f.Title, formType = f.Type,
                author = f.AuthorName, updated = Min(f.Updated ?? f.Created), sendEmail = f.SendEmail, version = f.Version, status = f.Status,
                approval = f.Approval, approvalNote = f.Note, requestId = f.RequestId, requestNote = f.RequestNote, category = f.Cat }) });
        });

        app.MapPost("/api/v1/doc/forms/{id:long}/approval", async Task<IResult> (long id, ApprovalReq q, HttpContext ctx) =>
        {
            var w = ctx.Who();
            var (f, err) = await Writable(id, w, unsignedOnly: false);
            if (err != null) return err;
            if (f!.Approval == "approved") return Http.Err(409, "ფორმა უკვე დადასტურებულია");
            await Touch(id, w, q.requireApproval ? "require_approval=true, approval='pending', approval_note=''" : "require_approval=false, approval=''");
            await TaskEvent(id, q.requireApproval ? "ready" : "unready", "", w);
            return Http.Ok(new { ok = true, requireApproval = q.requireApproval, approval = q.requireApproval ? "pending" : "" });
        });

        app.MapPost("/api/v1/doc/forms/{id:long}/reject", async Task<IResult> (long id, NoteReq q, HttpContext ctx) =>
        {
            var w = ctx.Who();
            var note = q.note?.Trim() ?? "";
            if (note == "") return Http.Err(400, "დაბრუნებისთვის შენიშვნა აუცილებელია");
            var (f, err) = await Writable(id, w, unsignedOnly: false);
            if (err != null) return err;
            if (!await Approver(w)) return NotApprover;
            if (!f!.Pending) return NotPending;
            await Touch(id, w, "approval='rejected', approval_note=@n", ("@n", note));
            await TaskEvent(id, "returned", note, w);
            return Http.Ok();
        });

        app.MapPost("/api/v1/doc/forms/{id:long}/approve-prepare", async Task<IResult> (long id, HttpContext ctx) =>
        {
            var w = ctx.Who();
            var (f, err) = await Writable(id, w, unsignedOnly: false);
            if (err != null) return err;
            if (!await Approver(w)) return NotApprover;
            if (!f!.Pending) return NotPending;
            var now = DateTime.Now;
            await Pg.Exec("UPDATE forms SET approve_prepared_at=@now WHERE id=@i", ("@now", Http.Now()), ("@i", id));
            var safe = new string($"ფორმა №{f.Id} — {f.Patient} {now:yyyy-MM-dd}".Select(c => Path.GetInvalidFileNameChars().Contains(c) || c is '/' or ':' ? ' ' : c).ToArray()).Trim();
            return Http.Ok(new { ok = true, data = f.Json, headDoctor = await UserName(w.Uid), issuedAt = now.ToString("dd.MM.yyyy HH:mm"),
                                 docRef = f.RequestId > 0 ? $"ფორმა-100 · დავალება №{f.RequestId}" : $"ფორმა №{f.Id} · v{f.Version}", fileName = safe + ".pdf" });
        });

        // the approved PDF is kept as a patient file (and documents row); a form waiting to be e-mailed goes to the outbox
        app.MapPost("/api/v1/doc/forms/{id:long}/approve", async Task<IResult> (long id, HttpContext ctx) =>
        {
            var w = ctx.Who();
            var (f, err) = await Writable(id, w, unsignedOnly: false);
            if (err != null) return err;
            if (!await Approver(w)) return NotApprover;
            if (!f!.Pending) return NotPending;
            IFormFile? file;
            try { file = (await Http.Form(ctx.Request))?.Files["file"]; }
            catch (InvalidDataException) { file = null; }                 // an empty multipart body
            var pdf = await Http.ReadAll(file);
            if (pdf == null || pdf.Length < 5 || !pdf.AsSpan(0, 5).SequenceEqual("%PDF-"u8)) return Http.Err(400, "დადასტურებას ფორმის PDF სჭირდება");
            var name = await FreeName(f.Uid, file!.FileName is { Length: > 0 } fn ? fn : "document.pdf");
            var now = Http.Now();
            await Pg.Exec("""
                WITH p AS (INSERT INTO patient_files (user_id, clinic_id, file_name, title, bytes, created, uploaded_by)
                           VALUES (@u, @c, @n, @t, @b, @now, @by)),
                     d AS (INSERT INTO documents (id, user_id, clinic_id, created, category, doc_type, file_name, file_path, form_type, doc_id)
                           SELECT i, @u, @c, @now, @cat, '', @n, @path, '', i FROM nextval(pg_get_serial_sequence('documents', 'id')) i)
                INSERT INTO document_titles (clinic_id, user_id, file_name, title) VALUES (@c, @u, @n, @t)
                ON CONFLICT (clinic_id, user_id, file_name) DO UPDATE SET title=EXCLUDED.title
                """, ("@u", f.Uid), ("@c", w.ClinicId), ("@n", name), ("@t", f.Title), ("@b", pdf), ("@now", now), ("@by", w.Uid),
                ("@cat", f.Cat == "" ? "ფორმა" : f.Cat), ("@path", $"patients/{f.Uid}/{name}"));
            await Pg.Exec("""
                UPDATE forms SET approval='approved', approval_note='', approved_at=@now, approved_by=@by, approval_file=@n,
                       status='signed', signed_at=COALESCE(signed_at, @now), signed_by=COALESCE(signed_by, created_by) WHERE id=@i
                """, ("@now", now), ("@by", w.Uid), ("@n", name), ("@i", id));
            await TaskEvent(id, "approved", "", w);
            if (f.SendEmail != "") await Outbox(id, "email", f.SendEmail, name, w);
            return Http.Ok(new { ok = true, fileName = name, sentTo = f.SendEmail != "" ? "გაიგზავნება: " + f.SendEmail : "" });
        });

        // ───────────── sending to the patient (to the outbox) ─────────────
        app.MapPost("/api/v1/doc/forms/{id:long}/send-email", async Task<IResult> (long id, EmailReq q, HttpContext ctx) =>
        {
            var w = ctx.Who();
            var email = q.email?.Trim() ?? "";
            if (email != "" && !EmailOk(email)) return Http.Err(400, "ელფოსტის მისამართი არასწორია");
            var (_, err) = await Writable(id, w, unsignedOnly: false);
            if (err != null) return err;
            await Touch(id, w, "send_email=@e", ("@e", email));
            return Http.Ok(new { ok = true, sendEmail = email });
        });

        app.MapPost("/api/v1/doc/forms/{id:long}/send", async Task<IResult> (long id, SendReq q, HttpContext ctx) =>
        {
            var w = ctx.Who();
            string phone = q.phone?.Trim() ?? "", email = q.email?.Trim() ?? "";
            if (!q.sms && !q.mail) return Http.Err(400, "აირჩიეთ SMS ან ელფოსტა");
            if (q.sms && phone.Count(char.IsDigit) < 9) return Http.Err(400, "ტელეფონის ნომერი არასწორია");
            if (q.mail && !EmailOk(email)) return Http.Err(400, "ელფოსტის მისამართი არასწორია");
            var (f, err) = await Writable(id, w, unsignedOnly: false);
            if (err != null) return err;
            if (f!.Req && f.Approval != "approved") return Http.Err(409, "ფორმა დასტურს ელოდება — გაიგზავნება დადასტურების შემდეგ");
            var file = (string?)await Pg.Scalar("SELECT approval_file FROM forms WHERE id=@i", ("@i", id));
            var sent = new List<string>();
            if (q.sms)
            {
                await Outbox(id, "sms", phone, file, w);
                await Pg.Exec("INSERT INTO sms_outbox (phone, text) VALUES (@p, @t)", ("@p", phone), ("@t", $"ვალმერექსი — თქვენი დოკუმენტი: {f.Title}. ფორმა №{f.Id}"));
                sent.Add("SMS " + phone);
            }
            if (q.mail) { await Outbox(id, "email", email, file, w); sent.Add(email); }
            return Http.Ok(new { ok = true, sentTo = string.Join(", ", sent) });
        });

        // ───────────── signatures ─────────────
        app.MapGet("/api/v1/doc/forms/{id:long}/doctor-signature", async Task<IResult> (long id, HttpContext ctx) =>
        {
            var f = await Find(id, ctx.Who());
            if (f == null) return NoForm;
            return Http.Bytes(await Pg.Scalar("SELECT bytes FROM doctor_signatures WHERE user_id=@u", ("@u", f.SignedBy ?? f.Author)), "signature.png");
        });

        app.MapGet("/api/v1/doc/my-signature", async Task<IResult> (HttpContext ctx) =>
            Http.Bytes(await Pg.Scalar("SELECT bytes FROM doctor_signatures WHERE user_id=@u", ("@u", ctx.Who().Uid)), "signature.png"));

        // ───────────── the patient's shared medical card ─────────────
        app.MapGet("/api/v1/patients/{uid:long}/medcard", async Task<IResult> (long uid) =>
        {
            if (!await Pg.PatientExists(uid)) return Http.Err(404, "პაციენტი ვერ მოიძებნა");
            var (a, b, rh, upd) = await Medcard(uid);
            return Http.Ok(new { allergies = a, blood_group = b, rh, updated = upd ?? "" });
        });
    }
}
