/*
 * Wraps session restore and clear, tells whether an administrator's own token is held for
 * switching users, and runs password sign-in. Login posts the credentials together with the stored
 * device token and the login source. The reply either ends in an error, asks for an SMS code, asks
 * for a clinic, or starts a session through Begin. Begin puts the reply into Token and Auth and
 * saves the session store unless a password change is owed. A caller repeats Login with the code
 * or clinic filled in until a session starts.
 */
using System.Text.Json;

namespace GalveLix;

public static partial class ApiClient
{
    // ───────────── session ─────────────
    public static bool TryRestoreSession() => SessionStore.TryRestore();
    public static void ClearSession() => SessionStore.Clear();
    /// <summary>ადმინისტრატორის საკუთარი ტოკენი ინახება — შეუძლია სხვა თანამშრომელზე გადართვა.</summary>
    public static bool CanSwitchUser => SuperToken.Length > 0;
    /// <summary>ადმინისტრატორი სხვა თანამშრომლის სახელით მუშაობს.</summary>
    public static bool Impersonating => SuperToken.Length > 0 && Auth.Uid != SuperUid;

    public static Task<JsonElement?> ClinicProfileGet() => GetJson("/api/v1/clinic/profile");

    /// <summary>
    /// A missing or non-array clinics key gives an empty array; an entry with no numeric id reads
    /// as 0.
    /// </summary>
    static (long id, string name)[] ClinicList(JsonElement? j) =>
        Has(j, "clinics", out var a) && a.ValueKind == JsonValueKind.Array
            ? a.EnumerateArray().Select(c => (LN(c, "id"), S(c, "name"))).ToArray()
            : Array.Empty<(long, string)>();

    /// <summary>მომხმარებლის სხვა კლინიკები (მიმდინარის გარდა).</summary>
    public static async Task<(long, string)[]> MyClinics()
        => ClinicList(await GetJson("/api/v1/auth/my-clinics")).Where(c => c.id != Auth.ClinicId).ToArray();

    // ───────────── sign-in ─────────────
    /// <summary>შესვლა: პაროლი, საჭიროებისას SMS კოდი და კლინიკის არჩევანი.
    /// წარმატებისას სესია (Auth, Token, DeviceStore, SessionStore) მზადაა.</summary>
    public static async Task<Result> Login(string username, string password, string otp = "", long clinicId = 0)
    {
        // An empty otp and clinicId 0 mean that neither has been given yet; the reply decides the
        // next step.
        var (st, j, net) = await Post("/api/v1/auth/login",
            new { username, password, otp, clinicId, deviceToken = DeviceStore.Load(), source = LoginSource });
        if (st != 200 || net)
        {
            var r = Err(st, net);
            // When the server sends its own error text, it replaces the generic ErrPat message.
            // Username is kept on the result either way.
            if (S(j, "error").Length > 0) r.Error = S(j, "error");
            r.Username = username;
            return r;
        }
        // For a code or clinic request no token is stored and Auth is left unchanged, so nothing
        // is signed in yet.
        if (B(j, "otpRequired"))
            return new Result { Status = st, OtpRequired = true, Sent = B(j, "sent"), Phone = S(j, "phone"), Username = username };
        if (B(j, "chooseClinic"))
            return new Result { Status = st, ChooseClinic = true, Clinics = ClinicList(j), Username = username };
        // A device token from the server is saved, so later logins send it through
        // DeviceStore.Load.
        if (S(j, "deviceToken").Length > 0) DeviceStore.Save(S(j, "deviceToken"));
        // A fresh login drops any administrator token held for work-as, which makes CanSwitchUser
        // false again.
        SuperToken = ""; SuperName = "";
        var ok = Begin(j);
        ok.Username = username;
        return ok;
    }

    /// <summary>სერვერის სესიის პასუხი (token, role, name, clinic…) — Auth-ში და session.dat-ში.</summary>
    static Result Begin(JsonElement? j)
    {
        // Token is set before anything else, so every later request in this session sends it.
        Token = S(j, "token");
        var r = new Result
        {
            Ok = true, Status = 200, Token = Token, Role = S(j, "role"), Name = S(j, "name"),
            Clinic = S(j, "clinic"), Slug = S(j, "slug"), ClinicId = LN(j, "clinicId"),
            Modules = SA(j, "modules"), MustChangePassword = B(j, "mustChangePassword"),
        };
        Auth.SetSession(r.Name, r.Role, r.Clinic, r.Slug, r.ClinicId);
        Auth.SetModules(r.Modules);
        // AdminSession is true for a super user even when the adm flag is absent.
        Auth.Uid = LN(j, "uid"); Auth.Super = B(j, "super"); Auth.AdminSession = Auth.Super || B(j, "adm");
        if (r.MustChangePassword) SessionStore.Clear();   // kept only once the owed change is made (ChangePassword)
        else SessionStore.Save(Token, Auth.FullName, r.Role, r.Clinic, r.Slug, Auth.ClinicId, r.Modules, Auth.Uid, Auth.Super, Auth.AdminSession);
        return r;
    }
}
