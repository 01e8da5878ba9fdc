/*
 * Drives sign-in through ApiClient against a running server and checks what each call leaves in
 * the static Auth and ApiClient state. The covered flows are password and one-time-code sign-in,
 * choosing and switching clinics, administrator impersonation, forced password change, recovery,
 * and per-account preferences and e-prescription credentials. SignIn asserts success and returns
 * the result. LastCode briefly signs in as a doctor to read a code from the SMS outbox table, then
 * puts the earlier token back. Some tests change server-side passwords and set them back, because
 * other tests sign in with the originals.
 */
using System.Text.RegularExpressions;
using GalveLix;
using Xunit;

namespace brariNia.Tests;

/// <summary>Sign-in, session, staff and clinic switching through ApiClient against the stand-in server
/// (test.sh starts it and sets VALMEREX_SERVER). Seed users: stubs/ClinicServer/seed.sql.</summary>
public class SignInTests
{
    /// <summary>
    /// Passes the server's error text as the assertion message, so a failed sign-in shows why it
    /// failed. A clinicId of 0 is the default.
    /// </summary>
    internal static async Task<ApiClient.Result> SignIn(string user = "doctor", string password = "doctor123", long clinicId = 0)
    {
        var r = await ApiClient.Login(user, password, "", clinicId);
        Assert.True(r.Ok, r.Error);
        return r;
    }

    /// <summary>The newest SMS that the stand-in's outbox holds for a phone (read with a doctor's session).</summary>
    static async Task<string> LastCode(string phone)
    {
        // Only the token is saved and put back afterwards. The Auth fields set by the doctor's
        // sign-in stay as they are.
        var keep = ApiClient.Token;
        await SignIn();
        var rows = await Db.RowsAsync("SELECT text FROM sms_outbox WHERE phone=@p ORDER BY id DESC LIMIT 1", ("@p", phone));
        ApiClient.Token = keep;
        // Takes the first standalone run of six digits from the newest message. Single() fails the
        // test if no SMS was sent.
        return Regex.Match(Db.S(rows.Single()[0]), @"\b\d{6}\b").Value;
    }

    [Fact]
    public async Task Sign_in_fills_the_session_and_restores_it_after_a_restart()
    {
        // A fixed folder name, so TryRestoreSession reads the file that this sign-in just wrote.
        ApiClient.SessionFolder = "brariNia-signin";
        var r = await SignIn();
        Assert.Equal(("doctor", 10L, 1L, false), (Auth.Role, Auth.Uid, Auth.ClinicId, Auth.Super));
        Assert.Equal("გიორგი ბერიძე", Auth.FullName);
        var token = ApiClient.Token;
        Assert.Equal(r.Token, token);
        // Both the token and the uid are cleared, so the assertion after the restore proves that
        // both came back from disk.
        ApiClient.Token = ""; Auth.Uid = 0;
        Assert.True(ApiClient.TryRestoreSession());
        Assert.Equal((token, 10L), (ApiClient.Token, Auth.Uid));
    }

    [Fact]
    public async Task A_wrong_password_is_refused_with_the_servers_text()
    {
        var r = await ApiClient.Login("doctor", "wrong");
        Assert.False(r.Ok);
        Assert.Equal(401, r.Status);
        Assert.NotEqual("", r.Error);
    }

