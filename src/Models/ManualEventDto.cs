using DradeTo.App.Services;

namespace DradeTo.App.Models;

/// <summary>
/// Evento manuale VA: una voce che il direttore di volo definisce dal VMS.
/// </summary>
public class ManualEventDto
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public string? Dpt { get; set; }
    public string? Arr { get; set; }
    public int? Distance { get; set; }
    public string? StartsAt { get; set; }     // stringa libera (es. "2026-08-16 18:00 UTC")
    public string? Description { get; set; }
    public string? EligibleText { get; set; }
    public bool EligibleWarn { get; set; }
    public List<string> EligibleIds { get; set; } = new(); // ICAO abilitati; vuoto = tutti

    public string RoutePair => Dpt + " → " + Arr;
    /// <summary>
    /// Null when Distance is null, so Meta omits both distance and time for events without one.
    /// </summary>
    public int? FlightTime => Distance is { } d ? Fmt.EstMinutes(d) : null; // stima dalla distanza
    /// <summary>
    /// Parts are appended only when present, e.g. Distance 300 gives "LIRF → LIMC · 300 NM · "
    /// followed by Fmt.Hm of the estimated minutes.
    /// </summary>
    public string Meta => $"{RoutePair}" +
        (Distance is { } d ? $" · {d} NM" : "") +
        (FlightTime is { } ft ? $" · {Fmt.Hm(ft)}" : "") +
        (string.IsNullOrWhiteSpace(StartsAt) ? "" : " · " + StartsAt);
}
