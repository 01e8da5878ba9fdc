/*
 * Drives the doctor's form workflow through DocApi: catalogue and creation, filling, signing,
 * revising and reading old versions, approval by the head doctor with a PDF, the trash and
 * restore, AI proposals, signatures and the medcard. DocForms.FromData's mapping is tested without
 * the server. Server calls return a (code, body) pair; Ok asserts 200 and unwraps the body, and
 * DocApi.JS and JN read a field as a string or a long. Tests change user mid-way by calling
 * SignInTests.SignIn with other credentials, so each step acts as whoever signed in last. A form's
 * state from earlier steps (signed, pending, deleted) is what the later refusals depend on.
 */
using System.Text.Json;
using GalveLix;
using Xunit;

namespace brariNia.Tests;

/// <summary>The doctor's forms through DocApi against the stand-in server, as the form editor, the forms tab, the docs
/// page and my activity call them. Seed rows: stubs/ClinicServer/forms.sql (catalogue, the exam sheet of 1001 of
/// 2025-11-14, doctor 10's signature, the head doctor 12 approves in clinic 1 and has a visit record of 1005).</summary>
public class FormTests
{
    /// <summary>
    /// Default form type for NewForm; the catalogue test finds it under the certificate category.
    /// </summary>
    const string Cert = "iv100";
    /// <summary>
    /// Bytes that begin with the PDF header; elsewhere ApproveForm refuses bytes without one with
    /// 400, and accepts these.
    /// </summary>
    static readonly byte[] Pdf = "%PDF-1.4\n1 0 obj << >> endobj\ntrailer << >>\n%%EOF"u8.ToArray();

    /// <summary>
    /// The failure message carries the HTTP code and the body text; a 200 is assumed always to
    /// carry a body.
    /// </summary>
    static JsonElement Ok((int code, JsonElement? body) r)
    {
        Assert.True(r.code == 200, $"HTTP {r.code}: {r.body}");
        return r.body!.Value;
    }

    /// <summary>A new form of the type for the patient, with its data saved; its id.</summary>
    static async Task<long> NewForm(long uid, object? data = null, string type = Cert)
    {
        // Title and category are left empty here; the catalogue test shows that creating with the
        // catalogue's own values works the same way.
        var id = DocApi.JN(Ok(await DocApi.CreateForm(new { patientUid = uid, formType = type, title = "", category = "" })), "id");
        Assert.True(id > 0);
        // Without data, no PutForm is made, and the form keeps whatever data creation gave it;
        // PutForm takes the fields wrapped in a data property.
        if (data != null) Ok(await DocApi.PutForm(id, new { data }));
        return id;
    }

    static async Task<JsonElement> Form(long id) => Ok(await DocApi.GetForm(id));
    /// <summary>
    /// Reads one field from the form's nested data object, not from the form itself.
    /// </summary>
    static string Data(JsonElement form, string key) => DocApi.JS(form.GetProperty("data"), key);
    static IEnumerable<JsonElement> Rows(JsonElement body) => body.GetProperty("rows").EnumerateArray();

    /// <summary>Runs a deletion with this answer to the reason prompt, then puts the prompt back.</summary>
    static async Task<(int code, JsonElement? body)> DeleteWith(string? reason, long id)
    {
        // AskDeleteReason is a static hook, so the old one is put back in finally, even if
        // DeleteForm throws, to keep the stubbed answer out of other tests.
        var keep = ApiClient.AskDeleteReason;
        ApiClient.AskDeleteReason = _ => Task.FromResult(reason);
        try { return await DocApi.DeleteForm(id); }
        finally { ApiClient.AskDeleteReason = keep; }
    }

