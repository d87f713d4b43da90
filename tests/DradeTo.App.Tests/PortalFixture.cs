using DradeTo.App.Models;
using DradeTo.App.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace DradeTo.App.Tests;

// Starts the portal stand-in in-process on a free loopback port, once for the portal tests, and
// points every ApiClient made afterwards at it through DRADETO_API_URL.
public sealed class PortalFixture : IAsyncLifetime
{
    public WebApplication App { get; private set; } = null!;
    public Portal.Store Store => App.Services.GetRequiredService<Portal.Store>();

    public async Task InitializeAsync()
    {
        // Port 0 lets the system choose a free port, and App.Urls reports the address actually
        // bound only after StartAsync, which is why the variable is set afterwards.
        App = Portal.Program.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await App.StartAsync();
        Environment.SetEnvironmentVariable("DRADETO_API_URL", App.Urls.First());
    }

    public async Task DisposeAsync() => await App.DisposeAsync();

    public static async Task<ApiClient> SignInAsync(string email, string password)
    {
        var api = new ApiClient();
        // The token from the login is kept on the same client, so every later call on that client
        // is made as this user.
        api.SetToken((await api.LoginAsync(email, password)).Token);
        return api;
    }

    public static Task<ApiClient> AdminAsync() => SignInAsync("admin@bora.example", "admin123");
    public static Task<ApiClient> PilotAsync() => SignInAsync("pilot@bora.example", "pilot123");

    // A new member of the airline: registered, approved by the admin, signed in.
    public static async Task<ApiClient> NewPilotAsync(string name)
    {
        var email = name.Replace(' ', '.').ToLowerInvariant() + "@mail.example";
        await new ApiClient().RegisterAsync(name, email, "secret1");
        var admin = await AdminAsync();
        // The pending entry is found by its email; First throws if the registration produced no
        // entry.
        await admin.ApprovePilotAsync((await admin.GetPendingPilotsAsync()).First(p => p.Email == email).Id!);
        return await SignInAsync(email, "secret1");
    }

    /// <summary>
    /// Files a report on aircraft a1 with a default of 60 minutes and a -300 landing rate; a null
    /// track is sent as an empty list.
    /// </summary>
    public static Task FileAsync(ApiClient api, string dep, string arr, int minutes = 60, double rate = -300,
        List<TrackPoint>? track = null) =>
        api.SubmitPirepAsync(new CreatePirepRequest
        {
            AircraftId = "a1", DptAirportId = dep, ArrAirportId = arr, FlightTime = minutes, LandingRate = rate,
            Sim = "MSFS", Track = track ?? new(),
        });
}
