/*
 * Builds several window screens from server responses. MdLoad fills a day-closing check dialog
 * with cards for unfinished visit records and open Form-100 tasks, then adds the dialog's buttons.
 * Those buttons report the user's choice through setProceed and close the window. PcLoadProcedures
 * renders the procedures tab of the patient card as one card per order, with a status badge and
 * line totals. GroupOrderKey and FetchImageBytes are standalone helpers for ordering groups and
 * for fetching image files.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.Generic;
using System.Linq;
using GalveLix;

namespace brariNia {
  // მთავარი ფანჯარა.
  public partial class DocMainWindow : Window {

    // ---- დღის დასრულების შემოწმება: დაუსრულებელი ჩანაწერები და ფორმა-100 დავალებები ----
    async void MdLoad(StackPanel body, Window w, StackPanel btns, bool onExit, Action<bool> setProceed) {
      // დღის სია მხოლოდ მაშინ ჩამოიტვირთება, როცა ქეში დღევანდელი არ არის.
      var dayTask = (_mdDate.Date != DateTime.Today || _mdItems == null)
        ? DocApi.MyDay(DateTime.Today.ToString("yyyy-MM-dd"))
        : Task.FromResult<(int, JsonElement?)>((200, null));
      // Both requests start before either is awaited, so the day list and the task list load
      // concurrently.
      var mineTask = DocApi.Form100Mine();
      var (rcode, day) = await dayTask;
      // When today's cache is present, the placeholder (200, null) result is ignored because day
      // has no value, and the cached list is used as is.
      var items = (_mdDate.Date == DateTime.Today && _mdItems != null)
        ? _mdItems : null;
      if (items == null && rcode == 200 && day.HasValue) {
        if (day.Value.TryGetProperty("items", out var j0) && j0.ValueKind == JsonValueKind.Array) {
          items = new List<JsonElement>();
          // Clone makes each element independent of the parsed response, so the list stays valid
          // after it is built.
          foreach (var e in j0.EnumerateArray()) items.Add(e.Clone());
        }
      }
      var (scode, mine) = await mineTask;
      // ფორმა-100: ღია დავალებები (ახალი, დაბრუნებული, მუშა ვერსია).
      var tasks = new List<JsonElement>();
      // A non-200 code or a non-array body leaves tasks empty, so that section is silently
      // skipped.
      if (scode == 200 && mine.HasValue && mine.Value.ValueKind == JsonValueKind.Array) {
        foreach (var t in mine.Value.EnumerateArray()) {
          var ph = TaskPhase(t);
          if (ph == "new" || ph == "returned" || ph == "draft") tasks.Add(t.Clone());
        }
      }
      // DcUnfinished receives null when the day list failed to load; open.Count is still used
      // below to decide what to show.
      var open = DcUnfinished(items);
      body.Children.Clear();
      if (items == null) {
        body.Children.Add(Ui.Card(new TextBlock {
          Text = "დღის სია ვერ ჩაიტვირთა — შეამოწმეთ კავშირი.",
          Foreground = Ui.WARN, FontSize = 13
        }));
      }
      int total = open.Count + tasks.Count;
      // For example, zero unfinished records and zero tasks but a failed day list gives total 0,
      // yet dayClosed stays false: the warning card shows and the exit button keeps its cautious
      // label.
      bool dayClosed = total == 0 && items != null;   // an unloaded day list is not a closed day
      if (dayClosed) {
        var area = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center,
          Margin = new Thickness(0, 40, 0, 40) };
        area.Children.Add(Ui.Fa(0xF058, 42, Ui.OK));
        area.Children.Add(new TextBlock {
          Text = "დღე დახურულია — ყველა ჩანაწერი დასრულებულია.",
          FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Ui.OK,
          Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Center
        });
        body.Children.Add(Ui.Card(area));
      }
      if (open.Count > 0) {
        var openCard = new StackPanel();
        openCard.Children.Add(new TextBlock {
          Text = "ვიზიტის ჩანაწერი დაუსრულებელია — " + open.Count,
          FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Ui.WARN,
          Margin = new Thickness(0, 0, 0, 8)
        });
        // Rows are sorted by the Time string itself. An empty time sorts first and is shown as a
        // dash.
        foreach (var it in open.OrderBy(x => x.Time)) {
          var row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
          row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
          row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
          row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
          var t = new TextBlock { Text = it.Time == "" ? "—" : it.Time, FontSize = 13,
            FontWeight = FontWeights.SemiBold, Foreground = Ui.ACCS,
            VerticalAlignment = VerticalAlignment.Center };
          Grid.SetColumn(t, 0); row.Children.Add(t);
          var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
          info.Children.Add(new TextBlock { Text = it.Patient == "" ? "პაციენტი" : it.Patient,
            FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Ui.INK });
          info.Children.Add(new TextBlock { Text = it.Why,
            FontSize = 11.5, Foreground = it.Draft ? Ui.WARN : Ui.RED });
          Grid.SetColumn(info, 1); row.Children.Add(info);
          // The label depends on Draft. The action closes the dialog, switches to the my-day page
          // only if it is not already current, then opens the visit form. Id goes in as the
          // appointment id when Kind is "appt" and as the visit id when Kind is "visit"; any other
          // kind passes 0 for both.
          var btn = Ui.SmallButton(it.Draft ? "ბარათი — დასრულება" : "ჩანაწერის დაწყება", true, () => {
            w.Close();
            if (_cur != "myday") Navigate("myday");
            OpenVisitForm(it.RecordId, it.CardUid, it.Patient,
              it.Kind == "appt" ? it.Id : 0L, it.Kind == "visit" ? it.Id : 0L);
          });
          btn.Padding = new Thickness(12, 6, 12, 6); btn.Margin = new Thickness(0);
          Grid.SetColumn(btn, 2); row.Children.Add(btn);
          openCard.Children.Add(new Border {
            Padding = new Thickness(10, 8, 10, 8),
            BorderBrush = Ui.LINE, BorderThickness = new Thickness(0, 0, 0, 1),
            Child = row
          });
        }
        var ocrd = Ui.Card(openCard);
        ocrd.Margin = new Thickness(0, 0, 0, 12);
        body.Children.Add(ocrd);
      }
      if (tasks.Count > 0) {
        var taskCard = new StackPanel();
        taskCard.Children.Add(new TextBlock {
          Text = "ფორმა-100 — ღია დავალება: " + tasks.Count,
          FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Ui.WARN,
          Margin = new Thickness(0, 0, 0, 6)
        });
        foreach (var tk in tasks) {
          var ph = TaskPhase(tk);
          var why = ph == "new" ? "ცნობა ჯერ არ არის"
            : ph == "returned" ? "მენეჯერმა დააბრუნა — შესასწორებელია"
            : "მუშა ვერსია — დასტურზე არ გაგზავნილა";
          taskCard.Children.Add(new TextBlock {
            Text = "• " + Ui.CleanName(DocApi.JS(tk, "patient")) + " — " + why,
            FontSize = 12.5, Foreground = Ui.INK2, Margin = new Thickness(0, 2, 0, 2)
          });
        }
        // This button closes the dialog before opening the task list, so the two windows are never
        // shown at once.
        var tbtn = Ui.SmallButton("დავალებების გახსნა", false, () => {
          w.Close(); MdOpenTasks();
        });
        tbtn.Margin = new Thickness(0, 8, 0, 0);
        tbtn.HorizontalAlignment = HorizontalAlignment.Left;
        taskCard.Children.Add(tbtn);
        body.Children.Add(Ui.Card(taskCard));
      }
      // The buttons are cleared and rebuilt on each load, so a repeated call does not stack
      // duplicate buttons.
      btns.Children.Clear();
      // In exit mode, setProceed runs before Close, so the caller already has the decision when
      // the window closes. The leave button is styled as primary only when the day is closed.
      if (onExit) {
        var stay = Ui.SmallButton("დავრჩები — დავასრულებ", true, () => {
          setProceed(false); w.Close();
        });
        var leave = Ui.SmallButton(dayClosed ? "გასვლა" : "მაინც გასვლა", dayClosed, () => {
          setProceed(true); w.Close();
        });
        btns.Children.Add(stay); btns.Children.Add(leave);
      } else {
        btns.Children.Add(Ui.SmallButton("დახურვა", true, () => w.Close()));
      }
    }

    // ---- ჯგუფის რიგი: want == 0 — უახლესი პირველი, სხვაგვარად — want-თან უახლოესი ----
    static long GroupOrderKey(IGrouping<string, object[]> g, long want) {
      // Keys are ordered ascending. With want 0, keys 5 and 9 give -5 and -9, so 9 comes first.
      // With want 7, keys 5, 9 and 10 give 2, 2 and 3; the tie between 5 and 9 is not decided
      // here.
      return want == 0L ? -KeyToNumber(g.Key) : Math.Abs(KeyToNumber(g.Key) - want);
    }

    // ---- ფაილის ბაიტები, მხოლოდ PNG ან JPEG სურათისთვის ----
    static async Task<byte[]> FetchImageBytes(long uid, string fn) {
      if (string.IsNullOrEmpty(fn)) return null;
      try {
        var b = await ApiClient.FileBytes(uid, fn);
        // Only the first byte is compared to the PNG signature start (0x89), or the first two
        // bytes to the JPEG start-of-image marker (FF D8). Eight bytes or fewer count as no image.
        return b != null && b.Length > 8 && (b[0] == 0x89 || (b[0] == 0xFF && b[1] == 0xD8)) ? b : null;
      } catch {
        return null;
      }
    }

    // ---- პაციენტის ბარათი — „პროცედურები“ ჩანართი ----
    async void PcLoadProcedures(long uid) {
      var (code, data) = await DocApi.ProcedureOrders(uid);
      // The user may have switched tabs while the request was pending, so a late result must not
      // replace another tab's content.
      if (_pcTab != "procedures") return;
      var page = new StackPanel();
      var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
      bar.Children.Add(Ui.IconButton(0xF067, "ახალი დანიშვნა", true, () => PcNewProcedureOrder(uid)));
      page.Children.Add(bar);
      if (code != 200) {
        // Code 0 is treated as no connection; any other non-200 code shows a generic load failure.
        // The new-order button stays available in both cases.
        page.Children.Add(Ui.EmptyState(code == 0 ? "სერვერთან კავშირი ვერ დამყარდა." : "ვერ ჩაიტვირთა.", 0xF0CB, 0));
        PcSet(page, uid);
        return;
      }
      // A missing or non-array "rows" leaves the default element, whose kind is Undefined, so the
      // next check treats it as empty.
      JsonElement rows = data.HasValue && data.Value.TryGetProperty("rows", out var r0) && r0.ValueKind == JsonValueKind.Array
        ? r0 : default;
      if (rows.ValueKind != JsonValueKind.Array || rows.GetArrayLength() == 0) {
        page.Children.Add(Ui.EmptyState("დანიშნული პროცედურა არ არის — დააჭირე „ახალი დანიშვნა“-ს.", 0xF0CB, 0));
        PcSet(page, uid);
        return;
      }
      foreach (var o in rows.EnumerateArray()) {
        var oid = DocApi.JN(o, "id");
        string status = DocApi.JS(o, "status");
        string doctor = DocApi.JS(o, "doctor");
        string created = DocApi.JS(o, "created");
        string note = DocApi.JS(o, "note");
        // A missing or non-numeric total shows as 0.00.
        double total = o.TryGetProperty("total", out var tv) && tv.ValueKind == JsonValueKind.Number ? tv.GetDouble() : 0;
        string label; Brush bg, fg;
        // Only "fulfilled" and "cancelled" get their own styles. Every other status, including
        // "ordered" or an empty one, is shown as pending.
        if (status == "fulfilled") {
          bg = Ui.OKSOFT; fg = Ui.OK; label = "გატარებულია";
        } else if (status == "cancelled") {
          bg = Ui.SURF2; fg = Ui.INK3; label = "გაუქმებული";
        } else {
          bg = Ui.WARNSOFT; fg = Ui.WARN; label = "დანიშნულია — გასატარებელი";
        }
        var card = new StackPanel();
        var head = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var left = new StackPanel();
        var badge = Ui.Badge(label, bg, fg);
        badge.HorizontalAlignment = HorizontalAlignment.Left;
        left.Children.Add(badge);
        left.Children.Add(new TextBlock {
          Text = Ui.CleanName(doctor) + (created != "" ? "  ·  " + Ui.CleanDate(created) : ""),
          FontSize = 11.5, Foreground = Ui.INK3, Margin = new Thickness(2, 5, 0, 0)
        });
        Grid.SetColumn(left, 0); head.Children.Add(left);
        left.VerticalAlignment = VerticalAlignment.Center;
        var sum = new TextBlock {
          Text = total.ToString("0.00") + " ₾", FontFamily = Ui.F_DISP, FontSize = 18,
          FontWeight = FontWeights.Bold, Foreground = Ui.INK, VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(sum, 1); head.Children.Add(sum);
        card.Children.Add(head);
        if (o.TryGetProperty("items", out var lines) && lines.ValueKind == JsonValueKind.Array) {
          foreach (var ln in lines.EnumerateArray()) {
            string name = DocApi.JS(ln, "name");
            // Qty defaults to 1 and unit price to 0. For example, qty 3 at price 2.5 shows "×3"
            // and 7.50; qty 1 hides the multiplier; qty 1.5 shows "×1.5" through the "0.##"
            // format.
            double qty = ln.TryGetProperty("qty", out var qv) && qv.ValueKind == JsonValueKind.Number ? qv.GetDouble() : 1;
            double price = ln.TryGetProperty("unitPrice", out var pv) && pv.ValueKind == JsonValueKind.Number ? pv.GetDouble() : 0;
            var line = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            line.Children.Add(new TextBlock {
              Text = "• " + name + (qty != 1 ? "  ×" + qty.ToString("0.##") : ""),
              FontSize = 12.5, Foreground = Ui.INK, TextWrapping = TextWrapping.Wrap
            });
            var amount = new TextBlock {
              Text = (price * qty).ToString("0.00") + " ₾", FontSize = 12.5, Foreground = Ui.INK2,
              HorizontalAlignment = HorizontalAlignment.Right
            };
            Grid.SetColumn(amount, 1); line.Children.Add(amount);
            card.Children.Add(line);
          }
        }
        if (note != "") {
          card.Children.Add(new TextBlock {
            Text = "შენიშვნა: " + note, FontSize = 11.5, Foreground = Ui.INK3,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0)
          });
        }
        // Cancelling is offered only for the exact status "ordered", so other pending-styled
        // statuses get no cancel button.
        if (status == "ordered") {
          var cancel = Ui.SmallButton("გაუქმება", false, () => PcCancelProcedureOrder(uid, oid));
          cancel.HorizontalAlignment = HorizontalAlignment.Left;
          cancel.Margin = new Thickness(0, 10, 0, 0);
          card.Children.Add(cancel);
        }
        var crd = Ui.Card(card, new Thickness(16, 13, 16, 13));
        crd.Margin = new Thickness(0, 0, 0, 10);
        page.Children.Add(crd);
      }
      // PcSet is called on every path that reaches the end of loading, so the tab always receives
      // a page.
      PcSet(page, uid);
    }
  }
}
