/*
 * Runs sign-in as a series of steps inside one window: credentials, an SMS code, a clinic choice,
 * and a forced password change, plus a two-step password recovery by SMS. Each step rebuilds _body
 * through Step and sets which action Enter runs and which field gets focus. Go calls
 * ApiClient.Login with the values gathered in _u, _p, _code and _clinic, and the reply picks the
 * next step. The window closes with true only after a session has started and any owed password
 * change is done. Run allows only one action at a time, and AuthUi supplies the shared field,
 * button, link and message builders.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GalveLix;

namespace brariNia {
  /// <summary>შესვლა: მომხმარებელი + პაროლი → (SMS კოდი) → (კლინიკის არჩევა) → (პაროლის იძულებითი შეცვლა).
  /// „პაროლი დამავიწყდა“ — აღდგენა SMS კოდით. DialogResult = true, როცა სესია მზადაა.</summary>
  public class LoginWindow : Window {
    /// <summary>
    /// Public and writable, but read only in the constructor, so a change after the window is
    /// created does not show.
    /// </summary>
    public static string BrandTitle = "valmeRex — შესვლა";
    public static string BrandSubtitle = "";
    /// <summary>ექიმის აპი — სათაურთან brariNia-ს ლოგო.</summary>
    public static bool DoctorApp;

    readonly StackPanel _body = new StackPanel();
    readonly TextBlock _msg = AuthUi.Msg();
    readonly TextBox _user = AuthUi.Input();
    readonly PasswordBox _pwd = AuthUi.Secret();
    readonly Border _userField, _pwdField;   // built once: an element can have only one parent
    Func<Task>? _enter;   // Enter = the current step's main button
    UIElement? _focus;    // the current step's first field
    bool _busy;
    // what the next Login call sends; the server's answer picks the next step
    string _u = "", _p = "", _code = "";
    /// <summary>
    /// 0 means no clinic has been chosen yet, which is what the first Login sends.
    /// </summary>
    long _clinic;

    public LoginWindow() {
      Title = BrandTitle;
      Width = 430; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
      WindowStartupLocation = WindowStartupLocation.CenterScreen;
      Background = Ui.BG; FontFamily = Ui.F_SANS;
      // The two fields are wrapped once and reused every time the sign-in step is shown, so typed
      // text survives a return from other steps.
      _userField = AuthUi.Field(_user);
      _pwdField = AuthUi.Field(_pwd);

      var root = new StackPanel { Margin = new Thickness(26, 22, 26, 22) };
      var head = new DockPanel { Margin = new Thickness(0, 0, 0, 18) };
      // The logo is optional: a missing resource is swallowed, and the header then shows only
      // text.
      if (DoctorApp) {
        try {
          var logo = new BitmapImage(new Uri("pack://application:,,,/brarinia-logo.png"));
          Icon = logo;
          var img = new Image { Source = logo, Width = 44, Height = 44, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
          DockPanel.SetDock(img, Dock.Left);
          head.Children.Add(img);
        } catch { }
      }
      var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
      titles.Children.Add(new TextBlock { Text = BrandTitle, FontFamily = Ui.F_DISP, FontSize = 22, FontWeight = FontWeights.Bold, Foreground = Ui.INK, TextWrapping = TextWrapping.Wrap });
      // A blank subtitle adds no second line.
      if (!string.IsNullOrWhiteSpace(BrandSubtitle))
        titles.Children.Add(new TextBlock { Text = BrandSubtitle, FontSize = 12.5, Foreground = Ui.INK3, Margin = new Thickness(0, 3, 0, 0) });
      head.Children.Add(titles);
      root.Children.Add(head);
      root.Children.Add(_body);
      Content = root;

      PreviewKeyDown += (s, e) => {
        // PreviewKeyDown sees Enter before the focused control does. Steps without an Enter
        // action, such as the clinic list, let the key through.
        if (e.Key != Key.Enter || _enter == null) return;
        e.Handled = true;
        Run(_enter);
      };
      // The first step is shown before load, so its focus is set here; later steps focus through
      // Step.
      Loaded += (s, e) => _focus?.Focus();
      ShowSignIn();
    }

    // ───────────── steps ─────────────
    void Step(Func<Task>? enter, UIElement focus, params UIElement[] items) {
      // Clearing first detaches the shared _userField, _pwdField and _msg, so they can be added
      // again without having two parents.
      _body.Children.Clear();
      foreach (var it in items) _body.Children.Add(it);
      _enter = enter;
      _focus = focus;
      // Focus is deferred to Input priority so the new controls are in the tree first. Before the
      // window loads, the Loaded handler does this instead.
      if (IsLoaded) Dispatcher.BeginInvoke(new Action(() => focus.Focus()), DispatcherPriority.Input);
    }

    void ShowSignIn(string note = "", Brush? color = null) {
      // Returning to sign-in drops any SMS code and clinic choice, so the next Login starts from
      // the beginning.
      _code = ""; _clinic = 0;
      var forgot = AuthUi.Link("პაროლი დამავიწყდა", () => ShowRecoverStart());
      forgot.HorizontalAlignment = HorizontalAlignment.Right;
      forgot.Margin = new Thickness(0, 12, 2, 0);
      // Focus goes to the password box when a username is already filled in, for example after
      // recovery.
      Step(SignIn, _user.Text.Trim() == "" ? _user : _pwd,
        AuthUi.Lbl("მომხმარებელი"), _userField, AuthUi.Gap(10),
        AuthUi.Lbl("პაროლი"), _pwdField, AuthUi.Gap(14),
        _msg, AuthUi.Primary("შესვლა", () => Run(SignIn)), forgot);
      // Messages default to red; recovery passes its own success color.
      Say(note, color ?? Ui.RED);
    }

    void ShowOtp(ApiClient.Result r, string note) {
      var code = AuthUi.Input();
      // Limits input to six characters, the same length as the recovery code field.
      code.MaxLength = 6; code.FontSize = 18;
      // _code follows every keystroke, so Confirm and Go always read the latest value.
      code.TextChanged += (s, e) => _code = code.Text.Trim();
      var phone = r.Phone.Length > 0 ? " ნომერზე " + r.Phone : "";
      var intro = AuthUi.Note(r.Sent
        ? "ერთჯერადი კოდი გაიგზავნა SMS-ით" + phone + ". ჩაწერეთ იგი შესვლის დასადასტურებლად."
        : "ამ ანგარიშზე შესვლას SMS კოდი სჭირდება" + phone + ", მაგრამ შეტყობინება ვერ გაიგზავნა — სცადეთ ხელახლა გაგზავნა.");
      var links = AuthUi.Links(
        AuthUi.Link("კოდის ხელახლა გაგზავნა", () => Run(Resend)),
        AuthUi.Link("უკან", () => ShowSignIn()));
      // Checks locally that a code is present and only then calls the server.
      Task Confirm() {
        if (_code.Length == 0) { Say("ჩაწერეთ SMS კოდი.", Ui.RED); return Task.CompletedTask; }
        return Go();
      }
      Step(Confirm, code,
        intro, AuthUi.Lbl("SMS კოდი"), AuthUi.Field(code), AuthUi.Gap(14),
        _msg, AuthUi.Primary("დადასტურება", () => Run(Confirm)), links);
      // The note, for example the resend confirmation, is shown only when the reply says an SMS
      // was sent; otherwise the intro already explains the failure.
      Say(r.Sent ? note : "", Ui.INK3);
    }

    void ShowClinics(ApiClient.Result r) {
      var list = new StackPanel();
      foreach (var (id, name) in r.Clinics) {
        // The click handler captures cid, this row's own clinic id.
        long cid = id;
        var row = new Border {
          Background = Ui.SURF, BorderBrush = Ui.LINE2, BorderThickness = new Thickness(1.2), CornerRadius = new CornerRadius(9),
          Padding = new Thickness(14, 11, 14, 11), Margin = new Thickness(0, 0, 0, 7), Cursor = Cursors.Hand,
          Child = new TextBlock { Text = string.IsNullOrWhiteSpace(name) ? "კლინიკა #" + id : name, FontSize = 14, FontWeight = FontWeights.Medium, Foreground = Ui.INK, TextTrimming = TextTrimming.CharacterEllipsis },
        };
        row.MouseEnter += (s, e) => { row.BorderBrush = Ui.ACC; row.Background = Ui.ACCSOFT; };
        row.MouseLeave += (s, e) => { row.BorderBrush = Ui.LINE2; row.Background = Ui.SURF; };
        // Picking a clinic sends Login again with the stored credentials and code plus this clinic
        // id, marked so Go can retry on 401.
        row.MouseLeftButtonUp += (s, e) => Run(() => { _clinic = cid; return Go(afterClinic: true); });
        list.Children.Add(row);
      }
      // With no clinics only a note is shown, and the back link is the only way on.
      if (r.Clinics.Length == 0) list.Children.Add(AuthUi.Note("ამ ანგარიშს კლინიკა არ აქვს მიბმული — მიმართეთ ადმინისტრატორს."));
      var scroll = new ScrollViewer { Content = list, MaxHeight = 340, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
      // A null Enter action means a clinic can be chosen only by clicking a row.
      Step(null, scroll,
        AuthUi.Note("თქვენი ანგარიში რამდენიმე კლინიკაშია. აირჩიეთ, რომელში შედიხართ:"), scroll, AuthUi.Gap(8),
        _msg, AuthUi.Links(AuthUi.Link("უკან", () => ShowSignIn())));
      Say("", Ui.RED);
    }

    void ShowRecoverStart() {
      var user = AuthUi.Input();
      // Prefills from the sign-in username; edits here do not change _user.
      user.Text = _user.Text.Trim();
      async Task Send() {
        var u = user.Text.Trim();
        if (u.Length == 0) { Say("ჩაწერეთ მომხმარებლის სახელი.", Ui.RED); return; }
        Say("იგზავნება…", Ui.INK3);
        // Moves to the code step only when RecoverStart reports success; otherwise the user stays
        // on this step with an error.
        if (await ApiClient.RecoverStart(u)) ShowRecoverVerify(u);
        else Say("კოდი ვერ გაიგზავნა — შეამოწმეთ მომხმარებლის სახელი და ინტერნეტთან კავშირი.", Ui.RED);
      }
      Step(Send, user,
        AuthUi.Note("პაროლის აღდგენა: თქვენს ტელეფონზე SMS-ით მოვა ერთჯერადი კოდი."),
        AuthUi.Lbl("მომხმარებელი"), AuthUi.Field(user), AuthUi.Gap(14),
        _msg, AuthUi.Primary("კოდის გაგზავნა", () => Run(Send)),
        AuthUi.Links(AuthUi.Link("უკან", () => ShowSignIn())));
      Say("", Ui.RED);
    }

    void ShowRecoverVerify(string u) {
      var code = AuthUi.Input();
      code.MaxLength = 6; code.FontSize = 18;
      var p1 = AuthUi.Secret();
      var p2 = AuthUi.Secret();
      async Task Verify() {
        var c = code.Text.Trim();
        if (c.Length == 0) { Say("ჩაწერეთ SMS კოდი.", Ui.RED); return; }
        // Password rules are checked before any request. Passing null for old skips the "must
        // differ" rule, since the old password is not known here.
        var err = AuthUi.CheckNew(p1.Password, p2.Password, null);
        if (err != null) { Say(err, Ui.RED); return; }
        Say("მოწმდება…", Ui.INK3);
        // The code and the new password go to the server in one call; on failure its error text is
        // shown and the step stays.
        var r = await ApiClient.RecoverVerify(u, c, p1.Password);
        if (!r.Ok) { Say(r.Error, Ui.RED); return; }
        // The recovered username is put back into sign-in and the old password cleared, so the
        // user types the new one.
        _user.Text = u; _pwd.Clear();
        ShowSignIn("✓ პაროლი შეიცვალა — შედით ახალი პაროლით.", Ui.OK);
      }
      async Task Resend() {
        Say("იგზავნება…", Ui.INK3);
        // Resending keeps the same username and step; only the message line changes.
        Say(await ApiClient.RecoverStart(u) ? "ახალი კოდი გაიგზავნა." : "კოდი ვერ გაიგზავნა — სცადეთ მოგვიანებით.",
            Ui.INK3);
      }
      Step(Verify, code,
        AuthUi.Note("SMS კოდი გაიგზავნა მომხმარებლის „" + u + "“ ტელეფონზე. ჩაწერეთ კოდი და ახალი პაროლი (მინიმუმ 6 სიმბოლო)."),
        AuthUi.Lbl("SMS კოდი"), AuthUi.Field(code), AuthUi.Gap(10),
        AuthUi.Lbl("ახალი პაროლი"), AuthUi.Field(p1), AuthUi.Gap(10),
        AuthUi.Lbl("გაიმეორეთ ახალი პაროლი"), AuthUi.Field(p2), AuthUi.Gap(14),
        _msg, AuthUi.Primary("პაროლის შეცვლა", () => Run(Verify)),
        AuthUi.Links(AuthUi.Link("კოდის ხელახლა გაგზავნა", () => Run(Resend)), AuthUi.Link("უკან", () => ShowSignIn())));
      Say("", Ui.RED);
    }

    // ───────────── actions ─────────────
    Task SignIn() {
      // The credentials are copied into _u and _p only here; the later code and clinic steps reuse
      // them without reading the fields again.
      var u = _user.Text.Trim();
      if (u.Length == 0) { Say("ჩაწერეთ მომხმარებლის სახელი.", Ui.RED); return Task.CompletedTask; }
      if (_pwd.Password.Length == 0) { Say("ჩაწერეთ პაროლი.", Ui.RED); return Task.CompletedTask; }
      // Resetting the code and clinic makes every new sign-in go through the full chain of steps.
      _u = u; _p = _pwd.Password; _code = ""; _clinic = 0;
      return Go();
    }

    /// <summary>
    /// Sends Login again with no code. If the reply again asks for one, ShowOtp shows this note
    /// when Sent is true.
    /// </summary>
    Task Resend() { _code = ""; return Go("ახალი კოდი გაიგზავნა."); }

    /// <summary>ApiClient.Login მიმდინარე მონაცემებით; პასუხი ირჩევს შემდეგ ნაბიჯს.</summary>
    async Task Go(string otpNote = "", bool afterClinic = false) {
      Say("მოწმდება…", Ui.INK3);
      // Each call sends everything gathered so far; for example, after a clinic pick it carries
      // user, password, code and that clinic id.
      var r = await ApiClient.Login(_u, _p, _code, _clinic);
      // the SMS code was already used for the clinic question: ask the server for a fresh one
      if (afterClinic && r.Status == 401 && _code.Length > 0) { _code = ""; r = await ApiClient.Login(_u, _p, _code, _clinic); }
      // The code is cleared so a value typed in an earlier attempt is not sent again.
      if (r.OtpRequired) { _code = ""; ShowOtp(r, otpNote); return; }
      if (r.ChooseClinic) { ShowClinics(r); return; }
      if (!r.Ok) { Say(r.Error.Length > 0 ? r.Error : "შესვლა ვერ მოხერხდა.", Ui.RED); return; }
      // Login did not store the session because a change is owed. The dialog is given the current
      // password and owned by this window.
      if (r.MustChangePassword) {
        Say("", Ui.INK3);
        var ch = new ChangePasswordWindow(_p, true) { Owner = this };
        if (ch.ShowDialog() != true) {
          Auth.Logout();   // the session is not kept without the new password
          _pwd.Clear();
          ShowSignIn("შესვლისთვის საჭიროა პაროლის შეცვლა.");
          return;
        }
      }
      // Reached only after a session has started and any required password change is done.
      DialogResult = true;
    }

    /// <summary>ერთი მოქმედება ერთდროულად; ღილაკები და Enter ამ დროს არაფერს აკეთებენ.</summary>
    async void Run(Func<Task> action) {
      // Clicks and Enter presses during a running action are dropped, not queued.
      if (_busy) return;
      _busy = true; _body.Opacity = 0.7;
      // Exceptions from the action are shown in the message line instead of escaping this async
      // void method.
      try { await action(); }
      catch (Exception ex) { Say(ex.Message, Ui.RED); }
      finally { _busy = false; _body.Opacity = 1; }
    }

    void Say(string text, Brush color) => AuthUi.Say(_msg, text, color);
  }

  /// <summary>შესვლის ფანჯრების (LoginWindow, ClinicStaffPicker, ChangePasswordWindow) საერთო ნაწილები — ErxCredsWindow-ის სტილში.</summary>
  static class AuthUi {
    public static TextBlock Lbl(string t) => new TextBlock { Text = t, FontSize = 11.5, FontWeight = FontWeights.Medium, Foreground = Ui.INK3, Margin = new Thickness(2, 0, 0, 5) };
    public static Border Field(UIElement inner) => new Border { Background = Ui.SURF, BorderBrush = Ui.LINE2, BorderThickness = new Thickness(1.2), CornerRadius = new CornerRadius(9), Padding = new Thickness(11, 9, 11, 9), Child = inner };
    public static TextBox Input() => new TextBox { FontSize = 14, BorderThickness = new Thickness(0), Background = Brushes.Transparent, Foreground = Ui.INK, FontFamily = Ui.F_SANS };
    public static PasswordBox Secret() => new PasswordBox { FontSize = 14, BorderThickness = new Thickness(0), Background = Brushes.Transparent, Foreground = Ui.INK, FontFamily = Ui.F_SANS };
    public static TextBlock Gap(double h) => new TextBlock { Height = h };
    public static TextBlock Note(string t) => new TextBlock { Text = t, FontSize = 12.5, Foreground = Ui.INK2, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14) };
    public static TextBlock Msg() => new TextBlock { FontSize = 12.5, Margin = new Thickness(2, 0, 0, 10), Visibility = Visibility.Collapsed, TextWrapping = TextWrapping.Wrap };

    public static void Say(TextBlock msg, string text, Brush color) {
      msg.Text = text; msg.Foreground = color;
      // Empty text collapses the line so it takes no space in the step layout.
      msg.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>სრული სიგანის მთავარი ღილაკი.</summary>
    public static Border Primary(string text, Action click) {
      var b = Ui.PrimaryButton(text, click);
      // The outer margin is removed so the button spans the full width of the step.
      b.Margin = new Thickness(0);
      return b;
    }

    /// <summary>მეორეხარისხოვანი ღილაკი (ErxCredsWindow-ის „დახურვა“).</summary>
    public static Border Secondary(string text, Action click) {
      var b = new Border { CornerRadius = new CornerRadius(9), BorderThickness = new Thickness(1.4), BorderBrush = Ui.LINE2, Background = Ui.SURF, Padding = new Thickness(0, 10, 0, 10), Cursor = Cursors.Hand, Child = new TextBlock { Text = text, FontSize = 13, Foreground = Ui.INK2, HorizontalAlignment = HorizontalAlignment.Center } };
      // Handled stops the click from also reaching parent elements.
      b.MouseLeftButtonUp += (s, e) => { e.Handled = true; click(); };
      return b;
    }

    public static TextBlock Link(string text, Action click) {
      var t = new TextBlock { Text = text, FontSize = 12.5, Foreground = Ui.ACCS, Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center };
      t.MouseEnter += (s, e) => t.TextDecorations = TextDecorations.Underline;
      t.MouseLeave += (s, e) => t.TextDecorations = null;
      // Handled keeps the click from also reaching parent elements.
      t.MouseLeftButtonUp += (s, e) => { e.Handled = true; click(); };
      return t;
    }

    /// <summary>ბმულების რიგი ღილაკის ქვეშ: პირველი მარცხნივ, ბოლო მარჯვნივ.</summary>
    public static DockPanel Links(params TextBlock[] links) {
      // LastChildFill off keeps the last link at its own width on the right instead of stretching
      // it.
      var d = new DockPanel { Margin = new Thickness(2, 12, 2, 0), LastChildFill = false };
      for (int i = 0; i < links.Length; i++) {
        // With two or more links the last one docks right. A single link stays left, so
        // Links(back) keeps back on the left.
        DockPanel.SetDock(links[i], i == links.Length - 1 && links.Length > 1 ? Dock.Right : Dock.Left);
        d.Children.Add(links[i]);
      }
      return d;
    }

    /// <summary>ახალი პაროლის შემოწმება; null = წესრიგშია.</summary>
    public static string? CheckNew(string p1, string p2, string? old) {
      // The order of checks sets which message is shown: length, then match, then difference from
      // the old password. For example, a matching "12345" fails on length.
      if (p1.Length < 6) return "ახალი პაროლი მინიმუმ 6 სიმბოლო უნდა იყოს.";
      if (p1 != p2) return "პაროლები ერთმანეთს არ ემთხვევა.";
      if (old != null && p1 == old) return "ახალი პაროლი ძველისგან უნდა განსხვავდებოდეს.";
      return null;
    }
  }
}