    [Fact]
    public async Task A_form_is_created_from_the_catalogue_and_listed_for_its_patient_and_its_author()
    {
        await SignInTests.SignIn();
        // The catalogue must list the certificate type exactly once, along with the exam sheet
        // type iv200_5.
        var cat = Rows(Ok(await DocApi.FormCatalog())).ToList();
        var cert = cat.Single(r => DocApi.JS(r, "formType") == Cert);
        Assert.Equal("ცნობა", DocApi.JS(cert, "category"));
        Assert.Contains(cat, r => DocApi.JS(r, "formType") == "iv200_5");
        var made = Ok(await DocApi.CreateForm(new { patientUid = 1004L, formType = Cert, title = DocApi.JS(cert, "title"), category = DocApi.JS(cert, "category") }));
        long id = DocApi.JN(made, "id");

        var row = Rows(Ok(await DocApi.Forms(1004))).Single(r => DocApi.JN(r, "id") == id);
        // A new form starts as a draft at version 1, with the signed-in doctor as its author;
        // booleans come back from JS as "True" or "False".
        Assert.Equal((Cert, "ცნობა", "draft", "გიორგი ბერიძე", 1L, "False"),
            (DocApi.JS(row, "formType"), DocApi.JS(row, "category"), DocApi.JS(row, "status"), DocApi.JS(row, "author"), DocApi.JN(row, "version"), DocApi.JS(row, "ai")));
        // Together with the next line, this shows that created has minute precision (16
        // characters) and today's date.
        Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd HH:mm").Length, DocApi.JS(row, "created").Length);
        Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd"), DocApi.JS(row, "created"));

        var mine = Rows(Ok(await DocApi.MyForms())).ToList();   // my activity: ours, and eTicket's forms of my legacy visits
        // An empty source marks the doctor's own forms; rows from the legacy eTicket visits carry
        // source "eticket".
        var my = mine.Single(r => DocApi.JN(r, "id") == id && DocApi.JS(r, "source") == "");
        Assert.Equal((1004L, "ზურაბ გოგოლაძე", DocApi.JS(cert, "title"), "draft"), (DocApi.JN(my, "patientUid"), DocApi.JS(my, "patient"), DocApi.JS(my, "title"), DocApi.JS(my, "status")));
        Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd"), DocApi.JS(my, "at"));
        Assert.Contains(mine, r => DocApi.JS(r, "source") == "eticket" && DocApi.JN(r, "patientUid") == 1001 && DocApi.JS(r, "at") == "2025-11-14 10:30");
    }

    [Fact]
    public async Task Unknown_types_and_patients_are_refused_and_the_patient_card_is_made_once()
    {
        await SignInTests.SignIn();
        // Item1 is the HTTP code: an unknown form type gives 400 and an unknown patient 404.
        Assert.Equal(400, (await DocApi.CreateForm(new { patientUid = 1004L, formType = "no_such", title = "", category = "" })).Item1);
        Assert.Equal(404, (await DocApi.CreateForm(new { patientUid = 999999L, formType = Cert, title = "", category = "" })).Item1);
        var card = new { patientUid = 1005L, formType = "iv200_1a", title = "ამბულატორიული პაციენტის სამედიცინო ბარათი (IV-200/ა)", category = "ბარათი" };
        var first = Ok(await DocApi.CreateForm(card));
        // Creating the card a second time returns the first card's id, with existing "True",
        // instead of making a second card for the patient.
        var again = Ok(await DocApi.CreateForm(card));
        Assert.Equal(DocApi.JN(first, "id"), DocApi.JN(again, "id"));
        Assert.Equal("True", DocApi.JS(again, "existing"));
    }

    [Fact]
    public async Task A_form_is_filled_signed_revised_and_its_old_version_read()
    {
        await SignInTests.SignIn();
        long id = await NewForm(1004, new { complaints = "ქოშინი", conclusion = "I11.9" });
        var draft = await Form(id);
        Assert.Equal(("draft", 1L, "ქოშინი"), (DocApi.JS(draft, "status"), DocApi.JN(draft, "version"), Data(draft, "complaints")));

        Ok(await DocApi.SignForm(id));
        var signed = await Form(id);
        Assert.Equal("signed", DocApi.JS(signed, "status"));
        Assert.NotEqual("", DocApi.JS(signed, "signedAt"));

        // Revising keeps the form id, raises the version from 1 to 2 and reopens it as a draft,
        // while version 1 stays readable as it was signed.
        var revised = Ok(await DocApi.ReviseForm(id));
        Assert.Equal((id, 2L), (DocApi.JN(revised, "id"), DocApi.JN(revised, "version")));
        Assert.Equal(("draft", 2L), (DocApi.JS(await Form(id), "status"), DocApi.JN(await Form(id), "version")));
        Ok(await DocApi.PutForm(id, new { data = new { complaints = "ქოშინი, შეშუპება", conclusion = "I11.9" } }));

        var v1 = Ok(await DocApi.GetFormVersion(id, 1));
        Assert.Equal(("signed", "ქოშინი"), (DocApi.JS(v1, "status"), Data(v1, "complaints")));
        Assert.NotEqual("", DocApi.JS(v1, "signedAt"));
        Assert.Equal("ქოშინი, შეშუპება", Data(Ok(await DocApi.GetFormVersion(id, 2)), "complaints"));
        // Only versions 1 and 2 exist, so version 3 gives 404.
        Assert.Equal(404, (await DocApi.GetFormVersion(id, 3)).Item1);
    }

