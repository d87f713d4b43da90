// Stands in for a pilot flying in the simulator: the one scripted flight that the X-Plane and
// SimConnect stand-ins both deliver, the seeded booking 3301 from LDZA to EDDF with its OFP's zero-fuel
// weight, block fuel and cruise level. Positions advance with the ground speed along the great circle.
using System.Diagnostics;
using System.Globalization;

namespace Stubs;

internal sealed class FlightScript
{
    public const double MagVarDeg = 5, QnhHpa = 1016, Com1Mhz = 121.8, Com1StandbyMhz = 118.1;
    public const int Squawk = 4721, FlapDetents = 4;
    // LDZA and EDDF where stubs/Portal/seed.json has them.
    private const double DepLat = 45.7429, DepLon = 16.0688, ArrLat = 50.0333, ArrLon = 8.5706, EarthNm = 3440.065;
    private const double StartFuelKg = 6200, BurnKgPerSec = 0.8, ZfwKg = 58400, CruiseFt = 36000;
    private static readonly double P1 = Rad(DepLat), P2 = Rad(ArrLat), DLon = Rad(ArrLon - DepLon);
    // The great circle's length and its course at LDZA.
    private static readonly double RouteNm = EarthNm * Math.Acos(Math.Sin(P1) * Math.Sin(P2) + Math.Cos(P1) * Math.Cos(P2) * Math.Cos(DLon));
    private static readonly double Course = Math.Atan2(Math.Sin(DLon) * Math.Cos(P2), Math.Cos(P1) * Math.Sin(P2) - Math.Sin(P1) * Math.Cos(P2) * Math.Cos(DLon));

    public sealed record State(double Lat, double Lon, double HdgDeg, double AltFt, double GsKt, double VsFpm, double FuelKg, double TouchdownFpm,
                               bool OnGround, bool Engines, bool Brake, string Lights, double GearPct, int Flaps, double SpoilersPct,
                               bool Autopilot, bool Belt, bool Appr)
    {
        // No wind: true airspeed is the ground speed; IAS about 2% lower per 1000 ft.
        public double IasKt => GsKt / (1 + 0.02 * AltFt / 1000);
        public double OatC => 15 - 1.98 * Math.Min(AltFt, 36089) / 1000;
        public double Mach => GsKt / (661.47 * Math.Sqrt((OatC + 273.15) / 288.15));
        public double TotalWeightKg => ZfwKg + FuelKg;
        public bool Light(char c) => Lights.Contains(c);
    }

    // One leg of the flight: ground speed and altitude change linearly to the leg's values over its
    // seconds. Lights: N nav, B beacon, T taxi, L landing, S strobe. Appr: approach, localizer and glideslope modes engaged.
    private sealed record Leg(double Sec, double Gs, double Alt, bool Ground, bool Engines, bool Brake, string Lights,
                              double Gear, int Flaps, double Spoilers, bool Ap, bool Belt, bool Appr);

    private static readonly Leg[] Legs = Fit(new Leg[]
    {
        new(30, 0, 325, true, false, true, "N", 100, 0, 0, false, false, false),          // parked
        new(30, 0, 325, true, true, true, "NB", 100, 0, 0, false, true, false),           // engines on
        new(150, 15, 325, true, true, false, "NBT", 100, 1, 0, false, true, false),       // taxi
        new(35, 150, 325, true, true, false, "NBLS", 100, 1, 0, false, true, false),      // take-off roll
        new(120, 250, 6325, false, true, false, "NBLS", 0, 0, 0, false, true, false),     // climb
        new(720, 450, CruiseFt, false, true, false, "NBS", 0, 0, 0, true, true, false),
        new(0, 450, CruiseFt, false, true, false, "NBS", 0, 0, 0, true, false, false),    // cruise, as long as the route needs
        new(720, 280, 4000, false, true, false, "NBS", 0, 0, 0, true, true, false),       // descent
        new(200, 180, 3000, false, true, false, "NBLS", 0, 2, 0, true, true, true),       // approach, 300 fpm on localizer and glideslope
        new(240, 140, 350, false, true, false, "NBLS", 100, 4, 0, true, true, true),      // final
        new(16, 135, 300, false, true, false, "NBLS", 100, 4, 0, false, true, false),     // flare, touchdown at its end
        new(40, 20, 300, true, true, false, "NBLS", 100, 4, 100, false, true, false),     // roll-out
        new(150, 0, 300, true, true, false, "NBT", 100, 0, 0, false, true, false),        // taxi in
        new(60, 0, 300, true, false, true, "N", 100, 0, 0, false, false, false),          // engines off
    });

