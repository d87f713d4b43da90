namespace DradeTo.App.Models;

public class PilotDto
{
    public string? Id { get; set; }               // id profilo VA — GET/PATCH /pilots/{id}
    public string? UserId { get; set; }           // id account
    public string? Name { get; set; }
    public string? PilotId { get; set; }          // numero pilota → "#07"
    public string? Callsign { get; set; }
    public string? Role { get; set; }             // role_code: pilot | manager | it-manager | readonly | pending
    public string? RoleLabel { get; set; }        // etichetta del ruolo fornita dal roster
    public string? Status { get; set; }           // available | busy | standby | declined
    /// <summary>
    /// May be an http URL or a data: URI, so image loading must accept both.
    /// </summary>
    public string? AvatarUrl { get; set; }        // URL in prod, data: URI in dev
    public int Flights { get; set; }
    public int FlightTimeMin { get; set; }
    /// <summary>
    /// Null means never flown; Activity decides how that counts for IsInactive.
    /// </summary>
    public string? LastFlightAt { get; set; }     // null = mai volato

    /// <summary>
    /// Integer split of total minutes, e.g. 754 gives "12h 34m".
    /// </summary>
    public string Hours => $"{FlightTimeMin / 60}h {FlightTimeMin % 60:00}m";
    public string PilotNo => string.IsNullOrEmpty(PilotId) ? "" : "#" + PilotId;

    // ultimo volo: fonte unica in Services/Activity (roster + dettaglio pilota)
    public bool IsInactive => Services.Activity.IsInactive(LastFlightAt);
    public string LastFlightText => Services.Activity.LastFlightText(LastFlightAt);

    // serve al ComboBox dei filtri
    public override string ToString() =>
        string.IsNullOrEmpty(PilotId) ? Name ?? "" : Name + "  #" + PilotId;
}

/// <summary>Scheda completa pilota — roster (slideout).</summary>
public class PilotDetailDto
{
    public string? Id { get; set; }            // profile id
    public string? Name { get; set; }
    public string? PilotId { get; set; }
    public string? Callsign { get; set; }
    public string? Role { get; set; }          // role_code: pilot | manager | it-manager | readonly | pending
    public int Flights { get; set; }
    public int FlightTimeMin { get; set; }

    public string? Bio { get; set; }
    public string? VatsimId { get; set; }
    public string? IvaoId { get; set; }
    public string? Country { get; set; }
    public string? Discord { get; set; }
    public string? AvatarUrl { get; set; }
    public string? MemberSince { get; set; }
    public string? LastFlightAt { get; set; }

    public string Hours => $"{FlightTimeMin / 60}h {FlightTimeMin % 60:00}m";
    public string PilotNo => string.IsNullOrEmpty(PilotId) ? "" : "#" + PilotId;
    public bool HasBio => !string.IsNullOrWhiteSpace(Bio);

    // ultimo volo: fonte unica in Services/Activity (roster + dettaglio pilota)
    public bool IsInactive => Services.Activity.IsInactive(LastFlightAt);
    public string LastFlightText => Services.Activity.LastFlightText(LastFlightAt);
}

/// <summary>
/// One sample of the recorded track; the -1 and -1000 defaults mark values the simulator did not
/// supply, so consumers must check them before use.
/// </summary>
public class TrackPoint
{
    public double Lat { get; set; }
    public double Lon { get; set; }
    public double AltitudeMsl { get; set; }
    public int Heading { get; set; }
    public int Gs { get; set; }      // ground speed
    public int Ias { get; set; }     // indicated airspeed
    public double Vs { get; set; }
    public double Fuel { get; set; }
    /// <summary>
    /// Defaults to 1, meaning normal speed, so a sample without a sim rate is not treated as time
    /// acceleration.
    /// </summary>
    public double SimRate { get; set; } = 1;        // <simrate> (time accel detection)
    /// <summary>
    /// -1000 is out of any real G range, marking "not read" without a nullable type.
    /// </summary>
    public double GForce { get; set; } = -1000;
    public double GearPct { get; set; } = -1;       // 0-1, -1 = n/a
    public int FlapsIndex { get; set; } = -1;
    public int Cfg { get; set; } = -1;              // bitmask di configurazione, -1 = n/a
    public double Mach { get; set; } = -1;          // Mach, -1 = n/a
}

public class PirepEvent
{
    public string? Time { get; set; }
    public string? Icon { get; set; }
    public string? Text { get; set; }
}

public class CreatePirepRequest
{
    /// <summary>
    /// When FlightId is set the flight comes from a bid; otherwise the two airport ids describe a
    /// manual flight.
    /// </summary>
    public string? FlightId { get; set; }          // se dal bid
    public string DptAirportId { get; set; } = ""; // se manuale
    public string ArrAirportId { get; set; } = "";
    public string? AircraftId { get; set; }
    public string? FlightNumber { get; set; }      // codice volo, visibile nel dettaglio
    /// <summary>
    /// Defaults to "opslink" unless the caller overrides it.
    /// </summary>
    public string Source { get; set; } = "opslink";
    public int? FlightTime { get; set; }           // minuti
    public double? Distance { get; set; }
    public double? FuelUsed { get; set; }
    public double? BlockFuel { get; set; }
    public double? Zfw { get; set; }
    public double? LandingRate { get; set; }
    public string? Sim { get; set; }
    public string? Network { get; set; }
    public string? Notes { get; set; }
    public int? Score { get; set; }                // /100 — calcolato lato client
    public List<TrackPoint> Track { get; set; } = new();
    public List<PirepEvent> Events { get; set; } = new();
}
