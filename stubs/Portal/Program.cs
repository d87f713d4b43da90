// Stands in for the airline portal's HTTP API: every route ApiClient calls, answered from the
// in-memory state of Store.cs (seeded from seed.json) in snake_case JSON.
// Start: dotnet run --project stubs/Portal -- --urls http://127.0.0.1:5080
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Portal;

public record LoginIn(string? Email, string? Password);
public record RegisterIn(string? Name, string? Email, string? Password);
public record ResetIn(string? Email, string? Code, string? Password);
public record AircraftIn(string? Registration, string? TypeId);
public record RowIn(string? Registration, string? Type);
public record AircraftImportIn(List<RowIn>? Rows);
public record RouteIn(string? FlightNumber, string? DptAirportId, string? ArrAirportId, string? DepartureIcao, string? ArrivalIcao);
public record RouteRowIn(string? FlightNo, string? Dep, string? Arr);
public record RouteImportIn(List<RouteRowIn>? Routes);
public record StateIn(string? State, string? Note);
public record RoleIn(string? UserId, string? Role);
public record NewsIn(string? Title, string? Body);
public record SettingsIn(string? SimbriefId);
public record ProfileIn(string? Name, string? Callsign, string? Bio, string? Country, string? Discord, string? VatsimId, string? IvaoId);
public record PasswordIn(string? CurrentPassword, string? NewPassword);

public static class Program
{
    public static void Main(string[] args) => Build(args).Run();

    static IResult Err(int status, string message) => Results.Json(new { message }, statusCode: status);
    static IResult Done(string? error) => error is null ? Results.Ok() : Err(400, error);
    static User Caller(HttpContext c) => (User)c.Items["user"]!;

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        var s = Store.Load();
        builder.Services.AddSingleton(s);
        var app = builder.Build();

        // One request at a time: the state is plain lists.
        var one = new SemaphoreSlim(1);
        app.Use(async (c, next) => { await one.WaitAsync(); try { await next(c); } finally { one.Release(); } });

        // Route groups by the role gates of the program's Session; an empty list lets any member in.
        RouteGroupBuilder Gate(params string[] roles) => app.MapGroup("/api").AddEndpointFilter(async (ctx, next) =>
        {
            var h = ctx.HttpContext.Request.Headers.Authorization.ToString();
            var u = h.StartsWith("Bearer ") && s.Tokens.TryGetValue(h[7..], out var id) ? s.UserOf(id) : null;
            if (u is null) return Err(401, "Sign in first.");
            if (roles.Length > 0 && !roles.Contains(u.Role)) return Err(403, "Your role does not allow this.");
            ctx.HttpContext.Items["user"] = u;
            return await next(ctx);
        });
        var open = app.MapGroup("/api");
        var any = Gate();
        var fleet = Gate("admin", "fleet");
        var dispatch = Gate("admin", "dispatch");
        var review = Gate("admin", "fleet", "dispatch");
        var admin = Gate("admin");

        // --- Sign-in ---
        open.MapPost("/auth/login", (LoginIn b) =>
        {
            var u = s.UserByEmail(b.Email);
            if (u is null || u.Password != b.Password) return Err(401, "Wrong e-mail or password.");
            if (u.Role == "pending") return Err(403, "Your application is still awaiting approval.");
            var token = Guid.NewGuid().ToString("N");
            s.Tokens[token] = u.Id;
            return Results.Ok(new { token });
        });
        open.MapPost("/auth/register", (RegisterIn b) =>
        {
            if (string.IsNullOrWhiteSpace(b.Name) || string.IsNullOrWhiteSpace(b.Email) || string.IsNullOrEmpty(b.Password))
                return Err(400, "Name, e-mail and password are required.");
            if (s.UserByEmail(b.Email) is not null)
                return Err(409, "This e-mail is already registered.");
            s.Users.Add(new User { Id = Store.NewId("u"), ProfileId = Store.NewId("p"), Name = b.Name.Trim(),
                Email = b.Email.Trim(), Password = b.Password, MemberSince = DateTime.UtcNow });
            s.Log("pilot", $"{b.Name.Trim()} applied to join");
            return Results.Ok();
        });
        open.MapPost("/auth/forgot", (LoginIn b) =>
        {
            var u = s.UserByEmail(b.Email);
            if (u is null) return Err(404, "No account uses this e-mail.");
            u.ResetCode = Random.Shared.Next(100000, 1000000).ToString();
            // The portal mails the code; the stand-in writes it to its console.
            app.Logger.LogInformation("Reset code for {Email}: {Code}", u.Email, u.ResetCode);
            return Results.Ok();
        });
        open.MapPost("/auth/reset", (ResetIn b) =>
        {
            var u = s.UserByEmail(b.Email);
            if (u?.ResetCode is null || u.ResetCode != b.Code) return Err(400, "The reset code is wrong.");
            if (string.IsNullOrEmpty(b.Password)) return Err(400, "A new password is required.");
            (u.Password, u.ResetCode) = (b.Password, null);
            return Results.Ok();
        });
        any.MapGet("/me", (HttpContext c) => s.Me(Caller(c)));

