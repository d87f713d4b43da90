using System.Windows;

namespace DradeTo.App.Views;

public class StreamOverlayWindow : Window
{
    public void SetTheme(string? themeColor) { }
    public void SetPlatform(string platform, string station) { }
    public void SetIdentity(string flightNo, string callsign, string airlineName, string aircraft, string? dep, string? arr, string? depName, string? arrName) { }
    public void SetLoad(int? zfw, int? blockFuel, int? pax, int? bag, int? cargo, int? costIndex, int? finalRes, string? depTime) { }
    public void SetGsx(string status) { }
    public void SetTelemetry(int altFt, int? cruiseFl, int ias, int gs, int vs, int? landingFpm, double com1Mhz, int squawk, int headingDeg, int dtgNm, int progressPct, double fuelKg, int qnhHpa, double com1StandbyMhz) { }
    public void ShowToast(string icon, string text) { }
}
