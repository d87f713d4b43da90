/*
 * Shows flight events in three tabs: VATSIM and IVAO events from one network list, and manually
 * created VA events that dispatchers can add and delete. RefreshAsync loads the fleet, the manual
 * events and the network events into the fields that ApplyFilter reads, using the current tab and
 * search text. The fleet must load before the manual events, because ComputeEligible counts
 * aircraft whose range covers each event's distance. The booking handlers put a PendingFlight in
 * Session and navigate to "freeflight", leaving that page to read it.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DradeTo.App.Models;
using DradeTo.App.Services;

namespace DradeTo.App.Views;

public partial class EventsPage : UserControl
{
    /// <summary>
    /// Read once when the page is built, so a later change to Session.CanDispatch is not reflected
    /// here.
    /// </summary>
    public bool IsAdminUser { get; } = Session.CanDispatch;

    private System.Collections.Generic.List<VatsimEventDto> _all = new();
    private System.Collections.Generic.List<ManualEventDto> _manual = new();
    private System.Collections.Generic.List<AircraftDto> _fleet = new();
    /// <summary>
    /// Holds the Tag string of the selected tab, one of "VATSIM", "IVAO" or "VA", which PaintTabs
    /// and ApplyFilter compare against.
    /// </summary>
    private string _tab = "VATSIM";

    public EventsPage()
    {
        InitializeComponent();
        if (Session.CanDispatch)
            NewEventBtn.Visibility = Visibility.Visible;
        // WPF can raise Loaded more than once, for example when the page is shown again, and each
        // time reloads all data.
        Loaded += async (_, _) => await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        try
        {
            // A fleet failure is swallowed and _fleet keeps its previous contents, which are empty
            // on first load, so every manual event would then count no eligible aircraft.
            try { _fleet = await Session.Api.GetAircraftAsync(); } catch { }
            try
            {
                _manual = await Session.Api.GetManualEventsAsync();
                foreach (var m in _manual) ComputeEligible(m);
            }
            catch { }
            // Only a failure here reaches the outer catch; tabs and lists are then not repainted
            // and the error shows in Sub.
            _all = await Session.Api.GetEventsAsync();
            PaintTabs();
            ApplyFilter();
        }
        catch (Exception ex)
        {
            Sub.Text = Loc.T("err_load") + ex.Message;
        }
    }

    private void ComputeEligible(ManualEventDto m)
    {
        // Without a distance there is nothing to compare ranges against, so the event gets no text
        // and no eligible ids.
        if (m.Distance == null)
        {
            m.EligibleText = "";
            m.EligibleIds = new System.Collections.Generic.List<string>();
            return;
        }

        var dist = m.Distance!.Value;
        // A RangeNm of 0 counts as able to fly any distance. For a distance of 850 and ranges 0,
        // 600 and 1200, two aircraft qualify.
        var equipped = _fleet.FindAll(a => a.RangeNm == 0 || a.RangeNm >= dist);
        // An aircraft with a null Id contributes an empty string, keeping the list aligned with
        // the matching aircraft.
        m.EligibleIds = equipped.ConvertAll(a => a.Id ?? "");
        if (equipped.Count == 0)
        {
            m.EligibleWarn = true;
            m.EligibleText = string.Format(Loc.T("events_eligible_none"), dist);
        }
        else
        {
            m.EligibleWarn = false;
            // With the example above, the text is formatted with 2 eligible out of 3 aircraft.
            m.EligibleText = string.Format(Loc.T("events_eligible"), equipped.Count, _fleet.Count);
        }
    }

    private void Tab_Click(object sender, MouseButtonEventArgs e)
    {
        var tag = (sender as FrameworkElement)?.Tag as string;
        if (tag == null) return;
        _tab = tag;
        PaintTabs();
        ApplyFilter();
    }

    private void PaintTabs()
    {
        Paint(TabVatsim, TabVatsimText, "#2EB67D", _tab == "VATSIM");
        Paint(TabIvao, TabIvaoText, "#4C7DFF", _tab == "IVAO");
        Paint(TabVa, TabVaText, "#FF9F0A", _tab == "VA");
    }

    private void Paint(System.Windows.Controls.Border tab, System.Windows.Controls.TextBlock text,
                       string hex, bool active)
    {
        // Active tabs get the colour at alpha 51 (about 20%) as fill, alpha 170 as border and full
        // colour for the text.
        var c = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
        if (active)
        {
            tab.Background = Freeze(System.Windows.Media.Color.FromArgb(51, c.R, c.G, c.B));
            tab.BorderBrush = Freeze(System.Windows.Media.Color.FromArgb(170, c.R, c.G, c.B));
            text.Foreground = Freeze(c);
        }
        else
        {
            tab.Background = Freeze(System.Windows.Media.Color.FromArgb(0, c.R, c.G, c.B));
            tab.BorderBrush = Freeze(System.Windows.Media.Color.FromArgb(0x22, 0xFF, 0xFF, 0xFF));
            // A resource reference keeps the inactive text following the theme brush if the
            // resource changes.
            text.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Brush.TextSecondary");
        }
    }

    private static System.Windows.Media.Brush Freeze(System.Windows.Media.Color c)
    {
        var b = new System.Windows.Media.SolidColorBrush(c);
        // Frozen brushes cannot be changed afterwards, which spares WPF from tracking changes on
        // them.
        b.Freeze();
        return b;
    }

    private void Search_Changed(object sender, TextChangedEventArgs e) => ApplyFilter();

    private void ApplyFilter()
    {
        var q = SearchBox.Text?.Trim() ?? "";

        if (_tab == "VA")
        {
            List.Visibility = Visibility.Collapsed;
            VaPanel.Visibility = Visibility.Visible;
            // With an empty query the view is the _manual list itself, not a copy.
            var view = string.IsNullOrEmpty(q) ? _manual : _manual.FindAll(m =>
                (m.Name?.Contains(q, System.StringComparison.OrdinalIgnoreCase) ?? false) ||
                (m.Dpt?.Contains(q, System.StringComparison.OrdinalIgnoreCase) ?? false) ||
                (m.Arr?.Contains(q, System.StringComparison.OrdinalIgnoreCase) ?? false));
            // Clearing first forces the list to rebind, since assigning the same List instance
            // again would not refresh the items.
            VaList.ItemsSource = null;
            VaList.ItemsSource = view;
            VaEmpty.Visibility = view.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            Sub.Text = string.Format(Loc.T("events_summary"), view.Count);
            return;
        }

        List.Visibility = Visibility.Visible;
        VaPanel.Visibility = Visibility.Collapsed;

        // Events with no Network are treated as VATSIM, so they appear under that tab.
        var byNet = _all.FindAll(ev => (ev.Network ?? "VATSIM") == _tab);
        var filtered = string.IsNullOrEmpty(q)
            ? byNet
            : byNet.FindAll(ev =>
                (ev.Name?.Contains(q, System.StringComparison.OrdinalIgnoreCase) ?? false) ||
                ev.Airports.Exists(a => a.Contains(q, System.StringComparison.OrdinalIgnoreCase)));
        List.ItemsSource = filtered;
        Sub.Text = string.Format(Loc.T("events_summary"), filtered.Count);
    }

    private void View_Click(object sender, RoutedEventArgs e)
    {
        var url = (sender as Button)?.Tag as string;
        // Only absolute http or https links are opened; any other scheme or malformed text does
        // nothing.
        if (!string.IsNullOrEmpty(url)
            && Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            // Shell execute hands the link to the system's default handler; a failure to start it
            // is ignored.
            try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
            catch { }
        }
    }

    private void Book_Click(object sender, RoutedEventArgs e)
    {
        var route = (sender as Button)?.Tag as EventRouteDto;
        if (route == null) return;
        // Airport codes are trimmed and upper-cased; a blank route is passed as null rather than
        // as an empty string.
        Session.Pending = new PendingFlight
        {
            Dep = (route.Departure ?? "").Trim().ToUpperInvariant(),
            Arr = (route.Arrival ?? "").Trim().ToUpperInvariant(),
            Route = string.IsNullOrWhiteSpace(route.Route) ? null : route.Route!.Trim()
        };
        (Window.GetWindow(this) as MainWindow)?.NavigateTo("freeflight");
    }

    private void ToggleVaAdd_Click(object sender, RoutedEventArgs e) =>
        VaAddCard.Visibility = VaAddCard.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;

    private async void VaInputs_Changed(object sender, RoutedEventArgs e)
    {
        var dep = VaDep.Text.Trim().ToUpperInvariant();
        var arr = VaArr.Text.Trim().ToUpperInvariant();
        // Codes under three characters, or the same airport at both ends, clear the hint without
        // calling the API.
        if (dep.Length < 3 || arr.Length < 3 || dep == arr) { VaAddInfo.Text = ""; return; }
        // The handler is async void on LostFocus, so two quick edits can finish out of order. A
        // reply for a pair no longer entered is dropped.
        var d = (await Session.Api.GetDistanceAsync(dep, arr))?.Distance;
        if (VaDep.Text.Trim().ToUpperInvariant() != dep || VaArr.Text.Trim().ToUpperInvariant() != arr) return;
        if (d == null) { VaAddInfo.Text = ""; return; }
        var dist = d.Value;
        // Uses the same range rule as ComputeEligible, so the hint matches what the event will
        // show once created.
        var count = _fleet.FindAll(a => a.RangeNm == 0 || a.RangeNm >= dist).Count;
        VaAddInfo.Text = string.Format(Loc.T("events_addinfo"), dist, count, _fleet.Count);
    }

    private async void VaAdd_Click(object sender, RoutedEventArgs e)
    {
        var name = VaName.Text.Trim();
        var dep = VaDep.Text.Trim().ToUpperInvariant();
        var arr = VaArr.Text.Trim().ToUpperInvariant();
        var date = VaDate.Text.Trim();
        // The date is sent as typed; only its presence is checked here.
        if (name.Length == 0 || dep.Length < 3 || arr.Length < 3 || date.Length == 0)
        {
            VaAddErr.Text = Loc.T("events_err_required");
            VaAddErr.Visibility = Visibility.Visible;
            return;
        }
        try
        {
            var payload = new System.Collections.Generic.Dictionary<string, object?>
            {
                ["name"] = name, ["dpt_airport_id"] = dep,
                ["arr_airport_id"] = arr, ["starts_at"] = date
            };
            // The form is cleared only after the create succeeds, so a failure keeps the user's
            // input for another try.
            await Session.Api.CreateManualEventAsync(payload);
            VaName.Text = ""; VaDep.Text = ""; VaArr.Text = ""; VaDate.Text = "";
            VaAddInfo.Text = "";
            VaAddErr.Visibility = Visibility.Collapsed;
            VaAddCard.Visibility = Visibility.Collapsed;
            // A full refresh reloads the manual events and recomputes eligibility for the new one.
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            VaAddErr.Text = ex.Message;
            VaAddErr.Visibility = Visibility.Visible;
        }
    }

    private void VaBook_Click(object sender, RoutedEventArgs e)
    {
        var m = (sender as Button)?.Tag as ManualEventDto;
        if (m == null) return;
        // An empty eligible list is passed as null instead of an empty list.
        Session.Pending = new PendingFlight
        {
            Dep = (m.Dpt ?? "").Trim().ToUpperInvariant(),
            Arr = (m.Arr ?? "").Trim().ToUpperInvariant(),
            AllowedAircraftIds = m.EligibleIds.Count > 0 ? m.EligibleIds : null
        };
        (Window.GetWindow(this) as MainWindow)?.NavigateTo("freeflight");
    }

    private async void VaDelete_Click(object sender, RoutedEventArgs e)
    {
        var id = (sender as Button)?.Tag as string;
        if (string.IsNullOrEmpty(id)) return;
        // If the event is no longer in the loaded list, the confirmation shows the id in place of
        // a name.
        var name = _manual.Find(x => x.Id == id)?.Name ?? id;
        if (!ConfirmDialog.AskDelete(Window.GetWindow(this), name)) return;
        // A failed delete is shown in Sub, and the list stays as it was.
        try { await Session.Api.DeleteManualEventAsync(id!); await RefreshAsync(); } catch (Exception ex) { Sub.Text = Loc.T("err_delete") + ex.Message; }
    }
}
