/*
 * Holds one game server as read from the feed JSON and saved locally, under lowercase JSON names.
 * Defaults give a fresh random id, port 27015 and game id "cs2".
 */
using System.Text.Json.Serialization;

namespace TalmeRix;

public sealed class ServerEntry
{
    [JsonPropertyName("id")] public string Id { get; set; } = Guid.NewGuid().ToString("N");
    [JsonPropertyName("name")] public string Name { get; set; } = "سرور جدید";
    [JsonPropertyName("address")] public string Address { get; set; } = "";
    [JsonPropertyName("port")] public int Port { get; set; } = 27015;
    [JsonPropertyName("region")] public string Region { get; set; } = "ایران";
    [JsonPropertyName("mode")] public string Mode { get; set; } = "Competitive";
    [JsonPropertyName("gameId")] public string GameId { get; set; } = "cs2";
}