        // --- Fleet and aircraft types ---
        any.MapGet("/fleet/aircraft", () => s.Fleet.Select(s.AircraftOut));
        any.MapGet("/fleet/subfleets", () => s.Fleet.Select(a => s.Type(a.TypeId)!).Distinct().Select(t =>
            new { t.Id, t.Name, type = t.Icao, t.SimbriefType, hub_id = s.Airline.Hub }));
        fleet.MapPost("/fleet/aircraft", (AircraftIn b) => Done(s.AddAircraft(b.Registration, s.Type(b.TypeId))));
        fleet.MapPost("/fleet/aircraft/import", (AircraftImportIn b) =>
        {
            var rows = b.Rows ?? new();
            var added = rows.Count(r => s.AddAircraft(r.Registration,
                s.Types.Find(t => t.Id == r.Type || t.Icao.Equals(r.Type?.Trim(), StringComparison.OrdinalIgnoreCase))) is null);
            return Results.Ok(new { added, skipped = rows.Count - added });
        });
        fleet.MapPut("/fleet/aircraft/{id}", (string id, AircraftIn b) =>
        {
            if (s.Fleet.Find(a => a.Id == id) is not { } ac) return Err(404, "No such aircraft.");
            var reg = b.Registration?.Trim().ToUpperInvariant() ?? "";
            if (reg.Length == 0 || s.Type(b.TypeId) is null) return Err(400, "A registration and a known type are required.");
            if (s.Fleet.Any(a => a != ac && a.Registration == reg)) return Err(400, $"{reg} is already in the fleet.");
            (ac.Registration, ac.TypeId) = (reg, b.TypeId!);
            return Results.Ok();
        });
        fleet.MapDelete("/fleet/aircraft/{id}", (string id) =>
            s.Fleet.RemoveAll(a => a.Id == id) > 0 ? Results.Ok() : Err(404, "No such aircraft."));
        any.MapGet("/aircraft-types", () => s.Types);
        fleet.MapPost("/aircraft-types", (AcType t) =>
        {
            t.Icao = t.Icao?.Trim().ToUpperInvariant() ?? "";
            if (t.Icao.Length == 0 || string.IsNullOrWhiteSpace(t.Name)) return Err(400, "ICAO and name are required.");
            (t.Id, t.IsCustom) = (Store.NewId("t"), true);
            s.Types.Add(t);
            return Results.Ok();
        });
        fleet.MapDelete("/aircraft-types/{id}", (string id) =>
        {
            if (s.Type(id) is not { } t) return Err(404, "No such type.");
            if (s.Fleet.Any(a => a.TypeId == id)) return Err(400, $"{t.Icao} is still flown by the fleet.");
            s.Types.Remove(t);
            return Results.Ok();
        });
        any.MapGet("/aircraft-types/lookup", (string icao) =>
            s.Types.Find(t => t.Icao.Equals(icao.Trim(), StringComparison.OrdinalIgnoreCase)) is { } t
                ? (object)new { found = true, t.Icao, t.Iata, t.Name, t.SimbriefType, t.Manufacturer, t.MaxPax,
                    t.MaxCargoKg, t.FuelCapacityKg, t.CruiseTasKt, t.RangeNm }
                : new { found = false });

