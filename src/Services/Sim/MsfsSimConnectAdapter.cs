/*
 * Streams the user aircraft's state from MSFS to OnSample as SimSnapshot objects, about once a
 * second. Connect starts a background thread that opens SimConnect, registers every entry of Vars
 * in one data definition mapped onto Data, and asks for that block on the user aircraft each
 * second. The thread then waits on _signal and pumps messages, so all three events are raised on
 * that thread. Disconnect only sets _stop; the thread notices it, and its using block closes
 * SimConnect.
 */
using System.Runtime.InteropServices;
using Microsoft.FlightSimulator.SimConnect;

namespace DradeTo.App.Services.Sim;

/// <summary>
/// MSFS through the managed SimConnect API: one data definition of the simulation variables below,
/// requested on the user aircraft once a second. SimConnect signals a wait handle, so a background
/// thread receives the messages and no window is needed.
/// </summary>
public class MsfsSimConnectAdapter : ISimAdapter
{
    public event Action<SimSnapshot>? OnSample;
    public event Action<string>? OnStatus;
    public event Action<string>? OnError;

    /// <summary>
    /// Ids SimConnect uses to tell this adapter's data definition and request apart; there is one
    /// of each.
    /// </summary>
    private enum Def { Flight }
    private enum Req { Flight }

    // Same order as the fields of Data; every datum is a FLOAT64.
    private static readonly (string Name, string Unit)[] Vars =
    {
        ("PLANE LATITUDE", "degrees"), ("PLANE LONGITUDE", "degrees"), ("PLANE ALTITUDE", "feet"), ("PRESSURE ALTITUDE", "feet"),
        ("PLANE HEADING DEGREES TRUE", "degrees"), ("PLANE HEADING DEGREES MAGNETIC", "degrees"), ("GROUND VELOCITY", "knots"),
        ("AIRSPEED INDICATED", "knots"), ("VERTICAL SPEED", "feet per minute"), ("FUEL TOTAL QUANTITY WEIGHT", "kilograms"),
        ("TOTAL WEIGHT", "kilograms"), ("SIMULATION RATE", "number"), ("G FORCE", "gforce"), ("AIRSPEED MACH", "mach"),
        ("PLANE TOUCHDOWN NORMAL VELOCITY", "feet per minute"), ("VELOCITY BODY Z", "feet per second"), ("KOHLSMAN SETTING MB", "millibars"),
        ("COM ACTIVE FREQUENCY:1", "MHz"), ("COM STANDBY FREQUENCY:1", "MHz"), ("AMBIENT WIND DIRECTION", "degrees"),
        ("AMBIENT WIND VELOCITY", "knots"), ("AMBIENT TEMPERATURE", "celsius"), ("SPOILERS HANDLE POSITION", "percent"),
        ("GEAR HANDLE POSITION", "percent"), ("TRANSPONDER CODE:1", "number"), ("FLAPS HANDLE INDEX", "number"),
        ("FLAPS NUM HANDLE POSITIONS", "number"), ("SIM ON GROUND", "bool"), ("GENERAL ENG COMBUSTION:1", "bool"),
        ("GENERAL ENG COMBUSTION:2", "bool"), ("BRAKE PARKING POSITION", "bool"), ("LIGHT LANDING", "bool"), ("LIGHT TAXI", "bool"),
        ("LIGHT STROBE", "bool"), ("LIGHT BEACON", "bool"), ("LIGHT NAV", "bool"), ("CABIN SEATBELTS ALERT SWITCH", "bool"),
        ("AUTOPILOT MASTER", "bool"), ("AUTOPILOT APPROACH HOLD", "bool"), ("AUTOPILOT NAV1 LOCK", "bool"),
        ("AUTOPILOT GLIDESLOPE HOLD", "bool"),
        // GSX's own variables; they read 0 when GSX isn't installed.
        ("L:FSDT_GSX_BOARDING_STATE", "number"), ("L:FSDT_GSX_DEBOARDING_STATE", "number"), ("L:FSDT_GSX_NUMPASSENGERS", "number"),
        ("L:FSDT_GSX_NUMPASSENGERS_BOARDING_TOTAL", "number"), ("L:FSDT_GSX_NUMPASSENGERS_DEBOARDING_TOTAL", "number"),
        ("L:FSDT_GSX_BOARDING_CARGO_PERCENT", "number"), ("L:FSDT_GSX_DEBOARDING_CARGO_PERCENT", "number"),
    };

    /// <summary>
    /// Sequential layout of doubles only: SimConnect fills the block in Vars order, so a variable
    /// added to Vars needs a field at the same position here, or every later field reads the wrong
    /// value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Data
    {
        public double Lat, Lon, Alt, PressAlt, Hdg, MagHdg, Gs, Ias, Vs, Fuel, Weight, SimRate, G, Mach, Touchdown, BodyVelZ, Qnh,
            Com1, Com1Stby, WindDir, WindKt, Oat, Spoilers, Gear, Squawk, FlapsIndex, FlapsCount, OnGround, Eng1, Eng2, Brake,
            Landing, Taxi, Strobe, Beacon, Nav, Belt, Ap, ApprHold, Nav1Lock, GsHold,
            GsxBoard, GsxDeboard, GsxPax, GsxPaxBoarded, GsxPaxDeboarded, GsxBoardCargo, GsxDeboardCargo;
    }

