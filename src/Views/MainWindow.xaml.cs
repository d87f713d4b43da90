/*
 * Hosts every page of the app in one window. A navigation button's Tag is the page key, and
 * NavigateTo builds a new page for it into PageHost and keeps the key in _current. A language
 * change relabels the buttons through SetTexts and rebuilds the current page so that it also reads
 * the new language. Signing out ends the session, opens a login window and closes this one.
 */
using System.Windows;
using System.Windows.Controls;
using DradeTo.App.Services;

namespace DradeTo.App.Views;

public partial class MainWindow : Window
{
    private string _current = "home";

    public MainWindow()
    {
        InitializeComponent();
        LangCombo.ItemsSource = LocalizationManager.Languages;
        // Array.Find gives null when no option has the current language's code, which leaves the
        // box empty.
        LangCombo.SelectedItem = Array.Find(LocalizationManager.Languages, l => l.Code == LocalizationManager.Instance.Language);
        SetTexts();
        NavigateTo("home");
    }

    /// <summary>Builds the page for the key anew, so it reads Session.Pending and the language now.</summary>
    public void NavigateTo(string key)
    {
        UserControl? page = key switch
        {
            "home" => new HomePage(),
            "fleet" => new FleetPage(),
            "routes" => new RoutesPage(),
            "events" => new EventsPage(),
            "tours" => new ToursPage(),
            "awards" => new AwardsPage(),
            "freeflight" => new FreeFlightPage(),
            "opslink" => new OpsLinkPage(),
            "logbook" => new LogbookPage(),
            "livemap" => new LiveMap(),
            "pilots" => new PilotsPage(),
            _ => null,
        };
        // An unknown key keeps both the shown page and _current as they were.
        if (page is null) return;
        _current = key;
        PageHost.Content = page;
    }

    private void SetTexts()
    {
        // Buttons tagged "opslink" and "livemap" keep fixed names; any other tag reads its text
        // from "nav_" plus the tag, so "fleet" reads "nav_fleet".
        foreach (var b in NavPanel.Children.OfType<Button>())
            b.Content = b.Tag switch
            {
                "opslink" => "OpsLink",
                "livemap" => "Live map",
                _ => Loc.T("nav_" + b.Tag),
            };
        AboutBtn.Content = Loc.T("about_title");
        SignOutBtn.Content = Loc.T("common_signout");
    }

    private void Nav_Click(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is Button { Tag: string key }) NavigateTo(key);
    }

    private void Lang_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Picking the language already in use, such as the one the constructor selects, changes
        // nothing.
        if (LangCombo.SelectedItem is not LangOption l || l.Code == LocalizationManager.Instance.Language) return;
        LocalizationManager.Instance.SetLanguage(l.Code);
        SetTexts();
        NavigateTo(_current);
    }

    private void About_Click(object sender, RoutedEventArgs e) => new AboutDialog { Owner = this }.ShowDialog();

    private void SignOut_Click(object sender, RoutedEventArgs e)
    {
        Session.SignOut();
        new LoginWindow().Show();
        Close();
    }
}
