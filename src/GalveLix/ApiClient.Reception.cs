/*
 * Wraps the reception desk's calls to the server: QR and transaction payments, cash sessions and
 * their documents, deposits, referrals, doctor schedules and services, appointments, SMS and the
 * patient queue. Each method builds a relative URL and then either passes it to shared helpers or
 * sends it on the shared _http client. It turns the answer into a JSON element, a status code, a
 * bool or a small tuple, so callers get no exceptions from transport or parse failures. Requests
 * built here add the Token as a Bearer header only when it is non-empty. Deletion first asks
 * AskDeleteReason for a reason and sends it in an X-Reason header.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalveLix;

public static partial class ApiClient
{
    // POS — საკასო: QR გადახდა.
    public static Task<JsonElement?> PayQrStatus(long id) => GetJson($"/api/v1/pay/qr/{id}");
    public static Task<JsonElement?> PayPending() => GetJson("/api/v1/pay/pending");
    public static Task<JsonElement?> PayTxns() => GetJson("/api/v1/pay/txns");
    /// <summary>
    /// Any 2xx counts as attached. On any other status, ErrPat builds the error text from the three
    /// values PostRawStatus returned.
    /// </summary>
    public static async Task<(bool ok, string error)> PayTxnAttach(long txnId, long patientUid, long chargeId)
    {
        var (st, er, ne) = await PostRawStatus(HttpMethod.Post, $"/api/v1/pay/txns/{txnId}/attach", new { patientUid, chargeId }, null);
        return (st >= 200 && st < 300) ? (true, "") : (false, ErrPat(st, er, ne));
    }
    /// <summary>
    /// The empty anonymous object still makes Post send a JSON body, "{}". The helper's error flag
    /// is dropped, so callers see only status and data; the same holds for the QR calls below.
    /// </summary>
    public static async Task<(int status, JsonElement? data)> PayQrConfirm(long id) { var r = await Post($"/api/v1/pay/qr/{id}/confirm", new { }); return (r.status, r.data); }
    public static async Task<(int status, JsonElement? data)> PayQrMarkPaid(long id) { var r = await Post($"/api/v1/pay/qr/{id}/mark-paid", new { }); return (r.status, r.data); }
    /// <summary>
    /// A null phone is sent as an empty string, so the request body always carries the property.
    /// </summary>
    public static async Task<(int status, JsonElement? data)> PayQrSms(long id, string phone) { var r = await Post($"/api/v1/pay/qr/{id}/sms", new { phone = phone ?? "" }); return (r.status, r.data); }
    /// <summary>
    /// The code is escaped so characters like &amp; or spaces can't break the query string. A null
    /// code makes Uri.EscapeDataString throw before any request is sent.
    /// </summary>
    public static Task<JsonElement?> CouponCheck(string code) => GetJson("/api/v1/coupons/check?code=" + Uri.EscapeDataString(code));
    public static async Task<(int status, JsonElement? data)> PayQrAssign(long id, long txnId) { var r = await Post($"/api/v1/pay/qr/{id}/assign/{txnId}", new { }); return (r.status, r.data); }
    public static async Task<(int status, JsonElement? data)> PayQrCancel(long id) { var r = await Post($"/api/v1/pay/qr/{id}/cancel", new { }); return (r.status, r.data); }

    public static Task<JsonElement?> PendingProcedureOrders(long uid) => GetJson("/api/v1/procedure-orders/pending?patient=" + uid);
    /// <summary>
    /// Success is the 2xx range, and the response body is ignored.
    /// </summary>
    public static async Task<bool> FulfillProcedureOrder(long id, long chargeId)
    { var (st, _, _) = await Post($"/api/v1/procedure-orders/{id}/fulfill", new { chargeId }); return st >= 200 && st < 300; }
    // HTTP სტატუსი აქაც პირველი კლასის სიგნალია
    public static async Task<(int status, JsonElement? data, bool err)> ReferralCharge(long chargeId)
    {
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Get, $"/api/v1/referrals/charge/{chargeId}");
            // An empty Token sends the request without Authorization, and the server's status
            // decides the outcome.
            if (!string.IsNullOrEmpty(Token)) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
            using var resp = await _http.SendAsync(req);
            var bytes = await resp.Content.ReadAsByteArrayAsync();
            // Clone gives an element that stays valid beyond the parsed document. An empty or
            // non-JSON body leaves data null but keeps the real status.
            JsonElement? el = null; try { if (bytes.Length > 0) el = JsonDocument.Parse(bytes).RootElement.Clone(); } catch { }
            return ((int)resp.StatusCode, el, false);
        }
        catch { return (0, null, true); }
    }

    /// <summary>
    /// The body is passed to Post unchanged, so the caller decides its shape.
    /// </summary>
    public static Task<(int status, JsonElement? data, bool err)> ReferralLink(object body) => Post("/api/v1/referrals/links", body);
    public static Task<(int status, JsonElement? data, bool err)> ReferralUnlink(long linkId, string reason) => Post($"/api/v1/referrals/links/{linkId}/void", new { reason });

    public static Task<JsonElement?> PatientCharges(long uid) => GetJson($"/api/v1/patients/{uid}/charges");

    public static Task<JsonElement?> DepositGet(long uid) => GetJson($"/api/v1/patients/{uid}/deposit");
    /// <summary>
    /// The helper's third value is dropped, so a transport failure is visible only through the
    /// status the helper returned.
    /// </summary>
    public static async Task<(int status, JsonElement? data)> DepositPost(long uid, object body) { var (s, el, _) = await Post($"/api/v1/patients/{uid}/deposit", body); return (s, el); }

    public static async Task<(int status, JsonElement? data)> CashEvent(object body) { var (s, el, _) = await Post("/api/v1/cash/event", body); return (s, el); }
    public static Task<JsonElement?> Inkasacia() => GetJson("/api/v1/cash/inkasacia");
    /// <summary>
    /// Returns raw bytes, for example a scanned document, rather than JSON.
    /// </summary>
    public static Task<byte[]?> InkasaciaDoc(long eventId) => GetBytes($"/api/v1/cash/events/{eventId}/doc");
    /// <summary>
    /// Errors come back as text: the server's "error" string when the body has one, otherwise a
    /// fixed message with the status code, or a fixed connection message when sending throws.
    /// </summary>
    public static async Task<(bool ok, string error)> InkasaciaDocUpload(long eventId, byte[] bytes, string fileName)
    {
        try
        {
            using var form = new MultipartFormDataContent();
            // The part is named "file", carries the caller's file name, and is typed as
            // octet-stream whatever the real format is.
            form.Add(new ByteArrayContent(bytes) { Headers = { ContentType = new MediaTypeHeaderValue("application/octet-stream") } }, "file", fileName);
            var req = new HttpRequestMessage(HttpMethod.Post, $"/api/v1/cash/events/{eventId}/doc") { Content = form };
            if (!string.IsNullOrEmpty(Token)) req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Token);
            var resp = await _http.SendAsync(req);
            if (resp.IsSuccessStatusCode) return (true, "");
            var txt = await resp.Content.ReadAsStringAsync();
            // A non-JSON error body, or one without "error", falls through to the status-code
            // message below. A JSON null "error" gives the fixed message without a code.
            try { using var doc = JsonDocument.Parse(txt); if (doc.RootElement.TryGetProperty("error", out var e)) return (false, e.GetString() ?? "ვერ აიტვირთა"); } catch { }
            return (false, $"ვერ აიტვირთა ({(int)resp.StatusCode})");
        }
        catch { return (false, "სერვერთან კავშირი არ არის"); }
    }

    /// <summary>
    /// Uses PUT, so the body replaces the doctor's schedule. Only true or false comes back, and the
    /// server's reason is not read.
    /// </summary>
    public static async Task<bool> SaveDoctorSchedule(long id, object body)
    {
        try
        {
            var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            var req = new HttpRequestMessage(HttpMethod.Put, $"/api/v1/booking/doctors/{id}/schedule") { Content = content };
            if (!string.IsNullOrEmpty(Token)) req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Token);
            return (await _http.SendAsync(req)).IsSuccessStatusCode;
        }
        catch { return false; }
    }

    // --- ექიმის სერვისები: /booking/doctors/{id}/services ---
    public static Task<JsonElement?> DoctorServices(long id) => GetJson($"/api/v1/booking/doctors/{id}/services");
    /// <summary>
    /// Date and time are escaped as given. The exclude parameter is added only for ids above 0:
    /// exclude = 17 appends "&amp;exclude=17", while 0 or a negative id leaves it out.
    /// </summary>
    public static Task<JsonElement?> DoctorsBusy(string date, string time, int dur, long exclude = 0)
        => GetJson($"/api/v1/booking/doctors-busy?date={Uri.EscapeDataString(date)}&time={Uri.EscapeDataString(time)}&dur={dur}{(exclude > 0 ? "&exclude=" + exclude : "")}");
    /// <summary>
    /// Only exactly 200 counts as success here and in the cash calls below. A 201 or 204 would
    /// return false.
    /// </summary>
    public static async Task<bool> AddDoctorService(long id, object body) => (await PostRaw($"/api/v1/booking/doctors/{id}/services", body)).status == 200;
    public static async Task<bool> AddServiceToAll(object body) => (await PostRaw($"/api/v1/admin/doctor-services/add-to-all", body)).status == 200;
    public static async Task<bool> UpdateDoctorService(long sid, object body)
    {
        try
        {
            var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            var req = new HttpRequestMessage(HttpMethod.Put, $"/api/v1/booking/doctor-services/{sid}") { Content = content };
            if (!string.IsNullOrEmpty(Token)) req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Token);
            return (await _http.SendAsync(req)).IsSuccessStatusCode;
        }
        catch { return false; }
    }
    // PHI აუდიტი: წაშლის მიზეზი (X-Reason header)
    public static async Task<(bool cancelled, string reason)> DeleteReason(string what)
    {
        // With no prompt registered, deletion goes ahead with an empty reason, and AddReason then
        // sends no header. The first tuple item is true whenever the caller should continue.
        if (AskDeleteReason == null) return (true, "");
        // A prompt that throws is treated like one that returns null: the user cancelled, and the
        // first item is false.
        string? r; try { r = await AskDeleteReason(what); } catch { r = null; }
        return r == null ? (false, "") : (true, r.Trim());
    }
    public static void AddReason(HttpRequestMessage req, string reason)
    { if (!string.IsNullOrWhiteSpace(reason)) req.Headers.TryAddWithoutValidation("X-Reason", Uri.EscapeDataString(reason.Trim())); }
    public static async Task<bool> DeleteDoctorService(long sid)
    {
        // Cancelling the reason prompt returns false without contacting the server, the same
        // result as a failed delete.
        var (ok, reason) = await DeleteReason("ექიმის სერვისის წაშლა"); if (!ok) return false;
        try { var req = new HttpRequestMessage(HttpMethod.Delete, $"/api/v1/booking/doctor-services/{sid}"); AddReason(req, reason); if (!string.IsNullOrEmpty(Token)) req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Token); return (await _http.SendAsync(req)).IsSuccessStatusCode; }
        catch { return false; }
    }

    // --- საკასო: ცვლა (open/takeover/close) ---
    public static Task<JsonElement?> CashCurrent() => GetJson("/api/v1/cash/current");
    public static Task<JsonElement?> CashSessions() => GetJson("/api/v1/cash/sessions");
    /// <summary>
    /// The open, close and payment bodies come from the caller. Takeover sends "{}".
    /// </summary>
    public static async Task<bool> CashOpen(object body) => (await PostRaw("/api/v1/cash/open", body)).status == 200;
    public static async Task<bool> CashTakeover() => (await PostRaw("/api/v1/cash/takeover", new { })).status == 200;
    public static async Task<bool> CashClose(object body) => (await PostRaw("/api/v1/cash/close", body)).status == 200;
    public static async Task<bool> CashPay(object body) => (await PostRaw("/api/v1/cash/payment", body)).status == 200;

    /// <summary>
    /// Only status 200 is success, and its "id" becomes Id, or 0 if the id is missing or not a
    /// number. With force, WithForce adds "force": true to the body before sending.
    /// </summary>
    public static async Task<CreateResult> CreateAppointment(object body, bool force = false)
    {
        var (st, text, failed) = await PostRaw("/api/v1/booking/appointments", force ? WithForce(body) : body);
        if (failed) return new CreateResult { Error = "კავშირი ვერ დამყარდა" };
        JsonElement? data = null;
        // A body that is empty or not JSON leaves data null, so the error falls back to the fixed
        // message below.
        try { data = JsonDocument.Parse(text).RootElement.Clone(); } catch { }
        if (st == 200)
        {
            long newId = 0;
            try { if (data is JsonElement d && d.TryGetProperty("id", out var v) && v.ValueKind == JsonValueKind.Number) newId = v.GetInt64(); } catch { }
            return new CreateResult { Ok = true, Status = 200, Id = newId };
        }
        var result = new CreateResult { Status = st };
        var err = S(data, "error");
        result.Error = !string.IsNullOrEmpty(err) ? err : "ვერ დაიჯავშნა";
        // The conflict flags are read only on 409. Any other failure status leaves Blocked, CoBusy
        // and CoForceable false even if the body carries them.
        result.Blocked = st == 409 && B(data, "blocked");
        result.CoBusy = st == 409 && B(data, "coBusy");
        result.CoForceable = st == 409 && B(data, "coForceable");
        return result;
    }
    /// <summary>
    /// Serializes the body to a JSON object and sets "coForce": true. For example, { doctorId = 5 }
    /// becomes {"doctorId":5,"coForce":true}. If the body doesn't serialize to an object, or
    /// serialization throws, the original body is returned without the flag.
    /// </summary>
    public static object WithCoForce(object body)
    {
        try
        {
            if (JsonSerializer.SerializeToNode(body) is JsonObject o) { o["coForce"] = true; return o; }
        }
        catch { }
        return body;
    }
    /// <summary>
    /// Same as WithCoForce but sets "force". CreateAppointment calls it when force is true.
    /// </summary>
    private static object WithForce(object body)
    {
        try
        {
            if (JsonSerializer.SerializeToNode(body) is JsonObject o) { o["force"] = true; return o; }
        }
        catch { }
        return body;
    }

    /// <summary>
    /// Success means a non-null number. A 2xx reply without a numeric "number" gives 0 and still
    /// counts as success.
    /// </summary>
    public static async Task<bool> SetApptStatus(long id, string status) => (await SetApptStatusN(id, status)).number != null;
    /// <summary>
    /// Returns null for a non-2xx status or a transport failure. It returns the queue number and
    /// optional "code" when the reply has them, and (0, "") for a 2xx whose body isn't usable.
    /// Priority and visitType are serialized even when null, as JSON nulls.
    /// </summary>
    public static async Task<(int? number, string code)> SetApptStatusN(long id, string status, bool? priority = null, string? visitType = null)
    {
        try
        {
            var content = new StringContent(JsonSerializer.Serialize(new { status, priority, visitType }), Encoding.UTF8, "application/json");
            var req = new HttpRequestMessage(HttpMethod.Put, $"/api/v1/booking/appointments/{id}") { Content = content };
            if (!string.IsNullOrEmpty(Token)) req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Token);
            var resp = await _http.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return (null, "");
            var body = await resp.Content.ReadAsStringAsync();
            try
            {
                var d = JsonDocument.Parse(body).RootElement;
                var code = d.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() ?? "" : "";
                if (d.TryGetProperty("number", out var n) && n.ValueKind == JsonValueKind.Number) return (n.GetInt32(), code);
            }
            catch { }
            // This point is reached on success with a missing number or a parse error. The code is
            // then dropped as well, even if it was present.
            return (0, "");
        }
        catch { return (null, ""); }
    }
    public static async Task<bool> SetApptVisitType(long id, string visitType)
    {
        try
        {
            var content = new StringContent(JsonSerializer.Serialize(new { visitType }), Encoding.UTF8, "application/json");
            var req = new HttpRequestMessage(HttpMethod.Put, $"/api/v1/booking/appointments/{id}/visit-type") { Content = content };
            if (!string.IsNullOrEmpty(Token)) req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Token);
            return (await _http.SendAsync(req)).IsSuccessStatusCode;
        }
        catch { return false; }
    }
    public static async Task<bool> LinkApptPatient(long apptId, long patientId)
        => (await LinkApptPatientEx(apptId, patientId)).ok;
    /// <summary>
    /// Any 2xx counts as linked. Otherwise ErrPat turns the returned values into the error text.
    /// </summary>
    public static async Task<(bool ok, string error)> LinkApptPatientEx(long apptId, long patientId)
    {
        var (st, er, ne) = await PostRawStatus(HttpMethod.Put, $"/api/v1/booking/appointments/{apptId}/patient", new { patientId }, null);
        return (st >= 200 && st < 300) ? (true, "") : (false, ErrPat(st, er, ne));
    }
    public static async Task<bool> SendSms(long patientUid, string text)
    {
        try
        {
            var content = new StringContent(JsonSerializer.Serialize(new { text }), Encoding.UTF8, "application/json");
            var req = new HttpRequestMessage(HttpMethod.Post, $"/api/v1/patients/{patientUid}/sms") { Content = content };
            if (!string.IsNullOrEmpty(Token)) req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Token);
            return (await _http.SendAsync(req)).IsSuccessStatusCode;
        }
        catch { return false; }
    }
    public static async Task<bool> SetVisitStatus(long visitId, string status, string? note = null)
    {
        try
        {
            // A null note is serialized as a JSON null, not left out.
            var req = new { status, note };
            var content = new StringContent(JsonSerializer.Serialize(req), Encoding.UTF8, "application/json");
            var httpReq = new HttpRequestMessage(HttpMethod.Put, $"/api/v1/visits/{visitId}/status") { Content = content };
            if (!string.IsNullOrEmpty(Token)) httpReq.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Token);
            return (await _http.SendAsync(httpReq)).IsSuccessStatusCode;
        }
        catch { return false; }
    }

    public static async Task<bool> SetQueuePriority(long ticketId, string category, string reason, string note)
    {
        try
        {
            var content = new StringContent(JsonSerializer.Serialize(new { category, reason, note }), Encoding.UTF8, "application/json");
            var req = new HttpRequestMessage(HttpMethod.Post, $"/api/v1/queue/{ticketId}/priority") { Content = content };
            if (!string.IsNullOrEmpty(Token)) req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Token);
            return (await _http.SendAsync(req)).IsSuccessStatusCode;
        }
        catch { return false; }
    }

    public static Task<JsonElement?> QueueToday() => GetJson("/api/v1/queue/today");
    // რიგის გადალაგება
    public static async Task<bool> QueueReorder(long[] ids, long doctorId)
    {
        try
        {
            // The ids go in array order, together with the doctor whose queue is being reordered.
            var content = new StringContent(JsonSerializer.Serialize(new { ids, doctorId }), Encoding.UTF8, "application/json");
            var req = new HttpRequestMessage(HttpMethod.Post, "/api/v1/queue/reorder") { Content = content };
            if (!string.IsNullOrEmpty(Token)) req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Token);
            return (await _http.SendAsync(req)).IsSuccessStatusCode;
        }
        catch { return false; }
    }

    // --- რეცეფციიდან ექიმთან გამოძახება ---
    public static Task<JsonElement?> QueueFreeDoctors() => GetJson("/api/v1/queue/free-doctors");
    /// <summary>
    /// Both entry points share QueueCallRaw and differ only in the body, { doctorId } or { ticketId
    /// }.
    /// </summary>
    public static Task<(bool ok, int number, string code, string doctor, string error)> QueueCallReception(long doctorId)
        => QueueCallRaw(new { doctorId });
    public static Task<(bool ok, int number, string code, string doctor, string error)> QueueCallTicket(long ticketId)
        => QueueCallRaw(new { ticketId });
    static async Task<(bool ok, int number, string code, string doctor, string error)> QueueCallRaw(object body)
    {
        try
        {
            var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            var req = new HttpRequestMessage(HttpMethod.Post, "/api/v1/queue/call") { Content = content };
            if (!string.IsNullOrEmpty(Token)) req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Token);
            var resp = await _http.SendAsync(req);
            var body2 = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
            {
                // The server's "error" string is used when it is present and is a string.
                // Otherwise the message below includes the status, for example one ending "(403)".
                string err = ""; try { var e = JsonSerializer.Deserialize<JsonElement>(body2); if (e.TryGetProperty("error", out var er) && er.ValueKind == JsonValueKind.String) err = er.GetString() ?? ""; } catch { }
                if (err == "") err = "სერვერმა უარი თქვა (" + (int)resp.StatusCode + ")";
                return (false, 0, "", "", err);
            }
            var o = JsonSerializer.Deserialize<JsonElement>(body2);
            // Missing or wrongly typed fields default to 0 or an empty string, and the call still
            // counts as ok.
            int num = o.TryGetProperty("number", out var n) && n.ValueKind == JsonValueKind.Number ? n.GetInt32() : 0;
            string code = o.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() ?? "" : "";
            string doctor = o.TryGetProperty("doctor", out var d) && d.ValueKind == JsonValueKind.String ? d.GetString() ?? "" : "";
            return (true, num, code, doctor, "");
        }
        catch { return (false, 0, "", "", "სერვერთან კავშირი ვერ დამყარდა"); }
    }
}
