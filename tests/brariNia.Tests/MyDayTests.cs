using System.Text.Json;
using System.Text.RegularExpressions;
using GalveLix;
using Xunit;

namespace brariNia.Tests;

/// <summary>My day (issue 6): the day list, "I'm free", the waiting-room queue and the Form-100 tasks through DocApi as
/// DocMainWindow calls them (MyDayLoad, MdRefreshFree, MdRow's actions, MdTaskRow). Seed: stubs/ClinicServer/myday.sql —
/// today's appointments 3601-3607 and legacy visit 5601 of doctor 10, Form-100 tasks 1-6.
/// TaskPhase is not tested: it lives in DocMainWindow/SchedulePage.cs, a private part of the WPF window,
/// which the tests cannot load on Linux.</summary>
public class MyDayTests
{
    /// <summary>
    /// The board's date parameter uses yyyy-MM-dd; the tests expect today's seed appointments under
    /// this date.
    /// </summary>
    static string Today => DateTime.Today.ToString("yyyy-MM-dd");

    static async Task<List<JsonElement>> Day(string date)
    {
        var (code, body) = await DocApi.MyDay(date);
        Assert.Equal(200, code);
        return body!.Value.GetProperty("items").EnumerateArray().ToList();
    }

    /// <summary>
    /// Single throws if the item is missing or duplicated on today's board.
    /// </summary>
    static async Task<JsonElement> Row(string kind, long id) => (await Day(Today)).Single(r => DocApi.JS(r, "kind") == kind && DocApi.JN(r, "id") == id);

    static async Task<List<JsonElement>> Tasks()
    {
        var (code, body) = await DocApi.Form100Mine();
        // The task list must be a bare JSON array, not an object.
        Assert.Equal((200, JsonValueKind.Array), (code, body!.Value.ValueKind));
        return body.Value.EnumerateArray().ToList();
    }

    /// <summary>
    /// Gives "" for a null or non-object body, so refusals without a JSON error still compare
    /// safely.
    /// </summary>
    static string Error(JsonElement? body) => body is { ValueKind: JsonValueKind.Object } o ? DocApi.JS(o, "error") : "";

    // ── C1: the day board ──

    [Fact]
    public async Task My_day_lists_the_days_booked_arrived_and_finished_patients_with_their_records()
    {
        await SignInTests.SignIn();
        var (code, body) = await DocApi.MyDay(Today);
        // The default sign-in is doctor 10, and the board says so in doctorUid.
        Assert.Equal((200, 10L), (code, DocApi.JN(body!.Value, "doctorUid")));
        var items = body.Value.GetProperty("items").EnumerateArray().ToList();
        var times = items.Select(r => DocApi.JS(r, "time")).ToList();
        // The items already come in time order; "HH:mm" strings sort correctly by ordinal
        // comparison.
        Assert.Equal(times.Order(StringComparer.Ordinal), times);

        // Nine fields joined by "|"; empty values stay as empty segments, so a booked row without
        // a ticket or record ends in "||".
        string Line(JsonElement r) => string.Join("|", new[] { "kind", "time", "patient", "pid", "visitType", "room", "arrival", "ticketNo", "recordStatus" }
            .Select(k => DocApi.JS(r, k)));
        var booked = items.Single(r => DocApi.JN(r, "id") == 3601);
        Assert.Equal("appt|09:40|თეონა ჯავახიშვილი|01019016011|პირველადი კონსულტაცია|12|booked||", Line(booked));
        // Missing ticket and record ids come back as 0.
        Assert.Equal((1601L, 0L, 0L), (DocApi.JN(booked, "patientUid"), DocApi.JN(booked, "ticketId"), DocApi.JN(booked, "recordId")));
        var called = items.Single(r => DocApi.JN(r, "id") == 3603);                 // arrived: the ticket's state, a draft record
        Assert.Equal(("called", "A002", "draft", 601L), (DocApi.JS(called, "arrival"), DocApi.JS(called, "ticketNo"), DocApi.JS(called, "recordStatus"), DocApi.JN(called, "recordId")));
        Assert.True(DocApi.JN(called, "ticketId") > 0);
        var done = items.Single(r => DocApi.JN(r, "id") == 3605);
        Assert.Equal(("done", "signed", 602L), (DocApi.JS(done, "arrival"), DocApi.JS(done, "recordStatus"), DocApi.JN(done, "recordId")));
        Assert.Equal("no_show", DocApi.JS(items.Single(r => DocApi.JN(r, "id") == 3606), "arrival"));
        // An arrival with no ticket yet shows as "waiting", not "booked".
        Assert.Equal("waiting", DocApi.JS(items.Single(r => DocApi.JN(r, "id") == 3101), "arrival"));   // arrived, no ticket yet
        // Exactly one legacy visit is on today's board, with kind "visit" and no ticket or record.
        var visit = items.Single(r => DocApi.JS(r, "kind") == "visit");
        Assert.Equal("visit|15:20|ალექსანდრე ღლონტი|01019016088|ექოკარდიოგრაფია|12|done||", Line(visit));
        Assert.Equal((5601L, 1608L), (DocApi.JN(visit, "id"), DocApi.JN(visit, "patientUid")));
        Assert.DoesNotContain(items, r => DocApi.JN(r, "id") == 3109);                 // another doctor's booking
    }