    [Fact]
    public async Task A_signed_form_is_locked_until_revised_and_an_empty_one_cannot_be_signed()
    {
        await SignInTests.SignIn();
        // Whitespace-only and empty fields count as empty, so signing is refused with 400.
        long empty = await NewForm(1004, new { complaints = " ", note = "" });
        Assert.Equal(400, (await DocApi.SignForm(empty)).Item1);
        // A draft cannot be revised: 409.
        Assert.Equal(409, (await DocApi.ReviseForm(empty)).Item1);          // a draft needs no revision

        long id = await NewForm(1004, new { complaints = "თავბრუსხვევა" });
        Ok(await DocApi.SignForm(id));
        // Once signed, editing, signing again and AI fill are all refused with 409, and the data
        // keeps its signed value.
        Assert.Equal(409, (await DocApi.PutForm(id, new { data = new { complaints = "სხვა" } })).Item1);
        Assert.Equal(409, (await DocApi.SignForm(id)).Item1);
        Assert.Equal(409, (await DocApi.AiFillForm(id)).Item1);
        Assert.Equal("თავბრუსხვევა", Data(await Form(id), "complaints"));
    }

    [Fact]
    public async Task Approval_is_asked_then_one_form_is_approved_with_its_pdf_and_another_returned()
    {
        await SignInTests.SignIn();
        long good = await NewForm(1004, new { conclusion = "ჯანმრთელია", valid_for = "სამსახურში" });
        long bad = await NewForm(1004, new { conclusion = "?" });
        // FormApproval(id, true) sends each form for approval, which puts it in the pending state.
        Ok(await DocApi.FormApproval(good, true));
        Ok(await DocApi.FormApproval(bad, true));
        Ok(await DocApi.SetFormEmail(good, "zurab.gogoladze@example.ge"));
        // The author's approvals list holds his pending forms, but qm is "False" and canApprove is
        // "False": he cannot approve them.
        var own = Ok(await DocApi.FormApprovals());                          // the author sees his forms waiting, and may not approve
        Assert.Equal("False", DocApi.JS(own, "qm"));
        Assert.Contains(Rows(own), r => DocApi.JN(r, "id") == good);
        Assert.Equal(("pending", "False"), (DocApi.JS(await Form(good), "approval"), DocApi.JS(await Form(good), "canApprove")));

        // Signed in as the clinic-1 approver, the queue reports qm "True" and lists the email
        // address set earlier with SetFormEmail.
        await SignInTests.SignIn("twoclinic", "twoclinic123", 1);            // the head doctor
        var queue = Ok(await DocApi.FormApprovals());
        Assert.Equal("True", DocApi.JS(queue, "qm"));
        var row = Rows(queue).Single(r => DocApi.JN(r, "id") == good);
        Assert.Equal(("zurab.gogoladze@example.ge", "ზურაბ გოგოლაძე", "გიორგი ბერიძე"), (DocApi.JS(row, "sendEmail"), DocApi.JS(row, "patient"), DocApi.JS(row, "author")));
        Assert.Equal("True", DocApi.JS(await Form(good), "canApprove"));
        // ApprovePrepare gives the head doctor's name and the PDF file name, which is then passed
        // to ApproveForm along with the bytes.
        var prep = Ok(await DocApi.ApprovePrepare(good));
        Assert.Equal("დავით ლომიძე", DocApi.JS(prep, "headDoctor"));
        Assert.EndsWith(".pdf", DocApi.JS(prep, "fileName"));
        // Approving stores the PDF and mails it to the address saved on the form; sentTo lists
        // where it went.
        var approved = Ok(await DocApi.ApproveForm(good, Pdf, DocApi.JS(prep, "fileName")));
        Assert.Contains("zurab.gogoladze@example.ge", DocApi.JS(approved, "sentTo"));
        // A whitespace-only return note is refused with 400; a real note returns the form.
        Assert.Equal(400, (await DocApi.RejectForm(bad, " ")).Item1);        // returning needs a note
        Ok(await DocApi.RejectForm(bad, "დიაგნოზი დააზუსტეთ"));
        // After the decision, neither form remains in the approval queue.
        Assert.DoesNotContain(Rows(Ok(await DocApi.FormApprovals())), r => DocApi.JN(r, "id") is var i && (i == good || i == bad));

        await SignInTests.SignIn();
        var g = await Form(good);
        // Approval leaves the form's status as signed, with approval "approved"; the returned form
        // keeps the reviewer's note.
        Assert.Equal(("approved", "signed"), (DocApi.JS(g, "approval"), DocApi.JS(g, "status")));
        var b = await Form(bad);
        Assert.Equal(("rejected", "დიაგნოზი დააზუსტეთ"), (DocApi.JS(b, "approval"), DocApi.JS(b, "approvalNote")));
        var file = DocApi.JS(approved, "fileName");
        Assert.Equal(Pdf, await ApiClient.FileBytes(1004, file));               // the approved PDF is in the patient's files
        var doc = (await Db.RowsAsync("SELECT doc_type, form_type, (SELECT title FROM document_titles t WHERE t.user_id=d.user_id AND t.file_name=d.file_name) " +
                                      "FROM documents d WHERE user_id=1004 AND file_name=@n", ("@n", file))).Single();   // the docs tab: a stored PDF under its title
        // The stored PDF has empty doc_type and form_type, is titled with the form's title in
        // document_titles, and its file name does not contain "IV-100".
        Assert.Equal(("", "", DocApi.JS(g, "title"), false), (Db.S(doc[0]), Db.S(doc[1]), Db.S(doc[2]), file.Contains("IV-100")));
        // Approval wrote exactly one outbox row, on the email channel, to the saved address.
        var sent = await Db.RowsAsync("SELECT channel, address FROM form_outbox WHERE form_id=@f", ("@f", good));
        Assert.Equal(("email", "zurab.gogoladze@example.ge"), (Db.S(sent.Single()[0]), Db.S(sent[0][1])));
        // Given a phone number and the first flag set, SendForm adds an sms row to form_outbox for
        // that number.
        Ok(await DocApi.SendForm(good, "555100104", "", true, false));       // and then sent by SMS
        Assert.Single(await Db.RowsAsync("SELECT 1 FROM form_outbox WHERE form_id=@f AND channel='sms' AND address='555100104'", ("@f", good)));
    }

