/*
 * Data shapes for route planning, fleet statistics and leaderboards: airport coordinates, METAR
 * text, routes with their create and import payloads, distance lookups, ops rules, totals per sim,
 * weekly rankings and the current challenge. Most classes are plain property bags. The few
 * computed properties format counts and minutes into short display strings, such as pluralised
 * flight counts, "Xh YYm" durations and medal emoji for the top three ranks. Collections and
 * nested objects start initialised, so a fresh instance never exposes null lists.
 */
namespace DradeTo.App.Models;

/// <summary>Coordinate di un aeroporto (lookup per la mappa della rotta).</summary>
public class AirportCoordDto
{
    public string? Icao { get; set; }
    public string? Iata { get; set; }
    public string? Name { get; set; }
    public double Lat { get; set; }
    public double Lon { get; set; }
}

/// <summary>METAR grezzo di una stazione.</summary>
public class MetarDto
{
    public string? Icao { get; set; }
    public string? Raw { get; set; }
}

public class RouteDto
{
    public string? Id { get; set; }
    public string? FlightNumber { get; set; }
    public string? Dpt { get; set; }
    public string? Arr { get; set; }
    public double? Distance { get; set; }
    public int? FlightTime { get; set; }
    public string? DisplayNo { get; set; }   // formattato dal VMS (PC###)
    /// <summary>Tipi ammessi, come testo (es. «B738, A320»).</summary>
    public string? TypesText { get; set; }
    public List<string> EligibleIds { get; set; } = new(); // type id; vuoto = tutti
}

/// <summary>POST …/tenants/{t}/routes.</summary>
public class CreateRouteRequest
{
    public string FlightNumber { get; set; } = "";
    public string DptAirportId { get; set; } = "";
    public string ArrAirportId { get; set; } = "";
}
/// <summary>{added,skipped} dall'import JSON.</summary>
public class RouteImportResult
{
    public int Added { get; set; }
    public int Skipped { get; set; }
}

public class DistanceResult
{
    /// <summary>
    /// Both values are nullable, so a caller can tell "no result" apart from a real zero.
    /// </summary>
    public int? Distance { get; set; }
    public int? Time { get; set; }
}

/// <summary>Regole anti-cheat ops — `GET/PATCH /tenants/{id}/ops-rules`.</summary>
public class OpsRulesDto
{
    public bool AutoSubmitOnArrival { get; set; }
    /// <summary>
    /// The initialisers set the starting state of a new instance: time-accel, teleport and
    /// overspeed checks on, with pause and all light, gear and brake checks off.
    /// </summary>
    public bool FlagTimeAccel { get; set; } = true;
    public bool FlagTeleport { get; set; } = true;
    public bool FlagOverspeed { get; set; } = true;
    public bool FlagPause { get; set; }
    /// <summary>
    /// Starting values for thresholds: 600 fpm hard landing, 2 minutes minimum flight time, 1
    /// second sampling, and 0 for auto-accept score.
    /// </summary>
    public int HardLandingFpm { get; set; } = 600;
    public int AutoAcceptScore { get; set; }
    public int MinFlightTimeMin { get; set; } = 2;
    public int SampleIntervalSec { get; set; } = 1;
    public bool FlagGearConfig { get; set; }
    public bool FlagLandingLights { get; set; }
    public bool FlagStrobeAirborne { get; set; }
    public bool FlagBeaconEngines { get; set; }
    public bool FlagParkingBrakeTakeoff { get; set; }
    public int DefaultDepOffsetMin { get; set; } = 45;
}
public class StatsResponse
{
    /// <summary>
    /// Totals starts as an empty object and the lists start empty, so nothing here is null on a
    /// fresh instance.
    /// </summary>
    public StatsTotals Totals { get; set; } = new();
    public List<SimStat> BySim { get; set; } = new();
    public List<TopPilotDto> TopPilots { get; set; } = new();
}
public class StatsTotals
{
    public int Flights { get; set; }
    public int Minutes { get; set; }
    public int Pilots { get; set; }
    public int Aircraft { get; set; }
    public int Routes { get; set; }
    public int Badges { get; set; }
}
public class SimStat
{
    public string? Sim { get; set; }
    public int Flights { get; set; }
    public int Minutes { get; set; }
    /// <summary>0–100, calcolato dal server.</summary>
    public double BarWidth { get; set; }
    /// <summary>
    /// Example: 3 flights and 125 minutes give "3 · 2h 05m".
    /// </summary>
    public string Detail => $"{Flights} · {Minutes / 60}h {Minutes % 60:00}m";
}