    [Fact]
    public async Task Another_date_lists_that_days_visits_and_records_but_no_cancelled_booking()
    {
        await SignInTests.SignIn();
        // Id, arrival, record id and record status separated by spaces; an empty status leaves a
        // trailing space in the expected strings.
        static string Line(JsonElement r) => string.Join(" ", DocApi.JN(r, "id"), DocApi.JS(r, "arrival"), DocApi.JN(r, "recordId"), DocApi.JS(r, "recordStatus"));
        Assert.Equal(new[] { "5001 done 1 signed" }, (await Day("2025-11-14")).Select(Line));   // a legacy visit and its record (visit_id)
        var week = (await Day("2026-12-07")).Select(Line).ToList();
        Assert.Contains("3001 done 0 ", week);
        Assert.Contains("3002 waiting 2 draft", week);                                    // arrived, no ticket, a draft record
        Assert.Contains("3003 booked 0 ", week);
        var yesterday = (await Day(DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"))).Select(Line).ToList();
        Assert.Contains("3105 done 0 ", yesterday);
        Assert.Contains("3106 no_show 0 ", yesterday);
        // A cancelled booking two days ahead does not appear at all.
        Assert.DoesNotContain(await Day(DateTime.Today.AddDays(2).ToString("yyyy-MM-dd")), r => DocApi.JN(r, "id") == 3108);   // cancelled
        // A date in dd.MM.yyyy form is refused with 400.
        Assert.Equal(400, (await DocApi.MyDay("10.12.2026")).Item1);
    }

    // ── C2: "I'm free" ──

    [Fact]
    public async Task The_free_flag_turns_on_and_off_as_my_status_reports_it()
    {
        await SignInTests.SignIn();
        async Task<(JsonValueKind called, JsonValueKind free)> Status()
        {
            var (code, body) = await DocApi.MyStatus();
            Assert.Equal(200, code);
            // ValueKind tells true from false and fails on a missing property, rather than reading
            // a default.
            return (body!.Value.GetProperty("receptionCalled").ValueKind, body.Value.GetProperty("free").ValueKind);
        }
        Assert.Equal(200, (await DocApi.SetFree(true)).Item1);
        // receptionCalled stays true whatever the free flag is; only free follows SetFree.
        Assert.Equal((JsonValueKind.True, JsonValueKind.True), await Status());       // reception is calling doctor 10 (seed)
        Assert.Equal(200, (await DocApi.SetFree(false)).Item1);
        Assert.Equal((JsonValueKind.True, JsonValueKind.False), await Status());
        await SignInTests.SignIn("twoclinic", "twoclinic123", 1);                      // nobody calls doctor 12: the button stays hidden
        Assert.Equal(JsonValueKind.False, (await Status()).called);
    }

    // ── C3: queue actions on a waiting patient ──

    [Fact]
    public async Task Call_recall_resend_skip_and_return_move_the_ticket_and_reach_the_screen_and_sms()
    {
        await SignInTests.SignIn();
        // Appointment 3602 starts waiting with ticket A001, which the actions below move through
        // its states.
        var row = await Row("appt", 3602);
        long ticket = DocApi.JN(row, "ticketId");
        Assert.Equal(("waiting", "A001"), (DocApi.JS(row, "arrival"), DocApi.JS(row, "ticketNo")));
        // Each call shown on the waiting-room screen is one display_calls row, rendered as
        // "ticket|patient|doctor|room" in insert order.
        async Task<List<string>> Screen() => (await Db.RowsAsync("SELECT ticket_no, patient, doctor, room FROM display_calls WHERE ticket_id=@t ORDER BY id", ("@t", ticket)))
            .Select(r => string.Join("|", r.Select(Db.S))).ToList();

        Assert.Equal(200, (await DocApi.QueueCall(ticket)).Item1);
        Assert.Equal("called", DocApi.JS(await Row("appt", 3602), "arrival"));
        Assert.Equal(new[] { "A001|ბექა ლორთქიფანიძე|გიორგი ბერიძე|12" }, await Screen());
        // A recall adds a second screen row, and the ticket's calls counter reaches 2.
        Assert.Equal(200, (await DocApi.QueueRecall(ticket)).Item1);
        Assert.Equal(2, (await Screen()).Count);
        Assert.Equal("2", Db.S((await Db.RowsAsync("SELECT calls FROM tickets WHERE id=@t", ("@t", ticket))).Single()[0]));

        // The newest sms row for the patient's phone must mention the ticket number; Single also
        // requires exactly one such row.
        Assert.Equal(200, (await DocApi.ResendSms(ticket)).Item1);
        var sms = await Db.RowsAsync("SELECT text FROM sms_outbox WHERE phone='555201602' ORDER BY id DESC");
        Assert.Contains("A001", Db.S(sms.Single()[0]));

        Assert.Equal(200, (await DocApi.QueueSkip(ticket)).Item1);
        Assert.Equal("skipped", DocApi.JS(await Row("appt", 3602), "arrival"));
        Assert.Equal(200, (await DocApi.QueueReturn(ticket)).Item1);
        // Returning a skipped ticket makes it waiting again, under the same ticket id.
        Assert.Equal(("waiting", ticket), (DocApi.JS(await Row("appt", 3602), "arrival"), DocApi.JN(await Row("appt", 3602), "ticketId")));
    }

    [Fact]
    public async Task Calling_an_arrived_patient_without_a_ticket_gives_him_one()
    {
        await SignInTests.SignIn();
        Assert.Equal(("waiting", 0L), (DocApi.JS(await Row("appt", 3607), "arrival"), DocApi.JN(await Row("appt", 3607), "ticketId")));
        // Ticket id 0 with the appointment id as the third argument asks the server to issue a
        // ticket and call it at once.
        var (code, _) = await DocApi.QueueCall(0, 0, 3607);
        Assert.Equal(200, code);
        var row = await Row("appt", 3607);
        long ticket = DocApi.JN(row, "ticketId");
        Assert.True(ticket > 0);
        Assert.Equal("called", DocApi.JS(row, "arrival"));
        // Issued ticket numbers are "A" plus three digits.
        Assert.Matches(new Regex(@"^A\d{3}$"), DocApi.JS(row, "ticketNo"));
        var shown = await Db.RowsAsync("SELECT ticket_no, patient FROM display_calls WHERE ticket_id=@t", ("@t", ticket));
        Assert.Equal((DocApi.JS(row, "ticketNo"), "ელენე ბურჭულაძე"), (Db.S(shown.Single()[0]), Db.S(shown[0][1])));
    }

    [Fact]
    public async Task Queue_actions_refuse_unknown_tickets_wrong_states_and_other_doctors_tickets()
    {
        await SignInTests.SignIn();
        // In the seed, 3604's ticket is skipped, 3603's is called and 3605's is done.
        long skipped = DocApi.JN(await Row("appt", 3604), "ticketId"), called = DocApi.JN(await Row("appt", 3603), "ticketId"),
             done = DocApi.JN(await Row("appt", 3605), "ticketId");
        Assert.Equal(404, (await DocApi.QueueCall(999999)).Item1);
        // A call with no ticket or appointment is refused with 400.
        Assert.Equal(400, (await DocApi.QueueCall()).Item1);
        // Recalling a skipped ticket gives 409 with a non-empty error message.
        var (code, body) = await DocApi.QueueRecall(skipped);
        Assert.Equal(409, code);
        Assert.NotEqual("", Error(body));
        Assert.Equal(409, (await DocApi.QueueSkip(skipped)).Item1);
        Assert.Equal(409, (await DocApi.QueueReturn(called)).Item1);
        Assert.Equal(409, (await DocApi.QueueCall(called)).Item1);                      // already called: recall is the way
        Assert.Equal(409, (await DocApi.ResendSms(done)).Item1);
        // A booked patient who has not arrived cannot be called, and his row stays "booked".
        Assert.Equal(409, (await DocApi.QueueCall(0, 0, 3601)).Item1);                  // booked, not arrived yet
        Assert.Equal("booked", DocApi.JS(await Row("appt", 3601), "arrival"));
        await SignInTests.SignIn("twoclinic", "twoclinic123", 1);
        // Doctor 12 may not act on doctor 10's ticket: 403, and it stays skipped.
        Assert.Equal(403, (await DocApi.QueueSkip(skipped)).Item1);
        await SignInTests.SignIn();
        Assert.Equal("skipped", DocApi.JS(await Row("appt", 3604), "arrival"));
    }

    // ── C5: Form-100 tasks ──

    [Fact]
    public async Task A_form100_task_goes_from_the_request_to_a_draft_certificate()
    {
        await SignInTests.SignIn();
        // Task 1 starts with no form (form_id 0), two attached files and no approval state.
        var task = (await Tasks()).Single(t => DocApi.JN(t, "id") == 1);
        Assert.Equal((1609L, "მაკა ცინცაძე", "სამსახურში წარსადგენად", 0L, 2L, ""),
            (DocApi.JN(task, "patient_uid"), DocApi.JS(task, "patient"), DocApi.JS(task, "note"), DocApi.JN(task, "form_id"), DocApi.JN(task, "files"),
             DocApi.JS(task, "form_approval")));
        // Files are fetched by index: 0 is the image and 1 a PDF; index 2 does not exist and gives
        // null.
        Assert.Equal(ClientCoreTests.Png, await DocApi.Form100File(1, 0));
        Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString((await DocApi.Form100File(1, 1))!));
        Assert.Null(await DocApi.Form100File(1, 2));

        // Form100Form makes the task's iv100 certificate draft, linked back by requestId, with the
        // task's note copied into valid_for.
        var (code, body) = await DocApi.Form100Form(1);
        Assert.Equal(200, code);
        long formId = DocApi.JN(body!.Value, "formId");
        Assert.Equal(("iv100", "ფორმა № IV-100/ა — ჯანმრთელობის მდგომარეობის შესახებ ცნობა", "ცნობა"),
            (DocApi.JS(body.Value, "formType"), DocApi.JS(body.Value, "title"), DocApi.JS(body.Value, "category")));
        var (fcode, form) = await DocApi.GetForm(formId);
        Assert.Equal((200, 1609L, "iv100", 1L, "draft"), (fcode, DocApi.JN(form!.Value, "patientUid"), DocApi.JS(form.Value, "formType"),
            DocApi.JN(form.Value, "requestId"), DocApi.JS(form.Value, "status")));
        Assert.Equal("სამსახურში წარსადგენად", DocApi.JS(form.Value.GetProperty("data"), "valid_for"));
        Assert.Equal(formId, DocApi.JN((await Tasks()).Single(t => DocApi.JN(t, "id") == 1), "form_id"));   // TaskPhase: "draft"

        // Opening again returns the same form id instead of creating another one.
        Assert.Equal(formId, DocApi.JN((await DocApi.Form100Form(1)).Item2!.Value, "formId"));              // opened again: the same form
        var (ecode, events) = await DocApi.Form100Events(1);
        Assert.Equal((200, JsonValueKind.Array), (ecode, events!.Value.ValueKind));
        var list = events.Value.EnumerateArray().ToList();
        // The history lists the request's events in order, the last being the form's creation by
        // the doctor today.
        Assert.Equal(new[] { "created", "submitted", "assigned", "form_created" }, list.Select(e => DocApi.JS(e, "action")));
        Assert.Equal(("მაკა ცინცაძე", "გიორგი ბერიძე"), (DocApi.JS(list[0], "by"), DocApi.JS(list[^1], "by")));
        Assert.StartsWith(Today, DocApi.JS(list[^1], "at"));
    }

    [Fact]
    public async Task The_task_follows_its_certificate_through_approval_and_return()
    {
        await SignInTests.SignIn();
        var tasks = await Tasks();
        // A task's phase is its status, its form's approval and whether it has a form, joined by
        // "/".
        string Phase(JsonElement t) => DocApi.JS(t, "status") + "/" + DocApi.JS(t, "form_approval") + "/" + (DocApi.JN(t, "form_id") > 0 ? "form" : "none");
        // Seed tasks 2 to 5 cover a plain draft, a returned one, one waiting for approval and an
        // approved one.
        Assert.Equal(new[] { "assigned//form", "assigned/rejected/form", "ready/pending/form", "approved/approved/form" },
            new long[] { 2, 3, 4, 5 }.Select(id => Phase(tasks.Single(t => DocApi.JN(t, "id") == id))));
        Assert.Equal("მიუთითეთ ვარჯიშის შეზღუდვები", DocApi.JS(tasks.Single(t => DocApi.JN(t, "id") == 3), "return_note"));
        Assert.DoesNotContain(tasks, t => DocApi.JN(t, "id") == 6);                     // doctor 12's task
        // The other doctor's task is hidden from this doctor: both its form and its history give
        // 404.
        Assert.Equal(404, (await DocApi.Form100Form(6)).Item1);
        Assert.Equal(404, (await DocApi.Form100Events(6)).Item1);

        // the draft of task 2 is sent for approval, and the approver (doctor 12) returns it
        long form = DocApi.JN(tasks.Single(t => DocApi.JN(t, "id") == 2), "form_id");
        // Sending the draft for approval moves the task to ready with a pending approval.
        Assert.Equal(200, (await DocApi.FormApproval(form, true)).Item1);
        Assert.Equal("ready/pending/form", Phase((await Tasks()).Single(t => DocApi.JN(t, "id") == 2)));
        await SignInTests.SignIn("twoclinic", "twoclinic123", 1);
        // The approver's return note becomes the task's return_note, and the task goes back to
        // assigned/rejected.
        Assert.Equal(200, (await DocApi.RejectForm(form, "დაამატეთ დიაგნოზი")).Item1);
        await SignInTests.SignIn();
        var back = (await Tasks()).Single(t => DocApi.JN(t, "id") == 2);
        Assert.Equal(("assigned/rejected/form", "დაამატეთ დიაგნოზი"), (Phase(back), DocApi.JS(back, "return_note")));
        // The last n events, each as "action · by · note".
        async Task<string[]> History(long task, int n) => (await DocApi.Form100Events(task)).Item2!.Value.EnumerateArray().TakeLast(n)
            .Select(e => DocApi.JS(e, "action") + " · " + DocApi.JS(e, "by") + " · " + DocApi.JS(e, "note")).ToArray();
        Assert.Equal(new[] { "ready · გიორგი ბერიძე · ", "returned · დავით ლომიძე · დაამატეთ დიაგნოზი" }, await History(2, 2));

        // the approver approves task 4's certificate and sends it by SMS: its history follows and the task is sent
        long f4 = DocApi.JN(tasks.Single(t => DocApi.JN(t, "id") == 4), "form_id");
        await SignInTests.SignIn("twoclinic", "twoclinic123", 1);
        // After approval and an SMS send, the history ends with "approved" and then "sent", whose
        // note is the phone number, and the request's status becomes "sent".
        Assert.Equal(200, (await DocApi.ApproveForm(f4, "%PDF-1.4\n%%EOF"u8.ToArray(), "x.pdf")).Item1);
        Assert.Equal(200, (await DocApi.SendForm(f4, "555201603", "", true, false)).Item1);
        await SignInTests.SignIn();
        Assert.Equal(new[] { "approved · დავით ლომიძე · ", "sent · დავით ლომიძე · 555201603" }, await History(4, 2));
        Assert.Equal("sent", Db.S((await Db.RowsAsync("SELECT status FROM form100_requests WHERE id=4")).Single()[0]));
    }
}
