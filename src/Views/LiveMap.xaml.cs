/*
 * Hosts a map page in a WebView2 control and pushes live pilot and controller data to it every 30
 * seconds. On load, WebView2 starts once, the Assets folder is mapped to a virtual host and the
 * map page is opened. The first successful navigation hides the status text, sends data and starts
 * the timer. Each refresh serialises the network snapshot to JSON and passes it to the page's
 * setPilots and setAtc functions.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using DradeTo.App.Services;

namespace DradeTo.App.Views;

public partial class LiveMap : UserControl
{
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Set only after the first successful navigation, this gates refreshes and timer restarts;
    /// _initStarted blocks overlapping starts and is cleared again only when initialisation throws.
    /// </summary>
    private bool _ready;
    private bool _initStarted;

    public LiveMap()
    {
        InitializeComponent();
        _timer.Tick += async (_, _) => await RefreshAsync();
        // InitAsync runs on every load, so it must be idempotent and never start
        // a second WebView2 initialisation while one is already under way.
        Loaded += async (_, _) => await InitAsync();
        Unloaded += (_, _) => _timer.Stop();
    }

    private async Task InitAsync()
    {
        // Once ready, a later load only resumes the timer that Unloaded stopped.
        if (_ready) { _timer.Start(); return; }
        if (_initStarted) return;
        _initStarted = true;

        try
        {
            await Web.EnsureCoreWebView2Async();
            Web.DefaultBackgroundColor = System.Drawing.Color.Transparent;
            Web.CoreWebView2.Settings.IsStatusBarEnabled = false;
            Web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            Web.CoreWebView2.NavigationCompleted += async (_, e) =>
            {
                // The !_ready check means later navigations within the view skip the initial push.
                if (e.IsSuccess && !_ready)
                {
                    _ready = true;
                    MapStatus.Visibility = Visibility.Collapsed;
                    await RefreshAsync();
                    _timer.Start();
                }
            };
            var assetDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets");
            Web.CoreWebView2.SetVirtualHostNameToFolderMapping(
                "dradeto.assets", assetDir, CoreWebView2HostResourceAccessKind.Allow);
            Web.CoreWebView2.Navigate("https://dradeto.assets/livemap.html");
        }
        catch (Exception ex)
        {
            MapStatus.Text = "Map unavailable — " + ex.Message;
            _initStarted = false;   // allow a retry on next visit
        }
    }

    private async Task RefreshAsync()
    {
        if (!_ready || Web.CoreWebView2 is null) return;
        try
        {
            var net = await Session.Api.GetNetworkAsync();
            // Pilots lacking either coordinate are dropped, and the lowercase property names
            // become the JSON keys the page script receives.
            var pilots = JsonSerializer.Serialize(net.Pilots
                .Where(p => p.Lat is not null && p.Lon is not null)
                .Select(p => new {
                    callsign = p.Callsign, name = p.Name, dep = p.Dep, arr = p.Arr,
                    aircraft = p.Aircraft, network = p.Network, lat = p.Lat, lon = p.Lon,
                    heading = p.Heading, color = p.Color }));
            await Web.CoreWebView2.ExecuteScriptAsync($"setPilots({pilots})");

            // Controllers are split into VATSIM and IVAO arrays passed as two arguments; entries
            // with any other network value are sent in neither.
            var atc = JsonSerializer.Serialize(net.Atc.Where(a => a.Network == "VATSIM")
                .Select(a => new { callsign = a.Callsign, frequency = a.Frequency, type = a.Type,
                                   lat = a.Lat, lon = a.Lon, airport = a.Airport, name = a.AirportName }));
            var ivaoAtc = JsonSerializer.Serialize(net.Atc.Where(a => a.Network == "IVAO")
                .Select(a => new { callsign = a.Callsign, frequency = a.Frequency, type = a.Type,
                                   lat = a.Lat, lon = a.Lon, airport = a.Airport, name = a.AirportName }));
            await Web.CoreWebView2.ExecuteScriptAsync($"setAtc({atc},{ivaoAtc})");
        }
        catch { /* network layer absent or timed out — leave map untouched */ }
    }
}