        // --- Routes, airports, weather, distance ---
        any.MapGet("/routes", () => s.Routes.Select(s.RouteOut));
        dispatch.MapPost("/routes", (RouteIn b) => Done(s.AddRoute(b.FlightNumber, b.DptAirportId, b.ArrAirportId)));
        dispatch.MapPut("/routes/{id}", (string id, RouteIn b) =>
        {
            if (s.Routes.Find(r => r.Id == id) is not { } route) return Err(404, "No such route.");
            s.Routes.Remove(route);
            var error = s.AddRoute(b.FlightNumber, b.DepartureIcao, b.ArrivalIcao);
            // The new figures take the old route's place and id; a refused edit keeps the old route.
            if (error is null) s.Routes[^1].Id = id;
            else s.Routes.Add(route);
            return Done(error);
        });
        dispatch.MapDelete("/routes/{id}", (string id) =>
            s.Routes.RemoveAll(r => r.Id == id) > 0 ? Results.Ok() : Err(404, "No such route."));
        dispatch.MapPost("/routes/import", (RouteImportIn b) =>
        {
            var rows = b.Routes ?? new();
            var added = rows.Count(r => s.AddRoute(r.FlightNo, r.Dep, r.Arr) is null);
            return Results.Ok(new { added, skipped = rows.Count - added });
        });
        any.MapGet("/airports/coords", (string icaos) =>
            icaos.Split(',').Select(s.Airport).OfType<Airport>().Select(a => new { a.Icao, a.Iata, a.Name, a.Lat, a.Lon }));
        admin.MapPost("/airports/fix-uzbekistan", () =>
        {
            // Uzbekistan lies within 37-46°N, 55-74°E: a UT airport outside it whose swapped
            // coordinates fall inside had them entered the wrong way round.
            static bool InUz(double lat, double lon) => lat is >= 37 and <= 46 && lon is >= 55 and <= 74;
            var wrong = s.Airports.Where(a => a.Icao.StartsWith("UT") && !InUz(a.Lat, a.Lon) && InUz(a.Lon, a.Lat)).ToList();
            foreach (var a in wrong) (a.Lat, a.Lon) = (a.Lon, a.Lat);
            return new { @fixed = wrong.Count };
        });
        any.MapGet("/metar", (string ids) => ids.Split(',').Select(s.Airport).OfType<Airport>()
            .Select(a => new { a.Icao, raw = $"{a.Icao} {DateTime.UtcNow:ddHHmm}Z {a.Wx}" }));
        any.MapGet("/distance", (string dep, string arr) =>
            s.Leg(dep, arr) is (int nm, int min) ? Results.Ok(new { distance = nm, time = min }) : Err(404, "Unknown airport."));

        // --- Figures from filed reports ---
        any.MapGet("/leaderboard", () => s.Leaderboard());
        any.MapGet("/challenge", (HttpContext c) => s.Challenge(Caller(c)));
        any.MapGet("/stats", () => s.Stats());
        any.MapGet("/tours", (HttpContext c) => s.ToursOf(Caller(c)));

        // --- Live positions ---
        any.MapGet("/live", (HttpContext c) => s.Positions.TryGetValue(Caller(c).Id, out var p)
            ? (object)new { active = true, flight_number = p.FlightNo, dpt = p.Dep, arr = p.Arr, aircraft = p.SimbriefType,
                status = p.Phase, position = new { p.Lat, p.Lon, p.Heading, p.UpdatedAt } }
            : new { active = false });
        any.MapGet("/live/network", () => s.Network());
        any.MapPost("/opslink/position", (HttpContext c, Position p) =>
        {
            var id = Caller(c).Id;
            p.UpdatedAt = DateTime.UtcNow;
            p.Since = s.Positions.TryGetValue(id, out var last) ? last.Since : p.UpdatedAt;
            s.Positions[id] = p;
            return Results.Ok();
        });
        any.MapPost("/opslink/position/end", (HttpContext c) => { s.Positions.Remove(Caller(c).Id); return Results.Ok(); });
        Feeds.Map(app, s);

