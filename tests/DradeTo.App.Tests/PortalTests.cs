using DradeTo.App.Models;
using DradeTo.App.Services;
using static DradeTo.App.Tests.PortalFixture;

namespace DradeTo.App.Tests;

// ApiClient against the portal stand-in. The tests share one portal, so each one works on its
// own records or on differences.
public class PortalTests(PortalFixture portal) : IClassFixture<PortalFixture>
{
    [Fact]
    public async Task SignIn_GivesTokenAndMe_WrongPasswordIs401()
    {
        var api = await PilotAsync();
        var me = await api.GetMeAsync();
        Assert.Equal(("Petar Pilot", "pilot", "BRA"), (me.User?.Name, me.Membership?.Role, me.Airline?.Icao));
        // The route total in the me payload must equal the length of the route list the same pilot
        // can see.
        Assert.Equal((await api.GetRoutesAsync()).Count, me.TotalRoutes);

        // A separate, unauthenticated client makes the failing login, and the portal's 401 comes
        // back as the exception's StatusCode.
        var ex = await Assert.ThrowsAsync<ApiException>(() => new ApiClient().LoginAsync("pilot@bora.example", "nope"));
        Assert.Equal(401, ex.StatusCode);
    }

    [Fact]
    public async Task ForgottenPassword_IsResetWithTheMailedCode()
    {
        await NewPilotAsync("Rita Reset");
        var api = new ApiClient();
        await api.ForgotPasswordAsync("rita.reset@mail.example");
        // An arbitrary code is refused with 400, although the request just above has stored a real
        // one.
        var ex = await Assert.ThrowsAsync<ApiException>(() => api.ResetPasswordAsync("rita.reset@mail.example", "000", "fresh"));
        Assert.Equal(400, ex.StatusCode);

        var code = portal.Store.Users.Single(u => u.Email == "rita.reset@mail.example").ResetCode!;
        await api.ResetPasswordAsync("rita.reset@mail.example", code, "fresh");
        // A refused login throws, as shown in the sign-in test, so this call passes only if the
        // reset took effect.
        await SignInAsync("rita.reset@mail.example", "fresh");
    }

    [Fact]
    public async Task PlainPilot_IsRefusedStaffCalls()
    {
        var ex = await Assert.ThrowsAsync<ApiException>(async () =>
            await (await PilotAsync()).CreateAircraftAsync(new CreateAircraftRequest { Registration = "9A-NOP", TypeId = "t1" }));
        // A plain pilot gets 403, and the portal's message comes through as the exception text.
        Assert.Equal((403, "Your role does not allow this."), (ex.StatusCode, ex.Message));
    }

    [Fact]
    public async Task Fleet_CreateUpdateImportDelete()
    {
        var api = await AdminAsync();
        // The registration is sent in lower case and found in upper case, and type t2 is read back
        // as B738 with a range of 2900.
        await api.CreateAircraftAsync(new CreateAircraftRequest { Registration = "9a-fle", TypeId = "t2" });
        var ac = (await api.GetAircraftAsync()).Single(a => a.Registration == "9A-FLE");
        Assert.Equal(("B738", 2900), (ac.Type, ac.RangeNm));

        // Switching to t3 changes the reported type to AT76, and a subfleet for that type at LDZA
        // is then listed.
        await api.UpdateAircraftAsync(ac.Id!, "9A-FLF", "t3");
        Assert.Equal("AT76", (await api.GetAircraftAsync()).Single(a => a.Id == ac.Id).Type);
        Assert.Contains(await api.GetSubfleetsAsync(), s => s.Type == "AT76" && s.HubId == "LDZA");

        // A row is skipped for a registration already flown or a type the airline lacks.
        var res = await api.ImportAircraftAsync(new { Rows = new[]
        {
            new { Registration = "9A-IMP", Type = "A320" }, new { Registration = "9A-FLF", Type = "A320" },
            new { Registration = "9A-IMQ", Type = "ZZZZ" },
        } });
        // Only the first of the three rows is added: the second reuses the registration just
        // renamed to, and the third names a type the airline lacks.
        Assert.Equal((1, 2), (res.Added, res.Skipped));

        await api.DeleteAircraftAsync(ac.Id!);
        Assert.DoesNotContain(await api.GetAircraftAsync(), a => a.Id == ac.Id);
    }

