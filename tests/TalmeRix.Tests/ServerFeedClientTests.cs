/*
 * Tests ServerFeedClient.FetchAsync against a loopback feed. It checks which entries of a mixed
 * feed survive, that a later fetch falls back to the feed an earlier fetch cached, and that bad
 * addresses are refused. These tests share the ConfigStore collection because they change the
 * process-wide config folder.
 */
using System.Text;
using TalmeRix.Services;

namespace TalmeRix.Tests;

[Collection(ConfigFolder.Collection)]
public class ServerFeedClientTests
{
    /// <summary>
    /// Of the servers, only Tehran 1 is expected to stay: the other has a host name rather than an
    /// IPv4 address, and the null goes. Of the games, only cs2 and dota2 are expected: CS2 differs
    /// from cs2 only by case, other pairs cs2_direct with app id 570, and huge has a vast app id.
    /// The announcement with a blank title is expected to drop.
    /// </summary>
    private const string Feed = """
        {
          "schemaVersion": 1,
          "servers": [
            { "id": "a", "name": "Tehran 1", "address": "127.0.0.1", "port": 27015, "gameId": "cs2" },
            { "id": "b", "name": "By name", "address": "play.example", "port": 27015 },
            null
          ],
          "games": [
            { "id": "cs2", "title": "Counter-Strike 2", "steamAppId": 730, "launchMode": "cs2_direct" },
            { "id": "CS2", "title": "Twice", "steamAppId": 730, "launchMode": "cs2_direct" },
            { "id": "dota2", "title": "Dota 2", "steamAppId": 570, "launchMode": "steam_only" },
            { "id": "other", "title": "Direct", "steamAppId": 570, "launchMode": "cs2_direct" },
            { "id": "huge", "title": "Huge", "steamAppId": 2100000000, "launchMode": "steam_only" },
            null
          ],
          "announcements": [
            { "title": "خوش آمدید", "body": "سرورها آماده‌اند" },
            null,
            { "title": " ", "body": "no title" }
          ]
        }
        """;

    [Fact]
    public async Task FetchKeepsValidEntriesAndFallsBackToTheCache()
    {
        ConfigFolder.UseFresh();
        using var server = new LoopbackHttpServer();
        server.Responses["/feed"] = Encoding.UTF8.GetBytes(Feed);
        var client = new ServerFeedClient(new ConfigStore());

        var (live, liveStatus) = await client.FetchAsync(server.BaseUrl + "feed");
        // Schema version 2 is expected to be refused, so the second fetch returns the cache that
        // the first one wrote.
        server.Responses["/feed"] = Encoding.UTF8.GetBytes("""{ "schemaVersion": 2, "servers": [] }""");
        var (cached, cachedStatus) = await client.FetchAsync(server.BaseUrl + "feed");

        Assert.Equal("اطلاعات تازه از API داخلی", liveStatus);
        Assert.Equal("نسخه ذخیره‌شده؛ امکان به‌روزرسانی وجود ندارد", cachedStatus);
        foreach (var feed in new[] { live, cached })
        {
            Assert.Equal("Tehran 1", Assert.Single(feed.Servers).Name);
            Assert.Equal(["cs2", "dota2"], feed.Games.Select(g => g.Id));
            Assert.Equal("خوش آمدید", Assert.Single(feed.Announcements).Title);
        }
    }

    [Fact]
    public async Task OversizedFeedWithoutCacheGivesAnEmptyFeed()
    {
        ConfigFolder.UseFresh();
        using var server = new LoopbackHttpServer();
        // This is one byte over 200,000, and with a fresh folder there is no cache to fall back
        // on.
        server.Responses["/feed"] = new byte[200_001];

        var (feed, status) = await new ServerFeedClient(new ConfigStore()).FetchAsync(server.BaseUrl + "feed");

        Assert.Empty(feed.Servers);
        Assert.Equal("ارتباط با API برقرار نشد؛ فهرست محلی در دسترس است", status);
    }

    [Fact]
    public async Task UnsafeOrEmptyAddressIsRefusedWithoutARequest()
    {
        // No server runs in this test, so both statuses have to come without a request.
        var client = new ServerFeedClient(new ConfigStore());

        Assert.Equal("آدرس API باید HTTPS باشد", (await client.FetchAsync("http://feed.example/servers")).Status);
        Assert.Equal("API تنظیم نشده است", (await client.FetchAsync(" ")).Status);
    }
}
