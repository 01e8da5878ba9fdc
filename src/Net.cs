/*
 * Handles patient photo and signature uploads and the two-step password reset over HTTP. The
 * uploads send one multipart part named file through _http and report only whether the status was
 * 2xx. The reset calls go through Post and turn its status and JSON into a bool or a Result.
 */
using System.Net.Http;

namespace GalveLix;

public static partial class ApiClient
{
    // ───────────── profile photo / signature ─────────────
    public static async Task<bool> UploadPatientPhoto(long uid, byte[] jpg)
    {   try
        {
            using var form = new MultipartFormDataContent();
            var bytes = new ByteArrayContent(jpg);
            bytes.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/jpeg");
            form.Add(bytes, "file", "photo.jpg");
            var req = new HttpRequestMessage(HttpMethod.Post, $"/api/v1/patients/{uid}/photo"){Content=form};
            // The bearer header is added only when a token is held, so an upload without one still
            // goes out.
            if(!string.IsNullOrEmpty(Token))req.Headers.TryAddWithoutValidation("Authorization","Bearer "+Token);
            // Any exception, including a network failure, surfaces as false, the same as a
            // non-success status.
            var r=await _http.SendAsync(req);return r.IsSuccessStatusCode;
        }catch{return false;}
    }
    public static async Task<bool> UploadSignature(long uid, byte[] png)
    {   try
        {
            using var form = new MultipartFormDataContent();
            var bytes = new ByteArrayContent(png);
            bytes.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/png");
            form.Add(bytes, "file", "signature.png");
            var req = new HttpRequestMessage(HttpMethod.Post, $"/api/v1/patients/{uid}/signature"){Content=form};
            if(!string.IsNullOrEmpty(Token))req.Headers.TryAddWithoutValidation("Authorization","Bearer "+Token);
            var r=await _http.SendAsync(req);return r.IsSuccessStatusCode;
        }catch{return false;}
    }
    // ───────────── password reset ─────────────
    public static async Task<bool> RecoverStart(string user)
    {
        // Only an exact 200 counts as started; any other status, such as 204, returns false.
        var (s,_,_)=await Post("/api/v1/auth/recover/start",new{username=user,source=LoginSource});
        return s==200;
    }
    public static async Task<Result> RecoverVerify(string user,string code,string newPass)
    {
        var (s,j,net)=await Post("/api/v1/auth/recover/verify",new{username=user,code,new_password=newPass,source=LoginSource});
        if(s==200)return new Result{Ok=true,Status=200};
        // Err builds the failure Result from the status and the third value returned by Post.
        var r=Err(s,net);
        // For a 400, a non-empty error string from the response replaces Result.Error.
        if(s==400 && S(j,"error").Length>0)r.Error=S(j,"error");
        return r;
    }
}
