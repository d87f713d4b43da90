/*
 * Code-behind for a page that lists the user's flight reports, filters them by review state, sorts
 * them by column and shows one report's details. When the page loads, RefreshAsync fetches the
 * list, fills in DisplayNo and stores the rows in _all. ApplySort then builds the visible list
 * from _all using _stateFilter, _sortKey and _sortDesc. Selecting a row fetches its detail, and
 * ShowDetail fills the panel and records _currentId and _profile. DrawSpark redraws the altitude
 * line from _profile whenever the canvas resizes. Accept and Reject send the new state, then
 * reload the list and the detail.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DradeTo.App.Models;
using DradeTo.App.Services;

namespace DradeTo.App.Views;

/// <summary>我的飞行历史:飞行簿 + 详情(统计 / 高度剖面)。</summary>
public partial class LogbookPage : UserControl
{
    /// <summary>
    /// Every brush on this page is built here and frozen, which makes it immutable so one instance
    /// can be shared without further change notifications.
    /// </summary>
    static Brush Freeze(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
    static readonly Brush Amber = Freeze((Color)ColorConverter.ConvertFromString("#FF9F0A"));

    /// <summary>
    /// Derives three shades from one hex colour: fill at alpha 0x24, border at 0x55 and fully
    /// opaque text. For example, "#34C759" gives the fill #2434C759.
    /// </summary>
    static void PaintPill(Border pill, TextBlock text, string hex)
    {
        var c = (Color)ColorConverter.ConvertFromString(hex);
        pill.Background = Freeze(Color.FromArgb(0x24, c.R, c.G, c.B));
        pill.BorderBrush = Freeze(Color.FromArgb(0x55, c.R, c.G, c.B));
        text.Foreground = Freeze(c);
    }

    /// <summary>
    /// Altitude samples of the shown report, kept in a field so DrawSpark can redraw them after a
    /// resize.
    /// </summary>
    List<int> _profile = new();
    /// <summary>
    /// The full unfiltered list from the last refresh; filtering and sorting always start from
    /// here.
    /// </summary>
    List<PirepDto> _all = new();
    /// <summary>
    /// Stays null until the first header click, and ApplySort keeps the server order while it is
    /// null.
    /// </summary>
    string _sortKey = null!;
    bool _sortDesc;
    /// <summary>
    /// Compared exactly with each report's State; "all" skips filtering.
    /// </summary>
    string _stateFilter = "all";

    public LogbookPage()
    {
        InitializeComponent();
        // Point coordinates are absolute pixels, so the line must be rebuilt whenever the canvas
        // size changes.
        SparkCanvas.SizeChanged += (_, _) => DrawSpark();
        PaintFilters();
        // Loaded can fire again each time the control re-enters the visual tree, so the list
        // reloads every time the page is shown.
        Loaded += async (_, _) => await RefreshAsync();
    }

    void Filter_Click(object sender, MouseButtonEventArgs e)
    {
        // The filter key comes from the clicked element's Tag; clicks on elements without a string
        // Tag are ignored.
        if ((sender as FrameworkElement)?.Tag is not string f) return;
        _stateFilter = f;
        PaintFilters();
        // The sort is reapplied so the current sort column and direction survive a filter change.
        ApplySort();
    }

    void PaintFilters()
    {
        // Each button takes its colour from its key. The active button gets a 0x33 fill and a 0xAA
        // border; the others get a transparent fill, a faint white border and theme text.
        foreach (var (btn, key) in new[] {
            (FilterAll, "all"), (FilterAccepted, "accepted"),
            (FilterPending, "pending"), (FilterRejected, "rejected") })
        {
            var on = _stateFilter == key;
            var c = (Color)ColorConverter.ConvertFromString(
                key switch { "accepted" => "#34C759", "pending" => "#FF9F0A", "rejected" => "#FF453A", _ => "#0A84FF" });
            btn.Background = on ? Freeze(Color.FromArgb(0x33, c.R, c.G, c.B)) : Freeze(Color.FromArgb(0, c.R, c.G, c.B));
            btn.BorderBrush = on ? Freeze(Color.FromArgb(0xAA, c.R, c.G, c.B)) : Freeze(Color.FromArgb(0x22, 255, 255, 255));
            if (btn.Child is not TextBlock tb) continue;
            if (on) tb.Foreground = Freeze(c); else tb.SetResourceReference(TextBlock.ForegroundProperty, "Brush.TextSecondary");
        }
    }

    async System.Threading.Tasks.Task RefreshAsync()
    {
        // Any failure while loading or processing shows the error in Sub and leaves _all and the
        // list as they were.
        try
        {
            var list = await Session.Api.GetPirepsAsync();
            var prefix = Session.Me?.Airline?.Icao ?? "";
            // A report without a flight number shows its route instead. A number that starts with
            // a digit gets the airline ICAO prefix, so "123" with prefix "ABC" becomes "ABC123",
            // while "XYZ9" is kept as is; without an airline the prefix is empty.
            foreach (var p in list)
                p.DisplayNo = string.IsNullOrEmpty(p.FlightNumber) ? p.Route
                    : char.IsDigit(p.FlightNumber[0]) ? prefix + p.FlightNumber : p.FlightNumber;
            _all = list;
            ApplySort();
            // The summary counts every report, not just the ones the current filter shows.
            Sub.Text = list.Count == 0 ? Loc.T("log_empty")
                : string.Format(Loc.T("log_summary"), list.Count);
        }
        catch (System.Exception ex) { Sub.Text = Loc.T("err_load") + ex.Message; }
    }

    void Sort_Click(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not string key) return;
        // Clicking the active header flips the direction; clicking a new header starts ascending.
        if (_sortKey == key) _sortDesc = !_sortDesc;
        else { _sortKey = key; _sortDesc = false; }
        ApplySort();
        UpdateArrows();
    }

    void ApplySort()
    {
        var q = _stateFilter == "all" ? _all : _all.Where(p => p.State == _stateFilter);
        // Any key not listed sorts by DisplayNo. A missing landing rate sorts as 0, so it lands
        // among the true zeros.
        var list = _sortKey == null ? q.ToList() : (_sortKey switch
        {
            "route"   => q.OrderBy(p => p.Route),
            "time"    => q.OrderBy(p => p.FlightTime),
            "landing" => q.OrderBy(p => p.LandingRate ?? 0),
            "sim"     => q.OrderBy(p => p.Sim),
            "state"   => q.OrderBy(p => p.State),
            _         => q.OrderBy(p => p.DisplayNo),
        }).ToList();
        // Descending order is produced by reversing the ascending result, so rows with equal keys
        // also come out in reverse order.
        if (_sortKey != null && _sortDesc) list.Reverse();
        List.ItemsSource = list;
    }

    void UpdateArrows()
    {
        // All arrows are hidden first, then only the arrow for the active key is shown; any
        // unlisted key maps to the flight-number column.
        ArrFn.Visibility = ArrRoute.Visibility = ArrTime.Visibility =
            ArrLand.Visibility = ArrSim.Visibility = ArrState.Visibility = System.Windows.Visibility.Collapsed;
        var target = _sortKey switch
        {
            "route"   => ArrRoute,
            "time"    => ArrTime,
            "landing" => ArrLand,
            "sim"     => ArrSim,
            "state"   => ArrState,
            _         => ArrFn,
        };
        target.Text = _sortDesc ? "▼" : "▲";
        target.Visibility = System.Windows.Visibility.Visible;
    }

    async void List_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Back_Click clears the selection, which raises this handler with no row, so that case
        // returns here. Rows without an Id are skipped the same way.
        if (List.SelectedItem is not PirepDto row || string.IsNullOrEmpty(row.Id)) return;
        try
        {
            // A failed detail request is swallowed, and the panel keeps whatever it showed before.
            var detail = await Session.Api.GetPirepAsync(row.Id);
            // A reply for a row no longer selected (another row, or Back) is dropped.
            if (detail != null && List.SelectedItem == row) ShowDetail(detail);
        }
        catch { }
    }

    string? _currentId;

    void ShowDetail(PirepDetailDto d)
    {
        // SetStateAsync reads this to know which report to review.
        _currentId = d.Id;
        DFlightNo.Text = string.IsNullOrWhiteSpace(d.FlightNumber) ? d.RoutePair : d.FlightNumber;
        DDate.Text = (string.IsNullOrWhiteSpace(d.Pilot) ? "" : d.Pilot + " · ") + d.CreatedAt;
        DRoute.Text = d.RoutePair;
        DAircraft.Text = d.AircraftDisplay;
        DState.Text = (d.State ?? "—").ToUpperInvariant();
        var stateHex = d.State switch { "accepted" => "#34C759", "pending" => "#FF9F0A", "rejected" => "#FF453A", _ => "#8E8E93" };
        PaintPill(DStatePill, DState, stateHex);

        // 评审
        ReviewNoteCard.Visibility = d.HasReviewNote ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        ReviewNoteText.Text = d.ReviewNote ?? "";
        ReviewNoteMeta.Text = d.ReviewMeta;
        // Review controls are reset on every show. Accept is hidden when the report is already
        // accepted and Reject when it is already rejected. Both buttons are re-enabled, which ends
        // the disabled state set by SetStateAsync, and the note box is prefilled with any existing
        // note.
        var canReview = Session.CanReview;
        ReviewBar.Visibility = canReview ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        AcceptBtn.Visibility = canReview && d.State != "accepted" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        RejectBtn.Visibility = canReview && d.State != "rejected" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        AcceptBtn.IsEnabled = RejectBtn.IsEnabled = true;
        ReviewNoteBox.Text = d.ReviewNote ?? "";
        ReviewMsg.Text = "";
        ReviewMsg.Visibility = System.Windows.Visibility.Collapsed;

        // 大号评分
        if (d.Score is int score)
        {
            DScoreBig.Text = score + "/100";
            // Scores of 90 and above are green, 70 to 89 amber and below 70 red; for example, 85
            // gives amber.
            var sc = score >= 90 ? "#34C759" : score >= 70 ? "#FF9F0A" : "#FF453A";
            DScoreBig.Foreground = Freeze((Color)ColorConverter.ConvertFromString(sc));
        }
        else
        {
            DScoreBig.Text = "—";
            DScoreBig.SetResourceReference(TextBlock.ForegroundProperty, "Brush.TextSecondary");
        }

        // 统计
        StatWrap.Children.Clear();
        // The tiles are rebuilt from scratch each time; the block-off and block-on tiles appear
        // only when those times are present.
        AddStat(Loc.T("log_duration"), d.DurationText, "\uE823", "#BF5AF2");
        AddStat(Loc.T("log_distance"), d.DistanceText, "\uE707", "#5AC8FA");
        AddStat(Loc.T("ops_landing"), d.LandingText, "\uE896", "#FF9F0A");
        AddStat(Loc.T("log_fuel"), d.FuelText, "\uE945", "#FFB454");
        AddStat(Loc.T("log_maxalt"), d.MaxAltText, "\uE898", "#34C759");
        AddStat(Loc.T("log_points"), d.TrackPoints.ToString(), "\uE707", "#9AA0A6");
        AddStat("SIM", string.IsNullOrWhiteSpace(d.Sim) ? "—" : d.Sim, "\uE709", "#0A84FF");
        if (!string.IsNullOrWhiteSpace(d.BlockOffTime))
            AddStat("Block off", d.BlockOffTime, "\uE823", "#34C759");
        if (!string.IsNullOrWhiteSpace(d.BlockOnTime))
            AddStat("Block on", d.BlockOnTime, "\uE823", "#FF453A");

        // 提示
        FlagsCard.Visibility = d.HasNotes ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        if (d.HasNotes)
        {
            DFlags.Text = "⚠ " + d.Notes;
            DFlags.Foreground = Amber;
        }

        // 航路
        RouteCard.Visibility = d.HasRoute ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        DFiledRoute.Text = d.Route ?? "";

        // 高度剖面折线(满宽铺开)
        _profile = d.AltitudeProfile ?? new List<int>();
        // A line needs at least two points, so a shorter profile hides the card and DrawSpark
        // draws nothing.
        SparkCard.Visibility = _profile.Count >= 2 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        DrawSpark();
        DetailPanel.Visibility = System.Windows.Visibility.Visible;
    }

    void AddStat(string caption, string value, string glyph, string hex)
    {
        var c = (Color)ColorConverter.ConvertFromString(hex);
        // Each stat tile is tinted from one colour: the icon square at alpha 0x26, the outer pill
        // fill at 0x12 and its border at 0x2A.
        var tile = new Border
        {
            Width = 32, Height = 32, CornerRadius = new CornerRadius(9),
            Background = Freeze(Color.FromArgb(0x26, c.R, c.G, c.B)),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = glyph, FontFamily = (System.Windows.Media.FontFamily)FindResource("IconFont"),
                FontSize = 15, Foreground = Freeze(c),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            },
        };
        var col = new StackPanel { Margin = new Thickness(11, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Width = 130 };
        col.Children.Add(new TextBlock { Text = caption, Style = (Style)FindResource("Text.Caption"), FontSize = 11 });
        col.Children.Add(new TextBlock
        {
            Text = value, Style = (Style)FindResource("Text.Body"), FontWeight = FontWeights.Bold, FontSize = 14.5,
            Margin = new Thickness(0, 2, 0, 0), TextWrapping = TextWrapping.Wrap,
        });
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(tile);
        row.Children.Add(col);
        // A fixed width gives every stat tile the same size whatever its value length.
        var pill = new Border
        {
            Width = 205, Margin = new Thickness(0, 0, 12, 12),
            Background = Freeze(Color.FromArgb(0x12, c.R, c.G, c.B)),
            BorderBrush = Freeze(Color.FromArgb(0x2A, c.R, c.G, c.B)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(13, 11, 13, 11),
            Child = row,
        };
        StatWrap.Children.Add(pill);
    }

    void DrawSpark()
    {
        SparkLine.Points.Clear();
        if (_profile.Count < 2) return;
        // Before layout, ActualWidth and ActualHeight are 0, so fixed sizes of 560 by 100 are used
        // instead.
        var w = SparkCanvas.ActualWidth;
        if (w < 10) w = 560;
        var h = SparkCanvas.ActualHeight;
        if (h < 10) h = 100;
        // Eight pixels are reserved so the line stays 4 px clear of the top and bottom edges.
        h -= 8;
        // A floor of 1 prevents division by zero when every sample is zero or negative.
        var max = System.Math.Max(1, _profile.Max());
        for (int i = 0; i < _profile.Count; i++)
        {
            // Samples are spread evenly across the width, and y is inverted so higher altitude
            // sits higher. For example, with w=560, h=92 and samples [0, 5000, 10000], the points
            // are (0,96), (280,50) and (560,4).
            double x = w * i / (_profile.Count - 1);
            double y = h - (h * _profile[i] / max) + 4;
            SparkLine.Points.Add(new System.Windows.Point(x, y));
        }
    }

    void Back_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the selection also makes List_SelectionChanged discard any detail reply still
        // in flight.
        DetailPanel.Visibility = System.Windows.Visibility.Collapsed;
        List.SelectedItem = null;
    }

    async void Accept_Click(object sender, RoutedEventArgs e) => await SetStateAsync("accepted");
    async void Reject_Click(object sender, RoutedEventArgs e) => await SetStateAsync("rejected");

    /// <summary>
    /// The buttons stay disabled while the request runs, so a report cannot be submitted twice;
    /// ShowDetail re-enables them on success and the catch does so on failure. Replacing
    /// ItemsSource in RefreshAsync can drop the selection, so the detail is fetched again by
    /// _currentId. Because RefreshAsync handles its own errors, a failed list reload does not block
    /// the detail reload.
    /// </summary>
    async System.Threading.Tasks.Task SetStateAsync(string state)
    {
        if (string.IsNullOrEmpty(_currentId)) return;
        AcceptBtn.IsEnabled = RejectBtn.IsEnabled = false;
        try
        {
            await Session.Api.SetPirepStateAsync(_currentId, state, ReviewNoteBox.Text?.Trim());
            await RefreshAsync();
            var detail = await Session.Api.GetPirepAsync(_currentId);
            if (detail != null) ShowDetail(detail);
        }
        catch (System.Exception ex)
        {
            ReviewMsg.Text = ex.Message;
            ReviewMsg.Foreground = Amber;
            ReviewMsg.Visibility = System.Windows.Visibility.Visible;
            AcceptBtn.IsEnabled = RejectBtn.IsEnabled = true;
        }
    }
}
