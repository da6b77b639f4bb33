/*
 * Fetches a JSON server feed, checks it, filters it and caches it, falling back to the cached copy
 * when the fetch fails. FetchAsync first checks the address with ServerValidation.IsSafeApiUri. It
 * then downloads at most 200,000 bytes and requires schema version 1 with no more than 200
 * servers. After that it filters games, servers and announcements, and writes the raw bytes to the
 * ConfigStore cache path. On network, timeout, I/O, size or JSON failures it reads that cache and
 * applies the same checks and filters. If the cache is also unusable, it returns an empty feed.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;

namespace TalmeRix.Services;

public sealed class ServerFeedClient
{
    /// <summary>
    /// Shared by every instance; a request that exceeds the 6-second timeout surfaces as
    /// TaskCanceledException, which FetchAsync catches.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(6) };
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Supplies CachePath, which a successful fetch writes and the fallback path reads.
    /// </summary>
    private readonly ConfigStore _store;

    public ServerFeedClient(ConfigStore store) { _store = store; }

    /// <summary>
    /// Take(30) runs before the filter, so at most 30 entries are examined and fewer may survive.
    /// </summary>
    private static List<LauncherAnnouncement> FilterAnnouncements(List<LauncherAnnouncement> items) =>
        (items ?? [])
            .Take(30)
            .Where(a => a != null && !string.IsNullOrWhiteSpace(a.Title) && a.Title.Length <= 100 && a.Body != null && a.Body.Length <= 800)
            .ToList();

    /// <summary>
    /// Only "steam_only" games pass generally; "cs2_direct" is accepted solely for Id "cs2" with
    /// app 730. Duplicate Ids keep the first, case-insensitively. The live and cached feeds share it.
    /// </summary>
    private static List<GameEntry> FilterGames(List<GameEntry> items) =>
        (items ?? [])
            .Where(g => g != null && !string.IsNullOrWhiteSpace(g.Id) && !string.IsNullOrWhiteSpace(g.Title) && g.Id.Length <= 64 && g.Title.Length <= 90 && g.SteamAppId > 0 && g.SteamAppId <= 2_000_000_000 && (g.LaunchMode == "steam_only" || (g.LaunchMode == "cs2_direct" && g.Id == "cs2" && g.SteamAppId == 730)))
            .GroupBy(g => g.Id, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .Take(50)
            .ToList();

    /// <summary>
    /// Returns the feed together with a status string that tells whether the data is fresh, cached,
    /// or an empty fallback.
    /// </summary>
    public async Task<(ServerFeed Feed, string Status)> FetchAsync(string apiUrl)
    {
        // These early returns skip both the network and the cache.
        if (string.IsNullOrWhiteSpace(apiUrl)) return (new ServerFeed(), "API تنظیم نشده است");
        if (!ServerValidation.IsSafeApiUri(apiUrl)) return (new ServerFeed(), "آدرس API باید HTTPS باشد");
        try
        {
            // ResponseHeadersRead returns once headers arrive, so the Content-Length check can
            // reject an oversized body before it is downloaded.
            using var response = await Client.GetAsync(apiUrl, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();

            const long maxBytes = 200_000;
            // A missing Content-Length compares as false here, so such responses rely on the
            // loop's running total instead.
            if (response.Content.Headers.ContentLength > maxBytes) throw new InvalidDataException("Server list too large");
            using var limited = new MemoryStream();
            await using (var body = await response.Content.ReadAsStreamAsync())
            {
                var buffer = new byte[8192];
                while (true)
                {
                    var read = await body.ReadAsync(buffer);
                    if (read == 0)
                        break;
                    // The total may reach exactly 200,000 bytes; with 199,000 already buffered, an
                    // 8,192-byte read gives 207,192 and throws.
                    if (limited.Length + read > maxBytes) throw new InvalidDataException("Server list too large");
                    limited.Write(buffer, 0, read);
                }
            }
            var bytes = limited.ToArray();

            // A body of JSON null deserializes to null and is rejected the same way as malformed
            // data.
            var feed = JsonSerializer.Deserialize<ServerFeed>(bytes, Options) ?? throw new InvalidDataException();
            // The 200-server limit applies to the raw list before invalid entries are dropped, so
            // 201 entries are rejected even if some are invalid.
            if (feed.SchemaVersion != 1 || feed.Servers == null || feed.Servers.Count > 200) throw new InvalidDataException("Unsupported API schema");
            feed.Games = FilterGames(feed.Games);
            feed.Servers = feed.Servers.Where(ServerValidation.IsValid).ToList();
            // The unfiltered bytes are cached only after the schema check passes; the fallback
            // path filters them again on read.
            File.WriteAllBytes(_store.CachePath, bytes);
            feed.Announcements = FilterAnnouncements(feed.Announcements);
            return (feed, "اطلاعات تازه از API داخلی");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or InvalidDataException or JsonException)
        {
            try
            {
                var json = File.ReadAllText(_store.CachePath);
                var cached = JsonSerializer.Deserialize<ServerFeed>(json, Options);
                // Both lifted comparisons are false when the value or Servers is null, so such a
                // cache is skipped.
                if (cached?.SchemaVersion == 1 && cached.Servers?.Count <= 200)
                {
                    cached.Games = FilterGames(cached.Games);
                    cached.Servers = cached.Servers.Where(ServerValidation.IsValid).ToList();
                    cached.Announcements = FilterAnnouncements(cached.Announcements);
                    return (cached, "نسخه ذخیره‌شده؛ امکان به‌روزرسانی وجود ندارد");
                }
            }
            catch (Exception) { }
            // Any failure while reading or parsing the cache ends here with an empty feed.
            return (new ServerFeed(), "ارتباط با API برقرار نشد؛ فهرست محلی در دسترس است");
        }
    }
}

public static class ServerValidation
{
    /// <summary>
    /// Only IPv4 literals pass; host names and IPv6 addresses fail the parse or the family check.
    /// </summary>
    public static bool IsValid(ServerEntry? server) =>
        server != null &&
        !string.IsNullOrWhiteSpace(server.Name) && server.Name.Length <= 90 &&
        IPAddress.TryParse(server.Address, out var address) && address.AddressFamily == AddressFamily.InterNetwork &&
        server.Port is >= 1 and <= 65535;

    public static bool IsSafeApiUri(string address)
    {
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri)) return false;
        if (uri.Scheme == Uri.UriSchemeHttps) return true;
        return uri.Scheme == Uri.UriSchemeHttp &&
               (uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || uri.Host == "127.0.0.1");
    }
}
