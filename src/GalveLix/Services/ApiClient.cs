/*
 * Wraps HTTP calls to the clinic server's v1 API for the queue, document requests, sign requests,
 * the WhatsApp outbox, duplicate patients, vouchers, booking resends, Form 100 and display media.
 * Each method turns one server call into a tuple, bool, JSON element or byte array that callers
 * can branch on without handling exceptions. Most methods go through the shared helpers PostRaw,
 * PostRawStatus, GetJson or GetBytes. The rest build an HttpRequestMessage on the shared _http
 * client and add the Bearer Token header only when Token is non-empty. Failures come back as
 * false, null, zero or empty strings, usually with a Georgian error message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace GalveLix;

public static partial class ApiClient
{
    // ── SMS shortlink: done + lead-doctor resolution ─────
    public static async Task<(bool ok, bool isLead, long apptId, string name, string phone)>
        QueueDone(long ticketId)
    {
        // Every exception from building, sending or parsing lands in the catch below and yields
        // the same all-false tuple as a non-success status, so callers cannot tell a network
        // failure from a rejected ticket.
        try
        {
            var body = new StringContent(
                JsonSerializer.Serialize(new { ticketId }), Encoding.UTF8, "application/json");
            var req = new HttpRequestMessage(HttpMethod.Post, "/api/v1/queue/done") { Content = body };
            if (!string.IsNullOrEmpty(Token))
                req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Token);
            var resp = await _http.SendAsync(req);
            // Any non-2xx status stops here before the body is read.
            if (!resp.IsSuccessStatusCode) return (false, false, 0, "", "");
            var el = JsonSerializer.Deserialize<JsonElement>(await resp.Content.ReadAsStringAsync());
            // Each field is read defensively. A missing key or a value of the wrong JSON kind
            // falls back to false, 0 or "" instead of throwing, so a reply of just {} gives (true,
            // false, 0, "", "").
            bool isLead = el.TryGetProperty("isLead", out var b) && b.ValueKind == JsonValueKind.True;
            long aid    = el.TryGetProperty("appointmentId", out var a) && a.ValueKind == JsonValueKind.Number ? a.GetInt64() : 0;
            string name  = el.TryGetProperty("leadName", out var n)  && n.ValueKind == JsonValueKind.String ? n.GetString()! : "";
            string phone = el.TryGetProperty("leadPhone", out var p) && p.ValueKind == JsonValueKind.String ? p.GetString()! : "";
            return (true, isLead, aid, name, phone);
        }
        catch { return (false, false, 0, "", ""); }
    }

    // ── Doctor document request → patient SMS ─
    public static async Task<(bool ok, string error)> DocReqCreate(long patientUid, string phone, string note, string channel = "sms", string email = "")
    {
        // Same call as DocReqCreateId; only the id the server assigned is dropped.
        var (ok, error, _) = await DocReqCreateId(patientUid, phone, note, channel, email);
        return (ok, error);
    }
    public static async Task<(bool ok, string error, long id)> DocReqCreateId(long patientUid, string phone, string note, string channel = "sms", string email = "")
    {
        // The err flag from PostRaw is checked first and gets its own fixed message, so the status
        // code is only read when a response came back.
        var (status, body, err) = await PostRaw("/api/v1/docreq", new { patientUid, phone, note, channel, email });
        if (err) return (false, "სერვერთან კავშირი არ არის", 0);
        if (status >= 200 && status < 300)
        {
            long id = 0;
            // A 2xx reply counts as success even if its body is empty or not JSON. The parse error
            // is swallowed and id stays 0.
            try { var j = JsonSerializer.Deserialize<JsonElement>(body);
                  if (j.TryGetProperty("id", out var i) && i.ValueKind == JsonValueKind.Number) id = i.GetInt64(); } catch {}
            return (true, "", id);
        }
        try
        {
            // On failure the server's "error" text is preferred. If that property is JSON null,
            // GetString gives null and the generic message is used. A non-string value or
            // non-object body throws and falls through to the status message.
            var j = JsonSerializer.Deserialize<JsonElement>(body);
            if (j.TryGetProperty("error", out var e)) return (false, e.GetString() ?? "ვერ გაიგზავნა", 0);
        }
        catch
        {
        }
        // Fallback message that carries the numeric status, for example a 500 with no usable body
        // ends in "(500)".
        return (false, "ვერ გაიგზავნა (" + status + ")", 0);
    }
    public static Task<JsonElement?> DocReqList() => GetJson("/api/v1/docreq/list");

    // ── გაფრთხილებები (SignRequests): პაციენტს წინასწარ, ვიზიტამდე ჩაბარება/ხელმოწერა ─
    public static async Task<(long id, bool sms, bool email, string phone, string mail, string error)> SignReqCreate(long patientUid, long appointmentId, long visitId, string channel = "", string email = "")
    {
        // Empty channel or email is sent as null rather than "", so an unset choice does not reach
        // the server as an empty string.
        var (status, body, err) = await PostRaw("/api/v1/signreq",
            new { patientUid, appointmentId, visitId, channel = channel == "" ? (string?)null : channel,
                  email = email == "" ? (string?)null : email });
        if (err) return (0, false, false, "", "", "სერვერთან კავშირი არ არის");
        try
        {
            // Unlike DocReqCreateId, the body is parsed before the status is checked. A 2xx reply
            // whose body is not JSON therefore lands in the catch and is reported as a failure
            // with its status.
            var j = JsonSerializer.Deserialize<JsonElement>(body);
            if (status >= 200 && status < 300)
                return ((j.TryGetProperty("id", out var i) && i.ValueKind == JsonValueKind.Number) ? i.GetInt64() : 0,
                        j.TryGetProperty("sms", out var s) && s.ValueKind == JsonValueKind.True,
                        j.TryGetProperty("email", out var em) && em.ValueKind == JsonValueKind.True,
                        j.TryGetProperty("phone", out var p) && p.ValueKind == JsonValueKind.String ? p.GetString()! : "",
                        j.TryGetProperty("emailMasked", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString()! : "",
                        "");
            // A non-2xx reply uses the server's "error" string when it is a non-empty string.
            // Otherwise the message carries the status.
            string m2 = j.TryGetProperty("error", out var er) && er.ValueKind == JsonValueKind.String ? er.GetString()! : "";
            return (0, false, false, "", "", m2 != "" ? m2 : "ვერ გაიგზავნა (" + status + ")");
        }
        catch { return (0, false, false, "", "", "ვერ გაიგზავნა (" + status + ")"); }
    }
    /// <summary>
    /// Reads a single sign request by id; GetJson decides what a failure returns.
    /// </summary>
    public static Task<JsonElement?> SignReqStatus(long id) => GetJson("/api/v1/signreq/" + id);

    public static Task<JsonElement?> SignReqList() => GetJson("/api/v1/signreq/list");

    // ── ადმინისტრაცია: WhatsApp outbox / duplicates / WA log ──
    public static Task<JsonElement?> WaOutbox(string status, int days = 30) =>
        GetJson("/api/v1/patients/wa-outbox?status=" + status + "&days=" + days);
    /// <summary>
    /// The action string becomes the last path segment, so the server decides which actions exist.
    /// An empty object is sent as the body.
    /// </summary>
    public static async Task<(bool ok, string error)> WaOutboxAction(long id, string action)
    {
        var (status, _, err) = await PostRaw("/api/v1/patients/wa-outbox/" + id + "/" + action, new { });
        if (err) return (false, "სერვერთან კავშირი არ არის");
        // A 409 gets its own message, separate from other failures, which carry the numeric
        // status.
        return status >= 200 && status < 300 ? (true, "")
             : (false, status == 409 ? "ჩანაწერი უკვე დამუშავებულია" : "ვერ შესრულდა (" + status + ")");
    }
    /// <summary>
    /// fresh=true adds ?fresh=1; otherwise no query string is sent.
    /// </summary>
    public static Task<JsonElement?> DupCandidates(bool fresh = false) =>
        GetJson("/api/v1/patients/dup-candidates" + (fresh ? "?fresh=1" : ""));
    public static async Task<(bool ok, string error)> DupDismiss(long[] uids, string note)
    {
        // Sends the uid array and note in one body; only the status decides the result, and the
        // reply body is ignored.
        var (status, _, err) = await PostRaw("/api/v1/patients/dup-candidates/dismiss", new { uids, note });
        if (err) return (false, "სერვერთან კავშირი არ არის");
        return status >= 200 && status < 300 ? (true, "") : (false, "ვერ შეინახა (" + status + ")");
    }
    public static async Task<bool> WaLog(long uid, string phone, string text)
    {
        var (status, _, err) = await PostRaw("/api/v1/patients/" + uid + "/wa-log", new { phone, text });
        // Both a transport error and a non-2xx status give false; no message is returned.
        return !err && status >= 200 && status < 300;
    }

    /// <summary>
    /// Looks up sign requests by the appointment and visit pair, passed as query parameters.
    /// </summary>
    public static Task<JsonElement?> SignReqForVisit(long appointmentId, long visitId) =>
        GetJson("/api/v1/signreq/by-visit?appointmentId=" + appointmentId + "&visitId=" + visitId);
    /// <summary>
    /// Raw image bytes come from GetBytes, which decides what a missing image returns.
    /// </summary>
    public static Task<byte[]?> SignReqImage(long id) => GetBytes("/api/v1/signreq/" + id + "/image");

    // ჩაბარება/ხელმოწერა: action + body
    public static async Task<(bool ok, string error, JsonElement? body)> SignReqAction(long id, string action, object? body = null)
    {
        // A null body is replaced by an empty object, so the request always carries a JSON
        // payload.
        var (status, text, err) = await PostRaw("/api/v1/signreq/" + id + "/" + action, body ?? new { });
        if (err) return (false, "სერვერთან კავშირი არ არის", null);
        JsonElement? be = null;
        // The reply is parsed only when it has non-whitespace text, and a parse error leaves be
        // null. Either way the parsed body, when present, is returned on failure too, so callers
        // can inspect extra fields.
        try { if (!string.IsNullOrWhiteSpace(text)) be = JsonSerializer.Deserialize<JsonElement>(text); } catch {}
        if (status >= 200 && status < 300) return (true, "", be);
        // The error text is taken only when the body is a JSON object whose "error" is a string.
        // Otherwise e stays "" and the status message below is used.
        string e = be?.ValueKind == JsonValueKind.Object && be.Value.TryGetProperty("error", out var er) && er.ValueKind == JsonValueKind.String ? er.GetString() ?? "" : "";
        return (false, e != "" ? e : "ვერ შესრულდა (" + status + ")", be);
    }

    // ── ვაუჩერები / საჩუქრები ─
    public static Task<JsonElement?> VouchersList() => GetJson("/api/v1/vouchers");
    /// <summary>
    /// The code is URL-escaped, so spaces or '&amp;' in a voucher code cannot break the query
    /// string.
    /// </summary>
    public static Task<JsonElement?> VoucherCheck(string code) => GetJson("/api/v1/vouchers/check?code=" + Uri.EscapeDataString(code));
    public static Task<JsonElement?> VoucherUses(long id) => GetJson("/api/v1/vouchers/" + id + "/uses");

    /// <summary>
    /// Builds the request directly on _http instead of PostRaw. A null body is sent as the literal
    /// "{}", and any exception or non-2xx status reduces to false.
    /// </summary>
    public static async Task<bool> DocReqAction(long id, string action, object? body = null)
    {
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Post, "/api/v1/docreq/" + id + "/" + action)
            {
                Content = new StringContent(body == null ? "{}" : JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
            };
            if (!string.IsNullOrEmpty(Token)) req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Token);
            var r = await _http.SendAsync(req);
            return r.IsSuccessStatusCode;
        }
        catch { return false; }
    }
    /// <summary>
    /// i selects which attached file of the request to fetch. Non-success and exceptions both
    /// return null, so a missing file looks the same as a network error.
    /// </summary>
    public static async Task<byte[]?> DocReqFile(long id, int i)
    {
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Get, "/api/v1/docreq/" + id + "/file?i=" + i);
            if (!string.IsNullOrEmpty(Token)) req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Token);
            var r = await _http.SendAsync(req);
            return r.IsSuccessStatusCode ? await r.Content.ReadAsByteArrayAsync() : null;
        }
        catch { return null; }
    }

    public static async Task<(bool ok, string error)> BookingResend(long apptId, string channel)
    {
        // Follows the same pattern as DocReqCreateId: transport error first, then 2xx, then the
        // server's "error" text, then a status message.
        var (status, body, err) = await PostRaw("/api/v1/booking/appointments/" + apptId + "/resend", new { channel });
        if (err) return (false, "სერვერთან კავშირი არ არის");
        if (status >= 200 && status < 300) return (true, "");
        try { var j = JsonSerializer.Deserialize<JsonElement>(body); if (j.TryGetProperty("error", out var e)) return (false, e.GetString() ?? "ვერ გაიგზავნა"); }
        catch { }
        return (false, "ვერ გაიგზავნა (" + status + ")");
    }

    // ── Form 100: patient → admin → doctor → PDF → journal ──
    /// <summary>Direct Form 100 request. (ok, error, assigned, doctor, smsSent, id)</summary>
    public static async Task<(bool ok, string error, bool assigned, string doctor, bool smsSent, long id)>
        Form100Direct(long patientUid, string note, long doctorUid = 0)
    {
        // A doctorUid of zero or less is sent as null, so the server is not handed a specific
        // doctor in that case.
        var (status, j, err) = await PostRawStatus(HttpMethod.Post, "/api/v1/form100/request",
            new { patientUid, note, direct = true, doctorUid = doctorUid > 0 ? doctorUid : (long?)null });
        if (err) return (false, "სერვერთან კავშირი არ არის", false, "", false, 0);
        if (status >= 200 && status < 300)
        {
            // A 2xx reply whose parsed body is missing or not an object still counts as success,
            // with every detail defaulted.
            if (j is not { ValueKind: JsonValueKind.Object } g) return (true, "", false, "", false, 0);
            bool assigned = g.TryGetProperty("assigned", out var a) && a.ValueKind == JsonValueKind.True;
            string doc = g.TryGetProperty("doctor", out var d) && d.ValueKind == JsonValueKind.String ? d.GetString()! : "";
            bool smsSent = g.TryGetProperty("smsSent", out var s2) && s2.ValueKind == JsonValueKind.True;
            long id = g.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.Number ? idEl.GetInt64() : 0;
            return (true, "", assigned, doc, smsSent, id);
        }
        // Building the failure message is left to ErrPat, which receives the status, the parsed
        // body and the err flag.
        return (false, ErrPat(status, j, err), false, "", false, 0);
    }

    // ── „სერვისების დოკუმენტები": ყველა ადმინი ხედავს ამ ექიმ(ებ)ის Form100-ებს ────────
    public static Task<JsonElement?> DocFormApprovals() => GetJson("/api/v1/doc/forms/approvals");
    /// <summary>Sends a document form by SMS and/or e-mail. (ok, error, body)</summary>
    public static async Task<(bool ok, string error, JsonElement? body)> DocFormSend(long formId, string phone, string email, bool sms, bool mail)
    {
        // Uses _httpSlow instead of the default client. The err flag is not checked separately
        // here and is handed to ErrPat with the status.
        var (status, j, err) = await PostRawStatus(HttpMethod.Post, "/api/v1/doc/forms/" + formId + "/send",
            new { phone, email, sms, mail }, _httpSlow);
        // The parsed reply is returned in both branches, so callers can read per-channel results
        // even when the call failed.
        if (status >= 200 && status < 300) return (true, "", j);
        return (false, ErrPat(status, j, err), j);
    }

    /// <summary>
    /// Lists Form 100 requests; the shape of the JSON is up to the server.
    /// </summary>
    public static Task<JsonElement?> Form100List() => GetJson("/api/v1/form100/list");
    public static Task<JsonElement?> Form100Doctors(long id) => GetJson("/api/v1/form100/" + id + "/doctors");
    public static Task<JsonElement?> Form100Events(long id) => GetJson("/api/v1/form100/" + id + "/events");

    /// <summary>Admin: assign / reassign / ფორმ100 დანიშვნა და ხელახალი დანიშვნა.</summary>
    public static async Task<(bool ok, string error)> Form100Assign(long id, long[] doctorUids)
    {
        // Sends the whole doctorUids array at once for the assignment. Success depends only on a
        // 2xx status.
        var (status, body, err) = await PostRaw("/api/v1/form100/" + id + "/assign", new { doctorUids });
        if (err) return (false, "სერვერთან კავშირი არ არის");
        if (status >= 200 && status < 300) return (true, "");
        // If the body is not a JSON object, or "error" is not a string, the exception is swallowed
        // and the status message below is used.
        try { var j = JsonSerializer.Deserialize<JsonElement>(body); if (j.TryGetProperty("error", out var e)) return (false, e.GetString() ?? "ვერ შესრულდა"); }
        catch { }
        return (false, "ვერ შესრულდა (" + status + ")");
    }
    /// <summary>Admin: set the admins of a Form 100.</summary>
    public static async Task<(bool ok, string error)> Form100Admins(long id, long[] adminUids)
    {
        // Same status and error handling as Form100Assign, with the admin uids in the body.
        var (status, body, err) = await PostRaw("/api/v1/form100/" + id + "/admins", new { adminUids });
        if (err) return (false, "სერვერთან კავშირი არ არის");
        if (status >= 200 && status < 300) return (true, "");
        try { var j = JsonSerializer.Deserialize<JsonElement>(body); if (j.TryGetProperty("error", out var e)) return (false, e.GetString() ?? "ვერ შესრულდა"); }
        catch { }
        return (false, "ვერ შესრულდა (" + status + ")");
    }
    /// <summary>Admin: reject a Form 100 with a note.</summary>
    public static async Task<(bool ok, string error)> Form100Reject(long id, string note)
    {
        // Same status and error handling as Form100Assign; the note goes in the body.
        var (status, body, err) = await PostRaw("/api/v1/form100/" + id + "/reject", new { note });
        if (err) return (false, "სერვერთან კავშირი არ არის");
        if (status >= 200 && status < 300) return (true, "");
        try { var j = JsonSerializer.Deserialize<JsonElement>(body); if (j.TryGetProperty("error", out var e)) return (false, e.GetString() ?? "ვერ შესრულდა"); }
        catch { }
        return (false, "ვერ შესრულდა (" + status + ")");
    }
    public static async Task<bool> Form100Ready(long id)
    {
        try
        {
            // Posts an empty JSON object; only IsSuccessStatusCode reaches the caller.
            var rq = new HttpRequestMessage(HttpMethod.Post, "/api/v1/form100/" + id + "/ready") { Content = new StringContent("{}", Encoding.UTF8, "application/json") };
            if (!string.IsNullOrEmpty(Token)) rq.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Token);
            return (await _http.SendAsync(rq)).IsSuccessStatusCode;
        }
        catch { return false; }
    }
    public static async Task<byte[]?> Form100File(long id, int i)
    {
        try
        {
            // i is the file index, as in DocReqFile; null means either a non-success status or an
            // exception.
            var rq = new HttpRequestMessage(HttpMethod.Get, "/api/v1/form100/" + id + "/file?i=" + i);
            if (!string.IsNullOrEmpty(Token)) rq.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Token);
            var r = await _http.SendAsync(rq);
            return r.IsSuccessStatusCode ? await r.Content.ReadAsByteArrayAsync() : null;
        }
        catch { return null; }
    }
    // Approve: uploads the PDF; the server returns the journal № and whether it was mailed
    public static async Task<(bool ok, string error, string journalNo, bool mailed)>
        Form100Approve(long id, byte[] pdf, string fileName)
    {
        try
        {
            // The PDF is sent as a multipart part named "file" with type application/pdf, under
            // the caller's fileName.
            using var form = new MultipartFormDataContent();
            var pc = new ByteArrayContent(pdf); pc.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/pdf");
            form.Add(pc, "file", fileName);
            var rq = new HttpRequestMessage(HttpMethod.Post, "/api/v1/form100/" + id + "/approve") { Content = form };
            if (!string.IsNullOrEmpty(Token)) rq.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Token);
            var resp = await _http.SendAsync(rq);
            // The body is read before the status check because both branches may parse it.
            var t = await resp.Content.ReadAsStringAsync();
            if (resp.IsSuccessStatusCode)
            {
                // On success a string "error" in the body is still passed back alongside ok =
                // true. If journalNo or error is present but not a string, GetString throws and
                // the catch drops every detail except ok.
                try { var j = JsonSerializer.Deserialize<JsonElement>(t);
                      return (true, j.TryGetProperty("error", out var e) ? e.GetString() ?? "" : "",
                              j.TryGetProperty("journalNo", out var n) ? n.GetString() ?? "" : "",
                              j.TryGetProperty("mailed", out var m) && m.ValueKind == JsonValueKind.True); }
                catch { return (true, "", "", false); }
            }
            // On failure the server's "error" text is preferred, as in Form100Assign.
            try { var j = JsonSerializer.Deserialize<JsonElement>(t); if (j.TryGetProperty("error", out var e)) return (false, e.GetString() ?? "ვერ დამტკიცდა", "", false); }
            catch { }
            return (false, "ვერ დამტკიცდა (" + (int)resp.StatusCode + ")", "", false);
        }
        catch { return (false, "სერვერთან კავშირი არ არის", "", false); }
    }

    // ── Queue priority: VIP/Next წაშლა ──
    public static async Task<bool> ClearQueuePriority(long ticketId)
    {
        try
        {
            // Uses DELETE on the ticket's priority path with no body; the result reduces to the
            // success flag.
            var rq = new HttpRequestMessage(HttpMethod.Delete, "/api/v1/queue/" + ticketId + "/priority");
            if (!string.IsNullOrEmpty(Token)) rq.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Token);
            return (await _http.SendAsync(rq)).IsSuccessStatusCode;
        }
        catch { return false; }
    }

    // ── Check-in with explicit priority flag ──
    /// <returns>(queue number, code); null number when the request fails.</returns>
    public static async Task<(int? number, string code)> CheckIn(long visitId, bool? priority = null)
    {
        try
        {
            // priority is serialized even when null, so an unspecified flag is sent as JSON null
            // next to status "arrived".
            var body = new StringContent(
                System.Text.Json.JsonSerializer.Serialize(new { status = "arrived", priority }),
                System.Text.Encoding.UTF8, "application/json");
            var rq = new HttpRequestMessage(HttpMethod.Put, "/api/v1/visits/" + visitId + "/status")
            { Content = body };
            if (!string.IsNullOrEmpty(Token))
                rq.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Token);
            var r = await _http.SendAsync(rq);
            // A failed HTTP status gives a null number. That is how callers tell a rejected
            // check-in apart from a successful one.
            if (!r.IsSuccessStatusCode) return (null, "");
            var s = await r.Content.ReadAsStringAsync();
            try
            {
                // A parse failure here is caught just below and leads to the (0, "") result, not
                // the outer null result.
                using var doc = System.Text.Json.JsonDocument.Parse(s);
                var el = doc.RootElement;
                string code = el.TryGetProperty("code", out var c) && c.ValueKind == System.Text.Json.JsonValueKind.String
                              ? c.GetString()! : "";
                // GetInt32 throws for a number that has a fraction or exceeds int range; that is
                // caught and also ends at (0, "").
                if (el.TryGetProperty("number", out var num) && num.ValueKind == System.Text.Json.JsonValueKind.Number)
                    return (num.GetInt32(), code);
            }
            catch { }
            // A successful call without a numeric "number" gives (0, ""). The code read above is
            // dropped, so {"code":"A1"} returns (0, "").
            return (0, "");
        }
        catch { return (null, ""); }
    }

    /// <summary>Uploads the promo video for the clinic's check-in/display screen.</summary>
    public static async Task<bool> UploadDisplayVideo(long clinicId, string filePath)
    {
        try
        {
            using var form = new MultipartFormDataContent();
            // The whole file is read into memory before the upload. A missing or unreadable path
            // throws, and the outer catch returns false.
            var bytes = await File.ReadAllBytesAsync(filePath);
            var fileContent = new ByteArrayContent(bytes);
            fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("video/mp4");
            // Whatever the source file is, the part is always labelled video/mp4 and named
            // promo.mp4.
            form.Add(fileContent, "file", "promo.mp4");
            var req = new HttpRequestMessage(HttpMethod.Post, "/api/v1/admin/clinics/" + clinicId + "/display-media")
            { Content = form };
            if (!string.IsNullOrEmpty(Token))
                req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Token);

            // Only the status decides the result; the reply body is not read.
            var r = await _http.SendAsync(req);
            return r.IsSuccessStatusCode;
        }
        catch { return false; }
    }

}
