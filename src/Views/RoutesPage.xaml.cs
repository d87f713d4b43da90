/*
 * Shows the airline's routes from the API with a text search and sortable columns, and lets
 * dispatch users add, delete, import and export routes as CSV. A second list on the same page
 * shows manual events. RefreshAsync loads the fleet first, then the routes, then annotates each
 * route with its display number and the aircraft able to fly it, then applies the filter, then
 * reloads the manual events. The shared _fleet cache feeds both Decorate and ComputeEligible, so
 * it must be filled before either of them runs. The booking buttons store a PendingFlight in
 * Session and switch the main window to the free-flight page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using DradeTo.App.Models;
using DradeTo.App.Services;

namespace DradeTo.App.Views;

public partial class RoutesPage : UserControl
{
    /// <summary>
    /// Read once when the page is built; because the property is get-only, later changes to
    /// Session.CanDispatch are not picked up.
    /// </summary>
    public bool IsAdminUser { get; } = Session.CanDispatch;  // xaml alanları için

    /// <summary>
    /// Full unfiltered route list from the last refresh; ApplyFilter builds the visible list from
    /// it, and Export and Delete read it directly.
    /// </summary>
    private List<RouteDto> _all = new();
    private List<ManualEventDto> _manual = new();
    private List<AircraftDto> _fleet = new();
    /// <summary>
    /// Current sort column key and direction, changed only by Sort_Click and read by ApplyFilter
    /// and UpdateArrows.
    /// </summary>
    private string _sortKey = "flightno";
    private bool _sortDesc = false;

    public RoutesPage()
    {
        InitializeComponent();
        // Ekle ve CSV içe/dışa aktarma butonlarını sadece dispatch/admin görür.
        if (!Session.CanDispatch)
        {
            AddBtn.Visibility = Visibility.Collapsed;
            ImportBtn.Visibility = Visibility.Collapsed;
            ExportBtn.Visibility = Visibility.Collapsed;
        }
        // Loaded can fire again when the control is re-added to the visual tree, so data is
        // re-fetched on each load.
        Loaded += async (_, _) => await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        try
        {
            // Filo cache'i (Tür sütunu + uygunluk filtresi için)
            try { _fleet = await Session.Api.GetAircraftAsync(); } catch { }
            // If the fleet fetch above failed, _fleet keeps its previous contents, which start
            // empty, so routes get no types and no eligible aircraft.
            _all = await Session.Api.GetRoutesAsync();
            // The airline ICAO code becomes the display prefix, for example "ABC" + "1234" gives
            // "ABC1234"; with no user or airline the prefix is empty.
            var prefix = Session.Me?.Airline?.Icao ?? "";
            foreach (var r in _all)
                Decorate(r, prefix);
            ApplyFilter();
            await LoadVaAsync();
        }
        catch (Exception ex)
        {
            // Any route-load failure is only shown in the subtitle, and the previously bound list
            // stays on screen.
            RoutesSub.Text = Loc.T("err_load") + ex.Message;
        }
    }

    private void Search_Changed(object sender, TextChangedEventArgs e) => ApplyFilter();

    private void ApplyFilter()
    {
        // The match is a case-insensitive substring test on flight number, departure or arrival,
        // so "ltf" matches a departure of "LTFM"; null fields never match.
        var q = SearchBox.Text?.Trim() ?? "";
        var filtered = string.IsNullOrEmpty(q)
            ? new List<RouteDto>(_all)
            : _all.FindAll(r =>
                (r.FlightNumber?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)
                || (r.Dpt?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)
                || (r.Arr?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false));

        // Any unknown key falls back to sorting by flight number, and a missing distance sorts as
        // 0.
        IEnumerable<RouteDto> sorted = _sortKey switch
        {
            "dep" => filtered.OrderBy(r => r.Dpt),
            "arr" => filtered.OrderBy(r => r.Arr),
            "distance" => filtered.OrderBy(r => r.Distance ?? 0),
            "time" => filtered.OrderBy(r => r.FlightTime),
            _ => filtered.OrderBy(r => r.FlightNumber),
        };
        var ordered = sorted.ToList();
        // Descending order reverses the ascending result, so rows with equal keys also swap their
        // relative order.
        if (_sortDesc) ordered.Reverse();
        List.ItemsSource = ordered;
        // The count is the number of visible rows after filtering, not the total.
        RoutesSub.Text = string.Format(Loc.T("routes_summary"), ordered.Count);
    }

    private void Sort_Click(object sender, MouseButtonEventArgs e)
    {
        // The clicked header's Tag carries the sort key.
        if (sender is not FrameworkElement el || el.Tag is not string key) return;
        // Clicking the active column flips direction; a new column always starts ascending.
        if (_sortKey == key) _sortDesc = !_sortDesc;
        else { _sortKey = key; _sortDesc = false; }
        ApplyFilter();
        UpdateArrows();
    }

    private void UpdateArrows()
    {
        // All arrows are hidden first so only the active column shows one.
        ArrFn.Visibility = ArrDep.Visibility = ArrArr.Visibility = ArrDist.Visibility = ArrTime.Visibility = Visibility.Collapsed;
        var active = _sortKey switch
        {
            "dep" => ArrDep,
            "arr" => ArrArr,
            "distance" => ArrDist,
            "time" => ArrTime,
            _ => ArrFn,
        };
        active.Text = _sortDesc ? "▼" : "▲";
        active.Visibility = Visibility.Visible;
    }

    private string? _editRouteId = null;  // dolu ise düzenleme modu, değilse havuza ekleme

    private void ToggleAdd_Click(object sender, RoutedEventArgs e)
    {
        // The same button both opens and closes the form; closing goes through CloseForm so the
        // fields are reset.
        if (AddForm.Visibility == Visibility.Visible) { CloseForm(); return; }
        _editRouteId = null;  // yeni rota
        AddFormTitle.Text = Loc.T("routes_newroute");
        AddSaveBtn.Content = Loc.T("common_add");
        FlightNoBox.Clear(); DptBox.Clear(); ArrBox.Clear(); AddError.Text = "";
        AddForm.Visibility = Visibility.Visible;
        FlightNoBox.Focus();
    }

    private void Route_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement el || el.Tag is not RouteDto r) return;
        // The prefixed number is preferred; a distance of 512.6 shows as "513 NM", a missing one
        // as "—", and a missing time is formatted as 0.
        var no = r.DisplayNo ?? r.FlightNumber ?? "";
        var dep = r.Dpt ?? "";
        var arr = r.Arr ?? "";
        var dist = r.Distance.HasValue ? $"{r.Distance:0} NM" : "—";
        var time = Fmt.Hm(r.FlightTime ?? 0);
        var types = r.TypesText ?? "";
        new RouteDetailWindow(no, dep, arr, dist, time, types) { Owner = Window.GetWindow(this) }
            .ShowDialog();
    }

    private void CancelAdd_Click(object sender, RoutedEventArgs e) => CloseForm();

    /// <summary>
    /// Clears _editRouteId so the next opening of the form starts in add mode.
    /// </summary>
    private void CloseForm()
    {
        AddForm.Visibility = Visibility.Collapsed;
        _editRouteId = null;
        AddFormTitle.Text = Loc.T("routes_newroute");
        AddSaveBtn.Content = Loc.T("common_add");
        FlightNoBox.Clear(); DptBox.Clear(); ArrBox.Clear(); AddError.Text = "";
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        var no = FlightNoBox.Text.Trim();
        var dep = DptBox.Text.Trim();
        var arr = ArrBox.Text.Trim();
        // The flight number must be exactly 4 characters after trimming ("0123" passes, "123"
        // fails); airports are only checked for being non-blank.
        if (no.Length != 4 || string.IsNullOrWhiteSpace(dep) || string.IsNullOrWhiteSpace(arr))
        {
            AddError.Text = Loc.T("routes_err_required");
            return;
        }
        try
        {
            if (_editRouteId != null)
                await Session.Api.UpdateRouteAsync(_editRouteId, no, dep, arr);
            else
                await Session.Api.CreateRouteAsync(new CreateRouteRequest
                {
                    FlightNumber = no, DptAirportId = dep, ArrAirportId = arr,
                });
            // The form is closed only after the API call succeeds; on failure it stays open with
            // the error text.
            CloseForm();
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            AddError.Text = ex.Message;
        }
    }

    private async void Import_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = "CSV (*.csv)|*.csv|All files (*.*)|*.*" };
        if (dlg.ShowDialog() != true) return;
        try
        {
            var rows = new List<object>();
            var lines = await System.IO.File.ReadAllLinesAsync(dlg.FileName);
            foreach (var ln in lines)
            {
                if (string.IsNullOrWhiteSpace(ln)) continue;
                // Fields may be separated by commas or semicolons; only the first three are used,
                // and lines with fewer are skipped.
                var parts = ln.Split(new[] { ',', ';' });
                if (parts.Length < 3) continue;
                var no = parts[0].Trim();
                // A line whose first field has no digit, such as "flight_number", is treated as a
                // header and dropped.
                if (!no.Any(char.IsDigit)) continue; // header satırını atla
                rows.Add(new { flightNo = no, dep = parts[1].Trim(), arr = parts[2].Trim() });
            }
            // Nothing usable in the file means no API call, just the generic load error.
            if (rows.Count == 0) { RoutesSub.Text = Loc.T("err_load"); return; }
            var res = await Session.Api.ImportRoutesAsync(new { routes = rows });
            // Refresh runs before the summary is written because RefreshAsync rewrites RoutesSub
            // through ApplyFilter; in the other order the import counts would be overwritten.
            await RefreshAsync();
            RoutesSub.Text = string.Format(Loc.T("routes_imported"), res.Added, res.Skipped);
        }
        catch (Exception ex)
        {
            RoutesSub.Text = Loc.T("err_load") + ex.Message;
        }
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = "routes.csv" };
        if (dlg.ShowDialog() != true) return;
        try
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("flight_number,departure,arrival,distance_nm,time_min");
            // Export writes every cached route regardless of the current search, with a missing
            // distance written as 0 and no decimals.
            foreach (var r in _all)
                sb.AppendLine($"{r.FlightNumber},{r.Dpt},{r.Arr},{(r.Distance ?? 0):0},{r.FlightTime}");
            System.IO.File.WriteAllText(dlg.FileName, sb.ToString());
        }
        catch (Exception ex)
        {
            RoutesSub.Text = Loc.T("err_load") + ex.Message;
        }
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        // Tag'de id string; onay için okunabilir etiket (bulunursa) gösteriliyor
        if (sender is not Button { Tag: string id }) return;
        var r = _all.Find(x => x.Id == id);
        // The confirmation label is the display number, or "DEP → ARR" when that is blank, or the
        // raw id if the route is not in the cache.
        var itemName = r == null
            ? id
            : (string.IsNullOrWhiteSpace(r.DisplayNo) ? $"{r.Dpt} → {r.Arr}" : r.DisplayNo);
        if (!ConfirmDialog.AskDelete(Window.GetWindow(this), itemName)) return;
        try
        {
            await Session.Api.DeleteRouteAsync(id);
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            RoutesSub.Text = Loc.T("err_delete") + ex.Message;
        }
    }

    // ----- Havuzu + Eligible filo + Türler -----

    private void Decorate(RouteDto r, string prefix)
    {
        // DisplayNo is set even for routes that have no distance.
        r.DisplayNo = prefix + r.FlightNumber;
        // Without a distance, TypesText is cleared and EligibleIds is left as the DTO already had
        // it.
        if (r.Distance is not double dist) { r.TypesText = ""; return; }
        // A range of 0 counts as unlimited: for a 900 NM route, aircraft with ranges of 1200 and 0
        // qualify and one with 800 does not.
        var eligible = _fleet.FindAll(a => a.RangeNm == 0 || a.RangeNm >= dist);
        r.EligibleIds = eligible.ConvertAll(a => a.Id ?? "");
        // Type names are de-duplicated, blanks are removed and the rest are sorted alphabetically.
        r.TypesText = string.Join(", ", eligible
            .ConvertAll(a => a.Type ?? "")
            .Distinct()
            .Where(t => t.Length > 0)
            .OrderBy(t => t));
    }

    private void RouteBook_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not RouteDto r) return;
        // Seçilen rotanın mesafesine göre uygun filo (Eligible)
        Session.Pending = new PendingFlight
        {
            Dep = (r.Dpt ?? "").Trim().ToUpperInvariant(),
            Arr = (r.Arr ?? "").Trim().ToUpperInvariant(),
            FlightNo = r.FlightNumber,
            AllowedAircraftIds = r.EligibleIds.Count > 0 ? r.EligibleIds : null,
        };
        // Navigation happens only when the host window is a MainWindow; otherwise the pending
        // flight is stored but the page does not change.
        if (Window.GetWindow(this) is MainWindow mw) mw.NavigateTo("freeflight");
    }

    private async Task LoadVaAsync()
    {
        try
        {
            // Any failure here is swallowed, so the previous list, count and empty marker stay as
            // they were.
            _manual = await Session.Api.GetManualEventsAsync();
            foreach (var m in _manual) ComputeEligible(m);
            // Clearing ItemsSource before reassigning makes the list rebuild its rows even if the
            // same list instance were given again.
            VaList.ItemsSource = null;
            VaList.ItemsSource = _manual;
            VaCount.Text = $"({_manual.Count})";
            VaEmpty.Visibility = _manual.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch { /* sessizce geç */ }
    }

    private void ComputeEligible(ManualEventDto m)
    {
        // Manual events carry an integer distance; without one they get empty text and an empty id
        // list.
        if (m.Distance is not int dist) { m.EligibleText = ""; m.EligibleIds = new(); return; }
        var eligible = _fleet.FindAll(a => a.RangeNm == 0 || a.RangeNm >= dist);
        m.EligibleIds = eligible.ConvertAll(a => a.Id ?? "");
        // With no eligible aircraft, the warning flag is set and the text shows the distance;
        // otherwise it shows eligible out of total fleet, for example 3 of 5. An empty fleet cache
        // makes every event that has a distance show the warning.
        if (eligible.Count == 0)
        {
            m.EligibleWarn = true;
            m.EligibleText = string.Format(Loc.T("events_eligible_none"), dist);
        }
        else
        {
            m.EligibleWarn = false;
            m.EligibleText = string.Format(Loc.T("events_eligible"), eligible.Count, _fleet.Count);
        }
    }

    private async void VaDelete_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string id } || string.IsNullOrEmpty(id)) return;
        var name = _manual.Find(x => x.Id == id)?.Name ?? id;
        if (!ConfirmDialog.AskDelete(Window.GetWindow(this), name)) return;
        try
        {
            await Session.Api.DeleteManualEventAsync(id);
            // Only the manual events are reloaded here; the route list is not refreshed.
            await LoadVaAsync();
        }
        catch (Exception ex)
        {
            RoutesSub.Text = Loc.T("err_delete") + ex.Message;
        }
    }

    private void VaBook_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not ManualEventDto m) return;
        // Unlike route booking, no flight number is set for a manual event.
        Session.Pending = new PendingFlight
        {
            Dep = (m.Dpt ?? "").Trim().ToUpperInvariant(),
            Arr = (m.Arr ?? "").Trim().ToUpperInvariant(),
            AllowedAircraftIds = m.EligibleIds.Count > 0 ? m.EligibleIds : null,
        };
        if (Window.GetWindow(this) is MainWindow mw) mw.NavigateTo("freeflight");
    }
}
