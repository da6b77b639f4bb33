/*
 * Stands in for an HTTP server in tests. An HttpListener on a free loopback port serves, from a
 * background loop, whatever bytes Responses holds for the request path.
 */
using System.Net;
using System.Net.Sockets;

namespace TalmeRix.Tests;

/// <summary>
/// Plays the feed or release server on 127.0.0.1: each path answers with the bytes set for it.
/// </summary>
public sealed class LoopbackHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public LoopbackHttpServer()
    {
        // HttpListener needs a concrete port, so a TcpListener on port 0 finds a free one and
        // releases it before the listener takes it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = ServeAsync();
    }

    public string BaseUrl { get; }
    public Dictionary<string, byte[]> Responses { get; } = [];

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            // Keys are paths such as /feed, and tests may replace an entry between requests.
            if (Responses.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
            {
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
            }
            else context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
