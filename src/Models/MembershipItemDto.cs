/*
 * Holds one tenant membership: the user's role and pilot number there, plus that tenant's name,
 * ICAO code, theme colour and logo.
 */
namespace DradeTo.App.Models;

public class MembershipItemDto
{
    public string? TenantId { get; set; }
    public string? Role { get; set; }
    public string? PilotId { get; set; }
    public string? Name { get; set; }
    public string? Icao { get; set; }
    public string? ThemeColor { get; set; }
    public string? Logo { get; set; }
    /// <summary>Filed flights of the pilot in this tenant.</summary>
    public int Flights { get; set; }
}
