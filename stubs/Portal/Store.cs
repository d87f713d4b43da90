// Stands in for the airline portal's database: the in-memory state behind the portal stand-in,
// seeded from seed.json, and the figures the portal computes from it.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Portal;

public class Airline
{
    public string Id { get; set; } = "";     // tenant id
    public string Name { get; set; } = "";
    public string Icao { get; set; } = "";
    public string? Iata { get; set; }
    public string? ThemeColor { get; set; }
    public string? Logo { get; set; }
    public string? Hub { get; set; }
}

public class User
{
    public string Id { get; set; } = "";
    public string ProfileId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string Role { get; set; } = "pending";   // admin | fleet | dispatch | pilot | pending
    public string? PilotId { get; set; }
    public string? Callsign { get; set; }
    public string? VatsimId { get; set; }
    public string? IvaoId { get; set; }
    public string? Bio { get; set; }
    public string? Country { get; set; }
    public string? Discord { get; set; }
    public string? AvatarUrl { get; set; }
    public string? SimbriefId { get; set; }
    public DateTime MemberSince { get; set; }
    public string? ResetCode { get; set; }
}

public class Airport
{
    public string Icao { get; set; } = "";
    public string? Iata { get; set; }
    public string? Name { get; set; }
    public double Lat { get; set; }
    public double Lon { get; set; }
    public string? Wx { get; set; }          // the weather group of its METAR
}

public class AcType
{
    public string Id { get; set; } = "";
    public string Icao { get; set; } = "";
    public string? Iata { get; set; }
    public string Name { get; set; } = "";
    public string? Manufacturer { get; set; }
    public string? SimbriefType { get; set; }
    public int MaxPax { get; set; }
    public int MaxCargoKg { get; set; }
    public int FuelCapacityKg { get; set; }
    public int CruiseTasKt { get; set; }
    public int RangeNm { get; set; }
    public int MtowKg { get; set; }
    public int MlwKg { get; set; }
    public int MzfwKg { get; set; }
    public int OewKg { get; set; }
    public bool IsCustom { get; set; }
}

public class Aircraft
{
    public string Id { get; set; } = "";
    public string Registration { get; set; } = "";
    public string TypeId { get; set; } = "";
}

public class Route
{
    public string Id { get; set; } = "";
    public string FlightNumber { get; set; } = "";
    public string Dpt { get; set; } = "";
    public string Arr { get; set; } = "";
}

public class News
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Body { get; set; }
    public string? Author { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class ManualEvent
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    [JsonPropertyName("dpt_airport_id")] public string Dpt { get; set; } = "";
    [JsonPropertyName("arr_airport_id")] public string Arr { get; set; } = "";
    public string? StartsAt { get; set; }
    public string? Description { get; set; }
}

public class Tour
{
    public string Title { get; set; } = "";
    public List<Route> Legs { get; set; } = new();
}

public class Booking
{
    public string Id { get; set; } = "";
    public string UserId { get; set; } = "";
    public string Dpt { get; set; } = "";
    public string Arr { get; set; } = "";
    public string? FlightNumber { get; set; }
    public string? AcTypes { get; set; }
    public string? AircraftId { get; set; }
    public JsonObject? Ofp { get; set; }
}

public class TrackPoint
{
    public double Lat { get; set; }
    public double Lon { get; set; }
    public double AltitudeMsl { get; set; }
}

// A filed report; the request body binds straight onto it, the server fields are set after.
public class Pirep
{
    public string Id { get; set; } = "";
    public string UserId { get; set; } = "";
    public string? FlightNumber { get; set; }
    [JsonPropertyName("dpt_airport_id")] public string Dpt { get; set; } = "";
    [JsonPropertyName("arr_airport_id")] public string Arr { get; set; } = "";
    public string? AircraftId { get; set; }
    public string? Source { get; set; }
    public int? FlightTime { get; set; }
    public double? Distance { get; set; }
    public double? FuelUsed { get; set; }
    public double? LandingRate { get; set; }
    public string? Sim { get; set; }
    public string? Notes { get; set; }
    public int? Score { get; set; }
    public List<TrackPoint> Track { get; set; } = new();
    public string State { get; set; } = "pending";
    public DateTime CreatedAt { get; set; }
    public string? ReviewNote { get; set; }
    public DateTime? ReviewedAt { get; set; }
    public string? Reviewer { get; set; }
}

