using System.Windows;
using DradeTo.App.Services;

namespace DradeTo.App.Views;

/// <summary>
/// Read-only card of one route; the texts arrive already formatted (e.g. "850 NM", "1h 55m").
/// </summary>
public partial class RouteDetailWindow : Window
{
    public RouteDetailWindow(string flightNo, string dep, string arr, string distanceText, string timeText, string typesText)
    {
        InitializeComponent();
        Title = FlightNoText.Text = flightNo;
        RouteText.Text = dep + " → " + arr;
        DistCaption.Text = Loc.T("routes_distance_h");
        DistText.Text = distanceText;
        TimeCaption.Text = Loc.T("routes_time_h");
        TimeText.Text = timeText;
        // The types line shows only when the caller has types to give.
        TypesCaption.Text = Loc.T("fleet_type");
        TypesText.Text = typesText;
        if (string.IsNullOrWhiteSpace(typesText)) TypesRow.Visibility = Visibility.Collapsed;
        CloseBtn.Content = Loc.T("about_close");
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
