/*
 * Runs both simulator adapters through a scripted flight and checks their samples against the
 * script and the seed airports. Each happy-path test hands an adapter to AssertFollowsScript,
 * which connects it, collects every OnSample snapshot until the flight has ended, and then
 * compares positions, altitudes and ground state with FlightScript. The X-Plane tests start a
 * local XPlaneServer on a port from FreePort. The two error tests expect OnError when nothing
 * listens, or when the server is disposed mid-flight. The constructor sets the speed variable
 * before each test, since xUnit builds a new instance per test.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using DradeTo.App.Services.Sim;
using Portal;
using Stubs;

namespace DradeTo.App.Tests;

public class SimTests
{
    // The stand-ins run the flight 1000 times faster: it takes about five seconds, a sample a second.
    private const int Speed = 1000;
    public SimTests() => Environment.SetEnvironmentVariable("FLIGHTSCRIPT_SPEED", Speed.ToString());

    [Fact]
    public void XPlaneAdapterFollowsTheScriptedFlight()
    {
        int port = FreePort();
        using var server = new XPlaneServer(port);
        AssertFollowsScript(new XPlaneUdpAdapter("127.0.0.1", port));
    }

    [Fact]
    public void MsfsAdapterFollowsTheScriptedFlight() => AssertFollowsScript(new MsfsSimConnectAdapter());

    [Fact]
    public void XPlaneAdapterReportsErrorWhenNothingAnswers()
    {
        var adapter = new XPlaneUdpAdapter("127.0.0.1", FreePort());
        using var error = new ManualResetEventSlim();
        adapter.OnError += _ => error.Set();
        adapter.Connect();
        // The eight-second bound makes the test fail instead of hanging if OnError never fires.
        Assert.True(error.Wait(TimeSpan.FromSeconds(8)));
    }

    [Fact]
    public void XPlaneAdapterReportsErrorWhenXPlaneGoesQuiet()
    {
        int port = FreePort();
        using var server = new XPlaneServer(port);
        var adapter = new XPlaneUdpAdapter("127.0.0.1", port);
        using var sample = new ManualResetEventSlim();
        using var error = new ManualResetEventSlim();
        adapter.OnSample += _ => sample.Set();
        adapter.OnError += _ => error.Set();
        adapter.Connect();
        // A first sample proves the link worked, so the later error comes from the silence and not
        // from a failed start.
        Assert.True(sample.Wait(TimeSpan.FromSeconds(5)));
        server.Dispose();
        Assert.True(error.Wait(TimeSpan.FromSeconds(8)));
    }

    private static void AssertFollowsScript(ISimAdapter adapter)
    {
        // The queue carries snapshots raised by the adapter to this thread, and TryTake's 5000 ms
        // timeout turns a stalled adapter into a failure.
        using var samples = new BlockingCollection<SimSnapshot>();
        bool status = false;
        adapter.OnStatus += _ => status = true;
        adapter.OnSample += samples.Add;
        var clock = Stopwatch.StartNew();
        adapter.Connect();
        var seen = new List<SimSnapshot>();
        double firstSec = 0;
        // Until the engines are off after the flight.
        while (!seen.Any(s => !s.OnGround) || seen[^1].EnginesRunning || !seen[^1].OnGround)
        {
            Assert.True(samples.TryTake(out var next, 5000), "no sample");
            // The clock starts before Connect, so firstSec is the wall time until the first sample
            // arrives.
            if (seen.Count == 0) firstSec = clock.Elapsed.TotalSeconds;
            seen.Add(next);
        }
        adapter.Disconnect();

        Assert.True(status);
        // Booking 3301 of the portal's seed: from LDZA to EDDF.
        var seed = Store.Load();
        var (dep, arr) = (seed.Airport("LDZA")!, seed.Airport("EDDF")!);
        // The flight starts at LDZA as the adapter connects: the first sample is no further out than 450 kt take it meanwhile.
        Assert.True(Nm(seen[0].Latitude, seen[0].Longitude, dep.Lat, dep.Lon) < 0.5 + 450 * firstSec * Speed / 3600);
        Assert.True(Nm(seen[^1].Latitude, seen[^1].Longitude, arr.Lat, arr.Lon) < 2);
        foreach (var s in seen)
        {
            // The moment of the script whose position is nearest the sample's.
            var at = Enumerable.Range(0, (int)FlightScript.Duration * 20).Select(i => FlightScript.At(i / 20.0))
                .MinBy(p => Math.Abs(p.Lat - s.Latitude) + Math.Abs(p.Lon - s.Longitude))!;
            // The script is probed every 0.05 s of its duration, and the nearest probe is found by
            // the summed latitude and longitude differences. Altitude must then agree within 5.
            Assert.Equal(at.AltFt, s.AltitudeMsl, 5.0);
            Assert.Equal(at.OnGround, s.OnGround);
        }
    }

    /// <summary>
    /// Haversine distance, where r turns degrees into radians and 3440.065 is Earth's mean radius
    /// in nautical miles. One degree of latitude gives about 60.04 nm.
    /// </summary>
    private static double Nm(double lat1, double lon1, double lat2, double lon2)
    {
        double r = Math.PI / 180, x = Math.Pow(Math.Sin((lat2 - lat1) * r / 2), 2)
            + Math.Cos(lat1 * r) * Math.Cos(lat2 * r) * Math.Pow(Math.Sin((lon2 - lon1) * r / 2), 2);
        return 3440.065 * 2 * Math.Asin(Math.Sqrt(x));
    }

    private static int FreePort()
    {
        // Binding port 0 lets the system pick a free loopback UDP port, which is read back before
        // the client is disposed.
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
    }
}
