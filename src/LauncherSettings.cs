using System.Text.Json.Serialization;

namespace TalmeRix;

/// <summary>
/// What settings.json holds. An empty ApiUrl is kept as the user saved it; MainWindow puts the
/// default feed in its place at start.
/// </summary>
public sealed class LauncherSettings
{
    [JsonPropertyName("apiUrl")] public string ApiUrl { get; set; } = "";
    [JsonPropertyName("steamExePath")] public string? SteamExePath { get; set; }
    [JsonPropertyName("selectedGameId")] public string SelectedGameId { get; set; } = "cs2";
    [JsonPropertyName("localServers")] public List<ServerEntry> LocalServers { get; set; } = [];
}
