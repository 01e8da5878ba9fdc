/*
 * Checks the doctor window's schedule, practice summary, patient search and patient card against a
 * running clinic server, replaying the SQL and API calls the window makes. Each test signs in
 * first, then queries through Db.RowsAsync with named parameters or through DocApi/ApiClient. The
 * helpers L, Col and Rows turn the loosely typed results into longs, string columns or the JSON
 * "rows" array. Tests that create records, uploads or orders use unique names or
 * Contains/Subset/at-least checks, so repeated runs do not break them. AskDeleteReason is shared
 * static state on ApiClient, so every test that sets it resets it in a finally block.
 */
using System.Text.Json;
using GalveLix;
using Xunit;

namespace brariNia.Tests;

/// <summary>The schedule, my practice, patient search and the patient card (records, legacy visits, documents,
/// procedures) through Db, DocApi and ApiClient as DocMainWindow calls them (issues 7 and 8). The SQL strings are
/// the program's own (DocMainWindow/*.cs).
/// Seed: stubs/ClinicServer/seed.sql and card.sql.</summary>
public class CardTests
{
    const long Doctor = 10;
    // DocMainWindow/SideMenu.cs MV_DAY and PC_FILES_PRED
    const string MV_DAY = "(CASE WHEN v.created LIKE '__/__/____%' THEN substr(v.created,7,4)||'-'||substr(v.created,4,2)||'-'||substr(v.created,1,2) ELSE substr(replace(COALESCE(v.created,''),'_',' '),1,10) END)";

    /// <summary>
    /// Counts and ids arrive as doubles, so they are compared with long literals through this;
    /// Convert.ToInt64 rounds to the nearest value rather than truncating.
    /// </summary>
    static long L(object o) => Convert.ToInt64(o);   // Db gives every number as a double
    /// <summary>
    /// Projects column i of every row through Db.S, so ids are compared as text, for example 1001
    /// as "1001".
    /// </summary>
    static List<string> Col(List<object[]> rows, int i) => rows.Select(r => Db.S(r[i])).ToList();
    /// <summary>
    /// Unwraps a nullable API body and takes its "rows" array; a null body or a missing property
    /// throws, which fails the test.
    /// </summary>
    static JsonElement Rows(JsonElement? j) => j!.Value.GetProperty("rows");

    // ── D1, D2: the week and my practice ──

    [Fact]
    public async Task Schedule_shows_the_weekly_hours_and_a_weeks_bookings_and_visits()
    {
        // Every test starts from the default doctor's session; the last test switches users
        // partway through and switches back.
        await SignInTests.SignIn();
        // ScheduleLoad, week Monday 2026-12-07 .. Sunday 2026-12-13
        var sched = await Db.RowsAsync("SELECT weekday, COALESCE(hour_from,''), COALESCE(hour_to,''), COALESCE(slot_min,0) FROM doctor_schedule WHERE doctor_id=@d ORDER BY weekday, hour_from",
            ("@d", Doctor));
        // The rows are sorted by weekday, so this asserts exactly the working days 1 to 5,
        // compared as strings through Col.
        Assert.Equal(new[] { "1", "2", "3", "4", "5" }, Col(sched, 0));
        // Row 0 is weekday 1; COALESCE turns a missing hour into '' and a missing slot length into
        // 0, so gaps would show as those values.
        Assert.Equal(("09:00", "17:00", 20L), (Db.S(sched[0][1]), Db.S(sched[0][2]), L(sched[0][3])));
        // Merges appointments and legacy visits for one Monday-to-Sunday range. Appointment
        // start_ts is ISO, so chars 1-10 give the day and 12-16 the time. Legacy visits.start is
        // day/month/year, so the day is rebuilt into ISO, and rows in any other format are dropped
        // by the LIKE. The LEFT JOIN keeps bookings that have no person, with lead_name as the
        // fallback name.
        var at = await Db.RowsAsync(
            "SELECT d, t, st, nm, puid, src, bsrc FROM (" +
            "  SELECT substr(a.start_ts,1,10) d, substr(a.start_ts,12,5) t, COALESCE(a.status,'') st, COALESCE(p.full_name, a.lead_name, '') nm, a.patient_id puid, 'appt' src, COALESCE(a.source,'') bsrc" +
            "   FROM appointments a LEFT JOIN persons p ON p.user_id=a.patient_id AND p.clinic_id=a.clinic_id" +
            "   WHERE a.doctor_id=@d AND substr(a.start_ts,1,10) BETWEEN @f AND @t AND COALESCE(a.status,'')<>'canceled'" +
            "   UNION ALL" +
            "   SELECT substr(v.start,7,4)||'-'||substr(v.start,4,2)||'-'||substr(v.start,1,2) d, substr(v.start,12,5) t, 'visit' st, COALESCE(p.full_name,'') nm, v.patient_id puid, 'visit' src, '' bsrc" +
            "   FROM visits v LEFT JOIN persons p ON p.user_id=v.patient_id AND p.clinic_id=v.clinic_id" +
            "   WHERE v.doctor_id=@d AND v.start LIKE '__/__/____%' AND substr(v.start,7,4)||'-'||substr(v.start,4,2)||'-'||substr(v.start,1,2) BETWEEN @f AND @t " +
            ") u ORDER BY d, t LIMIT 900",
            ("@d", Doctor), ("@f", "2026-12-07"), ("@t", "2026-12-13"));
        // Each row becomes one pipe-joined string, so a missing patient id shows as an empty field
        // between two pipes.
        var lines = at.Select(r => string.Join("|", r.Select(Db.S))).ToList();
        // The first 16 characters are "yyyy-mm-dd|HH:MM", so this re-checks ORDER BY d, t; OrderBy
        // is stable, so ties keep their order and a correctly sorted list equals itself.
        Assert.Equal(lines.OrderBy(l => l[..16], StringComparer.Ordinal), lines);
        // Field order: day, time, status, name, patient id, source table, booking source.
        Assert.Contains("2026-12-07|09:00|done|ანა წიკლაური|1001|appt|online", lines);
        Assert.Contains("2026-12-08|11:00|no_show|ზურაბ გოგოლაძე|1004|appt|reception", lines);
        Assert.Contains("2026-12-09|09:40|booked|ნიკა ბაქრაძე||appt|online", lines);       // a lead without a patient card
        Assert.Contains("2026-12-09|16:00|visit|ანა წიკლაური|1001|visit|", lines);          // the legacy visit, dd/mm/yyyy turned iso
        Assert.DoesNotContain(lines, l => l.StartsWith("2026-12-10|14:00"));                 // cancelled
        Assert.DoesNotContain(lines, l => l.Contains("ირაკლი მესხი"));                      // another doctor's booking
    }

