/*
 * Builds the doctor's weekly schedule page and the smaller pieces around it: past-visit rows,
 * practice statistics and the form-100 task band. PageSchedule returns a header and a loading
 * placeholder, then starts ScheduleLoad. ScheduleLoad reads the weekly hours plus that week's
 * appointments and visits, merges them into SchedSlot entries keyed by date, time and name, and
 * passes KPI cards to RenderSchedule. RenderSchedule lays out week navigation, a filter bar, the
 * hours column and the slot list, then FillPractice appends top diagnoses and medications later.
 * Week navigation keeps its state in _schedWeekOffset and _schedSelDow and reloads by calling
 * ScheduleLoad again on the same host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace brariNia;

public partial class DocMainWindow : Window
{
    /// <summary>
    /// Builds one clickable row for a past visit: the date, the doctor when known, a record badge
    /// when textDays holds that day, and the service text. When big is set, the date is heavier,
    /// the padding larger, and the service sits on its own wrapped line instead of an inline
    /// trimmed one.
    /// </summary>
    private Border LegacyVisitRow(long uid, long visitId, string dmy, string doctor, string service,
        HashSet<string> textDays, bool big)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var L = new StackPanel();
        var line = new WrapPanel();  // wrap — ხანგრძლივ სახელზე ბეჯები არ იჭრება
        line.Children.Add(new TextBlock
        {
            Text = dmy, FontSize = 12.5, FontWeight = big ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = big ? Ui.ACCS : Ui.INK2, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center
        });
        string doc = Ui.CleanName(doctor);
        if (doc != "—") line.Children.Add(new TextBlock { Text = "Dr. " + doc, FontSize = 12.5, Foreground = Ui.INK2, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center });
        // textDays is keyed by ISO day, so the dd/MM/yyyy string is converted with DmyToIso before
        // the lookup; without the conversion no day would match and the badge would never show.
        bool hasText = textDays.Contains(DmyToIso(dmy));  // ზოლის on_day: ამ ვიზიტს ტექსტი აქვს აკრეფილი (ჩივილები/ანამნეზი …)
        if (hasText) { var badge = Ui.Badge("ჩანაწერი", Ui.ACCSOFT, Ui.ACCS); badge.VerticalAlignment = VerticalAlignment.Center; badge.ToolTip = "ამ ვიზიტზე აკრეფილია ტექსტი (ჩივილები / ანამნეზი / ობიექტური …) — დააკლიკე სანახავად"; line.Children.Add(badge); }
        string svc = service.Trim();
        // The inline service gets a left margin only when the badge comes before it, because the
        // date and doctor blocks already carry a right margin of 10.
        if (!big && svc != "") line.Children.Add(new TextBlock { Text = svc, FontSize = 12, Foreground = Ui.INK3, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 420, Margin = new Thickness(hasText ? 10 : 0, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        L.Children.Add(line);
        if (big && svc != "") L.Children.Add(new TextBlock { Text = svc, FontSize = 12, Foreground = Ui.INK3, Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap });
        g.Children.Add(L);
        // The chevron goes in the Auto column, so the text column takes all the remaining width.
        var chev = Ui.Fa(0xf105, 13, Ui.INK3);
        chev.Margin = new Thickness(10, 0, 0, 0);
        Grid.SetColumn(chev, 1);
        g.Children.Add(chev);
        var row = new Border
        {
            Background = Ui.SURF, BorderBrush = Ui.LINE, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Padding = big ? new Thickness(15, 11, 15, 11) : new Thickness(15, 9, 15, 9),
            Margin = new Thickness(0, 0, 0, big ? 7 : 6), Child = g, Cursor = Cursors.Hand
        };
        row.ToolTip = "ვიზიტის ნახვა — აკრეფილი ტექსტი, დიაგნოზი, დანიშნულება";
        row.MouseEnter += (_, _) => row.Background = Ui.ACCSOFT;
        row.MouseLeave += (_, _) => row.Background = Ui.SURF;
        // The click handler is attached only for a positive visitId; other rows still show hover
        // and the hand cursor but open nothing.
        if (visitId > 0) row.MouseLeftButtonUp += (_, _) => ShowLegacyVisit(visitId, uid, _pcName);
        return row;
    }

    /// <summary>
    /// Any exception from the query yields an empty list, so callers cannot tell a failure from "no
    /// rows". Every query on this page goes through here.
    /// </summary>
    private async Task<List<object[]>> SafeRows(string sql, params (string, object)[] ps)
    {
        try { return await GalveLix.Db.RowsAsync(sql, ps); }
        catch { return new List<object[]>(); }
    }

    /// <summary>
    /// Returns at once with a loading placeholder; ScheduleLoad is async void and later replaces
    /// slot's content, so slot must exist before it is called.
    /// </summary>
    private UIElement PageSchedule()
    {
        var root = new StackPanel();
        root.Children.Add(DocHeader("ჩემი განრიგი", "კვირის სამუშაო საათები და მომავალი ჯავშნები", new[] {
            "მარცხნივ — შენი სამუშაო საათები კვირის დღეების მიხედვით.",
            "მარჯვნივ — არჩეული კვირის ვიზიტები და ჯავშნები; დღეზე დაჭერით მხოლოდ ის დღე იფილტრება.",
            "‹ წინა/შემდეგი კვირა › — სხვა კვირების სანახავად; სტატუს-ფილტრებით (იყო/არ იყო/დაჯავშნილი) დაზუსტდება.",
            "განრიგს რესეფშენი ან ადმინი აწესებს — აქ ის ცოცხლად ჩანს." }));
        var slot = new ContentControl { Content = Ui.LoadingBlock("იტვირთება…") };
        root.Children.Add(slot);
        ScheduleLoad(slot);
        return root;
    }

    private async void ScheduleLoad(ContentControl host)
    {
        // If no doctor id is found (0 or less), the queries still run and return nothing, and
        // RenderSchedule then shows the warning card.
        long d = await EnsureDocUid();
        // COALESCE turns null hours into "" and a null slot length into 0, so readers of sched
        // never meet DBNull.
        var sched = await SafeRows("SELECT weekday, COALESCE(hour_from,''), COALESCE(hour_to,''), COALESCE(slot_min,0) FROM doctor_schedule WHERE doctor_id=@d ORDER BY weekday, hour_from",
            ("@d", d));
        // ამ კვირის დიაპაზონი (ორშ–კვ)
        DateTime today = DateTime.Today;
        // DayOfWeek counts from Sunday = 0; adding 6 mod 7 makes Monday 0 and Sunday 6. For
        // example, Wednesday 3 becomes 2, so Monday is two days back; Sunday 0 becomes 6.
        int dow = ((int)today.DayOfWeek + 6) % 7;         // 0=ორშ
        // Each step of _schedWeekOffset shifts the whole Monday–Sunday range by seven days; -1 is
        // the previous week.
        var weekMon = today.AddDays(-dow + _schedWeekOffset * 7);
        var weekSun = weekMon.AddDays(6);
        // yyyy-MM-dd strings sort in date order, which the BETWEEN @f AND @t filters depend on.
        string f = weekMon.ToString("yyyy-MM-dd"), t = weekSun.ToString("yyyy-MM-dd");
        // Appointments keep an ISO start_ts, so characters 1–10 give the date and 12–16 give
        // HH:MM. Visits keep start as DD/MM/YYYY…, so the second branch rebuilds YYYY-MM-DD from
        // substrings, and the LIKE pattern leaves out values of any other shape. Canceled
        // appointments are dropped; the output is ordered by date and time and capped at 900 rows.
        var at = await SafeRows(
            "SELECT d, t, st, nm, puid, src, bsrc FROM (" +
            "  SELECT substr(a.start_ts,1,10) d, substr(a.start_ts,12,5) t, COALESCE(a.status,'') st, COALESCE(p.full_name, a.lead_name, '') nm, a.patient_id puid, 'appt' src, COALESCE(a.source,'') bsrc" +
            "   FROM appointments a LEFT JOIN persons p ON p.user_id=a.patient_id AND p.clinic_id=a.clinic_id" +
            "   WHERE a.doctor_id=@d AND substr(a.start_ts,1,10) BETWEEN @f AND @t AND COALESCE(a.status,'')<>'canceled'" +
            "   UNION ALL" +
            "   SELECT substr(v.start,7,4)||'-'||substr(v.start,4,2)||'-'||substr(v.start,1,2) d, substr(v.start,12,5) t, 'visit' st, COALESCE(p.full_name,'') nm, v.patient_id puid, 'visit' src, '' bsrc" +
            "   FROM visits v LEFT JOIN persons p ON p.user_id=v.patient_id AND p.clinic_id=v.clinic_id" +
            "   WHERE v.doctor_id=@d AND v.start LIKE '__/__/____%' AND substr(v.start,7,4)||'-'||substr(v.start,4,2)||'-'||substr(v.start,1,2) BETWEEN @f AND @t " +
            ") u ORDER BY d, t LIMIT 900",
            ("@d", d), ("@f", f), ("@t", t));
        // შერწყმა: ერთი სლოტი = (თარიღი, დრო, პაციენტი). ჯავშანი→ჩავიდა/არ იყო აღმავალი სტატუსი.
        var slots = new Dictionary<string, SchedSlot>();
        var order = new List<string>();
        foreach (var r in at)
        {
            string date = GalveLix.Db.S(r[0]), tm = GalveLix.Db.S(r[1]), st = GalveLix.Db.S(r[2]);
            string name = Ui.CleanName(GalveLix.Db.S(r[3]));
            long puid = Ui.ToL(r[4]);
            // The fallbacks cover rows shorter than seven columns: the row is treated as an
            // appointment with no booking source.
            string src = r.Length > 5 ? GalveLix.Db.S(r[5]) : "appt";
            string bsrc = r.Length > 6 ? GalveLix.Db.S(r[6]) : "";
            // An appointment and a visit for the same cleaned name at the same date and time fold
            // into one slot.
            string key = date + "|" + tm + "|" + name;
            // order records keys in first-seen sequence, which is the query's date/time order, so
            // weekSlots keeps that sort without relying on Dictionary enumeration order.
            if (!slots.TryGetValue(key, out var merged)) { merged = new SchedSlot { Date = date, Time = tm, Name = name, Puid = puid }; slots[key] = merged; order.Add(key); }
            else if (merged.Puid <= 0 && puid > 0) merged.Puid = puid;
            // The last non-empty booking source seen for a slot wins.
            if (bsrc != "") merged.Source = bsrc;
            // The flags only ever switch on, so merged rows combine them. An appointment with
            // status "booked" plus a visit row gives both Booked and Attended.
            bool attended = (src == "visit") || st == "arrived" || st == "done" || st == "completed";
            if (attended) merged.Attended = true;
            if (src == "appt") merged.Booked = true;
            if (st == "no_show") merged.NoShow = true;
            if (st == "rescheduled" || st == "moved") merged.Rescheduled = true;
        }
        var weekSlots = order.Select(k => slots[k]).ToList();
        // KPI: სამუშაო დღე/კვირა + ამ კვირის ვიზიტი/ჯავშანი + დღეს
        int workDays = sched.Select(r => (int)Ui.ToL(r[0])).Distinct().Count();
        var kpi = new UniformGrid { Columns = 3, Margin = new Thickness(0, 0, 0, 16) };
        kpi.Children.Add(Ui.KpiCard(0xf784, Ui.ACCSOFT, Ui.ACC, workDays.ToString(), "სამუშაო დღე / კვირა"));
        kpi.Children.Add(Ui.KpiCard(0xf017, Ui.PURPSOFT, Ui.PURP, weekSlots.Count.ToString(), "ამ კვირის ვიზიტი/ჯავშანი"));
        // This compares with today's ISO date, so it is 0 whenever the displayed week does not
        // contain today.
        int todayCount = weekSlots.Count(m => m.Date == DateTime.Today.ToString("yyyy-MM-dd"));
        kpi.Children.Add(Ui.KpiCard(0xf00c, Ui.OKSOFT, Ui.OK, todayCount.ToString(), "დღეს"));
        RenderSchedule(host, kpi, sched, weekSlots, d, weekMon, weekSun);
    }

    private void RenderSchedule(ContentControl host, UIElement kpi, List<object[]> sched, List<SchedSlot> merged, long d, DateTime weekMon, DateTime weekSun)
    {
        var root = new StackPanel();
        root.Children.Add(kpi);
        // With no doctor id, only the KPI row and a warning are shown, and the rest of the layout
        // is skipped.
        if (d <= 0) { root.Children.Add(Ui.Card(new TextBlock { Text = "ვერ დადგინდა თქვენი ექიმის იდენტიფიკატორი — გახსენით „ჩემი დღე“ ერთხელ, შემდეგ დაბრუნდით.", Foreground = Ui.WARN, FontSize = 13, TextWrapping = TextWrapping.Wrap })); host.Content = root; return; }

        // ზედა ზოლი: ‹ წინა კვირა | დღე–დღე | შემდეგი კვირა › + „ეს კვირა“ (მხოლოდ წანაცვლებისას)
        var nav = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
        // Local factory for the navigation buttons. Each click action changes the shared offset,
        // clears the day selection and reruns ScheduleLoad on the same host, which rebuilds the
        // whole page.
        Border NavBtn(string t, Action click)
        {
            var b = new Border { Background = Ui.SURF, BorderBrush = Ui.LINE2, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(9), Padding = new Thickness(13, 8, 13, 8), Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.Hand };
            b.Child = new TextBlock { Text = t, FontSize = 13.5, Foreground = Ui.INK2, FontWeight = FontWeights.Medium };
            b.MouseLeftButtonUp += (_, _) => click();
            return b;
        }
        nav.Children.Add(NavBtn("‹ წინა კვირა", () => { _schedWeekOffset--; _schedSelDow = -1; ScheduleLoad(host); }));
        var rng = new Border { Background = Ui.ACCSOFT, CornerRadius = new CornerRadius(9), Padding = new Thickness(14, 8, 14, 8), Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        rng.Child = new TextBlock { Text = weekMon.ToString("dd/MM") + " – " + weekSun.ToString("dd/MM/yyyy"), FontSize = 13.5, FontWeight = FontWeights.SemiBold, Foreground = Ui.ACCS };
        nav.Children.Add(rng);
        nav.Children.Add(NavBtn("შემდეგი კვირა ›", () => { _schedWeekOffset++; _schedSelDow = -1; ScheduleLoad(host); }));
        // The "this week" button appears only when the view is shifted away from the current week.
        if (_schedWeekOffset != 0) nav.Children.Add(NavBtn("ეს კვირა", () => { _schedWeekOffset = 0; _schedSelDow = -1; ScheduleLoad(host); }));
        nav.Margin = new Thickness(0);
        // The selection is reset on every render: the current week preselects today's DayOfWeek
        // (Sunday 0 … Saturday 6), and any other week uses -1 for all days.
        _schedSelDow = _schedWeekOffset == 0 ? (int)DateTime.Today.DayOfWeek : -1;  // ეს კვირა → დღევანდელი; წინა/შემდეგი → ყველა დღე
        int todayDow = (int)DateTime.Today.DayOfWeek;

        var layout = new Grid();
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(400) });
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var leftHost = new ContentControl { VerticalAlignment = VerticalAlignment.Top };
        Grid.SetColumn(leftHost, 0);
        layout.Children.Add(leftHost);
        var rightHost = new ContentControl { VerticalAlignment = VerticalAlignment.Top };
        Grid.SetColumn(rightHost, 2);
        layout.Children.Add(rightHost);
        var filterHost = new ContentControl { VerticalAlignment = VerticalAlignment.Center };
        var top = new Grid { Margin = new Thickness(0, 0, 0, 14) };
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(nav, 0);
        top.Children.Add(nav);
        Grid.SetColumn(filterHost, 1);
        top.Children.Add(filterHost);
        root.Children.Add(top);
        // The slot list, filter bar and hours column each render into their own host, and those
        // hosts are already placed in the layout and top grids.
        RenderSlots(rightHost, merged, weekMon);
        RenderFilterBar(filterHost);
        RenderSchedLeft(leftHost, sched, todayDow);
        root.Children.Add(layout);
        var practiceHost = new StackPanel { Margin = new Thickness(0, 18, 0, 0) };
        root.Children.Add(practiceHost);
        host.Content = root;
        // Called after host.Content is set, so the schedule appears at once and the practice block
        // is appended when its queries finish.
        FillPractice(practiceHost, d);
    }

    private async void FillPractice(StackPanel host, long d)
    {
        // Counts ICD-10 codes across all of this doctor's records, skipping blank codes, and keeps
        // the six most frequent.
        var dx = await SafeRows(
            "SELECT dx.icd10_code, COUNT(*) c FROM doc_record_dx dx JOIN doc_records r ON r.id=dx.record_id " +
            "WHERE r.doctor_uid=@d AND COALESCE(dx.icd10_code,'')<>'' GROUP BY dx.icd10_code ORDER BY c DESC LIMIT 6", ("@d", d));
        // Medication names are grouped case-insensitively through lower() and blanks are skipped,
        // so differently cased entries of the same name add to one count.
        var rx = await SafeRows(
            "SELECT lower(rx.medication) m, COUNT(*) c FROM doc_record_rx rx JOIN doc_records r ON r.id=rx.record_id " +
            "WHERE r.doctor_uid=@d AND TRIM(rx.medication)<>'' GROUP BY lower(rx.medication) ORDER BY c DESC LIMIT 6", ("@d", d));
        // When both lists are empty, the practice section, including its title, is left out
        // entirely.
        if (dx.Count == 0 && rx.Count == 0) return;
        host.Children.Add(new TextBlock { Text = "ჩემი პრაქტიკა", FontFamily = Ui.F_DISP, FontSize = 17, FontWeight = FontWeights.Bold, Foreground = Ui.INK, Margin = new Thickness(2, 0, 0, 10) });
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var left = PracticeCard("ტოპ-დიაგნოზები (ICD-10)", dx, Ui.ACC, 120);
        Grid.SetColumn(left, 0); grid.Children.Add(left);
        var right = PracticeCard("ტოპ-მედიკამენტები", rx, Ui.PURP, 160);
        Grid.SetColumn(right, 2); grid.Children.Add(right);
        host.Children.Add(grid);
    }

    /// <summary>
    /// Builds one statistics card; labelW sets the label column width (120 for codes, 160 for
    /// medication names).
    /// </summary>
    private UIElement PracticeCard(string title, List<object[]> rows, System.Windows.Media.Brush color, double labelW)
    {
        var s = new StackPanel();
        s.Children.Add(new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Ui.INK2, Margin = new Thickness(2, 0, 0, 12) });
        if (rows.Count == 0)
        {
            s.Children.Add(new TextBlock { Text = "ჯერ მონაცემი არ არის", FontSize = 12.5, Foreground = Ui.INK3 });
        }
        else
        {
            var bars = new HBars { LabelW = labelW };
            foreach (var x in rows) bars.Data.Add((GalveLix.Db.S(x[0]), Ui.ToL(x[1]), color));
            // The height fits the rows, each taking RowH plus Gap; six rows give 6 × (RowH + Gap).
            bars.Height = rows.Count * (bars.RowH + bars.Gap);
            s.Children.Add(bars);
        }
        return Ui.Card(s, new Thickness(16, 14, 16, 14));
    }

    /// <summary>
    /// Keeps the first five characters, so "09:30:00" becomes "09:30"; null becomes "", and shorter
    /// strings pass through unchanged.
    /// </summary>
    private static string Hm(string s) { s = (s ?? "").Trim(); return s.Length >= 5 ? s.Substring(0, 5) : s; }
    private static string FmtDate(string iso)
    {
        // On a successful parse, shows dd/MM followed by a weekday label from DOW, indexed by
        // DayOfWeek with Sunday as 0; unparseable input is returned as given.
        if (DateTime.TryParse(iso, out var dt)) return dt.ToString("dd/MM") + "  " + DOW[(int)dt.DayOfWeek];
        return iso;
    }

    // 100-ის ჩემი დღის ზოლი.
    // არაფერზე არ ირთვება = ზოლი იმალება.
    private static string TaskPhase(JsonElement r)
    {
        // The checks run in a fixed order and the first match wins: status approved, then status
        // ready, then a rejected form_approval giving "returned", then a nonzero form_id giving
        // "draft", otherwise "new". So an approved status outranks a rejected form_approval.
        string fa = DocApi.JS(r, "form_approval");
        if (DocApi.JS(r, "status") == "approved") return "approved";
        if (DocApi.JS(r, "status") == "ready") return "ready";
        if (fa == "rejected") return "returned";
        if (DocApi.JN(r, "form_id") != 0) return "draft";
        return "new";
    }
    /// <summary>
    /// Any action not listed falls through and is shown as its raw string.
    /// </summary>
    private static string TaskEventLabel(string action) => action switch
    {
        "created" => "დავალება შეიქმნა",
        "submitted" => "პაციენტმა შეავსო განაცხადი",
        "assigned" => "გადაეწერა ექიმს",
        "admin_added" => "დაემატა დამდასტურებელი",
        "form_created" => "ცნობა შეიქმნა",
        "ready" => "გაიგზავნა დასადასტურებლად",
        "unready" => "დასტურზე გაგზავნა გაუქმდა",
        "returned" => "დაბრუნდა შესასწორებლად",
        "journal" => "ჟურნალის ნომერი",
        "approved" => "დამტკიცდა",
        "rejected" => "უარი",
        "sent" => "გაეგზავნა პაციენტს",
        "emailed" => "გაეგზავნა მეილზე",
        _ => action,
    };

    private async Task MdTasksLoad(bool force = false)
    {
        var host = _mdTaskHost;
        if (host == null) return;
        // Refreshes at most once every 60 seconds unless force is set. The timestamp is stored
        // before the request, so a failed call also counts toward the interval.
        if (!force && (DateTime.Now - _mdTasksAt).TotalSeconds < 60) return;
        _mdTasksAt = DateTime.Now;
        var (code, body) = await DocApi.Form100Mine();
        // If _mdTaskHost was replaced during the await, this result belongs to an old host and is
        // dropped.
        if (!ReferenceEquals(host, _mdTaskHost)) return;
        var tasks = new List<JsonElement>();
        // Only a 200 response with a JSON array is used; any other code or shape leaves the list
        // empty and hides the band. Each element is cloned so it stays valid independently of the
        // response document.
        if (code == 200 && body is JsonElement a && a.ValueKind == JsonValueKind.Array)
            foreach (var t in a.EnumerateArray()) tasks.Add(t.Clone());
        if (tasks.Count == 0)
        {
            host.Content = null;
            host.Visibility = Visibility.Collapsed;
            return;
        }
        host.Content = MdTaskBand(tasks);
        host.Visibility = Visibility.Visible;
    }
}
