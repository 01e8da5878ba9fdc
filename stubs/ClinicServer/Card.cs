// Stand-in for the clinic's server (the real one can't be had), written from the client's calls: the patient card's
// doctor records list, the service catalogue and procedure orders (src/brariNia/DocApi.cs; callers
// DocMainWindow/PatientCard.cs, DocMainWindow/MyDayLoad.cs PcLoadProcedures, brariNia/ProcedureOrderWindow.cs).
using System.Text.Json;

namespace ClinicServer;

static class Card
{
    record Item(long? catalogServiceId, string? name, string? category, double? qty, double? unitPrice);
    record OrderReq(long uid, string? note, List<Item>? items, string? doctorOverrideReason);

    static IResult NoPatient => Http.Err(404, "პაციენტი ვერ მოიძებნა");
    static double D(object? v) => v == null ? 0 : Convert.ToDouble(v);
    static string Reason(HttpContext ctx) => Uri.UnescapeDataString(ctx.Request.Headers["X-Reason"].ToString()).Trim();

    public static void Map(WebApplication app)
    {
        // ───────────── a patient's doctor records (the card's history tab), newest first ─────────────
        app.MapGet("/api/v1/patients/{uid:long}/doc-records", async (long uid) =>
        {
            if (!await Pg.PatientExists(uid)) return NoPatient;
            var recs = await Pg.Rows("""
                SELECT r.id, r.status, r.created_at, COALESCE(r.signed_at, ''), COALESCE(u.full_name, ''), r.doctor_uid,
                       r.visit_id, r.appointment_id, COALESCE(r.conclusion, '')
                FROM doc_records r LEFT JOIN users u ON u.id=r.doctor_uid
                WHERE r.patient_uid=@u AND r.deleted_at IS NULL
                ORDER BY r.created_at DESC, r.id DESC
                """, ("@u", uid));
            var ids = recs.Select(r => (long)r[0]!).ToArray();
            var dx = (await Pg.Rows("SELECT record_id, icd10_code, icd10_name, is_primary FROM doc_record_dx WHERE record_id = ANY(@ids) ORDER BY is_primary DESC, id",
                ("@ids", ids))).ToLookup(r => (long)r[0]!);
            var rx = (await Pg.Rows("SELECT record_id, medication, COALESCE(dose, ''), COALESCE(frequency, ''), COALESCE(duration, '') FROM doc_record_rx WHERE record_id = ANY(@ids) ORDER BY id",
                ("@ids", ids))).ToLookup(r => (long)r[0]!);
            return Http.Ok(new
            {
                rows = recs.Select(r => new
                {
                    id = r[0], status = r[1], created_at = r[2], signed_at = r[3], doctor = r[4], doctor_uid = r[5],
                    visit_id = r[6], appointment_id = r[7], conclusion = r[8],
                    dx = dx[(long)r[0]!].Select(d => new { icd10_code = d[1], icd10_name = d[2], is_primary = d[3] }),
                    rx = rx[(long)r[0]!].Select(x => new { medication = x[1], dose = x[2], frequency = x[3], duration = x[4] }),
                }),
            });
        });

        // ───────────── the service catalogue of the clinic (a top-level array) ─────────────
        app.MapGet("/api/v1/catalog", async Task<IResult> (HttpContext ctx) =>
        {
            var rows = await Pg.Rows("SELECT id, name, category, price::float8 FROM service_catalog WHERE clinic_id=@c AND active ORDER BY category, name, id",
                ("@c", ctx.Who().ClinicId));
            return Http.Ok(rows.Select(r => new { id = r[0], name = r[1], category = r[2], price = r[3] }));
        });

        // ───────────── procedure orders (doctor → the nurses' queue) ─────────────
        app.MapGet("/api/v1/doc/procedure-orders", async (long? patient, HttpContext ctx) =>
        {
            if (patient is not > 0) return Http.Err(400, "პაციენტი არ არის მითითებული");
            var orders = await Pg.Rows("""
                SELECT o.id, o.status, COALESCE(u.full_name, ''), o.created, o.note,
                       COALESCE((SELECT sum(i.qty * i.unit_price) FROM procedure_order_items i WHERE i.order_id=o.id), 0)::float8
                FROM procedure_orders o LEFT JOIN users u ON u.id=o.doctor_uid
                WHERE o.patient_uid=@p AND o.clinic_id=@c
                ORDER BY o.created DESC, o.id DESC
                """, ("@p", patient), ("@c", ctx.Who().ClinicId));
            var items = (await Pg.Rows("SELECT order_id, name, qty::float8, unit_price::float8 FROM procedure_order_items WHERE order_id = ANY(@ids) ORDER BY id",
                ("@ids", orders.Select(o => (long)o[0]!).ToArray()))).ToLookup(r => (long)r[0]!);
            return Http.Ok(new
            {
                rows = orders.Select(o => new
                {
                    id = o[0], status = o[1], doctor = o[2], created = o[3], note = o[4], total = o[5],
                    items = items[(long)o[0]!].Select(i => new { name = i[1], qty = i[2], unitPrice = i[3] }),
                }),
            });
        });

        app.MapPost("/api/v1/doc/procedure-orders", async (OrderReq q, HttpContext ctx) =>
        {
            var w = ctx.Who();
            if ((string?)await Pg.Scalar("SELECT role FROM users WHERE id=@u", ("@u", w.Uid)) is not ("doctor" or "admin"))
                return Http.Err(403, "პროცედურას მხოლოდ ექიმი ნიშნავს");
            if (!await Pg.PatientExists(q.uid)) return NoPatient;
            if (q.items is not { Count: > 0 }) return Http.Err(400, "აირჩიეთ მინიმუმ ერთი სერვისი");

            // catalogue items take the catalogue's name, category and current price; free-text items keep the client's
            var lines = new List<(long? cid, string name, string category, double qty, double price)>();
            var consult = new List<string>();
            foreach (var it in q.items)
            {
                double qty = it.qty ?? 1;
                if (!(qty > 0 && qty <= 1000)) return Http.Err(400, "რაოდენობა არასწორია");
                if (it.catalogServiceId is > 0)
                {
                    var s = await Pg.Row("SELECT name, category, price::float8, needs_consult FROM service_catalog WHERE id=@i AND clinic_id=@c AND active",
                        ("@i", it.catalogServiceId), ("@c", w.ClinicId));
                    if (s == null) return Http.Err(400, $"სერვისი „{it.name}“ კატალოგში ვერ მოიძებნა");
                    lines.Add((it.catalogServiceId, (string)s[0]!, (string)s[1]!, qty, D(s[2])));
                    if ((bool)s[3]!) consult.Add((string)s[0]!);
                }
                else
                {
                    var name = it.name?.Trim() ?? "";
                    if (name == "") return Http.Err(400, "სერვისის დასახელება ცარიელია");
                    if (it.unitPrice is < 0) return Http.Err(400, "ფასი არასწორია");
                    lines.Add((null, name, it.category?.Trim() ?? "", qty, it.unitPrice ?? 0));
                }
            }
            var reason = q.doctorOverrideReason?.Trim() ?? "";
            if (consult.Count > 0 && reason == "")
                return Results.Json(new
                {
                    needsConsult = true, canOverride = true,
                    error = "კონსულტაციის გარეშე არ ინიშნება: " + string.Join(", ", consult.Distinct()),
                }, statusCode: 409);

            var json = JsonSerializer.Serialize(lines.Select(l => new { l.cid, l.name, l.category, l.qty, l.price }));
            var id = await Pg.Scalar("""
                WITH o AS (INSERT INTO procedure_orders (clinic_id, patient_uid, doctor_uid, status, note, override_reason, created)
                           VALUES (@c, @p, @d, 'ordered', @n, @r, @now) RETURNING id),
                     i AS (INSERT INTO procedure_order_items (order_id, catalog_service_id, name, category, qty, unit_price)
                           SELECT o.id, x.cid, x.name, x.category, x.qty, x.price
                           FROM o, jsonb_to_recordset(@items::jsonb) x(cid bigint, name text, category text, qty numeric, price numeric))
                SELECT id FROM o
                """,
                ("@c", w.ClinicId), ("@p", q.uid), ("@d", w.Uid), ("@n", q.note?.Trim() ?? ""), ("@r", consult.Count > 0 ? reason : null),
                ("@now", Http.Now()), ("@items", json));
            return Http.Ok(new { ok = true, id, total = lines.Sum(l => l.qty * l.price) });
        });

        // only an order not yet carried out can be cancelled, by the doctor who gave it or an administrator; the reason is kept
        app.MapDelete("/api/v1/doc/procedure-orders/{id:long}", async (long id, HttpContext ctx) =>
        {
            var w = ctx.Who();
            var reason = Reason(ctx);
            var o = await Pg.Row("SELECT status, doctor_uid FROM procedure_orders WHERE id=@i AND clinic_id=@c", ("@i", id), ("@c", w.ClinicId));
            if (o == null) return Http.Err(404, "დანიშვნა ვერ მოიძებნა");
            if ((long)o[1]! != w.Uid && !w.Adm) return Http.Err(403, "დანიშვნას მხოლოდ დამნიშნავი ექიმი აუქმებს");
            if (reason == "") return Http.Err(400, "მიუთითეთ გაუქმების მიზეზი");
            var n = await Pg.Exec("UPDATE procedure_orders SET status='cancelled', cancelled_at=@now, cancelled_by=@by, cancel_reason=@r WHERE id=@i AND status='ordered'",
                ("@now", Http.Now()), ("@by", w.Uid), ("@r", reason), ("@i", id));
            return n == 0
                ? Http.Err(409, (string)o[0]! == "fulfilled" ? "დანიშვნა უკვე გატარებულია — ვეღარ გაუქმდება" : "დანიშვნა უკვე გაუქმებულია")
                : Http.Ok();
        });
    }
}
