namespace DradeTo.App.Models;

/// <summary>/api/tours: the pilot's progress through the airline's network tours.</summary>
public class ToursResponse
{
    public int BadgesCount { get; set; }
    public int RemainingFlights { get; set; }
    public bool NetworkComplete { get; set; }
    public ActiveTourDto? Active { get; set; }
    /// <summary>Titles of the tours already completed.</summary>
    public List<string> Badges { get; set; } = new();
}

public class ActiveTourDto
{
    public string? Title { get; set; }
    public int Done { get; set; }
    public int Total { get; set; }
    public List<TourLegDto> Legs { get; set; } = new();
}

public class TourLegDto
{
    public string? FlightNumber { get; set; }
    public string? Dpt { get; set; }
    public string? Arr { get; set; }
    public double? Distance { get; set; }         // NM
    public int? FlightTime { get; set; }          // minutes

    // filled by ToursPage before the list is bound
    public string? DisplayNo { get; set; }
    public string LegInfo { get; set; } = "";
    public List<string> EligibleIds { get; set; } = new();
    public bool EligibleWarn { get; set; }
    public string? EligibleText { get; set; }
}
