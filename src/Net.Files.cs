/*
 * Fetches clinic and patient images, lists a patient's stored files, and uploads one file as
 * multipart form data, all through the shared ApiClient request helpers. Every image and file read
 * goes through GetBytes, so any failure shows up as null, and only NavBackground turns that null
 * into an empty array. UploadPatientFile reads a local file and passes its bytes to
 * UploadPatientBytes. UploadPatientBytes sends them on _httpSlow and reports the outcome as an
 * (ok, fileName, err) tuple instead of throwing.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace GalveLix;

public static partial class ApiClient
{
    // ───────────── images ─────────────
    public static async Task<byte[]> NavBackground(string role)
        => await GetBytes("/api/v1/clinic/nav-background?role=" + Uri.EscapeDataString(role)) ?? Array.Empty<byte>();
    public static Task<byte[]?> ClinicLogo() => GetBytes("/api/v1/clinic/logo");
    public static Task<byte[]?> PatientPhoto(long uid) => GetBytes($"/api/v1/patients/{uid}/photo");
    public static Task<byte[]?> BookingStaffPhoto(long uid) => GetBytes($"/api/v1/booking/staff/{uid}/photo");

    // ───────────── patient files ─────────────
    static string FilePath(long uid, string name) => $"/api/v1/patients/{uid}/files/{Uri.EscapeDataString(name)}";
    /// <summary>სერვერის საცავში არსებული ფაილების სახელები.</summary>
    public static async Task<HashSet<string>> Files(long uid)
    {
        // A rows key that is missing or not an array gives an empty set. Entries whose fileName
        // reads as empty through S are dropped, and duplicate names collapse into one entry.
        var j = await GetJson($"/api/v1/patients/{uid}/files");
        return Has(j, "rows", out var a) && a.ValueKind == JsonValueKind.Array
            ? a.EnumerateArray().Select(f => S(f, "fileName")).Where(n => n.Length > 0).ToHashSet()
            : new HashSet<string>();
    }
    /// <summary>
    /// A null or empty name returns null without a request; otherwise "/thumb" is appended to the
    /// escaped path that FilePath builds.
    /// </summary>
    public static async Task<byte[]?> FileThumb(long uid, string? fileName)
        => string.IsNullOrEmpty(fileName) ? null : await GetBytes(FilePath(uid, fileName) + "/thumb");
    public static async Task<byte[]?> FileBytes(long uid, string? fileName)
        => string.IsNullOrEmpty(fileName) ? null : await GetBytes(FilePath(uid, fileName));

    public static async Task<(bool ok, string fileName, string err)> UploadPatientFile(long uid, string filePath, string title)
    {
        byte[] bytes;
        // A read failure, such as a missing file or denied access, becomes a failed tuple that
        // carries the exception message instead of propagating.
        try { bytes = await File.ReadAllBytesAsync(filePath); }
        catch (Exception ex) { return (false, "", "ფაილი ვერ წაიკითხა: " + ex.Message); }
        // Only the last part of the local path is sent as the part's file name, for example
        // report.pdf out of a full path.
        return await UploadPatientBytes(uid, bytes, Path.GetFileName(filePath), title);
    }
    /// <summary>ფაილის ატვირთვა პაციენტის დოსიეში; fileName — სერვერზე შენახული სახელი.</summary>
    public static async Task<(bool ok, string fileName, string err)> UploadPatientBytes(long uid, byte[] bytes, string fileName, string title)
    {
        try
        {
            using var form = new MultipartFormDataContent();
            var part = new ByteArrayContent(bytes);
            part.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
            form.Add(part, "file", fileName);
            // A null title is sent as an empty field, so the form always has a title part.
            form.Add(new StringContent(title ?? ""), "title");
            // Req gets no body here, so it only adds the bearer header; the multipart form is
            // attached on the next lines.
            var req = Req(HttpMethod.Post, $"/api/v1/patients/{uid}/files", null);
            req.Content = form;
            using var resp = await _httpSlow.SendAsync(req);
            var j = Json(await resp.Content.ReadAsStringAsync());
            int st = (int)resp.StatusCode;
            // On a 2xx status the name the server stored comes from the response JSON. Any other
            // status passes the status and the parsed body to ErrPat for the message.
            return st is >= 200 and < 300 ? (true, S(j, "fileName"), "") : (false, "", ErrPat(st, j, false));
        }
        catch { return (false, "", ErrPat(0, null, true)); }
    }
    /// <summary>წაშლილი ფაილის აღდგენა (id — DocApi.DeletedFiles-ის სტრიქონი).</summary>
    public static async Task<(bool ok, string err)> DocRestore(long uid, long deletedId)
    {
        // The body is an empty JSON object. A transport failure comes back as status 0 with net
        // set, which falls outside 200–299 and so reports failure.
        var (st, j, net) = await PostRawStatus(HttpMethod.Post, $"/api/v1/patients/{uid}/files/deleted/{deletedId}/restore", new { });
        return st is >= 200 and < 300 ? (true, "") : (false, ErrPat(st, j, net));
    }
}
