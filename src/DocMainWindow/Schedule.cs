using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalveLix;

namespace brariNia;

public partial class DocMainWindow
{
    // განრიგის მიმდინარე ხედი (ბოლო ScheduleLoad-ის კვირა)
    ScheduleView? _schedView;

    // ── განრიგის ხედის მეორე ნახევარი: მონაცემები + ხელახალი დახატვა ───
    private sealed partial class ScheduleView
    {
        public DocMainWindow owner = null!;
        public List<object[]> sched = new();
        public List<SchedSlot> merged = new();
        public int todayDow;
        /// <summary>
        /// Monday of the shown week. DateOfDow adds (dow + 6) % 7 days, so Sunday (0) is weekMon +
        /// 6 and Monday (1) is weekMon + 0.
        /// </summary>
        public DateTime weekMon;
        public ContentControl? left, right, filter;

        // კვირის დღის (0=კვირა … 6=შაბათი) თარიღი არჩეულ კვირაში, yyyy-MM-dd
        internal string DateOfDow(int dow) => dow < 0 ? "" : weekMon.AddDays((dow + 6) % 7).ToString("yyyy-MM-dd");

        // ხელახლა დახატვა: დღეები, სლოტები, ფილტრები
        internal void Redraw()
        {
            // Each host stays null until its Render method attaches it, so only attached columns
            // are redrawn.
            if (left != null) left.Content = BuildDaysCard();
            if (right != null) right.Content = BuildSlotsCard();
            if (filter != null) filter.Content = BuildFilterBar();
        }

        internal UIElement BuildFilterBar()
        {
            var bar = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            foreach (var (key, label) in new[] { ("all", "ყველა"), ("attended", "იყო"), ("noshow", "არ იყო"), ("booked", "დაჯავშნილი"), ("rescheduled", "გადაჯავშნილი") })
            {
                // The chip is highlighted when the owner's current filter equals this key.
                bool on = owner._schedFilter == key;
                var chip = new Border
                {
                    Background = on ? Ui.ACC : Ui.SURF, BorderBrush = on ? Ui.ACC : Ui.LINE2, BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8), Padding = new Thickness(11, 6, 11, 6), Margin = new Thickness(6, 0, 0, 0),
                    Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock { Text = label, FontSize = 12.5, FontWeight = FontWeights.Medium, Foreground = on ? Ui.WHITE : Ui.INK2 }
                };
                // Each chip gets its own scope object holding its key and this view.
                chip.MouseLeftButtonUp += new FilterChipScope { key = key, view = this }.OnClick;
                bar.Children.Add(chip);
            }
            return bar;
        }
    }

    // მარჯვენა სვეტი — კვირის ვიზიტები/ჯავშნები (თავიდან დღევანდელი დღე არჩეულია); ახალი ხედი ყოველ ჩატვირთვაზე
    private void RenderSlots(ContentControl host, List<SchedSlot> slots, DateTime weekMon)
    {
        // A fresh view is built on every load. todayDow comes from DayOfWeek, where Sunday is 0.
        var v = new ScheduleView
        {
            owner = this, right = host, merged = slots, todayDow = (int)DateTime.Today.DayOfWeek,
            weekMon = weekMon
        };
        // RenderFilterBar and RenderSchedLeft attach to this view, so they must run after
        // RenderSlots. Before that they draw nothing.
        _schedView = v;
        host.Content = v.BuildSlotsCard();
    }

    // სტატუს-ფილტრები (ყველა / იყო / არ იყო / დაჯავშნილი / გადაჯავშნილი)
    private void RenderFilterBar(ContentControl host)
    {
        if (_schedView == null) return;
        _schedView.filter = host;
        host.Content = _schedView.BuildFilterBar();
    }

    // მარცხენა სვეტი — კვირის სამუშაო საათები დღეების მიხედვით
    private void RenderSchedLeft(ContentControl host, List<object[]> sched, int todayDow)
    {
        if (_schedView == null) return;
        _schedView.left = host;
        _schedView.sched = sched;
        // The caller's todayDow replaces the value set when the view was created.
        _schedView.todayDow = todayDow;
        host.Content = _schedView.BuildDaysCard();
    }
}
