// Stands in for X-Plane: answers RREF subscriptions on UDP 127.0.0.1 with the scripted flight.
// Usage: dotnet run --project stubs/XPlane [-- port]   (port 49000 by default)
using Stubs;

int port = args.Length > 0 ? int.Parse(args[0]) : 49000;
using var server = new XPlaneServer(port);
Console.WriteLine($"X-Plane stand-in on 127.0.0.1:{port}; the flight starts with the first subscription, goes on across reconnects and starts over once it has ended. Ctrl+C stops it.");
Thread.Sleep(Timeout.Infinite);