    /// <summary>
    /// Diagnoses are counted per ICD-10 code with blank codes skipped; medications are grouped on
    /// lower() with blank names skipped; each list keeps the top six.
    /// </summary>
    [Fact]
    public async Task My_practice_ranks_the_doctors_diagnoses_and_medications()
    {
        await SignInTests.SignIn();
        // FillPractice
        var dx = await Db.RowsAsync(
            "SELECT dx.icd10_code, COUNT(*) c FROM doc_record_dx dx JOIN doc_records r ON r.id=dx.record_id " +
            "WHERE r.doctor_uid=@d AND COALESCE(dx.icd10_code,'')<>'' GROUP BY dx.icd10_code ORDER BY c DESC LIMIT 6", ("@d", Doctor));
        var rx = await Db.RowsAsync(
            "SELECT lower(rx.medication) m, COUNT(*) c FROM doc_record_rx rx JOIN doc_records r ON r.id=rx.record_id " +
            "WHERE r.doctor_uid=@d AND TRIM(rx.medication)<>'' GROUP BY lower(rx.medication) ORDER BY c DESC LIMIT 6", ("@d", Doctor));
        // Only the descending order is asserted, not exact totals, because records written by
        // other tests or runs can raise any count.
        foreach (var list in new[] { dx, rx })
        {
            var counts = list.Select(r => L(r[1])).ToList();
            Assert.Equal(counts.OrderByDescending(c => c), counts);
        }
        // Single also proves the GROUP BY folds all I10 rows into one; the check is "at least" for
        // the same reason as above.
        Assert.True(L(dx.Single(r => Db.S(r[0]) == "I10")[1]) >= 2);          // seed records 1 and 3
        // The medication key comes out of lower(), so the expected name is matched in that form.
        Assert.True(L(rx.Single(r => Db.S(r[0]) == "ამლოდიპინი")[1]) >= 2);
        Assert.Empty(await Db.RowsAsync(   // a doctor without records has no practice block
            "SELECT dx.icd10_code, COUNT(*) c FROM doc_record_dx dx JOIN doc_records r ON r.id=dx.record_id " +
            "WHERE r.doctor_uid=@d AND COALESCE(dx.icd10_code,'')<>'' GROUP BY dx.icd10_code ORDER BY c DESC LIMIT 6", ("@d", 14L)));
    }

    // ── E1: search patients ──