    [Fact]
    public async Task AircraftTypes_CreateLookupDelete()
    {
        var api = await AdminAsync();
        // Type fields are sent as a dictionary with snake_case keys, and the created type is
        // flagged as custom.
        await api.CreateAircraftTypeAsync(new Dictionary<string, object?> { ["icao"] = "C172", ["name"] = "Cessna 172", ["range_nm"] = 640 });
        var t = (await api.GetAircraftTypesAsync()).Single(x => x.Icao == "C172");
        Assert.True(t.IsCustom);
        // Lookup ignores case, since c172 finds the type; an unknown code returns an object with
        // Found false rather than null.
        Assert.Equal(("Cessna 172", 640), ((await api.LookupAircraftTypeAsync("c172"))!.Name, t.RangeNm));
        Assert.False((await api.LookupAircraftTypeAsync("ZZZZ"))!.Found);

        // A type the fleet still flies stays.
        Assert.Equal(400, (await Assert.ThrowsAsync<ApiException>(() => api.DeleteAircraftTypeAsync("t1"))).StatusCode);
        await api.DeleteAircraftTypeAsync(t.Id!);
        Assert.DoesNotContain(await api.GetAircraftTypesAsync(), x => x.Icao == "C172");
    }

    [Fact]
    public async Task Routes_CreateUpdateImportDelete()
    {
        var api = await AdminAsync();
        // The portal fills in distance and flight time from the two airports: 289 and 60 for this
        // pair.
        await api.CreateRouteAsync(new CreateRouteRequest { FlightNumber = "4401", DptAirportId = "LDZA", ArrAirportId = "LIRF" });
        var r = (await api.GetRoutesAsync()).Single(x => x.FlightNumber == "4401");
        Assert.Equal((289d, 60), (r.Distance, r.FlightTime));

        // Changing the arrival to EDDF makes the portal recompute the distance, which becomes 397.
        await api.UpdateRouteAsync(r.Id!, "4401", "LDZA", "EDDF");
        Assert.Equal(397d, (await api.GetRoutesAsync()).Single(x => x.Id == r.Id).Distance);

        // Import rows use their own field names, and one of the three rows is expected to go in:
        // the rows with a flight number already in use or an unknown airport are skipped.
        var res = await api.ImportRoutesAsync(new { routes = new[]
        {
            new { flightNo = "4402", dep = "LDSP", arr = "LIRF" }, new { flightNo = "4401", dep = "LDSP", arr = "LIRF" },
            new { flightNo = "4403", dep = "XXXX", arr = "LIRF" },
        } });
        Assert.Equal((1, 2), (res.Added, res.Skipped));

        await api.DeleteRouteAsync(r.Id!);
        Assert.DoesNotContain(await api.GetRoutesAsync(), x => x.Id == r.Id);
    }

    [Fact]
    public async Task Airports_DistanceCoordinatesMetarAndUzbekistanFix()
    {
        var api = await AdminAsync();
        // The distance matches the updated route above, and an unknown airport yields null rather
        // than an error.
        var d = (await api.GetDistanceAsync("LDZA", "EDDF"))!;
        Assert.Equal((397, 75), (d.Distance, d.Time));
        Assert.Null(await api.GetDistanceAsync("LDZA", "XXXX"));
        // Only the known station returns a METAR, and its raw text begins with the station code.
        Assert.StartsWith("LDSP ", Assert.Single(await api.GetMetarAsync("LDSP,XXXX")).Raw);

        // Tashkent is seeded with latitude and longitude swapped.
        Assert.Equal(1, (await api.FixUzbekistanAsync()).Fixed);
        // After the fix the latitude reads 41.2579, and a second run finds nothing more to fix.
        Assert.Equal(41.2579, Assert.Single(await api.GetAirportCoordsAsync("UTTT,XXXX")).Lat);
        Assert.Equal(0, (await api.FixUzbekistanAsync()).Fixed);
    }

