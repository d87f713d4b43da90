using System.Globalization;

namespace DradeTo.App.Services;

/// <summary>
/// Last-flight rules shared by the roster and the pilot detail. A missing or unreadable date
/// means the pilot has never flown.
/// </summary>
public static class Activity
{
    // No flight in this many days marks a pilot inactive.
    private const int InactiveDays = 30;

    public static bool IsInactive(string? lastFlightAt) => DaysSince(lastFlightAt) is not int d || d > InactiveDays;

    public static string LastFlightText(string? lastFlightAt) => DaysSince(lastFlightAt) switch
    {
        null => "—",
        0 => Loc.T("pilot_lf_today"),
        int d => string.Format(Loc.T("pilot_lf_days"), d),
    };

    // Whole UTC calendar days since the date; a date ahead of the clock counts as today.
    private static int? DaysSince(string? at)
    {
        if (!DateTime.TryParse(at, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var t))
            return null;
        return Math.Max(0, (DateTime.UtcNow.Date - t.Date).Days);
    }
}