        // --- Flight reports ---
        bool CanReview(User u) => u.Role is "admin" or "fleet" or "dispatch";
        any.MapGet("/pireps", (HttpContext c) => s.Pireps
            .Where(p => CanReview(Caller(c)) || p.UserId == Caller(c).Id)
            .OrderByDescending(p => p.CreatedAt).Select(s.PirepOut));
        any.MapGet("/pireps/{id}", (HttpContext c, string id) =>
        {
            if (s.Pireps.Find(p => p.Id == id) is not { } p) return Err(404, "No such report.");
            return p.UserId == Caller(c).Id || CanReview(Caller(c)) ? Results.Ok(s.PirepOut(p)) : Err(403, "Not your report.");
        });
        any.MapPost("/pireps", (HttpContext c, Pirep p) =>
        {
            var u = Caller(c);
            if (s.Fleet.Find(a => a.Id == p.AircraftId) is null) return Err(400, "Pick an aircraft of the fleet.");
            if (string.IsNullOrWhiteSpace(p.Dpt) || string.IsNullOrWhiteSpace(p.Arr)) return Err(400, "Departure and arrival are required.");
            (p.Id, p.UserId, p.CreatedAt, p.Dpt, p.Arr) = (Store.NewId("f"), u.Id, DateTime.UtcNow, p.Dpt.Trim().ToUpperInvariant(), p.Arr.Trim().ToUpperInvariant());
            (p.ReviewNote, p.ReviewedAt, p.Reviewer) = (null, null, null);
            p.Distance ??= s.Leg(p.Dpt, p.Arr).Nm;
            // A score at or above the airline's auto-accept mark (0 = off) skips review.
            var mark = (int?)s.Rules["auto_accept_score"] ?? 0;
            p.State = mark > 0 && p.Score >= mark ? "accepted" : "pending";
            s.Pireps.Add(p);
            // The booking this report flies is done.
            s.Bookings.RemoveAll(b => b.UserId == u.Id && b.Dpt == p.Dpt && b.Arr == p.Arr);
            s.Log("pirep", $"{u.Name} filed {p.Dpt} → {p.Arr}");
            return Results.Ok(new { p.Id });
        });
        review.MapPost("/pireps/{id}/state", (HttpContext c, string id, StateIn b) =>
        {
            if (s.Pireps.Find(p => p.Id == id) is not { } p) return Err(404, "No such report.");
            if (b.State is not ("accepted" or "rejected" or "pending")) return Err(400, "State must be accepted, rejected or pending.");
            (p.State, p.ReviewNote, p.Reviewer, p.ReviewedAt) = (b.State, b.Note, Caller(c).Name, DateTime.UtcNow);
            s.Log("review", $"{p.Dpt} → {p.Arr} of {s.UserOf(p.UserId)?.Name} {b.State}");
            return Results.Ok();
        });

        // --- Pilots ---
        any.MapGet("/pilots", () => s.Members.OrderBy(u => u.PilotId).Select(s.PilotOut));
        admin.MapGet("/pilots/pending", () => s.Users.Where(u => u.Role == "pending")
            .Select(u => new { u.Id, u.Name, u.Email, u.PilotId, applied_at = u.MemberSince }));
        any.MapGet("/pilots/{id}", (string id) =>
            s.Users.Find(u => u.ProfileId == id && u.Role != "pending") is { } u ? Results.Ok(s.PilotOut(u)) : Err(404, "No such pilot."));
        admin.MapPost("/pilots/{id}/approve", (string id) =>
        {
            if (s.Users.Find(u => u.Id == id && u.Role == "pending") is not { } u) return Err(404, "No such application.");
            var next = s.Members.Select(m => int.TryParse(m.PilotId, out var n) ? n : 0).DefaultIfEmpty().Max() + 1;
            (u.Role, u.PilotId, u.Callsign) = ("pilot", next.ToString("000"), s.Airline.Icao + next.ToString("000"));
            s.Log("pilot", $"{u.Name} joined as #{u.PilotId}");
            return Results.Ok();
        });
        admin.MapPost("/pilots/{id}/reject", (string id) =>
            s.Users.RemoveAll(u => u.Id == id && u.Role == "pending") > 0 ? Results.Ok() : Err(404, "No such application."));
        admin.MapPost("/pilots/role", (RoleIn b) =>
        {
            if (s.Members.Find(u => u.Id == b.UserId) is not { } u) return Err(404, "No such pilot.");
            if (b.Role is not ("admin" or "fleet" or "dispatch" or "pilot")) return Err(400, "Role must be admin, fleet, dispatch or pilot.");
            u.Role = b.Role;
            return Results.Ok();
        });
        any.MapGet("/activity", () => s.Activity);