    const string MineSql = @"SELECT p.person_id, p.user_id, p.full_name, p.pid, p.dob, p.gender, p.phone FROM persons p
JOIN ( SELECT patient_uid uid FROM doc_records WHERE doctor_uid=@d AND patient_uid IS NOT NULL
 UNION SELECT patient_id FROM visits WHERE doctor_id=@d AND patient_id IS NOT NULL
 UNION SELECT patient_id FROM appointments WHERE doctor_id=@d AND patient_id IS NOT NULL) mine ON mine.uid=p.user_id
WHERE p.is_employee=0 AND (@q='' OR p.full_name ILIKE @like OR p.pid LIKE @like OR p.phone LIKE @like)
ORDER BY p.full_name LIMIT 60";
    const string AllSql = @"SELECT person_id, user_id, full_name, pid, dob, gender, phone FROM persons
WHERE (full_name ILIKE @like OR pid LIKE @like OR phone LIKE @like) AND is_employee=0
ORDER BY full_name LIMIT 25";

    [Fact]
    public async Task Patient_search_finds_my_patients_or_all_patients()
    {
        await SignInTests.SignIn();
        // An empty @q with "%%" lists all of this doctor's patients, projected to user_id.
        var mine = Col(await Db.RowsAsync(MineSql, ("@d", Doctor), ("@q", ""), ("@like", "%%")), 1);
        // Assert.Subset with these arguments requires every returned uid to be among the five
        // expected ones; the set form ignores order and repeats.
        Assert.Subset(mine.ToHashSet(), new HashSet<string> { "1001", "1002", "1003", "1004", "1005" });
        Assert.DoesNotContain("1006", mine);                                                     // doctor 12's patient
        // A non-empty @q turns on the filter; the fragment must hit exactly one person's pid, or
        // Single throws.
        var byPid = await Db.RowsAsync(MineSql, ("@d", Doctor), ("@q", "01024"), ("@like", "%01024%"));
        // Columns 1, 2, 4 and 5 are user_id, full_name, dob and gender, as selected by MineSql.
        Assert.Equal(("1003", "მარიამ ნოზაძე", "1992-06-21", "2"), (Db.S(byPid.Single()[1]), Db.S(byPid[0][2]), Db.S(byPid[0][4]), Db.S(byPid[0][5])));
        Assert.Empty(await Db.RowsAsync(MineSql, ("@d", 14L), ("@q", ""), ("@like", "%%")));      // a new doctor has none yet

        // The phone fragment is shared by several patients, so this lists all six across clinics.
        var all = Col(await Db.RowsAsync(AllSql, ("@like", "%5551001%")), 1);                     // by phone, every clinic
        // Order() sorts the ids, so the comparison ignores the SQL's name ordering.
        Assert.Equal(new[] { "1001", "1002", "1003", "1004", "1005", "1006" }, all.Order());
        Assert.Empty(await Db.RowsAsync(AllSql, ("@like", "%მაისურაძე%")));                       // staff are not patients
    }

    // ── E2, E3: the card's history ──

    [Fact]
    public async Task Patient_records_come_newest_first_with_diagnoses_and_prescriptions()
    {
        await SignInTests.SignIn();
        // Returns the HTTP status and a nullable JSON body.
        var (code, body) = await DocApi.PatientRecords(1001);
        Assert.Equal(200, code);
        var rows = Rows(body).EnumerateArray().ToList();
        var created = rows.Select(r => DocApi.JS(r, "created_at")).ToList();
        // created_at is compared ordinally, which works only while the timestamps are same-format
        // strings that sort lexically.
        Assert.Equal(created.OrderByDescending(c => c, StringComparer.Ordinal), created);
        var r1 = rows.Single(r => DocApi.JN(r, "id") == 1);
        // The tuple checks status, signing time, doctor name and id, and the linked legacy visit
        // of record 1 in one assertion.
        Assert.Equal(("signed", "2025-11-14 11:00:00", "გიორგი ბერიძე", 10L, 5001L), (DocApi.JS(r1, "status"), DocApi.JS(r1, "signed_at"),
            DocApi.JS(r1, "doctor"), DocApi.JN(r1, "doctor_uid"), DocApi.JN(r1, "visit_id")));
        // The key must be present with a JSON null value; GetProperty throws if it is absent.
        Assert.Equal(JsonValueKind.Null, r1.GetProperty("appointment_id").ValueKind);
        Assert.Equal("არტერიული ჰიპერტენზია", DocApi.JS(r1, "conclusion"));
        var dx = r1.GetProperty("dx").EnumerateArray().ToList();
        // is_primary must be a real JSON boolean, so the ValueKind is checked rather than a
        // string; the primary diagnosis comes first.
        Assert.Equal(("I10", JsonValueKind.True), (DocApi.JS(dx[0], "icd10_code"), dx[0].GetProperty("is_primary").ValueKind));
        Assert.Equal(JsonValueKind.False, dx[1].GetProperty("is_primary").ValueKind);
        // Prescriptions keep their served order and are joined as medication, space, dose.
        var rx = r1.GetProperty("rx").EnumerateArray().Select(x => DocApi.JS(x, "medication") + " " + DocApi.JS(x, "dose")).ToList();
        Assert.Equal(new[] { "ამლოდიპინი 5 მგ", "მეტფორმინი 500 მგ" }, rx);
        // the tab's eTicket prescriptions (FillHistoryTab)
        var etk = await Db.RowsAsync("SELECT COALESCE(v.medication,''), COALESCE(v.dose,''), COALESCE(v.frequency,''), COALESCE(v.duration,''), " + MV_DAY + " d "
            + "FROM med_prescriptions v WHERE v.patient_id=@u AND TRIM(COALESCE(v.medication,''))<>'' ORDER BY d DESC, v.id DESC LIMIT 100", ("@u", 1001L));
        // Sorting is by the normalized day descending, then id, so the newer prescription comes
        // first even though the two were stored in different date formats.
        Assert.Equal(new[] { "ლიზინოპრილი|2026-12-10", "ამლოდიპინი|2025-11-14" }, etk.Select(r => Db.S(r[0]) + "|" + Db.S(r[4])));

        // An unknown patient gives 404; Item1 is the status code.
        Assert.Equal(404, (await DocApi.PatientRecords(999999)).Item1);
    }

