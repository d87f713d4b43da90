using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using DradeTo.App.Services;

namespace DradeTo.App.Views;

/// <summary>
/// Borderless, transparent, topmost stream overlay. OpsLinkPage opens and closes it and pushes
/// every value into it; the window only shows them.
/// </summary>
public partial class StreamOverlayWindow : Window
{
    public StreamOverlayWindow()
    {
        InitializeComponent();
        // The title names the window for a capture source; it is never shown on the overlay.
        Title = Loc.T("ops_overlay");
        SpdCap.Text = Loc.T("ops_speed");
        HdgCap.Text = Loc.T("ops_heading");
        FuelCap.Text = Loc.T("ops_fuel");
        LandCap.Text = Loc.T("ops_landing");
        AltCap.Text = Loc.T("ops_altitude");
        DistCap.Text = Loc.T("ops_distance");
    }

    /// <summary>
    /// The window has no title bar, so it is dragged by any part of it.
    /// </summary>
    private void Drag(object sender, MouseButtonEventArgs e) => DragMove();

    /// <summary>
    /// Uses the airline's hex colour as the accent; without one, or with one that does not
    /// parse, the app's Brush.Accent stays.
    /// </summary>
    public void SetTheme(string? themeColor)
    {
        if (string.IsNullOrWhiteSpace(themeColor)) return;
        var hex = themeColor.Trim();
        try
        {
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex.StartsWith('#') ? hex : "#" + hex));
            b.Freeze();
            // A window-level key wins over the app's for every DynamicResource in this window.
            Resources["Brush.Accent"] = b;
        }
        catch (FormatException) { }
    }

    /// <summary>
    /// Network ("VATSIM", "IVAO" or "OFFLINE") and the tuned ATC station, empty when none.
    /// </summary>
    public void SetPlatform(string platform, string station) =>
        PlatformText.Text = string.IsNullOrEmpty(station) ? platform : platform + " · " + station;

    public void SetIdentity(string flightNo, string callsign, string airlineName, string aircraft, string? dep, string? arr, string? depName, string? arrName)
    {
        FlightNoText.Text = flightNo;
        CallsignText.Text = callsign;
        AirlineText.Text = airlineName;
        AircraftText.Text = aircraft;
        DepText.Text = dep ?? "—";
        ArrText.Text = arr ?? "—";
        DepNameText.Text = depName ?? "";
        ArrNameText.Text = arrName ?? "";
    }

    /// <summary>
    /// The OFP load plan (weights in kg). Values the plan did not give are left out; with none
    /// the line is hidden. The departure time is ISO and shown as UTC.
    /// </summary>
    public void SetLoad(int? zfw, int? blockFuel, int? pax, int? bag, int? cargo, int? costIndex, int? finalRes, string? depTime)
    {
        var parts = new List<string>();
        void Add(string label, int? v, string unit = "") { if (v is int x) parts.Add($"{label} {x:N0}{unit}"); }
        Add("ZFW", zfw, " kg");
        Add("BLOCK", blockFuel, " kg");
        Add("PAX", pax);
        Add("BAG", bag);
        Add("CARGO", cargo, " kg");
        Add("CI", costIndex);
        Add("FRES", finalRes);
        if (!string.IsNullOrWhiteSpace(depTime))
            parts.Add("STD " + (DateTimeOffset.TryParse(depTime, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t)
                ? t.UtcDateTime.ToString("HH:mm", CultureInfo.InvariantCulture) + "Z" : depTime));
        LoadText.Text = string.Join("  ·  ", parts);
        LoadText.Visibility = parts.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// GSX boarding or deboarding progress; an empty status hides the line.
    /// </summary>
    public void SetGsx(string status)
    {
        GsxText.Text = status;
        GsxText.Visibility = status.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Live values. cruiseFl is the planned flight level and landingFpm the touchdown rate, both
    /// null when not known; dtgNm, progressPct and qnhHpa are -1 when not known.
    /// </summary>
    public void SetTelemetry(int altFt, int? cruiseFl, int ias, int gs, int vs, int? landingFpm, double com1Mhz, int squawk, int headingDeg, int dtgNm, int progressPct, double fuelKg, int qnhHpa, double com1StandbyMhz)
    {
        AltVal.Text = $"{altFt:N0} ft";
        AltCap.Text = Loc.T("ops_altitude") + (cruiseFl is int fl ? " · FL" + fl.ToString("D3") : "");
        SpdVal.Text = $"{gs} / {ias} kt";
        VsVal.Text = $"{vs:+0;-0;0} fpm";
        HdgVal.Text = $"{headingDeg:000}°";
        DistVal.Text = Dash(dtgNm, v => $"{v:N0} NM");
        DistCap.Text = Loc.T("ops_distance") + (progressPct >= 0 ? $" · {progressPct}%" : "");
        Progress.Value = Math.Max(0, progressPct);
        FuelVal.Text = $"{Math.Round(fuelKg):N0} kg";
        QnhVal.Text = Dash(qnhHpa, v => $"{v} hPa");
        SqkVal.Text = Dash(squawk, v => v.ToString("D4"));
        LandVal.Text = Dash(landingFpm, v => $"{v} fpm");
        ComVal.Text = com1Mhz > 0
            ? com1Mhz.ToString("F3", CultureInfo.InvariantCulture) + "  ⇄  " + com1StandbyMhz.ToString("F3", CultureInfo.InvariantCulture)
            : "—";
    }

    private static string Dash(int? v, Func<int, string> format) => v is null or -1 ? "—" : format(v.Value);

    /// <summary>
    /// One short-lived line per new log entry: the newest three stay, each fades out after six
    /// seconds and is then removed.
    /// </summary>
    public void ShowToast(string icon, string text)
    {
        var toast = new Border
        {
            Background = (Brush)FindResource("Overlay.Panel"),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(0, 0, 0, 4),
            Child = new TextBlock { Text = icon + "  " + text, Foreground = (Brush)FindResource("Overlay.Text"), TextWrapping = TextWrapping.Wrap },
        };
        Toasts.Children.Add(toast);
        while (Toasts.Children.Count > 3) Toasts.Children.RemoveAt(0);
        var fade = new DoubleAnimation(0, TimeSpan.FromSeconds(0.5)) { BeginTime = TimeSpan.FromSeconds(6) };
        fade.Completed += (_, _) => Toasts.Children.Remove(toast);
        toast.BeginAnimation(OpacityProperty, fade);
    }
}