    [Fact]
    public async Task Pireps_SubmitListDetailReview()
    {
        var pilot = await NewPilotAsync("Paula Pirep");
        // Three track points that carry only altitudes, peaking at 35980.6.
        var track = new List<TrackPoint> { new() { AltitudeMsl = 400 }, new() { AltitudeMsl = 35980.6 }, new() { AltitudeMsl = 1200 } };
        // The departure is sent in lower case; the list shows it in upper case with the report
        // pending.
        await FileAsync(pilot, "ldsp", "LDZA", track: track);
        var row = Assert.Single(await pilot.GetPirepsAsync());
        Assert.Equal(("LDSP", "pending"), (row.Dpt, row.State));

        var d = (await pilot.GetPirepAsync(row.Id!))!;
        // The detail counts the track points and rounds the peak to 35981; the profile holds each
        // point's altitude, also rounded, in order.
        Assert.Equal((3, 35981, 133d), (d.TrackPoints, d.MaxAltitude, d.Distance));
        Assert.Equal([400, 35981, 1200], d.AltitudeProfile);

        var admin = await AdminAsync();
        // Rejecting with a note stores the note and the reviewer's name on the report that the
        // pilot reads.
        await admin.SetPirepStateAsync(row.Id!, "rejected", "No track of the approach");
        d = (await pilot.GetPirepAsync(row.Id!))!;
        Assert.Equal(("rejected", "No track of the approach", "Ana Admin"), (d.State, d.ReviewNote, d.Reviewer));
        // An unknown state is refused with 400, and so is a report with only its two airports set.
        Assert.Equal(400, (await Assert.ThrowsAsync<ApiException>(() => admin.SetPirepStateAsync(row.Id!, "maybe"))).StatusCode);
        Assert.Equal(400, (await Assert.ThrowsAsync<ApiException>(() => pilot.SubmitPirepAsync(new CreatePirepRequest { DptAirportId = "LDSP", ArrAirportId = "LDZA" }))).StatusCode);
    }

    [Fact]
    public async Task News_PostAndDelete()
    {
        var api = await AdminAsync();
        await api.CreateNewsAsync("Night flights", "From June on.");
        // The new item is read from index 0, so the list is expected with the newest first.
        var n = (await api.GetNewsAsync())[0];
        Assert.Equal(("Night flights", "Ana Admin"), (n.Title, n.Author));
        await api.DeleteNewsAsync(n.Id!);
        Assert.DoesNotContain(await api.GetNewsAsync(), x => x.Id == n.Id);
    }

    [Fact]
    public async Task Events_NetworkListAndManualCreateDelete()
    {
        var api = await AdminAsync();
        // Exactly these two network events are listed, in this order.
        Assert.Equal(["Rome Overload", "Adriatic Fly-In"], (await api.GetEventsAsync()).Select(e => e.Name));

        await api.CreateManualEventAsync(new Dictionary<string, object?>
            { ["name"] = "Rome day", ["dpt_airport_id"] = "LDZA", ["arr_airport_id"] = "LIRF", ["starts_at"] = "2027-08-16 18:00 UTC" });
        var e = (await api.GetManualEventsAsync()).Single(x => x.Name == "Rome day");
        // The distance is worked out from the two airports, as for the route between the same
        // pair.
        Assert.Equal(289, e.Distance);
        await api.DeleteManualEventAsync(e.Id!);
        // The list is expected to be empty after the delete, so no other test may leave manual
        // events on the shared portal.
        Assert.Empty(await api.GetManualEventsAsync());
    }

