/*
 * Code-behind for a fleet page that loads aircraft from `Session.Api` and keeps the full list in
 * `_all`. `ApplyFilter` rebuilds the visible list from `_all` using the search text, `_sortKey`
 * and `_sortDesc`. It also handles an add-aircraft form, a custom-type form with ICAO autofill,
 * CSV export and import, and deletion with confirmation. Every successful server change is
 * followed by `RefreshAsync`, which reloads `_all` and reapplies the filter. `Session.CanFleet`
 * hides the buttons that open both forms and decides whether the aircraft types are fetched.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using DradeTo.App.Models;
using DradeTo.App.Services;

namespace DradeTo.App.Views;

public partial class FleetPage : UserControl
{
    /// <summary>
    /// Read once when the page is built, so a later change to `Session.CanFleet` is not reflected
    /// here.
    /// </summary>
    public bool CanFleetUser { get; } = Session.CanFleet;
    /// <summary>
    /// The unfiltered server list; filtering, the summary, export and delete labels all read from
    /// it.
    /// </summary>
    private List<AircraftDto> _all = new();
    /// <summary>
    /// Compared against the header `Tag` values `"type"`, `"simbrief"` and `"model"`; any other
    /// value sorts by registration.
    /// </summary>
    private string _sortKey = "reg";
    private bool _sortDesc;

    public FleetPage()
    {
        InitializeComponent();
        if (!Session.CanFleet)
        {
            AddBtn.Visibility      = Visibility.Collapsed;
            CustomBtn.Visibility   = Visibility.Collapsed;
        }
        // Loading waits for `Loaded` so the named controls exist; each time `Loaded` is raised,
        // the data is fetched again.
        Loaded += async (_, _) => await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        try
        {
            _all = await Session.Api.GetAircraftAsync();
            // Filtering runs before the type request, so the list still appears if fetching types
            // fails. If `GetAircraftAsync` throws, `_all` keeps its previous contents.
            ApplyFilter();
            if (Session.CanFleet)
            {
                var types = await Session.Api.GetAircraftTypesAsync();
                TypeCombo.ItemsSource = types;
            }
        }
        catch (Exception ex)
        {
            // The exception text is appended to the localized prefix in place of the summary.
            FleetSub.Text = Loc.T("err_load") + ex.Message;
        }
    }

    private void Search_Changed(object sender, TextChangedEventArgs e) => ApplyFilter();

    private void ApplyFilter()
    {
        // Null text counts as empty, and an empty query shows a copy of every aircraft.
        var q = SearchBox.Text?.Trim() ?? "";
        // A match is a case-insensitive substring of registration, type or type name, and null
        // fields never match; for example "a32" matches type "A320".
        var filtered = string.IsNullOrEmpty(q)
            ? new List<AircraftDto>(_all)
            : _all.FindAll(a =>
                (a.Registration?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (a.Type?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (a.TypeName?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false));

        // With the default comparer, null keys sort first in ascending order.
        IEnumerable<AircraftDto> sorted = _sortKey switch
        {
            "type"     => filtered.OrderBy(a => a.Type),
            "simbrief" => filtered.OrderBy(a => a.SimbriefType),
            "model"    => filtered.OrderBy(a => a.TypeName),
            _          => filtered.OrderBy(a => a.Registration),
        };
        var ordered = sorted.ToList();
        // Descending order is made by reversing the ascending list, so aircraft with equal keys
        // also swap their relative order.
        if (_sortDesc) ordered.Reverse();

        List.ItemsSource = ordered;
        // The count of shown rows comes from the filtered list, but the type count comes from all
        // aircraft. A search that narrows 40 aircraft to 3 shows 3 with the full type count.
        var distinctTypes = new HashSet<string>();
        foreach (var a in _all) if (!string.IsNullOrEmpty(a.Type)) distinctTypes.Add(a.Type!);
        FleetSub.Text = string.Format(Loc.T("fleet_summary"), ordered.Count, distinctTypes.Count);
    }

    private void Sort_Click(object sender, MouseButtonEventArgs e)
    {
        // Clicking the current column flips the direction, while a new column starts ascending.
        if (sender is not FrameworkElement el || el.Tag is not string key) return;
        if (_sortKey == key) _sortDesc = !_sortDesc;
        else { _sortKey = key; _sortDesc = false; }
        ApplyFilter();
        UpdateArrows();
    }

    private void UpdateArrows()
    {
        // All arrows are hidden first so only the active column shows one; the fallback to
        // registration matches `ApplyFilter`.
        ArrReg.Visibility = ArrType.Visibility = ArrSb.Visibility = ArrModel.Visibility = Visibility.Collapsed;
        var arrow = _sortDesc ? "▼" : "▲";
        var target = _sortKey switch
        {
            "type"     => ArrType,
            "simbrief" => ArrSb,
            "model"    => ArrModel,
            _          => ArrReg,
        };
        target.Text = arrow;
        target.Visibility = Visibility.Visible;
    }

    private void ToggleAdd_Click(object sender, RoutedEventArgs e)
    {
        // The custom form is closed so only one form is open at a time; clicking again while the
        // add form is open closes and clears it.
        CustomForm.Visibility = Visibility.Collapsed;
        if (AddForm.Visibility == Visibility.Visible)
        {
            CloseForm();
            return;
        }
        RegBox.Clear();
        TypeCombo.SelectedIndex = -1;
        AddError.Text = "";
        AddForm.Visibility = Visibility.Visible;
        RegBox.Focus();
    }

    // ── CSV import/export ─────────────────────────────────────
    private void ExportAircraft_Click(object sender, RoutedEventArgs e)
    {
        // The export writes every aircraft in `_all`, whatever the search or sort. Its header row
        // is skipped on import because its first cell is "registration".
        var dlg = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = "fleet.csv" };
        if (dlg.ShowDialog() != true) return;
        try
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("registration,type");
            foreach (var a in _all)
                sb.AppendLine($"{a.Registration},{a.Type}");
            File.WriteAllText(dlg.FileName, sb.ToString());
        }
        catch (Exception ex) { AddError.Text = ex.Message; }
    }

    private async void ImportAircraft_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = "CSV (*.csv)|*.csv|All files (*.*)|*.*" };
        if (dlg.ShowDialog() != true) return;
        try
        {
            var rows = new List<object>();
            foreach (var raw in await File.ReadAllLinesAsync(dlg.FileName))
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                // Either commas or semicolons separate fields, and only the first two are used.
                // "D-ABCD;A320;x" gives registration "D-ABCD" and type "A320".
                var p = raw.Split(',', ';');
                if (p.Length < 2) continue;
                var reg  = p[0].Trim();
                var type = p[1].Trim();
                if (reg.Equals("registration", StringComparison.OrdinalIgnoreCase)) continue;
                // Rows with an empty registration or type are dropped rather than reported.
                if (reg.Length == 0 || type.Length == 0) continue;
                rows.Add(new { Registration = reg, Type = type });
            }
            // When no usable row remains, no request is sent.
            if (rows.Count == 0)
            {
                AddError.Text = Loc.T("fleet_err_required");
                return;
            }
            var res = await Session.Api.ImportAircraftAsync(new { Rows = rows });
            CloseForm();
            await RefreshAsync();
            // Set after `RefreshAsync`, because the refresh's `ApplyFilter` would otherwise
            // overwrite it; `Added` and `Skipped` come from the server's reply.
            FleetSub.Text = string.Format(Loc.T("fleet_imported"), res.Added, res.Skipped);
        }
        catch (Exception ex) { AddError.Text = ex.Message; }
    }

    // ── Custom aircraft types ───────────────────────────────
    private void ToggleCustom_Click(object sender, RoutedEventArgs e)
    {
        AddForm.Visibility = Visibility.Collapsed;
        // Toggles the custom form and focuses the ICAO box when it opens.
        CustomForm.Visibility = CustomForm.Visibility == Visibility.Visible
            ? Visibility.Collapsed
            : Visibility.Visible;
        if (CustomForm.Visibility == Visibility.Visible) CIcao.Focus();
    }

    // Auto-fill: as soon as the user finishes typing the ICAO
    // (LostFocus), ask the server to look it up and fill
    // out any empty fields. We never overwrite values the user already
    // typed — autofill is purely additive. If the ICAO isn't found,
    // say so and let the staff member enter the data manually.
    private async void CIcao_LostFocus(object sender, RoutedEventArgs e)
    {
        var icao = CIcao.Text.Trim();
        // Codes shorter than three characters clear the hint without calling the server.
        if (icao.Length < 3) { LookupInfo.Text = ""; return; }
        try
        {
            var dto = await Session.Api.LookupAircraftTypeAsync(icao);
            // A form that was closed or given another code meanwhile is left as it is.
            if (CIcao.Text.Trim() != icao) return;
            if (dto is null || !dto.Found)
            {
                // A type that is not found is shown in the secondary brush and leaves every field
                // as typed.
                LookupInfo.Foreground = (System.Windows.Media.Brush)FindResource("Brush.TextSecondary");
                LookupInfo.Text = Loc.T("fleet_autofill_none");
                return;
            }

            // Fill only empties.
            if (string.IsNullOrWhiteSpace(CName.Text))        CName.Text     = dto.Name         ?? "";
            if (string.IsNullOrWhiteSpace(CIata.Text))        CIata.Text     = dto.Iata         ?? "";
            if (string.IsNullOrWhiteSpace(CSimbrief.Text))    CSimbrief.Text = dto.SimbriefType ?? "";
            if (string.IsNullOrWhiteSpace(CMfr.Text))         CMfr.Text      = dto.Manufacturer ?? "";
            // Numeric fields are filled only when the value is positive, so zero means no data.
            if (string.IsNullOrWhiteSpace(CPax.Text)   && dto.MaxPax        > 0) CPax.Text   = dto.MaxPax.ToString();
            if (string.IsNullOrWhiteSpace(CCargo.Text) && dto.MaxCargoKg    > 0) CCargo.Text = dto.MaxCargoKg.ToString();
            if (string.IsNullOrWhiteSpace(CFuel.Text)  && dto.FuelCapacityKg > 0) CFuel.Text  = dto.FuelCapacityKg.ToString();
            if (string.IsNullOrWhiteSpace(CCruise.Text)&& dto.CruiseTasKt    > 0) CCruise.Text= dto.CruiseTasKt.ToString();
            if (string.IsNullOrWhiteSpace(CRange.Text) && dto.RangeNm        > 0) CRange.Text = dto.RangeNm.ToString();

            LookupInfo.Foreground = (System.Windows.Media.Brush)FindResource("Brush.Accent");
            LookupInfo.Text = Loc.T("fleet_autofilled");
        }
        catch
        {
            // Lookup failed — silently ignore, the form is still usable.
        }
    }

    private void CancelCustom_Click(object sender, RoutedEventArgs e) => CloseCustomForm();
    private void CloseCustomForm()
    {
        CustomForm.Visibility = Visibility.Collapsed;
        // All ten boxes are cleared, so the next open starts empty and autofill again sees blanks.
        foreach (var tb in new[] { CIcao, CIata, CName, CSimbrief, CMfr, CPax, CCargo, CFuel, CCruise, CRange })
            tb.Clear();
        CustomError.Text = "";
        LookupInfo.Text  = "";
    }

    private async void SaveCustom_Click(object sender, RoutedEventArgs e)
    {
        var icao = CIcao.Text.Trim();
        var name = CName.Text.Trim();
        // ICAO and name are the only required fields; the ICAO is upper-cased before sending.
        if (icao.Length == 0 || name.Length == 0)
        {
            CustomError.Text = Loc.T("fleet_err_required");
            return;
        }
        try
        {
            var body = new Dictionary<string, object?>
            {
                ["icao"] = icao.ToUpperInvariant(),
                ["name"] = name,
            };
            // Optional strings are added only when non-blank. Numbers are added only when they
            // parse, so " 180 " becomes 180 while "abc" is left out of the body.
            void AddStr(string k, string v) { v = v?.Trim() ?? ""; if (v.Length > 0) body[k] = v; }
            void AddInt(string k, string v) { if (int.TryParse(v?.Trim(), out var n)) body[k] = n; }
            AddStr("iata",           CIata.Text);
            AddStr("simbrief_type",  CSimbrief.Text);
            AddStr("manufacturer",   CMfr.Text);
            AddInt("max_pax",          CPax.Text);
            AddInt("max_cargo_kg",     CCargo.Text);
            AddInt("fuel_capacity_kg", CFuel.Text);
            AddInt("cruise_tas_kt",    CCruise.Text);
            AddInt("range_nm",         CRange.Text);

            await Session.Api.CreateAircraftTypeAsync(body);
            CloseCustomForm();
            // The refresh also reloads the type list, so a new type appears in the add form's
            // combo box.
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            CustomError.Text = ex.Message;
        }
    }

    private void CancelAdd_Click(object sender, RoutedEventArgs e) => CloseForm();

    private void CloseForm()
    {
        AddForm.Visibility = Visibility.Collapsed;
        RegBox.Clear();
        TypeCombo.SelectedIndex = -1;
        AddError.Text = "";
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        var reg = RegBox.Text.Trim();
        // Null when nothing is selected or the selected value is not a string, and that fails the
        // required check below.
        var typeId = TypeCombo.SelectedValue as string;

        if (string.IsNullOrWhiteSpace(reg) || string.IsNullOrEmpty(typeId))
        {
            AddError.Text = Loc.T("fleet_err_required");
            return;
        }

        try
        {
            var req = new CreateAircraftRequest
            {
                Registration = reg,
                TypeId = typeId
            };

            // On success the form is cleared and the list reloaded; on failure the form stays open
            // with the typed values and the error.
            await Session.Api.CreateAircraftAsync(req);
            CloseForm();
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            AddError.Text = ex.Message;
        }
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        // The button's `Tag` carries the aircraft id.
        var id = (sender as Button)?.Tag as string;
        if (id is null) return;
        var ac = _all.Find(x => x.Id == id);
        // The label is the registration, else the aircraft's `Display`, or the raw id when the
        // aircraft is not in `_all`.
        var label = ac is null ? id : string.IsNullOrWhiteSpace(ac.Registration) ? ac.Display : ac.Registration;
        // The dialog is owned by the page's window, and declining it returns without any request.
        if (!ConfirmDialog.AskDelete(Window.GetWindow(this), label)) return;
        try
        {
            await Session.Api.DeleteAircraftAsync(id);
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            // A failed delete leaves the list unchanged and shows the error in the summary line.
            FleetSub.Text = Loc.T("err_delete") + ex.Message;
        }
    }
}
