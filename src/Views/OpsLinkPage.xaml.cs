using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json; // JSON API'leri okuyabilmek için.
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls; // WPF UI kontrollerine erişim için.
using System.Windows.Media; // Renk ve animasyon için WPF sınıfları.
using System.Windows.Media.Animation; // For RecDot.
using System.Windows.Threading; // Zamanlayıcı (UITimer) için gerekli.
using DradeTo.App.Models;
using DradeTo.App.Services;
using DradeTo.App.Services.Sim;

// dradeTo namespace'i altında bu sınıfı Views klasöründe barındırıyoruz.
// UserControl, WPF'de her türlü arayüz için taban sınıfımızdır.
namespace DradeTo.App.Views;

public partial class OpsLinkPage : UserControl
{
    /// <summary>
    /// Pairs a simulator code with its display label; ToString returns the label so a list control
    /// bound to these items shows readable text.
    /// </summary>
    private record SimOption(string Code, string Label)
    {
        public override string ToString() => Label;
    }

    // ==================================================== BRUSH / COLOR ==============================================
    // Brush nesneleri bir kez oluşturulur,
    // Freeze() ile thread-safe hale getirilir ve static readonly ile paylaşılır.
    private static readonly HttpClient _httpPlat = new() { Timeout = TimeSpan.FromSeconds(8) };
    // DRADETO_FEEDS_URL, when set, takes the place of the VATSIM and IVAO hosts below (same paths), e.g. the portal stand-in.
    private static readonly string? _feedsUrl = Environment.GetEnvironmentVariable("DRADETO_FEEDS_URL")?.TrimEnd('/') is { Length: > 0 } u ? u : null;
    /// <summary>
    /// Amber marks warnings throughout: log lines, raised integrity chips, the flags line and
    /// mid-range scores.
    /// </summary>
    private static readonly Brush Amber = Freeze(Color.FromRgb(255, 159, 10));           // 🔶 Uyarı/orange
    private static readonly Brush Green = Freeze(Color.FromRgb(52, 199, 89));            // ✅ Başarı/green
    private static readonly Brush Red = Freeze(Color.FromRgb(255, 69, 58));              // ❌ Hata/red
    /// <summary>
    /// Translucent amber fill and border (alpha 31 and 89 of 255) that SetChip applies to a chip
    /// whose count is above zero.
    /// </summary>
    private static readonly Brush AmberBg = Freeze(Color.FromArgb(31, 255, 159, 10));    // 🔶 Yumuşak amber arka plan
    private static readonly Brush AmberBorder = Freeze(Color.FromArgb(89, 255, 159, 10)); // 🔶 Yumuşak amber border

    /// <summary>
    /// Resolved from the theme on every access, so log text follows the active theme; when
    /// "Brush.TextPrimary" is missing, a new frozen fallback brush is built on each call.
    /// </summary>
    private Brush LogInfo => TryFindResource("Brush.TextPrimary") as Brush ?? Freeze(Color.FromRgb(203, 211, 225));
    /// <summary>
    /// Frozen brushes cannot be modified and can be shared across threads, which lets the static
    /// brushes above be reused by every page instance.
    /// </summary>
    private static Brush Freeze(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

    // Sim adaptörleri ve flight state yönetimi için private alanları tanımlanır.
    private ISimAdapter? _sim;
    /// <summary>
    /// Sim name shown in the connect log line, the connect-error message and the PIREP's Sim field;
    /// StartFlight overwrites it.
    /// </summary>
    private string _simName = "MSFS";
    /// <summary>
    /// Recorded track points, spaced by the rules' sample interval; copied into the PIREP and into
    /// the saved state, and used by Haversine as a fallback distance.
    /// </summary>
    private readonly List<TrackPoint> _track = [];
    /// <summary>
    /// Vertical speed at touchdown in fpm, stored as a negative number; set once per landing and
    /// zeroed again on a go-around.
    /// </summary>
    private double _landingRate;
    /// <summary>
    /// Count of airborne samples; UpdateProgress switches to an average ground speed once this
    /// passes 30.
    /// </summary>
    private int _airborneSamples;
    /// <summary>
    /// Airborne time in simulator seconds (wall-clock dt multiplied by the clamped sim rate);
    /// FlightMinutes derives the PIREP flight time from it.
    /// </summary>
    private double _airborneSimSec;
    private bool _wasAirborne;
    /// <summary>
    /// Highest MSL altitude reached so far; the airborne phase ladder measures descent and approach
    /// against it.
    /// </summary>
    private double _maxAltMsl;
    /// <summary>
    /// A value of -1 means not captured yet; ProcessFlight fills _startFuel on the first sample and
    /// raises _groundMaxFuel while on the ground with engines running.
    /// </summary>
    private double _startFuel = -1, _groundMaxFuel = -1;
    /// <summary>
    /// _landed is true from touchdown until a go-around; _complete is set on arrival and stops
    /// further state saves and a second arrival block.
    /// </summary>
    private bool _landed, _complete;
    /// <summary>
    /// Most recent snapshot; ProcessFlight uses it as the previous sample, and SubmitAsync refuses
    /// to file while it is null.
    /// </summary>
    private SimSnapshot? _last;

    // Touchdown için dikey hız (vertical speed) geçmişi.
    private readonly Queue<double> _vsHist = new();

    // ==================================================== ATC STATION DETECTION ==============================================
    // ORTAK PLATFORM DURUMLARI (hem VATSIM hem IVAO için):
    // "OFFLINE"  Ağ sorgusu tamamlandı ve pilot ile eşleşmedi = Çevrimdışı
    // "ERROR"    Geçici ağ hatası = Önceki platform durumu korunur
    private ActiveFlight? _flight; // Aktif sefer bilgisi (varsa).
    /// <summary>
    /// Non-null only while the overlay window is open; its Closed handler sets this back to null.
    /// </summary>
    private StreamOverlayWindow? _overlay; // Şeffaf yayın overlay penceresi.
    /// <summary>
    /// One of "OFFLINE", "VATSIM" or "IVAO"; MaybeCheckPlatform never stores "ERROR" here, so a
    /// failed check keeps the prior value.
    /// </summary>
    private string _platform = "OFFLINE";
    /// <summary>
    /// Last network on which the pilot was seen online during this flight; it is not cleared by a
    /// later OFFLINE result, so the PIREP can still report it.
    /// </summary>
    private string _flightNetwork = "";
    /// <summary>
    /// Starts at DateTime.MinValue, so the first sample triggers a platform check immediately.
    /// </summary>
    private DateTime _lastPlatformCheck; // Son ağ kontrolü zamanı.
    /// <summary>
    /// Tuple fields are callsign, frequency in MHz, transceiver latitude and longitude, and
    /// effective range in NM.
    /// </summary>
    private List<(string cs, double f, double lat, double lon, double r)> _atcStations = []; // Transceiver verileri.
    /// <summary>
    /// Two consecutive OFFLINE results are needed before the platform drops to OFFLINE, so one
    /// missed feed entry does not flip the display.
    /// </summary>
    private int _offlineStreak; // Art arda OFFLINE sonuçlarının sayısı.
    /// <summary>
    /// Friendly station name shown on the overlay; it changes only after the same raw callsign has
    /// been seen on three consecutive samples.
    /// </summary>
    private string _stationShown = ""; // Stabilize edilmiş istasyon adı (UI için).
    private string _stationPend = ""; // Bekleyen istasyon callsign'ı.
    /// <summary>
    /// Consecutive-sample count for _stationPend, capped at 3 once the name has been shown.
    /// </summary>
    private int _stationCount; // Bekleyen istasyonun ardışık sayısı.

    /// <summary>
    /// Default rules until LoadRulesAsync succeeds; a failed load leaves these defaults in place.
    /// </summary>
    private OpsRulesDto _rules = new();
    /// <summary>
    /// Event log shown newest first, since AddLog inserts at index 0; capped at 200 entries.
    /// </summary>
    private readonly ObservableCollection<LogItem> _events = new();
    /// <summary>
    /// Last confirmed on/off value per switch key, used by Confirmed as the baseline.
    /// </summary>
    private readonly Dictionary<string, bool> _swState = new();
    /// <summary>
    /// Number of consecutive samples a switch has disagreed with its baseline; removed whenever it
    /// agrees again.
    /// </summary>
    private readonly Dictionary<string, int> _swPend = new();

    /// <summary>
    /// Wall-clock timestamps (UTC) for sample spacing, track recording, position reports and state
    /// saves.
    /// </summary>
    private DateTime _lastSampleTime, _lastRecordTime, _lastLivePost, _lastStateSave;
    /// <summary>
    /// Integrity counters read by BuildIntegrity; _accelStreak counts consecutive accelerated
    /// samples and is not part of the score.
    /// </summary>
    private int _teleportCount, _accelCount, _accelStreak, _overspeedCount, _pauseCount;
    private double _accelRealSec;
    private bool _pauseFrozen, _hardLanding;
    /// <summary>
    /// Fixed overspeed threshold in knots IAS, applied to every aircraft type.
    /// </summary>
    private const double VmoKt = 350;
    private DispatcherTimer? _uiTimer;
    private DateTime _flightStart;
    private double _routeNm;
    /// <summary>
    /// Once-only flags so each phase milestone is written to the event log a single time per
    /// flight; a go-around clears _loggedLanding so a second touchdown is logged too.
    /// </summary>
    private bool _loggedConnect, _loggedTaxiOut, _loggedTakeoff, _loggedCruise, _loggedTod,
                 _loggedApproach, _loggedLanding, _loggedTaxiIn, _loggedArrived;
    /// <summary>
    /// Consecutive-sample counters that debounce cruise, descent, go-around and arrival detection.
    /// </summary>
    private int _levelSamples, _descentSamples, _goAroundSamples, _arrivedSamples;
    /// <summary>
    /// MSL altitude at touchdown; a go-around needs the aircraft to climb more than 100 ft above
    /// it.
    /// </summary>
    private double _landAlt;
    /// <summary>
    /// Once-only flags for the OFP load check and for the APPR, LOC and GS capture log lines.
    /// </summary>
    private bool _loggedOfpLoad, _loggedAppr, _loggedLoc, _loggedGs;
    /// <summary>
    /// Consecutive-sample counts of APPR hold, NAV1 lock and GS hold during descent and approach.
    /// </summary>
    private int _apprS, _locS, _gsS;
    /// <summary>
    /// 10,000 ft crossing flags; the downward crossing is only logged after the upward one.
    /// </summary>
    private bool _passed10kUp, _passed10kDown;
    /// <summary>
    /// _resumed suppresses the airborne-start warning on a resumed flight; _startedAirborne records
    /// that the first sample was above 7000 ft in the air.
    /// </summary>
    private bool _resumed, _startedAirborne;
    /// <summary>
    /// Counter values from the previous HandleLog call, used to write each warning the first time
    /// its counter moves.
    /// </summary>
    private int _lastTeleport, _lastAccel, _lastOverspeed, _lastPause;
    /// <summary>
    /// Distance flown in NM, summed from consecutive samples; legs of 5 NM or more are left out.
    /// </summary>
    private double _flownNm;
    /// <summary>
    /// Highest stepper index reached; UpdateStepper never lowers it.
    /// </summary>
    private int _maxStep;
    /// <summary>
    /// Per-sample violation counters from CheckSwitches; BuildIntegrity scores brake, landing
    /// light, strobe and beacon counts.
    /// </summary>
    private int _gearViol, _lightViol, _strobeViol, _beaconViol, _brakeViol;
    private bool _logGear, _logLight, _logStrobe, _logBeacon, _logBrake;
    /// <summary>
    /// Number of consecutive samples a switch or autopilot mode must hold before a change is
    /// accepted.
    /// </summary>
    private const int ConfirmSamples = 3;

    /// <summary>
    /// Binds the event log before anything logs, shows placeholders, then adopts the session's
    /// active flight so returning to the page keeps a loaded flight.
    /// </summary>
    public OpsLinkPage()
    {
        InitializeComponent();
        EventLog.ItemsSource = _events;
        PilotName.Text = Session.Me?.User?.Name ?? "—";
        ServerStatusText.Text = Loc.T("ops_st_server");
        SetSimStatus(false);
        SetFlightStatus(null);

        _flight = Session.ActiveFlight;
        UpdateBookingUi();
        // Loaded can fire every time the control enters the visual tree, so the booking and rules
        // are fetched again on each visit; booking first, then rules.
        Loaded += async (_, _) => { await RefreshBooking(); await LoadRulesAsync(); };
        // Leaving the page disconnects the sim, stops the timer, ends the live flight and closes
        // the overlay, but keeps the saved state file for a later resume.
        Unloaded += (_, _) => StopAll();
    }

    // Rezervasyon hazırlığı: bekleyen uçuşu çekip seçer.
    private BookingDto? _pending;
    /// <summary>
    /// Aircraft chosen from the fleet for the pending booking; may stay null when the fleet fetch
    /// fails or is empty.
    /// </summary>
    private AircraftDto? _pendingAc;

    /// <summary>Bekleyen rezervasyonu çeker ve Setup ekranını güncelleriz.</summary>
    private async Task RefreshBooking()
    {
        // A failed request returns early, leaving the previous booking and card untouched.
        BookingDto? b;
        try { b = await Session.Api.GetBookingAsync(); }
        catch { return; } // Ağ/sunucu hatası → Kartı değiştiremeyiz.

        // A booking without both a departure and an arrival counts as no booking and clears the
        // card.
        if (b is null || string.IsNullOrWhiteSpace(b.Dpt) || string.IsNullOrWhiteSpace(b.Arr))
        { _pending = null; _pendingAc = null; UpdateBookingUi(); return; }

        // Rezervasyon başka bir tenant'a aitse önce o tenant'a geçilir.
        if (!string.IsNullOrWhiteSpace(b.TenantId) && b.TenantId != Session.Me?.TenantId)
        {
            // Tenant switch is best effort: if any step throws, the booking is still shown under
            // whatever tenant state was reached.
            try { Session.Api.SetTenant(b.TenantId); Session.CurrentTenantId = b.TenantId; Session.Me = await Session.Api.GetMeAsync(); } catch { }
        }

        // Uçak seçimi: rezervasyonun uçağı, tescili veya tipi; filoda eşleşme yoksa ilk uçak önerilir.
        AircraftDto? ac = null;
        try
        {
            var fleet = await Session.Api.GetAircraftAsync();
            if (fleet.Count > 0)
            {
                // Allowed types are split on commas, spaces and semicolons and upper-cased, so
                // "a320, b738" becomes {A320, B738}; a null AcTypes gives an empty set.
                var types = (b.AcTypes ?? "").Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries)
                                             .Select(t => t.Trim().ToUpperInvariant()).ToHashSet();
                // Matching order is aircraft id, then registration (case-insensitive), then type
                // from the allowed set; the first hit wins.
                if (!string.IsNullOrWhiteSpace(b.AircraftId)) ac = fleet.FirstOrDefault(a => a.Id == b.AircraftId);
                if (ac is null && !string.IsNullOrWhiteSpace(b.Registration)) ac = fleet.FirstOrDefault(a => string.Equals(a.Registration, b.Registration, StringComparison.OrdinalIgnoreCase));
                if (ac is null && types.Count > 0) ac = fleet.FirstOrDefault(a => a.Type is not null && types.Contains(a.Type.ToUpperInvariant()));
                // With no match the first fleet aircraft is proposed, so any non-empty fleet
                // yields a selection.
                ac ??= fleet[0];
            }
        }
        catch { }

        // The booking is stored even when the aircraft lookup failed, so the card still appears
        // with AcTypes as the aircraft text.
        _pending = b; _pendingAc = ac;
        UpdateBookingUi();
    }

