using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TalmeRix.Services;

public sealed record A2SInfo(int Players, int MaxPlayers, string Map, long PingMs);

/// <summary>
/// Valve's A2S_INFO query over UDP, the status that game servers answer without a login.
/// </summary>
public static class A2SQuery
{
    private static readonly byte[] InfoRequest = [0xFF, 0xFF, 0xFF, 0xFF, 0x54, .. "Source Engine Query\0"u8];
    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Null when nothing usable comes back in time; it never throws, since the window asks every
    /// server at once.
    /// </summary>
    public static async Task<A2SInfo?> TryReadAsync(string address, int port)
    {
        try
        {
            using var udp = new UdpClient(AddressFamily.InterNetwork);
            udp.Connect(IPAddress.Parse(address), port);
            using var timeout = new CancellationTokenSource(ReplyTimeout);
            var clock = Stopwatch.StartNew();
            await udp.SendAsync(InfoRequest, timeout.Token);
            var reply = (await udp.ReceiveAsync(timeout.Token)).Buffer;
            // A challenge: the server answers only a request that carries its 4 bytes back.
            if (reply is [0xFF, 0xFF, 0xFF, 0xFF, 0x41, _, _, _, _, ..])
            {
                byte[] answer = [.. InfoRequest, .. reply.AsSpan(5, 4)];
                clock.Restart();
                await udp.SendAsync(answer, timeout.Token);
                reply = (await udp.ReceiveAsync(timeout.Token)).Buffer;
            }
            return Parse(reply, clock.ElapsedMilliseconds);
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException or FormatException or ArgumentException)
        {
            return null;
        }
    }

    private static A2SInfo? Parse(byte[] reply, long pingMs)
    {
        if (reply is not [0xFF, 0xFF, 0xFF, 0xFF, 0x49, _, ..]) return null;
        // After the header and the protocol byte: name, map, folder and game, each ending in 00.
        var offset = 6;
        var map = "";
        for (var field = 0; field < 4; field++)
        {
            var end = Array.IndexOf(reply, (byte)0, offset);
            if (end < 0) return null;
            if (field == 1) map = Encoding.UTF8.GetString(reply, offset, end - offset);
            offset = end + 1;
        }
        // The 2-byte app id, then players and max players.
        if (reply.Length < offset + 4) return null;
        return new A2SInfo(reply[offset + 2], reply[offset + 3], map, pingMs);
    }
}
