/*
 * Wraps the clinic backend's HTTP endpoints for patient cards, card merging and relinking, merge
 * requests, booking, document forms and doctor schedules. Most methods send through PostRawStatus,
 * PostRaw, GetJson, GetBytes or PutOk, then turn the status, parsed JSON and network-failure flag
 * into an ok flag, a result record and a user-facing message from ErrPat. A few build an
 * HttpRequestMessage themselves, add a Bearer header only when Token is non-empty, and send it on
 * the shared _http client. Those catch exceptions and report failure as a value. Parsed roots are
 * cloned so the returned JsonElement outlives its JsonDocument.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace GalveLix;

/// <summary>
/// Client for the clinic's LAN backend.
/// </summary>
public static partial class ApiClient
{
    /// <summary>Текст ошибки для пользователя: сообщение сервера из поля
    /// <c>error</c>, если оно есть, иначе — по статусу.</summary>
    private static string ErrPat(int st, JsonElement? j, bool neterr)
    {
        // The transport flag is checked first, because after a connection failure the status and
        // body mean nothing and a fixed connection message is the only honest answer.
        if (neterr) return "სერვერთან კავშირი ვერ დამყარდა";
        // A non-empty server "error" field wins over every status-based text, so the server's own
        // wording reaches the user unchanged.
        var m = S(j, "error");
        if (m.Length > 0) return m;
        // Fallback by status alone: 404 and 405 share one message, and any code of 500 or more
        // embeds the number, so 503 yields the server-error text with "(503)". Unmatched codes
        // such as 418, or a 2xx reaching here, give the generic text followed by the code.
        return st switch
        {
            400 => "არასწორი მონაცემები",
            401 => "სესიას ვადა გაუვიდა — გამოდით და თავიდან შედით",
            403 => "ამ მოქმედების უფლება არ გაქვთ",
            404 or 405 => "სერვერი ამ ფუნქციას ჯერ არ უჭერს მხარს — სცადეთ მოგვიანებით",
            409 => "მონაცემები ერთმანეთს ეწინააღმდეგება — განაახლეთ და სცადეთ ხელახლა",
            >= 500 => "სერვერის შეცდომა (" + st + ") — შეამოწმეთ შედეგი და სცადეთ ხელახლა",
            _ => "შეცდომა " + st,
        };
    }

    // ---- Booking: контакт записи ----
    /// <summary>Записывает имя и телефон в запись на приём.</summary>
    public static async Task<(bool ok, string err)> ApptContact(long apptId, string name, string phone)
    {
        var (st, j, neterr) = await PostRawStatus(HttpMethod.Put,
            "/api/v1/booking/appointments/" + apptId + "/contact",
            new { name, phone });
        // Any 2xx counts as success; the response body is not read on success.
        if (st is >= 200 and < 300) return (true, "");
        return (false, ErrPat(st, j, neterr));
    }

    // ---- Patient master record ----
    /// <summary>Обновить карточку пациента: при успехе — <c>pidDeferred</c> и
    /// <c>requestId</c>; 409 — владелец номера; 404 без текста сервера —
    /// карточка не найдена (возможно, уже слита).</summary>
    public static async Task<PatientUpdate> UpdatePatientEx(long uid, object body)
    {
        // On success, pidDeferred and requestId come from the response body. On failure, Pid and
        // Err are chosen below by status.
        var (st, j, neterr) = await PostRawStatus(HttpMethod.Put, "/api/v1/patients/" + uid, body);
        if (st is >= 200 and < 300)
            return new PatientUpdate
            { Ok = true, Status = st, PidDeferred = B(j, "pidDeferred"), RequestId = LN(j, "requestId") };
        // The two specific messages below are used only when the server sent no error text;
        // otherwise ErrPat returns the server's own message.
        var noBody = S(j, "error").Length == 0;
        // Conflict details are parsed only for 409. The 404 card-not-found text also requires a
        // working connection; with neterr set, ErrPat's connection message is used instead.
        return new PatientUpdate
        {
            Status = st,
            Pid = st == 409 ? ParsePidConflict(j) : null,
            Err = st == 409 && noBody ? "ეს პირადი ნომერი უკვე სხვა პაციენტს აქვს"
                : st == 404 && noBody && !neterr ? "პაციენტის ბარათი ვერ მოიძებნა — შესაძლოა სხვა კომპიუტერიდან უკვე გაერთიანდა; გახსენით ხელახლა"
                : ErrPat(st, j, neterr),
        };
    }

    /// <summary>Владелец номера; known=false, если сервер не ответил 200.</summary>
    public static async Task<(bool known, PidConflict? owner)> PidOwner(long uid, string pid)
    {
        // A null pid becomes an empty string before escaping, since Uri.EscapeDataString throws on
        // null. The network flag is discarded, so a connection failure also gives known=false.
        var (st, j, _) = await GetStatus("/api/v1/patients/" + uid + "/pid-owner?pid="
            + Uri.EscapeDataString(pid ?? ""));
        // Only exactly 200 counts as known; another 2xx such as 204 gives (false, null).
        return st == 200 ? (true, ParsePidConflict(j)) : (false, null);
    }

    /// <summary>
    /// Adds up every integer value inside the named object property and returns 0 when the root or
    /// the property is missing or not an object. Non-numbers and numbers that do not fit Int64,
    /// such as 1.5, are skipped: {"moved":{"visits":3,"files":2,"note":"x"}} gives 5.
    /// </summary>
    private static long SumNumbers(JsonElement? j, string name)
    {
        long t = 0;
        if (j is { ValueKind: JsonValueKind.Object } && j.Value.TryGetProperty(name, out var o)
            && o.ValueKind == JsonValueKind.Object)
            foreach (var p in o.EnumerateObject())
                if (p.Value.ValueKind == JsonValueKind.Number && p.Value.TryGetInt64(out var v)) t += v;
        return t;
    }

    /// <summary>Слияние карт: переносит данные из <paramref name="fromUid"/> в
    /// <paramref name="toUid"/>. <paramref name="force"/> — при расхождении
    /// идентификационных полей; <paramref name="dryRun"/> — только
    /// предпросмотр без записи; <paramref name="reason"/> — комментарий.</summary>
    public static async Task<MergeResult> MergePatient(long fromUid, long toUid,
        bool force, bool dryRun, string? reason = null,
        string? nameFirst = null, string? nameLast = null)
    {
        // A blank or whitespace-only reason is sent as null, anything else trimmed. The request
        // goes with _httpSlow as its client argument.
        var (st, j, neterr) = await PostRawStatus(HttpMethod.Post,
            "/api/v1/patients/" + fromUid + "/merge-into/" + toUid,
            new { dryRun, force, reason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim(),
                  nameFirst, nameLast }, _httpSlow);
        // Success needs both a 2xx status and a body without "ok": false. A 200 carrying
        // {"ok":false} with no error text drops to the failure branch, and ErrPat returns the
        // generic text with 200.
        if (st is >= 200 and < 300 && !(j is { } jj && jj.ValueKind == JsonValueKind.Object
            && jj.TryGetProperty("ok", out var bad) && bad.ValueKind == JsonValueKind.False))
        {
            // The copied-file count sits in a nested "files" object and stays 0 when that object
            // is absent.
            long copied = 0;
            if (j is { } jf && jf.ValueKind == JsonValueKind.Object
                && jf.TryGetProperty("files", out var fo) && fo.ValueKind == JsonValueKind.Object)
                copied = LN(fo, "copied");
            // ToUid keeps the server's value only when positive and otherwise falls back to the
            // requested toUid. Filled and Warnings are never null, only empty.
            return new MergeResult
            {
                Ok = true, Status = st,
                DryRun = B(j, "dryRun"),
                NameApplied = B(j, "nameApplied"),
                MergeId = LN(j, "mergeId"),
                ToUid = LN(j, "toUid") is > 0 and var tu ? tu : toUid,
                Moved = SumNumbers(j, "moved"),
                FilesCopied = copied,
                Filled = SA(j, "filled") ?? Array.Empty<string>(),
                Warnings = SA(j, "warnings") ?? Array.Empty<string>(),
            };
        }
        // NeedsAdmin and PidMismatch can only be true on 409. A network failure gets a
        // merge-specific message instead of ErrPat's general connection text.
        return new MergeResult
        {
            Status = st,
            NeedsAdmin = st == 409 && B(j, "needsAdmin"),
            PidMismatch = st == 409 && B(j, "pidMismatch"),
            Err = neterr
                ? "სერვერთან კავშირი გაწყდა — შეამოწმეთ, გაერთიანდა თუ არა ბარათი, და სცადეთ ხელახლა"
                : ErrPat(st, j, neterr),
        };
    }

    /// <summary>Read-only сравнение двух карт.</summary>
    public static Task<JsonElement?> MergeCompare(long a, long b)
        => GetJson("/api/v1/patients/merge-compare?a=" + a + "&b=" + b);

    /// <summary>Перенос привязки записи/визита на другую карту.</summary>
    public static async Task<RelinkResult> RelinkEncounter(long fromUid, long toUid,
        long apptId, long visitId, bool dryRun = false)
    {
        // Non-positive apptId or visitId is sent as null, so the server receives only the ids the
        // caller actually supplied.
        var (st, j, neterr) = await PostRawStatus(HttpMethod.Post,
            "/api/v1/patients/" + fromUid + "/relink-encounter",
            new { toUid, apptId = apptId > 0 ? apptId : (long?)null,
                  visitId = visitId > 0 ? visitId : (long?)null, dryRun }, _httpSlow);
        // Uses the same rule as the merge: 2xx and no "ok": false. On success it reports dryRun,
        // the summed "moved" counts and the warnings.
        if (st is >= 200 and < 300 && !(j is { } jj && jj.ValueKind == JsonValueKind.Object
            && jj.TryGetProperty("ok", out var bad) && bad.ValueKind == JsonValueKind.False))
            return new(true, st, "", B(j, "dryRun"), SumNumbers(j, "moved"),
                SA(j, "warnings") ?? Array.Empty<string>());
        // A failed relink always reports dryRun false, zero moved and no warnings, whatever the
        // body held.
        return new(false, st, neterr
            ? "სერვერთან კავშირი გაწყდა — შეამოწმეთ, გადაება თუ არა ვიზიტი, და სცადეთ ხელახლა"
            : ErrPat(st, j, neterr), false, 0, Array.Empty<string>());
    }

    /// <summary>Заявка на слияние; existing=true — заявка на пару уже есть.</summary>
    public static async Task<(long id, bool existing, string err)> MergeRequestCreate(
        long fromUid, string pid,
        long apptId, long visitId, string first, string last, string dob, string phone,
        string reason, string note)
    {
        // The personal number is sent under the name emrPid. Zero or negative appointment and
        // visit ids become null, as in the relink call.
        var (st, j, neterr) = await PostRawStatus(HttpMethod.Post,
            "/api/v1/patients/merge-requests",
            new { fromUid, emrPid = pid, apptId = apptId > 0 ? apptId : (long?)null,
                  visitId = visitId > 0 ? visitId : (long?)null,
                  first, last, dob, phone, reason, note });
        // A 2xx without a positive "id" is treated as failure, and then ErrPat yields the server's
        // error text or the generic text with the 2xx code.
        if (st is >= 200 and < 300 && LN(j, "id") > 0)
            return (LN(j, "id"), B(j, "existing"), "");
        // A connection failure gets a request-specific message; id 0 and existing=false mark
        // failure.
        return (0, false, neterr ? "სერვერთან კავშირი გაწყდა — მოთხოვნა არ გაიგზავნა, სცადეთ ხელახლა" : ErrPat(st, j, neterr));
    }
    /// <summary>Список заявок на слияние.</summary>
    public static Task<JsonElement?> MergeRequestList() => GetJson("/api/v1/patients/merge-requests");
    /// <summary>Действие над заявкой (например, approve). Ответ сервера
    /// возвращается и при ошибке; approve идёт через медленный клиент.</summary>
    public static async Task<(bool ok, string err, JsonElement? resp)> MergeRequestAction(
        long id, string action, object? body = null)
    {
        // A null body becomes an empty object, so every action posts a JSON body. Only the
        // "approve" action passes _httpSlow; other actions pass null.
        var (st, j, neterr) = await PostRawStatus(HttpMethod.Post,
            "/api/v1/patients/merge-requests/" + id + "/" + action, body ?? new { },
            action == "approve" ? _httpSlow : null);
        // The parsed response is returned on both branches so callers can read server details even
        // after a refusal.
        if (st is >= 200 and < 300) return (true, "", j);
        return (false, neterr
            ? "სერვერთან კავშირი გაწყდა — შეამოწმეთ მოთხოვნის სტატუსი და სცადეთ ხელახლა" : ErrPat(st, j, neterr), j);
    }

    /// <summary>
    /// Sends a GET request itself so it can return the raw status alongside the parsed body. Any
    /// exception while sending or reading gives status 0, null JSON and neterr=true.
    /// </summary>
    private static async Task<(int status, JsonElement? json, bool neterr)> GetStatus(string path)
    {
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Get, path);
            if (!string.IsNullOrEmpty(Token)) // sessioned admin endpoints
                req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Token);
            var resp = await _http.SendAsync(req);
            var txt = await resp.Content.ReadAsStringAsync();
            JsonElement? j = null;
            // An empty or unparsable body leaves the JSON null but keeps the real status; the
            // parse error is swallowed.
            try { if (!string.IsNullOrWhiteSpace(txt)) j = JsonDocument.Parse(txt).RootElement.Clone(); } catch { }
            return ((int)resp.StatusCode, j, false);
        }
        catch { return (0, null, true); }
    }

    /// <summary>Освобождает номер телефона этой карты. ok=false — сервер/сеть
    /// недоступны или отказ.</summary>
    public static async Task<(bool ok, string previous)> ReleasePhone(long uid)
    {
        // Takes the raw response text rather than parsed JSON and accepts only status 200.
        var (st, txt, neterr) = await PostRaw("/api/v1/patients/" + uid + "/release-phone", new { });
        if (neterr || st != 200) return (false, "");
        // Once the server has answered 200, a body that fails to parse still reports ok=true, with
        // an empty previous value.
        try
        {
            var j = JsonDocument.Parse(txt).RootElement.Clone();
            return (true, S(j, "released"));
        }
        catch { return (true, ""); }
    }

    /// <summary>Updates patient meta.</summary>
    public static async Task<bool> UpdatePatientMeta(long uid, object body)
    {
        try
        {
            // The body is serialized with default JsonSerializer options, so property names go out
            // exactly as declared on the passed object.
            var json = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            var req = new HttpRequestMessage(HttpMethod.Put, "/api/v1/patients/" + uid + "/meta") { Content = json };
            if (!string.IsNullOrEmpty(Token))
                req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Token);
            // Only the status class matters; the response body is not read, and any exception
            // becomes false.
            return (await _http.SendAsync(req)).IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>
    /// EscapeDataString runs before GetBytes is called, so a null snum throws at the call site
    /// rather than producing a faulted task.
    /// </summary>
    public static Task<byte[]?> RegistryPhotoBySnum(string snum)
        => GetBytes("/api/v1/registry/photo?snum=" + Uri.EscapeDataString(snum));

    /// <summary>Registry lookup by personal number; null on failure.</summary>
    public static async Task<JsonElement?> RegistryLookup(string pid)
    {
        // Same escaping as the photo lookup, so a null pid throws before any request is sent.
        var data = await GetBytes("/api/v1/registry/lookup?pid=" + Uri.EscapeDataString(pid));
        // A null or zero-length response is treated as no result.
        if (data is not { Length: > 0 }) return null;
        try { return JsonDocument.Parse(data).RootElement.Clone(); }
        catch { return null; }
    }

    /// <summary>
    /// Shared reader for the read-only endpoints below. It returns null for an empty response and
    /// for malformed JSON alike, so callers cannot tell the two apart.
    /// </summary>
    private static async Task<JsonElement?> GetJson(string path)
    {
        var b = await GetBytes(path);
        try { return b is { Length: > 0 } ? JsonDocument.Parse(b).RootElement.Clone() : null; }
        catch { return null; }
    }

    /// <summary>Specialty list.</summary>
    public static Task<JsonElement?> BookingSpecialties()
        => GetJson("/api/v1/booking/specialties");

    /// <summary>Doctors, optionally filtered by specialty.</summary>
    public static Task<JsonElement?> BookingDoctors(string? specialty)
        => GetJson("/api/v1/booking/doctors" +
                   (string.IsNullOrEmpty(specialty) ? "" : "?specialty=" + Uri.EscapeDataString(specialty)));

    /// <summary>Available slots for a doctor on a date (YYYY-MM-DD).</summary>
    public static Task<JsonElement?> BookingSlots(long doctor, string date)
        => GetJson("/api/v1/booking/slots?doctor=" + doctor + "&date=" + date);

    /// <summary>Whole-day booking sheet; specialty and exclude (appointment being
    /// moved) are optional.</summary>
    public static Task<JsonElement?> BookingDay(string date, string? specialty, long exclude = 0)
        => GetJson("/api/v1/booking/day?date=" + date
            + (string.IsNullOrEmpty(specialty) ? "" : "&specialty=" + Uri.EscapeDataString(specialty))
            + (exclude > 0 ? "&exclude=" + exclude : ""));

    /// <summary>Whether a patient already has a recent/upcoming appointment or
    /// registration. Returns null on failure.</summary>
    public static Task<JsonElement?> PatientRecent(long uid)
        => GetJson("/api/v1/booking/patient-recent?uid=" + uid);

    /// <summary>
    /// The patient uid goes into the query unescaped; it is numeric.
    /// </summary>
    public static Task<JsonElement?> DocFormList(long patientUid)
        => GetJson("/api/v1/doc/forms?patient=" + patientUid);
    public static Task<JsonElement?> DocFormGet(long id) => GetJson("/api/v1/doc/forms/" + id);

    /// <summary>Doctor's signature image for a document form; null if unavailable.</summary>
    public static Task<byte[]?> DocFormDoctorSignature(long id)
        => GetBytes("/api/v1/doc/forms/" + id + "/doctor-signature");
    /// <summary>Sends the document form to an e-mail address.</summary>
    public static async Task<(bool ok, string err)> DocFormSetEmail(long formId, string email)
    {
        // Any 2xx is success; otherwise ErrPat builds the message from status, body and network
        // flag.
        var (st, j, neterr) = await PostRawStatus(HttpMethod.Post,
            "/api/v1/doc/forms/" + formId + "/send-email", new { email });
        return st is >= 200 and < 300 ? (true, "") : (false, ErrPat(st, j, neterr));
    }

    /// <summary>Moves a visit to another doctor / date / time.</summary>
    public static Task<bool> ReassignVisit(long visitId, long doctorId, string date, string time)
        => PutOk("/api/v1/visits/" + visitId + "/reassign", new { doctorId, date, time });

    /// <summary>All appointments for a date range / filter (raw query string).</summary>
    public static Task<JsonElement?> BookingJournal(string q)
        => GetJson("/api/v1/booking/appointments?" + q);

    /// <summary>Today's room queue.</summary>
    public static Task<JsonElement?> QueueToday(string date)
        => GetJson("/api/v1/queue/today?date=" + date);

    /// <summary>Visit voucher (visit + appointment).</summary>
    public static Task<JsonElement?> VisitVoucher(long visitId, long appointmentId)
        => GetJson($"/api/v1/visit-voucher?visitId={visitId}&appointmentId={appointmentId}");

    /// <summary>Planned vacations/off-days for one doctor (GET /doctor-off).</summary>
    public static Task<JsonElement?> DoctorOffList(long doctor)
        => GetJson("/api/v1/booking/doctor-off?doctor=" + doctor);

    /// <summary>The signed-in user's appearance prefs in this clinic (AppPrefs); null when none or on failure.</summary>
    public static Task<JsonElement?> MyPrefs() => GetJson("/api/v1/auth/prefs");

    /// <summary>Keeps the signed-in user's appearance prefs on the account (this clinic).</summary>
    public static Task<bool> SaveMyPrefs(JsonElement prefs) => PutOk("/api/v1/auth/prefs", prefs);

    /// <summary>Activates/deactivates a doctor for booking (admin controls).</summary>
    public static async Task<bool> SetDoctorActive(long id, bool active)
    {
        try
        {
            // The JSON body is the single field "active".
            var body = new StringContent(JsonSerializer.Serialize(new { active }), Encoding.UTF8, "application/json");
            var req = new HttpRequestMessage(HttpMethod.Put, "/api/v1/booking/doctors/" + id + "/active") { Content = body };
            if (!string.IsNullOrEmpty(Token))
                req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Token);
            return (await _http.SendAsync(req)).IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>Moves an appointment to another doctor/day/time. Returns server
    /// error text on failure.</summary>
    public static async Task<(bool ok, string error)> RescheduleAppointment(
        long id, long doctorId, string date, string time, int? durationMin)
    {
        // Runs the extended call with force left at false, so the patient-notify flag is sent as
        // true; the blocked flag is dropped.
        var (ok, err, _) = await RescheduleAppointmentEx(id, doctorId, date, time, durationMin);
        return (ok, err);
    }

    /// <summary>Like RescheduleAppointment but also reports whether the server
    /// refused with 409 and <c>blocked</c> set.</summary>
    public static async Task<(bool ok, string error, bool blocked)> RescheduleAppointmentEx(
        long id, long doctorId, string date, string time, int? durationMin, bool force = false)
    {
        try
        {
            // A forced move sends notifyPatient=false together with blocked=true, while a normal
            // move sends force=false and notifyPatient=true. Forcing therefore never asks for a
            // patient notification.
            object body = force
                ? new { doctorId, date, time, durationMin, force = true, notifyPatient = false, blocked = true }
                : new { doctorId, date, time, durationMin, force = false, notifyPatient = true };
            var json = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            var req = new HttpRequestMessage(HttpMethod.Put,
                "/api/v1/booking/appointments/" + id + "/reschedule") { Content = json };
            if (!string.IsNullOrEmpty(Token))
                req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Token);
            var resp = await _http.SendAsync(req);
            if (resp.IsSuccessStatusCode) return (true, "", false);
            // The body is read only on failure, to extract the message and the blocked flag.
            var txt = await resp.Content.ReadAsStringAsync();
            // The default message is used when the body is empty, not JSON or has no string
            // "error".
            string msg = "გადაჯავშნა ვერ მოხერხდა";
            bool blocked = false;
            try
            {
                using var doc = JsonDocument.Parse(txt);
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    if (doc.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String)
                        msg = e.GetString() ?? msg;
                    // Blocked is reported only for 409 and only when the property is literally
                    // true; any other value gives false.
                    if (resp.StatusCode == System.Net.HttpStatusCode.Conflict
                        && doc.RootElement.TryGetProperty("blocked", out var b))
                        blocked = b.ValueKind == JsonValueKind.True;
                }
            }
            catch { }
            // A parse failure is swallowed, so the default message with blocked=false is returned.
            return (false, msg, blocked);
        }
        catch (Exception ex) { return (false, ex.Message, false); }
    }

    /// <summary>Sets/clears a doctor's priority flag.</summary>
    public static async Task<bool> SetDoctorPriority(long id, bool value)
    {
        try
        {
            // The JSON body is the single field "value".
            var body = new StringContent(JsonSerializer.Serialize(new { value }), Encoding.UTF8, "application/json");
            var req = new HttpRequestMessage(HttpMethod.Put, "/api/v1/booking/doctors/" + id + "/priority") { Content = body };
            if (!string.IsNullOrEmpty(Token))
                req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Token);
            return (await _http.SendAsync(req)).IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>Adds a doctor vacation/off period (POST /doctor-off). body = {doctorId,from,to,kind,reason}.</summary>
    public static async Task<bool> AddDoctorOff(object body)
        => (await PostRaw("/api/v1/booking/doctor-off", body)).status == 200;

    /// <summary>
    /// Unlike AddDoctorOff, which needs exactly 200, any 2xx counts here. The parsed body is
    /// returned on both branches, as the created record on success.
    /// </summary>
    public static async Task<(bool ok, JsonElement? created, string err)> AddDoctorOffEx(object body)
    {
        var (st, j, neterr) = await PostRawStatus(HttpMethod.Post, "/api/v1/booking/doctor-off", body);
        return st is >= 200 and < 300 ? (true, j, "") : (false, j, ErrPat(st, j, neterr));
    }

    /// <summary>Moves a doctor's appointments from one day to another;
    /// blockFrom closes the source day, reason is optional.</summary>
    public static async Task<(bool ok, JsonElement? resp, string err)> MoveDay(long docId, string from, string to,
        long[] ids, bool blockFrom, string? reason)
    {
        // The reason is trimmed, and an empty result is sent as null.
        var r = (reason ?? "").Trim();
        var (st, j, neterr) = await PostRawStatus(HttpMethod.Post,
            "/api/v1/booking/doctors/" + docId + "/move-day",
            new { from, to, ids, blockFrom, reason = r.Length > 0 ? r : null });
        return st is >= 200 and < 300 ? (true, j, "") : (false, j, ErrPat(st, j, neterr));
    }

    /// <summary>
    /// The status string is passed through to the server as given.
    /// </summary>
    public static Task<bool> SetMoveContact(long id, string status)
        => PutOk("/api/v1/booking/appointments/" + id + "/move-contact", new { status });

    /// <summary>
    /// Reschedules through PostRawStatus with _httpSlow and returns the server's new and old start
    /// plus the SMS fields for patient and doctor.
    /// </summary>
    public static async Task<ApptMoveResult> RescheduleWithSms(
        long id, long doctorId, string date, string time, int? durationMin,
        bool force, bool notifyPatient, long? coDoctorId = null, bool coForce = false)
    {
        // A duration of null or zero or less is sent as null, and false force or coForce flags are
        // sent as null rather than false; notifyPatient and coDoctorId pass through as given.
        var (st, j, neterr) = await PostRawStatus(HttpMethod.Put,
            "/api/v1/booking/appointments/" + id + "/reschedule",
            new
            {
                doctorId,
                date,
                time,
                durationMin = durationMin is > 0 ? durationMin : null,
                force = force ? true : (bool?)null,
                notifyPatient,
                coDoctorId,
                coForce = coForce ? true : (bool?)null,
            }, _httpSlow);
        // The success record carries start, oldStart and the SMS results; its blocked and
        // co-doctor flags are false.
        if (st is >= 200 and < 300)
            return new(true, st, "", false, S(j, "start"), S(j, "oldStart"),
                S(j, "patientSms"), S(j, "patientSmsInfo"), S(j, "doctorSms"), S(j, "doctorSmsInfo"), false);
        string err;
        if (neterr) err = "სერვერთან კავშირი ვერ დამყარდა — შეამოწმეთ, გადავიდა თუ არა ჯავშანი, და სცადეთ ხელახლა";
        else
        {
            // Message priority: the server's error text first, then specific texts for 404 and
            // 400, then ErrPat for other codes.
            var se = S(j, "error");
            err = se is { Length: > 0 } ? se
                : st == 404 ? "ჯავშანი ვერ მოიძებნა — შესაძლოა უკვე წაიშალა ან გაუქმდა"
                : st == 400 ? "არასწორი თარიღი ან დრო"
                : ErrPat(st, j, neterr);
        }
        // Blocked needs 409 and "blocked". The co-doctor flag needs 409 with both "coBusy" and
        // "coForceable" true, so a busy co-doctor without coForceable gives false.
        return new(false, st, err,
            st == 409 && B(j, "blocked"), "", "", "", "", "", "",
            st == 409 && B(j, "coBusy") && B(j, "coForceable"));
    }
}