        // --- News and events ---
        any.MapGet("/news", () => s.News.OrderByDescending(n => n.CreatedAt));
        review.MapPost("/news", (HttpContext c, NewsIn b) =>
        {
            if (string.IsNullOrWhiteSpace(b.Title)) return Err(400, "A title is required.");
            s.News.Add(new News { Id = Store.NewId("n"), Title = b.Title.Trim(), Body = b.Body, Author = Caller(c).Name, CreatedAt = DateTime.UtcNow });
            s.Log("news", b.Title.Trim());
            return Results.Ok();
        });
        review.MapDelete("/news/{id}", (string id) =>
            s.News.RemoveAll(n => n.Id == id) > 0 ? Results.Ok() : Err(404, "No such news."));
        any.MapGet("/events", () => s.NetworkEvents.OrderBy(e => (string?)e["start_time"]));
        any.MapGet("/events/manual", () => s.ManualEvents.Select(e =>
            new { e.Id, e.Name, e.Dpt, e.Arr, distance = s.Leg(e.Dpt, e.Arr).Nm, e.StartsAt, e.Description }));
        dispatch.MapPost("/events/manual", (ManualEvent e) =>
        {
            if (string.IsNullOrWhiteSpace(e.Name) || s.Airport(e.Dpt) is not { } a || s.Airport(e.Arr) is not { } b)
                return Err(400, "A name and two known airports are required.");
            (e.Id, e.Dpt, e.Arr) = (Store.NewId("e"), a.Icao, b.Icao);
            s.ManualEvents.Add(e);
            return Results.Ok();
        });
        dispatch.MapDelete("/events/manual/{id}", (string id) =>
            s.ManualEvents.RemoveAll(e => e.Id == id) > 0 ? Results.Ok() : Err(404, "No such event."));

        // --- Settings, rules, booking, profile ---
        any.MapPost("/settings", (HttpContext c, SettingsIn b) =>
        {
            // A SimBrief pilot id is a number; empty clears it.
            var sb = b.SimbriefId?.Trim() ?? "";
            if (!sb.All(char.IsAsciiDigit)) return Err(400, "The SimBrief id is a number.");
            Caller(c).SimbriefId = sb.Length == 0 ? null : sb;
            return Results.Ok();
        });
        any.MapGet("/opslink/rules", () => s.Rules);
        admin.MapPost("/opslink/rules", (JsonObject b) =>
        {
            if (b.Select(kv => kv.Key).FirstOrDefault(k => !s.Rules.ContainsKey(k)) is { } unknown) return Err(400, $"Unknown rule: {unknown}.");
            foreach (var (k, v) in b) s.Rules[k] = v?.DeepClone();
            return Results.Ok();
        });
        any.MapGet("/booking", (HttpContext c) => new { booking = s.BookingOut(s.Bookings.Find(b => b.UserId == Caller(c).Id)) });
        any.MapPost("/profile", (HttpContext c, ProfileIn b) =>
        {
            var u = Caller(c);
            if (b.Name is { } name && name.Trim().Length == 0) return Err(400, "The name cannot be empty.");
            u.Name = b.Name?.Trim() ?? u.Name;
            u.Callsign = b.Callsign ?? u.Callsign; u.Bio = b.Bio ?? u.Bio; u.Country = b.Country ?? u.Country;
            u.Discord = b.Discord ?? u.Discord; u.VatsimId = b.VatsimId ?? u.VatsimId; u.IvaoId = b.IvaoId ?? u.IvaoId;
            return Results.Ok();
        });
        any.MapPost("/profile/avatar", async (HttpContext c) =>
        {
            var f = c.Request.HasFormContentType ? (await c.Request.ReadFormAsync()).Files["avatar"] : null;
            if (f is null || !f.ContentType.StartsWith("image/")) return Err(400, "Send an image in the field \"avatar\".");
            using var ms = new MemoryStream();
            await f.CopyToAsync(ms);
            var u = Caller(c);
            u.AvatarUrl = $"data:{f.ContentType};base64,{Convert.ToBase64String(ms.ToArray())}";
            return Results.Ok(new { avatar_url = u.AvatarUrl });
        });
        any.MapPost("/profile/password", (HttpContext c, PasswordIn b) =>
        {
            var u = Caller(c);
            if (b.CurrentPassword != u.Password) return Err(400, "The current password is wrong.");
            if (string.IsNullOrEmpty(b.NewPassword)) return Err(400, "A new password is required.");
            u.Password = b.NewPassword;
            return Results.Ok();
        });
        return app;
    }
}
