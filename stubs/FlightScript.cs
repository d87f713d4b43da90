// Stands in for a pilot flying in the simulator: the one scripted flight that the X-Plane and
// SimConnect stand-ins both deliver. Positions advance with the ground speed along a fixed course.
using System.Diagnostics;
using System.Globalization;

namespace Stubs;

internal sealed class FlightScript
{
    public const double HeadingDeg = 135, MagVarDeg = 5, QnhHpa = 1016, Com1Mhz = 121.8, Com1StandbyMhz = 118.1;
    public const int Squawk = 4721, FlapDetents = 4;
    private const double StartLat = 41.2750, StartLon = 28.7520, StartFuelKg = 6000, BurnKgPerSec = 0.8, EmptyKg = 42000;

    public sealed record State(double Lat, double Lon, double AltFt, double GsKt, double VsFpm, double FuelKg, double TouchdownFpm,
                               bool OnGround, bool Engines, bool Brake, string Lights, double GearPct, int Flaps, double SpoilersPct,
                               bool Autopilot, bool Belt)
    {
        // No wind: true airspeed is the ground speed; IAS about 2% lower per 1000 ft.
        public double IasKt => GsKt / (1 + 0.02 * AltFt / 1000);
        public double OatC => 15 - 1.98 * Math.Min(AltFt, 36089) / 1000;
        public double Mach => GsKt / (661.47 * Math.Sqrt((OatC + 273.15) / 288.15));
        public double TotalWeightKg => EmptyKg + FuelKg;
        public bool Light(char c) => Lights.Contains(c);
    }

    // One leg of the flight: ground speed and altitude change linearly to the leg's values over its
    // seconds. Lights: N nav, B beacon, T taxi, L landing, S strobe.
    private sealed record Leg(double Sec, double Gs, double Alt, bool Ground, bool Engines, bool Brake, string Lights,
                              double Gear, int Flaps, double Spoilers, bool Ap, bool Belt);

    private static readonly Leg[] Legs =
    {
        new(30, 0, 325, true, false, true, "N", 100, 0, 0, false, false),          // parked
        new(30, 0, 325, true, true, true, "NB", 100, 0, 0, false, true),           // engines on
        new(150, 15, 325, true, true, false, "NBT", 100, 1, 0, false, true),       // taxi
        new(35, 150, 325, true, true, false, "NBLS", 100, 1, 0, false, true),      // take-off roll
        new(120, 250, 6325, false, true, false, "NBLS", 0, 0, 0, false, true),     // climb
        new(600, 450, 30000, false, true, false, "NBS", 0, 0, 0, true, true),
        new(600, 450, 30000, false, true, false, "NBS", 0, 0, 0, true, false),     // cruise
        new(720, 280, 4000, false, true, false, "NBS", 0, 0, 0, true, true),       // descent
        new(300, 140, 350, false, true, false, "NBLS", 100, 4, 0, true, true),     // approach
        new(16, 135, 300, false, true, false, "NBLS", 100, 4, 0, false, true),     // flare, touchdown at its end
        new(40, 20, 300, true, true, false, "NBLS", 100, 4, 100, false, true),     // roll-out
        new(150, 0, 300, true, true, false, "NBT", 100, 0, 0, false, true),        // taxi in
        new(60, 0, 300, true, false, true, "N", 100, 0, 0, false, false),          // engines off
    };

    public static readonly double Duration = Legs.Sum(l => l.Sec);

    private readonly Stopwatch _clock = Stopwatch.StartNew();
    // FLIGHTSCRIPT_SPEED runs the script faster than real time (the tests use it).
    private readonly double _speed = double.TryParse(Environment.GetEnvironmentVariable("FLIGHTSCRIPT_SPEED"),
        NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ? x : 1;

    public State Now() => At(_clock.Elapsed.TotalSeconds * _speed);
    public void Restart() => _clock.Restart();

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
                var (lat, lon) = Move(nm);
                return new State(lat, lon, alt0 + vs * tau / 60, gs, vs, fuel, touchdown, leg.Ground, leg.Engines, leg.Brake,
                                 leg.Lights, leg.Gear, leg.Flaps, leg.Spoilers, leg.Ap, leg.Belt);
            }
            if (!leg.Ground) lastAirVs = vs;
            start += leg.Sec; gs0 = leg.Gs; alt0 = leg.Alt;
        }
        throw new InvalidOperationException();
    }

    // The point nm nautical miles from the start along the great circle with the start's course.
    private static (double Lat, double Lon) Move(double nm)
    {
        double d = nm / 3440.065, c = HeadingDeg * Math.PI / 180, p1 = StartLat * Math.PI / 180;
        double p2 = Math.Asin(Math.Sin(p1) * Math.Cos(d) + Math.Cos(p1) * Math.Sin(d) * Math.Cos(c));
        double dl = Math.Atan2(Math.Sin(c) * Math.Sin(d) * Math.Cos(p1), Math.Cos(d) - Math.Sin(p1) * Math.Sin(p2));
        return (p2 * 180 / Math.PI, StartLon + dl * 180 / Math.PI);
    }
}