    /// <summary>
    /// Async void handler; RefreshBooking catches its own network errors, so nothing escapes to the
    /// dispatcher from here.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshBooking();

    /// <summary>
    /// Copies the pending booking and its chosen aircraft into a new ActiveFlight, including the
    /// planned load and OFP figures used later by CheckOfpLoad, HandleLog and the overlay.
    /// </summary>
    private void Load_Click(object sender, RoutedEventArgs e)
    {
        if (_pending is null) return;
        // A booking without a distance leaves the route length at 0, which makes UpdateProgress
        // fall back to great-circle or flown-only display.
        _routeNm = _pending.Distance ?? 0;
        _flight = new ActiveFlight
        {
            AircraftId = _pendingAc?.Id,
            AircraftDisplay = _pendingAc?.Display,
            Dep = _pending.Dpt, Arr = _pending.Arr,
            FlightNo = string.IsNullOrWhiteSpace(_pending.FlightNumber) ? null : _pending.FlightNumber,
            SimbriefType = _pendingAc?.SimbriefType,
            DepLat = _pending.DepLat, DepLon = _pending.DepLon,
            ArrLat = _pending.ArrLat, ArrLon = _pending.ArrLon,
            DepName = _pending.DepName, ArrName = _pending.ArrName,
            // -----------------------------  Yük Planı (OFP) ------------------------------------
            AircraftIcao = _pendingAc?.Type,
            PlannedBlockFuel = _pending.Ofp?.BlockFuel,
            PlannedZfw = _pending.Ofp?.Zfw,
            PlannedCruiseAlt = _pending.Ofp?.CruiseAlt,
            PlannedPax = _pending.Ofp?.Pax,
            PlannedBag = _pending.Ofp?.Bag,
            PlannedCargo = _pending.Ofp?.Cargo,
            PlannedCi = _pending.Ofp?.CostIndex,
            PlannedFinalRes = _pending.Ofp?.FinalRes,
            PlannedDepTime = _pending.Ofp?.DepTime,
            RouteNm = _pending.Distance,
            Callsign = string.IsNullOrWhiteSpace(_pending.Callsign) ? null : _pending.Callsign.Trim(),
        };
        Session.ActiveFlight = _flight; // Diğer ekranlar da aynı uçuş üzerinde durur.
        UpdateBookingUi();
    }

    /// <summary>
    /// Deletes the saved state first so a later connect does not offer to resume the dropped
    /// flight, then fetches the booking again.
    /// </summary>
    private async void Unload_Click(object sender, RoutedEventArgs e)
    {
        ClearState(); _flight = null; Session.ActiveFlight = null; SetFlightStatus(null);
        await RefreshBooking();
    }

    /// <summary>OpsLink kural setini platformdan çeker.</summary>
    private async Task LoadRulesAsync() { try { _rules = await Session.Api.GetOpslinkRulesAsync(); } catch { } }

