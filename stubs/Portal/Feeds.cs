// Stands in for the VATSIM and IVAO data feeds that OpsLink's network detection reads: the VATSIM data
// and transceivers feeds and IVAO's whazzup, computed from the portal stand-in's state. Online are the
// airline's pilots with a reported position and an id on that network; the controllers are those of seed.json.
// The program reads them when DRADETO_FEEDS_URL points at the stand-in, e.g. http://127.0.0.1:5080.
using System.Text.Json;

namespace Portal;

public static class Feeds
{
    // The feeds' names are camelCase and snake_case mixed, so they go out as written.
    static readonly JsonSerializerOptions AsWritten = new();

    public static void Map(WebApplication app, Store s)
    {
        IEnumerable<User> Online(Func<User, string?> id) => s.Members.Where(u => id(u) is not null && s.Positions.ContainsKey(u.Id));
        IEnumerable<Controller> On(string network) => s.Controllers.Where(c => c.Network == network);
        double Mhz(Controller c) => double.Parse(c.Frequency, System.Globalization.CultureInfo.InvariantCulture);

        app.MapGet("/v3/vatsim-data.json", () => Results.Json(new
        {
            pilots = Online(u => u.VatsimId).Select(u => new { cid = u.VatsimId }),
            controllers = On("VATSIM").Select(c => new { callsign = c.Callsign, facility = c.Facility, visual_range = c.VisualRange }),
        }, AsWritten));
        app.MapGet("/v3/transceivers-data.json", () => Results.Json(On("VATSIM").Select(c => new
        {
            callsign = c.Callsign,
            transceivers = new[] { new { frequency = (long)Math.Round(Mhz(c) * 1e6), latDeg = s.Airport(c.Airport)?.Lat, lonDeg = s.Airport(c.Airport)?.Lon } },
        }), AsWritten));
        app.MapGet("/v2/tracker/whazzup", () => Results.Json(new
        {
            clients = new
            {
                pilots = Online(u => u.IvaoId).Select(u => new { userId = u.IvaoId }),
                atcs = On("IVAO").Select(c => new
                {
                    callsign = c.Callsign, atcSession = new { frequency = Mhz(c) },
                    lastTrack = new { latitude = s.Airport(c.Airport)?.Lat, longitude = s.Airport(c.Airport)?.Lon },
                }),
            },
        }, AsWritten));
    }
}
