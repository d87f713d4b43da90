namespace DradeTo.App.Services;

public static class Fmt
{
    // Minutes as "1h 05m", the form the models use.
    public static string Hm(int minutes) => $"{minutes / 60}h {minutes % 60:00}m";

    /// <summary>
    /// Plain block-time estimate: the distance at an average 450 kt plus 30 minutes for taxi,
    /// climb and descent.
    /// </summary>
    public static int EstMinutes(int distanceNm) => (int)Math.Round(distanceNm * 60 / 450.0) + 30;
}