    public static readonly double Duration = Legs.Sum(l => l.Sec);

    private readonly Stopwatch _clock = new();
    // FLIGHTSCRIPT_SPEED runs the script faster than real time (the tests use it); the stand-ins give it as the simulation rate.
    public double Speed { get; } = double.TryParse(Environment.GetEnvironmentVariable("FLIGHTSCRIPT_SPEED"),
        NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ? x : 1;

    public State Now() { lock (_clock) return At(_clock.Elapsed.TotalSeconds * Speed); }

    // Starts the flight, or starts it over once it has ended (engines off at the gate); a flight under way goes on.
    public void Start() { lock (_clock) if (!_clock.IsRunning || _clock.Elapsed.TotalSeconds * Speed >= Duration) _clock.Restart(); }

    // The flight t seconds after it starts; it stays at the last state after its end.
    public static State At(double t)
    {
        t = Math.Clamp(t, 0, Duration);
        double start = 0, nm = 0, fuel = StartFuelKg, gs0 = 0, alt0 = Legs[0].Alt, lastAirVs = 0, touchdown = 0;
        foreach (var leg in Legs)
        {
            double tau = Math.Min(t - start, leg.Sec), vs = (leg.Alt - alt0) / leg.Sec * 60;
            double gs = gs0 + (leg.Gs - gs0) * tau / leg.Sec;
            nm += (gs0 + gs) / 2 * tau / 3600;
            if (leg.Engines) fuel -= BurnKgPerSec * tau;
            // The touchdown rate is the vertical speed of the last airborne leg, once on the ground again.
            if (leg.Ground && lastAirVs != 0) touchdown = lastAirVs;
            if (t - start <= leg.Sec)
            {
                var (lat, lon, hdg) = Move(nm);
                return new State(lat, lon, hdg, alt0 + vs * tau / 60, gs, vs, fuel, touchdown, leg.Ground, leg.Engines, leg.Brake,
                                 leg.Lights, leg.Gear, leg.Flaps, leg.Spoilers, leg.Ap, leg.Belt, leg.Appr);
            }
            if (!leg.Ground) lastAirVs = vs;
            start += leg.Sec; gs0 = leg.Gs; alt0 = leg.Alt;
        }
        throw new InvalidOperationException();
    }

    // Sets the seconds of the leg given 0 so that the flight covers the route and stops at EDDF.
    private static Leg[] Fit(Leg[] legs)
    {
        double nm = 0, gs0 = 0;
        foreach (var l in legs) { nm += (gs0 + l.Gs) / 2 * l.Sec / 3600; gs0 = l.Gs; }
        int i = Array.FindIndex(legs, l => l.Sec == 0);
        legs[i] = legs[i] with { Sec = (RouteNm - nm) / legs[i].Gs * 3600 };
        return legs;
    }

    // The point nm nautical miles from LDZA along the great circle to EDDF, and the true course there.
    private static (double Lat, double Lon, double Hdg) Move(double nm)
    {
        double d = nm / EarthNm, c = Course, p1 = P1;
        double p2 = Math.Asin(Math.Sin(p1) * Math.Cos(d) + Math.Cos(p1) * Math.Sin(d) * Math.Cos(c));
        double dl = Math.Atan2(Math.Sin(c) * Math.Sin(d) * Math.Cos(p1), Math.Cos(d) - Math.Sin(p1) * Math.Sin(p2));
        double hdg = Math.Atan2(Math.Sin(c) * Math.Cos(p1), Math.Cos(p1) * Math.Cos(d) * Math.Cos(c) - Math.Sin(p1) * Math.Sin(d));
        return (p2 * 180 / Math.PI, DepLon + dl * 180 / Math.PI, (hdg * 180 / Math.PI + 360) % 360);
    }

    private static double Rad(double deg) => deg * Math.PI / 180;
}