    [Fact]
    public async Task Booking_CarriesOfpAndIsClearedByItsReport()
    {
        var api = await PilotAsync();
        var b = (await api.GetBookingAsync())!;
        // The seeded booking carries a flight plan with a block fuel of 6200 besides the route
        // data, and it belongs to the pilot's tenant.
        Assert.Equal(("LDZA", "EDDF", "9A-BRA", 397d, 6200), (b.Dpt, b.Arr, b.Registration, b.Distance, b.Ofp?.BlockFuel));
        Assert.Equal((await api.GetMeAsync()).TenantId, b.TenantId);

        // Filing a report for the booked pair clears the booking.
        await FileAsync(api, "LDZA", "EDDF");
        Assert.Null(await api.GetBookingAsync());
    }

    [Fact]
    public async Task Position_ShowsOnTheNetworkUntilEnded()
    {
        var api = await PilotAsync();
        await api.ReportPositionAsync(45.9, 16.1, 270, "CLIMB", "LDZA", "LDSP", "1101", "A320");
        // The seeded pilot shows in the network feed under pilot id 007.
        var p = (await api.GetNetworkAsync()).Pilots.Single(x => x.PilotId == "007");
        // The callsign joins the airline code and the flight number: BRA and 1101 give BRA1101.
        Assert.Equal(("BRA1101", 45.9, "VATSIM", "A320"), (p.Callsign, p.Lat, p.Network, p.Aircraft));
        var live = await api.GetLiveAsync();
        Assert.Equal(("CLIMB", "LDSP"), (live.Status, live.Arr));

        // Ending the flight takes the pilot off the network and makes the live feed inactive.
        await api.EndLiveFlightAsync();
        Assert.DoesNotContain((await api.GetNetworkAsync()).Pilots, x => x.PilotId == "007");
        Assert.False((await api.GetLiveAsync()).Active);
    }

    [Fact]
    public async Task StatsLeaderboardChallengeAndTours_FollowFiledReports()
    {
        var api = await NewPilotAsync("Stella Stats");
        // Flights are counted from the earlier total, because other tests file reports into the
        // same portal.
        var before = (await api.GetStatsAsync()).Totals.Flights;
        await FileAsync(api, "LDZA", "LDSP", 40, -120);
        await FileAsync(api, "LDSP", "LIRF", 50);

        var stats = await api.GetStatsAsync();
        Assert.Equal(before + 2, stats.Totals.Flights);
        var top = stats.TopPilots.Single(x => x.Name == "Stella Stats");
        // 40 and 50 minutes add up to 90 over the two flights.
        Assert.Equal((2, 90), (top.Flights, top.Minutes));

        var lb = await api.GetLeaderboardAsync();
        Assert.Equal(2, lb.Weekly.Single(x => x.Name == "Stella Stats").Flights);
        // Two flights filed on the same day make a streak of one day.
        Assert.Equal(1, lb.Streaks.Single(x => x.Name == "Stella Stats").Days);
        var landing = lb.Landings.Single(x => x.Name == "Stella Stats");
        // Of the two landing rates, -120 and -300, the board shows -120 together with its arrival.
        Assert.Equal((-120, "LDSP"), (landing.Rate, landing.Arr));

        var ch = await api.GetChallengeAsync();
        Assert.True(ch.Has);
        // The challenge leg is flown only if it is still open, so the test holds whichever leg the
        // portal picks.
        if (!ch.Done) await FileAsync(api, ch.Dpt!, ch.Arr!);
        Assert.True((await api.GetChallengeAsync()).Done);

        var tours = await api.GetToursAsync();
        // The tour is expected at two of three legs done, with one flight remaining.
        Assert.Equal((2, 3, 1), (tours.Active!.Done, tours.Active.Total, tours.RemainingFlights));
        // The leg back to LDZA completes the network, which awards the loop badge.
        await FileAsync(api, "LIRF", "LDZA");
        tours = await api.GetToursAsync();
        Assert.True(tours.NetworkComplete);
        Assert.Equal(["Adriatic Loop"], tours.Badges);
    }