    [Fact]
    public async Task Only_an_approver_approves_only_a_pending_form_and_only_with_its_pdf()
    {
        await SignInTests.SignIn();
        long id = await NewForm(1004, new { conclusion = "ჯანმრთელია" });
        long plain = await NewForm(1004, new { conclusion = "ჯანმრთელია" });
        Ok(await DocApi.FormApproval(id, true));
        // Sending before approval is refused with 409.
        Assert.Equal(409, (await DocApi.SendForm(id, "", "zurab@example.ge", false, true)).Item1);   // sent once approved
        Assert.Equal(400, (await DocApi.SetFormEmail(id, "not-an-email")).Item1);
        // The author may neither approve nor return his own form: 403.
        Assert.Equal(403, (await DocApi.ApproveForm(id, Pdf, "x.pdf")).Item1);
        Assert.Equal(403, (await DocApi.RejectForm(id, "არა")).Item1);

        await SignInTests.SignIn("twoclinic", "twoclinic123", 1);
        // Even the approver is refused with 400 when the bytes are not a PDF or are missing.
        Assert.Equal(400, (await DocApi.ApproveForm(id, "not a pdf"u8.ToArray(), "x.pdf")).Item1);
        Assert.Equal(400, (await DocApi.ApproveForm(id, null!, "")).Item1);
        // A form never sent for approval cannot be prepared or approved: 409.
        Assert.Equal(409, (await DocApi.ApprovePrepare(plain)).Item1);
        Assert.Equal(409, (await DocApi.ApproveForm(plain, Pdf, "x.pdf")).Item1);
        // None of the refusals changed the pending approval.
        Assert.Equal("pending", DocApi.JS(await Form(id), "approval"));
    }