    // ── E4: a legacy visit's window ──

    static Task<List<object[]>> DxRx(string table, string cols, long uid, string iso, long medCase)
        => Db.RowsAsync("SELECT " + cols + ", CASE WHEN @iso<>'' AND " + MV_DAY + "=@iso THEN 1 ELSE 0 END same FROM " + table
                        + " v WHERE v.patient_id=@u AND ((@iso<>'' AND " + MV_DAY + "=@iso) OR (@m > 0 AND v.med_case_id=@m)) ORDER BY v.id LIMIT 60",
            ("@u", uid), ("@iso", iso), ("@m", medCase));
    const string DxCols = "COALESCE(v.icd10_code,''), COALESCE(v.icd10_name,'')";
    /// <summary>
    /// Four columns, so DxRx's flag lands at index 4.
    /// </summary>
    const string RxCols = "COALESCE(v.medication,''), COALESCE(v.dose,''), COALESCE(v.frequency,''), COALESCE(v.duration,'')";

    /// <summary>
    /// Loads a day's or a case's free-text values with their item and file names; the LEFT JOINs
    /// keep values that have no item. The day key is the MV_DAY rule inlined: "dd/mm/yyyy..." is
    /// rebuilt as "yyyy-mm-dd", and anything else has '_' turned into a space and its first ten
    /// characters kept, so "yyyy-mm-dd_HH:MM" also yields "yyyy-mm-dd". The flag sits at index 4,
    /// and rows are ordered by raw created text, then id.
    /// </summary>
    static Task<List<object[]>> Texts(long uid, string iso, long medCase) => Db.RowsAsync(   // LoadVisitTextsIso
        "SELECT COALESCE(f.name,''), COALESCE(i.name,''), COALESCE(v.value,''), COALESCE(v.created,''), "
        + "CASE WHEN (CASE WHEN v.created LIKE '__/__/____%' THEN substr(v.created,7,4)||'-'||substr(v.created,4,2)||'-'||substr(v.created,1,2) "
        + "ELSE substr(replace(COALESCE(v.created,''),'_',' '),1,10) END)=@iso THEN 1 ELSE 0 END same "
        + "FROM med_values v LEFT JOIN med_items i ON i.id=v.data_item_id LEFT JOIN med_files f ON f.id=i.file_id "
        + "WHERE v.patient_id=@u AND ("
        + "(CASE WHEN v.created LIKE '__/__/____%' THEN substr(v.created,7,4)||'-'||substr(v.created,4,2)||'-'||substr(v.created,1,2) "
        + "ELSE substr(replace(COALESCE(v.created,''),'_',' '),1,10) END)=@iso OR (@m > 0 AND v.med_case_id=@m)) "
        + "ORDER BY v.created, v.id LIMIT 400",
        ("@u", uid), ("@iso", iso), ("@m", medCase));

