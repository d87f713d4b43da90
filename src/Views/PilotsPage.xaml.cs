using System.Windows;
using System.Windows.Controls;
using DradeTo.App.Models;
using DradeTo.App.Services;

namespace DradeTo.App.Views;

/// <summary>
/// The airline's roster and the detail of one pilot: the one another page asked for through
/// Session.PendingPilotId / PendingPilotNo, or the one picked in the list.
/// </summary>
public partial class PilotsPage : UserControl
{
    // Bound by the INACTIVE mark in the roster rows.
    public string InactiveText { get; } = Loc.T("pilot_inactive");

    private List<PilotDto> _roster = new();
    private string? _pendingId;
    private string? _pendingNo;

    public PilotsPage()
    {
        InitializeComponent();
        // Each pending value is used once: the session forgets it as soon as the page has it.
        _pendingId = Session.PendingPilotId;
        _pendingNo = Session.PendingPilotNo;
        Session.PendingPilotId = Session.PendingPilotNo = null;

        TitleText.Text = Loc.T("nav_pilots");
        HCallsign.Text = Loc.T("pilot_callsign");
        HRole.Text = Loc.T("pilot_role");
        HFlights.Text = Loc.T("pilot_flights");
        HHours.Text = Loc.T("pilot_hours");
        HLastFlight.Text = Loc.T("pilot_lastflight");
        BackBtn.Content = Loc.T("common_back");
        DInactive.Text = InactiveText;
        BioCaption.Text = Loc.T("profile_bio");
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            _roster = await Session.Api.GetPilotsAsync();
            List.ItemsSource = _roster;
            Sub.Text = string.Format(Loc.T("pilot_summary"), _roster.Count);
        }
        catch (Exception ex) { Sub.Text = Loc.T("err_load") + ex.Message; }

        // A pilot number ("#07" or "07") is looked up in the roster for its profile id.
        var id = _pendingId;
        if (string.IsNullOrEmpty(id) && !string.IsNullOrWhiteSpace(_pendingNo))
        {
            var no = _pendingNo.Trim().TrimStart('#');
            id = _roster.FirstOrDefault(p => p.PilotId == no)?.Id;
        }
        _pendingId = _pendingNo = null;
        if (!string.IsNullOrEmpty(id)) await ShowPilotAsync(id);
    }

    private async void List_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Back_Click clears the selection, which raises this event with no item.
        if (List.SelectedItem is PilotDto p && !string.IsNullOrEmpty(p.Id)) await ShowPilotAsync(p.Id);
    }

    private async Task ShowPilotAsync(string id)
    {
        try
        {
            var d = await Session.Api.GetPilotAsync(id);
            if (d != null) ShowDetail(d);
        }
        catch (Exception ex) { Sub.Text = Loc.T("err_load") + ex.Message; }
    }

    private void ShowDetail(PilotDetailDto d)
    {
        DName.Text = d.Name ?? "—";
        DNo.Text = string.Join(" · ", new[] { d.PilotNo, d.Callsign }.Where(s => !string.IsNullOrWhiteSpace(s)));
        DInactivePill.Visibility = d.IsInactive ? Visibility.Visible : Visibility.Collapsed;

        DFields.Children.Clear();
        // The detail carries only the role code; the roster's label for the same pilot reads better.
        AddField(Loc.T("pilot_role"), _roster.FirstOrDefault(p => p.Id == d.Id)?.RoleLabel ?? d.Role);
        AddField(Loc.T("pilot_flights"), d.Flights.ToString());
        AddField(Loc.T("pilot_hours"), d.Hours);
        AddField(Loc.T("pilot_lastflight"), d.LastFlightText);
        AddField(Loc.T("profile_membersince"), d.MemberSince);
        AddField(Loc.T("profile_country"), d.Country);
        AddField("VATSIM", d.VatsimId);
        AddField("IVAO", d.IvaoId);
        AddField("Discord", d.Discord);

        BioCard.Visibility = d.HasBio ? Visibility.Visible : Visibility.Collapsed;
        DBio.Text = d.Bio ?? "";
        DetailPanel.Visibility = Visibility.Visible;
    }

    // One caption/value tile; fields the pilot has not filled in are left out.
    private void AddField(string caption, string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        var cap = new TextBlock { Text = caption, FontSize = 11 };
        cap.SetResourceReference(TextBlock.ForegroundProperty, "Brush.TextSecondary");
        var tile = new StackPanel { Width = 160, Margin = new Thickness(0, 0, 12, 12) };
        tile.Children.Add(cap);
        tile.Children.Add(new TextBlock { Text = value, FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 2, 0, 0) });
        DFields.Children.Add(tile);
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        DetailPanel.Visibility = Visibility.Collapsed;
        List.SelectedItem = null;
    }
}