    [Fact]
    public async Task Ai_fill_proposes_the_fields_of_the_doctors_latest_visit_record_and_an_ai_copy_is_a_new_form()
    {
        // Doctor 12 is used because the visit record that AI fill reads belongs to him.
        await SignInTests.SignIn("twoclinic", "twoclinic123", 1);            // his record of 1005: forms.sql
        // valid_for has a double space and a trailing space; the AI copy below returns it with
        // single spaces and no trailing space.
        long id = await NewForm(1005, new { complaints = "", valid_for = "სკოლაში  წარსადგენად " });
        // AI fill only proposes fields: only certificate fields appear (case_type is left out),
        // and the form stays ai "False".
        var fields = Ok(await DocApi.AiFillForm(id)).GetProperty("fields");
        Assert.Equal(("ყელის ტკივილი, ტემპერატურა 38.2", "38.2", "მწვავე ფარინგიტი"),
            (DocApi.JS(fields, "complaints"), DocApi.JS(fields, "temp"), DocApi.JS(fields, "conclusion")));
        Assert.Equal("პარაცეტამოლი 250 მგ, დღეში 3-ჯერ, 3 დღე", DocApi.JS(fields, "medications"));
        Assert.False(fields.TryGetProperty("case_type", out _));              // not a field of the certificate
        Assert.Equal("False", DocApi.JS(await Form(id), "ai"));                // a proposal is not applied by itself

        // AiCopyForm makes a new form with its own id, flagged ai "True" in the patient's list,
        // with the record's fields filled in, including anamnesis.
        var copy = Ok(await DocApi.AiCopyForm(id));
        long copyId = DocApi.JN(copy, "id");
        Assert.NotEqual(id, copyId);
        Assert.Equal(("სკოლაში წარსადგენად", "ავად არის 2 დღეა"), (Data(copy, "valid_for"), Data(copy, "anamnesis")));
        Assert.Contains(Rows(Ok(await DocApi.Forms(1005))), r => DocApi.JN(r, "id") == copyId && DocApi.JS(r, "ai") == "True");

        // A form without data for a patient that doctor 12 has no record of.
        long other = await NewForm(1002);                                      // no record of his for 1002: nothing to propose
        var none = Ok(await DocApi.AiFillForm(other));
        // With no record, the proposal is an empty object, and the form is still not flagged as
        // AI.
        Assert.Empty(none.GetProperty("fields").EnumerateObject());
        Assert.Equal("False", DocApi.JS(await Form(other), "ai"));
    }

    [Fact]
    public async Task The_exam_sheet_of_the_day_is_found_and_read_for_the_certificate()
    {
        await SignInTests.SignIn();
        // FillFromExamSheet("2025-11-14"): the day's iv200_5 rows of the patient, newest first, then GetForm
        var sheet = Rows(Ok(await DocApi.Forms(1001)))
            .Where(r => DocApi.JS(r, "formType") == "iv200_5" && DocApi.JS(r, "created").StartsWith("2025-11-14"))
            .OrderByDescending(r => DocApi.JS(r, "created"), StringComparer.Ordinal).First();
        Assert.Equal(("2025-11-14 10:40", "signed"), (DocApi.JS(sheet, "created"), DocApi.JS(sheet, "status")));
        var f = await Form(DocApi.JN(sheet, "id"));
        Assert.Equal(JsonValueKind.Object, f.GetProperty("data").ValueKind);
        Assert.Equal(("150/95", "82", "I10 ესენციური (პირველადი) ჰიპერტენზია"), (Data(f, "bp"), Data(f, "pulse"), Data(f, "conclusion")));
        Assert.StartsWith("თავის ტკივილი", Data(f, "complaints"));
        Assert.Contains("ამლოდიპინი", Data(f, "medications"));
    }