    [Fact]
    public async Task One_time_code_signs_in_and_then_trusts_the_device()
    {
        // Deleting the device file makes the device unknown, so the first login must ask for a
        // code.
        var device = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "valmeRex", "device.txt");
        if (File.Exists(device)) File.Delete(device);
        var ask = await ApiClient.Login("otpdoc", "otpdoc123");
        Assert.True(ask.OtpRequired && ask.Sent && !ask.Ok);
        Assert.NotEqual("", ask.Phone);
        var code = await LastCode("599123412");
        // The chosen code can never equal the real one: "111111" is used only when the real code
        // is "000000".
        Assert.False((await ApiClient.Login("otpdoc", "otpdoc123", code == "000000" ? "111111" : "000000")).Ok);
        var ok = await ApiClient.Login("otpdoc", "otpdoc123", code);
        Assert.True(ok.Ok, ok.Error);
        Assert.Equal(11L, Auth.Uid);
        // Logging in again with no code now succeeds without asking for one.
        var again = await ApiClient.Login("otpdoc", "otpdoc123");   // this device is trusted now
        Assert.True(again.Ok && !again.OtpRequired, again.Error);
    }

    [Fact]
    public async Task A_user_of_two_clinics_chooses_one_and_can_switch_to_the_other()
    {
        var ask = await ApiClient.Login("twoclinic", "twoclinic123");
        Assert.True(ask.ChooseClinic && !ask.Ok);
        // The choice offers exactly clinics 1 and 2, compared here in sorted order.
        Assert.Equal(new long[] { 1, 2 }, ask.Clinics.Select(c => c.id).OrderBy(x => x));
        await SignIn("twoclinic", "twoclinic123", 2);
        Assert.Equal(2L, Auth.ClinicId);
        // MyClinics lists only clinic 1 while the user is signed in to clinic 2.
        Assert.Equal(new long[] { 1 }, (await ApiClient.MyClinics()).Select(c => c.Item1));
        var back = await ApiClient.SwitchClinic(1);
        Assert.True(back.Ok, back.Error);
        // After the switch, the session reports clinic 1 and uid 12.
        Assert.Equal((1L, 12L), (Auth.ClinicId, Auth.Uid));
        Assert.False((await ApiClient.SwitchClinic(99)).Ok);   // not one of the user's clinics
    }

    [Fact]
    public async Task Clinic_profile_flags_come_from_the_server()
    {
        await SignIn();
        await ClinicProfile.LoadAsync();
        Assert.Equal("შპს ვალმერექსი (ს/კ 405000001)", ClinicProfile.ConsentEntity);
        Assert.Equal((7, 1.5, "VX"), (ClinicProfile.FreeFollowupDays, ClinicProfile.ForeignMultiplier, ClinicProfile.RcpPrefix));
        Assert.True(ClinicProfile.Referrals);
    }

    [Fact]
    public async Task Appearance_prefs_are_kept_on_the_account()
    {
        await SignIn();
        Assert.True(await ApiClient.SaveMyPrefs(System.Text.Json.JsonSerializer.SerializeToElement(new { theme = "dark" })));
        // The second sign-in reads the preference back from the server, not from local state.
        await SignIn();   // another computer: only the account has them
        Assert.Equal("dark", DocApi.JS((await ApiClient.MyPrefs())!.Value, "theme"));
        await SignIn("twoclinic", "twoclinic123", 1);
        // Another account has no saved preferences, so MyPrefs gives null.
        Assert.Null(await ApiClient.MyPrefs());
    }

    [Fact]
    public async Task Administrator_works_as_a_doctor_then_as_another()
    {
        var admin = await SignIn("admin", "admin123");
        // A fresh administrator session has no one to switch from, so CanSwitchUser is still
        // false.
        Assert.True(Auth.Super && Auth.AdminSession && !ApiClient.CanSwitchUser);
        var staff = await ApiClient.Staff();
        Assert.Contains(staff, s => s.uid == 10 && s.role == "doctor");
        var adminToken = ApiClient.Token;
        // The wait is over one second before WorkAs(13) issues its token. The SuperToken checks
        // later compare against adminToken, which was taken before the wait.
        await Task.Delay(1100);                                  // working as herself: a new token, still her own account
        Assert.True((await ApiClient.WorkAs(13)).Ok);
        Assert.True(ApiClient.CanSwitchUser && !ApiClient.Impersonating);
        Assert.True((await ApiClient.WorkAs(10)).Ok);
        Assert.Equal(("doctor", 10L, true, false), (Auth.Role, Auth.Uid, Auth.AdminSession, Auth.Super));
        Assert.True(ApiClient.CanSwitchUser && ApiClient.Impersonating);
        // While impersonating, the administrator's own token and name are kept in SuperToken and
        // SuperName.
        Assert.Equal((adminToken, admin.Name), (ApiClient.SuperToken, ApiClient.SuperName));
        Assert.True((await ApiClient.WorkAs(12)).Ok);             // switching again goes through the administrator
        // A second WorkAs leaves SuperToken on the administrator's original token.
        Assert.Equal((12L, adminToken), (Auth.Uid, ApiClient.SuperToken));
        await SignIn();                                          // a doctor's own session: no staff list
        Assert.False(ApiClient.CanSwitchUser || ApiClient.Impersonating);
        // Staff throws for a session that is not an administrator's.
        await Assert.ThrowsAsync<InvalidOperationException>(ApiClient.Staff);
    }

    [Fact]
    public async Task Forced_password_change_at_sign_in_then_the_new_password_works()
    {
        var first = await SignIn("newdoc", "newdoc123");
        Assert.True(first.MustChangePassword);
        // The session is not restorable while the password change is still owed. It becomes
        // restorable once the change succeeds.
        Assert.False(ApiClient.TryRestoreSession());             // not kept while the change is owed
        Assert.False((await ApiClient.ChangePassword("bad-old", "newdoc456")).ok);
        Assert.True((await ApiClient.ChangePassword("newdoc123", "newdoc456")).ok);
        Assert.True(ApiClient.TryRestoreSession());
        // After the change, the old password is refused.
        Assert.False((await ApiClient.Login("newdoc", "newdoc123")).Ok);
        Assert.False((await SignIn("newdoc", "newdoc456")).MustChangePassword);
    }

    [Fact]
    public async Task Password_recovery_with_the_code_from_the_outbox()
    {
        // An unknown login gives false, and a known one gives true.
        Assert.False(await ApiClient.RecoverStart("nobody"));
        Assert.True(await ApiClient.RecoverStart("cashier"));
        var code = await LastCode("599100015");
        // Same trick as above for a code that is surely wrong. The refusal comes with status 400
        // and a non-empty error.
        var wrong = await ApiClient.RecoverVerify("cashier", code == "000000" ? "111111" : "000000", "cashier456");
        Assert.Equal((false, 400), (wrong.Ok, wrong.Status));
        Assert.NotEqual("", wrong.Error);
        Assert.True((await ApiClient.RecoverVerify("cashier", code, "cashier456")).Ok);
        await SignIn("cashier", "cashier456");
        Assert.Equal("cashier", Auth.Role);
        // The old password is set back so that later tests can sign in as the cashier.
        Assert.True((await ApiClient.ChangePassword("cashier456", "cashier123")).ok);   // other tests sign in as the cashier
    }

    [Fact]
    public async Task E_prescription_credentials_are_stored_for_the_doctor()
    {
        await SignIn("twoclinic", "twoclinic123", 1);
        var (c0, j0) = await DocApi.ErxCredsGet();
        // The values are compared as the text "True" and "False". A user with nothing saved gets
        // status 200 with has_pwd false.
        Assert.Equal((200, "False"), (c0, DocApi.JS(j0!.Value, "has_pwd")));
        // Saving with an empty password is refused.
        var (_, bad) = await DocApi.ErxCredsSave("user1", "");
        Assert.Equal("False", DocApi.JS(bad!.Value, "ok"));
        var (_, good) = await DocApi.ErxCredsSave("user1", "secret");
        Assert.Equal("True", DocApi.JS(good!.Value, "ok"));
        var (_, j1) = await DocApi.ErxCredsGet();
        Assert.Equal(("user1", "True"), (DocApi.JS(j1!.Value, "eprx_user"), DocApi.JS(j1.Value, "has_pwd")));
    }
}
