/*
 * Lets the user view and replace a user name and password that the server keeps through DocApi.
 * When the window loads, it fetches the stored user name and a has_pwd flag, fills the user field
 * and focuses whichever field still needs input. Saving starts from the button or from Enter in
 * the password box. Both paths call DocApi.ErxCredsSave and show the server's message or error
 * text in the message line. The _busy flag stops a second request from starting while one is still
 * awaited, and Updated lets the caller know that a save was accepted.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace brariNia {
  public class ErxCredsWindow : Window {
    readonly TextBox _user;
    readonly PasswordBox _pwd;
    readonly TextBlock _msg, _saveTxt;
    readonly Border _save;
    bool _busy;
    /// <summary>
    /// Set to true only when a save succeeds, and never cleared afterwards, so it stays true even
    /// if a later save in the same window fails.
    /// </summary>
    public bool Updated { get; private set; }

    public ErxCredsWindow() {
      _user = new TextBox { FontSize = 14, BorderThickness = new Thickness(0), Background = Brushes.Transparent, FontFamily = Ui.F_SANS };
      _pwd = new PasswordBox { FontSize = 14, BorderThickness = new Thickness(0), Background = Brushes.Transparent, FontFamily = Ui.F_SANS };
      _msg = new TextBlock { FontSize = 12.5, Margin = new Thickness(2, 0, 0, 8), Visibility = Visibility.Collapsed, TextWrapping = TextWrapping.Wrap };
      _saveTxt = new TextBlock { Text = "შენახვა და შემოწმება", FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center };

      Title = "brariNia — სახელმწიფო სისტემის პაროლი";
      // Width is fixed, but height follows the content, so the window grows when the collapsed
      // message line becomes visible.
      Width = 470; SizeToContent = SizeToContent.Height; WindowStartupLocation = WindowStartupLocation.CenterOwner;
      Background = Ui.BG;

      var root = new StackPanel { Margin = new Thickness(22, 20, 22, 20) };
      root.Children.Add(new TextBlock { Text = "სახელმწიფო სისტემის პაროლი", FontFamily = Ui.F_DISP, FontSize = 22, FontWeight = FontWeights.Bold, Foreground = Ui.INK, Margin = new Thickness(0, 0, 0, 4) });
      root.Children.Add(new TextBlock { Text = "eprescription.moh.gov.ge — თქვენი პირადი წვდომა. როცა პორტალზე პაროლს შეცვლით, აქაც განაახლეთ, თორემ e-რეცეპტი აღარ გაიგზავნება.", FontSize = 12, Foreground = Ui.INK3, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16) });
      root.Children.Add(Lbl("მომხმარებელი (პირადი ნომერი)"));
      root.Children.Add(Field(_user));
      root.Children.Add(new TextBlock { Height = 10 });
      root.Children.Add(Lbl("ახალი პაროლი"));
      root.Children.Add(Field(_pwd));
      root.Children.Add(new TextBlock { Height = 14 });
      root.Children.Add(_msg);

      var btns = new Grid();
      btns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
      // The 1 : 1.6 star split gives the save button about 62% of the row and the close button
      // about 38%.
      btns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.6, GridUnitType.Star) });
      var cancel = new Border { CornerRadius = new CornerRadius(9), BorderThickness = new Thickness(1.4), BorderBrush = Ui.LINE2, Background = Ui.SURF, Padding = new Thickness(0, 11, 0, 11), Margin = new Thickness(0, 0, 5, 0), Cursor = Cursors.Hand, Child = new TextBlock { Text = "დახურვა", FontSize = 13, Foreground = Ui.INK2, HorizontalAlignment = HorizontalAlignment.Center } };
      cancel.MouseLeftButtonUp += (s, e) => Close();
      Grid.SetColumn(cancel, 0); btns.Children.Add(cancel);
      _save = new Border { CornerRadius = new CornerRadius(9), Background = Ui.ACC, Padding = new Thickness(0, 11, 0, 11), Margin = new Thickness(5, 0, 0, 0), Cursor = Cursors.Hand, Child = _saveTxt };
      _save.MouseLeftButtonUp += async (s, e) => await Save();
      Grid.SetColumn(_save, 1); btns.Children.Add(_save);
      root.Children.Add(btns);
      Content = root;

      // Load runs on Loaded rather than in the constructor, so its Focus calls act on a window
      // that is already shown.
      Loaded += async (s, e) => await Load();
      _pwd.KeyDown += async (s, e) => { if (e.Key == Key.Enter) await Save(); };
    }

    static TextBlock Lbl(string t) => new TextBlock { Text = t, FontSize = 11.5, FontWeight = FontWeights.Medium, Foreground = Ui.INK3, Margin = new Thickness(2, 0, 0, 5) };
    static Border Field(UIElement inner) => new Border { Background = Ui.SURF, BorderBrush = Ui.LINE2, BorderThickness = new Thickness(1.2), CornerRadius = new CornerRadius(9), Padding = new Thickness(11, 9, 11, 9), Child = inner };

    /// <summary>
    /// Load and Save both use this single message line, so each call replaces the previous text and
    /// colour.
    /// </summary>
    void Say(string text, Brush color) { _msg.Text = text; _msg.Foreground = color; _msg.Visibility = Visibility.Visible; }

    async Task Load() {
      try {
        var (sc, j) = await DocApi.ErxCredsGet();
        // Fields are filled only for status 200 with a parsed body; any other status, or an
        // exception swallowed by the empty catch, leaves the form blank.
        if (sc == 200 && j != null) {
          _user.Text = DocApi.JS(j.Value, "eprx_user");
          // has_pwd is compared as lower-cased text, so "True" and "true" both count.
          if (DocApi.JS(j.Value, "has_pwd").ToLowerInvariant() == "true")
            Say("პაროლი შენახულია — ჩაწერეთ ახალი მხოლოდ მაშინ, თუ პორტალზე შეცვალეთ.", Ui.INK3);
        }
      } catch { }
      if ((_user.Text ?? "").Trim() == "") _user.Focus(); else _pwd.Focus();
    }

    async Task Save() {
      if (_busy) return;
      var user = (_user.Text ?? "").Trim();
      var pwd = _pwd.Password ?? "";
      // A blank or whitespace-only password stops here before any request, but the user name is
      // sent even when empty.
      if (pwd.Trim() == "") { Say("ჩაწერეთ ახალი პაროლი.", Ui.RED); return; }
      // The button is dimmed and relabelled while the request is awaited.
      _busy = true; _save.Opacity = 0.55; _saveTxt.Text = "მოწმდება…";
      var (sc, j) = await DocApi.ErxCredsSave(user, pwd);
      _busy = false; _save.Opacity = 1; _saveTxt.Text = "შენახვა და შემოწმება";
      // Status 0 is reported as a connection failure; a non-zero status without a parsed body
      // shows just the code.
      if (sc == 0) { Say("სამინისტროს ვერ დაუკავშირდა — პაროლი არ შენახულა.", Ui.RED); return; }
      if (j == null) { Say("შეცდომა " + sc, Ui.RED); return; }
      var msg = DocApi.JS(j.Value, "message");
      // A non-empty message field takes precedence, and the error field is the fallback.
      if (msg == "") msg = DocApi.JS(j.Value, "error");
      if (DocApi.JS(j.Value, "ok").ToLowerInvariant() == "true") {
        Updated = true;
        Say("✓ " + (msg == "" ? "პაროლი განახლდა" : msg), Ui.OK);
        // The password is cleared only after success, so a rejected entry stays in the box for
        // correction.
        _pwd.Clear();
      } else Say("✗ " + (msg == "" ? "სამინისტრომ უარყო — პაროლი არ შენახულა" : msg), Ui.RED);
    }
  }
}
