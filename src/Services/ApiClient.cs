/*
 * Wraps the portal's HTTP API in typed async methods, one per endpoint, all sharing a single
 * HttpClient whose default headers carry the app version, bearer token and tenant. SetToken and
 * SetTenant change those headers, so they must run before the calls that depend on them. Write and
 * auth calls check the status themselves and raise ApiException with the HTTP code and a message
 * taken from ReadMessageAsync or from the raw body. Readers built on GetFromJsonAsync let the
 * library's exception through and replace a JSON null body with an empty object or list. Four
 * calls (distance, booking, position report, end of flight) swallow every failure, and all JSON
 * goes through J.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using DradeTo.App.Models;

namespace DradeTo.App.Services;

// Thin client over the portal's HTTP API. Payloads use snake_case names.
public class ApiClient
{
    public const string BaseUrl = "https://va-portal.example";

    private readonly HttpClient _http;

    public ApiClient()
    {
        // One HttpClient per ApiClient: the token and tenant live in its default headers and so
        // apply to every later request. A call that runs past 30 seconds fails with a timeout
        // exception.
        // DRADETO_API_URL, when set, points the client at another portal (the stand-in in stubs/Portal).
        var url = Environment.GetEnvironmentVariable("DRADETO_API_URL");
        _http = new HttpClient { BaseAddress = new Uri(string.IsNullOrWhiteSpace(url) ? BaseUrl : url), Timeout = TimeSpan.FromSeconds(30) };
        _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        var ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        if (ver is not null)
            _http.DefaultRequestHeaders.Add("X-App-Version", $"{ver.Major}.{ver.Minor}.{ver.Build}");
    }

    public void SetToken(string? token)
    {
        // A null or empty token removes the Authorization header entirely, so later calls go out
        // anonymous. Any other string, even whitespace, is sent as "Bearer <token>". The change
        // affects only requests started after this call.
        _http.DefaultRequestHeaders.Authorization = string.IsNullOrEmpty(token)
            ? null
            : new AuthenticationHeaderValue("Bearer", token);
    }

    // Pilots on multiple teams: selecting one sends X-Tenant-Id on every call.
    public void SetTenant(string? tenantId)
    {
        // Removing first keeps exactly one tenant value. Add alone would append a second value to
        // an existing header. A null or empty id leaves the header absent, so calls go out without
        // a tenant.
        _http.DefaultRequestHeaders.Remove("X-Tenant-Id");
        if (!string.IsNullOrEmpty(tenantId))
            _http.DefaultRequestHeaders.Add("X-Tenant-Id", tenantId);
    }

    public async Task<LoginResponse> LoginAsync(string email, string password)
    {
        // J turns LoginRequest's Email and Password properties into "email" and "password". When
        // reading, it matches names case-insensitively and accepts numbers sent as strings, so
        // "42" fills an int field.
        var resp = await _http.PostAsJsonAsync("/api/auth/login",
            new LoginRequest { Email = email, Password = password }, J);
        if (!resp.IsSuccessStatusCode)
        {
            // The status is captured before the body is read because ReadMessageAsync may fail to
            // parse the body and then falls back to the status line.
            var code = (int)resp.StatusCode;
            var msg = await ReadMessageAsync(resp);
            throw new ApiException(code, msg);
        }
        // Code 0 here marks a success status whose body is the JSON literal null. A body that is
        // empty or not JSON throws the serializer's exception instead.
        return await resp.Content.ReadFromJsonAsync<LoginResponse>(J)
               ?? throw new ApiException(0, "Empty response.");
    }

    // Requests a password reset for the e-mail.
    public async Task ForgotPasswordAsync(string email)
    {
        // The anonymous member email serializes as "email". This call returns nothing on success.
        var resp = await _http.PostAsJsonAsync("/api/auth/forgot",
            new { email }, J);
        if (!resp.IsSuccessStatusCode)
        {
            var code = (int)resp.StatusCode;
            var msg = await ReadMessageAsync(resp);
            throw new ApiException(code, msg);
        }
    }

    public async Task ResetPasswordAsync(string email, string code, string password)
    {
        // All three anonymous members are already lower case, so the naming policy leaves them as
        // "email", "code" and "password".
        var resp = await _http.PostAsJsonAsync("/api/auth/reset",
            new { email, code, password }, J);
        if (!resp.IsSuccessStatusCode)
        {
            // The variable is named httpCode because the parameter code, which holds the reset
            // code, already uses that name.
            var httpCode = (int)resp.StatusCode;
            var msg = await ReadMessageAsync(resp);
            throw new ApiException(httpCode, msg);
        }
    }

    public async Task RegisterAsync(string name, string email, string password)
    {
        // Sends "name", "email" and "password". No token is needed, but one set earlier is still
        // sent.
        var resp = await _http.PostAsJsonAsync("/api/auth/register", new { name, email, password }, J);
        if (!resp.IsSuccessStatusCode)
        {
            var code = (int)resp.StatusCode;
            var msg = await ReadMessageAsync(resp);
            throw new ApiException(code, msg);
        }
    }

    public async Task<MeResponse> GetMeAsync()
    {
        // This call relies on the bearer token and tenant headers set by SetToken and SetTenant.
        var resp = await _http.GetAsync("/api/me");
        if (!resp.IsSuccessStatusCode)
        {
            var code = (int)resp.StatusCode;
            var msg = await ReadMessageAsync(resp);
            throw new ApiException(code, msg);
        }
        // As in LoginAsync, only a JSON null body becomes ApiException(0, "Empty response.").
        return await resp.Content.ReadFromJsonAsync<MeResponse>(J)
               ?? throw new ApiException(0, "Empty response.");
    }

    // --- Fleet -------------------------------------------------------------

    public async Task<List<AircraftDto>> GetAircraftAsync()
        => await _http.GetFromJsonAsync<List<AircraftDto>>("/api/fleet/aircraft", J) ?? new();

    /// <summary>
    /// Unlike the checked methods, the GetFromJsonAsync readers here and below throw
    /// HttpRequestException on a non-success status, not ApiException. Only a JSON null body hits
    /// the fallback, giving an empty list.
    /// </summary>
    public async Task<List<SubfleetDto>> GetSubfleetsAsync()
        => await _http.GetFromJsonAsync<List<SubfleetDto>>("/api/fleet/subfleets", J) ?? new();

    /// <summary>
    /// Aircraft types are read from a separate root path, not from the /api/fleet prefix.
    /// </summary>
    public async Task<List<AircraftTypeDto>> GetAircraftTypesAsync()
        => await _http.GetFromJsonAsync<List<AircraftTypeDto>>("/api/aircraft-types", J) ?? new();

    /// <summary>
    /// The payload is serialized through J. A typed object's PascalCase properties become
    /// snake_case, while anonymous members already written in snake_case pass through unchanged.
    /// </summary>
    public async Task CreateAircraftTypeAsync(object payload)
    {
        // Any error status becomes ApiException, with the message taken from the body's "message"
        // field when one is present.
        var resp = await _http.PostAsJsonAsync("/api/aircraft-types", payload, J);
        if (!resp.IsSuccessStatusCode)
        {
            var code = (int)resp.StatusCode;
            var msg = await ReadMessageAsync(resp);
            throw new ApiException(code, msg);
        }
    }

    /// <summary>
    /// The id is inserted into the path as given, with no escaping.
    /// </summary>
    public async Task DeleteAircraftTypeAsync(string id)
    {
        // A success status is all that is checked. The response body is ignored.
        var resp = await _http.DeleteAsync($"/api/aircraft-types/{id}");
        if (!resp.IsSuccessStatusCode)
        {
            var code = (int)resp.StatusCode;
            var msg = await ReadMessageAsync(resp);
            throw new ApiException(code, msg);
        }
    }

    /// <summary>
    /// CreateAircraftRequest's property names are converted to snake_case by J.
    /// </summary>
    public async Task CreateAircraftAsync(CreateAircraftRequest req)
    {
        var resp = await _http.PostAsJsonAsync("/api/fleet/aircraft", req, J);
        if (!resp.IsSuccessStatusCode)
        {
            var code = (int)resp.StatusCode;
            var msg = await ReadMessageAsync(resp);
            throw new ApiException(code, msg);
        }
    }

    // Batch aircraft import.
    public async Task<RouteImportResult> ImportAircraftAsync(object payload)
    {
        // The import result uses the same RouteImportResult shape as the route import below.
        var resp = await _http.PostAsJsonAsync("/api/fleet/aircraft/import", payload, J);
        if (!resp.IsSuccessStatusCode)
        {
            var code = (int)resp.StatusCode;
            var msg = await ReadMessageAsync(resp);
            throw new ApiException(code, msg);
        }
        // A JSON null body yields a default-constructed RouteImportResult rather than an
        // exception.
        return await resp.Content.ReadFromJsonAsync<RouteImportResult>(J) ?? new RouteImportResult();
    }

    // Renames / re-types one fleet aircraft.
    public async Task UpdateAircraftAsync(string id, string registration, string typeId)
    {
        // "type_id" is already snake_case, so the policy leaves it unchanged. registration becomes
        // "registration".
        var resp = await _http.PutAsJsonAsync($"/api/fleet/aircraft/{id}",
            new { registration, type_id = typeId }, J);
        if (!resp.IsSuccessStatusCode)
        {
            var code = (int)resp.StatusCode;
            var msg = await ReadMessageAsync(resp);
            throw new ApiException(code, msg);
        }
    }

    /// <summary>
    /// Same status check as the other deletes. The response body is ignored.
    /// </summary>
    public async Task DeleteAircraftAsync(string id)
    {
        var resp = await _http.DeleteAsync($"/api/fleet/aircraft/{id}");
        if (!resp.IsSuccessStatusCode)
        {
            var code = (int)resp.StatusCode;
            var msg = await ReadMessageAsync(resp);
            throw new ApiException(code, msg);
        }
    }

    /// <summary>Looks an aircraft type up by ICAO.</summary>
    public async Task<AircraftTypeLookupDto?> LookupAircraftTypeAsync(string icao)
        => await _http.GetFromJsonAsync<AircraftTypeLookupDto>($"/api/aircraft-types/lookup?icao={icao}", J);

    // --- Routes ------------------------------------------------------------

    public async Task<List<RouteDto>> GetRoutesAsync()
        => await _http.GetFromJsonAsync<List<RouteDto>>("/api/routes", J) ?? new();

    /// <summary>Airport metadata for the given ICAO codes.</summary>
    public async Task<List<AirportCoordDto>> GetAirportCoordsAsync(string icaosCsv)
        => await _http.GetFromJsonAsync<List<AirportCoordDto>>($"/api/airports/coords?icaos={icaosCsv}", J) ?? new();

    /// <summary>METARs for the given ICAO codes.</summary>
    public async Task<List<MetarDto>> GetMetarAsync(string icaosCsv)
        => await _http.GetFromJsonAsync<List<MetarDto>>($"/api/metar?ids={icaosCsv}", J) ?? new();

    /// <summary>
    /// A JSON null body yields a default LeaderboardResponse, so callers always receive a non-null
    /// object on success.
    /// </summary>
    public async Task<LeaderboardResponse> GetLeaderboardAsync()
        => await _http.GetFromJsonAsync<LeaderboardResponse>("/api/leaderboard", J) ?? new();

    /// <summary>
    /// Same null fallback as the leaderboard, giving a default ChallengeDto.
    /// </summary>
    public async Task<ChallengeDto> GetChallengeAsync()
        => await _http.GetFromJsonAsync<ChallengeDto>("/api/challenge", J) ?? new();

    /// <summary>
    /// CreateRouteRequest is serialized through J with snake_case names.
    /// </summary>
    public async Task CreateRouteAsync(CreateRouteRequest req)
    {
        var resp = await _http.PostAsJsonAsync("/api/routes", req, J);
        if (!resp.IsSuccessStatusCode)
        {
            var code = (int)resp.StatusCode;
            var msg = await ReadMessageAsync(resp);
            throw new ApiException(code, msg);
        }
    }

    public async Task UpdateRouteAsync(string id, string flightNumber, string dpt, string arr)
    {
        // The JSON body sends flight_number, departure_icao and arrival_icao, matching the names
        // in the anonymous object.
        var resp = await _http.PutAsJsonAsync($"/api/routes/{id}",
            new { flight_number = flightNumber, departure_icao = dpt, arrival_icao = arr }, J);
        if (!resp.IsSuccessStatusCode)
        {
            var code = (int)resp.StatusCode;
            var msg = await ReadMessageAsync(resp);
            throw new ApiException(code, msg);
        }
    }

    /// <summary>
    /// The id goes into the final path segment.
    /// </summary>
    public async Task DeleteRouteAsync(string id)
    {
        var resp = await _http.DeleteAsync($"/api/routes/{id}");
        if (!resp.IsSuccessStatusCode)
        {
            var code = (int)resp.StatusCode;
            var msg = await ReadMessageAsync(resp);
            throw new ApiException(code, msg);
        }
    }

    // Batch route import.
    public async Task<RouteImportResult> ImportRoutesAsync(object payload)
    {
        // The caller builds the payload, and J serializes it.
        var resp = await _http.PostAsJsonAsync("/api/routes/import", payload, J);
        if (!resp.IsSuccessStatusCode)
        {
            var code = (int)resp.StatusCode;
            var msg = await ReadMessageAsync(resp);
            throw new ApiException(code, msg);
        }
        // A JSON null body yields an empty result object.
        return await resp.Content.ReadFromJsonAsync<RouteImportResult>(J) ?? new RouteImportResult();
    }

    /// <summary>
    /// Returns null on any failure, so callers cannot tell a network error, a timeout, an error
    /// status or bad JSON from a missing distance.
    /// </summary>
    public async Task<DistanceResult?> GetDistanceAsync(string dep, string arr)
    {
        try
        {
            // Both codes are escaped, so an input such as "EG LL" is sent as "EG%20LL" instead of
            // breaking the query string.
            return await _http.GetFromJsonAsync<DistanceResult>(
                $"/api/distance?dep={Uri.EscapeDataString(dep)}&arr={Uri.EscapeDataString(arr)}", J);
        }
        catch { return null; }
    }

    // --- Live map ----------------------------------------------------------

    public async Task<LiveFlightDto> GetLiveAsync()
        => await _http.GetFromJsonAsync<LiveFlightDto>("/api/live", J) ?? new();

    /// <summary>Live network traffic.</summary>
    public async Task<NetworkResponse> GetNetworkAsync()
        => await _http.GetFromJsonAsync<NetworkResponse>("/api/live/network", J) ?? new();

    // --- Flight history (PIREPs) ------------------------------------------

    public async Task<List<PirepDto>> GetPirepsAsync()
        => await _http.GetFromJsonAsync<List<PirepDto>>("/api/pireps", J) ?? new();

    /// <summary>
    /// Returns null only when the body is the JSON literal null. An error status still throws
    /// HttpRequestException.
    /// </summary>
    public async Task<PirepDetailDto?> GetPirepAsync(string id)
        => await _http.GetFromJsonAsync<PirepDetailDto>($"/api/pireps/{id}", J);

    // Sets a flight's review state.
    public async Task SetPirepStateAsync(string id, string state, string? note = null)
    {
        // A null note is still sent, as "note": null, because J does not drop null members.
        var resp = await _http.PostAsJsonAsync($"/api/pireps/{id}/state", new { state, note }, J);
        if (!resp.IsSuccessStatusCode)
        {
            var code = (int)resp.StatusCode;
            // The whole raw body becomes the message here, so a JSON error body appears verbatim
            // instead of as its "message" field.
            var msg = await resp.Content.ReadAsStringAsync();
            throw new ApiException(code, msg);
        }
    }

    // --- Administration ----------------------------------------------------

    public async Task<List<PilotDto>> GetPilotsAsync()
        => await _http.GetFromJsonAsync<List<PilotDto>>("/api/pilots", J) ?? new();

    /// <summary>
    /// Like the other list readers, a JSON null body gives an empty list.
    /// </summary>
    public async Task<List<PendingPilotDto>> GetPendingPilotsAsync()
        => await _http.GetFromJsonAsync<List<PendingPilotDto>>("/api/pilots/pending", J) ?? new();

    /// <summary>
    /// An error status throws HttpRequestException rather than ApiException.
    /// </summary>
    public async Task<List<ActivityDto>> GetActivityAsync()
        => await _http.GetFromJsonAsync<List<ActivityDto>>("/api/activity", J) ?? new();

    /// <summary>Fixes the coordinates of Uzbekistan airports.</summary>
    public async Task<UzFixResult> FixUzbekistanAsync()
    {
        // Posts an empty JSON object "{}" as the body.
        var resp = await _http.PostAsJsonAsync("/api/airports/fix-uzbekistan", new { }, J);
        if (!resp.IsSuccessStatusCode)
        {
            var code = (int)resp.StatusCode;
            var msg = await ReadMessageAsync(resp);
            throw new ApiException(code, msg);
        }
        // A JSON null body gives a default UzFixResult.
        return await resp.Content.ReadFromJsonAsync<UzFixResult>(J) ?? new UzFixResult();
    }

    public async Task ApprovePilotAsync(string id)
    {
        // Posts "{}", so the body carries no data; the pilot is chosen by the path id.
        var resp = await _http.PostAsJsonAsync($"/api/pilots/{id}/approve", new { }, J);
        if (!resp.IsSuccessStatusCode)
        {
            var code = (int)resp.StatusCode;
            var msg = await ReadMessageAsync(resp);
            throw new ApiException(code, msg);
        }
    }

    public async Task RejectPilotAsync(string id)
    {
        // Same shape as ApprovePilotAsync, aimed at the reject path.
        var resp = await _http.PostAsJsonAsync($"/api/pilots/{id}/reject", new { }, J);
        if (!resp.IsSuccessStatusCode)
        {
            var code = (int)resp.StatusCode;
            var msg = await ReadMessageAsync(resp);
            throw new ApiException(code, msg);
        }
    }

    // Announcements.
    public async Task<List<NewsDto>> GetNewsAsync()
        => await _http.GetFromJsonAsync<List<NewsDto>>("/api/news", J) ?? [];

    public async Task CreateNewsAsync(string title, string body)
    {
        // Sends "title" and "body".
        var resp = await _http.PostAsJsonAsync("/api/news", new { title, body }, J);
        if (!resp.IsSuccessStatusCode)
        {
            var code = (int)resp.StatusCode;
            // As in SetPirepStateAsync, the raw body becomes the exception message.
            var msg = await resp.Content.ReadAsStringAsync();
            throw new ApiException(code, msg);
        }
    }

    public async Task DeleteNewsAsync(string id)
    {
        // The news id goes into the final path segment.
        var resp = await _http.DeleteAsync($"/api/news/{id}");
        if (!resp.IsSuccessStatusCode)
        {
            var code = (int)resp.StatusCode;
            // The raw body is used as the message here too.
            var msg = await resp.Content.ReadAsStringAsync();
            throw new ApiException(code, msg);
        }
    }

    /// <summary>
    /// Returns null only for a JSON null body.
    /// </summary>
    public async Task<PilotDetailDto?> GetPilotAsync(string id)
        => await _http.GetFromJsonAsync<PilotDetailDto>($"/api/pilots/{id}", J);

    public async Task AssignRoleAsync(string userId, string role)
    {
        // The target user is named in the body as "user_id", not in the path.
        var resp = await _http.PostAsJsonAsync("/api/pilots/role", new { user_id = userId, role }, J);
        if (!resp.IsSuccessStatusCode)
        {
            var code = (int)resp.StatusCode;
            var msg = await ReadMessageAsync(resp);
            throw new ApiException(code, msg);
        }
    }

    /// <summary>
    /// A JSON null body gives a default StatsResponse.
    /// </summary>
    public async Task<StatsResponse> GetStatsAsync()
        => await _http.GetFromJsonAsync<StatsResponse>("/api/stats", J) ?? new();

    /// <summary>
    /// A JSON null body gives a default ToursResponse.
    /// </summary>
    public async Task<ToursResponse> GetToursAsync()
        => await _http.GetFromJsonAsync<ToursResponse>("/api/tours", J) ?? new();

    // Upcoming VATSIM events.
    public async Task<List<VatsimEventDto>> GetEventsAsync()
        => await _http.GetFromJsonAsync<List<VatsimEventDto>>("/api/events", J) ?? [];

    // Manually created events.
    public async Task<List<ManualEventDto>> GetManualEventsAsync()
        => await _http.GetFromJsonAsync<List<ManualEventDto>>("/api/events/manual", J) ?? [];

    public async Task CreateManualEventAsync(object payload)
    {
        // The caller shapes the payload, and J renames its members.
        var resp = await _http.PostAsJsonAsync("/api/events/manual", payload, J);
        if (!resp.IsSuccessStatusCode)
        {
            var code = (int)resp.StatusCode;
            var msg = await ReadMessageAsync(resp);
            throw new ApiException(code, msg);
        }
    }

    /// <summary>
    /// The event id goes into the path after /api/events/manual/.
    /// </summary>
    public async Task DeleteManualEventAsync(string id)
    {
        var resp = await _http.DeleteAsync($"/api/events/manual/{id}");
        if (!resp.IsSuccessStatusCode)
        {
            var code = (int)resp.StatusCode;
            var msg = await ReadMessageAsync(resp);
            throw new ApiException(code, msg);
        }
    }

    public async Task UpdateSettingsAsync(string simbriefId)
    {
        // Sends the id as "simbrief_id".
        var resp = await _http.PostAsJsonAsync("/api/settings", new { simbrief_id = simbriefId }, J);
        if (!resp.IsSuccessStatusCode)
        {
            var code = (int)resp.StatusCode;
            var msg = await ReadMessageAsync(resp);
            throw new ApiException(code, msg);
        }
    }

    // --- OpsLink rules -----------------------------------------------------
    public async Task<OpsRulesDto> GetOpslinkRulesAsync()
        => await _http.GetFromJsonAsync<OpsRulesDto>("/api/opslink/rules", J) ?? new();

    /// <summary>
    /// Posts to the same path that GetOpslinkRulesAsync reads from.
    /// </summary>
    public async Task UpdateOpslinkRulesAsync(object payload)
    {
        var resp = await _http.PostAsJsonAsync("/api/opslink/rules", payload, J);
        if (!resp.IsSuccessStatusCode)
        {
            var code = (int)resp.StatusCode;
            var msg = await ReadMessageAsync(resp);
            throw new ApiException(code, msg);
        }
    }

    /// <summary>Current booking for the logged-in pilot, or null when none can be read.</summary>
    public async Task<BookingDto?> GetBookingAsync()
    {
        try
        {
            // Any failure, including an error status, a timeout or bad JSON, ends in the catch
            // below.
            var resp = await _http.GetFromJsonAsync<BookingResponse>("/api/booking", J);
            // Null comes back both when the body is JSON null and when it has no booking.
            return resp?.Booking;
        }
        catch
        {
            return null;
        }
    }

    // --- Profile -----------------------------------------------------------

    public async Task UpdateProfileAsync(object fields)
    {
        var resp = await _http.PostAsJsonAsync("/api/profile", fields, J);
        if (!resp.IsSuccessStatusCode)
        {
            var code = (int)resp.StatusCode;
            var msg = await ReadMessageAsync(resp);
            throw new ApiException(code, msg);
        }
    }

    /// <summary>Uploads a profile photo (multipart/form-data, field "avatar").
    /// Returns the avatar URL.</summary>
    public async Task<string?> UploadAvatarAsync(string filePath)
    {
        // Disposing the form also disposes the byte content added to it.
        using var form = new MultipartFormDataContent();
        // The whole file is read into memory. A missing or unreadable file throws here, before any
        // request is sent.
        var bytes = await File.ReadAllBytesAsync(filePath);
        // The extension is compared in lower case without its dot, so "face.PNG" becomes
        // image/png. Any other extension, such as .jpg, .gif or none at all, is labelled
        // image/jpeg.
        var mime = Path.GetExtension(filePath).TrimStart('.').ToLowerInvariant() switch
        {
            "png" => "image/png",
            "webp" => "image/webp",
            _ => "image/jpeg",
        };
        var content = new ByteArrayContent(bytes);
        content.Headers.ContentType = new MediaTypeHeaderValue(mime);
        // The part is named "avatar" and keeps the file's name without its directory, for example
        // "face.PNG" from "C:\pics\face.PNG".
        form.Add(content, "avatar", Path.GetFileName(filePath));

        // This is sent as multipart content, not through J.
        var resp = await _http.PostAsync("/api/profile/avatar", form);
        if (!resp.IsSuccessStatusCode)
        {
            var code = (int)resp.StatusCode;
            var msg = await ReadMessageAsync(resp);
            throw new ApiException(code, msg);
        }
        // The success body is parsed by hand rather than through J. Only "avatar_url" is read, and
        // null is returned when that property is absent or is JSON null.
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
        return doc.RootElement.TryGetProperty("avatar_url", out var u) ? u.GetString() : null;
    }

    public async Task ChangePasswordAsync(string currentPassword, string newPassword)
    {
        // Sends current_password and new_password as written.
        var resp = await _http.PostAsJsonAsync("/api/profile/password",
            new { current_password = currentPassword, new_password = newPassword }, J);
        if (!resp.IsSuccessStatusCode)
        {
            var code = (int)resp.StatusCode;
            var msg = await ReadMessageAsync(resp);
            throw new ApiException(code, msg);
        }
    }

    // --- OpsLink live position --------------------------------------------

    public async Task ReportPositionAsync(double lat, double lon, int heading, string phase,
        string? dep, string? arr, string? flightNo, string? simbriefType)
    {
        // Only flight_no and simbrief_type are renamed by hand. The other members are already
        // lower case.
        var payload = new { lat, lon, heading, phase, dep, arr, flight_no = flightNo, simbrief_type = simbriefType };
        try
        {
            // The response status is never inspected, and only thrown exceptions are caught. A
            // rejected sample therefore passes as silently as a lost one.
            await _http.PostAsJsonAsync("/api/opslink/position", payload, J);
        }
        catch
        {
            // a lost position sample is harmless
        }
    }

    public async Task EndLiveFlightAsync()
    {
        try
        {
            // Null content posts an empty body. Every failure is swallowed, so the caller never
            // learns whether the end was recorded.
            await _http.PostAsync("/api/opslink/position/end", null);
        }
        catch
        {
        }
    }

    // --- PIREP submission -------------------------------------------------

    public async Task SubmitPirepAsync(CreatePirepRequest req)
    {
        // CreatePirepRequest is serialized through J.
        var resp = await _http.PostAsJsonAsync("/api/pireps", req, J);
        if (!resp.IsSuccessStatusCode)
        {
            var code = (int)resp.StatusCode;
            var msg = await ReadMessageAsync(resp);
            throw new ApiException(code, msg);
        }
    }

    /// <summary>
    /// Turns an error response into a readable message. For example, {"message":"Bad email"} gives
    /// "Bad email"; a non-JSON 502 body gives "Bad Gateway", or "HTTP 502" when there is no reason
    /// phrase.
    /// </summary>
    private static async Task<string> ReadMessageAsync(HttpResponseMessage resp)
    {
        try
        {
            // Reads with the default serializer options, not J. The property lookup is therefore
            // case-sensitive, so only the exact name "message" is found.
            var el = await resp.Content.ReadFromJsonAsync<JsonElement>();
            // A "message" that is JSON null falls back to the reason phrase. A non-string value,
            // such as a number, throws in GetString and ends in the catch.
            if (el.ValueKind == JsonValueKind.Object && el.TryGetProperty("message", out var msg))
                return msg.GetString() ?? resp.ReasonPhrase ?? "Error";
        }
        catch
        {
        }
        // Used when the body is empty, not JSON, not an object or has no usable "message".
        return resp.ReasonPhrase ?? $"HTTP {(int)resp.StatusCode}";
    }

    // snake_case names + tolerant number parsing.
    private static readonly JsonSerializerOptions J = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };
}
