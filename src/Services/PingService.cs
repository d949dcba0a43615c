/*
 * Times a TCP connect to a route's probe port and writes the result into that route's observable
 * ping fields.
 */
using System.Diagnostics;
using System.Net.Sockets;
using DreamLauncher.Config;
using DreamLauncher.Models;

namespace DreamLauncher.Services;

public static class PingService
{
    // Ping is a timed TCP connect, 2 s at most, plus the route's own Latency.
    public static async Task ProbeAsync(RoutingServer server, CancellationToken ct)
    {
        using var client = new TcpClient();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source ends the connect on the caller's cancellation or after two seconds,
        // whichever comes first.
        timeout.CancelAfter(TimeSpan.FromSeconds(2));
        var watch = Stopwatch.StartNew();
        try
        {
            await client.ConnectAsync(server.Host, RoutingServers.ProbePort, timeout.Token);
            // A 50 ms connect on a route with Latency 150 reports 200.
            server.Ping = (int)watch.ElapsedMilliseconds + server.Latency;
            server.PingState = PingState.Ok;
        }
        catch when (!ct.IsCancellationRequested)
        {
            // A refused connect or the two-second timeout ends here; caller cancellation skips the
            // filter and propagates, leaving the state as it was.
            server.PingState = PingState.Unreachable;
        }
    }
}
