using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace RenriDex.Patch;

/// <summary>What the realm reported at the moment it was asked.</summary>
public sealed class RealmStatus
{
    /// <summary>Whether the realm reported itself up — false also covers a server that could not be reached.</summary>
    public bool Up { get; init; }

    /// <summary>Connected users; 0 when the server did not say.</summary>
    public int Players { get; init; }
}

/// <summary>
/// <para>
/// Asks the game server how many are already connected.
/// </para>
/// <para>
/// Best-effort on every axis: a launcher that cannot reach its own status file says nothing, so
/// every failure collapses to "unknown".
/// </para>
/// </summary>
public static class Realm
{
    /// <summary>
    /// One client for the whole process, so connections are reused across polls.
    /// </summary>
    private static readonly HttpClient Http = MakeClient();

    /// <summary>
    /// Connections go through HappyEyeballs, with a short connect timeout and a short overall timeout.
    /// </summary>
    private static HttpClient MakeClient()
    {
        // The 6-second connect limit applies to each connection attempt, and the 8-second timeout
        // covers the whole request, so a dead server costs at most about 8 seconds.
        var http = new HttpClient(new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(6),
            ConnectCallback = (ctx, ct) => HappyEyeballs.ConnectAsync(ctx.DnsEndPoint, ct),
        })
        { Timeout = TimeSpan.FromSeconds(8) };
        // The launcher version goes in the User-Agent, e.g. "RenriDex/1.4.2".
        http.DefaultRequestHeaders.UserAgent.ParseAdd("RenriDex/" + PatchKeys.Version);
        return http;
    }

    /// <summary>One read of the status file. A transport failure, a timeout or a malformed body all read as <c>Up=false</c>.</summary>
    public static async Task<RealmStatus> PollAsync(string url, CancellationToken ct)
    {
        try
        {
            using var json = JsonDocument.Parse(await Http.GetStringAsync(url, ct));
            var root = json.RootElement;
            // Only a literal JSON true counts as up; "true" as a string, 1 or a missing "ok" all
            // read as down.
            var up = root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True;
            // A count that is not a number or does not fit in an int reads as 0.
            var players = root.TryGetProperty("players", out var p)
                          && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var n) ? n : 0;
            return new RealmStatus { Up = up, Players = players };
        }
        catch
        {
            // Every failure, including cancellation through ct, becomes Up=false with 0 players,
            // so callers never see an exception.
            return new RealmStatus();
        }
    }
}