    [Fact]
    public async Task A_form_goes_to_the_trash_only_with_a_reason_and_comes_back()
    {
        await SignInTests.SignIn();
        long id = await NewForm(1003, new { complaints = "შეცდომით" });
        // A null reason means the prompt was cancelled: a 499 comes back with an error message,
        // and the form stays listed.
        var cancelled = await DeleteWith(null, id);                             // the prompt cancelled: nothing is sent
        Assert.Equal((499, "წაშლა გაუქმდა"), (cancelled.code, DocApi.JS(cancelled.body!.Value, "error")));
        Assert.Contains(Rows(Ok(await DocApi.Forms(1003))), r => DocApi.JN(r, "id") == id);

        // A reason containing "/" and "%" comes back unchanged in the trash list, so it survives
        // being sent.
        Ok(await DeleteWith("სხვა პაციენტზე შეიქმნა / 100%", id));
        Assert.DoesNotContain(Rows(Ok(await DocApi.Forms(1003))), r => DocApi.JN(r, "id") == id);
        var trash = Ok(await DocApi.DeletedForms());
        // For a doctor who is not an approver, the trash reports qm "False".
        Assert.Equal("False", DocApi.JS(trash, "qm"));
        var row = Rows(trash).Single(r => DocApi.JN(r, "id") == id);
        Assert.Equal(("სხვა პაციენტზე შეიქმნა / 100%", "გიორგი ბერიძე", "მარიამ ნოზაძე"), (DocApi.JS(row, "reason"), DocApi.JS(row, "deletedBy"), DocApi.JS(row, "patient")));
        // deletedAt has seconds precision: 19 characters.
        Assert.Equal(19, DocApi.JS(row, "deletedAt").Length);                   // yyyy-MM-dd HH:mm:ss
        // A deleted form still opens with GetForm, but saving to it is refused with 409 until it
        // is restored.
        Assert.Equal("შეცდომით", Data(await Form(id), "complaints"));             // still opens from the trash
        Assert.Equal(409, (await DocApi.PutForm(id, new { data = new { complaints = "x" } })).Item1);

        Ok(await DocApi.RestoreForm(id));
        Assert.Contains(Rows(Ok(await DocApi.Forms(1003))), r => DocApi.JN(r, "id") == id);
        Assert.DoesNotContain(Rows(Ok(await DocApi.DeletedForms())), r => DocApi.JN(r, "id") == id);
        // Restoring a form that is not in the trash gives 409.
        Assert.Equal(409, (await DocApi.RestoreForm(id)).Item1);
    }

    [Fact]
    public async Task Only_the_author_or_an_approver_deletes_a_form_and_a_blank_reason_is_refused()
    {
        await SignInTests.SignIn();
        long id = await NewForm(1003, new { complaints = "ტკივილი" });
        // A whitespace-only reason is refused with 400, even for the author.
        Assert.Equal(400, (await DeleteWith("   ", id)).code);                   // no X-Reason: the audit log needs one
        await SignInTests.SignIn("cashier", "cashier123");                     // neither its author nor an approver
        // The cashier sign-in, neither author nor approver, gets 403.
        Assert.Equal(403, (await DeleteWith("არ მჭირდება", id)).code);
        await SignInTests.SignIn("twoclinic", "twoclinic123", 1);
        // The approver may delete another doctor's form; his trash view reports qm "True", and the
        // author then sees the approver as deletedBy.
        Ok(await DeleteWith("დუბლიკატი", id));
        Assert.Equal("True", DocApi.JS(Ok(await DocApi.DeletedForms()), "qm"));
        await SignInTests.SignIn();
        Assert.Contains(Rows(Ok(await DocApi.DeletedForms())), r => DocApi.JN(r, "id") == id && DocApi.JS(r, "deletedBy") == "დავით ლომიძე");
    }

    [Fact]
    public async Task The_doctors_signature_stamps_his_forms()
    {
        await SignInTests.SignIn();
        var mine = await DocApi.MySignature();
        Assert.NotNull(mine);
        Assert.Equal(0x89, mine[0]);                                            // PNG
        // The seed exam sheet's stamped signature is the same PNG the doctor gets from
        // MySignature.
        Assert.Equal(mine, await DocApi.FormDoctorSignature(1));                // the seed exam sheet is his
        await SignInTests.SignIn("twoclinic", "twoclinic123", 1);
        // Doctor 12 has no stored signature, so MySignature gives null.
        Assert.Null(await DocApi.MySignature());
    }