    // ==================================================== SIMBRIEF INTEGRATION ==============================================
    // SimBrief dispatch için ön-doldurulmuş URL oluşturur.
    private void SimBrief_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens without a loaded flight; each value is URL-escaped before it is added to
        // the query.
        if (_flight is null) return;
        // Builds the query for a SimBrief custom dispatch page; origin and destination are always
        // included, other parameters only when present.
        var p = new List<string> { "orig=" + Uri.EscapeDataString(_flight.Dep), "dest=" + Uri.EscapeDataString(_flight.Arr) };
        if (!string.IsNullOrWhiteSpace(_flight.SimbriefType)) p.Add("type=" + Uri.EscapeDataString(_flight.SimbriefType));
        // Havayolu kodu (ICAO) ve uçuş numarası.
        var air = Session.Me?.Airline?.Icao;
        // Airline ICAO code comes from the signed-in user's airline, not from the booking.
        if (!string.IsNullOrWhiteSpace(air)) p.Add("airline=" + Uri.EscapeDataString(air!));
        if (!string.IsNullOrWhiteSpace(_flight.FlightNo)) p.Add("fltnum=" + Uri.EscapeDataString(_flight.FlightNo!));
        // Route varsa eklenir.
        if (!string.IsNullOrWhiteSpace(_flight.Route)) p.Add("route=" + Uri.EscapeDataString(_flight.Route));
        // Planlanan kalkış saati HHmmZ format (UTC).
        var m = Regex.Match(_flight.DepTime ?? "", @"^(\d{2})(\d{2})z?$");
        // A DepTime such as "1430" or "1430z" splits into deph=14 and depm=30; any other shape
        // adds no time parameters.
        if (m.Success)
        {
            p.Add("deph=" + m.Groups[1].Value);
            p.Add("depm=" + m.Groups[2].Value);
        }
        // Parameters are joined with "&" after the fixed dispatch address.
        var url = "https://dispatch.simbrief.com/options/custom?" + string.Join("&", p);
        // Opening the URL through the shell starts the default browser; a failure to launch is
        // ignored.
        try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); } catch { }
    }

    /// <summary>
    /// Opens the booking web panel in the default browser; launch errors are ignored.
    /// </summary>
    private void BookWeb_Click(object sender, RoutedEventArgs e)
    {
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "https://portal.example/panel", UseShellExecute = true }); } catch { }
    }

    /// <summary>Bekleyen rezervasyonun Setup kartındaki özetini ve butonlarını günceller.</summary>
    private void UpdateBookingUi()
    {
        // The card has three states: a loaded flight (summary, unload and SimBrief buttons,
        // connect enabled), a pending booking (load button, connect hidden) or nothing (empty
        // state).
        if (_flight is not null)
        {
            // -------------------------------------  Yüklü uçuş özeti ------------------------------------
            ActiveFlightBox.Visibility = Visibility.Visible;
            EmptyState.Visibility = Visibility.Collapsed;
            SumRoute.Text = _flight.Dep + " → " + _flight.Arr;
            // Shows an em dash when the loaded flight has no aircraft display text.
            SumAircraft.Text = string.IsNullOrEmpty(_flight.AircraftDisplay) ? "—" : _flight.AircraftDisplay;
            SumRouteNames.Visibility = Visibility.Collapsed;
            SumCallsign.Visibility = Visibility.Collapsed;
            // -----------------------------  Yüklenmiş durum ------------------------------------------
            LoadBtn.Visibility = Visibility.Collapsed;
            LoadedTick.Text = "✓ " + Loc.T("ops_loaded");
            LoadedTick.Visibility = Visibility.Visible;
            UnloadBtn.Visibility = Visibility.Visible;
            SimBriefBtn.Visibility = Visibility.Visible;
            ConnectBtn.IsEnabled = true;
            ConnectSection.Visibility = Visibility.Visible;
            // The flight status line shows the route until telemetry replaces it with a phase
            // label.
            SetFlightStatus(_flight.Dep + " → " + _flight.Arr);
            return;
        }

        // ------------------------------------  Bekleyen rezervasyon özeti ---------------------------------
        if (_pending is not null)
        {
            ActiveFlightBox.Visibility = Visibility.Visible;
            EmptyState.Visibility = Visibility.Collapsed;
            SumRoute.Text = _pending.Dpt + " → " + _pending.Arr;
            // Falls back to the booking's raw aircraft types when no fleet aircraft was matched.
            SumAircraft.Text = _pendingAc?.Display ?? _pending.AcTypes ?? "—";
            LoadBtn.Visibility = Visibility.Visible;
            LoadedTick.Visibility = Visibility.Collapsed;
            UnloadBtn.Visibility = Visibility.Collapsed;
            SimBriefBtn.Visibility = Visibility.Collapsed;
            // Connecting stays disabled until the booking is loaded, because StartFlight and the
            // resume check rely on _flight.
            ConnectBtn.IsEnabled = false;
            // Uçuş yüklenmeden bağlantı bölümü gizli.
            ConnectSection.Visibility = Visibility.Collapsed;
            // ------------------------------------  Havaalanı adları (ikinci satır) -----------
            if (!string.IsNullOrEmpty(_pending.DepName) || !string.IsNullOrEmpty(_pending.ArrName)) // Ad yoksa ICAO koduna düşülür.
            { SumRouteNames.Text = (_pending.DepName ?? _pending.Dpt) + " → " + (_pending.ArrName ?? _pending.Arr); SumRouteNames.Visibility = Visibility.Visible; }
            else SumRouteNames.Visibility = Visibility.Collapsed;
            // -----------------------------------  Callsign + Uçuş Süresi + Mesafe satırı ----------
            var parts = new List<string>();
            // The callsign is preferred; the flight number is used only when there is no callsign.
            if (!string.IsNullOrEmpty(_pending.Callsign)) parts.Add(_pending.Callsign!);
            else if (!string.IsNullOrEmpty(_pending.FlightNumber)) parts.Add(_pending.FlightNumber!);
            // Uçuş süresi h:mm
            if (_pending.FlightTime.HasValue)
            {
                // FlightTime is in minutes: 135 gives "2h 15m" and 45 gives "45m".
                var h = _pending.FlightTime!.Value / 60; var m = _pending.FlightTime!.Value % 60;
                parts.Add(h > 0 ? $"{h}h {m:D2}m" : $"{m}m");
            }
            // Mesafe
            if (_pending.Distance.HasValue) parts.Add($"{(int)_pending.Distance!.Value} NM");
            // Parts are joined with a spaced middle dot, and the line is hidden when none of
            // callsign, time or distance is present.
            SumCallsign.Text = string.Join("  ·  ", parts);
            SumCallsign.Visibility = parts.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            return;
        }

        // No flight and no booking: only the empty state is visible.
        ActiveFlightBox.Visibility = Visibility.Collapsed;
        EmptyState.Visibility = Visibility.Visible;
        ConnectBtn.IsEnabled = false;
        ConnectSection.Visibility = Visibility.Collapsed;
    }

    // ==================================================== SIMÜLATÖR BAĞLANTI DURUM GÖSTERGESİ ==============================================
    private void SetSimStatus(bool connected, string? simName = null)
    {
        // Connected shows the sim name after a middle dot when one is given; disconnected shows
        // the offline text in red.
        if (connected)
        { 
            SimStatusText.Text = Loc.T("ops_st_simon") + (string.IsNullOrEmpty(simName) ? "" : " · " + simName); 
            SimStatusIcon.Foreground = Green; 
        }
        else
        { 
            SimStatusText.Text = Loc.T("ops_st_simoff"); 
            SimStatusIcon.Foreground = Red; 
        }
    }
    /// <summary>
    /// An empty or null phase shows the localized "no flight" text.
    /// </summary>
    private void SetFlightStatus(string? phase) => FlightStatusText.Text = string.IsNullOrEmpty(phase) ? Loc.T("ops_st_noflight") : phase;

    /// <summary>
    /// The X-Plane radio button picks the UDP adapter; otherwise the MSFS SimConnect adapter is
    /// used.
    /// </summary>
    private void Connect_Click(object sender, RoutedEventArgs e)
    {
        var adapter = SimXplane.IsChecked == true ? (ISimAdapter)new XPlaneUdpAdapter() : new MsfsSimConnectAdapter();
        var simName = SimXplane.IsChecked == true ? "X-Plane" : "MSFS";

        // Kaydedilmiş uçuş durumu varsa devam edilip edilmeyeceği sorulur.
        FlightStateSnapshot? resume = null;
        // A saved state is offered only when it matches the loaded flight's departure, arrival and
        // flight number and holds more than two track points.
        var saved = LoadState();
        if (saved is not null && _flight is not null && saved.BookingKey == BookingKey())
        {
            if ((saved.Track?.Count ?? 0) > 2)
            {
                // Elapsed airborne minutes in the prompt are shown as at least 1.
                var ans = MessageBox.Show(string.Format(Loc.T("ops_resume_q"), _flight.Dep, _flight.Arr, Math.Max(1, (int)(saved.AirborneSimSec / 60))),
                                          Loc.T("ops_resume_title"), MessageBoxButton.YesNo, MessageBoxImage.Question);
                // Declining deletes the saved file, so the prompt does not come back for this
                // flight.
                if (ans == MessageBoxResult.Yes) resume = saved; else ClearState();
            }
        }
        // A smaller or mismatched saved state is left on disk and StartFlight begins fresh, where
        // ClearState then deletes it.
        StartFlight(adapter, simName, resume);
    }


    /// <summary>
    /// Starts a session: tears down any previous one, resets or restores per-flight state, switches
    /// to the live card, then wires the adapter and the one-second elapsed timer.
    /// </summary>
    private void StartFlight(ISimAdapter adapter, string simName, FlightStateSnapshot? resume = null)
    {
        // StopAll runs first so a previous adapter, timer and overlay are released before new
        // handlers are attached.
        StopAll();
        _simName = simName; _last = null; _complete = false;
        _resumed = resume is not null;
        _lastSampleTime = DateTime.UtcNow;
        // MinValue timestamps force a track point and a position report on the first sample; the
        // save clock starts now, so the first save happens about 8 seconds in.
        _lastRecordTime = DateTime.MinValue;
        _lastLivePost = DateTime.MinValue;
        _lastStateSave = DateTime.UtcNow;
        // Previous-warning counters start at 0 on both paths, so a resumed flight with existing
        // teleport, acceleration or pause counts logs those warnings again on its first sample.
        _lastTeleport = _lastAccel = _lastOverspeed = _lastPause = 0;

        // A resume copies counters, flags, track and events from the snapshot; a new flight zeroes
        // them field by field.
        if (resume is not null) RestoreState(resume);
        else
        {
            // Yeni uçuş: tüm durum sıfırlanır.
            ClearState();
            _track.Clear(); _flightNetwork = ""; _startFuel = _groundMaxFuel = -1;
            _landingRate = 0; _airborneSamples = 0; _airborneSimSec = 0; _maxAltMsl = 0; _vsHist.Clear();
            _wasAirborne = _landed = _hardLanding = _startedAirborne = false;
            _teleportCount = _accelCount = _accelStreak = _overspeedCount = _pauseCount = 0;
            _accelRealSec = 0;
            _pauseFrozen = false;
            _events.Clear();
            _flightStart = DateTime.UtcNow;
            _loggedConnect = _loggedTaxiOut = _loggedTakeoff = _loggedCruise = _loggedTod = _loggedApproach =
            _loggedLanding = _loggedTaxiIn = _loggedArrived = _passed10kUp = _passed10kDown = false;
            _levelSamples = _descentSamples = _goAroundSamples = _arrivedSamples = 0;
            _landAlt = 0; _loggedOfpLoad = false;
            _loggedAppr = _loggedLoc = _loggedGs = false;
            _apprS = _locS = _gsS = 0;
            _flownNm = 0; _maxStep = 0;
            // Route length comes from the loaded flight, then the pending booking, then 0.
            _routeNm = _flight?.RouteNm ?? _pending?.Distance ?? 0;
            _gearViol = _lightViol = _strobeViol = _beaconViol = _brakeViol = 0;
            _logGear = _logLight = _logStrobe = _logBeacon = _logBrake = false;
            _swState.Clear(); _swPend.Clear();
        }
        // Hides the setup card, shows the live card and starts the recording pulse.
        EnterLiveCard(); // Canlı uçuş ekranını göster.
        // The file button is visible but disabled until the arrival block enables it.
        FlagsText.Visibility = Visibility.Collapsed; FileBtn.Visibility = Visibility.Visible; FileBtn.IsEnabled = false;
        // A resumed session keeps the restored stepper and log; a new one gets placeholders and a
        // "waiting" log line.
        ResetLivePanel(resumed: resume is not null);
        // The score is recomputed from the restored counters so the panel matches the resumed
        // integrity state.
        if (resume is not null) { UpdateScore(); AddLog("↻", Loc.T("ops_resumed"), Green); }
        else PhaseText.Text = Loc.T("ops_ph_preflight");

        _sim = adapter;
        // Adapter events are marshalled with Dispatcher.Invoke, which blocks the adapter's thread
        // until the UI thread has handled the sample; all handlers are attached before Connect is
        // called.
        _sim.OnSample += s => Dispatcher.Invoke(() => ProcessFlight(s));
        _sim.OnStatus += _ => Dispatcher.Invoke(() => SetSimStatus(true, simName));
        // A connection error tears the session down and returns to setup with a "sim not found"
        // warning.
        _sim.OnError += _ => Dispatcher.Invoke(OnConnectError);
        _sim.Connect();

        // UI zamanlayıcısı: geçen süre.
        _uiTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _uiTimer.Tick += (_, _) => UpdateElapsed();
        _uiTimer.Start();
    }

    // ==================================================== TELEMETRY & FLIGHT STATE ==============================================
    private void ProcessFlight(SimSnapshot s)
    {
        // Per-sample pipeline: capture fuel references, record the track, update integrity
        // counters, derive the phase, refresh UI and overlay, log events, report position, save
        // state, and finish on arrival.
        var prev = _last;
        DateTime now = DateTime.UtcNow; _last = s;
        // The first sample's fuel is the fallback reference when no ground fuel with engines
        // running is ever seen.
        if (_startFuel < 0) _startFuel = s.FuelKg;
        // Tracks the highest fuel seen on the ground with engines running, so refuelling before
        // taxi raises the reference used for fuel burned.
        if (s.OnGround && s.EnginesRunning && s.FuelKg > 0 && s.FuelKg > _groundMaxFuel) _groundMaxFuel = s.FuelKg;

        // Runs once per flight, on the first sample, and is restored on resume so a resumed
        // session does not log the connection again.
        if (!_loggedConnect)
        {
            _loggedConnect = true;
            SetSimStatus(true, _simName);
            AddLog("🔌", string.Format(Loc.T("ops_log_connected"), _simName), LogInfo);
            // A new session whose first sample is airborne above 7000 ft marks takeoff and the
            // 10,000 ft climb as done, so neither is logged later.
            if (!_resumed && !s.OnGround && FlAlt(s) > 7000)
            { _startedAirborne = true; _loggedTakeoff = true; _passed10kUp = true; AddLog("⚠", Loc.T("ops_log_airborne_start"), Amber); }
        }

        // İz noktaları her zaman kaydedilir (sadece uçuş sırasında değil).
        int step = Math.Max(1, _rules.SampleIntervalSec);
        // The first point is always added; later points wait at least the rules' interval in
        // wall-clock seconds, with 0 or negative intervals treated as 1 second.
        if (_track.Count == 0 || (now - _lastRecordTime).TotalSeconds >= step)
        {
            // Cfg packs switches into bits: parking brake 1, landing 2, taxi 4, strobe 8, beacon
            // 16, nav 32, seatbelt 64, spoilers above 5% 128, autopilot 256; brake, beacon and nav
            // on gives 1+16+32 = 49; GearPct, FlapsIndex and Cfg are -1 when the snapshot has no
            // switch data.
            _track.Add(new TrackPoint
            {
                Lat = s.Latitude, Lon = s.Longitude, AltitudeMsl = FlAlt(s), Heading = (int)s.HeadingDeg,
                Gs = (int)s.GroundSpeedKt, Ias = (int)s.IasKt, Vs = s.VerticalSpeedFpm, Fuel = s.FuelKg,
                SimRate = s.SimRate, GForce = s.GForce,
                // sadece snapshot gerçekten gear/cfg verisi okuduğunda kaydedilir.
                GearPct = s.SwitchesAvail ? s.GearPct : -1,
                FlapsIndex = s.SwitchesAvail ? s.FlapsIndex : -1, 
                Cfg = s.SwitchesAvail ? ((s.ParkingBrake ? 1 : 0) | (s.LandingLight ? 2 : 0) | (s.TaxiLight ? 4 : 0) | (s.StrobeLight ? 8 : 0) | (s.BeaconLight ? 16 : 0)
                    | (s.NavLight ? 32 : 0) | (s.SeatbeltSign ? 64 : 0) | (s.SpoilersPct > 5 ? 128 : 0) | (s.Autopilot ? 256 : 0)) : -1,
                Mach = s.MachX,
            });
            _lastRecordTime = now;
        }

        // dt is wall-clock seconds since the previous sample; it is 0 on the first sample, and
        // negative gaps or gaps over 10 s also become 0 so a stall or reconnect does not count as
        // time.
        double dt = prev is null ? 0 : (now - _lastSampleTime).TotalSeconds;
        if (dt < 0 || dt > 10) dt = 0;

        if (prev is not null)
        {
            // Ratio of distance actually covered to what the ground speed predicts for dt real
            // seconds: 2 NM in 10 s at 360 kt gives 2 × 3600 / (360 × 10) = 2; it stays 0 below
            // 0.2 s or 50 kt.
            double realGs = dt > 0.2 && s.GroundSpeedKt > 50 ? NmBetween(prev, s) * 3600.0 / (s.GroundSpeedKt * dt) : 0;
            // Acceleration needs a sim rate above 1.1 and a ratio above 1.5 on three consecutive
            // samples; _accelCount rises once per streak, at its third sample, while _accelRealSec
            // keeps adding dt from then on.
            if (_rules.FlagTimeAccel && s.SimRate > 1.1 && realGs > 1.5) { _accelStreak++; if (_accelStreak >= 3) { if (_accelStreak == 3) _accelCount++; _accelRealSec += dt; } }
            else _accelStreak = 0;
            if (_rules.FlagTeleport)
            {
                double ddt = (now - _lastSampleTime).TotalSeconds;
                // A sample counts as a teleport when it moved more than 2 NM and more than five
                // times the expected distance plus 1 NM; at 480 kt over 1 s and rate 1 the
                // expected 0.13 NM gives a 1.67 NM bound, so the 2 NM floor decides.
                if (ddt > 0.2 && ddt < 10) { double dist = NmBetween(prev, s), expected = s.GroundSpeedKt / 3600.0 * ddt * Math.Max(1, s.SimRate); if (dist > 2 && dist > expected * 5 + 1) _teleportCount++; }
            }
            // Frozen means airborne with the previous ground speed above 50 kt yet less than
            // 0.0008 NM of movement; _pauseCount rises only on the transition into frozen, so a
            // long pause counts once.
            bool frozen = _rules.FlagPause && !s.OnGround && prev.GroundSpeedKt > 50 && NmBetween(prev, s) < 0.0008 && dt > 0;
            if (frozen && !_pauseFrozen) _pauseCount++;
            _pauseFrozen = frozen;
            // Jumps of 5 NM or more are left out of the distance, so a teleport does not inflate
            // the flown total.
            double legNm = NmBetween(prev, s);
            // Uçuş mesafesi akümülatörü; 5 NM ve üzeri sıçramalar sayılmaz.
            if (legNm < 5) _flownNm += legNm;
        }
        _lastSampleTime = now;

        // -----------------------------------  Faz ------------------------------------
        string phase;
        // Airborne branch: update airborne time and counters, watch for a go-around after landing,
        // then pick CLIMB, CRUISE, DESCENT or APPROACH from altitude and vertical speed.
        if (!s.OnGround)
        {
            _wasAirborne = true; _airborneSamples++;
            // Frozen samples add no airborne time; otherwise dt is scaled by the sim rate clamped
            // to 0.1–16, so 1 s at rate 4 adds 4 s.
            if (!(prev is not null && prev.GroundSpeedKt > 50 && NmBetween(prev, s) < 0.0008))
                _airborneSimSec += dt * Math.Min(16, Math.Max(0.1, s.SimRate));
            if (s.AltitudeMsl > _maxAltMsl) _maxAltMsl = s.AltitudeMsl;
            // Overspeed is counted per sample, and only at normal sim rate, so accelerated time
            // does not also add overspeed hits.
            if (_rules.FlagOverspeed && s.IasKt > VmoKt && s.SimRate <= 1.1) _overspeedCount++;

            double vsFpm = s.VerticalSpeedFpm;
            // The queue keeps only the four most recent airborne vertical speeds.
            _vsHist.Enqueue(vsFpm); while (_vsHist.Count > 4) _vsHist.Dequeue();

            // İnişten sonra tekrar tırmanış → pas geçme (go-around).
			if (_landed)
			{
			    // A go-around needs more than 200 fpm climb while over 100 ft above the touchdown
			    // altitude on eight consecutive samples; it clears the landing so the next
			    // touchdown is measured afresh.
			    if (vsFpm > 200 && s.AltitudeMsl > _landAlt + 100) _goAroundSamples++; else _goAroundSamples = 0;
			    if (_goAroundSamples >= 8)
			    {
			        _landed = false; _loggedLanding = false; _hardLanding = false; _landingRate = 0; _goAroundSamples = 0; _vsHist.Clear();
			        AddLog("🔄", Loc.T("ops_log_goaround"), Amber);
			    }
			}
            
			// While the peak is below 5000 ft the phase stays CLIMB. A descent over 400 fpm that
			// is 800 ft below the peak becomes DESCENT after TOD was logged or after 10 such
			// samples. APPROACH is reached only when that descent test fails and the aircraft is
			// 1500 ft below the peak and under 9000 ft. Otherwise level samples accumulate and
			// give CRUISE after 60 samples or once cruise was logged.
			if (_maxAltMsl < 5000) { phase = "CLIMB"; _levelSamples = 0; _descentSamples = 0; }
            else if (vsFpm > 400) { phase = "CLIMB"; _levelSamples = 0; _descentSamples = 0; }
            else if (vsFpm < -400 && s.AltitudeMsl < _maxAltMsl - 800)
            { _descentSamples++; _levelSamples = 0; phase = _loggedTod || _descentSamples >= 10 ? "DESCENT" : (_loggedCruise ? "CRUISE" : "CLIMB"); }
            else if (s.AltitudeMsl < _maxAltMsl - 1500 && s.AltitudeMsl < 9000) { phase = "APPROACH"; _levelSamples = 0; _descentSamples = 0; }
            else { _levelSamples++; _descentSamples = 0; phase = _loggedCruise || _levelSamples >= 60 ? "CRUISE" : "CLIMB"; }
        }
        else if (_wasAirborne && !_landed)
        {
            // Runs on the first ground sample after being airborne; later ground samples go to the
            // taxi-in branch until a go-around clears _landed.
            _landed = true;
            _landAlt = s.AltitudeMsl;
            // İniş hızı: sim'in touchdown VS değeri varsa o; yoksa son örneklerdeki en yumuşak negatif VS.
            double landVs;
            // A sim touchdown value is used when it is valid and non-zero, forced negative.
            // Otherwise, from the stored airborne rates plus the current one, such as [-850, -620,
            // -180, -40, 0], the negative value closest to zero is taken (-40); with no negatives,
            // the value of smallest magnitude is used.
            if (s.TouchdownFpm > -99999 && Math.Abs(s.TouchdownFpm) >= 1) landVs = -Math.Abs(s.TouchdownFpm);
            else { var candidates = new List<double>(_vsHist) { s.VerticalSpeedFpm }; var descents = candidates.Where(v => v < 0).ToList(); landVs = descents.Count > 0 ? descents.Max() : candidates.OrderBy(v => Math.Abs(v)).First(); }
            _landingRate = landVs;
            // Hard landing is judged only when the rules set a positive threshold.
            _hardLanding = _rules.HardLandingFpm > 0 && Math.Abs(_landingRate) > _rules.HardLandingFpm;
            phase = "LANDED";
        }
        else if (_wasAirborne)
        {
            // Arrival needs engines off and under 1 kt ground speed on four consecutive samples;
            // any other sample resets the count.
            _arrivedSamples = (!s.EnginesRunning && s.GroundSpeedKt < 1) ? _arrivedSamples + 1 : 0;
            phase = _arrivedSamples >= 4 ? "ARRIVED" : "TAXI IN";
        }
        else
        {
            // Before the first flight, the phase is TAXI OUT only with engines running, above 3 kt
            // and a body Z velocity not below -0.5 ft/s; otherwise PREFLIGHT.
            bool moving = s.BodyVelZFps < -0.5;
            phase = (s.EnginesRunning && s.GroundSpeedKt > 3 && !moving) ? "TAXI OUT" : "PREFLIGHT";
        }

        // The OFP load check runs once, on the first sample with a loaded flight, engines running,
        // on the ground and under 40 kt.
        if (!_loggedOfpLoad && _flight is not null && s.EnginesRunning && s.OnGround && s.GroundSpeedKt < 40)
        { _loggedOfpLoad = true; CheckOfpLoad(s); }

        // Altitude on the panel uses FlAlt, so a plausible pressure altitude wins over MSL.
        ShowTelemetry(phase, FlAlt(s), (int)s.GroundSpeedKt, (int)s.IasKt, s.VerticalSpeedFpm, s.FuelKg, s.QnhHpa);
        // After touchdown the landing value shows the measured rate in fpm.
        if (_landed) LandVal.Text = $"{(int)_landingRate} fpm";

        // Discord Rich Presence güncellemesi.
        try
        {
            // Presence text prefers the callsign over the flight number; when airborne it adds a
            // flight level (35,012 ft gives FL350) and the network when online. Any presence error
            // is swallowed so sample processing continues.
            var cs = (_flight?.Callsign ?? "").Trim();
            var acNo = (!string.IsNullOrEmpty(cs) ? cs : (_flight?.FlightNo?.Trim() ?? ""));
            var prefix = acNo.Length > 0 ? acNo + " · " : "";
            var details = prefix + _flight?.Dep + "→" + _flight?.Arr;
            var state = PhaseLabel(phase);
            int fl = (int)Math.Round(FlAlt(s) / 100.0);
            if (!s.OnGround && fl > 0) state += " · FL" + fl.ToString("D3");
            if (_platform == "IVAO" || _platform == "VATSIM") state += " · " + _platform;
            DiscordPresence.SetFlight(details, state, _flightStart);
        }
        catch { }

        // Overlay work, including the station lookup, runs only while the overlay window is open.
        if (_overlay is not null)
        {
            UpdateStation(s);
            PushOverlayIdentity();
            _overlay.SetLoad(_flight?.PlannedZfw, _flight?.PlannedBlockFuel, _flight?.PlannedPax, _flight?.PlannedBag, _flight?.PlannedCargo,
                _flight?.PlannedCi, _flight?.PlannedFinalRes, _flight?.PlannedDepTime);
            _overlay.SetGsx(GsxStatus(s));
            // Planned cruise altitude in feet becomes hundreds for the overlay: 37,000 gives 370;
            // a missing or non-positive plan gives null.
            var ofpCruiseFt = _flight?.PlannedCruiseAlt is > 0 ? (int?)Math.Round(_flight!.PlannedCruiseAlt!.Value / 100.0) : null;
            int? liveLandFpm = _landed ? (int?)Math.Round(_landingRate) : null;
            // DTG + ilerleme: büyük daire mesafesi.
            int dtgNm = -1, progPct = -1;
            // Distance to go needs arrival coordinates; progress also needs departure coordinates
            // and a route over 1 NM. With a 500 NM route and 125 NM to go, progress is 75%.
            if (_flight?.ArrLat is double ar && _flight.ArrLon is double ao)
            {
                double dtg = NmBetween(s.Latitude, s.Longitude, ar, ao);
                dtgNm = (int)Math.Round(dtg);
                if (_flight.DepLat is double dl && _flight.DepLon is double dlo)
                {
                    double total = NmBetween(dl, dlo, ar, ao);
                    if (total > 1) progPct = (int)Math.Round(Math.Clamp((total - dtg) / total * 100.0, 0, 100));
                }
            }
            // Magnetic heading is used when the sim reports one (not negative), otherwise true
            // heading; QNH is sent as -1 when unknown.
            _overlay.SetTelemetry((int)Math.Round(FlAlt(s)), ofpCruiseFt, (int)s.IasKt, (int)s.GroundSpeedKt, (int)s.VerticalSpeedFpm,
                liveLandFpm, s.Com1Mhz, s.Squawk, (int)Math.Round(s.MagHeadingDeg >= 0 ? s.MagHeadingDeg : s.HeadingDeg),
                dtgNm, progPct, s.FuelKg, s.QnhHpa > 0 ? (int)Math.Round(s.QnhHpa) : -1, s.Com1StandbyMhz);
        }
        // Returns at once unless 60 seconds have passed since the last platform check.
        MaybeCheckPlatform();
        // Heading is shown as three digits, for example 7.6° as "007°".
        HdgVal.Text = $"{(int)((s.MagHeadingDeg >= 0 ? s.MagHeadingDeg : s.HeadingDeg)):000}°";
        // The stepper, progress, chips and score read counters updated earlier in this method, and
        // HandleLog compares them against last sample's values, so these calls stay after the
        // counter updates.
        UpdateStepper(phase);
        UpdateProgress(s);
        UpdateChips();
        UpdateScore();
        HandleLog(phase, s, prev);
        // Switch rules need switch data; change logging also needs it on the previous sample and a
        // positive dt, so the first sample after a gap is skipped.
        if (s.SwitchesAvail) CheckSwitches(phase, s);
        if (s.SwitchesAvail && prev is not null && prev.SwitchesAvail && dt > 0) LogSwitchChanges(prev, s);

        // Position reports go out at most every 20 seconds and are not awaited, so a slow request
        // does not hold up the UI thread.
        if ((now - _lastLivePost).TotalSeconds >= 20)
        {
            _lastLivePost = now;
            _ = Session.Api.ReportPositionAsync(s.Latitude, s.Longitude, (int)s.HeadingDeg, phase,
                                                _flight?.Dep, _flight?.Arr, _flight?.FlightNo, _flight?.SimbriefType);
        }

        // PIREP tamamlandıktan sonra state kaydı yapılmaz;
        // aksi halde biten uçuşa resume önerilir.
        if (!_complete && (now - _lastStateSave).TotalSeconds >= 8)
        { _lastStateSave = now; SaveState(); }
        // ═══════════════════════════ VARIŞ BLOĞU ═══════════════════════════
        // Varış: simülatör bağlantısı kesilir, PIREP gönderimi açılır.
        if (phase == "ARRIVED" && !_complete)
        {
            // Runs once per flight: disconnects the sim, stops the clock and pulse, fills the
            // progress bar, enables filing and shows the flags.
            _complete = true;
            _sim?.Disconnect(); _uiTimer?.Stop();
            StopRecPulse();
            ProgDone.Width = new GridLength(100, GridUnitType.Star);
            // Star widths are used as a ratio; the tiny non-zero remainder keeps the left column
            // present.
            ProgLeft.Width = new GridLength(0.0001, GridUnitType.Star);
            FileBtn.IsEnabled = true; ShowFlags();
            // AutoSubmitOnArrival true → PIREP otomatik gönderilir.
            if (_rules.AutoSubmitOnArrival) _ = SubmitAsync();
        }
    }

    /// <summary>
    /// Airborne sim-seconds rounded to minutes, never below 1: 20 s gives 1 and 3700 s gives 62.
    /// </summary>
    private int FlightMinutes() => Math.Max(1, (int)Math.Round(_airborneSimSec / 60.0));

    /// <summary>Bütünlük notları + puan (0-100). Bütünlüğü bozan her şey puandan düşer.</summary>
    private (string? Notes, int Score, List<string> Flags) BuildIntegrity()
    {
        // Starts at 100 and subtracts per issue; hard landing, two teleports and four pauses give
        // 100 − 20 − 20 − 10 = 50.
        int mins = FlightMinutes();
        var flags = new List<string>();
        int score = 100;

        // Short flights are flagged only when the rules set a positive minimum.
        if (_rules.MinFlightTimeMin > 0 && mins < _rules.MinFlightTimeMin) { flags.Add(string.Format(Loc.T("ops_flag_short"), mins, _rules.MinFlightTimeMin)); score -= 15; }
        if (_hardLanding) { flags.Add(string.Format(Loc.T("ops_flag_hard"), (int)Math.Abs(_landingRate), _rules.HardLandingFpm)); score -= 20; }
        // Teleports cost 10 points each, capped at 30.
        if (_teleportCount > 0) { flags.Add(string.Format(Loc.T("ops_flag_teleport"), _teleportCount)); score -= Math.Min(30, _teleportCount * 10); }
        // Acceleration is flagged only after 30 accelerated real seconds; the cost is 3 points per
        // rounded minute, capped at 25, so 240 s costs 12.
        if (_accelRealSec >= 30) { flags.Add(string.Format(Loc.T("ops_flag_accel"), Math.Max(1, _accelCount))); score -= Math.Min(25, (int)Math.Round(_accelRealSec / 60.0) * 3); }
        // Overspeed costs one point per five samples by integer division, capped at 20: 12 samples
        // cost 2, while 4 samples are flagged but cost nothing.
        if (_overspeedCount > 0) { flags.Add(string.Format(Loc.T("ops_flag_overspeed"), _overspeedCount, (int)VmoKt)); score -= Math.Min(20, _overspeedCount / 5); }
        // Up to three pauses are tolerated; the fourth flags and costs a flat 10.
        if (_pauseCount > 3) { flags.Add(string.Format(Loc.T("ops_flag_pause"), _pauseCount)); score -= 10; }
        if (_brakeViol > 0) { flags.Add(Loc.T("ops_sw_brake")); score -= 10; }
        // Thresholds of 20 and 40 samples match those at which CheckSwitches writes the light,
        // strobe and beacon warnings.
        if (_lightViol > 20) { flags.Add(Loc.T("ops_sw_landlight")); score -= 3; }
        if (_strobeViol > 20) { flags.Add(Loc.T("ops_sw_strobe")); score -= 2; }
        if (_beaconViol > 40) { flags.Add(Loc.T("ops_sw_beacon")); score -= 2; }

        // Clamped to 0–100; the notes are the flags joined with "; ", or null when there are none.
        score = Math.Clamp(score, 0, 100);
        return (flags.Count > 0 ? string.Join("; ", flags) : null, score, flags);
    }

    private void ShowFlags()
    {
        // With no flags the line shows the localized clean text with the score in the theme's
        // accent colour; otherwise it lists the flags and ends with the score out of 100.
        var (_, score, flags) = BuildIntegrity();
        if (flags.Count == 0)
        {
            FlagsText.Text = string.Format(Loc.T("ops_clean"), score);
            // A resource reference, rather than a fixed brush, lets the colour follow theme
            // changes.
            FlagsText.SetResourceReference(TextBlock.ForegroundProperty, "Brush.Accent");
        }
        else
        {
            FlagsText.Text = "⚠ " + string.Join("  ·  ", flags) + $"  ·  {score}/100";
            FlagsText.Foreground = Amber;
        }
        FlagsText.Visibility = Visibility.Visible;
    }

    // ==================================================== SUBMISSION ==============================================
    private void File_Click(object sender, RoutedEventArgs e) => SubmitAsync(); // Manuel gönderim.

    /// <summary>
    /// Asks first; on yes it deletes the saved state, stops the session, closes the overlay,
    /// returns to setup and fetches the next booking.
    /// </summary>
    private async void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(Loc.T("ops_cancel_confirm"), Loc.T("ops_cancel_flight"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        ClearState(); StopAll();
        _overlay?.Close();
        ResetToSetup(); await RefreshBooking();
    }

    // ==================================================== OVERLAY ==============================================
    private void Overlay_Click(object sender, RoutedEventArgs e)
    {
        // Tek overlay penceresi: açıksa kapatılır.
        if (_overlay is null)
        {
            // Toggle: a click opens the overlay if none exists, otherwise closes it, and the
            // Closed handler clears the field so the next click creates a new window.
            _overlay = new StreamOverlayWindow();
            _overlay.Closed += (_, _) => _overlay = null;
            _overlay.SetTheme(Session.Me?.Airline?.ThemeColor);
            _overlay.SetPlatform(_platform, _stationShown);
            _overlay.Show();
            // Identity is pushed after Show; route, telemetry and station follow from the next
            // sample.
            PushOverlayIdentity();
        }
        else _overlay.Close();
    }

    /// <summary>
    /// Sends flight number, callsign, airline and aircraft to the overlay; a missing callsign is
    /// built from the airline ICAO code and the flight number, for example "XXX" and "123" give
    /// "XXX123".
    /// </summary>
    private void PushOverlayIdentity()
    {
        if (_overlay is null) return;
        var flightNo = DisplayFlightNo() ?? "—";
        var callsign = (_flight?.Callsign ?? "").Trim();
        if (string.IsNullOrWhiteSpace(callsign))
        {
            var airIcao = (Session.Me?.Airline?.Icao ?? "").Trim().ToUpperInvariant();
            var num = _flight?.FlightNo?.Trim() ?? "";
            callsign = (airIcao + num).Trim();
        }
        _overlay.SetIdentity(flightNo, callsign,
            Session.Me?.Airline?.Name ?? "dradeTo",
            _flight?.AircraftIcao ?? (_flight?.AircraftDisplay ?? ""),
            _flight?.Dep, _flight?.Arr, _flight?.DepName, _flight?.ArrName);
    }

    // ==================================================== ATC STATION DETECTION ==============================================
    // Aktif COM1 frekansındaki ATC istasyonu VATSIM transceivers-data veya IVAO whazzup verisinden bulunur.
    private void MaybeCheckPlatform()
    {
        // The timestamp is set before the fetch starts, so failed or slow checks also wait 60
        // seconds before the next one.
        if ((DateTime.UtcNow - _lastPlatformCheck).TotalSeconds < 60) return;
        _lastPlatformCheck = DateTime.UtcNow;
        string? vid = Session.Me?.User?.VatsimId?.Trim();
        string? iid = Session.Me?.User?.IvaoId?.Trim();
        // With neither network ID set, the platform goes OFFLINE at once and no request is made.
        if (string.IsNullOrWhiteSpace(vid) && string.IsNullOrWhiteSpace(iid)) { _platform = "OFFLINE"; _atcStations = []; _stationShown = ""; return; }
        // Network requests run on the thread pool; results are applied on the UI thread through
        // the dispatcher.
        _ = Task.Run(async () =>
        {
            var (r, atc) = await DetectPlatformAsync(vid, iid);
            try
            {
                Dispatcher.Invoke(() =>
                {
                    // A single OFFLINE result is tolerated; the second in a row clears the
                    // platform and the station list. _flightNetwork is never cleared here.
                    if (r == "ERROR") return; // Önceki durum korunur (geçici kesinti olabilir).
                    if (r == "VATSIM" || r == "IVAO") 
                    { 
                        _platform = r; _flightNetwork = r; _atcStations = atc; _offlineStreak = 0;
                    }
                    else { _offlineStreak++; if (_offlineStreak >= 2) { _platform = "OFFLINE"; _atcStations = []; } }
                    // The overlay gets the current platform and the last debounced station name
                    // after every completed check.
                    _overlay?.SetPlatform(_platform, _stationShown);
                });
            }
            catch { } // Window closed
        });
    }

    /// <summary>
    /// Station lookup runs only while online and with COM1 inside 118–137 MHz. 122.8 within 0.011
    /// MHz reads as UNICOM. Otherwise, among transceivers on the tuned frequency, the nearest one
    /// in range wins, and one out of range is used only if nothing is in range and it lies within
    /// 900 NM.
    /// </summary>
    private void UpdateStation(SimSnapshot s)
    {
        var raw = "";
        if ((_platform == "IVAO" || _platform == "VATSIM") && s.Com1Mhz >= 118 && s.Com1Mhz <= 137)
        {
            if (Math.Abs(s.Com1Mhz - 122.8) < 0.011) raw = "UNICOM";
            else if (_atcStations.Count > 0)
            {
                double best = double.MaxValue;
                bool inRange = false;
                foreach (var (cs, f, lat, lon, rng) in _atcStations)
                {
                    if (Math.Abs(f - s.Com1Mhz) > 0.011) continue;
                    double d = NmBetween(s.Latitude, s.Longitude, lat, lon);
                    if (d <= rng) { if (!inRange || d < best) { best = d; raw = cs; inRange = true; } }
                    else if (!inRange && d < best && d <= 900) { best = d; raw = cs; }
                }
            }
        }
        // The shown name changes only after the same raw value on three consecutive samples; an
        // empty value is debounced too, so tuning away clears the name after three samples; the
        // counter stops at 3.
        if (raw == _stationPend) { if (_stationCount < 3 && ++_stationCount == 3) _stationShown = FriendlyName(_stationPend); }
        else { _stationPend = raw; _stationCount = 1; }
    }

    /// <summary>
    /// Builds the overlay's boarding or deboarding line from the sim's board and deboard states and
    /// counts; 90 of 180 passengers with cargo at 40 gives "Boarding 90/180 · %40", and an empty
    /// string when neither state matches.
    /// </summary>
    private static string GsxStatus(SimSnapshot s)
    {
        if (s.GsxBoardState == 4 || s.GsxBoardState == 5)
        {
            int pt = Math.Max(0, s.GsxPaxTotal), pb = Math.Max(0, s.GsxPaxBoarded), bc = Math.Max(0, s.GsxBoardCargoPct);
            return pt <= 0 ? $"Boarding · %{bc}" : $"Boarding {pb}/{pt} · %{bc}";
        }
        if (s.GsxDeboardState == 4 || s.GsxDeboardState == 5)
        {
            int pt = Math.Max(0, s.GsxPaxTotal), pd = Math.Max(0, s.GsxPaxDeboarded), dc = Math.Max(0, s.GsxDeboardCargoPct);
            return pt <= 0 ? $"Deboarding · %{dc}" : $"Deboarding {pd}/{pt} · %{dc}";
        }
        return "";
    }

    // Tesis türüne göre etkin istasyon menzili (NM).
    private static double TypeRange(string cs)
    {
        // Range in NM from the callsign suffix: 15 for DEL/GND, 35 for TWR, 70 for APP/DEP, 450
        // for CTR/FSS/FIR, and 90 for anything else.
        var c = cs.ToUpperInvariant();
        if (c.EndsWith("_DEL") || c.EndsWith("_GND")) return 15;
        if (c.EndsWith("_TWR")) return 35;
        if (c.EndsWith("_APP") || c.EndsWith("_DEP")) return 70;
        if (c.EndsWith("_CTR") || c.EndsWith("_FSS") || c.EndsWith("_FIR")) return 450;
        return 90;
    }

    // VATSpy.dat: [Airports] ve [FIRs] bölümlerinden callsign öneki → ad eşlemesi yüklenir.
    private static Dictionary<string, string>? _aptName, _firName;
    /// <summary>
    /// Loads the prefix-to-name tables once. Lines are trimmed; blank and ';' lines are skipped,
    /// "[...]" lines set the section, and other lines are split on '|'. Airports map field 0 and,
    /// if free, field 4 to a shortened name; FIRs map field 0 to field 1.
    /// </summary>
    private static void EnsureVatspy()
    {
        if (_aptName is not null) return;
        var apt = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var fir = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Assets", "VATSpy.dat");
            if (File.Exists(path))
            {
                string cur = "";
                foreach (var raw in File.ReadLines(path))
                {
                    var ln = raw.Trim();
                    if (ln.Length == 0 || ln[0] == ';') continue;
                    if (ln[0] == '[') { cur = ln; continue; }
                    var p = ln.Split('|');
                    if (cur == "[Airports]" && p.Length >= 2 && p[0].Length > 0)
                    { var nm = ShortenApt(p[1]); apt[p[0]] = nm; if (p.Length >= 5 && p[4].Length > 0 && !apt.ContainsKey(p[4])) apt[p[4]] = nm; }
                    else if (cur == "[FIRs]" && p.Length >= 2 && p[0].Length > 0 && p[1].Trim().Length > 0)
                        fir[p[0]] = p[1].Trim();
                }
            }
        }
        catch { }
        // The tables are assigned even when the file is missing or reading failed, so the load is
        // not retried and lookups fall back to the raw callsign.
        _aptName = apt; _firName = fir;
    }

    /// <summary>
    /// Removes at most one trailing suffix, the first that matches in list order: "Example
    /// International Airport" becomes "Example International".
    /// </summary>
    private static string ShortenApt(string n)
    {
        n = n.Trim();
        string[] suf = { " Airport", " International", " Intl", " Airbase", " Air Base" };
        foreach (var s in suf) if (n.EndsWith(s, StringComparison.OrdinalIgnoreCase)) { n = n.Substring(0, n.Length - s.Length).Trim(); break; }
        return n;
    }

    /// <summary>
    /// Turns "ABCD_TWR" into "&lt;name&gt; Tower" using the first and last underscore parts, so
    /// "ABCD_N_APP" also resolves through "ABCD". CTR and FSS look in the FIR table first, other
    /// types in the airport table first; unknown suffixes or unknown prefixes return the callsign
    /// unchanged.
    /// </summary>
    private static string FriendlyName(string callsign)
    {
        if (string.IsNullOrEmpty(callsign) || callsign == "UNICOM") return callsign;
        var parts = callsign.Split('_');
        if (parts.Length < 2) return callsign;
        var prefix = parts[0];
        var typeCs = parts[parts.Length - 1].ToUpperInvariant();
        string type = typeCs switch { "DEL" => "Delivery", "GND" => "Ground", "TWR" => "Tower", "APP" => "Approach", "DEP" => "Departure", "CTR" => "Control", "FSS" or "RDO" => "Radio", "ATIS" => "ATIS", _ => "" };
        if (type.Length == 0) return callsign;

        EnsureVatspy();
        bool isAreaCtrl = typeCs == "CTR" || typeCs == "FSS";
        string? name = isAreaCtrl
            ? (_firName!.TryGetValue(prefix, out var fo) ? fo : null) ?? (_aptName!.TryGetValue(prefix, out var ao) ? ao : null)
            : (_aptName!.TryGetValue(prefix, out var an) ? an : null) ?? (_firName!.TryGetValue(prefix, out var fo2) ? fo2 : null);
        return name is not null ? name + " " + type : callsign;
    }

    /// <summary>Pilotun VATSIM/IVAO'da çevrimiçi olup olmadığını ve frekanstaki ATC istasyonlarını bulur.</summary>
    private static async Task<(string result, List<(string cs, double f, double lat, double lon, double r)> atc)> DetectPlatformAsync(string? vid, string? iid)
    {
        var atc = new List<(string cs, double f, double lat, double lon, double r)>();
        bool fetched = false;
        if (!string.IsNullOrWhiteSpace(vid))
        {
            try
            {
                // The base host can be replaced through the DRADETO_FEEDS_URL environment
                // variable; the path stays the same.
                var data = await _httpPlat.GetStringAsync((_feedsUrl ?? "https://data.vatsim.net") + "/v3/vatsim-data.json");
                fetched = true;
                using var doc = System.Text.Json.JsonDocument.Parse(data);
                bool online = false;
                // The pilot's CID is compared as text against each entry's cid value.
                if (doc.RootElement.TryGetProperty("pilots", out var pl))
                    foreach (var p in pl.EnumerateArray()) if (p.TryGetProperty("cid", out var c) && c.ToString() == vid) { online = true; break; }
                if (online)
                {
                    // Controllers are mapped from callsign to visual range; facility 0 entries are
                    // skipped and a missing range is stored as 0.
                    var rng = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                    // -----------------------------------  Kontrolörler ve görüş menzilleri ------------------------------
                    if (doc.RootElement.TryGetProperty("controllers", out var cl))
                        foreach (var s in cl.EnumerateArray())
                        {
                            if (!s.TryGetProperty("callsign", out var csEl)) continue;
                            var cs = csEl.GetString() ?? ""; if (cs.Length == 0) continue;
                            if (s.TryGetProperty("facility", out var f) && f.ValueKind == JsonValueKind.Number && f.GetInt32() == 0) continue;
                            rng[cs] = s.TryGetProperty("visual_range", out var r) && r.ValueKind == JsonValueKind.Number ? r.GetDouble() : 0;
                        }
                    try
                    {
                        // Transceivers come from a second feed; if it fails, VATSIM is still
                        // returned with whatever stations were collected.
                        using var j = System.Text.Json.JsonDocument.Parse(await _httpPlat.GetStringAsync((_feedsUrl ?? "https://data.vatsim.net") + "/v3/transceivers-data.json"));
                        foreach (var s in j.RootElement.EnumerateArray())
                        {
                            if (!s.TryGetProperty("callsign", out var csEl)) continue;
                            var cs = csEl.GetString() ?? ""; if (!rng.TryGetValue(cs, out var visualRange)) continue;
                            // A visual range above 5 NM is used, capped at 1000; otherwise the
                            // range comes from the callsign suffix.
                            double eff = visualRange > 5 ? Math.Min(visualRange, 1000) : TypeRange(cs);
                            if (!s.TryGetProperty("transceivers", out var ts)) continue;
                            // Transceiver frekansı Hz cinsinden; konum latDeg/lonDeg.
                            foreach (var t in ts.EnumerateArray())
                            {
                                // Frequencies arrive in Hz, so 118700000 becomes 118.7 MHz;
                                // transceivers at exactly 0,0 or outside 118–137 MHz are dropped.
                                double f = t.TryGetProperty("frequency", out var fe) ? fe.GetDouble() / 1e6 : 0;
                                double lat = t.TryGetProperty("latDeg", out var la) ? la.GetDouble() : 0;
                                double lon = t.TryGetProperty("lonDeg", out var lo) ? lo.GetDouble() : 0;
                                if (f >= 118 && f <= 137 && (lat != 0 || lon != 0)) atc.Add((cs, f, lat, lon, eff));
                            }
                        }
                    } catch { }
                    // A parse error after the VATSIM download lands in the catch below, so the
                    // IVAO check still runs and the result is not "ERROR".
                    return ("VATSIM", atc);
                }
            }
            catch { }
        }
        if (!string.IsNullOrWhiteSpace(iid))
        {
            try
            {
                // IVAO whazzup lists pilots and ATC under "clients".
                var data = await _httpPlat.GetStringAsync((_feedsUrl ?? "https://api.ivao.aero") + "/v2/tracker/whazzup");
                fetched = true;
                using var j = System.Text.Json.JsonDocument.Parse(data);
                if (j.RootElement.TryGetProperty("clients", out var cl))
                {
                    bool online = false;
                    if (cl.TryGetProperty("pilots", out var plts))
                        foreach (var p in plts.EnumerateArray()) if (p.TryGetProperty("userId", out var u) && u.ToString() == iid) { online = true; break; }
                    if (online && cl.TryGetProperty("atcs", out var atcs))
                        foreach (var a in atcs.EnumerateArray())
                        {
                            var cs = a.TryGetProperty("callsign", out var c) ? c.GetString() ?? "" : "";
                            if (cs.Length == 0) continue;
                            // The frequency may be a JSON number or a string; strings are parsed
                            // with invariant culture, so "118.700" is 118.7 on any locale.
                            double frq = 0; if (a.TryGetProperty("atcSession", out var atcSess) && atcSess.TryGetProperty("frequency", out var fe))
                                // Kültürden bağımsız frekans ayrıştırma (InvariantCulture).
                                frq = fe.ValueKind == JsonValueKind.Number ? fe.GetDouble() : double.TryParse(fe.GetString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var dd) ? dd : 0;
                            double lat = 0, lon = 0;
                            if (a.TryGetProperty("lastTrack", out var tk))
                            { if (tk.TryGetProperty("latitude", out var la)) lat = la.GetDouble(); if (tk.TryGetProperty("longitude", out var lo)) lon = lo.GetDouble(); }
                            // IVAO ranges always come from the callsign suffix; coordinates stay 0
                            // when lastTrack is missing.
                            if (frq >= 118 && frq <= 137) atc.Add((cs, frq, lat, lon, TypeRange(cs)));
                        }
                    // When the pilot is not found on IVAO, the loop falls through to the OFFLINE
                    // or ERROR result.
                    if (online) return ("IVAO", atc);
                }
            }
            catch { }
        }
        return (fetched ? "OFFLINE" : "ERROR", atc);
    }

    // ==================================================== PIREP GÖNDERİMİ ==============================================

    private async Task SubmitAsync()
    {
        // Filing needs at least one sample plus an aircraft, departure and arrival on the loaded
        // flight; otherwise a field error is shown.
        if (_last is null) return;
        if (_flight is null || string.IsNullOrEmpty(_flight.AircraftId) || string.IsNullOrWhiteSpace(_flight.Dep) || string.IsNullOrWhiteSpace(_flight.Arr))
        { Status.Text = Loc.T("ops_err_fields"); Status.Visibility = Visibility.Visible; return; }
        // The button stays disabled while the request runs and is enabled again only when
        // submission fails.
        FileBtn.IsEnabled = false;
        var (notes, score, _) = BuildIntegrity();
        // Yakıt referansı: yerde motorlar çalışırken görülen en yüksek yakıt, yoksa ilk örnek.
        double endFuel = _groundMaxFuel > 0 ? _groundMaxFuel : _startFuel;
        // Distance prefers the flown total, else the great-circle between first and last track
        // point; fuel used is the reference minus current fuel, never negative (8200 − 2950 = 5250
        // kg); ZFW is total weight minus fuel (64,000 − 3,000 = 61,000 kg), else the OFP plan;
        // events are reversed so the oldest comes first.
        var req = new CreatePirepRequest
        {
            AircraftId = _flight.AircraftId,
            FlightNumber = string.IsNullOrWhiteSpace(_flight.FlightNo) ? null : _flight.FlightNo!.Trim().ToUpperInvariant(),
            DptAirportId = _flight.Dep.Trim().ToUpperInvariant(),
            ArrAirportId = _flight.Arr.Trim().ToUpperInvariant(),
            FlightTime = FlightMinutes(),
            Distance = Math.Round(_flownNm > 0 ? _flownNm : Haversine()),
            FuelUsed = endFuel > 0 ? Math.Max(0, Math.Round(endFuel - _last.FuelKg)) : null,
            BlockFuel = endFuel > 0 ? Math.Round(endFuel) : _flight?.PlannedBlockFuel is > 0 ? _flight.PlannedBlockFuel : null,
            // ZFW: simden okunabiliyorsa gerçek değer, yoksa OFP planı.
            Zfw = (_last.TotalWeightKg > 0 && _last.FuelKg > 0)
                ? Math.Round(_last.TotalWeightKg - _last.FuelKg)
                : _flight?.PlannedZfw is > 0 ? _flight.PlannedZfw : null,
            LandingRate = Math.Round(_landingRate),
            Source = "opslink", Sim = _simName, Network = string.IsNullOrEmpty(_flightNetwork) ? _platform : _flightNetwork, 
            Notes = notes, Score = score, Track = new List<TrackPoint>(_track),
            Events = _events.Reverse().Select(ev => new PirepEvent { Time = ev.Time, Icon = ev.Icon, Text = ev.Text }).ToList(),
        };
        try
        {
            // On success the status stays visible for 1.6 s before the page resets to setup with
            // the next booking.
            await Session.Api.SubmitPirepAsync(req);
            Status.Text = Loc.T("ops_filed"); Status.Visibility = Visibility.Visible;
            await Task.Delay(1600); await ResetAfterFileAsync();
        }
        catch (Exception ex) { Status.Text = ex.Message; Status.Visibility = Visibility.Visible; FileBtn.IsEnabled = true; }
    }

    // OFP yükü ile simdeki gerçek yakıt/ZFW karşılaştırılır ve sonuç olay akışına yazılır.
    private void CheckOfpLoad(SimSnapshot s)
    {
        // Fuel tolerance is the larger of 500 kg and 3% of plan, so 12,000 kg allows ±500 and
        // 20,000 kg allows ±600; ZFW tolerance is the larger of 1000 kg and 2%, so 60,000 kg
        // allows ±1200.
        var f = _flight; if (f is null) return;
        // Yakıt: OFP blok yakıtı vs. gerçek yakıt
        if (f.PlannedBlockFuel is int pb && pb > 0 && s.FuelKg > 0)
        {
            // diff is actual minus planned, shown with a leading "+" when positive.
            int actual = (int)Math.Round(s.FuelKg); int diff = actual - pb;
            int tol = Math.Max(500, (int)(pb * 0.03));
            if (Math.Abs(diff) <= tol) AddLog("⛽", string.Format(Loc.T("ops_ofp_fuel_ok"), actual), Green);
            else AddLog("⛽", string.Format(Loc.T("ops_ofp_fuel_off"), (diff > 0 ? "+" : "") + diff, actual, pb), Amber);
        }
        // ZFW: OFP plan ZFW vs. gerçek (total-fuel)
        if (f.PlannedZfw is int pz && pz > 0 && s.TotalWeightKg > 0 && s.FuelKg > 0)
        {
            int actual = (int)Math.Round(s.TotalWeightKg - s.FuelKg); int diff = actual - pz;
            int tol = Math.Max(1000, (int)(pz * 0.02));
            if (Math.Abs(diff) <= tol) AddLog("⚖", string.Format(Loc.T("ops_ofp_zfw_ok"), actual), Green);
            else AddLog("⚖", string.Format(Loc.T("ops_ofp_zfw_off"), (diff > 0 ? "+" : "") + diff, actual, pz), Amber);
        }
    }

    /// <summary>
    /// Each rule adds to its counter on every matching sample and logs a warning once; brake and
    /// beacon apply on the ground too, landing lights only below 10,000 ft MSL in the air, strobes
    /// in the air at any altitude.
    /// </summary>
    private void CheckSwitches(string phase, SimSnapshot s)
    {
        // Parking brake set while on the ground above 40 kt is counted, and a single sample is
        // enough to cost points in BuildIntegrity.
        if (_rules.FlagParkingBrakeTakeoff && s.OnGround && s.GroundSpeedKt > 40 && s.ParkingBrake)
        { _brakeViol++; if (!_logBrake) { _logBrake = true; AddLog("⚠", Loc.T("ops_sw_brake"), Amber); } }
        // -----------------------------  Motorlar çalışırken beacon kapalı -----------------------------------
        if (_rules.FlagBeaconEngines && s.EnginesRunning && !s.BeaconLight)
        { _beaconViol++; if (!_logBeacon && _beaconViol > 40) { _logBeacon = true; AddLog("⚠", Loc.T("ops_sw_beacon"), Amber); } }
        if (!s.OnGround)
        {
            if (_rules.FlagLandingLights && s.AltitudeMsl < 10000 && !s.LandingLight)
            { _lightViol++; if (!_logLight && _lightViol > 20) { _logLight = true; AddLog("⚠", Loc.T("ops_sw_landlight"), Amber); } }
            if (_rules.FlagStrobeAirborne && !s.StrobeLight)
            { _strobeViol++; if (!_logStrobe && _strobeViol > 20) { _logStrobe = true; AddLog("⚠", Loc.T("ops_sw_strobe"), Amber); } }
        }
    }

    // Switch değişimlerini olay akışına ekler.
    private void LogSwitchChanges(SimSnapshot prev, SimSnapshot s)
    {
        // Every switch goes through Confirmed, so a change is logged only after holding for three
        // samples; gear needs a valid percentage and spoilers are logged only in the air.
        if (Confirmed("eng", s.EnginesRunning)) AddLog("⚙", Loc.T(s.EnginesRunning ? "ops_swc_eng_on" : "ops_swc_eng_off"), LogInfo);
        if (Confirmed("brake", s.ParkingBrake)) AddLog("🅿", Loc.T(s.ParkingBrake ? "ops_swc_brake_set" : "ops_swc_brake_rel"), LogInfo);
        if (s.GearPct >= 0 && Confirmed("gear", s.GearPct > 50)) AddLog("🛞", Loc.T(s.GearPct > 50 ? "ops_swc_gear_dn" : "ops_swc_gear_up"), LogInfo);
        if (!s.OnGround && s.SpoilersPct >= 0 && Confirmed("spoiler", s.SpoilersPct > 5)) AddLog("🛑", Loc.T(s.SpoilersPct > 5 ? "ops_swc_spoiler_on" : "ops_swc_spoiler_off"), LogInfo);
        LogToggle("beacon", s.BeaconLight, "💡", "ops_swn_beacon");
        LogToggle("strobe", s.StrobeLight, "💡", "ops_swn_strobe");
        LogToggle("landing", s.LandingLight, "💡", "ops_swn_landing");
        LogToggle("nav", s.NavLight, "💡", "ops_swn_nav");
        LogToggle("ap", s.Autopilot, "🎛", "ops_swn_ap");
        LogToggle("belt", s.SeatbeltSign, "🔔", "ops_swn_belt");
    }

    /// <summary>
    /// Logs a confirmed on/off change of one switch using the shared on/off text filled with the
    /// switch's localized name.
    /// </summary>
    private void LogToggle(string key, bool live, string icon, string nameKey)
    {
        if (Confirmed(key, live)) AddLog(icon, string.Format(Loc.T(live ? "ops_swc_on" : "ops_swc_off"), Loc.T(nameKey)), LogInfo);
    }

    
    // ==================================================== PHASE / UI HELPERS ==============================================
    /// <summary>Bir switch yeni değerini ConfirmSamples ardışık örnek boyunca korursa değişim onaylanır.</summary>
    private bool Confirmed(string key, bool live)
    {
        // The first reading for a key only sets the baseline and is never logged. A differing
        // value must persist for three consecutive calls to become the new baseline and return
        // true: off, then on, on, on reports true on the third. Any matching reading cancels the
        // pending change.
        if (!_swState.TryGetValue(key, out var stable)) { _swState[key] = live; _swPend.Remove(key); return false; }
        if (live == stable) { _swPend.Remove(key); return false; }
        _swPend.TryGetValue(key, out var n); n++;
        if (n >= ConfirmSamples) { _swState[key] = live; _swPend.Remove(key); return true; }
        _swPend[key] = n; return false;
    }

    /// <summary>Faz kodlarını yerelleştirilmiş etiketlere çevirir.</summary>
    private static string PhaseLabel(string phase) => phase switch
    {
        "TAXI OUT" => Loc.T("ops_ph_taxiout"),
        "CLIMB" => Loc.T("ops_ph_climb"),
        "CRUISE" => Loc.T("ops_ph_cruise"),
        "DESCENT" => Loc.T("ops_ph_descent"),
        "APPROACH" => Loc.T("ops_ph_approach"),
        "LANDED" => Loc.T("ops_ph_landed"),
        "TAXI IN" => Loc.T("ops_ph_taxiin"),
        "ARRIVED" => Loc.T("ops_ph_arrived"),
        _ => Loc.T("ops_ph_preflight"),
    };

    // -------------------- UI PULSE ANIMATION CONTROL --------------------
    private void StartRecPulse()
    {
        // Fades the recording dot from full to 20% opacity over 0.85 s and back, repeating until
        // stopped.
        var anim = new DoubleAnimation(1.0, 0.2, new Duration(TimeSpan.FromSeconds(0.85)))
        { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever };
        RecDot.BeginAnimation(OpacityProperty, anim);
    }
    /// <summary>
    /// Passing null removes the animation; opacity is then set back to 1 so the dot does not stay
    /// faded.
    /// </summary>
    private void StopRecPulse() { RecDot.BeginAnimation(OpacityProperty, null); RecDot.Opacity = 1; }

    private void AddLog(string icon, string text, Brush color)
    {
        // Entries are stamped with UTC time as "HH:mm:ss" followed by "Z"; once there are more
        // than 200, the oldest are removed. Overlay toast errors are ignored.
        _events.Insert(0, new LogItem { Time = DateTime.UtcNow.ToString("HH:mm:ss") + "Z", Icon = icon, Text = text, Color = color });
        while (_events.Count > 200) _events.RemoveAt(_events.Count - 1); // En fazla 200 olay tutulur.
        try { _overlay?.ShowToast(icon, text); } catch { }
    }

    /// <summary>Olay logu için rüzgar ve dış hava sıcaklığı eki.</summary>
    private static string EnvText(SimSnapshot s)
    {
        // Wind needs both direction and speed not negative; the direction is rounded and folded
        // into 0–359, so 359.6° shows as "000". OAT is omitted at or below -900.
        string wind = s.WindDirDeg >= 0 && s.WindKt >= 0 ? $" · rüzgar {((int)Math.Round(s.WindDirDeg) % 360 + 360) % 360:000}/{(int)Math.Round(s.WindKt)}" : "";
        string oat = s.OatC > -900 ? $" · OAT {(int)Math.Round(s.OatC)}°C" : "";
        return wind + oat;
    }

    // Sayısal uçuş numarasına havayolu IATA öneki eklenir (ör. "2421" → "XX2421").
    private string? DisplayFlightNo()
    {
        // Returns null when there is no flight number, so callers show their own placeholder.
        var num = _flight?.FlightNo?.Trim();
        if (string.IsNullOrEmpty(num)) return null;
        var al = (Session.Me?.Airline?.Iata ?? "").Trim().ToUpperInvariant();
        // A number starting with a digit gets the airline IATA prefix: "XX" and "2421" give
        // "XX2421"; "XX2421" and numbers starting with letters are left unchanged.
        if (al != "" && char.IsDigit(num[0]) && !num.StartsWith(al, StringComparison.OrdinalIgnoreCase)) return al + num;
        return num;
    }

    /// <summary>
    /// Fills the route line and airport codes; on a fresh start it also clears the readouts, resets
    /// score and progress, and logs a waiting line.
    /// </summary>
    private void ResetLivePanel(bool resumed = false)
    {
        var flightNo = DisplayFlightNo();
        RouteLine.Text = _flight is not null ? _flight.Dep + " → " + _flight.Arr
            + (string.IsNullOrWhiteSpace(flightNo) ? "" : "  ·  " + flightNo)
            + (string.IsNullOrEmpty(_flight.AircraftDisplay) ? "" : "  ·  " + _flight.AircraftDisplay) : "";
        DepCode.Text = _flight?.Dep ?? "—";
        ArrCode.Text = _flight?.Arr ?? "—";
        if (!resumed)
        {
            ElapsedText.Text = "00:00"; ScoreVal.Text = "100"; ScoreVal.Foreground = Green;
            ProgInfo.Text = "";
            ProgDone.Width = new GridLength(0, GridUnitType.Star); ProgLeft.Width = new GridLength(100, GridUnitType.Star);
            AltVal.Text = SpdVal.Text = VsVal.Text = HdgVal.Text = FuelVal.Text = DistVal.Text = "—";
        }
        // A resumed session passes an empty phase, so the stepper shows the restored _maxStep
        // instead of jumping back to PREFLIGHT.
        UpdateStepper(resumed ? "" : "PREFLIGHT"); UpdateChips();
        if (!resumed) AddLog("📡", Loc.T("ops_waiting"), LogInfo);
    }

    private void UpdateElapsed()
    {
        // Wall-clock time since _flightStart, which is restored on resume; 3725 s shows as
        // "1:02:05" and 125 s as "02:05".
        TimeSpan el = DateTime.UtcNow - _flightStart;
        if (el < TimeSpan.Zero) el = TimeSpan.Zero;
        ElapsedText.Text = el.TotalHours >= 1 ? el.ToString(@"h\:mm\:ss") : el.ToString(@"mm\:ss");
    }

    private static string FormatHm(int min)
    {
        // Negative minutes show as 0; 45 gives "45m" and 135 gives "2h 15m".
        if (min < 0) min = 0; if (min < 60) return $"{min}m"; return $"{min / 60}h {min % 60:D2}m";
    }

    private void UpdateProgress(SimSnapshot s)
    {
        // Flown distance is shown rounded with thousands separators.
        DistVal.Text = $"{Math.Round(_flownNm):N0} NM";
        // Varışa kalan büyük daire mesafesine göre ilerleme.
        if (_flight?.ArrLat is double tLat && _flight?.ArrLon is double tLon && (tLat != 0 || tLon != 0))
        {
            // Departure coordinates of 0,0 count as missing, and the booked route length is used
            // as the total instead.
            double dLat = _flight?.DepLat ?? 0, dLon = _flight?.DepLon ?? 0;
            double total = (dLat != 0 || dLon != 0) ? NmBetween(dLat, dLon, tLat, tLon) : _routeNm;
            if (total > 1)
            {
                double left = NmBetween(s.Latitude, s.Longitude, tLat, tLon);
                double done = Math.Clamp((total - left) / total * 100.0, 0, 100);
                ProgDone.Width = new GridLength(done, GridUnitType.Star);
                ProgLeft.Width = new GridLength(Math.Max(0.0001, 100 - done), GridUnitType.Star);
                // After 30 airborne samples the speed is flown NM per airborne sim hour, so 300 NM
                // over 3600 sim-seconds is 300 kt; 150 NM left then gives a 30-minute ETE; under
                // 40 kt the ETE is a dash.
                double gs = _airborneSamples > 30 ? (_flownNm / Math.Max(0.0003, _airborneSimSec / 3600.0)) : s.GroundSpeedKt;
                string ete = gs > 40 ? FormatHm((int)Math.Round(left / gs * 60)) : "—";
                ProgInfo.Text = string.Format(Loc.T("ops_progress2"), (int)Math.Round(done), (int)Math.Round(left), ete);
                return;
            }
        }
        // Without arrival coordinates, progress is flown distance against the booked route length;
        // with neither, only the flown distance is shown.
        if (_routeNm > 1)
        {
            double done = Math.Clamp(_flownNm / _routeNm * 100.0, 0, 100);
            ProgDone.Width = new GridLength(done, GridUnitType.Star); ProgLeft.Width = new GridLength(Math.Max(0.0001, 100 - done), GridUnitType.Star);
            double left = Math.Max(0, _routeNm - _flownNm);
            double gs = _airborneSamples > 30 ? (_flownNm / Math.Max(0.0003, _airborneSimSec / 3600.0)) : s.GroundSpeedKt;
            string ete = gs > 40 ? FormatHm((int)Math.Round(left / gs * 60)) : "—";
            ProgInfo.Text = string.Format(Loc.T("ops_progress"), (int)Math.Round(_flownNm), (int)Math.Round(_routeNm), (int)Math.Round(left), ete);
        }
        else ProgInfo.Text = string.Format(Loc.T("ops_progress_flown"), (int)Math.Round(_flownNm));
    }

    /// <summary>Faz → adım göstergesi indeksi.</summary>
    private static int PhaseStep(string phase) => phase switch
    {
        "TAXI OUT" => 1, "CLIMB" => 2, "CRUISE" => 3, "DESCENT" => 4, "APPROACH" => 5,
        "LANDED" or "TAXI IN" or "ARRIVED" => 6, _ => 0,
    };

    /// <summary>
    /// The step never goes backwards: after landing, a go-around that returns to DESCENT still
    /// shows step 6. All bars up to the current index are lit and the current label is semi-bold.
    /// </summary>
    private void UpdateStepper(string phase)
    {
        int cur = Math.Max(_maxStep, PhaseStep(phase)); _maxStep = cur;
        var bars = new[] { StepBar0, StepBar1, StepBar2, StepBar3, StepBar4, StepBar5, StepBar6 };
        var txts = new[] { Step0, Step1, Step2, Step3, Step4, Step5, Step6 };
        for (int i = 0; i < 7; i++)
        {
            bool active = (i <= cur);
            bars[i].SetResourceReference(Border.BackgroundProperty, active ? "Brush.Accent" : "Brush.Field");
            txts[i].SetResourceReference(TextBlock.ForegroundProperty, active ? "Brush.TextPrimary" : "Brush.TextSecondary");
            txts[i].FontWeight = (i == cur) ? FontWeights.SemiBold : FontWeights.Normal;
        }
    }

    /// <summary>
    /// Chips light up when their count is positive; the pause chip lights only above three pauses,
    /// matching the scoring threshold, and the hard-landing chip shows the landing rate once
    /// landed.
    /// </summary>
    private void UpdateChips()
    {
        SetChip(Chip_Teleport, ChipN_Teleport, _teleportCount, _teleportCount.ToString());
        SetChip(Chip_Accel, ChipN_Accel, _accelCount, _accelCount.ToString());
        SetChip(Chip_Overspeed, ChipN_Overspeed, _overspeedCount, _overspeedCount.ToString());
        SetChip(Chip_Pause, ChipN_Pause, _pauseCount > 3 ? _pauseCount : 0, _pauseCount.ToString());
        SetChip(Chip_Hard, ChipN_Hard, _hardLanding ? 1 : 0, _landed ? $"{(int)Math.Abs(_landingRate)} fpm" : "—");
    }

    /// <summary>
    /// A positive count uses the fixed amber brushes; zero switches back to theme resource
    /// references so the neutral chip follows the theme.
    /// </summary>
    private void SetChip(Border chip, TextBlock n, int count, string text)
    {
        n.Text = text;
        if (count > 0) { chip.Background = AmberBg; chip.BorderBrush = AmberBorder; n.Foreground = Amber; }
        else { chip.Background = Brushes.Transparent; chip.SetResourceReference(Border.BorderBrushProperty, "Brush.Border"); n.SetResourceReference(TextBlock.ForegroundProperty, "Brush.TextSecondary"); }
    }

    /// <summary>
    /// Recomputes the whole integrity score each sample; 85 and above is green, 60 and above amber,
    /// below that red.
    /// </summary>
    private void UpdateScore()
    {
        var (_, score, _) = BuildIntegrity();
        ScoreVal.Text = score.ToString();
        ScoreVal.Foreground = score >= 85 ? Green : score >= 60 ? Amber : Red;
    }

    // -------------------- LIVE LOG PATH --------------------
    // Faz geçişleri ve önemli anlar olay akışına bir kez yazılır.
    private void HandleLog(string phase, SimSnapshot s, SimSnapshot? prev)
    {
        // Takeoff is logged on the ground-to-air transition; a session that started airborne has
        // already set the flag.
        if (prev is not null && prev.OnGround && !s.OnGround && !_loggedTakeoff)
        { _loggedTakeoff = true; AddLog("🛫", string.Format(Loc.T("ops_log_takeoff"), _flight?.Dep ?? ""), Green); }
        if (!s.OnGround)
        {
            // The climb through 10,000 ft is not logged while descending faster than 200 fpm; the
            // descent through 10,000 ft is logged only after the climb was.
            if (!_passed10kUp && s.AltitudeMsl >= 10000 && s.VerticalSpeedFpm > -200)
            { _passed10kUp = true; AddLog("⬆", Loc.T("ops_log_10k_up") + EnvText(s), LogInfo); }
            if (_passed10kUp && !_passed10kDown && s.AltitudeMsl < 10000 && s.VerticalSpeedFpm < 0)
            { _passed10kDown = true; AddLog("⬇", Loc.T("ops_log_10k_dn") + EnvText(s), LogInfo); }
        }
        switch (phase)
        {
            case "TAXI OUT":
                if (!_loggedTaxiOut) { _loggedTaxiOut = true; AddLog("🛞", Loc.T("ops_log_taxiout"), LogInfo); }
                break;
            case "CRUISE":
                if (!_loggedCruise)
                {
                    _loggedCruise = true;
                    // Cruise level comes from FlAlt; the Mach number is added when above 0.1.
                    int fl = (int)Math.Round(FlAlt(s) / 100.0);
                    AddLog("✈", string.Format(Loc.T("ops_log_cruise"), "FL" + fl.ToString("D3")) + (s.MachX > 0.1 ? " · M" + s.MachX.ToString("0.00") : "") + EnvText(s), LogInfo);
                    // Seyir irtifası OFP planıyla karşılaştırılır.
                    if (_flight?.PlannedCruiseAlt is int pc && pc > 0)
                    {
                        // Within 10 flight levels of plan counts as on plan: FL360 against a
                        // planned 37,000 ft (FL370) passes.
                        int pfl = (int)Math.Round(pc / 100.0);
                        if (Math.Abs(fl - pfl) <= 10) AddLog("🛫", string.Format(Loc.T("ops_ofp_cruise_ok"), "FL" + pfl.ToString("D3")), Green);
                        else AddLog("🛫", string.Format(Loc.T("ops_ofp_cruise_off"), "FL" + fl.ToString("D3"), "FL" + pfl.ToString("D3")), Amber);
                    }
                }
                break;
            case "DESCENT":
                if (!_loggedTod) { _loggedTod = true; AddLog("⤵", Loc.T("ops_log_tod") + EnvText(s), LogInfo); }
                break;
            case "APPROACH":
                if (!_loggedApproach) { _loggedApproach = true; AddLog("🛬", string.Format(Loc.T("ops_log_approach"), _flight?.Arr ?? ""), LogInfo); }
                break;
            case "LANDED":
                // Landing line is amber for a hard landing and green otherwise; the g value is
                // added when above 0.5.
                if (!_loggedLanding) { _loggedLanding = true; AddLog("🛬", string.Format(Loc.T("ops_log_landing"), (int)Math.Abs(_landingRate)) + (s.GForce > 0.5 ? " · " + s.GForce.ToString("0.0") + "g" : ""), _hardLanding ? Amber : Green); }
                break;
            case "TAXI IN":
                if (!_loggedTaxiIn) { _loggedTaxiIn = true; AddLog("🛞", Loc.T("ops_log_taxiin"), LogInfo); }
                break;
            case "ARRIVED":
                if (!_loggedArrived) { _loggedArrived = true; AddLog("🏁", string.Format(Loc.T("ops_log_arrived"), _flight?.Arr ?? ""), Green); }
                break;
        }

        // -------------------------------  Yaklaşma modları (APPR / LOC / GS) ----------------------------
        if (phase == "DESCENT" || phase == "APPROACH" || phase == "LANDED")
        {
            // Autopilot modes are counted only during DESCENT, APPROACH and LANDED; each must hold
            // for three consecutive samples and is logged once per flight.
            _apprS = s.ApprHold ? _apprS + 1 : 0;
            if (!_loggedAppr && _apprS >= ConfirmSamples) { _loggedAppr = true; AddLog("🎯", Loc.T("ops_log_appr"), LogInfo); }
            _locS = s.Nav1Lock ? _locS + 1 : 0;
            if (!_loggedLoc && _locS >= ConfirmSamples) { _loggedLoc = true; AddLog("📡", Loc.T("ops_log_loc"), Green); }
            _gsS = s.GsHold ? _gsS + 1 : 0;
            if (!_loggedGs && _gsS >= ConfirmSamples) { _loggedGs = true; AddLog("📐", Loc.T("ops_log_gs"), Green); }
        }

        // Uyarı satırları — her tür için ilk kez görüldüğünde yazılır.
        if (_teleportCount > _lastTeleport && _lastTeleport == 0) AddLog("⚠", Loc.T("ops_log_warn_teleport"), Amber);
        // Acceleration and pause warnings fire only the first time their counter rises from 0;
        // overspeed fires when the count first reaches 5.
        if (_accelCount > _lastAccel && _lastAccel == 0) AddLog("⚠", Loc.T("ops_log_warn_accel"), Amber);
        if (_overspeedCount >= 5 && _lastOverspeed < 5) AddLog("⚠", string.Format(Loc.T("ops_log_warn_overspeed"), (int)VmoKt), Amber);
        if (_pauseCount > _lastPause && _lastPause == 0) AddLog("⚠", Loc.T("ops_log_warn_pause"), Amber);
        // Current counts become the baseline for the next sample's comparison.
        _lastTeleport = _teleportCount; _lastAccel = _accelCount; _lastOverspeed = _overspeedCount; _lastPause = _pauseCount;
    }

    /// <summary>
    /// Maps vertical speed to a phase: above 400 fpm CLIMB, below -400 fpm DESCENT, otherwise
    /// CRUISE.
    /// </summary>
    private static string PhaseFromVs(double vs)
    {
        if (vs > 400) return "CLIMB";
        if (vs < -400) return "DESCENT";
        return "CRUISE";
    }

    /// <summary>Basınç irtifası, MSL irtifasıyla 4000 ft içinde uyuşuyorsa kullanılır; aksi halde MSL irtifası.</summary>
    private static double FlAlt(SimSnapshot s)
    {
        // Pressure altitude 35,000 ft against 34,200 ft MSL gives 35,000; a pressure altitude of
        // 0, or one more than 4000 ft from MSL, gives the MSL value.
        double p = s.AltitudePressureFt;
        return (p > 0 && Math.Abs(p - s.AltitudeMsl) < 4000) ? p : s.AltitudeMsl;
    }

    /// <summary>Flap indeksini gerçek derece/poz etiketine çevirir.</summary>
    /// Tablo: Airbus 5-notch (0/1/2/3/FULL) · Boeing 737 9-notch (0/1/2/5/10/15/25/30/40) · diğer tipler FlapMap'te.
    private static string FlapLabel(SimSnapshot s, string? icao)
    {
        // Index 0 or below reads "0"; a type table wins when it covers the index; otherwise the
        // sim's flap count picks the 9- or 5-notch list, and with neither the raw index is shown:
        // index 3 on a "B738" gives "5".
        int i = s.FlapsIndex;
        if (i <= 0) return "0";
        var map = FlapMap(icao);
        if (map is not null && i < map.Length) return map[i];
        // Tablo bulunamadı → simin bildirdiği flap sayısına göre tahmin.
        if (s.FlapsCount == 9 && i < 9) return new[]{ "0","1","2","5","10","15","25","30","40" }[i];
        if (s.FlapsCount == 5 && i < 5) return new[]{ "0","1","2","3","FULL" }[i];
        return i.ToString();
    }

    // ICAO tip koduna göre flap etiketleri; bilinmeyen tipte null.
    private static string[]? FlapMap(string? icao)
    {
        // Type codes are trimmed and upper-cased, then matched by exact code or prefix; every
        // table starts with "0" so the array index equals the flap index.
        if (string.IsNullOrWhiteSpace(icao)) return null;
        var t = icao.Trim().ToUpperInvariant();
        // Airbus - 5-notch (0,1,2,3,FULL)
        if (t is "A318" or "A319" or "A320" or "A321" or "A19N" or "A20N" or "A21N" ||
                  t.StartsWith("A33") || t.StartsWith("A34") || t.StartsWith("A35") || t.StartsWith("A38"))
            return new[] { "0","1","2","3","FULL" };
        // Boeing 737 - 1/2/5/10/15/25/30/40
        if (t.StartsWith("B73") || t == "B38M" || t == "B39M" || t == "BBJ1" || t == "BBJ2" || t == "BBJ3")
            return new[] { "0","1","2","5","10","15","25","30","40" };
        // Boeing 747
        if (t.StartsWith("B74")) return new[] { "0","1","5","10","20","25","30" };
        // Boeing 757/767/777/787
        if (t.StartsWith("B75") || t.StartsWith("B76") || t.StartsWith("B77") || t.StartsWith("B78")) 
            return new[] { "0","1","5","15","20","25","30" };
        // Embraer E-Jet family
        if (t is "E170" or "E175" or "E190" or "E195" or "E19L" or "E75L" or "E290" or "E295")
            return new[] { "0","1","2","3","4","5","FULL" };
        // CRJ
        if (t.StartsWith("CRJ")) return new[] { "0","1","8","20","30","45" };
        // McDonnell Douglas — MD-80/90, MD-11
        if (t.StartsWith("MD8") || t.StartsWith("MD9") || t == "MD11" || t == "MD1F")
            return new[] { "0","11","15","28","40" };
        // Bombardier Dash 8
        if (t.StartsWith("DH8")) return new[] { "0","5","10","15","35" };
        // Fokker F70/F100
        if (t == "F70" || t == "F100") return new[] { "0","8","15","25","42" };
        // Unknown or empty type codes return null, which makes FlapLabel fall back to the sim's
        // flap count.
        return null;
    }

    private void ShowTelemetry(string phase, double altMsl, int gs, int ias, double vs, double fuel, double qnh = -1)
    {
        // Altitude shows as a flight level when QNH is unknown or within 0.5 hPa of 1013.25;
        // otherwise 27.3 ft are added per hPa above standard and rounded to 10 ft, so 3000 ft at
        // 1023.25 hPa shows "3,270 ft".
        var label = PhaseLabel(phase);
        PhaseText.Text = label;
        SetFlightStatus(label);
        // QNH standart (1013) veya bilinmiyorsa FL, değilse QNH düzeltmeli feet.
        AltVal.Text = (qnh <= 0 || Math.Abs(qnh - 1013.25) < 0.5) ? "FL" + ((int)Math.Round(altMsl / 100.0)).ToString("D3") : $"{Math.Round((altMsl + (qnh - 1013.25) * 27.3) / 10.0) * 10:N0} ft";
        SpdVal.Text = $"{gs} / {ias} kt";
        VsVal.Text = $"{(int)vs} fpm";
        FuelVal.Text = $"{Math.Round(fuel):N0} kg";
    }

    // ==================================================== SETUP / LIVE CARD ==============================================
    private void EnterLiveCard()
    {
        // Clears setup warnings and the landing value, swaps to the live card and starts the
        // recording pulse.
        Status.Visibility = Visibility.Collapsed; SetupWarning.Visibility = Visibility.Collapsed; LandVal.Text = "—";
        SetupCard.Visibility = Visibility.Collapsed;
        LiveCard.Visibility = Visibility.Visible;
        StartRecPulse();
    }

    private void OnConnectError()
    {
        // Shows the sim name in the warning, so it reads the name set by StartFlight.
        StopAll(); ResetToSetup();
        SetupWarningText.Text = string.Format(Loc.T("ops_simnotfound"), _simName);
        SetupWarning.Visibility = Visibility.Visible;
    }

    private void Stop_Click(object sender, RoutedEventArgs e) { StopAll(); ResetToSetup(); }

    private void StopAll()
    {
        // Ends the live flight on the server without awaiting it; the saved state file is kept, so
        // a later connect can still offer to resume.
        _sim?.Disconnect(); _sim = null;
        _uiTimer?.Stop(); _uiTimer = null;
        StopRecPulse();
        _ = Session.Api.EndLiveFlightAsync();
        _overlay?.Close();
    }

    private void ResetToSetup()
    {
        // Also ends the live flight and sets the presence to idle, covering paths that reach setup
        // without StopAll.
        _ = Session.Api.EndLiveFlightAsync();
        LiveCard.Visibility = Visibility.Collapsed;
        SetupCard.Visibility = Visibility.Visible;
        FileBtn.IsEnabled = false; FlagsText.Visibility = Visibility.Collapsed; LandVal.Text = "—";
        SetSimStatus(false); SetFlightStatus(null);
        UpdateBookingUi();
        DiscordPresence.SetIdle();
    }

    private async Task ResetAfterFileAsync()
    {
        // After filing, the saved state and both the loaded and pending booking are cleared, so
        // the next booking from the server starts fresh.
        ClearState(); StopAll();
        _flight = null; Session.ActiveFlight = null;
        _pending = null; _pendingAc = null; _routeNm = 0;
        LiveCard.Visibility = Visibility.Collapsed;
        SetupCard.Visibility = Visibility.Visible; FileBtn.IsEnabled = false; FlagsText.Visibility = Visibility.Collapsed;
        Status.Visibility = Visibility.Collapsed; LandVal.Text = "—";
        SetSimStatus(false);
        SetFlightStatus(null);
        await RefreshBooking(); // Setup ekranı sıradaki rezervasyonla yenilenir.
    }

    // ==================================================== FLIGHT STATE PERSISTENCE ==============================================
    // Yarım kalan uçuş diske kaydedilir; 18 saatten eski kayıtlar yok sayılır.

    private string BookingKey() => _flight?.Dep + "|" + _flight?.Arr + "|" + _flight?.FlightNo;
    /// <summary>
    /// The folder under the user's application data is created on each call if missing.
    /// </summary>
    private static string StateFilePath()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "dradeTo");
        Directory.CreateDirectory(dir); return Path.Combine(dir, "flight_state.json");
    }

    private void SaveState()
    {
        // Nothing is saved without a loaded flight or any track point; each save overwrites the
        // whole file and write errors are ignored.
        if (_flight is null || _track.Count == 0) return;
        try
        {
            var snap = new FlightStateSnapshot
            {
                BookingKey = BookingKey(), SavedAtUtc = DateTime.UtcNow.ToString("o"), FlightStartUtc = _flightStart.ToString("o"),
                Track = new List<TrackPoint>(_track),
                Events = _events.Select(ev => new EventDto { Time = ev.Time, Icon = ev.Icon, Text = ev.Text, Argb = BrushArgb(ev.Color) }).ToList(),
                StartFuel = _startFuel, GroundMaxFuel = _groundMaxFuel, LandingRate = _landingRate,
                AirborneSamples = _airborneSamples, AirborneSimSec = _airborneSimSec, WasAirborne = _wasAirborne, MaxAltMsl = _maxAltMsl,
                Landed = _landed, HardLanding = _hardLanding, LandAlt = _landAlt,
                TeleportCount = _teleportCount, AccelCount = _accelCount, AccelRealSec = _accelRealSec, OverspeedCount = _overspeedCount, PauseCount = _pauseCount,
                FlownNm = _flownNm, MaxStep = _maxStep, RouteNm = _routeNm,
                LoggedConnect = _loggedConnect, LoggedTaxiOut = _loggedTaxiOut, LoggedTakeoff = _loggedTakeoff, LoggedCruise = _loggedCruise, LoggedTod = _loggedTod,
                LoggedApproach = _loggedApproach, LoggedLanding = _loggedLanding, LoggedTaxiIn = _loggedTaxiIn, LoggedArrived = _loggedArrived,
                Passed10kUp = _passed10kUp, Passed10kDown = _passed10kDown, GearViol = _gearViol, LightViol = _lightViol, StrobeViol = _strobeViol,
                BeaconViol = _beaconViol, BrakeViol = _brakeViol,
                LogGear = _logGear, LogLight = _logLight, LogStrobe = _logStrobe, LogBeacon = _logBeacon, LogBrake = _logBrake,
            };
            // Serialised as JSON with default options, which is also what LoadState expects.
            File.WriteAllText(StateFilePath(), JsonSerializer.Serialize(snap));
        }
        catch { }
    }

    /// <summary>
    /// Returns null when the file is missing, cannot be read or parsed, has no timestamp, or was
    /// saved more than 18 hours ago; an unparseable timestamp is still accepted.
    /// </summary>
    private FlightStateSnapshot? LoadState()
    {
        try
        {
            var path = StateFilePath();
            if (!File.Exists(path)) return null;
            var snap = JsonSerializer.Deserialize<FlightStateSnapshot>(File.ReadAllText(path));
            if (snap is null || string.IsNullOrEmpty(snap.SavedAtUtc)) return null;
            if (DateTime.TryParse(snap.SavedAtUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out var saved) && (DateTime.UtcNow - saved).TotalHours > 18) return null;
            return snap;
        }
        catch { return null; }
    }

    /// <summary>
    /// Deletion errors are ignored, so a locked file may still be offered for resume later.
    /// </summary>
    private void ClearState() { try { var path = StateFilePath(); if (File.Exists(path)) File.Delete(path); } catch { } }

    /// <summary>
    /// Copies persisted counters, flags, track and events back; streak counters and switch
    /// baselines restart from zero, so the first switch readings after resume set baselines without
    /// being logged.
    /// </summary>
    private void RestoreState(FlightStateSnapshot s)
    {
        _track.Clear(); _track.AddRange(s.Track ?? []);
        _events.Clear();
        foreach (var ev in s.Events ?? [])
            _events.Add(new LogItem { Time = ev.Time, Icon = ev.Icon, Text = ev.Text, Color = ArgbBrush(ev.Argb) });
        _startFuel = s.StartFuel; _groundMaxFuel = s.GroundMaxFuel; _landingRate = s.LandingRate;
        _airborneSamples = s.AirborneSamples; _airborneSimSec = s.AirborneSimSec; _wasAirborne = s.WasAirborne; _maxAltMsl = s.MaxAltMsl;
        _landed = s.Landed; _hardLanding = s.HardLanding; _landAlt = s.LandAlt;
        _descentSamples = 0; _goAroundSamples = 0; _arrivedSamples = 0; _pauseFrozen = false; _accelStreak = 0;
        _swState.Clear(); _swPend.Clear();
        _teleportCount = s.TeleportCount; _accelCount = s.AccelCount; _accelRealSec = s.AccelRealSec; _overspeedCount = s.OverspeedCount; _pauseCount = s.PauseCount;
        // Route length comes from the snapshot when positive, else from the loaded flight.
        _flownNm = s.FlownNm; _maxStep = s.MaxStep; _routeNm = s.RouteNm > 0 ? s.RouteNm : (_flight?.RouteNm ?? 0);
        _loggedConnect = s.LoggedConnect; _loggedTaxiOut = s.LoggedTaxiOut; _loggedTakeoff = s.LoggedTakeoff; _loggedCruise = s.LoggedCruise; _loggedTod = s.LoggedTod;
        _loggedApproach = s.LoggedApproach; _loggedLanding = s.LoggedLanding; _loggedTaxiIn = s.LoggedTaxiIn; _loggedArrived = s.LoggedArrived;
        _passed10kUp = s.Passed10kUp; _passed10kDown = s.Passed10kDown;
        _gearViol = s.GearViol; _lightViol = s.LightViol; _strobeViol = s.StrobeViol; _beaconViol = s.BeaconViol; _brakeViol = s.BrakeViol;
        _logGear = s.LogGear; _logLight = s.LogLight; _logStrobe = s.LogStrobe; _logBeacon = s.LogBeacon; _logBrake = s.LogBrake;
        // The saved start time keeps the elapsed clock running across the restart; an unparseable
        // value restarts it now.
        _flightStart = DateTime.TryParse(s.FlightStartUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out var fs) ? fs : DateTime.UtcNow;
    }

    /// <summary>
    /// Packs a solid brush as 0xAARRGGBB, so Amber becomes 0xFFFF9F0A; any other brush type is
    /// stored as the opaque fallback log colour.
    /// </summary>
    private static uint BrushArgb(Brush b) { if (b is SolidColorBrush sb) { var c = sb.Color; return (uint)(c.A << 24 | c.R << 16 | c.G << 8 | c.B); } return 0xFFCBD3E1; }
    /// <summary>
    /// Unpacks 0xAARRGGBB into a new frozen brush, the inverse of BrushArgb.
    /// </summary>
    private static Brush ArgbBrush(uint argb) { var b = new SolidColorBrush(Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb)); b.Freeze(); return b; }
    /// <summary>
    /// Great-circle distance between the first and last track points; 0 with fewer than two points.
    /// </summary>
    private double Haversine()
    {
        if (_track.Count < 2) return 0;
        double lat1 = _track[0].Lat, lon1 = _track[0].Lon, lat2 = _track[^1].Lat, lon2 = _track[^1].Lon;
        return NmBetween(lat1, lon1, lat2, lon2);
    }

    /// <summary>
    /// Convenience overload for two snapshots' positions.
    /// </summary>
    private static double NmBetween(SimSnapshot a, SimSnapshot b) => NmBetween(a.Latitude, a.Longitude, b.Latitude, b.Longitude);
    /// <summary>
    /// Haversine formula with an Earth radius of 3440.065 NM; the square root is capped at 1 so
    /// rounding cannot push Asin out of its domain.
    /// </summary>
    private static double NmBetween(double lat1, double lon1, double lat2, double lon2)
    {
        double dLat = Rad(lat2 - lat1), dLon = Rad(lon2 - lon1);
        double x = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(Rad(lat1)) * Math.Cos(Rad(lat2)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        return 3440.065 * 2 * Math.Asin(Math.Min(1, Math.Sqrt(x)));
    }
    /// <summary>
    /// Converts degrees to radians.
    /// </summary>
    private static double Rad(double d) => d * Math.PI / 180.0;
}
