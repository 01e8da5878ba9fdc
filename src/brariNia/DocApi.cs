/*
 * Wraps the doctor-facing REST endpoints of one backend as static async calls that each return the
 * HTTP status code plus the parsed JSON body, if there is one. Most calls go through Send. Send
 * builds the request with Req, which adds the bearer token held by GalveLix.ApiClient and a JSON
 * body. For DELETE it first asks the user for a reason, then sends on one of two shared
 * HttpClients: the ordinary one, or the longer-timeout one used for AI, sending and approval. The
 * status code carries a local meaning too: 499 for a cancelled deletion, 0 for a transport
 * failure. The byte downloads and ApproveForm build their own requests, and the static NotDeployed
 * flag is the one piece of mutable state shared across calls.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace brariNia;

// ── Doctor-facing API, same backend as GalveLix (Authorization Bearer). ─────────────────────
public static class DocApi
{
    /// <summary>
    /// Every path below is relative, so requests resolve against this base through the clients
    /// built from it.
    /// </summary>
    private const string BASE = "https://api.medportal.example";
    /// <summary>
    /// One static client is reused by every ordinary call. Its second construction argument is 30
    /// here, against 150 for the AI client.
    /// </summary>
    private static readonly HttpClient _http = GalveLix.Net.New(BASE, 30);
    // AI and approval endpoints can run long on the server side — they get a longer timeout.
    private static readonly HttpClient _httpAi = GalveLix.Net.New(BASE, 150);

    /// <summary>
    /// The token is read on each call, so a login or token change applies to the next request. A
    /// null or empty token sends the request with no Authorization header. A null body leaves
    /// Content unset. Any other body is serialized with default System.Text.Json options, so
    /// anonymous-object property names keep their declared casing (patientUid, appointmentId).
    /// </summary>
    private static HttpRequestMessage Req(HttpMethod m, string path, object body = null)
    {
        var r = new HttpRequestMessage(m, path);
        if (!string.IsNullOrEmpty(GalveLix.ApiClient.Token))
            r.Headers.TryAddWithoutValidation("Authorization", "Bearer " + GalveLix.ApiClient.Token);
        if (body != null)
            r.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        return r;
    }

    /// <summary>
    /// The code is the HTTP status on a completed exchange, 499 when the user declines a deletion,
    /// and 0 when anything throws. data is null whenever the body is empty or not valid JSON.
    /// </summary>
    private static async Task<(int code, JsonElement? data)> Send(HttpMethod m, string path, object body = null, HttpClient http = null)
    {
        // Every request carries a reason. Deletions prompt first: blank reason = cancelled.
        string reason = "";
        if (m == HttpMethod.Delete)
        {
            // The label is picked by the first substring that matches, in this order. For example,
            // "/api/v1/doc/notes/5" gets the notes label. "/api/v1/doc/procedure-orders/7" misses
            // the first three tests and gets the procedure-cancel label. Any other DELETE path
            // gets the generic label.
            var (ok, r) = await GalveLix.ApiClient.DeleteReason(
                path.Contains("/doc/records/") ? "ვიზიტის ჩანაწერის წაშლა" :
                path.Contains("/doc/forms/") ? "ცნობის / ფორმის წაშლა" :
                path.Contains("/doc/notes/") ? "შენიშვნის წაშლა" :
                path.Contains("/procedure-orders/") ? "პროცედურის გაუქმება" :
                path.Contains("/form-templates/") ? "შაბლონის წაშლა" : "წაშლა");
            // A declined prompt never reaches the network. Callers get a synthetic object with an
            // "error" property, so code that reads "error" through JS still finds a message.
            if (!ok) return (499, JsonDocument.Parse("{\"error\":\"წაშლა გაუქმდა\"}").RootElement.Clone());
            reason = r;
        }
        // Any exception in this block is swallowed and becomes (0, null); a timeout or DNS failure
        // is one example. A caller can therefore tell a transport failure from a server answer
        // only by code 0.
        try
        {
            // The using disposes the request and its content once the response has been read.
            using var req = Req(m, path, body);
            GalveLix.ApiClient.AddReason(req, reason);
            // A null http argument falls back to the 30 client. Only callers that pass _httpAi get
            // the longer one.
            using var resp = await (http ?? _http).SendAsync(req).ConfigureAwait(false);
            int code = (int)resp.StatusCode;
            // This class only ever sets the flag and never resets it, so one 404 leaves it true
            // for the rest of the process.
            if (code == 404) NotDeployed = true;   // endpoint missing server-side — flagged for deploy
            byte[] bytes = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            // An empty body, as with a 204, gives (code, null) without trying to parse.
            if (bytes.Length == 0) return (code, null);
            // Clone detaches the element from its JsonDocument so it stays valid after return. A
            // non-JSON body, such as an HTML error page, keeps its status code but yields null
            // data.
            try { return (code, JsonDocument.Parse(bytes).RootElement.Clone()); }
            catch { return (code, null); }
        }
        catch { return (0, null); }
    }

    /// <summary>Set when an endpoint returns HTTP 404 (not yet deployed server-side) so the UI
    /// can say "pending deployment" instead of a generic error.</summary>
    public static bool NotDeployed;

    // ── Read ────────────────────────────────────────────────────────────────
    public static Task<(int, JsonElement?)> MyDay(string date) => Send(HttpMethod.Get, $"/api/v1/doc/my-day?date={Uri.EscapeDataString(date)}");
    public static Task<(int, JsonElement?)> MyJournal() => Send(HttpMethod.Get, "/api/v1/doc/my-journal");
    public static Task<(int, JsonElement?)> MyPrescriptions() => Send(HttpMethod.Get, "/api/v1/doc/my-prescriptions");
    public static Task<(int, JsonElement?)> MyForms() => Send(HttpMethod.Get, "/api/v1/doc/my-forms");

    // ── Records ─────────────────────────────────────────────────────────────
    public static Task<(int, JsonElement?)> CreateRecord(long patientUid, long? appointmentId, long? visitId)
        => Send(HttpMethod.Post, "/api/v1/doc/records", new { patientUid, appointmentId, visitId });
    /// <summary>
    /// The caller's object is serialized as it stands, so its property names define the payload.
    /// </summary>
    public static Task<(int, JsonElement?)> PutRecord(long id, object body) => Send(HttpMethod.Put, $"/api/v1/doc/records/{id}", body);
    /// <summary>
    /// A POST with no body: Send leaves Content null.
    /// </summary>
    public static Task<(int, JsonElement?)> Sign(long id) => Send(HttpMethod.Post, $"/api/v1/doc/records/{id}/sign");
    public static Task<(int, JsonElement?)> GetRecord(long id) => Send(HttpMethod.Get, $"/api/v1/doc/records/{id}");
    public static Task<(int, JsonElement?)> RecordVersions(long id) => Send(HttpMethod.Get, $"/api/v1/doc/records/{id}/versions");
    /// <summary>
    /// This path sits under /patients rather than /doc, like the medcard calls.
    /// </summary>
    public static Task<(int, JsonElement?)> PatientRecords(long uid) => Send(HttpMethod.Get, $"/api/v1/patients/{uid}/doc-records");
    /// <summary>Exam status of a record: "__send_to_exams" sends it to the exams, "__before_exam" or "" marks it
    /// not yet examined. info = the server's message or error text.</summary>
    public static async Task<(bool ok, string info, JsonElement? data, int code)> SendToExams(long recordId, string nextKey, bool force)
    {
        // Sent as {"key": nextKey, "force": force}. The exam-key path holds no DELETE, so no
        // reason prompt applies.
        var (code, j) = await Send(HttpMethod.Post, $"/api/v1/doc/records/{recordId}/exam-key", new { key = nextKey, force });
        // If data is a JSON object, a non-empty "error" wins; otherwise "message" is used, or ""
        // when it is absent. A null or non-object body gives "". For example,
        // {"error":"","message":"ok"} yields "ok", and {"error":"x","message":"y"} yields "x". JS
        // also returns numbers and booleans as their text, and any other kind as "".
        string info = j is { ValueKind: JsonValueKind.Object } o ? (JS(o, "error") is { Length: > 0 } e ? e : JS(o, "message")) : "";
        // Success means exactly 200. A 201 or 204 reports ok=false, and the caller still gets the
        // code to check.
        return (code == 200, info, j, code);
    }
    /// <summary>
    /// The query is escaped, so spaces and '&amp;' in a search term stay inside q. An empty q is
    /// still sent as "q=".
    /// </summary>
    public static Task<(int, JsonElement?)> Icd10(string q) => Send(HttpMethod.Get, $"/api/v1/doc/icd10?q={Uri.EscapeDataString(q)}");

    // ── Integrations ────────────────────────────────────────────────────────
    public static Task<(int, JsonElement?)> ErxTest() => Send(HttpMethod.Get, "/api/v1/doc/eprescription/test");
    public static Task<(int, JsonElement?)> ErxCredsGet() => Send(HttpMethod.Get, "/api/v1/doc/eprescription/credentials");
    /// <summary>
    /// The credentials travel as a JSON body {"user", "pwd"} on the ordinary client.
    /// </summary>
    public static Task<(int, JsonElement?)> ErxCredsSave(string user, string pwd) => Send(HttpMethod.Put, "/api/v1/doc/eprescription/credentials", new { user, pwd });
    public static Task<(int, JsonElement?)> EhrTest() => Send(HttpMethod.Get, "/api/v1/doc/ehr/test");
    /// <summary>INN search against the national catalog.</summary>
    public static Task<(int, JsonElement?)> ErxProducts(string q) => Send(HttpMethod.Get, $"/api/v1/doc/eprescription/products?q={Uri.EscapeDataString(q)}");
    /// <summary>
    /// Both ids go into the path, and the caller's object is posted unchanged.
    /// </summary>
    public static Task<(int, JsonElement?)> SubmitErx(long recordId, long rxId, object body) => Send(HttpMethod.Post, $"/api/v1/doc/records/{recordId}/rx/{rxId}/submit-erx", body);
    /// <summary>MOH prescription-notification for the chronic-patient panel — read the saved
    /// one / submit one.</summary>
    public static Task<(int, JsonElement?)> MohPnGet(long patientUid) => Send(HttpMethod.Get, $"/api/v1/doc/patients/{patientUid}/moh-pn");
    public static Task<(int, JsonElement?)> MohPnSave(long patientUid, object body) => Send(HttpMethod.Post, $"/api/v1/doc/patients/{patientUid}/moh-pn", body);
    /// <summary>
    /// A POST with no body, on the ordinary client.
    /// </summary>
    public static Task<(int, JsonElement?)> SubmitEhr(long recordId) => Send(HttpMethod.Post, $"/api/v1/doc/records/{recordId}/submit-ehr");

    // ── Procedure orders (doctor → nurse ward queue) ──
    public static Task<(int, JsonElement?)> Catalog() => Send(HttpMethod.Get, "/api/v1/catalog");
    /// <summary>
    /// The patient uid is a long, so it is interpolated without escaping.
    /// </summary>
    public static Task<(int, JsonElement?)> ProcedureOrders(long patientUid) => Send(HttpMethod.Get, $"/api/v1/doc/procedure-orders?patient={patientUid}");
    public static Task<(int, JsonElement?)> CreateProcedureOrder(object body) => Send(HttpMethod.Post, "/api/v1/doc/procedure-orders", body);
    /// <summary>
    /// This goes through the DELETE branch of Send. The path matches "/procedure-orders/", so the
    /// reason prompt shows the procedure-cancel label.
    /// </summary>
    public static Task<(int, JsonElement?)> CancelProcedureOrder(long id) => Send(HttpMethod.Delete, $"/api/v1/doc/procedure-orders/{id}");

    // ── Patient timeline notes ──
    public static Task<(int, JsonElement?)> Notes(long patientUid) => Send(HttpMethod.Get, $"/api/v1/doc/notes?patient={patientUid}");
    /// <summary>
    /// The patient is passed in the query string, separate from the posted note body.
    /// </summary>
    public static Task<(int, JsonElement?)> CreateNote(long patientUid, object body) => Send(HttpMethod.Post, $"/api/v1/doc/notes?patient={patientUid}", body);
    public static Task<(int, JsonElement?)> PutNote(long id, object body) => Send(HttpMethod.Put, $"/api/v1/doc/notes/{id}", body);
    /// <summary>
    /// This matches "/doc/notes/", so the prompt shows the notes label before anything is sent.
    /// </summary>
    public static Task<(int, JsonElement?)> DeleteNote(long id) => Send(HttpMethod.Delete, $"/api/v1/doc/notes/{id}");

    /// <summary>Doctor's signature stamp for a form — PNG bytes, or null when the doctor has
    /// none or on any error, so form generation never breaks.</summary>
    public static async Task<byte[]> FormDoctorSignature(long formId)
    {
        // This bypasses Send. No reason header is added, a 404 does not set NotDeployed, and the
        // 30 client is used. Every failure path returns null rather than a code.
        try
        {
            using var req = Req(HttpMethod.Get, $"/api/v1/doc/forms/{formId}/doctor-signature");
            using var resp = await _http.SendAsync(req).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;
            var bytes = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            // An empty successful body counts as "no signature": 0 bytes gives null, and 0 bytes
            // is never returned.
            return bytes.Length > 0 ? bytes : null;
        }
        catch { return null; }
    }

    /// <summary>Calling doctor's saved signature PNG — null when unset or on any error.
    /// Same convention as FormDoctorSignature.</summary>
    public static async Task<byte[]> MySignature()
    {
        // Same pattern as FormDoctorSignature: any non-success status, an empty body or an
        // exception all give null.
        try
        {
            using var req = Req(HttpMethod.Get, "/api/v1/doc/my-signature");
            using var resp = await _http.SendAsync(req).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;
            var bytes = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            return bytes.Length > 0 ? bytes : null;
        }
        catch { return null; }
    }

    // ── Medical card — single shared patient card ──
    public static Task<(int, JsonElement?)> GetMedcard(long uid) => Send(HttpMethod.Get, $"/api/v1/patients/{uid}/medcard");
    /// <summary>
    /// A PUT with the caller's object as the whole medcard payload; no reason prompt, since this is
    /// not a DELETE.
    /// </summary>
    public static Task<(int, JsonElement?)> PutMedcard(long uid, object body) => Send(HttpMethod.Put, $"/api/v1/patients/{uid}/medcard", body);
    public static Task<(int, JsonElement?)> MedcardVersions(long uid) => Send(HttpMethod.Get, $"/api/v1/patients/{uid}/medcard/versions");

    // ── Caller-display control (drives the waiting-room TV) ──
    public static Task<(int, JsonElement?)> QueueCall(long ticketId = 0, long visitId = 0, long appointmentId = 0) => Send(HttpMethod.Post, "/api/v1/doc/queue/call", new { ticketId, visitId, appointmentId });
    /// <summary>
    /// Sent as {"available": true|false}.
    /// </summary>
    public static Task<(int, JsonElement?)> SetFree(bool available) => Send(HttpMethod.Post, "/api/v1/doc/free", new { available });
    /// <summary>The doctor's "am I free" + queue status.</summary>
    public static Task<(int, JsonElement?)> MyStatus() => Send(HttpMethod.Get, "/api/v1/doc/me/status");
    // ── Ticket workflow
    public static Task<(int, JsonElement?)> ResendSms(long ticketId) => Send(HttpMethod.Post, "/api/v1/doc/queue/resend-sms", new { ticketId });
    /// <summary>
    /// The ticket id goes in a JSON body {"ticketId"}, not in the path. The same holds for skip and
    /// return below.
    /// </summary>
    public static Task<(int, JsonElement?)> QueueRecall(long ticketId) => Send(HttpMethod.Post, "/api/v1/doc/queue/recall", new { ticketId });
    public static Task<(int, JsonElement?)> QueueSkip(long ticketId) => Send(HttpMethod.Post, "/api/v1/doc/queue/skip", new { ticketId });
    public static Task<(int, JsonElement?)> QueueReturn(long ticketId) => Send(HttpMethod.Post, "/api/v1/doc/queue/return", new { ticketId });

    // ── Forms ────
    public static Task<(int, JsonElement?)> FormCatalog() => Send(HttpMethod.Get, "/api/v1/doc/form-catalog");
    public static Task<(int, JsonElement?)> Forms(long patientUid) => Send(HttpMethod.Get, $"/api/v1/doc/forms?patient={patientUid}");
    /// <summary>One form incl. its full dataJson.</summary>
    public static Task<(int, JsonElement?)> GetForm(long id) => Send(HttpMethod.Get, $"/api/v1/doc/forms/{id}");
    /// <summary>One stored version of a form.</summary>
    public static Task<(int, JsonElement?)> GetFormVersion(long id, int version) => Send(HttpMethod.Get, $"/api/v1/doc/forms/{id}/versions/{version}");
    public static Task<(int, JsonElement?)> CreateForm(object body) => Send(HttpMethod.Post, "/api/v1/doc/forms", body);
    public static Task<(int, JsonElement?)> PutForm(long id, object body) => Send(HttpMethod.Put, $"/api/v1/doc/forms/{id}", body);
    /// <summary>
    /// A POST with no body. Signing has no reason prompt, because only DELETE prompts.
    /// </summary>
    public static Task<(int, JsonElement?)> SignForm(long id) => Send(HttpMethod.Post, $"/api/v1/doc/forms/{id}/sign");
    /// <summary>AI error correction of a form (not a rewrite).</summary>
    public static Task<(int, JsonElement?)> AiCopyForm(long id) => Send(HttpMethod.Post, $"/api/v1/doc/forms/{id}/ai-copy", null, _httpAi);
    /// <summary>AI extract-and-fill: free patient text → proposed structured fields.</summary>
    public static Task<(int, JsonElement?)> AiFillForm(long id) => Send(HttpMethod.Post, $"/api/v1/doc/forms/{id}/ai-fill", null, _httpAi);
    /// <summary>Soft-delete a form.</summary>
    public static Task<(int, JsonElement?)> DeleteForm(long id) => Send(HttpMethod.Delete, $"/api/v1/doc/forms/{id}");
    /// <summary>Restore a soft-deleted form.</summary>
    public static Task<(int, JsonElement?)> RestoreForm(long id) => Send(HttpMethod.Post, $"/api/v1/doc/forms/{id}/restore");
    /// <summary>Trash bin: the doctor's own soft-deleted forms.</summary>
    public static Task<(int, JsonElement?)> DeletedForms() => Send(HttpMethod.Get, "/api/v1/doc/forms/deleted");
    /// <summary>
    /// This matches "/doc/records/", so the prompt shows the visit-record label. A blank reason
    /// returns 499 without a request.
    /// </summary>
    public static Task<(int, JsonElement?)> DeleteRecord(long id) => Send(HttpMethod.Delete, $"/api/v1/doc/records/{id}");
    /// <summary>Restore a soft-deleted visit record by its deleted-row id.</summary>
    public static Task<(int, JsonElement?)> RestoreRecord(long deletedId) => Send(HttpMethod.Post, $"/api/v1/doc/records/deleted/{deletedId}/restore");
    /// <summary>
    /// This path contains no DELETE, so it is a plain GET, even though it lists deleted rows.
    /// </summary>
    public static Task<(int, JsonElement?)> DeletedRecords() => Send(HttpMethod.Get, "/api/v1/doc/records/deleted");
    /// <summary>Trash bin Files section: the doctor's own soft-deleted files.</summary>
    public static Task<(int, JsonElement?)> DeletedFiles() => Send(HttpMethod.Get, "/api/v1/doc/files/deleted");
    /// <summary>Revise = clone a form back to draft.</summary>
    public static Task<(int, JsonElement?)> ReviseForm(long id) => Send(HttpMethod.Post, $"/api/v1/doc/forms/{id}/revise");
    /// <summary>Require-approval toggle for a form.</summary>
    public static Task<(int, JsonElement?)> FormApproval(long id, bool require) => Send(HttpMethod.Post, $"/api/v1/doc/forms/{id}/approval", new { requireApproval = require });
    /// <summary>Clinic approver queue.</summary>
    public static Task<(int, JsonElement?)> FormApprovals() => Send(HttpMethod.Get, "/api/v1/doc/forms/approvals");
    /// <summary>Reject a form pending approval.</summary>
    public static Task<(int, JsonElement?)> RejectForm(long id, string note) => Send(HttpMethod.Post, $"/api/v1/doc/forms/{id}/reject", new { note });
    /// <summary>Send a form by email.</summary>
    public static Task<(int, JsonElement?)> SetFormEmail(long id, string email) => Send(HttpMethod.Post, $"/api/v1/doc/forms/{id}/send-email", new { email });
    /// <summary>Approve a form, optionally uploading its PDF. 404 → NotDeployed.</summary>
    public static async Task<(int, JsonElement?)> ApproveForm(long id, byte[] pdf, string fileName)
    {
        // The request is built by hand instead of through Req and Send because the body is
        // multipart. So no reason header is attached and no deletion prompt applies, but the
        // token, the 404 flag and the parsing rules mirror Send.
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, $"/api/v1/doc/forms/{id}/approve");
            if (!string.IsNullOrEmpty(GalveLix.ApiClient.Token))
                req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + GalveLix.ApiClient.Token);
            using var form = new MultipartFormDataContent();
            // With a null or empty pdf, the multipart body is still sent, just with no parts.
            if (pdf != null && pdf.Length > 0)
            {
                var part = new ByteArrayContent(pdf);
                part.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/pdf");
                // The server receives the PDF in the form field "file". A blank or whitespace
                // fileName falls back to "document.pdf".
                form.Add(part, "file", string.IsNullOrWhiteSpace(fileName) ? "document.pdf" : fileName);
            }
            req.Content = form;
            // The server runs the whole approval chain inside this request — long timeout client.
            using var resp = await _httpAi.SendAsync(req).ConfigureAwait(false);
            int code = (int)resp.StatusCode;
            // The 404 handling matches Send: the shared flag is set and the code is still
            // returned.
            if (code == 404) NotDeployed = true;
            byte[] bytes = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            if (bytes.Length == 0) return (code, null);
            // As in Send, an empty body gives null data, a non-JSON body gives null data with its
            // code, and the root is cloned so it outlives the parsed document.
            try { return (code, JsonDocument.Parse(bytes).RootElement.Clone()); }
            catch { return (code, null); }
        }
        catch { return (0, null); }  // transport failure
    }

    /// <summary>First step of the two-step approval: server-side preparation of the form.</summary>
    public static Task<(int, JsonElement?)> ApprovePrepare(long id) => Send(HttpMethod.Post, $"/api/v1/doc/forms/{id}/approve-prepare");

    /// <summary>
    /// This goes on the long-timeout client. The four values are posted together, so the server
    /// receives both channel flags and both addresses even when a flag is false.
    /// </summary>
    public static Task<(int, JsonElement?)> SendForm(long id, string phone, string email, bool sms, bool mail)
        => Send(HttpMethod.Post, $"/api/v1/doc/forms/{id}/send", new { phone, email, sms, mail }, _httpAi);

    // ── Form №100 ──
    public static Task<(int, JsonElement?)> Form100Mine() => Send(HttpMethod.Get, "/api/v1/form100/mine");
    /// <summary>
    /// A POST with no body, on the ordinary client.
    /// </summary>
    public static Task<(int, JsonElement?)> Form100Form(long id) => Send(HttpMethod.Post, $"/api/v1/form100/{id}/form");
    /// <summary>Form №100 dissemination timeline.</summary>
    public static Task<(int, JsonElement?)> Form100Events(long id) => Send(HttpMethod.Get, $"/api/v1/form100/{id}/events");
    /// <summary>File number <paramref name="i"/> of a Form №100 — null when missing or on any error.</summary>
    public static async Task<byte[]> Form100File(long id, int i)
    {
        try
        {
            // The file index goes in the query string, and the path is outside /doc. Errors give
            // null as in the other byte downloads.
            using var req = Req(HttpMethod.Get, $"/api/v1/form100/{id}/file?i={i}");
            using var resp = await _http.SendAsync(req).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;
            var bytes = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            return bytes.Length > 0 ? bytes : null;
        }
        catch { return null; }
    }

    // ── Form templates ──
    public static Task<(int, JsonElement?)> FormTemplates(string formType) => Send(HttpMethod.Get, $"/api/v1/doc/form-templates?formType={Uri.EscapeDataString(formType)}");
    public static Task<(int, JsonElement?)> CreateTemplate(object body) => Send(HttpMethod.Post, "/api/v1/doc/form-templates", body);
    /// <summary>
    /// This matches "/form-templates/", so the prompt shows the template label before the DELETE is
    /// sent.
    /// </summary>
    public static Task<(int, JsonElement?)> DeleteTemplate(long id) => Send(HttpMethod.Delete, $"/api/v1/doc/form-templates/{id}");

    // ── tiny element-read helpers ───────────────────────────────────────────
    public static string JS(JsonElement e, string k) => e.TryGetProperty(k, out var v)
        ? (v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "") : (v.ValueKind is JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False ? v.ToString() : "")) : "";
    /// <summary>
    /// A missing property, or a value that is not a JSON number (such as the string "42"), gives 0.
    /// GetInt64 throws for a number with a fraction or one outside the long range, for example 1.5.
    /// </summary>
    public static long JN(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : 0;
}
