using System.Windows;
using DradeTo.App.Services;
using DradeTo.App.Views;

namespace DradeTo.App;

public partial class App : Application
{
    // Language first, then the saved token; without a valid one the login window opens.
    private async void App_Startup(object sender, StartupEventArgs e)
    {
        LocalizationManager.Instance.Init();
        var token = TokenStore.Load();
        if (!string.IsNullOrEmpty(token))
        {
            try
            {
                await StartSessionAsync(token);
                new MainWindow().Show();
                return;
            }
            catch
            {
                // expired or unreachable: the pilot signs in again
                Session.Token = null; Session.Api.SetToken(null);
            }
        }
        new LoginWindow().Show();
    }

    /// <summary>Sets the token on the session and its client and loads /me with it.</summary>
    public static async Task StartSessionAsync(string token)
    {
        Session.Token = token;
        Session.Api.SetToken(token);
        Session.Me = await Session.Api.GetMeAsync();
    }
}
