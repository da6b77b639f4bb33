/*
 * Runs A2SQuery.TryReadAsync against fake UDP game servers on the loopback address. Each fake is a
 * UdpClient whose background loop answers through a callback until the client is disposed.
 */
using System.Net;
using System.Net.Sockets;
using TalmeRix.Services;

namespace TalmeRix.Tests;

public class A2SQueryTests
{
    private static readonly byte[] Challenge = [0x0A, 0x0B, 0x0C, 0x0D];

    /// <summary>
    /// After the header and protocol byte come four zero-ended strings, the second of them
    /// de_dust2. The two bytes after 0xDA, 0x02 are read as 5 players and 10 maximum.
    /// </summary>
    private static readonly byte[] InfoReply =
        [0xFF, 0xFF, 0xFF, 0xFF, 0x49, 17, .. "Tehran 1\0de_dust2\0cs2\0Counter-Strike 2\0"u8, 0xDA, 0x02, 5, 10, 0, 100, 119, 0, 1];

    /// <summary>
    /// Plays a game server on 127.0.0.1 that answers each request with what reply gives for it.
    /// </summary>
    private static (UdpClient Server, int Port) ServeUdp(Func<byte[], byte[]?> reply)
    {
        var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        _ = Task.Run(async () =>
        {
            while (true)
            {
                UdpReceiveResult request;
                // Disposing the client makes this receive throw, which ends the loop.
                try { request = await server.ReceiveAsync(); }
                catch (Exception) { return; }
                if (reply(request.Buffer) is { } answer) await server.SendAsync(answer, request.RemoteEndPoint);
            }
        });
        return (server, ((IPEndPoint)server.Client.LocalEndPoint!).Port);
    }

    [Fact]
    public async Task StatusIsReadAfterTheChallenge()
    {
        // The bare first request gets a 0x41 challenge. The retry carries those four bytes at its
        // end and so gets the full reply.
        var (server, port) = ServeUdp(request => request.AsSpan().EndsWith(Challenge)
            ? InfoReply
            : [0xFF, 0xFF, 0xFF, 0xFF, 0x41, .. Challenge]);
        using (server)
        {
            var info = await A2SQuery.TryReadAsync("127.0.0.1", port);

            Assert.NotNull(info);
            Assert.Equal((5, 10, "de_dust2"), (info.Players, info.MaxPlayers, info.Map));
        }
    }

    [Fact]
    public async Task ShortSilentOrClosedServersGiveNull()
    {
        // Twenty bytes stop inside de_dust2, so no closing zero is found for the map and Parse
        // gives null.
        var (shortServer, shortPort) = ServeUdp(_ => InfoReply[..20]);
        var (silentServer, silentPort) = ServeUdp(_ => null);
        var (closedServer, closedPort) = ServeUdp(_ => null);
        closedServer.Dispose();
        using (shortServer)
        using (silentServer)
        {
            Assert.Null(await A2SQuery.TryReadAsync("127.0.0.1", shortPort));
            Assert.Null(await A2SQuery.TryReadAsync("127.0.0.1", silentPort));
            Assert.Null(await A2SQuery.TryReadAsync("127.0.0.1", closedPort));
        }
    }
}
