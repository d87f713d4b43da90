using DiscordRPC;

namespace DradeTo.App.Services;

/// <summary>
/// Discord Rich Presence for the tracked flight. The application id comes from the environment
/// variable DRADETO_DISCORD_APP_ID; without one no client is created and presence stays off.
/// </summary>
public static class DiscordPresence
{
    private static DiscordRpcClient? _client;
    private static bool _tried;
    private static string? _last;

    /// <summary>
    /// The client is created on the first flight update only, and only once.
    /// </summary>
    private static DiscordRpcClient? Client()
    {
        if (_tried) return _client;
        _tried = true;
        var appId = Environment.GetEnvironmentVariable("DRADETO_DISCORD_APP_ID")?.Trim();
        if (string.IsNullOrEmpty(appId)) return null;
        _client = new DiscordRpcClient(appId);
        _client.Initialize();
        return _client;
    }

    public static void SetFlight(string details, string state, DateTime startUtc)
    {
        var c = Client();
        if (c is null) return;
        // Samples arrive every second; Discord is told only when something shown changes.
        var key = details + "\n" + state + "\n" + startUtc.Ticks;
        if (key == _last) return;
        _last = key;
        c.SetPresence(new RichPresence
        {
            Details = details,
            State = state,
            Timestamps = new Timestamps(startUtc),
        });
    }

    /// <summary>
    /// Clears the flight from the profile; does nothing while no client exists.
    /// </summary>
    public static void SetIdle()
    {
        if (_client is null) return;
        _last = null;
        _client.ClearPresence();
    }
}
