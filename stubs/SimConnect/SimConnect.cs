// Stands in for MSFS's managed SimConnect library (Microsoft.FlightSimulator.SimConnect.dll from
// the MSFS SDK): only the members MsfsSimConnectAdapter calls. It "connects" to the scripted
// flight of stubs/FlightScript.cs and fills the registered struct from the data definition added.
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Stubs;

namespace Microsoft.FlightSimulator.SimConnect;

public enum SIMCONNECT_DATATYPE { FLOAT64 = 4 }
public enum SIMCONNECT_PERIOD { SECOND = 4 }
public enum SIMCONNECT_DATA_REQUEST_FLAG { DEFAULT = 0 }

public class SIMCONNECT_RECV { }
public class SIMCONNECT_RECV_OPEN : SIMCONNECT_RECV { }
public class SIMCONNECT_RECV_SIMOBJECT_DATA : SIMCONNECT_RECV
{
    public object[] dwData = Array.Empty<object>();
}

public class SimConnect : IDisposable
{
    public const uint SIMCONNECT_OBJECT_ID_USER = 0;
    public const uint SIMCONNECT_UNUSED = uint.MaxValue;

    public delegate void RecvOpenEventHandler(SimConnect sender, SIMCONNECT_RECV_OPEN data);
    public delegate void RecvQuitEventHandler(SimConnect sender, SIMCONNECT_RECV data);
    public delegate void RecvSimobjectDataEventHandler(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data);
    public event RecvOpenEventHandler? OnRecvOpen;
    // MSFS sends it when it closes; the stand-in never does.
    public event RecvQuitEventHandler? OnRecvQuit { add { } remove { } }
    public event RecvSimobjectDataEventHandler? OnRecvSimobjectData;

    private readonly EventWaitHandle _signal;
    // One flight for the life of the process: a new connection goes on with it, or starts it over once it has ended.
    private static readonly FlightScript Flight = new();
    // Messages wait here until the client's ReceiveMessage dispatches them on its own thread.
    private readonly ConcurrentQueue<Action> _inbox = new();
    private readonly Dictionary<Enum, List<string>> _defs = new();
    private readonly Dictionary<Enum, Type> _structs = new();
    private readonly List<Timer> _timers = new();

    public SimConnect(string szName, IntPtr hWnd, uint UserEventWin32, WaitHandle hEventHandle, uint ConfigIndex)
    {
        _signal = (EventWaitHandle)hEventHandle;
        Flight.Start();
        Post(() => OnRecvOpen?.Invoke(this, new SIMCONNECT_RECV_OPEN()));
    }

    // Every datum is a FLOAT64, the only type the adapter uses.
    public void AddToDataDefinition(Enum DefineID, string DatumName, string UnitsName, SIMCONNECT_DATATYPE DatumType, float fEpsilon, uint DatumID)
    {
        if (!_defs.TryGetValue(DefineID, out var list)) _defs[DefineID] = list = new();
        list.Add(DatumName);
    }

    public void RegisterDataDefineStruct<T>(Enum dwID) => _structs[dwID] = typeof(T);

    // Only SECOND is known here: the definition's data is sent at once, then once a second.
    public void RequestDataOnSimObject(Enum RequestID, Enum DefineID, uint ObjectID, SIMCONNECT_PERIOD Period,
                                       SIMCONNECT_DATA_REQUEST_FLAG Flags, uint origin, uint interval, uint limit)
    {
        var defs = _defs[DefineID];
        var type = _structs[DefineID];
        _timers.Add(new Timer(_ =>
        {
            var data = Fill(defs, type, Flight.Now());
            Post(() => OnRecvSimobjectData?.Invoke(this, new SIMCONNECT_RECV_SIMOBJECT_DATA { dwData = new[] { data } }));
        }, null, 0, 1000));
    }

    public void ReceiveMessage()
    {
        while (_inbox.TryDequeue(out var message)) message();
    }

