using System.Globalization;

namespace DradeTo.App.Models;

/// <summary>
/// Event del calendario VATSIM/IVAO. Gli orari arrivano in UTC come stringa ISO
/// ("2026-05-24T10:00:00Z") e li mostriamo in UTC (suffisso "z").
/// </summary>
public class VatsimEventDto
{
    public long Id { get; set; }
    public string? Network { get; set; }       // "VATSIM" | "IVAO"
    public string? Name { get; set; }
    public string? Link { get; set; }
    public string? Banner { get; set; }
    public string? StartTime { get; set; }     // ISO UTC
    public string? EndTime { get; set; }       // ISO UTC
    public List<string> Airports { get; set; } = new();
    public List<EventRouteDto> Routes { get; set; } = new();
    public string? Region { get; set; }
    public string? Division { get; set; }
    public bool Official { get; set; }
    public string? ShortDescription { get; set; }

    /// <summary>
    /// Empty list gives an empty string, never null, because Airports is initialised and only
    /// replaced by deserialisation.
    /// </summary>
    public string AirportsText => string.Join("  ·  ", Airports);
    // IVAO e VATSIM HQ hanno il proprio badge; altrimenti Division se c'è, poi la rete.
    public string Badge => Network == "IVAO"
        ? "★ IVAO"
        : Official
            ? "★ VATSIM HQ"
            : Division ?? Network ?? "VATSIM";
    public int RouteCount => Routes.Count;

    /// <summary>Data e ora (UTC) leggibili.</summary>
    public string When => FormatWhen(StartTime, EndTime);

    // Le rotte con la pair di aeroporti bookabile (departure + arrival, es. "NZCH"→"NZQN").
    public List<EventRouteDto> BookableRoutes =>
        Routes.FindAll(r => !string.IsNullOrWhiteSpace(r.Departure) && !string.IsNullOrWhiteSpace(r.Arrival));
    public bool HasBookable => BookableRoutes.Count > 0;

    /// <summary>
    /// Missing or unparseable start returns the raw text (or empty), so the caller always gets a
    /// string; a bad end only drops the "–HH:mm" part.
    /// </summary>
    private static string FormatWhen(string? s, string? e)
    {
        // AssumeUniversal plus AdjustToUniversal keeps the value in UTC whether or not the string
        // carries "Z"; without Adjust the result would be shifted to local time.
        if (!DateTime.TryParse(s, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var start))
            return s ?? "";

        // End time shows only hours, e.g. start "2026-05-24T10:00:00Z" and end "…T14:00:00Z" give
        // "24 May · 10:00–14:00z"; a multi-day end would lose its date.
        string end = DateTime.TryParse(e, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var en)
            ? "–" + en.ToString("HH:mm", CultureInfo.InvariantCulture)
            : "";

        // InvariantCulture keeps the month abbreviation in English regardless of the user's
        // locale.
        return start.ToString("dd MMM · HH:mm", CultureInfo.InvariantCulture) + end + "z";
    }
}

/// <summary>Una rotta dell'evento con la sua pair bookabile.</summary>
public class EventRouteDto
{
    public string? Departure { get; set; }
    public string? Arrival { get; set; }
    public string? Route { get; set; }

    /// <summary>
    /// Null Departure or Arrival concatenates as empty, giving " → NZQN" rather than an exception.
    /// </summary>
    public string Pair => Departure + " → " + Arrival;
    public bool HasRoute => !string.IsNullOrWhiteSpace(Route);
}
