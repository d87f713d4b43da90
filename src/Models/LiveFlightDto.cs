/*
 * Data shapes for the live flight, PIREP list and detail, online network traffic, news and pending
 * pilots. Each class pairs plain settable properties with read-only computed properties that turn
 * raw values into display text. Missing numbers or strings generally become "—" or an empty string
 * rather than throwing. Apart from OnlineText, which reads the current UTC clock, every computed
 * property depends only on the object's own fields, so its value changes as soon as a field is
 * set.
 */
namespace DradeTo.App.Models;

/// <summary>Posizione corrente del volo.</summary>
public class LivePositionDto
{
    /// <summary>LAT/LON in gradi decimali.</summary>
    public double Lat { get; set; }
    public double Lon { get; set; }
    public double AltitudeMsl { get; set; }       // ft MSL
    public int Gs { get; set; }                   // ground speed (kt)
    public int Ias { get; set; }                  // indicated airspeed (kt)
    public int Heading { get; set; }
    public double Vs { get; set; }                // VERTICAL SPEED feet/min
    public double Fuel { get; set; }
    public double Distance { get; set; }          // distance percorsa fin qui (calcolata dal client)
    public string? UpdatedAt { get; set; }
}

/// <summary>Volo attivo del pilota (checkLiveFlights).</summary>
public class LiveFlightDto
{
    public bool Active { get; set; }
    public string? FlightNumber { get; set; }
    public string? Dpt { get; set; }
    public string? Arr { get; set; }
    public string? Aircraft { get; set; }
    public string? Status { get; set; }
    public LivePositionDto? Position { get; set; }
}

public class PirepDto
{
    public string? Id { get; set; }
    public string? Pilot { get; set; }
    public string? FlightNumber { get; set; }
    public string? Dpt { get; set; }
    public string? Arr { get; set; }
    public int? FlightTime { get; set; }
    public double? LandingRate { get; set; }
    public string? Source { get; set; }
    public string? Sim { get; set; }
    public string? State { get; set; }
    public string? CreatedAt { get; set; }
    public string? DisplayNo { get; set; }   // numero formattato dal VMS

    /// <summary>
    /// A null Dpt or Arr concatenates as empty, so Dpt "LIRF" with Arr null gives "LIRF → ".
    /// </summary>
    public string Route => Dpt + " → " + Arr;
}

/// <summary>Singolo PIREP (GET /pireps/{id}) — sheet di dettaglio.</summary>
public class PirepDetailDto
{
    public string? Id { get; set; }
    public string? Pilot { get; set; }
    public string? FlightNumber { get; set; }
    public string? Dpt { get; set; }
    public string? Arr { get; set; }
    public string? Aircraft { get; set; }
    public string? AircraftType { get; set; }
    public double? Distance { get; set; }
    public int? FlightTime { get; set; }        // minuti
    public double? FuelUsed { get; set; }
    public double? LandingRate { get; set; }    // fpm (negativo)
    public int? Level { get; set; }             // livello di crociera
    public string? Route { get; set; }
    // Numero di punti del tracciato registrato.
    public int TrackPoints { get; set; }
    /// <summary>Quota massima raggiunta in ft MSL, mostrata come FLxxx.</summary>
    public int MaxAltitude { get; set; }
    public string? Sim { get; set; }
    public string? Source { get; set; }         // "sim" | "manual"
    public string? State { get; set; }          // accepted | pending | rejected | ...
    public string? BlockOffTime { get; set; }
    public string? BlockOnTime { get; set; }
    public string? CreatedAt { get; set; }
    public string? Notes { get; set; }
    public int? Score { get; set; }             // /100
    public string? ReviewNote { get; set; }     // motivazione del direttore di volo
    public string? ReviewedAt { get; set; }
    public string? Reviewer { get; set; }

    public bool HasReviewNote => !string.IsNullOrWhiteSpace(ReviewNote);
    /// <summary>
    /// Without a reviewer this is ReviewedAt alone, or "" when that is null too; with a reviewer
    /// but no ReviewedAt it ends in a bare "Name · ".
    /// </summary>
    public string ReviewMeta =>
        string.IsNullOrWhiteSpace(Reviewer) ? ReviewedAt ?? "" : $"{Reviewer} · {ReviewedAt}";
    public string RoutePair => Dpt + " → " + Arr;
    /// <summary>
    /// The null-forgiving operator only silences the compiler, since the first test already rules
    /// out a null Aircraft.
    /// </summary>
    public string AircraftDisplay =>
        string.IsNullOrWhiteSpace(Aircraft) ? "—"
            : string.IsNullOrWhiteSpace(AircraftType) ? Aircraft! : $"{Aircraft} · {AircraftType}";
    /// <summary>
    /// Splits minutes with integer division and pads the remainder to two digits, so 135 gives "2h
    /// 15m" and 65 gives "1h 05m".
    /// </summary>
    public string DurationText => FlightTime is { } m ? $"{m / 60}h {m % 60:00}m" : "—";
    /// <summary>
    /// The "0" format rounds to a whole number, so 412.6 gives "413 NM".
    /// </summary>
    public string DistanceText => Distance is { } d ? $"{d:0} NM" : "—";
    public string FuelText => FuelUsed is { } f ? $"{f:0} kg" : "—";
    public string LandingText => LandingRate is { } r ? $"{r:0} fpm" : "—";
    /// <summary>
    /// Integer division drops the last two digits before padding to three, so 35000 gives "FL350",
    /// 9550 gives "FL095", and zero or negative gives "—".
    /// </summary>
    public string MaxAltText => MaxAltitude > 0 ? $"FL{MaxAltitude / 100:000}" : "—";
    public bool HasRoute => !string.IsNullOrWhiteSpace(Route);
    public bool HasNotes => !string.IsNullOrWhiteSpace(Notes);
    /// <summary>
    /// ScoreText and HasScore both key on Score being non-null, so a score of 0 still shows
    /// "0/100".
    /// </summary>
    public string ScoreText => Score is { } s ? $"{s}/100" : "—";
    public bool HasScore => Score is not null;

