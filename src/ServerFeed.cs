using System.Text.Json.Serialization;

namespace TalmeRix;

/// <summary>
/// The feed's JSON; ServerFeedClient filters each list before the window sees it.
/// </summary>
public sealed class ServerFeed
{
    [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; set; }
    [JsonPropertyName("servers")] public List<ServerEntry> Servers { get; set; } = [];
    [JsonPropertyName("games")] public List<GameEntry> Games { get; set; } = [];
    [JsonPropertyName("announcements")] public List<LauncherAnnouncement> Announcements { get; set; } = [];
}
