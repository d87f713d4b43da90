/*
 * Checks the app's page helpers with no portal running: award tiers and how many of them are
 * earned, a per-pilot badge count that must never drop, the wording of the last flight and the
 * cut-off for inactivity, and hour-and-minute formatting. Each test calls the static helpers
 * directly and compares what they return with fixed or computed values.
 */
using DradeTo.App.Services;

namespace DradeTo.App.Tests;

public class PagesLogicTests
{
    [Fact]
    public void AwardTiersRiseInFivePercentStepsUpToAllRoutes()
    {
        // With 200 routes every 5 % step is a whole number of routes, so tier i sits at i*5 % and
        // needs i*10 flights, and the 100 % tier needs all 200.
        var tiers = Awards.Build(200);
        Assert.Equal(Enumerable.Range(1, 20).Select(i => i * 5), tiers.Select(t => t.Pct));
        Assert.Equal(Enumerable.Range(1, 20).Select(i => i * 10), tiers.Select(t => t.Threshold));
        Assert.All(tiers, t => Assert.True(t.Glyph != "" && t.Color1.StartsWith('#') && t.Color2.StartsWith('#')));
    }

    [Theory]
    // 10 routes: the 5 % steps round up to 1,1,2,2,…,10,10, so pairs of tiers share a threshold.
    [InlineData(10, 0, 0)]
    [InlineData(10, 3, 6)]
    [InlineData(10, 500, 20)]
    // Unknown route count: one badge every 5 flights.
    [InlineData(0, 12, 2)]
    public void EarnedCountWithSharedThresholds(int routes, long flights, int earned)
    {
        var tiers = Awards.Build(routes);
        Assert.Equal(20, tiers.Count);
        // Thresholds may repeat between neighbouring tiers after rounding, but they must never
        // fall.
        Assert.True(tiers.Zip(tiers.Skip(1)).All(p => p.First.Threshold <= p.Second.Threshold));
        Assert.Equal(earned, Awards.EarnedCount(flights, routes));
    }

    [Fact]
    public void BadgeStoreNeverLowersAPilotsCount()
    {
        // A fresh pilot id keeps the test apart from any other count in the file.
        var pilot = "test-" + Guid.NewGuid().ToString("N");
        Assert.Equal(4, BadgeStore.Bump(pilot, 4));
        Assert.Equal(4, BadgeStore.Bump(pilot, 2));
        Assert.Equal(7, BadgeStore.Bump(pilot, 7));
    }

    [Fact]
    public void LastFlightTextAndInactiveRule()
    {
        // Builds a round-trip ("o") UTC timestamp the given number of days in the past.
        string Ago(int days) => DateTime.UtcNow.AddDays(-days).ToString("o");

        Assert.Equal(Loc.T("pilot_lf_today"), Activity.LastFlightText(Ago(0)));
        Assert.Equal(string.Format(Loc.T("pilot_lf_days"), 3), Activity.LastFlightText(Ago(3)));
        Assert.Equal("—", Activity.LastFlightText(null));

        // 30 days back still counts as active and 31 does not, so the cut-off lies between them; a
        // missing date counts as inactive.
        Assert.False(Activity.IsInactive(Ago(30)));
        Assert.True(Activity.IsInactive(Ago(31)));
        Assert.True(Activity.IsInactive(null));
    }

    [Fact]
    public void FmtHoursAndEstimate()
    {
        // 65 minutes gives one hour and a zero-padded 05.
        Assert.Equal("1h 05m", Fmt.Hm(65));
        Assert.Equal(90, Fmt.EstMinutes(450));
    }
}