// A controller online on VATSIM or IVAO, placed at a seeded airport.
public class Controller
{
    public string Network { get; set; } = "";     // VATSIM | IVAO
    public string Callsign { get; set; } = "";
    public string Frequency { get; set; } = "";   // MHz, e.g. "121.800"
    public int Facility { get; set; }
    public int VisualRange { get; set; }          // NM
    public string Airport { get; set; } = "";
}

// The last position a pilot reported from OpsLink.
public class Position
{
    public double Lat { get; set; }
    public double Lon { get; set; }
    public int Heading { get; set; }
    public string? Phase { get; set; }
    public string? Dep { get; set; }
    public string? Arr { get; set; }
    public string? FlightNo { get; set; }
    public string? SimbriefType { get; set; }
    public DateTime Since { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public class Store
{
    public Airline Airline { get; set; } = new();
    public List<User> Users { get; set; } = new();
    public List<Airport> Airports { get; set; } = new();
    public List<AcType> Types { get; set; } = new();
    public List<Aircraft> Fleet { get; set; } = new();
    public List<Route> Routes { get; set; } = new();
    public List<News> News { get; set; } = new();
    public List<JsonObject> NetworkEvents { get; set; } = new();
    public List<ManualEvent> ManualEvents { get; set; } = new();
    public List<Controller> Controllers { get; set; } = new();
    public List<Tour> Tours { get; set; } = new();
    public List<Booking> Bookings { get; set; } = new();
    public JsonObject Rules { get; set; } = new();
    public List<Pirep> Pireps { get; set; } = new();
    public Dictionary<string, Position> Positions { get; set; } = new();   // by user id
    public Dictionary<string, string> Tokens { get; set; } = new();        // token -> user id
    public List<object> Activity { get; set; } = new();                    // newest first

    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        ReadCommentHandling = JsonCommentHandling.Skip,
    };

    public static Store Load()
    {
        using var seed = typeof(Store).Assembly.GetManifestResourceStream("seed.json")!;
        return JsonSerializer.Deserialize<Store>(seed, Json)!;
    }

    public static string NewId(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];

    public void Log(string type, string text) =>
        Activity.Insert(0, new { type, text, created_at = DateTime.UtcNow });

    public User? UserOf(string? id) => Users.Find(u => u.Id == id);
    public User? UserByEmail(string? email) => Users.Find(u => u.Email.Equals(email?.Trim(), StringComparison.OrdinalIgnoreCase));
    public Airport? Airport(string? icao) => Airports.Find(a => a.Icao.Equals(icao?.Trim(), StringComparison.OrdinalIgnoreCase));
    public AcType? Type(string? id) => Types.Find(t => t.Id == id);
    public List<User> Members => Users.FindAll(u => u.Role != "pending");

    // Reports that count for figures and progress: all but the rejected ones.
    public IEnumerable<Pirep> Filed(User u) => Pireps.Where(p => p.UserId == u.Id && p.State != "rejected");

    // Great-circle distance in NM, null when an airport is unknown.
    public double? Nm(string? from, string? to)
    {
        if (Airport(from) is not { } a || Airport(to) is not { } b) return null;
        static double R(double d) => d * Math.PI / 180;
        var h = Math.Pow(Math.Sin(R(b.Lat - a.Lat) / 2), 2)
                + Math.Cos(R(a.Lat)) * Math.Cos(R(b.Lat)) * Math.Pow(Math.Sin(R(b.Lon - a.Lon) / 2), 2);
        return 2 * 3440.065 * Math.Asin(Math.Sqrt(h));
    }

    // Block minutes: cruise at 430 kt plus 20 minutes for taxi, climb and descent.
    public static int Minutes(double nm) => (int)Math.Round(nm / 430 * 60) + 20;

    // Distance and time of a leg, or nulls when an airport is unknown.
    public (int? Nm, int? Min) Leg(string? from, string? to) =>
        Nm(from, to) is { } d ? ((int)Math.Round(d), Minutes(d)) : (null, null);

    public string? AddAircraft(string? registration, AcType? type)
    {
        var reg = registration?.Trim().ToUpperInvariant() ?? "";
        if (reg.Length == 0 || type is null) return "A registration and a known type are required.";
        if (Fleet.Any(a => a.Registration == reg)) return $"{reg} is already in the fleet.";
        Fleet.Add(new Aircraft { Id = NewId("a"), Registration = reg, TypeId = type.Id });
        return null;
    }

    public string? AddRoute(string? flightNumber, string? dpt, string? arr)
    {
        var no = flightNumber?.Trim() ?? "";
        if (no.Length == 0 || Airport(dpt) is not { } a || Airport(arr) is not { } b) return "A flight number and two known airports are required.";
        if (Routes.Any(r => r.FlightNumber == no)) return $"Flight {no} already exists.";
        Routes.Add(new Route { Id = NewId("r"), FlightNumber = no, Dpt = a.Icao, Arr = b.Icao });
        return null;
    }

    public object AircraftOut(Aircraft a)
    {
        var t = Type(a.TypeId);
        return new { a.Id, a.Registration, a.TypeId, type = t?.Icao, type_name = t?.Name,
            range_nm = t?.RangeNm ?? 0, cruise_tas_kt = t?.CruiseTasKt ?? 0, simbrief_type = t?.SimbriefType };
    }

    public object RouteOut(Route r)
    {
        var (nm, min) = Leg(r.Dpt, r.Arr);
        return new { r.Id, r.FlightNumber, r.Dpt, r.Arr, distance = nm, flight_time = min };
    }

    public object Me(User u) => new
    {
        user = new { u.Id, u.Name, u.Email, u.VatsimId, u.IvaoId },
        airline = new { Airline.Name, Airline.Icao, Airline.Iata, Airline.ThemeColor },
        membership = new { tenant_id = Airline.Id, u.Role, u.PilotId, Airline.Name, Airline.Icao, Airline.ThemeColor,
            Airline.Logo, flights = Filed(u).Count() },
        tenant_id = Airline.Id,
        total_routes = Routes.Count,
    };

    // One shape serves the roster row and the pilot's detail.
    public object PilotOut(User u) => new
    {
        id = u.ProfileId, user_id = u.Id, u.Name, u.PilotId, u.Callsign, u.Role,
        role_label = u.Role switch { "admin" => "Administrator", "fleet" => "Fleet manager", "dispatch" => "Dispatcher", _ => "Pilot" },
        status = Positions.ContainsKey(u.Id) ? "busy" : "available",
        u.AvatarUrl, u.Bio, u.VatsimId, u.IvaoId, u.Country, u.Discord, u.MemberSince,
        flights = Filed(u).Count(), flight_time_min = Filed(u).Sum(p => p.FlightTime ?? 0),
        last_flight_at = Filed(u).Select(p => (DateTime?)p.CreatedAt).Max(),
    };

    // One shape serves the logbook row and the report's detail.
    public object PirepOut(Pirep p)
    {
        var ac = Fleet.Find(a => a.Id == p.AircraftId);
        var t = p.Track;
        // Up to 50 altitude samples spread evenly over the track.
        var n = Math.Min(50, t.Count);
        var profile = Enumerable.Range(0, n).Select(i => (int)Math.Round(t[i * (t.Count - 1) / Math.Max(1, n - 1)].AltitudeMsl));
        return new
        {
            p.Id, pilot = UserOf(p.UserId)?.Name, p.FlightNumber, dpt = p.Dpt, arr = p.Arr,
            aircraft = ac?.Registration, aircraft_type = Type(ac?.TypeId)?.Icao,
            p.Distance, p.FlightTime, p.FuelUsed, p.LandingRate, p.Sim, p.Source, p.State, p.CreatedAt, p.Notes, p.Score,
            track_points = t.Count, max_altitude = (int)Math.Round(t.Select(x => x.AltitudeMsl).DefaultIfEmpty().Max()),
            altitude_profile = profile, p.ReviewNote, p.ReviewedAt, p.Reviewer,
        };
    }

    public object? BookingOut(Booking? b)
    {
        if (b is null) return null;
        var (dep, arr) = (Airport(b.Dpt), Airport(b.Arr));
        var (nm, min) = Leg(b.Dpt, b.Arr);
        return new
        {
            b.Id, tenant_id = Airline.Id, b.Dpt, b.Arr, dep_name = dep?.Name, arr_name = arr?.Name,
            dep_lat = dep?.Lat, dep_lon = dep?.Lon, arr_lat = arr?.Lat, arr_lon = arr?.Lon,
            b.FlightNumber, callsign = Airline.Icao + b.FlightNumber, b.AcTypes, b.AircraftId,
            registration = Fleet.Find(a => a.Id == b.AircraftId)?.Registration,
            distance = nm, flight_time = min, b.Ofp,
        };
    }

    // Legs of a tour flown in order: each leg needs a report filed after the previous leg's.
    public int LegsDone(User u, Tour t)
    {
        var after = DateTime.MinValue;
        var done = 0;
        foreach (var leg in t.Legs)
        {
            var p = Filed(u).Where(p => p.Dpt == leg.Dpt && p.Arr == leg.Arr && p.CreatedAt > after).MinBy(p => p.CreatedAt);
            if (p is null) break;
            after = p.CreatedAt;
            done++;
        }
        return done;
    }

    public List<string> Badges(User u) => Tours.Where(t => LegsDone(u, t) == t.Legs.Count).Select(t => t.Title).ToList();

    public object ToursOf(User u)
    {
        var done = Tours.ToDictionary(t => t, t => LegsDone(u, t));
        var active = Tours.FirstOrDefault(t => done[t] < t.Legs.Count);
        var badges = Badges(u);
        return new
        {
            badges_count = badges.Count,
            remaining_flights = Tours.Sum(t => t.Legs.Count - done[t]),
            network_complete = active is null,
            active = active is null ? null : new
            {
                active.Title, done = done[active], total = active.Legs.Count,
                legs = active.Legs.Select(l => (l, leg: Leg(l.Dpt, l.Arr)))
                    .Select(x => new { x.l.FlightNumber, x.l.Dpt, x.l.Arr, distance = x.leg.Nm, flight_time = x.leg.Min }),
            },
            badges,
        };
    }

    public object Stats()
    {
        var filed = Members.SelectMany(Filed).ToList();
        var bySim = filed.GroupBy(p => p.Sim ?? "—")
            .Select(g => new { sim = g.Key, flights = g.Count(), minutes = g.Sum(p => p.FlightTime ?? 0) }).ToList();
        var most = Math.Max(1, bySim.Select(s => s.minutes).DefaultIfEmpty().Max());
        return new
        {
            totals = new { flights = filed.Count, minutes = filed.Sum(p => p.FlightTime ?? 0), pilots = Members.Count,
                aircraft = Fleet.Count, routes = Routes.Count, badges = Members.Sum(u => Badges(u).Count) },
            by_sim = bySim.Select(s => new { s.sim, s.flights, s.minutes, bar_width = 100.0 * s.minutes / most }),
            top_pilots = Members
                .Select(u => new { id = u.ProfileId, u.Name, u.PilotId, flights = Filed(u).Count(),
                    minutes = Filed(u).Sum(p => p.FlightTime ?? 0), badges = Badges(u).Count })
                .OrderByDescending(x => x.minutes)
                .Select((x, i) => new { x.id, x.Name, x.PilotId, x.flights, x.minutes, x.badges, rank = i + 1 }),
        };
    }

    // Days in a row with a filed report, up to today (or yesterday, while today is still open).
    public int Streak(User u)
    {
        var days = Filed(u).Select(p => p.CreatedAt.Date).ToHashSet();
        var d = DateTime.UtcNow.Date;
        if (!days.Contains(d)) d = d.AddDays(-1);
        var n = 0;
        for (; days.Contains(d); d = d.AddDays(-1)) n++;
        return n;
    }

    // Boards over the last seven days; each champion heads its board.
    public object Leaderboard()
    {
        var since = DateTime.UtcNow.AddDays(-7);
        var weekly = Members
            .Select(u => new { u.Name, u.PilotId, flights = Filed(u).Count(p => p.CreatedAt >= since),
                minutes = Filed(u).Where(p => p.CreatedAt >= since).Sum(p => p.FlightTime ?? 0) })
            .Where(x => x.flights > 0).OrderByDescending(x => x.flights).ThenByDescending(x => x.minutes).ToList();
        var streaks = Members.Select(u => new { u.Name, u.PilotId, days = Streak(u) })
            .Where(x => x.days > 0).OrderByDescending(x => x.days).ToList();
        var landings = Members
            .Select(u => (u, best: Filed(u).Where(p => p.CreatedAt >= since && p.LandingRate is not null)
                .MinBy(p => Math.Abs(p.LandingRate!.Value))))
            .Where(x => x.best is not null)
            .Select(x => new { x.u.Name, x.u.PilotId, rate = (int)Math.Round(x.best!.LandingRate!.Value), arr = x.best.Arr })
            .OrderBy(x => Math.Abs(x.rate)).ToList();
        return new
        {
            weekly, streaks, landings,
            flights_champion = weekly.FirstOrDefault(), streaks_champion = streaks.FirstOrDefault(),
            landings_champion = landings.FirstOrDefault(), last_period_label = "Last 7 days",
        };
    }

    // The week's challenge: one route of the network per ISO week, done once flown that week.
    public object Challenge(User u)
    {
        if (Routes.Count == 0) return new { has = false };
        var now = DateTime.UtcNow;
        var monday = now.Date.AddDays(-(((int)now.DayOfWeek + 6) % 7));
        var r = Routes[ISOWeek.GetWeekOfYear(now) % Routes.Count];
        var (nm, min) = Leg(r.Dpt, r.Arr);
        return new
        {
            has = true, r.FlightNumber, r.Dpt, r.Arr, distance = nm ?? 0, flight_time = min ?? 0,
            done = Filed(u).Any(p => p.Dpt == r.Dpt && p.Arr == r.Arr && p.CreatedAt >= monday),
            ends_at = monday.AddDays(7).ToString("yyyy-MM-dd HH:mm'Z'", CultureInfo.InvariantCulture),
        };
    }

    // Our pilots in the air, from their last reported positions.
    public object Network()
    {
        var pilots = Positions.Select(kv =>
        {
            var (u, p) = (UserOf(kv.Key)!, kv.Value);
            var net = u.VatsimId is not null ? "VATSIM" : u.IvaoId is not null ? "IVAO" : null;
            return new
            {
                u.Name, u.PilotId, network = net, color = Airline.ThemeColor, va = Airline.Icao,
                callsign = Airline.Icao + p.FlightNo, p.Dep, p.Arr, aircraft = p.SimbriefType,
                p.Lat, p.Lon, p.Heading, online_since = p.Since,
            };
        }).ToList();
        int On(string n) => pilots.Count(p => p.network == n);
        // The stand-in's feeds (Feeds.cs) hold just our pilots, so a network's feed counts only them.
        return new
        {
            meta = new { feed_vatsim = On("VATSIM"), feed_ivao = On("IVAO"), our_vatsim = On("VATSIM"), our_ivao = On("IVAO") },
            pilots,
            atc = Controllers.Select(c => new
            {
                c.Callsign, c.Frequency, c.Facility, c.Network, type = c.Callsign[(c.Callsign.LastIndexOf('_') + 1)..],
                lat = Airport(c.Airport)?.Lat, lon = Airport(c.Airport)?.Lon, c.Airport, airport_name = Airport(c.Airport)?.Name,
            }),
        };
    }
}
