/*
 * Exercises the client's core server calls after signing in: parameterised SQL through Db, patient
 * file upload, listing, download and thumbnails through ApiClient, the patient photo and the nav
 * background. The updater's version check and package download are tested too; that test needs no
 * sign-in. The Db test swaps ApiClient.Token for a bad one and then restores it, so the Online
 * flag it checks is shared state that moves with each call's outcome.
 */
using System.Reflection;
using System.Security.Cryptography;
using GalveLix;
using Xunit;

namespace brariNia.Tests;

/// <summary>The SQL endpoint, patient files and the update check against the stand-in server.</summary>
public class ClientCoreTests
{
    /// <summary>
    /// Base64 image bytes shared with MyDayTests, which compares a Form-100 task's downloaded file
    /// against them.
    /// </summary>
    internal static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");

    [Fact]
    public async Task Db_binds_parameters_and_goes_offline_on_401()
    {
        await SignInTests.SignIn();
        // PatSearch's "all patients" statement (SERVER.md S15)
        var rows = await Db.RowsAsync("SELECT person_id, user_id, full_name, pid, dob, gender, phone FROM persons WHERE (full_name ILIKE @like OR pid LIKE @like OR phone LIKE @like) AND is_employee=0 ORDER BY full_name LIMIT 25",
            ("@like", "%ნოზაძე%"));
        Assert.Equal(("1003", "მარიამ ნოზაძე"), (Db.S(rows.Single()[1]), Db.S(rows[0][2])));
        Assert.True(Db.Online);
        var token = ApiClient.Token;
        ApiClient.Token = "not.a.token";
        // With a token the server refuses, RowsAsync returns an empty list instead of throwing,
        // and Db.Online drops to false.
        Assert.Empty(await Db.RowsAsync("SELECT 1"));
        Assert.False(Db.Online);
        ApiClient.Token = token;
        // Once the token is restored, the next successful query sets Online back to true; a long
        // parameter with a ::bigint cast gives 41 + 1 as one row.
        Assert.Single(await Db.RowsAsync("SELECT @n::bigint + 1", ("@n", 41L)));
        Assert.True(Db.Online);
    }

    [Fact]
    public async Task A_file_is_uploaded_listed_read_back_and_thumbnailed()
    {
        await SignInTests.SignIn();
        const long uid = 1002;
        // An eight-hex-character Guid suffix keeps the names unique across runs, so the second
        // upload's rename comes only from this test's own first upload.
        var name = "scan-" + Guid.NewGuid().ToString("N")[..8];
        var first = await ApiClient.UploadPatientBytes(uid, Png, name + ".png", "რენტგენი");
        Assert.True(first.ok, first.err);
        Assert.Equal(name + ".png", first.fileName);
        var path = Path.Combine(Path.GetTempPath(), name + ".png");
        await File.WriteAllBytesAsync(path, Png);
        // The disk upload reuses the first upload's file name; the server keeps both by renaming
        // the second to "name (2).png".
        var second = await ApiClient.UploadPatientFile(uid, path, "რენტგენი 2");   // same name: kept apart
        Assert.Equal(name + " (2).png", second.fileName);
        var pdf = await ApiClient.UploadPatientBytes(uid, "%PDF-1.4 x"u8.ToArray(), name + ".pdf", "დასკვნა");

        var files = await ApiClient.Files(uid);
        Assert.Contains(first.fileName, files);
        Assert.Contains(second.fileName, files);
        Assert.Equal(Png, await ApiClient.FileBytes(uid, first.fileName));
        Assert.Equal(Png, await ApiClient.FileThumb(uid, first.fileName));   // an image is its own thumbnail
        // A PDF has no thumbnail, so FileThumb gives null rather than bytes.
        Assert.Null(await ApiClient.FileThumb(uid, pdf.fileName));
        // An unknown file name yields null, not an exception.
        Assert.Null(await ApiClient.FileBytes(uid, "missing.png"));
        // the documents tab's query sees the upload with its title
        var docs = await Db.RowsAsync("SELECT file_name, COALESCE((SELECT t.title FROM document_titles t WHERE t.clinic_id=documents.clinic_id AND t.user_id=documents.user_id AND t.file_name=documents.file_name),'') FROM documents WHERE user_id=@u AND file_name=@f",
            ("@u", uid), ("@f", first.fileName));
        Assert.Equal("რენტგენი", Db.S(docs.Single()[1]));
    }

    [Fact]
    public async Task A_patient_photo_is_stored_and_served()
    {
        await SignInTests.SignIn();
        // Patient 1004 has no photo until the upload below, after which the same bytes come back.
        Assert.Null(await ApiClient.PatientPhoto(1004));
        Assert.True(await ApiClient.UploadPatientPhoto(1004, Png));
        Assert.Equal(Png, await ApiClient.PatientPhoto(1004));
        // Only the size of the background is checked: more than 100 bytes.
        Assert.True((await ApiClient.NavBackground("doctor")).Length > 100);
    }

    [Fact]
    public void Updater_finds_no_newer_version_and_downloads_a_published_one_before_sign_in()
    {
        Updater.Channel = "doc";
        // Peek reports a missing channel through Error with Available false, instead of throwing.
        var info = Updater.Peek();
        Assert.False(info.Available);
        Assert.Equal("HTTP 404", info.Error);
        Updater.Channel = "doc-test";   // test.sh publishes 99.0.0 there with its package and SHA-256
        info = Updater.Peek();
        Assert.True(info.Available, info.Error);
        var zip = Path.Combine(Path.GetTempPath(), "brariNia-update-test.zip");
        // DownloadWithProgress is private and static, so it is reached by reflection; the progress
        // callback ignores both of its long arguments.
        typeof(Updater).GetMethod("DownloadWithProgress", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [info.Url, zip, (Action<long, long>)((_, _) => { })]);
        // The downloaded file's SHA-256, as lowercase hex, must equal the Sha that Peek returned.
        Assert.Equal(info.Sha, Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(zip))));
    }
}
