// Stands in for X-Plane's UDP interface: answers RREF subscriptions with the values of the scripted
// flight (stubs/FlightScript.cs) for the datarefs asked; datarefs it doesn't know read 0.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Stubs;

internal sealed class XPlaneServer : IDisposable
{
    private sealed class Sub(string path, int freq)
    {
        public string Path = path;
        public int Freq = freq;
        public DateTime Next = DateTime.UtcNow;
    }

    private readonly UdpClient _udp;
    private readonly FlightScript _script = new();
    // Subscriptions by the client's address, then by the index the client gave.
    private readonly Dictionary<IPEndPoint, Dictionary<int, Sub>> _subs = new();
    private readonly Timer _timer;
    private volatile bool _disposed;

    public XPlaneServer(int port)
    {
        _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        new Thread(Listen) { IsBackground = true }.Start();
        _timer = new Timer(_ => Answer(), null, 50, 50);
    }

    public void Dispose()
    {
        _disposed = true;
        _timer.Dispose();
        // Under the lock, so that no answer is being sent while the socket closes.
        lock (_subs) _udp.Dispose();
    }

    // "RREF\0", frequency, index, then the dataref's path in 400 bytes; frequency 0 unsubscribes.
    private void Listen()
    {
        var from = new IPEndPoint(IPAddress.Any, 0);
        try
        {
            while (true)
            {
                var b = _udp.Receive(ref from);
                if (b.Length < 413 || Encoding.ASCII.GetString(b, 0, 5) != "RREF\0") continue;
                int freq = BitConverter.ToInt32(b, 5), index = BitConverter.ToInt32(b, 9);
                string path = Encoding.ASCII.GetString(b, 13, 400).TrimEnd('\0');
                lock (_subs)
                {
                    if (freq > 0)
                    {
                        // A new client starts the flight, or starts it over once it has ended; a flight under way goes on.
                        if (!_subs.ContainsKey(from)) _script.Start();
                        if (!_subs.TryGetValue(from, out var mine)) _subs[from] = mine = new();
                        mine[index] = new Sub(path, freq);
                    }
                    else if (_subs.TryGetValue(from, out var theirs) && theirs.Remove(index) && theirs.Count == 0) _subs.Remove(from);
                }
            }
        }
        // Receive can throw more than ObjectDisposedException while Dispose closes the socket.
        catch (Exception) when (_disposed) { }
        catch (SocketException) { }
    }

    // Sends each client the values that are due in one packet: "RREF," and (index, value) pairs.
    private void Answer()
    {
        lock (_subs)
        {
            if (_disposed) return;
            var s = _script.Now();
            var now = DateTime.UtcNow;
            foreach (var (client, mine) in _subs)
            {
                var packet = new List<byte>(Encoding.ASCII.GetBytes("RREF,"));
                foreach (var (index, sub) in mine.Where(m => m.Value.Next <= now))
                {
                    // On a grid of the period, so values asked at one frequency go out together.
                    long period = TimeSpan.TicksPerSecond / sub.Freq;
                    sub.Next = new DateTime((now.Ticks / period + 1) * period, DateTimeKind.Utc);
                    packet.AddRange(BitConverter.GetBytes(index));
                    packet.AddRange(BitConverter.GetBytes(Value(sub.Path, s)));
                }
                if (packet.Count > 5) _udp.Send(packet.ToArray(), packet.Count, client);
            }
        }
    }

    private float Value(string path, FlightScript.State s)
    {
        double gsMs = s.GsKt * 0.514444, hdg = s.HdgDeg * Math.PI / 180;
        return (float)(path switch
        {
            "sim/flightmodel/position/latitude" => s.Lat,
            "sim/flightmodel/position/longitude" => s.Lon,
            "sim/flightmodel/position/elevation" => s.AltFt * 0.3048,
            "sim/flightmodel2/position/pressure_altitude" => s.AltFt + (1013.25 - FlightScript.QnhHpa) * 27.3,
            "sim/flightmodel/position/psi" => s.HdgDeg,
            "sim/flightmodel/position/mag_psi" => s.HdgDeg - FlightScript.MagVarDeg,
            "sim/flightmodel/position/groundspeed" => gsMs,
            "sim/flightmodel/position/indicated_airspeed" => s.IasKt,
            "sim/flightmodel/position/vh_ind_fpm" => s.VsFpm,
            "sim/flightmodel/weight/m_fuel_total" => s.FuelKg,
            "sim/flightmodel/weight/m_total" => s.TotalWeightKg,
            "sim/time/sim_speed" => _script.Speed,
            "sim/flightmodel/forces/g_nrml" => 1,
            "sim/flightmodel/misc/machno" => s.Mach,
            // OpenGL world axes: x east, z south.
            "sim/flightmodel/position/local_vx" => gsMs * Math.Sin(hdg),
            "sim/flightmodel/position/local_vz" => -gsMs * Math.Cos(hdg),
            "sim/cockpit2/gauges/actuators/barometer_setting_in_hg_pilot" => FlightScript.QnhHpa / 33.8639,
            "sim/cockpit2/radios/actuators/com1_frequency_hz_833" => FlightScript.Com1Mhz * 1000,
            "sim/cockpit2/radios/actuators/com1_standby_frequency_hz_833" => FlightScript.Com1StandbyMhz * 1000,
            "sim/weather/temperature_ambient_c" => s.OatC,
            "sim/cockpit2/controls/speedbrake_ratio" => s.SpoilersPct / 100,
            "sim/flightmodel2/gear/deploy_ratio[0]" => s.GearPct / 100,
            "sim/cockpit2/radios/actuators/transponder_code" => FlightScript.Squawk,
            "sim/cockpit2/controls/flap_ratio" => (double)s.Flaps / FlightScript.FlapDetents,
            "sim/aircraft/controls/acf_flap_detents" => FlightScript.FlapDetents,
            "sim/flightmodel/failures/onground_any" => s.OnGround ? 1 : 0,
            "sim/flightmodel/engine/ENGN_running[0]" or "sim/flightmodel/engine/ENGN_running[1]" => s.Engines ? 1 : 0,
            "sim/cockpit2/controls/parking_brake_ratio" => s.Brake ? 1 : 0,
            "sim/cockpit2/switches/landing_lights_on" => s.Light('L') ? 1 : 0,
            "sim/cockpit2/switches/taxi_light_on" => s.Light('T') ? 1 : 0,
            "sim/cockpit2/switches/strobe_lights_on" => s.Light('S') ? 1 : 0,
            "sim/cockpit2/switches/beacon_on" => s.Light('B') ? 1 : 0,
            "sim/cockpit2/switches/navigation_lights_on" => s.Light('N') ? 1 : 0,
            "sim/cockpit/switches/fasten_seat_belts" => s.Belt ? 2 : 0,
            "sim/cockpit2/autopilot/servos_on" => s.Autopilot ? 1 : 0,
            // 2: captured.
            "sim/cockpit2/autopilot/approach_status" or "sim/cockpit2/autopilot/nav_status"
                or "sim/cockpit2/autopilot/glideslope_status" => s.Appr ? 2 : 0,
            _ => 0,
        });
    }
}
