/*
 * Shows a searchable list of clinic staff, filtered to the given roles, and on a click switches
 * the session to that person through ApiClient.WorkAs. The list loads once the window is shown.
 * Until it arrives, search input is ignored, and a load failure shows a retry block that runs Load
 * again. Render rebuilds the rows from the cached _staff and the search text without a new
 * request. _busy allows one switch at a time and blocks the back button meanwhile; a successful
 * switch closes the dialog with true.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalveLix;

namespace brariNia {
  /// <summary>ადმინისტრატორი ირჩევს თანამშრომელს, ვისი სახელითაც იმუშავებს (ApiClient.WorkAs).
  /// DialogResult = true — ახალი სესია მზადაა; „უკან“ (allowBack) = false, მიმდინარე სესია რჩება.</summary>
  public class ClinicStaffPicker : Window {
    /// <summary>
    /// A role set that callers can pass as roles; staff whose role is not in the array passed in
    /// are left out.
    /// </summary>
    public static string[] DoctorRoles = { "doctor", "admin" };

    readonly string[] _roles;
    readonly StackPanel _list = new StackPanel();
    /// <summary>
    /// The status line for switch progress and errors, shown or collapsed by AuthUi.Say.
    /// </summary>
    readonly TextBlock _msg = AuthUi.Msg();
    (long uid, string name, string role)[] _staff = Array.Empty<(long, string, string)>();
    /// <summary>
    /// Current search text; an empty string shows every loaded row.
    /// </summary>
    string _q = "";
    bool _busy, _loaded;   // _loaded: the list came from the server (search before that does nothing)

    public ClinicStaffPicker(string title, string[] roles, bool allowBack) {
      // A null roles array becomes empty, which filters out every staff member and leads to the
      // empty state.
      _roles = roles ?? Array.Empty<string>();
      Title = title;
      Width = 460; Height = 580; ResizeMode = ResizeMode.CanResizeWithGrip;
      WindowStartupLocation = WindowStartupLocation.CenterScreen;
      Background = Ui.BG; FontFamily = Ui.F_SANS;

      var root = new DockPanel { Margin = new Thickness(22, 20, 22, 18) };
      var head = new StackPanel();
      head.Children.Add(new TextBlock { Text = "ვისი სახელით იმუშავებთ?", FontFamily = Ui.F_DISP, FontSize = 22, FontWeight = FontWeights.Bold, Foreground = Ui.INK, Margin = new Thickness(0, 0, 0, 4) });
      // While a switch is already active, the saved administrator name is shown instead of the
      // current user's name.
      var admin = ApiClient.SuperName.Length > 0 ? ApiClient.SuperName : Auth.FullName;
      head.Children.Add(new TextBlock { Text = "ადმინისტრატორი: " + admin + " — აირჩიეთ თანამშრომელი; პროგრამა გაიხსნება მისი სახელით.", FontSize = 12, Foreground = Ui.INK3, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14) });
      // Each change of the search text re-renders from the cached list; no request is made.
      head.Children.Add(Ui.SearchBox("ძებნა სახელით…", q => { _q = q; Render(); }, out _));
      DockPanel.SetDock(head, Dock.Top);
      root.Children.Add(head);

      var foot = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
      foot.Children.Add(_msg);
      // Ignored while a switch is running, so the dialog cannot close mid-request.
      if (allowBack) foot.Children.Add(AuthUi.Secondary("უკან", () => { if (!_busy) DialogResult = false; }));
      DockPanel.SetDock(foot, Dock.Bottom);
      root.Children.Add(foot);

      root.Children.Add(new ScrollViewer { Content = _list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
      Content = root;

      // Loading starts once the window is shown, so the loading block is visible while the request
      // runs.
      Loaded += async (s, e) => await Load();
    }

    async Task Load() {
      // Cleared first, so search typed during a retry does not overwrite the loading block.
      _loaded = false;
      _list.Children.Clear();
      _list.Children.Add(Ui.LoadingBlock("თანამშრომლების სია იტვირთება…"));
      try {
        // Keeps only the allowed roles and sorts by name. Staff throws on any server or network
        // error, which lands in the catch and shows the retry block.
        _staff = (await ApiClient.Staff()).Where(x => _roles.Contains(x.role)).OrderBy(x => x.name).ToArray();
        _loaded = true;
        Render();
      } catch (Exception ex) {
        _list.Children.Clear();
        _list.Children.Add(Ui.ErrorBlock("სია ვერ ჩაიტვირთა: " + ex.Message, async () => await Load()));
      }
    }

    void Render() {
      // Before the list arrives, a keystroke must not replace the loading or error block.
      if (!_loaded) return;
      _list.Children.Clear();
      // An empty filtered list from the server gets its own message, separate from "no search
      // match".
      if (_staff.Length == 0) { _list.Children.Add(Ui.EmptyState("ამ კლინიკაში შესაფერისი თანამშრომელი ვერ მოიძებნა.", 0xF0C0)); return; }
      // Case-insensitive substring match under the current culture; for example "ana" matches both
      // "Ana" and "Tatiana".
      var rows = _q.Length == 0 ? _staff : _staff.Where(x => x.name.Contains(_q, StringComparison.CurrentCultureIgnoreCase)).ToArray();
      if (rows.Length == 0) { _list.Children.Add(Ui.EmptyState("„" + _q + "“ — ასეთი სახელი ვერ მოიძებნა.", 0xF002)); return; }
      // Rows are rebuilt on every render, so each one gets fresh event handlers bound to its uid
      // and name.
      foreach (var (uid, name, role) in rows) _list.Children.Add(Row(uid, name, role));
    }

    Border Row(long uid, string name, string role) {
      var g = new Grid();
      g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
      g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
      g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
      var av = Ui.PhotoAvatar(0, name, 34);   // staff photos are not patient photos: initials only
      av.Margin = new Thickness(0, 0, 12, 0);
      g.Children.Add(av);
      // A blank name shows the uid instead, for example #42.
      var t = new TextBlock { Text = string.IsNullOrWhiteSpace(name) ? "#" + uid : name, FontSize = 14, FontWeight = FontWeights.Medium, Foreground = Ui.INK, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
      Grid.SetColumn(t, 1); g.Children.Add(t);
      // admin and doctor each get their own colors. Any other role gets a neutral badge: cashier
      // is translated and the rest are shown raw.
      var badge = role == "admin" ? Ui.Badge("ადმინისტრატორი", Ui.PURPSOFT, Ui.PURP)
                : role == "doctor" ? Ui.Badge("ექიმი", Ui.ACCSOFT, Ui.ACCS)
                : Ui.Badge(role == "cashier" ? "მოლარე" : role, Ui.SURF2, Ui.INK2);
      badge.Margin = new Thickness(10, 0, 0, 0);
      Grid.SetColumn(badge, 2); g.Children.Add(badge);
      var row = new Border {
        Background = Ui.SURF, BorderBrush = Ui.LINE2, BorderThickness = new Thickness(1.2), CornerRadius = new CornerRadius(9),
        Padding = new Thickness(12, 9, 12, 9), Margin = new Thickness(0, 0, 0, 7), Cursor = Cursors.Hand, Child = g,
      };
      row.MouseEnter += (s, e) => { row.BorderBrush = Ui.ACC; row.Background = Ui.ACCSOFT; };
      row.MouseLeave += (s, e) => { row.BorderBrush = Ui.LINE2; row.Background = Ui.SURF; };
      // The click passes this row's uid and name to Pick, which does nothing while another switch
      // is running.
      row.MouseLeftButtonUp += async (s, e) => await Pick(uid, name);
      return row;
    }

    async Task Pick(long uid, string name) {
      if (_busy) return;
      // _busy and the dimmed list block a second pick until WorkAs returns.
      _busy = true; _list.Opacity = 0.6;
      AuthUi.Say(_msg, "იხსნება „" + name + "“-ის სესია…", Ui.INK3);
      try {
        var r = await ApiClient.WorkAs(uid);
        // WorkAs has already set up the new session through Begin, so the dialog only closes.
        if (r.Ok) { DialogResult = true; return; }
        // Falls back to a generic message when WorkAs returns no error text; the list stays usable
        // for another pick.
        AuthUi.Say(_msg, r.Error.Length > 0 ? r.Error : "გადართვა ვერ მოხერხდა.", Ui.RED);
      } finally { _busy = false; _list.Opacity = 1; }
    }
  }
}