    [Fact]
    public async Task Pilots_RosterDetailApplicationsAndRole()
    {
        var admin = await AdminAsync();
        await new ApiClient().RegisterAsync("Olga Other", "olga@mail.example", "pw");
        // A registered but unapproved account is refused at login with 403.
        var ex = await Assert.ThrowsAsync<ApiException>(() => new ApiClient().LoginAsync("olga@mail.example", "pw"));
        Assert.Equal(403, ex.StatusCode);
        var olga = (await admin.GetPendingPilotsAsync()).Single(x => x.Email == "olga@mail.example");
        await admin.RejectPilotAsync(olga.Id!);
        Assert.DoesNotContain(await admin.GetPendingPilotsAsync(), x => x.Id == olga.Id);
        // Rejecting removes the application, but the activity feed keeps the entry for it.
        Assert.Contains(await admin.GetActivityAsync(), a => a.Text == "Olga Other applied to join");

        await NewPilotAsync("Nina New");
        var nina = (await admin.GetPilotsAsync()).Single(x => x.Name == "Nina New");
        // A new member starts in the pilot role with a callsign made of BRA and their pilot id.
        Assert.Equal(("pilot", "BRA" + nina.PilotId), (nina.Role, nina.Callsign));
        await admin.AssignRoleAsync(nina.UserId!, "dispatch");
        Assert.Equal("dispatch", (await admin.GetPilotAsync(nina.Id!))!.Role);
        // A role name the portal doesn't know is refused with 400.
        Assert.Equal(400, (await Assert.ThrowsAsync<ApiException>(() => admin.AssignRoleAsync(nina.UserId!, "captain"))).StatusCode);
    }

    [Fact]
    public async Task Profile_FieldsAvatarAndPassword()
    {
        var api = await NewPilotAsync("Pia Profile");
        var id = (await api.GetPilotsAsync()).Single(x => x.Name == "Pia Profile").Id!;
        // Profile fields are sent as snake_case keys in an anonymous object.
        await api.UpdateProfileAsync(new { bio = "Flies turboprops.", ivao_id = "654321" });
        var file = Path.Combine(Path.GetTempPath(), $"avatar-{Guid.NewGuid():N}.png");
        await File.WriteAllBytesAsync(file, [1, 2, 3]);
        // The bytes 1, 2 and 3 encode to the base64 text AQID, and the avatar comes back as a data
        // URL, which the profile then also shows.
        Assert.Equal("data:image/png;base64,AQID", await api.UploadAvatarAsync(file));
        File.Delete(file);
        var p = (await api.GetPilotAsync(id))!;
        Assert.Equal(("Flies turboprops.", "654321", "data:image/png;base64,AQID"), (p.Bio, p.IvaoId, p.AvatarUrl));

        // A wrong current password gives 400 rather than 401; the sign-in after the change proves
        // that the new password works.
        Assert.Equal(400, (await Assert.ThrowsAsync<ApiException>(() => api.ChangePasswordAsync("wrong", "newer1"))).StatusCode);
        await api.ChangePasswordAsync("secret1", "newer1");
        await SignInAsync("pia.profile@mail.example", "newer1");
    }

    [Fact]
    public async Task SettingsAndRules_AreStored()
    {
        var pilot = await PilotAsync();
        // A six-digit value is accepted, and a non-numeric one is refused with 400.
        await pilot.UpdateSettingsAsync("123456");
        Assert.Equal(400, (await Assert.ThrowsAsync<ApiException>(() => pilot.UpdateSettingsAsync("abc"))).StatusCode);

        var admin = await AdminAsync();
        await admin.UpdateOpslinkRulesAsync(new { hard_landing_fpm = 500, flag_pause = true });
        var rules = await pilot.GetOpslinkRulesAsync();
        // Only the two rules sent are changed, and the rule that was not sent reads 45, so an
        // update is partial.
        Assert.Equal((500, true, 45), (rules.HardLandingFpm, rules.FlagPause, rules.DefaultDepOffsetMin));
        // An unknown rule key is refused with 400.
        Assert.Equal(400, (await Assert.ThrowsAsync<ApiException>(() => admin.UpdateOpslinkRulesAsync(new { fly_faster = true }))).StatusCode);
    }
}