    /// <summary>
    /// Auto-reset, so each successful wait consumes the signal that SimConnect set for waiting
    /// messages.
    /// </summary>
    private readonly EventWaitHandle _signal = new(false, EventResetMode.AutoReset);
    /// <summary>
    /// Written by Disconnect or OnRecvQuit and polled by the receiving thread, hence volatile.
    /// </summary>
    private volatile bool _stop;

    public void Connect()
    {
        _stop = false;
        new Thread(Run) { IsBackground = true, Name = "SimConnect" }.Start();
    }

    // The receiving thread sees the flag within half a second and closes SimConnect itself.
    public void Disconnect() => _stop = true;

    private void Run()
    {
        try
        {
            using var sc = new SimConnect("OpsLink", IntPtr.Zero, 0, _signal, 0);
            foreach (var (name, unit) in Vars)
                sc.AddToDataDefinition(Def.Flight, name, unit, SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            // Lets the managed API hand back each data block as a Data value, which the cast in
            // the handler below relies on.
            sc.RegisterDataDefineStruct<Data>(Def.Flight);
            sc.OnRecvOpen += (_, _) => OnStatus?.Invoke("SimConnect open");
            // MSFS closing sets _stop, so the loop exits and the using block disposes the
            // connection.
            sc.OnRecvQuit += (_, _) => { _stop = true; OnError?.Invoke("MSFS closed"); };
            // dwData holds one object per received block; it is unboxed to Data and converted
            // before the event is raised on this thread.
            sc.OnRecvSimobjectData += (_, d) => OnSample?.Invoke(ToSnapshot((Data)d.dwData[0]));
            // With SIMCONNECT_PERIOD.SECOND the simulator keeps sending the block once a second
            // without further requests.
            sc.RequestDataOnSimObject(Req.Flight, Def.Flight, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.SECOND,
                                      SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
            // Waiting at most 500 ms lets a Disconnect take effect even while no messages arrive;
            // ReceiveMessage dispatches the handlers registered above.
            while (!_stop)
                if (_signal.WaitOne(500) && !_stop) sc.ReceiveMessage();
        }
        // SimConnect throws when MSFS isn't running (COMException) or its library can't load.
        catch (Exception ex) { if (!_stop) OnError?.Invoke(ex.Message); }
    }

    /// <summary>
    /// Copies each Data field into the snapshot; doubles become ints by truncation, and bool
    /// variables count as true when nonzero. EnginesRunning is true if either of the first two
    /// engines runs, and SwitchesAvail is set because every switch variable is read.
    /// </summary>
    private static SimSnapshot ToSnapshot(Data d) => new()
    {
        Latitude = d.Lat, Longitude = d.Lon, AltitudeMsl = d.Alt, AltitudePressureFt = d.PressAlt, HeadingDeg = d.Hdg,
        MagHeadingDeg = d.MagHdg, GroundSpeedKt = d.Gs, IasKt = d.Ias, VerticalSpeedFpm = d.Vs, FuelKg = d.Fuel,
        TotalWeightKg = d.Weight, SimRate = d.SimRate, GForce = d.G, MachX = d.Mach, TouchdownFpm = d.Touchdown,
        BodyVelZFps = d.BodyVelZ, QnhHpa = d.Qnh, Com1Mhz = d.Com1, Com1StandbyMhz = d.Com1Stby, WindDirDeg = d.WindDir,
        WindKt = d.WindKt, OatC = d.Oat, SpoilersPct = d.Spoilers, GearPct = d.Gear, Squawk = (int)d.Squawk,
        // FLAPS NUM HANDLE POSITIONS leaves out the retracted position.
        FlapsIndex = (int)d.FlapsIndex, FlapsCount = (int)d.FlapsCount + 1,
        GsxBoardState = (int)d.GsxBoard, GsxDeboardState = (int)d.GsxDeboard, GsxPaxTotal = (int)d.GsxPax,
        GsxPaxBoarded = (int)d.GsxPaxBoarded, GsxPaxDeboarded = (int)d.GsxPaxDeboarded,
        GsxBoardCargoPct = (int)d.GsxBoardCargo, GsxDeboardCargoPct = (int)d.GsxDeboardCargo,
        OnGround = d.OnGround != 0, EnginesRunning = d.Eng1 != 0 || d.Eng2 != 0, SwitchesAvail = true,
        ParkingBrake = d.Brake != 0, LandingLight = d.Landing != 0, TaxiLight = d.Taxi != 0, StrobeLight = d.Strobe != 0,
        BeaconLight = d.Beacon != 0, NavLight = d.Nav != 0, SeatbeltSign = d.Belt != 0, Autopilot = d.Ap != 0,
        ApprHold = d.ApprHold != 0, Nav1Lock = d.Nav1Lock != 0, GsHold = d.GsHold != 0,
    };
}
