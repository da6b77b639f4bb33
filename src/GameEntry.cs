using System.Text.Json.Serialization;

namespace TalmeRix;

/// <summary>
/// A game of the feed. The defaults are CS2, the game shown before the feed arrives or when it
/// lists none.
/// </summary>
public sealed class GameEntry
{
    [JsonPropertyName("id")] public string Id { get; set; } = "cs2";
    [JsonPropertyName("title")] public string Title { get; set; } = "Counter-Strike 2";
    [JsonPropertyName("steamAppId")] public int SteamAppId { get; set; } = 730;
    [JsonPropertyName("launchMode")] public string LaunchMode { get; set; } = "cs2_direct";
}
