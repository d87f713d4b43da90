namespace DradeTo.App.Services;

public static class DiscordPresence
{
    public static void SetFlight(string details, string state, DateTime startUtc) { }
    public static void SetIdle() { }
}
