/*
 * Lets the user set up a free flight: choose an aircraft, enter departure and arrival codes and an
 * optional departure time, then hand the result to the opslink page. The constructor takes over
 * any flight handed in through Session.Pending, once, and clears it. The Loaded handler loads the
 * aircraft list, reads the departure offset rule, then sets _loaded so that input edits start
 * refreshing a band that shows distance against aircraft range. Book_Click builds an ActiveFlight,
 * stores it in Session.ActiveFlight and navigates to opslink.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DradeTo.App.Models;
using DradeTo.App.Services;

namespace DradeTo.App.Views;

public partial class FreeFlightPage : UserControl
{
    /// <summary>
    /// Each brush is frozen so that one static instance can be shared by every page and cannot be
    /// changed.
    /// </summary>
    private static readonly Brush Red = Freeze(Color.FromRgb(255, 69, 58));
    private static readonly Brush RedBg = Freeze(Color.FromArgb(34, 255, 69, 58));
    private static readonly Brush Green = Freeze(Color.FromRgb(52, 199, 89));
    private static readonly Brush GreenBg = Freeze(Color.FromArgb(28, 52, 199, 89));

    private string? _pendingRoute;
    private string? _pendingFlightNo;
    private List<string>? _allowedIds;
    private bool _loaded;
    /// <summary>
    /// Used if the rules request fails; a successful request replaces it.
    /// </summary>
    private int _depOffset = 45;

    private static Brush Freeze(Color c)
    {
        var brush = new SolidColorBrush(c);
        brush.Freeze();
        return brush;
    }

    public FreeFlightPage()
    {
        InitializeComponent();

        var pf = Session.Pending;
        if (pf != null)
        {
            if (!string.IsNullOrWhiteSpace(pf.Dep)) DepBox.Text = pf.Dep;
            if (!string.IsNullOrWhiteSpace(pf.Arr)) ArrBox.Text = pf.Arr;
            _pendingRoute = pf.Route;
            _pendingFlightNo = pf.FlightNo;
            _allowedIds = pf.AllowedAircraftIds;
            // Cleared so that a later page only gets a pending flight that was handed in again.
            Session.Pending = null;
        }

        Loaded += async (_, _) =>
        {
            await LoadAircraftAsync();
            // Any failure keeps the current offset; the hint and a default DepTime then use that
            // value.
            try { _depOffset = (await Session.Api.GetOpslinkRulesAsync()).DefaultDepOffsetMin; } catch { }
            DepHint.Text = string.Format(Loc.T("ff_deptime_hint"), _depOffset);
            // Set only after the aircraft list is in place, so input events raised while loading,
            // including those from the prefilled boxes, trigger no lookups.
            _loaded = true;
            await UpdateRangeAsync();
        };
    }

    private async Task LoadAircraftAsync()
    {
        try
        {
            var list = await Session.Api.GetAircraftAsync();
            // A null or empty list means no limit. Aircraft with a null Id are dropped whenever a
            // limit applies.
            if (_allowedIds is { Count: > 0 })
            {
                var allowed = new HashSet<string>(_allowedIds);
                list = list.FindAll(a => a.Id != null && allowed.Contains(a.Id));
                LimitNote.Visibility = Visibility.Visible;
            }
            AircraftCombo.ItemsSource = list;
        }
        catch (Exception ex)
        {
            Err.Text = Loc.T("err_load") + ex.Message;
        }
    }

    private async void Inputs_Changed(object sender, RoutedEventArgs e)
    {
        if (_loaded) await UpdateRangeAsync();
    }

    private async Task UpdateRangeAsync()
    {
        var dep = DepBox.Text.Trim().ToUpperInvariant();
        var arr = ArrBox.Text.Trim().ToUpperInvariant();
        // A pair is looked up only when both codes have at least 3 characters and differ.
        if (dep.Length < 3 || arr.Length < 3 || dep == arr)
        {
            RangeBand.Visibility = Visibility.Collapsed;
            return;
        }
        var d = await Session.Api.GetDistanceAsync(dep, arr);
        // A reply for a pair no longer entered is dropped; the current pair's own lookup sets the band.
        if (DepBox.Text.Trim().ToUpperInvariant() != dep || ArrBox.Text.Trim().ToUpperInvariant() != arr) return;
        if (d?.Distance is not int nm)
        {
            RangeBand.Visibility = Visibility.Collapsed;
            return;
        }

        var ac = AircraftCombo.SelectedItem as AircraftDto;
        var range = ac?.RangeNm ?? 0;
        // Example: a 1200 nm route with a 1000 nm range gives the red warning, and 800 nm gives
        // the green band. With no aircraft selected, or a range of 0, only the neutral distance is
        // shown.
        if (ac != null && range > 0 && nm > range)
        {
            RangeText.Text = string.Format(Loc.T("ff_range_warn"), nm, range, arr);
            RangeText.Foreground = Red;
            RangeBand.Background = RedBg;
            RangeBand.BorderBrush = Red;
        }
        else if (ac != null && range > 0)
        {
            RangeText.Text = string.Format(Loc.T("ff_range_ok"), nm, range);
            RangeText.Foreground = Green;
            RangeBand.Background = GreenBg;
            RangeBand.BorderBrush = Green;
        }
        else
        {
            RangeText.Text = string.Format(Loc.T("ff_distance"), nm);
            // Theme resources are bound here rather than assigned, so the neutral look follows the
            // theme.
            RangeText.SetResourceReference(TextBlock.ForegroundProperty, "Brush.TextSecondary");
            RangeBand.SetResourceReference(Border.BackgroundProperty, "Brush.Field");
            RangeBand.SetResourceReference(Border.BorderBrushProperty, "Brush.Border");
        }
        RangeBand.Visibility = Visibility.Visible;
    }

    private void Book_Click(object sender, RoutedEventArgs e)
    {
        var dep = DepBox.Text.Trim().ToUpperInvariant();
        var arr = ArrBox.Text.Trim().ToUpperInvariant();
        if (AircraftCombo.SelectedItem is not AircraftDto ac ||
            string.IsNullOrWhiteSpace(dep) || string.IsNullOrWhiteSpace(arr))
        {
            Err.Text = Loc.T("ff_required");
            return;
        }

        var flight = new ActiveFlight
        {
            AircraftId = ac.Id,
            AircraftDisplay = ac.Display,
            Dep = dep,
            Arr = arr,
            FlightNo = _pendingFlightNo,
            Route = _pendingRoute,
            SimbriefType = ac.SimbriefType,
            // rules-driven default network departure ("HHmmz") when none entered
            DepTime = !string.IsNullOrWhiteSpace(DepTimeBox.Text)
                ? System.Text.RegularExpressions.Regex.Replace(DepTimeBox.Text, @"[^0-9]", "") + "z"
                : DateTime.UtcNow.AddMinutes(_depOffset).ToString("HHmm'z'")
        };

        Session.ActiveFlight = flight;
        (Window.GetWindow(this) as MainWindow)?.NavigateTo("opslink");
    }
}