    [Fact]
    public async Task The_medcard_is_read()
    {
        await SignInTests.SignIn();
        var card = Ok(await DocApi.GetMedcard(1001));
        Assert.Equal(("A(II)", "Rh+"), (DocApi.JS(card, "blood_group"), DocApi.JS(card, "rh")));
        // An unknown patient's medcard gives 404.
        Assert.Equal(404, (await DocApi.GetMedcard(999999)).Item1);
    }
    [Fact]
    public void FromData_puts_a_visit_forms_medications_note_and_purpose_into_the_recommendation()
    {
        // FromData maps a form type and its data dictionary into a document model offline, with no
        // server call.
        var cert = DocForms.FromData(Cert, new()
        {
            ["complaints"] = "ხველა", ["recommendation"] = "დასვენება", ["medications"] = "ამოქსიცილინი 500 მგ\n\n- პარაცეტამოლი",
            ["note"] = "განმეორებით 7 დღეში", ["valid_for"] = "სკოლაში",
        });
        Assert.Equal(("cert", "ხველა"), (cert.Kind, cert.Complaints));
        // Recommendation is built in order: the recommendation, a treatment header, each non-blank
        // medication line (prefixed "• " unless it already starts with "- "), the note, then the
        // purpose line with valid_for, joined by "\n".
        Assert.Equal("დასვენება\nდანიშნული მკურნალობა:\n• ამოქსიცილინი 500 მგ\n- პარაცეტამოლი\nგანმეორებით 7 დღეში\nცნობა გაიცემა: სკოლაში", cert.Recommendation);
        var finals = DocForms.FromData("iv200_3", new() { ["conclusion"] = "ძველი", ["diagnoses"] = "I10\nE11.9" });
        // For iv200_3, the kind is "visit", and diagnoses fills Conclusion in place of the older
        // conclusion field.
        Assert.Equal(("visit", "I10\nE11.9"), (finals.Kind, finals.Conclusion));
    }

    [Fact]
    public void FromData_maps_the_card_the_prescription_sheet_the_consent_and_the_letter_by_their_own_rules()
    {
        var card = DocForms.FromData("iv200_1a", new() { ["blood_group"] = "A(II)", ["rh"] = "Rh+", ["allergy"] = "იოდი", ["contact_phone"] = "555100105", ["medications"] = "X" });
        // For the card, medications do not reach Recommendation, which stays empty; contact_phone
        // becomes its only extra labelled field.
        Assert.Equal(("card200", "A(II)", "Rh+", "იოდი", ""), (card.Kind, card.BloodGroup, card.Rh, card.Allergies, card.Recommendation));
        Assert.Equal(("საკონტაქტო ტელეფონი", "555100105"), card.Fields.Single());
        var rx = DocForms.FromData("rx_sheet", new() { ["medications"] = "ამლოდიპინი 5 მგ\nმეტფორმინი 500 მგ", ["recommendation"] = "მარილის შეზღუდვა" });
        // For the prescription sheet, Recommendation is the medications, a blank line, then the
        // recommendation.
        Assert.Equal(("rx", "ამლოდიპინი 5 მგ\nმეტფორმინი 500 მგ\n\nმარილის შეზღუდვა"), (rx.Kind, rx.Recommendation));
        var consent = DocForms.FromData("iv200_8", new() { ["procedure"] = "ვენაში ინექცია", ["content"] = "ალერგია არ აქვს" });
        // For the consent, procedure and content are joined by a newline into Objective.
        Assert.Equal(("consent_med", "ვენაში ინექცია\nალერგია არ აქვს"), (consent.Kind, consent.Objective));
        var letter = DocForms.FromData("letter", new() { ["email"] = "a@example.ge", ["doc_ref"] = "ფორმა IV-100/ა", ["consult_date"] = "20.01.2026" });
        // For the letter, email, doc_ref and consult_date are copied unchanged into their own
        // properties.
        Assert.Equal(("letter", "a@example.ge", "ფორმა IV-100/ა", "20.01.2026"), (letter.Kind, letter.Email, letter.DocRef, letter.ConsultDate));
    }
}
