/*
 * A modal dialog that changes the login password. It builds its form in code, checks the entered
 * passwords locally, then sends the old and new password to ApiClient.ChangePassword. When the
 * caller passes the current password, the old-password box is left out and that value is used
 * instead. In forced mode only the save button is shown, so closing the window is the only way out
 * without a change. Enter and the save button both lead into Save, and a success sets DialogResult
 * to true.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using GalveLix;

namespace brariNia {
  /// <summary>valmeRex-ის პაროლის შეცვლა. currentPassword == null — ძველ პაროლს ფანჯარა კითხულობს;
  /// forced — შესვლისას სერვერმა მოითხოვა შეცვლა (გამოტოვება მხოლოდ დახურვით, მაშინ DialogResult = false).
  /// DialogResult = true — პაროლი შეიცვალა.</summary>
  public class ChangePasswordWindow : Window {
    readonly string? _current;
    readonly bool _forced;
    readonly PasswordBox? _old;
    readonly PasswordBox _new1 = AuthUi.Secret(), _new2 = AuthUi.Secret();
    readonly TextBlock _msg = AuthUi.Msg();
    readonly Border _save;
    /// <summary>
    /// Set while the server call is pending, so a second Enter or click during the await returns
    /// early instead of sending a duplicate request.
    /// </summary>
    bool _busy;

    public ChangePasswordWindow(string? currentPassword, bool forced) {
      _current = currentPassword;
      _forced = forced;
      Title = "valmeRex — პაროლის შეცვლა";
      Width = 430; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
      WindowStartupLocation = WindowStartupLocation.CenterOwner;
      Background = Ui.BG; FontFamily = Ui.F_SANS;

      var root = new StackPanel { Margin = new Thickness(22, 20, 22, 20) };
      root.Children.Add(new TextBlock { Text = forced ? "საჭიროა ახალი პაროლი" : "პაროლის შეცვლა", FontFamily = Ui.F_DISP, FontSize = 22, FontWeight = FontWeights.Bold, Foreground = Ui.INK, Margin = new Thickness(0, 0, 0, 4) });
      root.Children.Add(new TextBlock {
        Text = forced
          ? "თქვენი პაროლი დროებითია ან ადმინისტრატორმა მისი შეცვლა მოითხოვა. სამუშაოდ შესასვლელად დააყენეთ ახალი პაროლი — ფანჯრის დახურვა შესვლას გააუქმებს."
          : "valmeRex-ის (ამ პროგრამაში შესვლის) პაროლი. ახალი პაროლი მინიმუმ 6 სიმბოლოა.",
        FontSize = 12, Foreground = Ui.INK3, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16),
      });
      // The old-password box is created only when no current password was passed; otherwise _old
      // stays null, and both Save and the Loaded handler depend on that.
      if (currentPassword == null) {
        _old = AuthUi.Secret();
        root.Children.Add(AuthUi.Lbl("ამჟამინდელი პაროლი"));
        root.Children.Add(AuthUi.Field(_old));
        root.Children.Add(AuthUi.Gap(10));
      }
      root.Children.Add(AuthUi.Lbl("ახალი პაროლი"));
      root.Children.Add(AuthUi.Field(_new1));
      root.Children.Add(AuthUi.Gap(10));
      root.Children.Add(AuthUi.Lbl("გაიმეორეთ ახალი პაროლი"));
      root.Children.Add(AuthUi.Field(_new2));
      root.Children.Add(AuthUi.Gap(14));
      root.Children.Add(_msg);

      _save = AuthUi.Primary(forced ? "შეცვლა და გაგრძელება" : "შეცვლა", async () => await Save());
      // Forced mode gets no cancel button, only the save button on its own row.
      if (forced) root.Children.Add(_save);
      else {
        var btns = new Grid();
        btns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        btns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.6, GridUnitType.Star) });
        var cancel = AuthUi.Secondary("დახურვა", Close);
        cancel.Margin = new Thickness(0, 0, 5, 0);
        _save.Margin = new Thickness(5, 0, 0, 0);
        Grid.SetColumn(cancel, 0); btns.Children.Add(cancel);
        Grid.SetColumn(_save, 1); btns.Children.Add(_save);
        root.Children.Add(btns);
      }
      Content = root;

      // Handling PreviewKeyDown on the window catches Enter from any field, and marking it handled
      // keeps the focused control from also processing it.
      PreviewKeyDown += async (s, e) => { if (e.Key == Key.Enter) { e.Handled = true; await Save(); } };
      // Focus is queued through the dispatcher so it happens after loading finishes; it goes to
      // the old-password box when present, else to the first new-password box.
      Loaded += (s, e) => Dispatcher.BeginInvoke(new Action(() => (_old ?? _new1).Focus()), DispatcherPriority.Input);
    }

    void Say(string text) => AuthUi.Say(_msg, text, Ui.RED);

    async Task Save() {
      if (_busy) return;
      // _current is null exactly when _old was created, so one of the two always supplies the old
      // password.
      var old = _current ?? _old!.Password;
      if (old.Length == 0) { Say("ჩაწერეთ ამჟამინდელი პაროლი."); return; }
      // A non-null result from CheckNew is the message to show, and nothing is sent.
      var err = AuthUi.CheckNew(_new1.Password, _new2.Password, old);
      if (err != null) { Say(err); return; }
      // The button is only dimmed, not disabled; _busy is what actually blocks repeat calls.
      _busy = true; _save.Opacity = 0.55;
      AuthUi.Say(_msg, "ინახება…", Ui.INK3);
      var (ok, e) = await ApiClient.ChangePassword(old, _new1.Password);
      // Clearing the busy state before checking the result lets the user retry after a failure.
      _busy = false; _save.Opacity = 1;
      // An empty error text from the call falls back to a generic message.
      if (!ok) { Say(e.Length > 0 ? e : "პაროლი ვერ შეიცვალა."); return; }
      if (!_forced) MessageBox.Show(this, "პაროლი შეიცვალა. შემდეგ შესვლაზე გამოიყენეთ ახალი პაროლი.", "valmeRex", MessageBoxButton.OK, MessageBoxImage.Information);
      // Setting DialogResult closes a window opened with ShowDialog and reports success to the
      // caller.
      DialogResult = true;
    }
  }
}
