/*
 * Fills the tours page each time it loads. It fetches the fleet and the tour state through
 * Session.Api, then shows either the network-complete card or the active tour with its progress
 * bar, legs and earned badges. Each leg is checked against the cached fleet for the aircraft whose
 * range covers its distance, and those ids later limit the aircraft offered when the leg is
 * booked. Clicking a leg opens a modal route detail window.
 */
using System.Windows.Controls;
using DradeTo.App.Models;
using DradeTo.App.Services;

namespace DradeTo.App.Views;

public partial class ToursPage : UserControl
{
    private System.Collections.Generic.List<AircraftDto> _fleet = new();

    public ToursPage()
    {
        InitializeComponent();
        Loaded += async (_, _) => await RefreshAsync();
    }

    private async System.Threading.Tasks.Task RefreshAsync()
    {
        try
        {
            // A failed fleet fetch is ignored and keeps the previous list, which is empty on first
            // load, so legs then report no eligible aircraft instead of the whole page failing.
            try { _fleet = await Session.Api.GetAircraftAsync(); } catch { }
            var t = await Session.Api.GetToursAsync();
            Sub.Text = string.Format(Loc.T("tours_stat"), t.BadgesCount, t.RemainingFlights);
            if (t.NetworkComplete)
            { CompleteCard.Visibility = System.Windows.Visibility.Visible; ActiveCard.Visibility = System.Windows.Visibility.Collapsed; }
            else if (t.Active != null)
            {
                ActiveCard.Visibility = System.Windows.Visibility.Visible;
                CompleteCard.Visibility = System.Windows.Visibility.Collapsed;
                TourTitle.Text = t.Active.Title;
                TourProgress.Text = $"{t.Active.Done}/{t.Active.Total}";
                // The maximum is held at 1 or more so an empty tour still gives a valid range:
                // Total 0 gives Maximum 1 and Value 0.
                Bar.Maximum = t.Active.Total < 1 ? 1 : t.Active.Total;
                Bar.Value = t.Active.Done;
                // Legs are annotated before binding so the list shows the computed fields.
                foreach (var leg in t.Active.Legs) ComputeLegInfo(leg);
                LegsList.ItemsSource = t.Active.Legs;
            }
            BadgesList.ItemsSource = t.Badges;
            NoBadges.Visibility = t.Badges.Count == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }
        catch (System.Exception ex) { Sub.Text = Loc.T("err_load") + ex.Message; }
    }

    private void ComputeLegInfo(TourLegDto leg)
    {
        // Angezeigte Legnummer = ICAO + FlightNumber
        leg.DisplayNo = Session.Me?.Airline?.Icao + leg.FlightNumber;
        if (leg.Distance is not double dist) { leg.LegInfo = ""; return; }
        // Type available for this leg = range >= NM (range 0 = unlimited)
        var eligible = _fleet.FindAll(a => a.RangeNm == 0 || a.RangeNm >= dist);
        leg.EligibleIds = eligible.ConvertAll(a => a.Id ?? "");
        string time = leg.FlightTime is int ft ? Fmt.Hm(ft) : "—";
        leg.LegInfo = string.Format(Loc.T("tours_leginfo"), (int)dist, time, eligible.Count, _fleet.Count);
        leg.EligibleWarn = eligible.Count == 0;
        leg.EligibleText = eligible.Count == 0
            ? string.Format(Loc.T("events_eligible_none"), (int)dist)
            : string.Format(Loc.T("events_eligible"), eligible.Count, _fleet.Count);
    }

    // Click leg: route detail (distance, flight time)
    private void Leg_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if ((sender as System.Windows.FrameworkElement)?.Tag is not TourLegDto l) return;
        string no = l.DisplayNo ?? l.FlightNumber ?? "";
        string dep = l.Dpt ?? "", arr = l.Arr ?? "";
        string dist = l.Distance is double d ? $"{d:0} NM" : "—";
        // A missing flight time is formatted as zero here, whereas the leg info shows a dash.
        string time = Fmt.Hm(l.FlightTime ?? 0);
        new RouteDetailWindow(no, dep, arr, dist, time, "")
        { Owner = System.Windows.Window.GetWindow(this) }.ShowDialog();
    }

    // Przycisk Book leg
    private void LegBook_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if ((sender as System.Windows.Controls.Button)?.Tag is not TourLegDto leg) return;
        Session.Pending = new PendingFlight
        {
            Dep = (leg.Dpt ?? "").Trim().ToUpperInvariant(),
            Arr = (leg.Arr ?? "").Trim().ToUpperInvariant(),
            FlightNo = leg.FlightNumber,
            AllowedAircraftIds = leg.EligibleIds.Count > 0 ? leg.EligibleIds : null
        };
        (System.Windows.Window.GetWindow(this) as MainWindow)?.NavigateTo("freeflight");
    }
}
