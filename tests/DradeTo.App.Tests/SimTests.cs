using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using DradeTo.App.Services.Sim;
using Stubs;

namespace DradeTo.App.Tests;

public class SimTests
{
    // The stand-ins run the flight 100 times faster: a few samples take it from the taxi into the climb.
    public SimTests() => Environment.SetEnvironmentVariable("FLIGHTSCRIPT_SPEED", "100");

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
        Assert.True(error.Wait(TimeSpan.FromSeconds(8)));
    }

    private static void AssertFollowsScript(ISimAdapter adapter)
    {
        using var samples = new BlockingCollection<SimSnapshot>();
        bool status = false;
        adapter.OnStatus += _ => status = true;
        adapter.OnSample += samples.Add;
        adapter.Connect();
        var seen = new List<SimSnapshot>();
        while (seen.Count == 0 || seen[^1].OnGround)
        {
            Assert.True(samples.TryTake(out var next, 5000), "no sample");
            seen.Add(next);
        }
        adapter.Disconnect();

        Assert.True(status);
        Assert.Contains(seen, s => s.OnGround);
        foreach (var s in seen)
        {
            // The moment of the script whose position is nearest the sample's.
            var at = Enumerable.Range(0, (int)FlightScript.Duration * 20).Select(i => FlightScript.At(i / 20.0))
                .MinBy(p => Math.Abs(p.Lat - s.Latitude) + Math.Abs(p.Lon - s.Longitude))!;
            Assert.Equal(at.AltFt, s.AltitudeMsl, 5.0);
            Assert.Equal(at.OnGround, s.OnGround);
        }
    }

    private static int FreePort()
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
    }
}