    /// <summary>Campioni del profilo altitudine (ordine temporale, ft MSL).</summary>
    public List<int> AltitudeProfile { get; set; } = new();
}

/// <summary>
/// Both lists start empty, so callers can iterate Pilots and Atc even when nothing has been
/// assigned to them.
/// </summary>
public class NetworkResponse
{
    public NetworkMeta? Meta { get; set; }
    public List<NetworkPilotDto> Pilots { get; set; } = new();
    public List<NetworkAtcDto> Atc { get; set; } = new();
}
public class NetworkAtcDto
{
    public string? Callsign { get; set; }
    public string? Frequency { get; set; }
    public int? Facility { get; set; }
    public string? Network { get; set; }
    public string? Type { get; set; }
    public double? Lat { get; set; }
    public double? Lon { get; set; }
    public string? Airport { get; set; }
    public string? AirportName { get; set; }
}
public class NetworkMeta
{
    public int FeedVatsim { get; set; }
    public int FeedIvao { get; set; }
    public int OurVatsim { get; set; }
    public int OurIvao { get; set; }
}
public class NetworkPilotDto
{
    public string? Name { get; set; }
    public string? PilotId { get; set; }
    public string? Network { get; set; }
    public string? Color { get; set; }
    public string? Va { get; set; }
    public string? Callsign { get; set; }
    public string? Dep { get; set; }
    public string? Arr { get; set; }
    public string? Aircraft { get; set; }
    public double? Lat { get; set; }
    public double? Lon { get; set; }
    public double? Altitude { get; set; }
    public double? Heading { get; set; }
    public double? Groundspeed { get; set; }
    public string? OnlineSince { get; set; }

    public string Route => (Dep ?? "?") + " → " + (Arr ?? "?");
    /// <summary>
    /// An empty or null PilotId yields "" instead of a lone "#".
    /// </summary>
    public string PilotNo => string.IsNullOrEmpty(PilotId) ? "" : "#" + PilotId;
    // Aircraft arriva già formattato dal backend: nessun post-processing.
    public string AircraftText =>
        string.IsNullOrWhiteSpace(Aircraft) ? "—" : Aircraft!;
    /// <summary>
    /// Elapsed time since OnlineSince, truncated to whole minutes.
    /// </summary>
    public string OnlineText
    {
        get
        {
            // Strings without a zone are taken as UTC and all results are converted to UTC, so the
            // subtraction from UtcNow compares like with like; null or unparsable text gives "—".
            if (!DateTime.TryParse(OnlineSince, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var since))
                return "—";
            // A start in the future, from clock skew, would go negative and is clamped to 0, so it
            // shows "0m".
            int m = (int)(DateTime.UtcNow - since).TotalMinutes; if (m < 0) m = 0;
            // Under an hour shows minutes only, such as 45 giving "45m"; 135 gives "2h 15m".
            return m < 60 ? $"{m}m" : $"{m / 60}h {m % 60:00}m";
        }
    }
}

public class NewsDto
{
    public string? Id { get; set; }
    public string? Title { get; set; }
    public string? Body { get; set; }
    public string? Author { get; set; }
    public string? CreatedAt { get; set; }

    public bool HasBody => !string.IsNullOrWhiteSpace(Body);
    /// <summary>
    /// Same pattern as ReviewMeta: CreatedAt alone when there is no author, otherwise "Author ·
    /// CreatedAt".
    /// </summary>
    public string Meta => string.IsNullOrWhiteSpace(Author) ? CreatedAt ?? "" : $"{Author} · {CreatedAt}";
}

public class PendingPilotDto
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public string? Email { get; set; }
    public string? PilotId { get; set; }
    public string? AppliedAt { get; set; }

    public string PilotNo => string.IsNullOrEmpty(PilotId) ? "" : "#" + PilotId;
    /// <summary>
    /// Falls back to AppliedAt, or "", when Email is blank.
    /// </summary>
    public string Meta => string.IsNullOrWhiteSpace(Email) ? AppliedAt ?? "" : $"{Email} · {AppliedAt}";
}
