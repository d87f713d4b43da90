namespace DradeTo.App.Models;

/// <summary>/api/booking wraps the pilot's current booking; null when there is none.</summary>
public class BookingResponse
{
    public BookingDto? Booking { get; set; }
}

public class BookingDto
{
    public string? Id { get; set; }
    public string? TenantId { get; set; }
    public string Dpt { get; set; } = "";
    public string Arr { get; set; } = "";
    public string? DepName { get; set; }
    public string? ArrName { get; set; }
    public double? DepLat { get; set; }
    public double? DepLon { get; set; }
    public double? ArrLat { get; set; }
    public double? ArrLon { get; set; }
    public string? FlightNumber { get; set; }
    public string? Callsign { get; set; }
    public string? AcTypes { get; set; }          // allowed ICAO types, "A320, A321"
    public string? AircraftId { get; set; }
    public string? Registration { get; set; }
    public double? Distance { get; set; }         // NM
    public int? FlightTime { get; set; }          // minutes
    public BookingOfp? Ofp { get; set; }
}

/// <summary>SimBrief OFP figures of the booking (kg, ft, minutes as the plan gives them).</summary>
public class BookingOfp
{
    public int? BlockFuel { get; set; }
    public int? Zfw { get; set; }
    public int? CruiseAlt { get; set; }           // ft
    public int? Pax { get; set; }
    public int? Bag { get; set; }
    public int? Cargo { get; set; }
    public int? CostIndex { get; set; }
    public int? FinalRes { get; set; }
    public string? DepTime { get; set; }          // ISO
}
