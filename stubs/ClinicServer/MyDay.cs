// Stand-in for the clinic's server (the real one can't be had), written from the client's calls: the doctor's day list,
// the waiting-room queue, the "I'm free" flag and the Form-100 tasks (src/brariNia/DocApi.cs; callers
// DocMainWindow/MyDay.cs, DayClose.cs, MyDayPage.cs, MyDayLoad.cs, SchedulePage.cs).
// The waiting-room screen and SMS are not rebuilt: a call is kept in display_calls, an SMS in sms_outbox.
using System.Globalization;

namespace ClinicServer;

static class MyDay
{
    record CallReq(long? ticketId, long? visitId, long? appointmentId);
    record TicketReq(long? ticketId);
    record FreeReq(bool? available);

    const string F100Type = "iv100", F100Title = "ფორმა № IV-100/ა — ჯანმრთელობის მდგომარეობის შესახებ ცნობა", F100Cat = "ცნობა";
    static IResult NoTicket => Http.Err(404, "რიგის ბილეთი ვერ მოიძებნა");
    static IResult NoTask => Http.Err(404, "დავალება ვერ მოიძებნა");
    const string LiveForm = "NOT EXISTS (SELECT 1 FROM form_deletions x WHERE x.form_id=f.id AND x.restored_at IS NULL)";
    static long L(object? v) => v == null ? 0 : Convert.ToInt64(v);
    static string S(object? v) => v as string ?? "";

