/*
 * Builds the home dashboard: a welcome line, news with admin posting and deletion, network totals,
 * a sortable top pilot table and a list of online pilots. Loaded fetches news, then stats, then
 * online pilots in turn, and starts a 30 second timer that refreshes only the online list until
 * Unloaded stops it. Load failures are swallowed, so a section keeps what it last showed. Clicking
 * a pilot stores its number or id in Session before moving to the pilots page.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DradeTo.App.Models;
using DradeTo.App.Services;

namespace DradeTo.App.Views;

public partial class HomePage : UserControl
{
    /// <summary>
    /// Read once, when the page is built, from Session.CanReview.
    /// </summary>
    public bool IsAdminUser { get; } = Session.CanReview;

    private List<TopPilotDto> _top = new();
    /// <summary>
    /// Key and direction of the top pilot sort. Sort_Click changes them and ApplySort reads them.
    /// </summary>
    private string _sortKey = "hours";
    private bool _sortDesc = true;
    private readonly System.Windows.Threading.DispatcherTimer _onlineTimer =
        new() { Interval = TimeSpan.FromSeconds(30) };

    public HomePage()
    {
        InitializeComponent();
        var me = Session.Me;
        if (me != null) Welcome.Text = string.Format(Loc.T("home_welcome"), me.User?.Name);
        if (Session.CanReview) NewsAddBtn.Visibility = Visibility.Visible;

        _onlineTimer.Tick += async (_, _) => await LoadOnlineAsync();
        Loaded += async (_, _) =>
        {
            await LoadNewsAsync();
            await LoadStatsAsync();
            await LoadOnlineAsync();
            // Loaded can fire again after Unloaded, and the timer is restarted each time.
            _onlineTimer.Start();
        };
        Unloaded += (_, _) => _onlineTimer.Stop();
    }

    // ── Network & news ────────────────────────────
    private async Task LoadNewsAsync()
    {
        try
        {
            var news = await Session.Api.GetNewsAsync();
            NewsList.ItemsSource = news;
            NewsEmpty.Visibility = news.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Admins always see the card (to post news / open compose), even empty.
            NewsCard.Visibility = news.Count > 0 || Session.CanReview ? Visibility.Visible : Visibility.Collapsed;
        }
        catch { }
    }

    // ── Compose / delete ──────────────────────────
    private void NewsAdd_Click(object sender, RoutedEventArgs e)
    {
        // Toggles the compose form open or shut and clears any earlier error.
        NewsForm.Visibility = NewsForm.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        NewsErr.Text = "";
    }
    private async void NewsPost_Click(object sender, RoutedEventArgs e)
    {
        var title = NewsTitleBox.Text.Trim();
        if (title.Length == 0) { NewsErr.Text = Loc.T("news_err_title"); return; }
        try
        {
            // The inputs are cleared only after the post succeeds. On failure they are kept and
            // the error is shown.
            await Session.Api.CreateNewsAsync(title, NewsBodyBox.Text.Trim());
            NewsTitleBox.Text = ""; NewsBodyBox.Text = ""; NewsErr.Text = "";
            NewsForm.Visibility = Visibility.Collapsed;
            await LoadNewsAsync();
        }
        catch (Exception ex) { NewsErr.Text = ex.Message; }
    }
    private async void NewsDelete_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button b || b.Tag is not string id || string.IsNullOrEmpty(id)) return;
        // A bulletin is gone for everyone — confirm before destroying it.
        string? t = (NewsList.ItemsSource as IEnumerable<NewsDto>)?.FirstOrDefault(n => n.Id == id)?.Title
                    ?? id;
        if (!ConfirmDialog.AskDelete(Window.GetWindow(this), t)) return;
        try { await Session.Api.DeleteNewsAsync(id); await LoadNewsAsync(); } catch { }
    }

    private async Task LoadOnlineAsync()
    {
        try
        {
            var net = await Session.Api.GetNetworkAsync();
            OnlineList.ItemsSource = net.Pilots;
            OnlineCount.Text = net.Pilots.Count.ToString();
            OnlineEmpty.Visibility = net.Pilots.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch { }
    }

    private void OnlinePilot_Click(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is string no && !string.IsNullOrEmpty(no))
        {
            // The online list passes a pilot number, and the top pilot table below passes an id
            // through a separate Session field.
            Session.PendingPilotNo = no;
            (Window.GetWindow(this) as MainWindow)?.NavigateTo("pilots");
        }
    }

    private async Task LoadStatsAsync()
    {
        try
        {
            var s = await Session.Api.GetStatsAsync();
            TFlights.Text = s.Totals.Flights.ToString();
            // Integer division, so 150 minutes shows as "2h".
            THours.Text = (s.Totals.Minutes / 60) + "h";
            TPilots.Text = s.Totals.Pilots.ToString();
            TAircraft.Text = s.Totals.Aircraft.ToString();
            TRoutes.Text = s.Totals.Routes.ToString();
            TBadges.Text = s.Totals.Badges.ToString();

            _top = s.TopPilots;
            ApplySort();
        }
        catch { }
    }

    private void TopPilot_Click(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is string id && !string.IsNullOrEmpty(id))
        {
            Session.PendingPilotId = id;
            (Window.GetWindow(this) as MainWindow)?.NavigateTo("pilots");
        }
    }

    private void Sort_Click(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not string key) return;
        // Clicking the active column flips its direction. A new column starts descending, except
        // name, which starts ascending.
        if (_sortKey == key) _sortDesc = !_sortDesc;
        else { _sortKey = key; _sortDesc = key != "name"; }
        ApplySort();
    }

    private void ApplySort()
    {
        // Any unknown key sorts by minutes. UpdateArrows uses the same fallback, so the hours
        // arrow marks it.
        IOrderedEnumerable<TopPilotDto> seq = _sortKey switch
        {
            "name" => _top.OrderBy(p => p.Name),
            "flights" => _top.OrderBy(p => p.Flights),
            "badges" => _top.OrderBy(p => p.Badges),
            _ => _top.OrderBy(p => p.Minutes),
        };
        var list = seq.ToList();
        // Descending order is the ascending result reversed. Example: minutes 600, 300 and 900
        // become 900, 600, 300.
        if (_sortDesc) list.Reverse();
        var r = 1;
        // Rank is rewritten on the shared DTOs and follows the current sort, so under a name sort
        // it is an alphabetical position.
        foreach (var p in list) p.Rank = r++;
        // Cleared first so that the rows are rebuilt and pick up the new Rank values.
        PilotsList.ItemsSource = null;
        PilotsList.ItemsSource = list;
        UpdateArrows();
    }

    private void UpdateArrows()
    {
        // All arrows are hidden first, so only the active column shows one.
        ArrName.Visibility = ArrFlights.Visibility = ArrHours.Visibility = ArrBadges.Visibility = Visibility.Collapsed;
        var a = _sortKey switch { "name" => ArrName, "flights" => ArrFlights, "badges" => ArrBadges, _ => ArrHours };
        a.Text = _sortDesc ? "▼" : "▲";
        a.Visibility = Visibility.Visible;
    }
}
