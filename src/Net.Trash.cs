using System.Net.Http;

namespace GalveLix;

public static partial class ApiClient
{
    // ───────────── patient files → trash ─────────────
    /// <summary>პაციენტის ფაილის წაშლა სანაგვეში (აღდგენა — DocRestore). ჯერ მიზეზს კითხულობს (X-Reason);
    /// გაუქმებისას მოთხოვნა არ იგზავნება და ბრუნდება (false, 0, ""). id — წაშლის ჩანაწერი (DocApi.DeletedFiles-ის id).</summary>
    public static async Task<(bool ok, long id, string err)> DocTrash(long uid, string fileName)
    {
        if (string.IsNullOrEmpty(fileName)) return (false, 0, "ფაილის სახელი უცნობია");
        var (go, reason) = await DeleteReason("ფაილის წაშლა");
        if (!go) return (false, 0, "");
        try
        {
            using var req = Req(HttpMethod.Delete, FilePath(uid, fileName), null);
            AddReason(req, reason);
            using var resp = await _http.SendAsync(req);
            var j = Json(await resp.Content.ReadAsStringAsync());
            int st = (int)resp.StatusCode;
            return st is >= 200 and < 300 ? (true, LN(j, "id"), "") : (false, 0, ErrPat(st, j, false));
        }
        catch { return (false, 0, ErrPat(0, null, true)); }
    }
}