    /// <summary>
    /// Rebuilds the legacy visit window: the visit row, then texts, diagnoses and prescriptions
    /// matched by the visit's day or its case.
    /// </summary>
    [Fact]
    public async Task A_legacy_visit_shows_its_texts_diagnoses_and_prescriptions()
    {
        await SignInTests.SignIn();
        // ShowLegacyVisit: the visit, then its day's (or its case's) texts, diagnoses and prescriptions
        var v = (await Db.RowsAsync("SELECT COALESCE(med_case_id,0), COALESCE(start,''), COALESCE(service,''), COALESCE(doctor,'') FROM visits WHERE id=@v AND patient_id=@u LIMIT 1",
            ("@v", 5001L), ("@u", 1001L))).Single();
        // COALESCE makes a missing case id 0, which turns off the case branch (@m > 0) of the
        // lookups below; the start text's day/month/year gives the ISO day passed next.
        Assert.Equal((7001L, "14/11/2025 10:30"), (L(v[0]), Db.S(v[1])));
        var texts = await Texts(1001, "2025-11-14", 7001);
        // Column 1 is the item (section) name, in created-then-id order.
        Assert.Equal(new[] { "ჩივილები", "ობიექტური მონაცემები", "დიაგნოზი", "დანიშნულება", "ჰოსპიტალიზაცია" }, Col(texts, 1));
        // Each text was written on the visit's day, so each flag is 1.
        Assert.All(texts, t => Assert.Equal(1L, L(t[4])));
        // Column 0 is the form's file name from med_files.
        Assert.Equal("ამბულატორიული გასინჯვის ფურცელი IV-200-5/ა", Db.S(texts[0][0]));
        // an RTF text's \uN escape is one character: the space after it ends the word, and its "?" fallback is dropped
        var plain = typeof(Db).Assembly.GetType("brariNia.MedText")!.GetMethod("RtfToPlain", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        // Two escapes give two characters; Trim ignores any whitespace left around them.
        Assert.Equal("აბ", ((string)plain.Invoke(null, [@"{\rtf1\ansi\uc1\u4304 ?\u4305 ?}"])!).Trim());
        // Both diagnoses of the day come back in id order.
        var dx = await DxRx("med_diagnoses", DxCols, 1001, "2025-11-14", 7001);
        Assert.Equal(new[] { "I10", "E11.9" }, Col(dx, 0));
        // Single asserts exactly one prescription; its last field is the same-day flag.
        var rx = (await DxRx("med_prescriptions", RxCols, 1001, "2025-11-14", 7001)).Single();
        Assert.Equal("ამლოდიპინი|5 მგ|დღეში 1-ჯერ|30 დღე|1", string.Join("|", rx.Select(Db.S)));

        // 'yyyy-mm-dd_HH:MM' dates count as the same day
        Assert.Equal(2, (await DxRx("med_prescriptions", RxCols, 1002, "2026-03-02", 7002)).Count(r => L(r[4]) == 1));
        // visit 5003: nothing typed that day — its case's rows, written the next day, are found by med_case_id
        var late = await DxRx("med_diagnoses", DxCols, 1001, "2026-12-09", 7003);
        // The one diagnosis is found only through the case id, so its flag, at index 2 after the
        // two DxCols, is 0.
        Assert.Equal(("I10", 0L), (Db.S(late.Single()[0]), L(late[0][2])));
        // No text shares that day or carries that case id, so nothing comes back.
        Assert.Empty(await Texts(1001, "2026-12-09", 7003));
    }

    // ── E5: a legacy visit turned into a record ──

    [Fact]
    public async Task A_legacy_visit_becomes_an_editable_record_once()
    {
        await SignInTests.SignIn();
        const long visit = 5005, uid = 1005;   // card.sql: this visit is converted by this test only
        const string findSql = "SELECT id, COALESCE(status,'') FROM doc_records WHERE (visit_id=@v OR appointment_id=@a) AND doctor_uid=@d ORDER BY created_at DESC LIMIT 1";
        (string, object)[] findArgs = { ("@v", visit), ("@a", visit + 900000000L), ("@d", Doctor) };
        // The same lookup the window runs, by visit id or the offset appointment id; no record may
        // exist yet, which is why only this test converts this visit.
        Assert.Empty(await Db.RowsAsync(findSql, findArgs));

        // VfEditLegacyVisit: the texts by section, the diagnoses with the first one primary
        var texts = await Texts(uid, "2024-05-21", 7005);
        // Joins with newlines the trimmed values of every text whose section name contains the
        // fragment; no match gives "".
        string Sec(string part) => string.Join("\n", texts.Where(t => Db.S(t[1]).Contains(part)).Select(t => Db.S(t[2]).Trim()));
        // Diagnoses come in id order, and the first becomes primary in the PUT below.
        var dxs = await DxRx("med_diagnoses", DxCols, uid, "2024-05-21", 7005);
        // Creates a record from the legacy visit with no appointment.
        var (c1, j1) = await DocApi.CreateRecord(uid, null, visit);
        Assert.Equal(200, c1);
        long id = DocApi.JN(j1!.Value, "id");
        Assert.True(id > 0);
        // "existing" is read as text and lower-cased, so a JSON false or a missing value both pass
        // for a new record.
        Assert.NotEqual("true", DocApi.JS(j1.Value, "existing").ToLowerInvariant());
        // Maps the sections onto the record fields; anamnesis has no legacy section, so it is sent
        // empty.
        var (c2, _) = await DocApi.PutRecord(id, new
        {
            complaints = Sec("ჩივ"), anamnesis = "", objective = Sec("ობიექტ"), conclusion = Sec("დიაგნ"), recommendation = Sec("დანიშნ"),
            diagnoses = dxs.Select((d, i) => new { code = Db.S(d[0]), name = Db.S(d[1]), primary = i == 0 }).ToList(),
        });
        Assert.Equal(200, c2);

        var (c3, j3) = await DocApi.CreateRecord(uid, null, visit);   // the same visit again: the same record
        // A second create for the same visit returns the first record's id with existing true,
        // instead of a duplicate.
        Assert.Equal((200, id, "true"), (c3, DocApi.JN(j3!.Value, "id"), DocApi.JS(j3.Value, "existing").ToLowerInvariant()));
        var found = (await Db.RowsAsync(findSql, findArgs)).Single();
        Assert.Equal(id, L(found[0]));
        // The stored complaints equal the trimmed legacy complaint text.
        Assert.Equal("წელის ტკივილი დახრისას", Db.S((await Db.RowsAsync("SELECT complaints FROM doc_records WHERE id=@i", ("@i", id))).Single()[0]));

        var row = Rows((await DocApi.PatientRecords(uid)).Item2).EnumerateArray().Single(r => DocApi.JN(r, "id") == id);
        // The conclusion is the legacy diagnosis section, here code and name on one line.
        Assert.Equal((visit, "M54.5 წელის ტკივილი"), (DocApi.JN(row, "visit_id"), DocApi.JS(row, "conclusion")));
        var dx = row.GetProperty("dx").EnumerateArray().Single();
        // The single converted diagnosis was first, so it is primary.
        Assert.Equal(("M54.5", JsonValueKind.True), (DocApi.JS(dx, "icd10_code"), dx.GetProperty("is_primary").ValueKind));
    }

    // ── E8, E10: a file to the trash and back ──

    [Fact]
    public async Task A_deleted_file_leaves_the_documents_tab_for_the_trash_and_is_restored()
    {
        await SignInTests.SignIn();
        const long uid = 1003;
        // The random eight-character suffix keeps file names unique across runs; the bytes start
        // with a PDF header.
        var up = await ApiClient.UploadPatientBytes(uid, "%PDF-1.4 x"u8.ToArray(), "lab-" + Guid.NewGuid().ToString("N")[..8] + ".pdf", "ანალიზის პასუხი");
        // On failure the upload's error text becomes the assertion message.
        Assert.True(up.ok, up.err);
        // FillDocsTab (documents, not files)
        Task<List<string>> DocsTab() => Db.RowsAsync(
            "SELECT substr(COALESCE(created,''),1,10) d, COALESCE(NULLIF(category,''), NULLIF(doc_type,''), 'ფაილი') cat," +
            " COALESCE(file_name,'') fn, COALESCE(doc_type,'') dt, COALESCE(file_path,'') fp, COALESCE(form_type,'') ft, '' pad," +
            " COALESCE((SELECT t.title FROM document_titles t WHERE t.clinic_id=documents.clinic_id AND t.user_id=documents.user_id AND t.file_name=documents.file_name),'') ttl, COALESCE(doc_id,0) did FROM documents WHERE user_id=@u" +
            " AND NOT (COALESCE(category,'') IN ('ფაილი','ატვირთული') OR doc_type IN ('id_front','id_back','passport','signature') OR doc_type LIKE 'poa_%' OR doc_type LIKE 'birth_%')" +
            " AND NOT EXISTS (SELECT 1 FROM document_deletions x WHERE x.user_id=documents.user_id AND x.file_name=documents.file_name AND x.restored_at IS NULL)" +
            " ORDER BY created DESC LIMIT 200",
            ("@u", uid)).ContinueWith(t => Col(t.Result, 2));
        // DocsTab hides plain-file categories, identity and signature types, types prefixed poa_
        // or birth_, and any file with an unrestored deletion. The titled upload passes those
        // filters, so it is listed by its file name in column 2.
        Assert.Contains(up.fileName, await DocsTab());

        var asked = "";
        // The hook records which prompt was shown and answers it with a reason.
        ApiClient.AskDeleteReason = what => { asked = what; return Task.FromResult<string?>("არასწორ პაციენტზე აიტვირთა"); };
        // AskDeleteReason is static, so the finally block clears it even when an assertion fails.
        try
        {
            var (ok, delId, err) = await ApiClient.DocTrash(uid, up.fileName);
            Assert.True(ok, err);
            Assert.Equal("ფაილის წაშლა", asked);
            // The open document_deletions row now hides the file from the documents list.
            Assert.DoesNotContain(up.fileName, await DocsTab());
            // The plain file listing hides the trashed file too.
            Assert.DoesNotContain(up.fileName, await ApiClient.Files(uid));
            var (code, body) = await DocApi.DeletedFiles();
            Assert.Equal(200, code);
            // The trash is keyed by deletion id and carries the patient, title and file name.
            var row = Rows(body).EnumerateArray().Single(r => DocApi.JN(r, "id") == delId);
            Assert.Equal((uid, "მარიამ ნოზაძე", "ანალიზის პასუხი", up.fileName), (DocApi.JN(row, "patientUid"), DocApi.JS(row, "patient"), DocApi.JS(row, "title"), DocApi.JS(row, "fileName")));
            // The reason given at the prompt is stored on the deletion.
            Assert.Equal("არასწორ პაციენტზე აიტვირთა", Db.S((await Db.RowsAsync("SELECT reason FROM document_deletions WHERE id=@i", ("@i", delId))).Single()[0]));

            // Restoring sets the deletion's restored_at, which lets the file pass DocsTab's NOT
            // EXISTS again.
            var back = await ApiClient.DocRestore(uid, delId);
            Assert.True(back.ok, back.err);
            Assert.Contains(up.fileName, await DocsTab());
            Assert.DoesNotContain(Rows((await DocApi.DeletedFiles()).Item2).EnumerateArray(), r => DocApi.JN(r, "id") == delId);
            Assert.False((await ApiClient.DocRestore(uid, delId)).ok);   // restored once only
        }
        finally { ApiClient.AskDeleteReason = null; }
    }

    // ── E15: procedure orders ──

    static object Order(long uid, string note, long catalogId, string name, double qty, double price, string? reason = null)
    {
        // A catalogue id of 0 or below is sent as null, which makes the item free text.
        var items = new[] { new { catalogServiceId = catalogId > 0 ? (long?)catalogId : null, name, category = "", qty, unitPrice = price } };
        // With no reason, the property is left out entirely rather than sent as null.
        return reason == null ? new { uid, note, items } : new { uid, note, items, doctorOverrideReason = reason };
    }

    [Fact]
    public async Task A_procedure_needing_a_consultation_is_ordered_with_a_reason_then_cancelled()
    {
        await SignInTests.SignIn();
        const long uid = 1002;
        var (cc, cat) = await DocApi.Catalog();
        Assert.Equal((200, JsonValueKind.Array), (cc, cat!.Value.ValueKind));
        // Single also asserts the catalogue lists this name exactly once.
        var echo = cat.Value.EnumerateArray().Single(c => c.GetProperty("name").GetString() == "ექოკარდიოგრაფია");
        Assert.Equal(("დიაგნოსტიკა", 80.0), (echo.GetProperty("category").GetString(), echo.GetProperty("price").GetDouble()));
        // A withdrawn item is left out of the catalogue.
        Assert.DoesNotContain(cat.Value.EnumerateArray(), c => c.GetProperty("name").GetString() == "ჰოლტერ-მონიტორინგი");   // withdrawn
        long echoId = echo.GetProperty("id").GetInt64();
        // The random suffix makes the note this run's own.
        string note = "ქოშინი — " + Guid.NewGuid().ToString("N")[..6];

        // ProcedureOrderWindow.Save: 409 needsConsult → the doctor's reason → again
        var (s1, d1) = await DocApi.CreateProcedureOrder(Order(uid, note, echoId, "ექოკარდიოგრაფია", 1, 80));
        // The first try, with no reason, is refused with needsConsult and canOverride both true.
        Assert.Equal(409, s1);
        Assert.Equal((JsonValueKind.True, JsonValueKind.True), (d1!.Value.GetProperty("needsConsult").ValueKind, d1.Value.GetProperty("canOverride").ValueKind));
        Assert.Contains("ექოკარდიოგრაფია", DocApi.JS(d1.Value, "error"));
        // The retry sends a quantity of 2 and the doctor's reason.
        var (s2, d2) = await DocApi.CreateProcedureOrder(Order(uid, note, echoId, "ექოკარდიოგრაფია", 2, 80, "კარდიოლოგმა ტელეფონით დანიშნა"));
        Assert.Equal(200, s2);
        long id = DocApi.JN(d2!.Value, "id");
        Assert.Equal("კარდიოლოგმა ტელეფონით დანიშნა", Db.S((await Db.RowsAsync("SELECT override_reason FROM procedure_orders WHERE id=@i", ("@i", id))).Single()[0]));

        // PcLoadProcedures
        async Task<JsonElement> Listed() => Rows((await DocApi.ProcedureOrders(uid)).Item2).EnumerateArray().Single(o => DocApi.JN(o, "id") == id);
        var o = await Listed();
        // The total traces to 2 × 80 = 160, using the catalogue price.
        Assert.Equal(("ordered", "გიორგი ბერიძე", note, 160.0), (DocApi.JS(o, "status"), DocApi.JS(o, "doctor"), DocApi.JS(o, "note"), o.GetProperty("total").GetDouble()));
        var line = o.GetProperty("items").EnumerateArray().Single();
        Assert.Equal(("ექოკარდიოგრაფია", 2.0, 80.0), (DocApi.JS(line, "name"), line.GetProperty("qty").GetDouble(), line.GetProperty("unitPrice").GetDouble()));

        // PcCancelProcedureOrder: DELETE asks its reason first
        ApiClient.AskDeleteReason = _ => Task.FromResult<string?>("პაციენტმა უარი თქვა");
        try
        {
            // The cancel only runs after the hook supplies a reason.
            Assert.Equal(200, (await DocApi.CancelProcedureOrder(id)).Item1);
            Assert.Equal("cancelled", DocApi.JS(await Listed(), "status"));
            // The reason from the prompt is stored on the order.
            Assert.Equal("პაციენტმა უარი თქვა", Db.S((await Db.RowsAsync("SELECT cancel_reason FROM procedure_orders WHERE id=@i", ("@i", id))).Single()[0]));
            var (s4, d4) = await DocApi.CancelProcedureOrder(id);   // only an "ordered" one can be cancelled
            Assert.Equal(409, s4);
            Assert.NotEqual("", DocApi.JS(d4!.Value, "error"));
            Assert.Equal(409, (await DocApi.CancelProcedureOrder(1)).Item1);   // seed order 1 is fulfilled
        }
        finally { ApiClient.AskDeleteReason = null; }
    }

    [Fact]
    public async Task Procedure_orders_keep_their_rules()
    {
        await SignInTests.SignIn();
        const long uid = 1003;
        // an item that needs no consultation goes straight in; a free-text item keeps the doctor's price
        var (s1, d1) = await DocApi.CreateProcedureOrder(Order(uid, "", 1, "ინტრამუსკულური ინექცია", 3, 999));
        // This item needs no consultation, so it is saved on the first try.
        Assert.Equal(200, s1);
        long id = DocApi.JN(d1!.Value, "id");
        // 3 × a catalogue unit price of 10 gives 30, whatever unitPrice the client sent.
        Assert.Equal(30.0, d1.Value.GetProperty("total").GetDouble());   // the catalogue's price, not the client's
        // A free-text item with no catalogue id is accepted.
        Assert.Equal(200, (await DocApi.CreateProcedureOrder(Order(uid, "", 0, "ოთახში ჟანგბადი", 1, 5))).Item1);
        // A name of only spaces is rejected.
        Assert.Equal(400, (await DocApi.CreateProcedureOrder(Order(uid, "", 0, "  ", 1, 5))).Item1);
        // A quantity of 0 is rejected.
        Assert.Equal(400, (await DocApi.CreateProcedureOrder(Order(uid, "", 1, "ინტრამუსკულური ინექცია", 0, 10))).Item1);
        // A withdrawn item is refused even when a reason is given.
        Assert.Equal(400, (await DocApi.CreateProcedureOrder(Order(uid, "", 10, "ჰოლტერ-მონიტორინგი", 1, 120, "x"))).Item1);   // withdrawn
        Assert.Equal(409, (await DocApi.CreateProcedureOrder(Order(uid, "", 8, "ფიზიოთერაპია (1 სეანსი)", 1, 35, "  "))).Item1);   // a blank reason is none
        // An unknown patient gives 404.
        Assert.Equal(404, (await DocApi.CreateProcedureOrder(Order(999999, "", 1, "ინტრამუსკულური ინექცია", 1, 10))).Item1);

        try
        {
            // An empty reason from the prompt leaves the order in place and gives 400.
            ApiClient.AskDeleteReason = _ => Task.FromResult<string?>("");   // no reason: nothing is cancelled
            Assert.Equal(400, (await DocApi.CancelProcedureOrder(id)).Item1);
            ApiClient.AskDeleteReason = _ => Task.FromResult<string?>("შეცდომით");
            await SignInTests.SignIn("twoclinic", "twoclinic123", 1);   // another doctor may not cancel it
            // The order belongs to the default doctor, so this user gets 403.
            Assert.Equal(403, (await DocApi.CancelProcedureOrder(id)).Item1);
            // The default doctor signs back in, so the remaining calls and later tests run under
            // the usual session.
            await SignInTests.SignIn();
            Assert.Equal(404, (await DocApi.CancelProcedureOrder(999999)).Item1);
            // The failed attempts changed nothing, so the order is still "ordered" and can now be
            // cancelled.
            Assert.Equal(200, (await DocApi.CancelProcedureOrder(id)).Item1);
        }
        finally { ApiClient.AskDeleteReason = null; }
    }
}
