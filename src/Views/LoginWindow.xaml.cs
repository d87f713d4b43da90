/*
 * Sign-in window: labels are localized when it is built, then Enter in the password box or the
 * button runs a sign-in. A successful login starts the session through App.StartSessionAsync,
 * saves the token only when Remember me is checked, opens the main window and closes this one. A
 * failure shows a message and leaves the window open.
 */
using System.Windows;
using System.Windows.Input;
using DradeTo.App.Services;

namespace DradeTo.App.Views;

public partial class LoginWindow : Window
{
    public LoginWindow()
    {
        InitializeComponent();
        TaglineText.Text = Loc.T("app_tagline");
        EmailLabel.Text = Loc.T("login_email");
        PasswordLabel.Text = Loc.T("login_password");
        RememberBox.Content = Loc.T("login_remember");
        SignInBtn.Content = Loc.T("login_signin");
        EmailBox.Focus();
    }

    private void PasswordBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) SignIn_Click(sender, e);
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        var email = EmailBox.Text.Trim();
        var password = PasswordBox.Password;
        // Both fields are required; the password isn't trimmed, so spaces count as content.
        if (email.Length == 0 || password.Length == 0) { ShowError(Loc.T("login_err_required")); return; }

        // The button stays disabled during the request so clicking it can't start a second
        // sign-in; the finally block restores it on every path, the early return included.
        SignInBtn.IsEnabled = false;
        SignInBtn.Content = Loc.T("login_signingin");
        ErrorText.Visibility = Visibility.Collapsed;
        try
        {
            var login = await Session.Api.LoginAsync(email, password);
            if (string.IsNullOrEmpty(login.Token)) { ShowError(Loc.T("login_err_unexpected")); return; }
            await App.StartSessionAsync(login.Token);
            // The token is saved only after /me has loaded, so a token that fails there is never
            // remembered.
            if (RememberBox.IsChecked == true) TokenStore.Save(login.Token);
            new MainWindow().Show();
            Close();
        }
        catch (ApiException ex)
        {
            // 0 marks an empty success body; other statuses carry the portal's own message.
            ShowError(ex.StatusCode switch
            {
                400 or 401 => Loc.T("login_err_invalid"),
                0 => Loc.T("login_err_unexpected"),
                _ => ex.Message,
            });
        }
        catch (System.Text.Json.JsonException)
        {
            ShowError(Loc.T("login_err_unexpected"));
        }
        catch (Exception ex)
        {
            // Network and other failures show the localized prefix followed by the exception's own
            // message.
            ShowError(Loc.T("login_err_connection") + ex.Message);
        }
        finally
        {
            SignInBtn.IsEnabled = true;
            SignInBtn.Content = Loc.T("login_signin");
        }
    }

    private void ShowError(string text)
    {
        ErrorText.Text = text;
        ErrorText.Visibility = Visibility.Visible;
    }
}
