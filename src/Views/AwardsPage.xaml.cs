/*
 * Shows the signed-in pilot's award tiers, a progress bar toward the next tier, leaderboards with
 * last champions, and a featured challenge flight. The constructor builds the tier badges once
 * from the membership flight count and the route total. The count passed through BadgeStore.Bump
 * drives the bar and badges, not the raw count. Leaderboard and challenge data load after Loaded
 * and again on Refresh, each in its own try block. The loaded challenge is kept in a field that
 * the detail and booking clicks read. Champion names carry a pilot id in their Tag for navigation.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Controls;
using System.Windows.Input;
using DradeTo.App.Models;
using DradeTo.App.Services;

namespace DradeTo.App.Views;

public partial class AwardsPage : UserControl
{
    public AwardsPage()
    {
        InitializeComponent();
        TitleText.Text = Loc.T("awards_title");
        IntroText.Text = Loc.T("awards_intro");
        EarnedLabel.Text = Loc.T("awards_earned");
        RefreshBtn.Content = Loc.T("ops_refresh");
        ChTitle.Text = Loc.T("awards_challenge");
        ChSub.Text = Loc.T("awards_challenge_sub");
        ChDone.Text = Loc.T("awards_challenge_done");
        ChBook.Content = Loc.T("events_book");
        LbTitle.Text = Loc.T("awards_lb");
        WeeklyTitle.Text = Loc.T("awards_lb_weekly");
        StreakTitle.Text = Loc.T("awards_lb_streak");
        LandingTitle.Text = Loc.T("awards_lb_landings");
        WeeklyEmpty.Text = StreakEmpty.Text = LandingEmpty.Text = Loc.T("awards_lb_empty");
        WeeklyChampCaption.Text = StreakChampCaption.Text = LandingChampCaption.Text = Loc.T("awards_lb_lastchamp");

        var m = Session.Me?.Membership;
        long flights = m?.Flights ?? 0;
        int totalRoutesAvailable = Session.Me?.TotalRoutes ?? 0;

        var tiers = Awards.Build(totalRoutesAvailable);
        int rawEarned = Awards.EarnedCount(flights, totalRoutesAvailable);
        // Everything below uses this bumped count rather than rawEarned, so the shown number comes
        // from BadgeStore.
        int earned = BadgeStore.Bump(m?.PilotId, rawEarned);

        BadgeCountText.Text = earned.ToString();
        // The total is fixed at 20 tiers here and in the check below, whatever tiers.Count is.
        TotalText.Text = string.Format(Loc.T("awards_total"), earned, 20);

        if (earned >= 20)
        {
            NextText.Text = "";
            NextBar.Minimum = 0; NextBar.Maximum = 1; NextBar.Value = 1;
        }
        else
        {
            // The bar spans the band between the last earned tier and the next one; with earned 3,
            // tiers[2].Threshold 25, tiers[3].Threshold 50 and 30 flights, it runs 25 to 50 at
            // value 30, and the text says 20 flights to go.
            int nextT = tiers[earned].Threshold;
            int prevT = earned > 0 ? tiers[earned - 1].Threshold : 0;
            NextBar.Minimum = prevT;
            // Keeps Maximum above Minimum when two thresholds are equal, so the bar never has an
            // empty range.
            NextBar.Maximum = Math.Max(prevT + 1, nextT);
            // Clamps flights into the band, so a flight count outside it still gives a valid bar
            // value.
            NextBar.Value = Math.Min(Math.Max(flights, prevT), nextT);
            NextText.Text = string.Format(Loc.T("awards_tonext"), Math.Max(0, nextT - (int)flights));
        }

        for (int i = 0; i < tiers.Count; i++)
        {
            var t = tiers[i];
            // Badges are marked earned purely by index, so tiers must be ordered from lowest to
            // highest threshold.
            bool isEarned = i < earned;
            string title = $"{t.Pct}%";
            string subtitle = isEarned
                ? string.Format(Loc.T("awards_flights_n"), t.Threshold)
                : string.Format(Loc.T("awards_locked"), Math.Max(0, t.Threshold - (int)flights));
            TierHost.Children.Add(BuildBadge(t, isEarned, title, subtitle));
        }

        // Server data loads only once the page is in the tree; Loaded can fire again if the page
        // is re-attached, which reloads it.
        Loaded += async (_, _) => await LoadDynamicAsync();
    }

    private async Task LoadDynamicAsync()
    {
        try
        {
            // Any exception here is swallowed, leaving the lists and champion cards as they were
            // before this call.
            var lb = await Session.Api.GetLeaderboardAsync();
            WeeklyList.ItemsSource = lb.Weekly;
            StreakList.ItemsSource = lb.Streaks;
            LandingList.ItemsSource = lb.Landings;
            WeeklyEmpty.Visibility = lb.Weekly.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            StreakEmpty.Visibility = lb.Streaks.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            LandingEmpty.Visibility = lb.Landings.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            SetChamp(WeeklyChampCard, WeeklyChampName, WeeklyChampStat,
                lb.FlightsChampion?.Name, lb.FlightsChampion?.PilotId, lb.FlightsChampion?.FlightsText);
            SetChamp(StreakChampCard, StreakChampName, StreakChampStat,
                lb.StreaksChampion?.Name, lb.StreaksChampion?.PilotId, lb.StreaksChampion?.DaysText);
            SetChamp(LandingChampCard, LandingChampName, LandingChampStat,
                lb.LandingsChampion?.Name, lb.LandingsChampion?.PilotId, lb.LandingsChampion?.RateText);
        }
        catch { }
        // A separate try block lets the challenge still load when the leaderboard call fails.
        try
        {
            var ch = await Session.Api.GetChallengeAsync();
            // Stored before the check, so a null or empty result also disables the detail and
            // booking handlers, which test Has.
            _challenge = ch;
            // A refresh that returns no challenge hides the card.
            if (ch != null && ch.Has)
            {
                ChFlightNo.Text = _challenge.FlightNumber;
                ChDpt.Text = (_challenge.Dpt ?? "").ToUpperInvariant();
                ChArr.Text = (_challenge.Arr ?? "").ToUpperInvariant();
                ChDist.Text = $"{_challenge.Distance} NM";
                ChTime.Text = Fmt.Hm(_challenge.FlightTime);
                // Prefixes a separator only when there is an end time, so nothing dangles when it
                // is missing.
                ChEnds.Text = string.IsNullOrEmpty(_challenge.EndsAt) ? "" : "· " + _challenge.EndsAt;
                ChDone.Visibility  = _challenge.Done ? Visibility.Visible : Visibility.Collapsed;
                ChBook.Visibility  = _challenge.Done ? Visibility.Collapsed : Visibility.Visible;
                ChallengeCard.Visibility = Visibility.Visible;
            }
            else ChallengeCard.Visibility = Visibility.Collapsed;
        }
        catch { }
    }

    /// <summary>
    /// A blank champion name hides the whole card; otherwise the pilot id goes into the name's Tag
    /// for LbName_Click.
    /// </summary>
    private static void SetChamp(Border card, System.Windows.Controls.TextBlock nameTb,
                                  System.Windows.Controls.TextBlock statTb,
                                  string name, string pilotId, string stat)
    {
        if (string.IsNullOrWhiteSpace(name)) { card.Visibility = System.Windows.Visibility.Collapsed; return; }
        nameTb.Text = name;
        nameTb.Tag  = pilotId;
        statTb.Text = stat ?? "";
        card.Visibility = System.Windows.Visibility.Visible;
    }

    private void LbName_Click(object sender, MouseButtonEventArgs e)
    {
        // Does nothing for elements without a non-empty string Tag, such as a name with no pilot
        // id.
        if ((sender as FrameworkElement)?.Tag is not string pilotNo || string.IsNullOrEmpty(pilotNo)) return;
        // The pilot number is handed over through Session before switching to the pilots view.
        Session.PendingPilotNo = pilotNo;
        (Window.GetWindow(this) as MainWindow)?.NavigateTo("pilots");
    }

    private ChallengeDto? _challenge;
    private void ChFlight_Click(object sender, MouseButtonEventArgs e)
    {
        if (_challenge is null || !_challenge.Has) return;

        // Shows the challenge in a modal route window using the same formatting as the card, with
        // an empty final argument.
        var win = new RouteDetailWindow(
            _challenge.FlightNumber ?? "",
            (_challenge.Dpt ?? "").ToUpperInvariant(),
            (_challenge.Arr ?? "").ToUpperInvariant(),
            $"{_challenge.Distance} NM",
            Fmt.Hm(_challenge.FlightTime),
            "")
        { Owner = Window.GetWindow(this) };
        win.ShowDialog();
    }

    private void ChBook_Click(object sender, RoutedEventArgs e)
    {
        if (_challenge is null || !_challenge.Has) return;
        // Booking hands the upper-cased route and flight number to the free-flight view through
        // Session.Pending.
        Session.Pending = new PendingFlight
        {
            Dep = (_challenge.Dpt ?? "").ToUpperInvariant(),
            Arr = (_challenge.Arr ?? "").ToUpperInvariant(),
            FlightNo = _challenge.FlightNumber
        };
        (Window.GetWindow(this) as MainWindow)?.NavigateTo("freeflight");
    }

    private FrameworkElement BuildBadge(AwardTier t, bool earned, string title, string subtitle)
    {
        // Locked tiers ignore the tier's colours and use a fixed dark grey gradient instead.
        var c1 = (Color)ColorConverter.ConvertFromString(earned ? t.Color1 : "#3A3A40");
        var c2 = (Color)ColorConverter.ConvertFromString(earned ? t.Color2 : "#262630");
        var grad = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
        grad.GradientStops.Add(new GradientStop(c1, 0));
        grad.GradientStops.Add(new GradientStop(c2, 1));
        // Frozen brushes are immutable and can be shared without change tracking.
        grad.Freeze();

        var circle = new Border
        {
            Width = 78, Height = 78, CornerRadius = new CornerRadius(39),
            Background = grad, BorderThickness = new Thickness(earned ? 0 : 1)
        };
        // Only locked badges get a faint white outline; earned ones rely on the glow added below.
        circle.BorderBrush = earned ? null : Freeze(Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF));
        circle.HorizontalAlignment = HorizontalAlignment.Center;

        var iconBlock = new TextBlock
        {
            Text = t.Glyph,
            FontFamily = (FontFamily)FindResource("IconFont"),
            FontSize = 30,
            Foreground = earned ? Brushes.White : Freeze(Color.FromArgb(0x66, 0xFF, 0xFF, 0xFF)),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment   = VerticalAlignment.Center,
        };
        circle.Child = iconBlock;

        if (earned)
        {
            // The glow uses the tier's first gradient colour, tying the shadow to the badge's own
            // colour.
            circle.Effect = new DropShadowEffect
            {
                Color = c1, BlurRadius = 18, ShadowDepth = 0, Opacity = 0.7
            };
        }

        var titleText = new TextBlock
        {
            Text = title,
            Style = (Style)FindResource("Text.Body"),
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 10, 0, 0),
        };
        var subText = new TextBlock
        {
            Text = subtitle,
            Style = (Style)FindResource("Text.Caption"),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 2, 0, 0),
        };

        var stack = new StackPanel
        {
            Width = 150,
            Margin = new Thickness(0, 0, 8, 18),
            Opacity = earned ? 1.0 : 0.7,
        };
        stack.Children.Add(circle);
        stack.Children.Add(titleText);
        stack.Children.Add(subText);
        return stack;
    }

    /// <summary>
    /// Builds a frozen solid brush for the fixed translucent colours used by locked badges.
    /// </summary>
    private static Brush Freeze(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Refresh reloads only leaderboards and challenge; the badges and progress bar keep the values
    /// from construction.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        await LoadDynamicAsync();
    }
}
