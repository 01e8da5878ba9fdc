/*
 * Keeps the client's sign-in state and saves it locally. Static fields hold the bearer token and a
 * second set of administrator credentials. DeviceStore keeps a device token file. SessionStore
 * writes the session as JSON and restores it only while the machine has not rebooted and the
 * token's exp claim has not passed; restoring pushes the saved values into Auth. Result carries
 * login outcomes, and ProgressContent is an upload body that reports progress.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace GalveLix;

public static partial class ApiClient
{
    /// <summary>
    /// Both clients use the same base address and differ only in the second argument passed to
    /// Net.New.
    /// </summary>
    static readonly HttpClient _http = Net.New("https://api.medoffice.example", 25);
    static readonly HttpClient _httpSlow = Net.New("https://api.medoffice.example", 120);
    public static string Token = "";   // bearer
    /// <summary>
    /// Kept beside Token so the administrator's credentials are written by SessionStore.Save and
    /// brought back on restore if still unexpired.
    /// </summary>
    public static string SuperToken = "";
    public static string SuperName = "";
    public static long SuperUid;   // the administrator's own uid, while SuperToken is kept

    // device trust token
    static class DeviceStore
    {
        static string Path => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "valmeRex", "device.txt");
        /// <summary>
        /// Returns the trimmed file text, or an empty string when the file is missing or reading
        /// throws.
        /// </summary>
        public static string Load() { try { return File.Exists(Path) ? File.ReadAllText(Path).Trim() : ""; } catch { return ""; } }
        /// <summary>
        /// Creates the folder first; any failure is swallowed, so a token that could not be written
        /// is simply absent on the next Load.
        /// </summary>
        public static void Save(string token) { try { Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!); File.WriteAllText(Path, token); } catch { } }
    }
    // session file: restored after an app restart within the same machine boot.
    public static string SessionFolder = "valmeRex";
    static readonly DateTime Epoch = new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc);
    static class SessionStore
    {
        static string Path => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), SessionFolder, "session.dat");
        static long NowSec() => (long)(DateTime.UtcNow - Epoch).TotalSeconds;
        /// <summary>
        /// Boot moment as Unix seconds: current UTC minus the milliseconds since startup. The
        /// result shifts slightly between calls, which is why TryRestore allows some slack.
        /// </summary>
        static long BootSec() => (long)((DateTime.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64)) - Epoch).TotalSeconds;
        public static void Save(string token, string name, string role, string clinic,string slug,long clinicId, string[] modules=null, long uid=0, bool super=false, bool adminSession=false)
        {
            try {
                // An empty token writes nothing and leaves any earlier file in place.
                if (string.IsNullOrEmpty(token)) return;
                var p=System.IO.Path.GetDirectoryName(Path); if(p!=null) Directory.CreateDirectory(p);
                // The administrator fields are taken from the static state at save time, and boot
                // ties the file to this machine start.
                var b=new { token, name, role, clinic, slug, clinicId, modules, uid, super, adm=adminSession,
                            st=SuperToken, sn=SuperName, su=SuperUid, boot=BootSec() };
                File.WriteAllText(Path, JsonSerializer.Serialize(b));
            } catch { }
        }
        public static void Clear() { try { if (File.Exists(Path)) File.Delete(Path); } catch { } }
        // restore the session saved during the same machine boot
        public static bool TryRestore()
        {
            try {
                if (!File.Exists(Path)) return false;
                using var doc = JsonDocument.Parse(File.ReadAllText(Path));
                var el = doc.RootElement;
                var t = S(el, "token"); if (t.Length == 0) return false;
                // after a machine reboot the user always signs in again
                var boot = el.TryGetProperty("boot", out var bv) && bv.ValueKind==JsonValueKind.Number ? bv.GetInt64() : 0;
                // Up to 300 s of difference counts as the same boot, so a saved 5000 against a
                // current 5002 passes. After a reboot the computed value jumps far past that, the
                // file is deleted and false is returned; a missing boot value also clears the
                // file.
                if (boot == 0 || Math.Abs(BootSec() - boot) > 300) { Clear(); return false; }
                if (Expired(t)) { Clear(); return false; }
                Token = t;
                // A missing or non-numeric clinicId falls back to 1.
                var cid = el.TryGetProperty("clinicId", out var cv) && cv.ValueKind==JsonValueKind.Number ? cv.GetInt64() : 1;
                Auth.SetSession(S(el,"name"), S(el,"role"), S(el,"clinic"), S(el,"slug"), cid);
                Auth.SetModules(SA(el,"modules"));
                // A super user always counts as an admin session, whatever adm holds.
                Auth.Uid = L(el,"uid"); Auth.Super = B(el,"super"); Auth.AdminSession = Auth.Super || B(el,"adm");
                var st=S(el,"st");
                // The administrator token is reinstated only while unexpired; otherwise its token
                // and name are emptied.
                if (st.Length>0 && !Expired(st)) { SuperToken=st; SuperName=S(el,"sn"); SuperUid=L(el,"su"); }
                else { SuperToken=""; SuperName=""; }
                return true;
            } catch { return false; }
        }
        static bool Expired(string token)
        {
            try {
                var p = token.Split('.'); if (p.Length < 2) return true;
                // A JWT payload is base64url, so it is mapped to the standard alphabet and padded
                // to a multiple of 4 as Convert.FromBase64String requires; a 10-character payload
                // gets "==".
                var s = p[1].Replace('-', '+').Replace('_', '/');
                switch (s.Length % 4) {
                    case 2: s += "=="; break;
                    case 3: s += "="; break;
                }
                var pl = JsonDocument.Parse(Convert.FromBase64String(s)).RootElement;
                // A token without a numeric exp is treated as not expired.
                if (!pl.TryGetProperty("exp", out var x) || x.ValueKind!=JsonValueKind.Number) return false;
                // With exp 1000 the token counts as expired from second 970 on.
                return NowSec() >= x.GetInt64() - 30;   // 30 s margin
            } catch { return false; }
        }
    }
    /// <summary>
    /// Outcome of login-type calls: Ok marks success and Status holds the HTTP code. Clinics
    /// defaults to an empty array rather than null.
    /// </summary>
    public class Result { public bool Ok,OtpRequired,Sent;public int Status;public string Token="",Role="",Name="",Clinic="",Slug="",Phone="",Error="";
        public long ClinicId; public string[] Modules;
        public bool MustChangePassword;
        public string Username="";
        public (long id,string name)[] Clinics=Array.Empty<(long,string)>(); public bool ChooseClinic; }

    sealed class ProgressContent : HttpContent
    {   // upload body that reports write progress
        readonly byte[] _b; readonly Action<double>? _cb;
        public ProgressContent(byte[] b, Action<double>? cb) { _b = b; _cb = cb; Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream"); }
        protected override async Task SerializeToStreamAsync(Stream stream, System.Net.TransportContext? context)
        { int sent = 0; while (sent < _b.Length) { int n = Math.Min(32768, _b.Length - sent); await stream.WriteAsync(_b, sent, n).ConfigureAwait(false); sent += n; _cb?.Invoke((double)sent / _b.Length); }
          // An empty body writes nothing, so 1 is reported once to still signal completion.
          if (_b.Length == 0) _cb?.Invoke(1); }
        /// <summary>
        /// A known length lets the request carry Content-Length instead of using chunked transfer.
        /// </summary>
        protected override bool TryComputeLength(out long length) { length = _b.Length; return true; }
    }
}
