using System.IO;
using System.Net;
using System.Net.Sockets;

namespace RenriDex.Patch;

/// <summary>
/// Connects to a host over IPv6 and IPv4 at once, so a broken route on one family costs a
/// quarter of a second instead of a whole connect timeout.
/// </summary>
public static class HappyEyeballs
{
    /// <summary>The wait before the next address is tried, unless one has connected.</summary>
    static readonly TimeSpan Stagger = TimeSpan.FromMilliseconds(250);

    public static async ValueTask<Stream> ConnectAsync(DnsEndPoint ep, CancellationToken ct)
    {
        var all = await Dns.GetHostAddressesAsync(ep.Host, ct);
        var v6 = all.Where(a => a.AddressFamily == AddressFamily.InterNetworkV6).ToList();
        var v4 = all.Where(a => a.AddressFamily == AddressFamily.InterNetwork).ToList();
        // IPv6 and IPv4 alternately, IPv6 first.
        var order = new List<IPAddress>();
        for (int i = 0; i < Math.Max(v6.Count, v4.Count); i++)
        {
            if (i < v6.Count) order.Add(v6[i]);
            if (i < v4.Count) order.Add(v4[i]);
        }

        using var losers = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var attempts = new List<Task<Socket>>();
        Exception last = new SocketException((int)SocketError.HostNotFound);
        int next = 0;
        while (true)
        {
            if (next < order.Count) attempts.Add(ConnectOneAsync(order[next++], ep.Port, losers.Token));
            if (attempts.Count == 0) throw last;
            // A failed attempt starts the next address at once; otherwise the stagger does.
            var waits = new List<Task>(attempts);
            if (next < order.Count) waits.Add(Task.Delay(Stagger, ct));
            var done = await Task.WhenAny(waits);
            ct.ThrowIfCancellationRequested();
            if (done is not Task<Socket> attempt) continue;
            attempts.Remove(attempt);
            try
            {
                var socket = await attempt;
                // The first socket to connect wins; the others are stopped and closed.
                losers.Cancel();
                foreach (var other in attempts)
                    _ = other.ContinueWith(t => { if (t.IsCompletedSuccessfully) t.Result.Dispose(); });
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch (Exception ex) { last = ex; }
        }
    }

    static async Task<Socket> ConnectOneAsync(IPAddress address, int port, CancellationToken ct)
    {
        var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            await socket.ConnectAsync(address, port, ct);
            return socket;
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }
}
