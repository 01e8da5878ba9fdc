/*
 * Builds the schedule screen's two cards: a seven-row weekday list and a list of the week's visits
 * and bookings. It also defines small holder objects whose methods serve as event handlers for
 * filter chips, the task list and visit details. ScheduleView reads shared state kept on the owner
 * window: _schedSelDow (a negative value means the whole week), _schedWeekOffset and _schedFilter.
 * Clicks change that state and then call Redraw, which rebuilds the cards instead of editing
 * controls in place. TaskListScope fetches tasks through DocApi and redraws its own panel.
 * VisitDetailsScope passes its captured record, patient and visit ids on to the owner's methods.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using GalveLix;
using Controls = System.Windows.Controls;

namespace brariNia
{
    public partial class DocMainWindow : Window
    {
        private sealed partial class ScheduleView
        {
            /// <summary>
            /// Makes one row per weekday index 0 to 6. Each row shows the day name, the working
            /// hours from the sched rows, and status counts taken from the merged slots that fall
            /// on that day's date.
            /// </summary>
            internal UIElement BuildDaysCard()
            {
                var panel = new StackPanel();
                panel.Children.Add(new TextBlock
                {
                    Text = "კვირის დღეები", FontSize = 14.5, FontWeight = FontWeights.SemiBold,
                    Foreground = Ui.INK, Margin = new Thickness(2, 0, 0, 10)
                });
                for (int d = 0; d < 7; d++)
                {
                    // The for-loop variable is shared across iterations, so it is copied here.
                    // Without the copy, the hover and click lambdas below would all see the final
                    // value 7.
                    int wdc = d;
                    // Takes sched rows whose column 0 equals this day index and formats each one
                    // as "start–end". It adds a minutes suffix only when column 3 is positive. A
                    // row whose two times both format to empty and that has no suffix yields
                    // exactly "–" and is dropped. The same row with a suffix (for example 15) is
                    // kept.
                    List<string> hours = sched
                        .Where(r => (int)Ui.ToL(r[0]) == wdc)
                        .Select(r => Hm(Db.S(r[1])) + "–" + Hm(Db.S(r[2]))
                            + (Ui.ToL(r[3]) > 0 ? "  ·  " + Ui.ToL(r[3]) + "წთ" : ""))
                        .Where(txt => txt != "–")
                        .ToList();
                    // Today is highlighted only while the current week is shown (offset 0). In
                    // other weeks only the selected day is emphasised.
                    bool isToday = wdc == todayDow && owner._schedWeekOffset == 0;
                    bool isSel = wdc == owner._schedSelDow;
                    List<SchedSlot> daySlots = merged.Where(m => m.Date == DateOfDow(wdc)).ToList();
                    // The counts do not overlap for display. An attended slot never counts as a
                    // no-show, and booked counts only slots that are not attended, no-show or
                    // rescheduled. For example, a slot that is both Booked and Attended counts
                    // once, as attended.
                    int attended = daySlots.Count(m => m.Attended);
                    int noShow = daySlots.Count(m => m.NoShow && !m.Attended);
                    int rescheduled = daySlots.Count(m => m.Rescheduled);
                    int booked = daySlots.Count(m => m.Booked && !m.Attended && !m.NoShow && !m.Rescheduled);

                    var grid = new Grid { Margin = new Thickness(12, 9, 12, 9) };
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                    var dayTb = new TextBlock
                    {
                        Text = DOW[wdc], FontSize = 13.5,
                        FontWeight = isToday || isSel ? FontWeights.Bold : FontWeights.Medium,
                        Foreground = isSel || isToday ? Ui.ACCS : Ui.INK2,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    Grid.SetColumn(dayTb, 0);
                    grid.Children.Add(dayTb);

                    // A day with no hour entries is shown as a rest day, and no hour badges are
                    // drawn.
                    if (hours.Count == 0)
                    {
                        var restTb = new TextBlock
                        {
                            Text = "დასვენება", FontSize = 12.5, Foreground = Ui.INK3,
                            VerticalAlignment = VerticalAlignment.Center
                        };
                        Grid.SetColumn(restTb, 1);
                        grid.Children.Add(restTb);
                    }
                    else
                    {
                        var hoursSp = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                        foreach (string h in hours)
                        {
                            Border hb = Ui.Badge(h, isSel ? Ui.ACCSOFT : Ui.SURF2, isSel ? Ui.ACCS : Ui.INK2);
                            hb.Margin = new Thickness(0, 0, 6, 0);
                            hoursSp.Children.Add(hb);
                        }
                        Grid.SetColumn(hoursSp, 1);
                        grid.Children.Add(hoursSp);
                    }

                    var cntSp = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                    // Zero counts add no badge, so the third column holds only the statuses that
                    // actually occur.
                    void AddCount(int n, Brush bg, Brush fg, string tip)
                    {
                        if (n <= 0) return;
                        Border cb = Ui.Badge(n.ToString(), bg, fg);
                        cb.Margin = new Thickness(0, 0, 4, 0);
                        cb.VerticalAlignment = VerticalAlignment.Center;
                        cb.ToolTip = tip;
                        cntSp.Children.Add(cb);
                    }
                    AddCount(attended, Ui.OKSOFT, Ui.OK, "იყო ვიზიტზე");
                    AddCount(noShow, Ui.REDSOFT, Ui.RED, "არ იყო ვიზიტზე");
                    AddCount(rescheduled, Ui.PURPSOFT, Ui.PURP, "გადაჯავშნილი");
                    // The booked count appears only when no attended, no-show or rescheduled badge
                    // was added. A day with 2 attended and 3 pure bookings shows just the green 2.
                    if (cntSp.Children.Count == 0)
                        AddCount(booked, isSel ? Ui.ACC : Ui.ACCSOFT, isSel ? Ui.WHITE : Ui.ACCS, "დაჯავშნილი");
                    // The count panel is added to the grid only when it has at least one badge.
                    if (cntSp.Children.Count > 0)
                    {
                        Grid.SetColumn(cntSp, 2);
                        grid.Children.Add(cntSp);
                    }

                    // The selected row gets a full accent border. Other rows get only a bottom
                    // separator, and the last day (index 6) gets none, so the card ends without a
                    // trailing line.
                    var row = new Border
                    {
                        Child = grid,
                        Background = isSel ? Ui.ACCSOFT : Brushes.Transparent,
                        CornerRadius = new CornerRadius(8),
                        BorderBrush = isSel ? Ui.ACCBORDER : Ui.LINE,
                        BorderThickness = isSel ? new Thickness(1) : new Thickness(0, 0, 0, wdc < 6 ? 1 : 0),
                        Cursor = Cursors.Hand,
                        Margin = new Thickness(0, 0, 0, 2)
                    };
                    // The check reads owner._schedSelDow when the event fires, not the captured
                    // isSel. It skips the selected row, so hovering never replaces its accent
                    // background.
                    row.MouseEnter += (sender, args) =>
                    {
                        if (wdc != owner._schedSelDow) row.Background = Ui.SURF2;
                    };
                    row.MouseLeave += (sender, args) =>
                    {
                        if (wdc != owner._schedSelDow) row.Background = Brushes.Transparent;
                    };
                    // Selecting a day only stores the index and redraws. The selection lives on
                    // the owner because Redraw builds new rows.
                    row.MouseLeftButtonUp += (sender, args) =>
                    {
                        owner._schedSelDow = wdc;
                        Redraw();
                    };
                    panel.Children.Add(row);
                }
                Border card = Ui.Card(panel, new Thickness(10, 14, 10, 10));
                card.VerticalAlignment = VerticalAlignment.Top;
                return card;
            }

            /// <summary>
            /// Lists the slots for the selected day, or for the whole week when no day is selected,
            /// after applying the status filter. Each row shows time, avatar, name and status
            /// badges, and opens the patient card when it has a patient id.
            /// </summary>
            internal UIElement BuildSlotsCard()
            {
                var panel = new StackPanel();
                var head = new Grid { Margin = new Thickness(2, 0, 2, 10) };
                head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // With a day selected, the title date is weekMon plus (index+6)%7 days. Index 1
                // gives weekMon itself, index 6 gives +5, and index 0 gives +6. Without a
                // selection, the wording depends on whether the current week is shown.
                string title = owner._schedSelDow >= 0
                    ? DOW[owner._schedSelDow] + " · " + weekMon.AddDays((owner._schedSelDow + 6) % 7).ToString("dd/MM")
                    : owner._schedWeekOffset == 0 ? "ამ კვირის ვიზიტები და ჯავშნები" : "კვირის ვიზიტები და ჯავშნები";
                var titleTb = new TextBlock
                {
                    Text = title, FontSize = 14.5, FontWeight = FontWeights.SemiBold,
                    Foreground = Ui.INK, VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(titleTb, 0);
                head.Children.Add(titleTb);

                // The whole-week button is filled with the accent colour exactly when no day is
                // selected.
                bool wholeWeek = owner._schedSelDow < 0;
                var wholeBtn = new Border
                {
                    Background = wholeWeek ? Ui.ACC : Ui.SURF,
                    BorderBrush = wholeWeek ? Ui.ACC : Ui.LINE2,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(11, 6, 11, 6),
                    Cursor = Cursors.Hand,
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = "მთელი კვირა", FontSize = 12.5, FontWeight = FontWeights.Medium,
                        Foreground = wholeWeek ? Ui.WHITE : Ui.INK2
                    }
                };
                wholeBtn.MouseLeftButtonUp += OnWholeWeekClick;
                Grid.SetColumn(wholeBtn, 1);
                head.Children.Add(wholeBtn);
                panel.Children.Add(head);

                // The day is restricted first (only when a day is selected), then the status
                // filter is applied through MatchesFilter.
                List<SchedSlot> shown = (owner._schedSelDow < 0 ? merged : merged.Where(IsOnSelectedDay).ToList())
                    .Where(MatchesFilter)
                    .ToList();
                // The empty message gives priority to the filter: any filter key other than "all"
                // gets the filter message, even if a day is selected.
                if (shown.Count == 0)
                {
                    panel.Children.Add(new TextBlock
                    {
                        Text = owner._schedFilter != "all" ? "ამ ფილტრით ჩანაწერი არ არის."
                            : owner._schedSelDow < 0 ? "ამ კვირაში ვიზიტი/ჯავშანი არ არის." : "ამ დღეს ვიზიტი/ჯავშანი არ არის.",
                        Foreground = Ui.INK3, FontSize = 13, Margin = new Thickness(2, 6, 0, 6)
                    });
                }

                // Date headers appear only in whole-week mode. One is inserted whenever a slot's
                // date differs from the previous slot's, so slots sharing a date must be adjacent
                // to share one header.
                string lastDate = "";
                foreach (SchedSlot slot in shown)
                {
                    string date = slot.Date;
                    string time = slot.Time;
                    string nm = slot.Name;
                    long puid = slot.Puid;

                    if (owner._schedSelDow < 0 && date != lastDate)
                    {
                        lastDate = date;
                        // Today's and tomorrow's dates are formatted as yyyy-MM-dd for comparison.
                        // A slot date in any other format never matches and falls through to
                        // FmtDate.
                        string label = date == DateTime.Today.ToString("yyyy-MM-dd") ? "დღეს"
                            : date == DateTime.Today.AddDays(1).ToString("yyyy-MM-dd") ? "ხვალ"
                            : FmtDate(date);
                        panel.Children.Add(new TextBlock
                        {
                            Text = label, FontSize = 12, FontWeight = FontWeights.SemiBold,
                            Foreground = Ui.ACCS, Margin = new Thickness(2, 10, 0, 6)
                        });
                    }

                    var grid = new Grid { Margin = new Thickness(10, 8, 10, 8) };
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                    var timeTb = new TextBlock
                    {
                        Text = time, FontSize = 13.5, FontWeight = FontWeights.Bold,
                        Foreground = Ui.ACCS, VerticalAlignment = VerticalAlignment.Center
                    };
                    Grid.SetColumn(timeTb, 0);
                    grid.Children.Add(timeTb);

                    Border avatar = Ui.PhotoAvatar(puid, nm, 30);
                    avatar.Margin = new Thickness(0, 0, 9, 0);
                    avatar.VerticalAlignment = VerticalAlignment.Center;
                    Grid.SetColumn(avatar, 1);
                    grid.Children.Add(avatar);

                    // An empty name shows as a dash in the muted colour. The text is trimmed with
                    // an ellipsis so long names do not push the badges out.
                    var nameTb = new TextBlock
                    {
                        Text = nm == "" ? "—" : nm, FontSize = 13,
                        Foreground = nm == "" ? Ui.INK3 : Ui.INK,
                        VerticalAlignment = VerticalAlignment.Center,
                        TextTrimming = TextTrimming.CharacterEllipsis
                    };
                    Grid.SetColumn(nameTb, 2);
                    grid.Children.Add(nameTb);

                    var badges = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Right
                    };
                    // Badges after the first get a 6-unit left gap. The source chip added below
                    // counts as a child too, so the first status badge after it is spaced.
                    void AddBadge(string txt, Brush bg, Brush fg)
                    {
                        Border sb = Ui.Badge(txt, bg, fg);
                        sb.Margin = new Thickness(badges.Children.Count > 0 ? 6 : 0, 0, 0, 0);
                        sb.VerticalAlignment = VerticalAlignment.Center;
                        badges.Children.Add(sb);
                    }
                    // The source chip comes first, and only when SourceChip returns one for this
                    // slot's Source.
                    var chip = Ui.SourceChip(slot.Source);
                    if (chip != null)
                    {
                        chip.Margin = new Thickness(0, 0, 0, 0);
                        chip.VerticalAlignment = VerticalAlignment.Center;
                        badges.Children.Add(chip);
                    }
                    // Booked and Attended can both appear on one row. No-show is shown only for a
                    // slot that was not attended. If nothing applies, a dash placeholder keeps the
                    // column from being empty.
                    if (slot.Booked)
                        AddBadge("დაჯავშნილი", Ui.ACCSOFT, Ui.ACCS);
                    if (slot.Attended)
                        AddBadge("იყო ვიზიტზე", Ui.OKSOFT, Ui.OK);
                    else if (slot.NoShow)
                        AddBadge("არ იყო", Ui.REDSOFT, Ui.RED);
                    if (slot.Rescheduled)
                        AddBadge("გადაჯავშნილი", Ui.PURPSOFT, Ui.PURP);
                    if (badges.Children.Count == 0)
                        AddBadge("—", Ui.SURF2, Ui.INK3);
                    Grid.SetColumn(badges, 3);
                    grid.Children.Add(badges);

                    var bd = new Border
                    {
                        Child = grid,
                        BorderBrush = Ui.LINE,
                        BorderThickness = new Thickness(0, 0, 0, 1),
                        Background = Brushes.Transparent,
                        Cursor = Cursors.Hand
                    };
                    bd.MouseEnter += (sender, args) => bd.Background = Ui.ACCSOFT;
                    bd.MouseLeave += (sender, args) => bd.Background = Brushes.Transparent;
                    // Only rows with a positive patient id get a click handler. Others still
                    // highlight on hover but do nothing when clicked.
                    if (puid > 0)
                        bd.MouseLeftButtonUp += (sender, args) => owner.OpenPatientCard(puid, nm);
                    panel.Children.Add(bd);
                }
                Border card = Ui.Card(panel, new Thickness(10, 14, 10, 10));
                card.VerticalAlignment = VerticalAlignment.Top;
                return card;
            }

            /// <summary>
            /// Clearing the day index (-1) switches both cards to whole-week mode on the next
            /// Redraw.
            /// </summary>
            internal void OnWholeWeekClick(object s, MouseButtonEventArgs e)
            {
                owner._schedSelDow = -1;
                Redraw();
            }

            /// <summary>
            /// Known keys select one status. Any other key, including "all", lets every slot
            /// through. Unlike the day-row booked count, a rescheduled booking still matches
            /// "booked" here.
            /// </summary>
            internal bool MatchesFilter(SchedSlot m)
            {
                switch (owner._schedFilter)
                {
                    case "attended": return m.Attended;
                    case "noshow": return m.NoShow && !m.Attended;
                    case "rescheduled": return m.Rescheduled;
                    case "booked": return m.Booked && !m.Attended && !m.NoShow;
                    default: return true;
                }
            }

            /// <summary>
            /// Compares the slot date string with the date computed for the currently selected day
            /// index.
            /// </summary>
            internal bool IsOnSelectedDay(SchedSlot m)
            {
                return m.Date == DateOfDow(owner._schedSelDow);
            }
        }

        /// <summary>
        /// One instance is made per filter chip and holds that chip's key. A click stores the key
        /// on the owner and rebuilds the view.
        /// </summary>
        private sealed class FilterChipScope
        {
            public string key;
            public ScheduleView view;

            internal void OnClick(object s, MouseButtonEventArgs e)
            {
                view.owner._schedFilter = key;
                view.Redraw();
            }
        }

        /// <summary>
        /// Holds the target panel, the owner and the host window, so Load can be reused as the
        /// refresh callback.
        /// </summary>
        private sealed class TaskListScope
        {
            public StackPanel list;
            public DocMainWindow owner;
            public Window w;

            /// <summary>
            /// Shows a loading block, awaits the request, then replaces the panel contents. A
            /// status of 0 gets the connection message, and other non-200 codes show the number.
            /// The retry action starts Load again without awaiting it.
            /// </summary>
            internal async Task Load()
            {
                list.Children.Clear();
                list.Children.Add(Ui.LoadingBlock("იტვირთება…"));
                var (status, data) = await DocApi.Form100Mine();
                list.Children.Clear();
                if (status != 200)
                {
                    list.Children.Add(Ui.ErrorBlock(
                        status == 0 ? "სერვერთან კავშირი ვერ დამყარდა." : "დავალებები ვერ ჩაიტვირთა (" + status + ").",
                        () => { _ = Load(); }));
                    return;
                }
                var tasks = new List<JsonElement>();
                // A non-array payload is treated as no tasks. Each element is cloned so it stays
                // usable independently of the parsed document it came from.
                if (data is JsonElement arr && arr.ValueKind == JsonValueKind.Array)
                    foreach (JsonElement t in arr.EnumerateArray())
                        tasks.Add(t.Clone());
                if (tasks.Count == 0)
                {
                    list.Children.Add(Ui.EmptyState("დავალება არ არის.", 61788, 0));
                    return;
                }
                list.Children.Add(new TextBlock
                {
                    Text = tasks.Count + " დავალება", FontSize = 12,
                    Foreground = Ui.INK3, Margin = new Thickness(2, 0, 0, 10)
                });
                // Load is passed to each row so that a task action can refresh the whole list.
                foreach (JsonElement t in tasks)
                    list.Children.Add(owner.MdTaskRow(t, w, Load));
            }

            /// <summary>
            /// Starts Load without awaiting it, for callers that need a synchronous method.
            /// </summary>
            internal void Reload()
            {
                _ = Load();
            }
        }

        /// <summary>
        /// Captures the record, patient and visit ids of one visit-details view so that its buttons
        /// can call owner methods with them.
        /// </summary>
        private sealed class VisitDetailsScope
        {
            public DocMainWindow owner;
            public WrapPanel chips;
            public long recId;
            public long patientUid;
            public string pName;
            public long visitId;

            internal void GoToMyDay()
            {
                owner.Navigate("myday");
            }

            internal void ShowHelp()
            {
                owner.ShowDocHelp("ვიზიტის დეტალები", new[]
                {
                    "ეს არის დასრულებული ვიზიტის დეტალები — არქივიდან (დიაგნოზები, დანიშნულებები, დოკუმენტები).",
                    "ქვემოთ „ექიმის ჩანაწერი“ რედაქტირებადია — ამ ვიზიტზე ჩანაწერი შეგიძლია შექმნა ან განაახლო.",
                    "„სრული ბარათის“ გახსნით პაციენტის მთელ ისტორიას ნახავ."
                });
            }

            /// <summary>
            /// Skips null, empty or dash values, so missing fields produce no chip rather than a
            /// blank badge.
            /// </summary>
            internal void AddChip(string t, Brush soft, Brush fg)
            {
                if (string.IsNullOrEmpty(t) || t == "—") return;
                Border chip = Ui.Badge(t, soft, fg);
                chip.Margin = new Thickness(0, 0, 5, 4);
                chips.Children.Add(chip);
            }

            internal void OpenForm()
            {
                owner.OpenVisitForm(recId, patientUid, pName, 0, visitId);
            }

            internal void ShowHistory()
            {
                owner.VfShowHistory(recId, patientUid, pName);
            }

            internal void PrintRecord()
            {
                owner.VfPrintRecord(recId, patientUid, pName);
            }

            /// <summary>
            /// The signed-record id is stored before OpenVisitForm is called, so it is already set
            /// when the form opens. Otherwise this would be the same call as OpenForm.
            /// </summary>
            internal void EditSigned()
            {
                owner._vfEditSignedId = recId;
                owner.OpenVisitForm(recId, patientUid, pName, 0, visitId);
            }

            internal void OpenCard()
            {
                owner.OpenPatientCard(patientUid, pName);
            }

            /// <summary>
            /// Makes the same call as OpenCard, giving two entry points to one patient card.
            /// </summary>
            internal void OpenFullCard()
            {
                owner.OpenPatientCard(patientUid, pName);
            }
        }

        private sealed partial class VisitFieldsScope
        {
            public string code;
            public List<(string, string)> fields;
            public VisitDetailsScope scope;
        }
    }
}