public class LeaderboardResponse
{
    public List<LbWeekly> Weekly { get; set; } = new();
    public List<LbStreak> Streaks { get; set; } = new();
    public List<LbLanding> Landings { get; set; } = new();
    /// <summary>
    /// Each champion is nullable, unlike the lists above, so there may be no winner for a category.
    /// </summary>
    public LbWeekly? FlightsChampion { get; set; }
    public LbStreak? StreaksChampion { get; set; }
    public LbLanding? LandingsChampion { get; set; }
    public string? LastPeriodLabel { get; set; }
}
public class LbWeekly
{
    public string? Name { get; set; }
    public string? PilotId { get; set; }
    public int Flights { get; set; }
    public int Minutes { get; set; }
    public string PilotNo => string.IsNullOrEmpty(PilotId) ? "" : "#" + PilotId;
    /// <summary>
    /// Only exactly 1 takes the singular; 0 gives "0 flights".
    /// </summary>
    public string FlightsText => Flights == 1 ? "1 flight" : $"{Flights} flights";
}
public class LbStreak
{
    public string? Name { get; set; }
    public string? PilotId { get; set; }
    public int Days { get; set; }
    public string PilotNo => string.IsNullOrEmpty(PilotId) ? "" : "#" + PilotId;
    public string DaysText => Days == 1 ? "1 day 🔥" : $"{Days} days 🔥";
}
public class LbLanding
{
    public string? Name { get; set; }
    public string? PilotId { get; set; }
    public int Rate { get; set; }
    public string? Arr { get; set; }
    public string PilotNo => string.IsNullOrEmpty(PilotId) ? "" : "#" + PilotId;
    /// <summary>
    /// Rate is shown exactly as stored, and a null Arr leaves the text ending in "· ".
    /// </summary>
    public string RateText => $"{Rate} fpm · {Arr}";
}
public class ChallengeDto
{
    /// <summary>
    /// Has tells whether a challenge is present at all; the other fields keep their defaults when
    /// it is false.
    /// </summary>
    public bool Has { get; set; }
    public string? FlightNumber { get; set; }
    public string? Dpt { get; set; }
    public string? Arr { get; set; }
    public int Distance { get; set; }
    public int FlightTime { get; set; }
    public bool Done { get; set; }
    public string? EndsAt { get; set; }
    public string Route => Dpt + " → " + Arr;
    public string Meta => $"{Distance} NM · {Services.Fmt.Hm(FlightTime)}";
}
public class TopPilotDto
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public string? PilotId { get; set; }
    public int Flights { get; set; }
    public int Minutes { get; set; }
    public int Badges { get; set; }
    public int Rank { get; set; }
    public string Hours => $"{Minutes / 60}h {Minutes % 60:00}m";
    public string PilotNo => string.IsNullOrEmpty(PilotId) ? "" : "#" + PilotId;
    public string BadgeText => Badges > 0 ? $"🏅 {Badges}" : "—";
    /// <summary>
    /// Ranks 1 to 3 become gold, silver and bronze medals; any other value, including 0, is shown
    /// as its number.
    /// </summary>
    public string RankText => Rank switch { 1 => "🥇", 2 => "🥈", 3 => "🥉", _ => Rank.ToString() };
}
