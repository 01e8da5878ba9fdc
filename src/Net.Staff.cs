/*
 * Covers the administrator-only staff list, acting as another staff member, moving the same user
 * to another clinic, and changing one's own password. WorkAs and SwitchClinic both end in Begin on
 * success, which replaces Token and Auth with the new session. The first time WorkAs runs, it
 * saves the administrator's token, name and uid. Every WorkAs request is then sent with that saved
 * token through PostWith, so a second switch starts from the administrator and not from the person
 * being acted as.
 */
using System.Net.Http;
using System.Text.Json;

namespace GalveLix;

public static partial class ApiClient
{
    // ───────────── staff, work-as, clinic switch, password ─────────────
    /// <summary>კლინიკის აქტიური თანამშრომლები (მხოლოდ ადმინისტრატორის სესიაში).
    /// შეცდომისას აგდებს InvalidOperationException-ს ქართული ტექსტით — ასე ამომრჩევი
    /// „ცარიელს“ და „ვერ ჩაიტვირთა“-ს ერთმანეთისგან არჩევს.</summary>
    public static async Task<(long uid, string name, string role)[]> Staff()
    {
        var (st, j, net) = await GetStatus("/api/v1/auth/staff");
        // Throws instead of returning an empty array, so an empty result always means the server
        // answered with no rows.
        if (st != 200 || net) throw new InvalidOperationException(ErrPat(st, j, net));
        // Each row is mapped to (uid, name, role); a missing field reads as 0 or an empty string.
        return Has(j, "rows", out var a) && a.ValueKind == JsonValueKind.Array
            ? a.EnumerateArray().Select(r => (LN(r, "uid"), S(r, "name"), S(r, "role"))).ToArray()
            : Array.Empty<(long, string, string)>();
    }

    /// <summary>ადმინისტრატორი მუშაობს სხვა თანამშრომლის სახელით. პირველად ადმინისტრატორის
    /// საკუთარი ტოკენი და სახელი ინახება SuperToken/SuperName-ში; მოთხოვნა ყოველთვის მისი ტოკენით მიდის.</summary>
    public static async Task<Result> WorkAs(long uid)
    {
        bool first = SuperToken.Length == 0;
        // Saved only on the first switch; later switches keep the original administrator's token,
        // name and uid.
        if (first) { SuperToken = Token; SuperName = Auth.FullName; SuperUid = Auth.Uid; }
        // The saved administrator token is sent, not the current Token, which after a switch
        // belongs to the other staff member.
        var (st, j, net) = await PostWith(SuperToken, "/api/v1/auth/work-as", new { uid });
        if (st == 200 && !net) return Begin(j);
        // A failed first switch forgets the saved token, so CanSwitchUser stays false. A failed
        // later switch keeps it, and Token is unchanged because Begin did not run.
        if (first) { SuperToken = ""; SuperName = ""; }
        return new Result { Status = st, Error = ErrPat(st, j, net) };
    }

    /// <summary>იგივე მომხმარებელი სხვა კლინიკაში — ახალი სესია.</summary>
    public static async Task<Result> SwitchClinic(long clinicId)
    {
        var (st, j, net) = await Post("/api/v1/auth/switch-clinic", new { clinicId });
        if (st == 200 && !net) return Begin(j);
        return new Result { Status = st, Error = ErrPat(st, j, net) };
    }

    /// <summary>საკუთარი პაროლის შეცვლა.</summary>
    public static async Task<(bool ok, string err)> ChangePassword(string oldPassword, string newPassword)
    {
        var (st, j, net) = await Post("/api/v1/auth/change-password",
            new { old_password = oldPassword, new_password = newPassword });
        // On failure the stored session is left as it was.
        if (st != 200 || net) return (false, ErrPat(st, j, net));
        // Begin clears the stored session while a password change is owed, so a successful change
        // saves the current Auth values here and keeps this login.
        SessionStore.Save(Token, Auth.FullName, Auth.Role, Auth.ClinicName, Auth.ClinicSlug, Auth.ClinicId, Auth.Modules?.ToArray(), Auth.Uid, Auth.Super, Auth.AdminSession);
        return (true, "");
    }

    /// <summary>POST მითითებული ტოკენით (არა მიმდინარე Token-ით).</summary>
    static async Task<(int status, JsonElement? data, bool err)> PostWith(string token, string path, object body)
    {
        try
        {
            using var req = Req(HttpMethod.Post, path, body);
            // Req may already have added the current Token; it is removed so that only the given
            // token goes out, and an empty token sends no header.
            req.Headers.Remove("Authorization");
            if (token.Length > 0) req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
            using var resp = await _http.SendAsync(req);
            return ((int)resp.StatusCode, Json(await resp.Content.ReadAsStringAsync()), false);
        }
        catch { return (0, null, true); }
    }
}
