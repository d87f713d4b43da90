namespace DradeTo.App.Models;

public class LoginRequest
{
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
}

/// <summary>Answer of /api/auth/login: the bearer token for every later call.</summary>
public class LoginResponse
{
    public string? Token { get; set; }
}

/// <summary>/api/me: the signed-in user, the active airline and the user's membership in it.</summary>
public class MeResponse
{
    public MeUser? User { get; set; }
    public MeAirline? Airline { get; set; }
    public MembershipItemDto? Membership { get; set; }
    public string? TenantId { get; set; }
    /// <summary>Number of routes of the airline; the award tiers are cut from it.</summary>
    public int TotalRoutes { get; set; }
}

public class MeUser
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public string? Email { get; set; }
    public string? VatsimId { get; set; }
    public string? IvaoId { get; set; }
}

public class MeAirline
{
    public string? Name { get; set; }
    public string? Icao { get; set; }
    public string? Iata { get; set; }
    public string? ThemeColor { get; set; }
}
