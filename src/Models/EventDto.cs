namespace DradeTo.App.Models;

/// <summary>One line of the OpsLink event log as it is saved with the flight state.</summary>
public class EventDto
{
    public string? Time { get; set; }
    public string? Icon { get; set; }
    public string? Text { get; set; }
    public uint Argb { get; set; }
}

/// <summary>One entry of the portal's activity feed (/api/activity).</summary>
public class ActivityDto
{
    public string? Type { get; set; }
    public string? Text { get; set; }
    public string? CreatedAt { get; set; }
}

/// <summary>Answer of /api/airports/fix-uzbekistan.</summary>
public class UzFixResult
{
    public int Fixed { get; set; }
}