    /// <summary>The day list: the doctor's appointments (not cancelled or moved) and legacy visits of one date.
    /// Arrival: booked; arrived → the ticket's state (no ticket yet = waiting); done/completed, or a finished ticket → done;
    /// no_show. A legacy visit is done unless it has a live ticket. recordId: the doctor's not deleted record of the row.</summary>
    static async Task<IResult> Day(string? date, HttpContext ctx)
    {
        if (!DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
            return Http.Err(400, "თარიღი უნდა იყოს yyyy-MM-dd");
        var w = ctx.Who();
        var rows = await Pg.Rows("""
            SELECT 'appt', a.id, substr(a.start_ts, 12, 5), COALESCE(a.patient_id, 0), COALESCE(p.full_name, a.lead_name, ''), COALESCE(p.pid, ''),
                   COALESCE(a.visit_type, ''), COALESCE(ds.room, ''),
                   CASE WHEN a.status IN ('done', 'completed') OR t.status = 'done' THEN 'done'
                        WHEN a.status = 'no_show' THEN 'no_show'
                        WHEN a.status = 'arrived' THEN COALESCE(t.status, 'waiting')
                        ELSE 'booked' END,
                   COALESCE(t.id, 0), COALESCE(t.number, ''), COALESCE(r.id, 0), COALESCE(r.status, '')
            FROM appointments a
            LEFT JOIN persons p ON p.user_id = a.patient_id AND p.clinic_id = a.clinic_id
            LEFT JOIN doctor_status ds ON ds.doctor_uid = a.doctor_id
            LEFT JOIN LATERAL (SELECT id, number, status FROM tickets WHERE appointment_id = a.id ORDER BY id DESC LIMIT 1) t ON true
            LEFT JOIN LATERAL (SELECT id, status FROM doc_records WHERE doctor_uid = @d AND appointment_id = a.id AND deleted_at IS NULL
                               ORDER BY id DESC LIMIT 1) r ON true
            WHERE a.doctor_id = @d AND a.clinic_id = @c AND substr(a.start_ts, 1, 10) = @iso AND a.status NOT IN ('canceled', 'rescheduled')
            UNION ALL
            SELECT 'visit', v.id, substr(v.start, 12, 5), COALESCE(v.patient_id, 0), COALESCE(p.full_name, ''), COALESCE(p.pid, ''),
                   COALESCE(v.service, ''), COALESCE(ds.room, ''),
                   CASE WHEN t.status IN ('waiting', 'called', 'skipped') THEN t.status ELSE 'done' END,
                   COALESCE(t.id, 0), COALESCE(t.number, ''), COALESCE(r.id, 0), COALESCE(r.status, '')
            FROM visits v
            LEFT JOIN persons p ON p.user_id = v.patient_id AND p.clinic_id = v.clinic_id
            LEFT JOIN doctor_status ds ON ds.doctor_uid = v.doctor_id
            LEFT JOIN LATERAL (SELECT id, number, status FROM tickets WHERE visit_id = v.id ORDER BY id DESC LIMIT 1) t ON true
            LEFT JOIN LATERAL (SELECT id, status FROM doc_records WHERE doctor_uid = @d AND deleted_at IS NULL
                                 AND (visit_id = v.id OR appointment_id = v.id + 900000000) ORDER BY id DESC LIMIT 1) r ON true
            WHERE v.doctor_id = @d AND v.clinic_id = @c AND v.start LIKE @dmy
            ORDER BY 3, 1, 2
            """, ("@d", w.Uid), ("@c", w.ClinicId), ("@iso", day.ToString("yyyy-MM-dd")), ("@dmy", day.ToString("dd/MM/yyyy") + "%"));
        return Http.Ok(new
        {
            doctorUid = w.Uid,
            items = rows.Select(r => new
            {
                kind = r[0], id = r[1], time = r[2], patientUid = r[3], patient = r[4], pid = r[5], visitType = r[6], room = r[7],
                arrival = r[8], ticketId = r[9], ticketNo = r[10], recordId = r[11], recordStatus = r[12],
            }),
        });
    }

    /// <summary>The doctor's ticket: (id, number, status, patient uid) or an error (404 unknown, 403 another doctor's).</summary>
    static async Task<(object?[]? t, IResult? err)> Ticket(long id, Who w)
    {
        var t = await Pg.Row("SELECT id, number, status, patient_uid, doctor_uid FROM tickets WHERE id=@i AND clinic_id=@c", ("@i", id), ("@c", w.ClinicId));
        if (t == null) return (null, NoTicket);
        if (L(t[4]) != w.Uid) return (null, Http.Err(403, "ეს ბილეთი სხვა ექიმის რიგშია"));
        return (t, null);
    }

    static IResult WrongState(string status) => Http.Err(409, status switch
    {
        "waiting" => "პაციენტი ჯერ არ არის გამოძახებული",
        "called" => "პაციენტი უკვე გამოძახებულია",
        "skipped" => "პაციენტი გამოტოვებულია — ჯერ რიგში დააბრუნეთ",
        _ => "ვიზიტი დასრულებულია",
    });

    /// <summary>The ticket is called: its state, the call count and what the waiting-room screen shows (display_calls).</summary>
    static async Task<IResult> Call(long ticketId, Who w)
    {
        var r = await Pg.Row("""
            WITH t AS (UPDATE tickets SET status='called', calls=calls+1, called_at=@now WHERE id=@i RETURNING id, number, patient_uid, doctor_uid, clinic_id)
            INSERT INTO display_calls (clinic_id, ticket_id, doctor_uid, ticket_no, patient, doctor, room, called_at)
            SELECT t.clinic_id, t.id, t.doctor_uid, t.number, COALESCE(p.full_name, ''), COALESCE(u.full_name, ''), COALESCE(ds.room, ''), @now
            FROM t LEFT JOIN persons p ON p.user_id=t.patient_uid AND p.clinic_id=t.clinic_id
                   LEFT JOIN users u ON u.id=t.doctor_uid LEFT JOIN doctor_status ds ON ds.doctor_uid=t.doctor_uid
            RETURNING ticket_id, ticket_no, room
            """, ("@i", ticketId), ("@now", Http.Now()));
        Http.Log.LogInformation("waiting-room screen: ticket {No} → room {Room} (doctor {Doctor})", r?[1], r?[2], w.Uid);
        return Http.Ok(new { ok = true, ticketId = r?[0], ticketNo = r?[1] });
    }

    /// <summary>POST queue/call: a waiting ticket, or (no ticket) the arrived appointment's / the visit's ticket, created when missing.</summary>
    static async Task<IResult> QueueCall(CallReq q, HttpContext ctx)
    {
        var w = ctx.Who();
        long id = q.ticketId ?? 0, appt = q.appointmentId ?? 0, visit = q.visitId ?? 0;
        if (id <= 0)
        {
            if (appt <= 0 && visit <= 0) return Http.Err(400, "მიუთითეთ ბილეთი, ჯავშანი ან ვიზიტი");
            var src = appt > 0
                ? await Pg.Row("SELECT patient_id, status, doctor_id FROM appointments WHERE id=@i AND clinic_id=@c", ("@i", appt), ("@c", w.ClinicId))
                : await Pg.Row("SELECT patient_id, 'arrived', doctor_id FROM visits WHERE id=@i AND clinic_id=@c", ("@i", visit), ("@c", w.ClinicId));
            if (src == null || L(src[2]) != w.Uid) return Http.Err(404, appt > 0 ? "ჯავშანი ვერ მოიძებნა" : "ვიზიტი ვერ მოიძებნა");
            if (S(src[1]) != "arrived") return Http.Err(409, "პაციენტი არ არის მოსული — გამოძახება შეუძლებელია");
            var existing = await Pg.Scalar($"SELECT id FROM tickets WHERE {(appt > 0 ? "appointment_id" : "visit_id")}=@i ORDER BY id DESC LIMIT 1",
                ("@i", appt > 0 ? appt : visit));
            id = existing != null ? L(existing) : L(await Pg.Scalar("""
                INSERT INTO tickets (clinic_id, appointment_id, visit_id, patient_uid, doctor_uid, number, status)
                SELECT @c, @a::bigint, @v::bigint, @p::bigint, @d, 'A' || lpad((count(*) + 1)::text, 3, '0'), 'waiting'
                FROM tickets WHERE clinic_id=@c AND created::date = CURRENT_DATE
                RETURNING id
                """, ("@c", w.ClinicId), ("@a", appt > 0 ? appt : (object?)null), ("@v", visit > 0 ? visit : (object?)null), ("@p", src[0]), ("@d", w.Uid)));
        }
        var (t, err) = await Ticket(id, w);
        if (err != null) return err;
        return S(t![2]) == "waiting" ? await Call(id, w) : WrongState(S(t[2]));
    }

    /// <summary>A ticket action allowed only in the given states: recall (called → called again), skip, return.</summary>
    static async Task<IResult> Move(TicketReq q, HttpContext ctx, string[] from, string? to)
    {
        var w = ctx.Who();
        var (t, err) = await Ticket(q.ticketId ?? 0, w);
        if (err != null) return err;
        if (!from.Contains(S(t![2]))) return WrongState(S(t[2]));
        if (to == null) return await Call(L(t[0]), w);
        await Pg.Exec("UPDATE tickets SET status=@s WHERE id=@i", ("@s", to), ("@i", t[0]));
        return Http.Ok(new { ok = true, ticketId = t[0], status = to });
    }

    public static void Map(WebApplication app)
    {
        app.MapGet("/api/v1/doc/my-day", Day);

        // ───────────── the queue ─────────────
        app.MapPost("/api/v1/doc/queue/call", QueueCall);
        app.MapPost("/api/v1/doc/queue/recall", (TicketReq q, HttpContext ctx) => Move(q, ctx, ["called"], null));
        app.MapPost("/api/v1/doc/queue/skip", (TicketReq q, HttpContext ctx) => Move(q, ctx, ["waiting", "called"], "skipped"));
        app.MapPost("/api/v1/doc/queue/return", (TicketReq q, HttpContext ctx) => Move(q, ctx, ["skipped"], "waiting"));
        app.MapPost("/api/v1/doc/queue/resend-sms", async (TicketReq q, HttpContext ctx) =>
        {
            var w = ctx.Who();
            var (t, err) = await Ticket(q.ticketId ?? 0, w);
            if (err != null) return err;
            if (S(t![2]) is not ("waiting" or "called")) return WrongState(S(t[2]));
            var r = await Pg.Row("""
                SELECT COALESCE(p.phone, ''), COALESCE(u.full_name, ''), COALESCE(ds.room, '')
                FROM users u LEFT JOIN persons p ON p.user_id=@p AND p.clinic_id=@c LEFT JOIN doctor_status ds ON ds.doctor_uid=u.id
                WHERE u.id=@d
                """, ("@p", t[3]), ("@c", w.ClinicId), ("@d", w.Uid));
            string phone = S(r?[0]);
            if (phone == "") return Http.Err(409, "პაციენტს ტელეფონის ნომერი არ აქვს");
            string text = $"ვალმერექსი — თქვენი რიგის ნომერია {t[1]}. ექიმი: {r![1]}" + (S(r[2]) != "" ? $", კაბინეტი {r[2]}." : ".");
            await Pg.Exec("INSERT INTO sms_outbox (phone, text) VALUES (@p, @t)", ("@p", phone), ("@t", text));
            Http.Log.LogWarning("SMS to {Phone}: {Text}", phone, text);
            return Http.Ok(new { ok = true, sent = true });
        });

        // ───────────── "I'm free" (shown while reception is calling) ─────────────
        app.MapGet("/api/v1/doc/me/status", async Task<IResult> (HttpContext ctx) =>
        {
            var w = ctx.Who();
            var r = await Pg.Row("""
                SELECT EXISTS (SELECT 1 FROM reception_calls WHERE doctor_uid=@d AND clinic_id=@c AND answered_at IS NULL),
                       COALESCE((SELECT free FROM doctor_status WHERE doctor_uid=@d), false)
                """, ("@d", w.Uid), ("@c", w.ClinicId));
            return Http.Ok(new { receptionCalled = r![0], free = r[1] });
        });

        app.MapPost("/api/v1/doc/free", async (FreeReq q, HttpContext ctx) =>
        {
            if (q.available == null) return Http.Err(400, "available უნდა იყოს true ან false");
            await Pg.Exec("INSERT INTO doctor_status (doctor_uid, free, free_changed) VALUES (@d, @f, @now) " +
                          "ON CONFLICT (doctor_uid) DO UPDATE SET free=EXCLUDED.free, free_changed=EXCLUDED.free_changed",
                ("@d", ctx.Who().Uid), ("@f", q.available.Value), ("@now", Http.Now()));
            return Http.Ok(new { ok = true, free = q.available.Value });
        });

        // ───────────── Form-100 tasks ─────────────
        app.MapGet("/api/v1/form100/mine", async (HttpContext ctx) =>
        {
            var w = ctx.Who();
            var rows = await Pg.Rows($"""
                SELECT q.id, q.patient_uid, COALESCE(p.full_name, ''), q.note, q.created_at,
                       CASE WHEN f.approval = 'approved' THEN 'approved' WHEN f.require_approval AND f.approval = 'pending' THEN 'ready' ELSE q.status END,
                       COALESCE(f.approval, ''), COALESCE(f.approval_note, ''), COALESCE(f.id, 0),
                       (SELECT count(*) FROM form100_files x WHERE x.request_id=q.id)
                FROM form100_requests q
                LEFT JOIN persons p ON p.user_id=q.patient_uid AND p.clinic_id=q.clinic_id
                LEFT JOIN forms f ON f.id=q.form_id AND {LiveForm}
                WHERE q.doctor_uid=@d AND q.clinic_id=@c
                ORDER BY q.created_at DESC, q.id DESC
                """, ("@d", w.Uid), ("@c", w.ClinicId));
            return Results.Json(rows.Select(r => new
            {
                id = r[0], patient_uid = r[1], patient = r[2], note = r[3], created_at = r[4], status = r[5], form_approval = r[6],
                return_note = r[7], form_id = r[8], files = r[9],
            }));
        });

        // the task's certificate: its form (not in the trash), or a new IV-100 form of the patient in the Forms area's table
        app.MapPost("/api/v1/form100/{id:long}/form", async (long id, HttpContext ctx) =>
        {
            var w = ctx.Who();
            var q = await Pg.Row($"""
                SELECT q.patient_uid, q.note, q.status, COALESCE(f.id, 0) FROM form100_requests q LEFT JOIN forms f ON f.id=q.form_id AND {LiveForm}
                WHERE q.id=@i AND q.doctor_uid=@d AND q.clinic_id=@c
                """, ("@i", id), ("@d", w.Uid), ("@c", w.ClinicId));
            if (q == null) return NoTask;
            long formId = L(q[3]);
            if (formId == 0)
            {
                if (S(q[2]) is "rejected" or "sent") return Http.Err(409, "დავალება დახურულია");
                formId = L(await Pg.Scalar("""
                    WITH f AS (INSERT INTO forms (clinic_id, patient_uid, form_type, title, category, data, request_id, request_note,
                                                  created_by, created, updated, updated_by)
                               VALUES (@c, @p, @ft, @t, @cat, jsonb_build_object('valid_for', @n::text), @i, @n, @d, @now, @now, @d) RETURNING id),
                         q AS (UPDATE form100_requests SET form_id=(SELECT id FROM f) WHERE id=@i),
                         e AS (INSERT INTO form100_events (request_id, action, at, by_uid) SELECT @i, 'form_created', @now, @d FROM f)
                    SELECT id FROM f
                    """, ("@c", w.ClinicId), ("@p", q[0]), ("@ft", F100Type), ("@t", F100Title), ("@cat", F100Cat), ("@n", q[1]),
                    ("@i", id), ("@d", w.Uid), ("@now", Http.Now())));
            }
            return Http.Ok(new { formId, formType = F100Type, title = F100Title, category = F100Cat });
        });

        app.MapGet("/api/v1/form100/{id:long}/events", async Task<IResult> (long id, HttpContext ctx) =>
        {
            var w = ctx.Who();
            if (await Pg.Scalar("SELECT 1 FROM form100_requests WHERE id=@i AND doctor_uid=@d AND clinic_id=@c", ("@i", id), ("@d", w.Uid), ("@c", w.ClinicId)) == null)
                return NoTask;
            var rows = await Pg.Rows("""
                SELECT e.action, e.at, COALESCE(u.full_name, p.full_name, ''), e.note
                FROM form100_events e LEFT JOIN users u ON u.id=e.by_uid
                LEFT JOIN LATERAL (SELECT full_name FROM persons WHERE user_id=e.by_uid ORDER BY clinic_id=@c DESC LIMIT 1) p ON true
                WHERE e.request_id=@i ORDER BY e.at, e.id
                """, ("@i", id), ("@c", w.ClinicId));
            return Results.Json(rows.Select(r => new { action = r[0], at = r[1], by = r[2], note = r[3] }));
        });

        app.MapGet("/api/v1/form100/{id:long}/file", async Task<IResult> (long id, int? i, HttpContext ctx) =>
        {
            var w = ctx.Who();
            if (await Pg.Scalar("SELECT 1 FROM form100_requests WHERE id=@i AND doctor_uid=@d AND clinic_id=@c", ("@i", id), ("@d", w.Uid), ("@c", w.ClinicId)) == null)
                return NoTask;
            var f = (i ?? 0) < 0 ? null : await Pg.Row("SELECT bytes, file_name FROM form100_files WHERE request_id=@r ORDER BY id OFFSET @n LIMIT 1",
                ("@r", id), ("@n", (long)(i ?? 0)));
            return Http.Bytes(f?[0], S(f?[1]));
        });
    }
}