    public void Dispose()
    {
        foreach (var t in _timers) t.Dispose();
    }

    private void Post(Action message)
    {
        _inbox.Enqueue(message);
        _signal.Set();
    }

    // Lays the datums out one after another, as SimConnect does, and reads the struct from them.
    private static object Fill(List<string> defs, Type type, FlightScript.State s)
    {
        var buf = new byte[defs.Count * sizeof(double)];
        for (int i = 0; i < defs.Count; i++) BitConverter.TryWriteBytes(buf.AsSpan(i * sizeof(double)), Value(defs[i], s));
        var h = GCHandle.Alloc(buf, GCHandleType.Pinned);
        try { return Marshal.PtrToStructure(h.AddrOfPinnedObject(), type)!; }
        finally { h.Free(); }
    }

    // Simulation variables in the units the adapter asks for; any other variable (such as L: vars) reads 0.
    private static double Value(string name, FlightScript.State s) => name switch
    {
        "PLANE LATITUDE" => s.Lat,
        "PLANE LONGITUDE" => s.Lon,
        "PLANE ALTITUDE" => s.AltFt,
        "PRESSURE ALTITUDE" => s.AltFt + (1013.25 - FlightScript.QnhHpa) * 27.3,
        "PLANE HEADING DEGREES TRUE" => s.HdgDeg,
        "PLANE HEADING DEGREES MAGNETIC" => s.HdgDeg - FlightScript.MagVarDeg,
        "GROUND VELOCITY" => s.GsKt,
        "AIRSPEED INDICATED" => s.IasKt,
        "VERTICAL SPEED" => s.VsFpm,
        "FUEL TOTAL QUANTITY WEIGHT" => s.FuelKg,
        "TOTAL WEIGHT" => s.TotalWeightKg,
        "SIMULATION RATE" => Flight.Speed,
        "G FORCE" => 1,
        "AIRSPEED MACH" => s.Mach,
        "PLANE TOUCHDOWN NORMAL VELOCITY" => -s.TouchdownFpm,
        "VELOCITY BODY Z" => s.GsKt * 1.68781,
        "KOHLSMAN SETTING MB" => FlightScript.QnhHpa,
        "COM ACTIVE FREQUENCY:1" => FlightScript.Com1Mhz,
        "COM STANDBY FREQUENCY:1" => FlightScript.Com1StandbyMhz,
        "AMBIENT TEMPERATURE" => s.OatC,
        "SPOILERS HANDLE POSITION" => s.SpoilersPct,
        "GEAR HANDLE POSITION" => s.GearPct,
        "TRANSPONDER CODE:1" => FlightScript.Squawk,
        "FLAPS HANDLE INDEX" => s.Flaps,
        "FLAPS NUM HANDLE POSITIONS" => FlightScript.FlapDetents,
        "SIM ON GROUND" => s.OnGround ? 1 : 0,
        "GENERAL ENG COMBUSTION:1" or "GENERAL ENG COMBUSTION:2" => s.Engines ? 1 : 0,
        "BRAKE PARKING POSITION" => s.Brake ? 1 : 0,
        "LIGHT LANDING" => s.Light('L') ? 1 : 0,
        "LIGHT TAXI" => s.Light('T') ? 1 : 0,
        "LIGHT STROBE" => s.Light('S') ? 1 : 0,
        "LIGHT BEACON" => s.Light('B') ? 1 : 0,
        "LIGHT NAV" => s.Light('N') ? 1 : 0,
        "CABIN SEATBELTS ALERT SWITCH" => s.Belt ? 1 : 0,
        "AUTOPILOT MASTER" => s.Autopilot ? 1 : 0,
        "AUTOPILOT APPROACH HOLD" or "AUTOPILOT NAV1 LOCK" or "AUTOPILOT GLIDESLOPE HOLD" => s.Appr ? 1 : 0,
        _ => 0,
    };
}
