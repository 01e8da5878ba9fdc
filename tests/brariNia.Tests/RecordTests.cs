/*
 * Drives the visit record server calls end to end against the seeded database, mostly through
 * DocApi and in a few places through direct SQL via Db. Each test signs in first, and every later
 * call runs as that user, so a test that switches users mid-way is checking what the other user
 * can or cannot see. Obj and Rows unwrap the (status, body) pairs that DocApi returns, and Get
 * splits a record into its record, dx and rx parts. WithReason swaps the shared
 * ApiClient.AskDeleteReason hook for a single delete call and puts the old hook back afterwards.
 * Tests that must find their own rows in shared lists add a random Guid fragment to a text field.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using GalveLix;
using Xunit;

namespace brariNia.Tests;

/// <summary>The visit record editor's server calls (issues 9, 10 and the records part of 11) through DocApi and Db, as
/// RenderEditor, SaveAll/SignDone, DataVisit, VisitErx, EhrCard, TemplateLibrary, MaLoad and the trash call them.
/// Seed: doctor 10, twoclinic 12, admin 13, erxdoc 16 (records.sql); patients 1001-1005 and the foreign 1007.</summary>
public class RecordTests
{
    /// <summary>
    /// Fails the test unless the status equals the expected code (200 by default) and the body is a
    /// JSON object. The body is put into the failure message so that an error payload shows up in
    /// the test output. It returns the unwrapped element.
    /// </summary>
    static JsonElement Obj((int code, JsonElement? body) r, int code = 200)
    {
        Assert.Equal(code, r.code);
        Assert.True(r.body is { ValueKind: JsonValueKind.Object }, "body: " + r.body);
        return r.body!.Value;
    }

    /// <summary>
    /// Reads the array stored under the given key, which is "rows" unless another is named.
    /// GetProperty throws if the key is missing, so a response shaped differently fails here
    /// instead of yielding an empty list.
    /// </summary>
    static JsonElement[] Rows(JsonElement body, string key = "rows") => body.GetProperty(key).EnumerateArray().ToArray();

    /// <summary>A new record of the signed-in doctor for a patient (no appointment: always a fresh one).</summary>
    static async Task<long> NewRecord(long patient)
    {
        // Both null arguments mean there is no appointment, so every call creates a new record.
        // The positive-id check guards the tests that build on it.
        var id = DocApi.JN(Obj(await DocApi.CreateRecord(patient, null, null)), "id");
        Assert.True(id > 0);
        return id;
    }

    /// <summary>SaveAll's PUT body (VisitSave.VfRecordBody) with the given texts, one diagnosis and rx lines.</summary>
    static Dictionary<string, object?> Body(string conclusion, params object[] rx) => new()
    {
        ["complaints"] = "თავის ტკივილი", ["anamnesis"] = "3 დღეა", ["objective"] = "", ["conclusion"] = conclusion,
        ["recommendation"] = "დასვენება", ["caseType"] = "პირველადი",
        ["bp"] = "135/85", ["pulse"] = "78", ["temp"] = "36.8", ["weight"] = "70", ["height"] = "172", ["resp"] = "16",
        ["diseaseCourse"] = "", ["complication"] = "", ["comorbidity"] = "", ["treatmentDone"] = "", ["examsDone"] = "", ["outcome"] = "",
        ["diagnoses"] = new[] { new { code = "I10", name = "ესენციური (პირველადი) ჰიპერტენზია", primary = true } },
        ["rx"] = rx,
    };

    /// <summary>
    /// The anonymous type's property names become the JSON field names of one rx line. An id of 0
    /// sends the line as new, while a real id updates that saved line. A productId of 0 leaves the
    /// line without a national catalogue product, and the e-prescription test shows such a line is
    /// rejected.
    /// </summary>
    static object Rx(string medication, string dose, string frequency, string duration, long productId = 0, long id = 0, string qty = "", string schedule = "")
        => new { medication, dose, frequency, duration, productId, qty, id, schedule };

    /// <summary>
    /// Needs a 200 response. The record object and its two arrays come back as a tuple, and the
    /// tests deconstruct only the parts they need.
    /// </summary>
    static async Task<(JsonElement rec, JsonElement[] dx, JsonElement[] rx)> Get(long id)
    {
        var b = Obj(await DocApi.GetRecord(id));
        return (b.GetProperty("record"), Rows(b, "dx"), Rows(b, "rx"));
    }

    /// <summary>
    /// Lets a delete call get its reason without any user prompt. The lambda returns the same
    /// reason to every prompt raised during the call.
    /// </summary>
    static async Task<T> WithReason<T>(string? reason, Func<Task<T>> call)
    {
        // The previous hook is kept and restored in finally, so a failing call does not leave this
        // test's reason in place for later tests.
        var keep = ApiClient.AskDeleteReason;
        ApiClient.AskDeleteReason = _ => Task.FromResult(reason);
        try { return await call(); }
        finally { ApiClient.AskDeleteReason = keep; }
    }

    /// <summary>
    /// Signs in the e-prescription doctor and stores MoH credentials for that account. The
    /// e-prescription and EHR tests that follow need those credentials. The save must report ok as
    /// "True".
    /// </summary>
    static async Task SignInErxDoctor()
    {
        await SignInTests.SignIn("erxdoc", "erxdoc123");
        Assert.Equal("True", DocApi.JS(Obj(await DocApi.ErxCredsSave("erx-doc", "moh-secret")), "ok"));
    }

    // ───────────── issue 9: the record ─────────────

    [Fact]
    public async Task A_record_for_an_appointment_is_opened_once_and_only_by_a_doctor()
    {
        await SignInTests.SignIn();
        // Calls twice with the same patient and appointment. The second call must hand back the
        // same record id and flag it as existing, not create a duplicate.
        var first = Obj(await DocApi.CreateRecord(1003, 3107, null));
        var again = Obj(await DocApi.CreateRecord(1003, 3107, null));       // RenderEditor opening the same appointment again
        Assert.Equal(DocApi.JN(first, "id"), DocApi.JN(again, "id"));
        // The flag is lowercased so the check passes whether it serializes as a JSON boolean or as
        // text.
        Assert.Equal("true", DocApi.JS(again, "existing").ToLowerInvariant());
        Assert.Equal(400, (await DocApi.CreateRecord(1003, 3001, null)).Item1);  // 3001 is another patient's appointment
        // Tries the seeded password first and falls back to the other one, because a sign-in test
        // elsewhere may have changed it.
        var cashier = await ApiClient.Login("cashier", "cashier123");          // SignInTests may have changed her password
        if (!cashier.Ok) await SignInTests.SignIn("cashier", "cashier456");
        // A non-doctor is refused with 403 even when no appointment is involved.
        Assert.Equal(403, (await DocApi.CreateRecord(1002, null, null)).Item1);
    }

    [Fact]
    public async Task A_record_is_saved_with_texts_vitals_and_diagnoses_then_signed()
    {
        await SignInTests.SignIn();
        long id = await NewRecord(1002);
        var put = Obj(await DocApi.PutRecord(id, Body("არტერიული ჰიპერტენზია",
            Rx("ამლოდიპინი", "5 მგ", "დღეში 1-ჯერ", "30 დღე", 101, qty: "1"), Rx("ლიზინოპრილი", "10 მგ", "დღეში 1-ჯერ", "30 დღე", 106))));
        // The PUT response returns the saved lines with their new ids in the order they were sent.
        // Later steps reuse these ids to address the same lines.
        var ids = Rows(put, "rx").Select(x => DocApi.JN(x, "id")).ToArray();
        Assert.Equal(2, ids.Length);
        var (rec, dx, rx) = await Get(id);
        // A saved but unsigned record stays in "draft". The caseType field of the body is stored
        // as case_type.
        Assert.Equal(("draft", "თავის ტკივილი", "არტერიული ჰიპერტენზია", "პირველადი"),
            (DocApi.JS(rec, "status"), DocApi.JS(rec, "complaints"), DocApi.JS(rec, "conclusion"), DocApi.JS(rec, "case_type")));
        // The vitals come back as the same strings that were sent, held in v_-prefixed fields.
        Assert.Equal(("135/85", "78", "36.8", "70", "172", "16"), (DocApi.JS(rec, "v_bp"), DocApi.JS(rec, "v_pulse"), DocApi.JS(rec, "v_temp"),
            DocApi.JS(rec, "v_weight"), DocApi.JS(rec, "v_height"), DocApi.JS(rec, "v_resp")));
        Assert.Equal(("I10", "true"), (DocApi.JS(dx.Single(), "icd10_code"), DocApi.JS(dx[0], "is_primary").ToLowerInvariant()));
        // Get returns the rx lines in the order they were saved, so the ids compare element by
        // element.
        Assert.Equal(ids, rx.Select(x => DocApi.JN(x, "id")));
        Assert.Equal((101L, "1"), (DocApi.JN(rx[0], "moh_product_id"), DocApi.JS(rx[0], "qty")));

        // autosave: the same line keeps its id, a removed line goes, a new one comes in the order sent
        var put2 = Obj(await DocApi.PutRecord(id, Body("არტერიული ჰიპერტენზია",
            Rx("იბუპროფენი", "400 მგ", "საჭიროებისას", "5 დღე", 103), Rx("ამლოდიპინი", "5 მგ", "დღეში 1-ჯერ", "30 დღე", 101, ids[0], "1"))));
        // The kept amlodipine line was sent second, so it must appear at index 1 with its original
        // id, not as a new row.
        var ids2 = Rows(put2, "rx").Select(x => DocApi.JN(x, "id")).ToArray();
        Assert.Equal(ids[0], ids2[1]);
        Assert.Equal(new[] { "იბუპროფენი", "ამლოდიპინი" }, (await Get(id)).rx.Select(x => DocApi.JS(x, "medication")));

        Assert.Equal(200, (await DocApi.Sign(id)).Item1);
        // Signing a record that is already signed is a conflict (409), not a no-op.
        Assert.Equal(409, (await DocApi.Sign(id)).Item1);
        (rec, _, _) = await Get(id);
        Assert.Equal("signed", DocApi.JS(rec, "status"));
        Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd"), DocApi.JS(rec, "signed_at"));

        await SignInTests.SignIn("twoclinic", "twoclinic123", 1);               // another doctor neither reads nor writes it
        // Another doctor gets 404 rather than 403, so the response does not even reveal that the
        // record exists.
        Assert.Equal(404, (await DocApi.GetRecord(id)).Item1);
        Assert.Equal(404, (await DocApi.PutRecord(id, Body("x"))).Item1);
    }

    [Fact]
    public async Task A_signed_record_is_edited_with_its_old_version_kept_and_an_addendum()
    {
        await SignInTests.SignIn();
        long id = await NewRecord(1004);
        await DocApi.PutRecord(id, Body("პირველი დასკვნა"));
        await DocApi.Sign(id);
        // Right after signing the version list is empty. Only an edit of a signed record stores an
        // earlier version.
        var (v0c, v0) = await DocApi.RecordVersions(id);
        Assert.Equal((200, 0), (v0c, v0!.Value.GetArrayLength()));            // signed, not yet edited: only the current version

        Assert.Equal(200, (await DocApi.PutRecord(id, Body("შესწორებული დასკვნა"))).Item1);   // OpenEditSigned → "ცვლილებების შენახვა"
        Assert.Equal(200, (await DocApi.PutRecord(id, Body("შესწორებული დასკვნა"))).Item1);   // nothing changed: no new version
        var (rec, _, _) = await Get(id);
        // There were two PUTs, but edit_count is 1, because the second one repeated the same body
        // and was not counted as an edit.
        Assert.Equal(("signed", 1L, "შესწორებული დასკვნა"), (DocApi.JS(rec, "status"), DocApi.JN(rec, "edit_count"), DocApi.JS(rec, "conclusion")));
        Assert.NotEqual("", DocApi.JS(rec, "edited_at"));

        var (vc, vj) = await DocApi.RecordVersions(id);
        Assert.Equal(200, vc);
        // Single() requires exactly one version, which matches the one real edit.
        var v = vj!.Value.EnumerateArray().Single();
        Assert.Equal("გიორგი ბერიძე", DocApi.JS(v, "by"));
        var snap = v.GetProperty("snapshot");                                  // the state before the edit, printable as it was
        Assert.Equal(("პირველი დასკვნა", "signed"), (DocApi.JS(snap, "conclusion"), DocApi.JS(snap, "status")));
        // The snapshot also holds the diagnoses as they stood before the edit, not just the texts.
        Assert.Equal("I10", DocApi.JS(snap.GetProperty("dx")[0], "icd10_code"));

        // A body with only an addendum is accepted on a signed record. The edit_count check below
        // shows the addendum does not count as an edit.
        Assert.Equal(200, (await DocApi.PutRecord(id, new Dictionary<string, object?> { ["addendum"] = "ანალიზის პასუხი ნორმაშია" })).Item1);
        (rec, _, _) = await Get(id);
        Assert.Equal(("ანალიზის პასუხი ნორმაშია", 1L), (DocApi.JS(rec, "addendum"), DocApi.JN(rec, "edit_count")));
    }

    [Fact]
    public async Task A_record_goes_to_the_trash_with_its_reason_and_is_restored()
    {
        await SignInTests.SignIn();
        long id = await NewRecord(1005);
        // An eight-character Guid fragment makes the conclusion unique, so this record can be
        // found in the trash list among others.
        var mark = "სანაგვე " + Guid.NewGuid().ToString("N")[..8];
        await DocApi.PutRecord(id, Body(mark));
        Assert.Equal(200, (await WithReason("შეცდომით შეიქმნა", () => DocApi.DeleteRecord(id))).Item1);
        Assert.Equal(404, (await DocApi.GetRecord(id)).Item1);
        // the program's own SQL on doc_records (practice, my patients, a visit's record) no longer sees it
        const string Live = "SELECT id FROM doc_records WHERE id=@i";
        // Queries the doc_records table directly. A trashed record must be gone from the table
        // itself, not just hidden by the API.
        Assert.Empty(await Db.RowsAsync(Live, ("@i", id)));

        // Trash rows carry the record's summary, so the mark finds the row. Single() also proves
        // the mark appears only once.
        var row = Rows(Obj(await DocApi.DeletedRecords())).Single(r => DocApi.JS(r, "summary").Contains(mark));
        Assert.Equal((1005L, "სალომე ქავთარაძე", "draft", "გიორგი ბერიძე"),
            (DocApi.JN(row, "patientUid"), DocApi.JS(row, "patient"), DocApi.JS(row, "status"), DocApi.JS(row, "deletedBy")));
        long delId = DocApi.JN(row, "id");
        // The id in the trash list keys record_deletions, which is where the reason given through
        // WithReason is stored.
        var reason = await Db.RowsAsync("SELECT reason FROM record_deletions WHERE id=@i", ("@i", delId));
        Assert.Equal("შეცდომით შეიქმნა", Db.S(reason.Single()[0]));

        Assert.Equal(200, (await DocApi.RestoreRecord(delId)).Item1);
        Assert.Equal(mark, DocApi.JS((await Get(id)).rec, "conclusion"));
        // After restoring, the row is back in doc_records and the record reads again with its
        // conclusion.
        Assert.Single(await Db.RowsAsync(Live, ("@i", id)));
        Assert.DoesNotContain(Rows(Obj(await DocApi.DeletedRecords())), r => DocApi.JN(r, "id") == delId);
        // The trash entry is consumed by the restore, so restoring it a second time is 404.
        Assert.Equal(404, (await DocApi.RestoreRecord(delId)).Item1);

        await DocApi.Sign(id);   // a signed record goes to the trash too, with its status
        Assert.Equal(200, (await WithReason("ტესტი", () => DocApi.DeleteRecord(id))).Item1);
        // The signed record is also accepted into the trash, and its trash row shows the status it
        // had.
        Assert.Contains(Rows(Obj(await DocApi.DeletedRecords())), r => DocApi.JS(r, "summary").Contains(mark) && DocApi.JS(r, "status") == "signed");
    }

    [Fact]
    public async Task Icd10_is_searched_by_code_prefix_and_by_name()
    {
        await SignInTests.SignIn();
        // The lowercase "i1" still matches I10 and I11.9, so code prefix search ignores case. The
        // sequence check also pins the order of the results.
        Assert.Equal(new[] { "I10", "I11.9" }, Rows(Obj(await DocApi.Icd10("i1"))).Select(r => DocApi.JS(r, "code")));
        // A fragment of the Georgian name matches exactly one entry.
        var byName = Rows(Obj(await DocApi.Icd10("ბრონქ"))).Single();
        Assert.Equal(("J20.9", "მწვავე ბრონქიტი, დაუზუსტებელი"), (DocApi.JS(byName, "code"), DocApi.JS(byName, "name")));
    }

    [Fact]
    public async Task A_template_is_saved_listed_and_deleted_only_by_its_author()
    {
        // Random suffixes keep these template names unique in a list that other tests' templates
        // may share.
        string shared = "გაზიარებული " + Guid.NewGuid().ToString("N")[..6], own = "ჩემი " + Guid.NewGuid().ToString("N")[..6];
        await SignInTests.SignIn("twoclinic", "twoclinic123", 1);
        Assert.Equal(200, (await DocApi.CreateTemplate(new { form_type = "visit", name = shared, data = new { conclusion = "ORVI" }, shared = true })).Item1);

        await SignInTests.SignIn();
        var data = new { complaints = "ხველა", caseType = "პირველადი", dx = new[] { new { code = "J06.9", name = "ზედა სასუნთქი გზების ინფექცია", primary = true } } };
        Assert.Equal(200, (await DocApi.CreateTemplate(new { form_type = "visit", name = own, data, shared = false })).Item1);
        var rows = Rows(Obj(await DocApi.FormTemplates("visit")));
        var mine = rows.Single(r => DocApi.JS(r, "name") == own);
        var theirs = rows.Single(r => DocApi.JS(r, "name") == shared);
        // The mine and shared fields are JSON booleans, not strings. The shared one is shown to
        // this doctor but is not hers.
        Assert.Equal((JsonValueKind.True, JsonValueKind.False), (mine.GetProperty("mine").ValueKind, mine.GetProperty("shared").ValueKind));
        Assert.Equal((JsonValueKind.False, JsonValueKind.True), (theirs.GetProperty("mine").ValueKind, theirs.GetProperty("shared").ValueKind));
        // For template data that has diagnoses, Summary returns the diagnosis code.
        Assert.Equal("J06.9", TemplateLibrary.Summary(mine.GetProperty("data")));
        // Deleting a template written by someone else is a 409 conflict, even when it is shared
        // with the caller.
        Assert.Equal(409, (await WithReason("", () => DocApi.DeleteTemplate(DocApi.JN(theirs, "id")))).Item1);

        await SignInTests.SignIn("twoclinic", "twoclinic123", 1);             // a private template stays with its author
        Assert.DoesNotContain(Rows(Obj(await DocApi.FormTemplates("visit"))), r => DocApi.JS(r, "name") == own);
        // Its author can delete it, and the empty reason does not block the delete.
        Assert.Equal(200, (await WithReason("", () => DocApi.DeleteTemplate(DocApi.JN(theirs, "id")))).Item1);

        await SignInTests.SignIn();
        Assert.Equal(200, (await WithReason("აღარ მჭირდება", () => DocApi.DeleteTemplate(DocApi.JN(mine, "id")))).Item1);
        // Once both deletes are done, neither name is listed for the original doctor any more.
        Assert.DoesNotContain(Rows(Obj(await DocApi.FormTemplates("visit"))), r => DocApi.JS(r, "name") is var n && (n == own || n == shared));
    }

    [Fact]
    public async Task Send_to_exams_and_the_exam_banner_states()
    {
        await SignInTests.SignIn();
        long id = await NewRecord(1001);
        Assert.Equal("", DocApi.JS((await Get(id)).rec, "exam_key"));          // no banner
        // An empty key sets the "before" state.
        Assert.True((await DocApi.SendToExams(id, "", false)).ok);              // "ისევ ჯერ არ გამოცდია"
        Assert.Equal("before", DocApi.JS((await Get(id)).rec, "exam_key"));
        var b = Body("ანალიზი ნორმაშია");
        await DocApi.PutRecord(id, b);                                          // the findings are written: data entered
        // Saving findings changes exam_key from "before" to "negative". No separate call is needed
        // for that.
        Assert.Equal("negative", DocApi.JS((await Get(id)).rec, "exam_key"));
        // The key is sent as "__send_to_exams" but stored without the leading underscores. The
        // call also returns non-empty info text.
        var sent = await DocApi.SendToExams(id, "__send_to_exams", false);
        Assert.True(sent.ok);
        Assert.NotEqual("", sent.info);
        Assert.Equal("send_to_exams", DocApi.JS((await Get(id)).rec, "exam_key"));
        await DocApi.Sign(id);
        var refused = await DocApi.SendToExams(id, "__send_to_exams", false);
        // A signed record refuses the change with 409 and still returns an explanation.
        Assert.Equal((false, 409), (refused.ok, refused.code));
        Assert.NotEqual("", refused.info);
    }

    [Fact]
    public async Task The_record_reads_as_VfDocFromJson_and_VfPrintRecord_expect()
    {
        await SignInTests.SignIn();
        long id = await NewRecord(1003);
        await DocApi.PutRecord(id, Body("დასკვნა ბეჭდვისთვის", Rx("ამლოდიპინი", "5 მგ", "დღეში 1-ჯერ", "30 დღე", 101, qty: "1")));
        await DocApi.Sign(id);
        var (code, j) = await DocApi.GetRecord(id);
        Assert.Equal(200, code);
        var rec = j!.Value.GetProperty("record");
        // The timestamps must be exactly "yyyy-MM-dd HH:mm:ss", so a caller that takes the first
        // ten characters gets the date.
        var stamp = new Regex(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}$");
        Assert.Matches(stamp, DocApi.JS(rec, "signed_at"));                   // VfDocDate slices yyyy-MM-dd
        Assert.Matches(stamp, DocApi.JS(rec, "created_at"));
        // edit_count and patient_uid must be JSON numbers, not strings.
        Assert.Equal((JsonValueKind.Number, JsonValueKind.Number), (rec.GetProperty("edit_count").ValueKind, rec.GetProperty("patient_uid").ValueKind));
        Assert.Equal((1003L, "signed"), (DocApi.JN(rec, "patient_uid"), DocApi.JS(rec, "status")));
        // These fields must be strings even when they were never filled, so readers need no null
        // handling for them.
        foreach (var k in new[] { "addendum", "case_type", "v_bp", "disease_course", "treatment_done", "exams_done", "outcome", "ehr_status" })
            Assert.Equal(JsonValueKind.String, rec.GetProperty(k).ValueKind);
        Assert.Equal(JsonValueKind.True, j.Value.GetProperty("dx")[0].GetProperty("is_primary").ValueKind);
        Assert.Equal(("ამლოდიპინი", "5 მგ", "დღეში 1-ჯერ", "30 დღე"), (DocApi.JS(j.Value.GetProperty("rx")[0], "medication"),
            DocApi.JS(j.Value.GetProperty("rx")[0], "dose"), DocApi.JS(j.Value.GetProperty("rx")[0], "frequency"), DocApi.JS(j.Value.GetProperty("rx")[0], "duration")));
    }

    // ───────────── issue 10: prescriptions, e-prescription, EHR ─────────────

    [Fact]
    public async Task Drug_search_on_v_drugs_then_its_fallback_statement()
    {
        await SignInTests.SignIn();
        // Both statements are hard-coded here, and the test runs them directly. @q is a contains
        // pattern and @s a prefix pattern. Results sort local entries first, then edited ones,
        // then active before withdrawn, then prefix matches, then by name and id. At most 25 rows
        // come back.
        const string first = "SELECT product_id, COALESCE(geo_name,''), COALESCE(eng_name,''), COALESCE(generic,''), COALESCE(issuance,''), COALESCE(active,0),        COALESCE(manufacturer,''), is_local, COALESCE(dose,''), COALESCE(form,'') FROM v_drugs WHERE geo_name ILIKE @q OR eng_name ILIKE @q OR generic ILIKE @q OR alias ILIKE @q ORDER BY is_local DESC, is_edited DESC, (COALESCE(active,0)=0), (eng_name ILIKE @s OR geo_name ILIKE @s) DESC, eng_name, product_id LIMIT 25";
        // Same as the first statement but without is_edited, dose and form. That leaves eight
        // columns and drops the sort on is_edited.
        const string fallback = "SELECT product_id, COALESCE(geo_name,''), COALESCE(eng_name,''), COALESCE(generic,''), COALESCE(issuance,''), COALESCE(active,0),        COALESCE(manufacturer,''), is_local FROM v_drugs WHERE geo_name ILIKE @q OR eng_name ILIKE @q OR generic ILIKE @q OR alias ILIKE @q ORDER BY is_local DESC, (COALESCE(active,0)=0), (eng_name ILIKE @s OR geo_name ILIKE @s) DESC, eng_name, product_id LIMIT 25";
        var rows = await Db.RowsAsync(first, ("@q", "%ol%"), ("@s", "ol%"));
        Assert.Equal(new[] { "102", "107", "108" }, rows.Select(r => Db.S(r[0])));   // the clinic's own entry first, the withdrawn last
        // Columns 7 to 9 of the first statement are is_local, dose and form. The clinic's own
        // entry has is_local set.
        Assert.Equal(("1", "500 მგ", "ტაბლეტი"), (Db.S(rows[0][7]), Db.S(rows[0][8]), Db.S(rows[0][9])));
        Assert.Single(await Db.RowsAsync(first, ("@q", "%ნორვასკი%"), ("@s", "ნორვასკი%")));   // found by its alias
        Assert.Empty(await Db.RowsAsync(first, ("@q", "%ზზზ%"), ("@s", "ზზზ%")));              // none: the program tries the fallback
        var fb = await Db.RowsAsync(fallback, ("@q", "%an%"), ("@s", "an%"));
        // Every fallback row has exactly the eight selected columns.
        Assert.All(fb, r => Assert.Equal(8, r.Length));
        Assert.Equal("108", Db.S(fb[^1][0]));                                  // the withdrawn Analgin last
        // Column 5 is COALESCE(active,0). A withdrawn drug reads 0, and that is why the sort puts
        // it last.
        Assert.Equal("0", Db.S(fb[^1][5]));
    }

    [Fact]
    public async Task A_line_sent_to_e_prescription_is_locked()
    {
        await SignInErxDoctor();
        // Searching the catalogue for "amlo" must include product 101, which is the product used
        // by the lines below.
        Assert.Contains(Rows(Obj(await DocApi.ErxProducts("amlo"))), r => DocApi.JN(r, "productId") == 101);
        Assert.Empty(Rows(Obj(await DocApi.ErxProducts("პარაცეტ"))));            // the clinic's own entry is not in the national catalogue
        long id = await NewRecord(1002);
        var put = Obj(await DocApi.PutRecord(id, Body("ჰიპერტენზია",
            Rx("ამლოდიპინი", "5 მგ", "დღეში 1-ჯერ", "30 დღე", 101, qty: "1"), Rx("ვიტამინი D", "1000 სე", "დღეში 1-ჯერ", "60 დღე"))));
        // The first line has product 101 and quantity 1. The second line has no product, so it is
        // expected to fail on submission.
        var ids = Rows(put, "rx").Select(x => DocApi.JN(x, "id")).ToArray();

        var (c1, j1) = await DocApi.SubmitErx(id, ids[0], new { productId = 101L, medication = "ამლოდიპინი", dose = "5 მგ", frequency = "დღეში 1-ჯერ",
            duration = "30 დღე", qty = "1", schedule = "", icd10 = "I10", pn = "" });
        var ok = Obj((c1, j1));
        // A successful submission reports "sent" and returns a recipe number shaped like RX-, four
        // digits, a dash and six digits.
        Assert.Equal("sent", DocApi.JS(ok, "status"));
        string recipe = DocApi.JS(ok, "recipeNo");
        Assert.Matches(@"^RX-\d{4}-\d{6}$", recipe);
        // A line with productId 0 still gets a 200 response, but its status is "error" with a
        // non-empty message.
        var noProduct = Obj(await DocApi.SubmitErx(id, ids[1], new { productId = 0L, medication = "ვიტამინი D", dose = "1000 სე", frequency = "",
            duration = "", qty = "", schedule = "", icd10 = "I10", pn = "" }));
        Assert.Equal("error", DocApi.JS(noProduct, "status"));
        Assert.NotEqual("", DocApi.JS(noProduct, "error"));

        var rx = (await Get(id)).rx;
        // The outcome of each submission is stored on its own rx line as the moh_ fields. The
        // failed line keeps the error message that was returned.
        Assert.Equal(("sent", recipe, 101L, DocApi.JS(ok, "unid")), (DocApi.JS(rx[0], "moh_status"), DocApi.JS(rx[0], "moh_recipe_no"),
            DocApi.JN(rx[0], "moh_product_id"), DocApi.JS(rx[0], "moh_unid")));
        Assert.Equal(("error", DocApi.JS(noProduct, "error")), (DocApi.JS(rx[1], "moh_status"), DocApi.JS(rx[1], "moh_error")));

        // a later save changes neither the sent line nor drops it, even when the editor leaves it out
        await DocApi.PutRecord(id, Body("ჰიპერტენზია", Rx("ამლოდიპინი", "10 მგ", "დღეში 2-ჯერ", "30 დღე", 101, ids[0])));
        await DocApi.PutRecord(id, Body("ჰიპერტენზია"));
        rx = (await Get(id)).rx;
        // The edit to the sent line (10 mg, twice a day) was ignored, and the line survived the
        // save that left it out. Its dose and recipe number are unchanged.
        Assert.Equal((ids[0], "5 მგ", recipe), (DocApi.JN(rx.Single(), "id"), DocApi.JS(rx[0], "dose"), DocApi.JS(rx[0], "moh_recipe_no")));
        // A line that was already sent cannot be submitted again.
        Assert.Equal(409, (await DocApi.SubmitErx(id, ids[0], new { productId = 101L, medication = "ამლოდიპინი", icd10 = "I10" })).Item1);
        Assert.Equal(409, (await WithReason("ტესტი", () => DocApi.DeleteRecord(id))).Item1);   // a sent prescription keeps its record
        Assert.Equal("True", DocApi.JS(Obj(await DocApi.ErxTest()), "ok"));

        // WithMohCode appends the recipe number, in the form the expected string shows, to the
        // text built from the line's four fields.
        var line = RxText.WithMohCode(RxText.Line(DocApi.JS(rx[0], "medication"), DocApi.JS(rx[0], "dose"), DocApi.JS(rx[0], "frequency"),
            DocApi.JS(rx[0], "duration")), DocApi.JS(rx[0], "moh_recipe_no"));   // the prescription sheet's line
        Assert.Equal("ამლოდიპინი — 5 მგ, დღეში 1-ჯერ, 30 დღე  (N'" + recipe + "')", line);
    }

    [Fact]
    public async Task Without_MoH_credentials_the_service_is_refused()
    {
        await SignInTests.SignIn("admin", "admin123");
        // The admin has no MoH credentials, so the connection test reports ok as "False" and gives
        // a reason.
        var test = Obj(await DocApi.ErxTest());
        Assert.Equal("False", DocApi.JS(test, "ok"));
        Assert.NotEqual("", DocApi.JS(test, "error"));
        long id = await NewRecord(1001);
        var ids = Rows(Obj(await DocApi.PutRecord(id, Body("x", Rx("ამლოდიპინი", "5 მგ", "დღეში 1-ჯერ", "30 დღე", 101)))), "rx");
        // The submission still answers 200, but the line's status is "error".
        var r = Obj(await DocApi.SubmitErx(id, DocApi.JN(ids[0], "id"), new { productId = 101L, medication = "ამლოდიპინი", dose = "5 მგ",
            frequency = "", duration = "", qty = "", schedule = "", icd10 = "I10", pn = "" }));
        Assert.Equal("error", DocApi.JS(r, "status"));
        await DocApi.PutRecord(id, Body("x", Rx("ამლოდიპინი", "10 მგ", "დღეში 1-ჯერ", "30 დღე", 101, DocApi.JN(ids[0], "id"))));   // corrected: its old error goes
        var line = (await Get(id)).rx.Single();
        // The corrected line keeps the new dose, and moh_status and moh_error are both cleared to
        // empty strings.
        Assert.Equal(("10 მგ", "", ""), (DocApi.JS(line, "dose"), DocApi.JS(line, "moh_status"), DocApi.JS(line, "moh_error")));
        Assert.Equal("False", DocApi.JS(Obj(await DocApi.EhrTest()), "ok"));
    }

    [Fact]
    public async Task A_foreign_patients_MoH_number_is_saved_read_and_used()
    {
        await SignInErxDoctor();
        // Reads the patient's stored identity before anything is saved. The pid returned here is
        // the number the successful save below sends as docId.
        var before = Obj(await DocApi.MohPnGet(1007));
        Assert.Equal(("John Smith", "512345678", "True", "1980-05-17"),
            (DocApi.JS(before, "name"), DocApi.JS(before, "pid"), DocApi.JS(before, "dobOk"), DocApi.JS(before, "dob")));
        // A document number that differs from the patient's pid is refused with 400. Nothing is
        // saved.
        var bad = await DocApi.MohPnSave(1007, new { docType = "პასპორტი", docId = "AB123", country = "აშშ", name = "John Smith", pn = "" });
        Assert.Equal(400, bad.Item1);
        var saved = Obj(await DocApi.MohPnSave(1007, new { docType = "პასპორტი", docId = "512345678", country = "აშშ", name = "John Smith", pn = "" }));
        Assert.Equal("True", DocApi.JS(saved, "ok"));
        string pn = DocApi.JS(saved, "pn");
        // The returned number must be eleven digits starting with 9, and it must also appear in
        // the raw response text.
        Assert.Matches(@"^9\d{10}$", pn);
        Assert.Contains(pn, DocApi.JS(saved, "raw"));
        var after = Obj(await DocApi.MohPnGet(1007));
        // A second read returns the saved number together with the document fields that were sent.
        Assert.Equal((pn, "პასპორტი", "512345678", "აშშ"), (DocApi.JS(after, "pn"), DocApi.JS(after, "docType"), DocApi.JS(after, "docId"), DocApi.JS(after, "country")));

        long id = await NewRecord(1007);                                       // VfErxSend reads the number the server keeps
        var rxId = DocApi.JN(Rows(Obj(await DocApi.PutRecord(id, Body("x", Rx("ამოქსიცილინი", "500 მგ", "დღეში 3-ჯერ", "7 დღე", 105)))), "rx")[0], "id");
        // The pn argument is empty, yet submission succeeds, because the number saved above is
        // used.
        var r = Obj(await DocApi.SubmitErx(id, rxId, new { productId = 105L, medication = "ამოქსიცილინი", dose = "500 მგ", frequency = "დღეში 3-ჯერ",
            duration = "7 დღე", qty = "", schedule = "", icd10 = "I10", pn = "" }));
        Assert.Equal("sent", DocApi.JS(r, "status"));
    }

    [Fact]
    public async Task EHR_takes_a_signed_record_with_a_diagnosis()
    {
        await SignInErxDoctor();
        long id = await NewRecord(1003);
        await DocApi.PutRecord(id, Body("ჰიპერტენზია"));
        // The EHR refuses a draft. The call still answers 200, with status "error".
        var draft = Obj(await DocApi.SubmitEhr(id));
        Assert.Equal("error", DocApi.JS(draft, "status"));
        var (rec, _, _) = await Get(id);
        // The refusal is also stored on the record as ehr_status and ehr_error, with the same
        // message that was returned.
        Assert.Equal(("error", DocApi.JS(draft, "error")), (DocApi.JS(rec, "ehr_status"), DocApi.JS(rec, "ehr_error")));
        Assert.NotEqual("", DocApi.JS(rec, "ehr_error"));

        await DocApi.Sign(id);
        var sent = Obj(await DocApi.SubmitEhr(id));
        // After signing, submission succeeds. Both the response and the record clear the error to
        // an empty string.
        Assert.Equal(("sent", ""), (DocApi.JS(sent, "status"), DocApi.JS(sent, "error")));
        (rec, _, _) = await Get(id);
        Assert.Equal(("sent", ""), (DocApi.JS(rec, "ehr_status"), DocApi.JS(rec, "ehr_error")));
        var test = Obj(await DocApi.EhrTest());
        Assert.Equal("True", DocApi.JS(test, "ok"));
        Assert.NotEqual("", DocApi.JS(test, "message"));
    }

    [Fact]
    public async Task The_prescription_sheet_prints_the_lines_as_saved_with_their_totals()
    {
        await SignInTests.SignIn();
        long id = await NewRecord(1004);
        // The schedule has two stages, and both stages have d 3. Their q values of 2 and 1 give
        // 2×3 + 1×3 = 9 tablets over 6 days, which is the 9 and 6 the total asserts.
        const string sched = "{\"u\":\"ტაბ.\",\"p\":20,\"s\":[{\"q\":2,\"d\":3,\"n\":1,\"w\":\"დილით\"},{\"q\":1,\"d\":3,\"n\":1,\"w\":\"დილით\"}]}";
        await DocApi.PutRecord(id, Body("x",
            Rx("ამოქსიცილინი 500 mg", "500 mg", "1 კაფს. 3-ჯერ დღეში", "7 დღე", 105, qty: "21"),
            Rx("პრედნიზოლონი", "5 მგ", RxSchedule.Parse(sched)!.FreqText(), "6 დღე", qty: "9", schedule: sched)));
        var rx = (await Get(id)).rx;
        // L builds the printed line, and T builds the total, from one saved rx line's fields. T
        // also gets the stored schedule.
        string L(int i) => RxText.Line(DocApi.JS(rx[i], "medication"), DocApi.JS(rx[i], "dose"), DocApi.JS(rx[i], "frequency"), DocApi.JS(rx[i], "duration"));
        string T(int i) => RxText.Total(DocApi.JS(rx[i], "dose"), DocApi.JS(rx[i], "frequency"), DocApi.JS(rx[i], "duration"), DocApi.JS(rx[i], "schedule"));
        // The strength in the medication name is dropped from the printed line. The total is
        // worked out from the frequency: 1 capsule 3 times a day is 3 a day, and 3 × 500 mg = 1500
        // mg. Over 7 days that is 21 capsules, and 21 × 500 mg = 10500 mg.
        Assert.Equal("ამოქსიცილინი — 500 mg, 1 კაფს. 3-ჯერ დღეში, 7 დღე (ჯამში: დღეში 3 კაფს. = 1500 მგ; სულ 7 დღეზე — 21 კაფს. = 10500 მგ)", L(0));
        Assert.Equal("ჯამში: დღეში 3 კაფს. = 1500 მგ; სულ 7 დღეზე — 21 კაფს. = 10500 მგ", T(0));
        // The schedule JSON is stored and returned unchanged, character for character.
        Assert.Equal(sched, DocApi.JS(rx[1], "schedule"));
        Assert.Equal("პრედნიზოლონი — 5 მგ, 2 ტაბ. დილით — 3 დღე; შემდეგ 1 ტაბ. დილით — 3 დღე, 6 დღე", L(1));   // prose with stages: no total
        // 9 tablets × 5 mg = 45 mg. The package count is read from the stored schedule, not from
        // the prose.
        Assert.Equal("ჯამში: 9 ტაბ. = 45 მგ 6 დღეზე · 1 შეფუთვა", T(1));     // the stored schedule gives it
    }

    // ───────────── issue 11: my activity ─────────────

    [Fact]
    public async Task My_journal_and_prescriptions_list_a_new_record_and_its_line()
    {
        await SignInTests.SignIn();
        // The random fragment goes into both the conclusion and the medication name, so both lists
        // can be searched for this run's rows.
        var mark = Guid.NewGuid().ToString("N")[..8];
        long id = await NewRecord(1001);
        await DocApi.PutRecord(id, Body("ჟურნალი " + mark, Rx("ომეპრაზოლი " + mark, "20 მგ", "დღეში 1-ჯერ", "14 დღე", 107)));
        await DocApi.Sign(id);

        var j = Rows(Obj(await DocApi.MyJournal()));
        // The journal's brief field carries the record's conclusion, and its dx field carries the
        // primary diagnosis code.
        var row = j.Single(r => DocApi.JS(r, "brief") == "ჟურნალი " + mark);
        Assert.Equal((1001L, "ანა წიკლაური", "signed", "I10"), (DocApi.JN(row, "patientUid"), DocApi.JS(row, "patient"), DocApi.JS(row, "status"), DocApi.JS(row, "dx")));
        // The journal's at timestamp must start with today's date.
        Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd"), DocApi.JS(row, "at"));
        Assert.Contains(j, r => DocApi.JS(r, "source") == "eticket" && DocApi.JN(r, "patientUid") == 1002);   // a legacy visit without a record

        // A line that was never submitted has an empty mohStatus.
        var p = Rows(Obj(await DocApi.MyPrescriptions())).Single(r => DocApi.JS(r, "med") == "ომეპრაზოლი " + mark);
        Assert.Equal((1001L, "20 მგ", "დღეში 1-ჯერ", "14 დღე", ""), (DocApi.JN(p, "patientUid"), DocApi.JS(p, "dose"), DocApi.JS(p, "frequency"),
            DocApi.JS(p, "duration"), DocApi.JS(p, "mohStatus")));
    }
}
