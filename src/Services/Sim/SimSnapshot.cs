/*
 * Carries one sample from an adapter to its subscribers; the properties are init-only, so a
 * snapshot stays as the adapter built it.
 */
namespace DradeTo.App.Services.Sim;

/// <summary>
/// One sample of the user aircraft, in the units the names say. What a simulator doesn't give is
/// marked: -1 (MagHeadingDeg, GearPct, SpoilersPct, WindDirDeg, WindKt, the Gsx values), -99999
/// (TouchdownFpm), -999 (OatC); SwitchesAvail is false when switch states weren't read.
/// </summary>
public class SimSnapshot
{
    public double Latitude { get; init; }
    public double Longitude { get; init; }
    /// <summary>
    /// Feet; X-Plane's elevation in metres is converted before it lands here.
    /// </summary>
    public double AltitudeMsl { get; init; }
    public double AltitudePressureFt { get; init; }
    public double HeadingDeg { get; init; }
    public double MagHeadingDeg { get; init; }
    public double GroundSpeedKt { get; init; }
    public double IasKt { get; init; }
    public double VerticalSpeedFpm { get; init; }
    public double FuelKg { get; init; }
    public double TotalWeightKg { get; init; }
    /// <summary>
    /// The simulation speed multiplier, 1 at real time.
    /// </summary>
    public double SimRate { get; init; }
    public double GForce { get; init; }
    public double MachX { get; init; }
    /// <summary>
    /// MSFS passes its touchdown normal velocity through unchanged.
    /// </summary>
    public double TouchdownFpm { get; init; }
    /// <summary>
    /// Speed along the aircraft's nose axis; X-Plane derives it from world velocity and heading.
    /// </summary>
    public double BodyVelZFps { get; init; }
    public double QnhHpa { get; init; }
    /// <summary>
    /// Taken from MSFS as read; X-Plane's value is divided by 1000.
    /// </summary>
    public double Com1Mhz { get; init; }
    public double Com1StandbyMhz { get; init; }
    public double WindDirDeg { get; init; }
    public double WindKt { get; init; }
    public double OatC { get; init; }
    public double SpoilersPct { get; init; }
    public double GearPct { get; init; }
    public int Squawk { get; init; }
    /// <summary>
    /// 0 is the retracted position; FlapsCount includes that position, so the index runs from 0 to
    /// FlapsCount - 1.
    /// </summary>
    public int FlapsIndex { get; init; }
    public int FlapsCount { get; init; }
    public int GsxBoardState { get; init; }
    public int GsxDeboardState { get; init; }
    public int GsxPaxTotal { get; init; }
    public int GsxPaxBoarded { get; init; }
    public int GsxPaxDeboarded { get; init; }
    public int GsxBoardCargoPct { get; init; }
    public int GsxDeboardCargoPct { get; init; }
    public bool OnGround { get; init; }
    public bool EnginesRunning { get; init; }
    /// <summary>
    /// The MSFS and X-Plane adapters both set it true.
    /// </summary>
    public bool SwitchesAvail { get; init; }
    public bool ParkingBrake { get; init; }
    public bool LandingLight { get; init; }
    public bool TaxiLight { get; init; }
    public bool StrobeLight { get; init; }
    public bool BeaconLight { get; init; }
    public bool NavLight { get; init; }
    public bool SeatbeltSign { get; init; }
    public bool Autopilot { get; init; }
    public bool ApprHold { get; init; }
    public bool Nav1Lock { get; init; }
    public bool GsHold { get; init; }
}
