/*
 * Reads X-Plane's state over UDP and turns it into SimSnapshot objects once a second. Connect
 * opens a socket on a free local port and starts a thread that subscribes every dataref in Refs,
 * then stores each received (index, value) pair in one float array that keeps the latest value of
 * each dataref. Once data has arrived, the thread builds snapshots from that array on a one-second
 * beat; after four seconds without data it disconnects and raises OnError. Disconnect cancels the
 * subscriptions and closes the socket, which ends the thread.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DradeTo.App.Services.Sim;

/// <summary>
/// X-Plane through its UDP interface: an RREF subscription for each dataref below, answered to the
/// socket that asked. A background thread keeps the latest values and sends a snapshot once a second.
/// </summary>
public class XPlaneUdpAdapter : ISimAdapter
{
    public event Action<SimSnapshot>? OnSample;
    public event Action<string>? OnStatus;
    public event Action<string>? OnError;

    private const int Freq = 5; // answers per second asked of X-Plane
    private static readonly TimeSpan NoDataTimeout = TimeSpan.FromSeconds(4);

    // The RREF index of a dataref is its position in Refs.
    private enum R
    {
        /// <summary>
        /// The order must match Refs exactly: each enum value is both the RREF index sent by
        /// Subscribe and the array slot ToSnapshot reads.
        /// </summary>
        Lat, Lon, Elev, PressAlt, Psi, MagPsi, Gs, Ias, Vs, Fuel, Weight, SimSpeed, G, Mach, Vx, Vz, Baro, Com1, Com1Stby,
        WindDir, WindKt, Oat, Speedbrake, Gear, Squawk, Flaps, FlapDetents, OnGround, Eng1, Eng2, Brake, Landing, Taxi, Strobe,
        Beacon, Nav, Belt, Ap, Appr, Nav1, GsStatus,
    }

    private static readonly string[] Refs =
    {
        "sim/flightmodel/position/latitude", "sim/flightmodel/position/longitude", "sim/flightmodel/position/elevation",
        "sim/flightmodel2/position/pressure_altitude", "sim/flightmodel/position/psi", "sim/flightmodel/position/mag_psi",
        "sim/flightmodel/position/groundspeed", "sim/flightmodel/position/indicated_airspeed", "sim/flightmodel/position/vh_ind_fpm",
        "sim/flightmodel/weight/m_fuel_total", "sim/flightmodel/weight/m_total", "sim/time/sim_speed", "sim/flightmodel/forces/g_nrml",
        "sim/flightmodel/misc/machno", "sim/flightmodel/position/local_vx", "sim/flightmodel/position/local_vz",
        "sim/cockpit2/gauges/actuators/barometer_setting_in_hg_pilot", "sim/cockpit2/radios/actuators/com1_frequency_hz_833",
        "sim/cockpit2/radios/actuators/com1_standby_frequency_hz_833", "sim/weather/wind_direction_degt", "sim/weather/wind_speed_kt",
        "sim/weather/temperature_ambient_c", "sim/cockpit2/controls/speedbrake_ratio", "sim/flightmodel2/gear/deploy_ratio[0]",
        "sim/cockpit2/radios/actuators/transponder_code", "sim/cockpit2/controls/flap_ratio", "sim/aircraft/controls/acf_flap_detents",
        "sim/flightmodel/failures/onground_any", "sim/flightmodel/engine/ENGN_running[0]", "sim/flightmodel/engine/ENGN_running[1]",
        "sim/cockpit2/controls/parking_brake_ratio", "sim/cockpit2/switches/landing_lights_on", "sim/cockpit2/switches/taxi_light_on",
        "sim/cockpit2/switches/strobe_lights_on", "sim/cockpit2/switches/beacon_on", "sim/cockpit2/switches/navigation_lights_on",
        "sim/cockpit/switches/fasten_seat_belts", "sim/cockpit2/autopilot/servos_on", "sim/cockpit2/autopilot/approach_status",
        "sim/cockpit2/autopilot/nav_status", "sim/cockpit2/autopilot/glideslope_status",
    };

    private readonly string _host;
    private readonly int _port;
    private UdpClient? _udp;
    private volatile bool _stop;

    public XPlaneUdpAdapter(string host = "127.0.0.1", int port = 49000)
    {
        _host = host; _port = port;
    }

    public void Connect()
    {
        _stop = false;
        // Port 0 takes a free local port, and X-Plane sends its answers back to it.
        var udp = _udp = new UdpClient(0);
        // Receive returns every 250 ms even without data, so the loop can check _stop, the timeout
        // and the sample beat.
        udp.Client.ReceiveTimeout = 250;
        new Thread(() => Run(udp)) { IsBackground = true, Name = "X-Plane UDP" }.Start();
    }

    // Frequency 0 ends a subscription; closing the socket ends the thread.
    public void Disconnect()
    {
        _stop = true;
        // Exchange hands the socket to exactly one caller when both the owner and the receiving
        // thread call Disconnect; any later call finds null and returns.
        var udp = Interlocked.Exchange(ref _udp, null);
        if (udp is null) return;
        try { Subscribe(udp, 0); } catch (SocketException) { }
        udp.Dispose();
    }

    private void Run(UdpClient udp)
    {
        // Each slot keeps the last value received for its dataref, so a packet that carries only
        // some indexes leaves the other slots as they were.
        var vals = new float[Refs.Length];
        bool got = false;
        // The timeout counts from the start, then from the last data.
        DateTime last = DateTime.UtcNow, next = last;
        try
        {
            Subscribe(udp, Freq);
            while (!_stop)
            {
                try
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    // Packets that aren't RREF answers are ignored and don't reset the timeout.
                    if (Read(udp.Receive(ref from), vals))
                    {
                        last = DateTime.UtcNow;
                        if (!got) { got = true; next = last; OnStatus?.Invoke("X-Plane data received"); }
                    }
                }
                // Receive timeouts, and on Windows the "port unreachable" while nothing listens.
                catch (SocketException) { }
                var now = DateTime.UtcNow;
                // Disconnect runs on this thread before OnError, so the subscriptions are already
                // cancelled and the socket closed by the time handlers see the error.
                if (now - last > NoDataTimeout) { Disconnect(); OnError?.Invoke(got ? "X-Plane stopped sending data" : "No data from X-Plane"); return; }
                if (got && now >= next && !_stop)
                {
                    // Keeps a steady one-second beat but drops missed beats: with next at 10.0 s
                    // and now at 10.2 s, the next sample is due at 11.0 s; if that sample only
                    // went out at 12.5 s, 12.0 s is already past, so the next one is due at 13.5
                    // s.
                    next = next.AddSeconds(1) > now ? next.AddSeconds(1) : now.AddSeconds(1);
                    OnSample?.Invoke(ToSnapshot(vals));
                }
            }
        }
        catch (ObjectDisposedException) { } // Disconnect closed the socket
        catch (SocketException ex) { if (!_stop) { Disconnect(); OnError?.Invoke(ex.Message); } }
    }

    // "RREF\0", frequency, index, then the dataref's path in 400 bytes.
    private void Subscribe(UdpClient udp, int freq)
    {
        for (int i = 0; i < Refs.Length; i++)
        {
            // The fifth byte and everything after the path stay zero from the new array; 5 + 4 + 4
            // + 400 gives the 413.
            var p = new byte[413];
            Encoding.ASCII.GetBytes("RREF").CopyTo(p, 0);
            BitConverter.TryWriteBytes(p.AsSpan(5), freq);
            BitConverter.TryWriteBytes(p.AsSpan(9), i);
            Encoding.ASCII.GetBytes(Refs[i]).CopyTo(p, 13);
            udp.Send(p, p.Length, _host, _port);
        }
    }

    // "RREF" and one byte, then (index, value) pairs.
    private static bool Read(byte[] b, float[] vals)
    {
        if (b.Length < 5 || Encoding.ASCII.GetString(b, 0, 4) != "RREF") return false;
        // Each pair takes 8 bytes, a 4-byte int index and a 4-byte float; a trailing partial pair
        // is dropped and indexes outside the array are skipped.
        for (int o = 5; o + 8 <= b.Length; o += 8)
        {
            int i = BitConverter.ToInt32(b, o);
            if (i >= 0 && i < vals.Length) vals[i] = BitConverter.ToSingle(b, o + 4);
        }
        return true;
    }

    private static SimSnapshot ToSnapshot(float[] v)
    {
        double V(R r) => v[(int)r];
        double psi = V(R.Psi) * Math.PI / 180;
        int detents = (int)V(R.FlapDetents);
        // Units are converted for the snapshot: metres ÷ 0.3048 to feet, m/s ÷ 0.514444 to knots,
        // inHg × 33.8639 to hPa (29.92 gives about 1013.2), and COM ÷ 1000 to MHz (118000 gives
        // 118.0). The flap ratio times the detent count gives the index: 0.5 with 4 detents is
        // index 2 of 5 positions. Flying east at 100 m/s with a heading of 90°, BodyVelZFps is 100
        // × sin 90° ÷ 0.3048, about 328.
        return new SimSnapshot
        {
            Latitude = V(R.Lat), Longitude = V(R.Lon), AltitudeMsl = V(R.Elev) / 0.3048, AltitudePressureFt = V(R.PressAlt),
            HeadingDeg = V(R.Psi), MagHeadingDeg = V(R.MagPsi), GroundSpeedKt = V(R.Gs) / 0.514444, IasKt = V(R.Ias),
            VerticalSpeedFpm = V(R.Vs), FuelKg = V(R.Fuel), TotalWeightKg = V(R.Weight), SimRate = V(R.SimSpeed),
            GForce = V(R.G), MachX = V(R.Mach),
            // X-Plane gives no touchdown rate: OpsLink takes it from the last vertical speeds.
            TouchdownFpm = -99999,
            // World x points east and z south; the body's Z axis points along the heading.
            BodyVelZFps = (V(R.Vx) * Math.Sin(psi) - V(R.Vz) * Math.Cos(psi)) / 0.3048,
            QnhHpa = V(R.Baro) * 33.8639, Com1Mhz = V(R.Com1) / 1000, Com1StandbyMhz = V(R.Com1Stby) / 1000,
            WindDirDeg = V(R.WindDir), WindKt = V(R.WindKt), OatC = V(R.Oat),
            // The speed brake ratio is -0.5 when armed.
            SpoilersPct = Math.Max(0, V(R.Speedbrake)) * 100, GearPct = V(R.Gear) * 100, Squawk = (int)V(R.Squawk),
            FlapsIndex = (int)Math.Round(V(R.Flaps) * detents), FlapsCount = detents + 1,
            // No GSX in X-Plane.
            GsxBoardState = -1, GsxDeboardState = -1, GsxPaxTotal = -1, GsxPaxBoarded = -1, GsxPaxDeboarded = -1,
            GsxBoardCargoPct = -1, GsxDeboardCargoPct = -1,
            OnGround = V(R.OnGround) != 0, EnginesRunning = V(R.Eng1) != 0 || V(R.Eng2) != 0, SwitchesAvail = true,
            ParkingBrake = V(R.Brake) > 0.5, LandingLight = V(R.Landing) != 0, TaxiLight = V(R.Taxi) != 0,
            StrobeLight = V(R.Strobe) != 0, BeaconLight = V(R.Beacon) != 0, NavLight = V(R.Nav) != 0,
            SeatbeltSign = V(R.Belt) != 0, Autopilot = V(R.Ap) != 0,
            // Autopilot mode status: 1 armed, 2 captured.
            ApprHold = V(R.Appr) > 0, Nav1Lock = V(R.Nav1) == 2, GsHold = V(R.GsStatus) == 2,
        };
    }
}
