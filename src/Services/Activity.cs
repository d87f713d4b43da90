namespace DradeTo.App.Services;

public static class Activity
{
    public static bool IsInactive(string? lastFlightAt) => throw new NotImplementedException();
    public static string LastFlightText(string? lastFlightAt) => throw new NotImplementedException();
}
