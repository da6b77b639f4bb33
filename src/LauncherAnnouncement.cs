/*
 * One feed announcement: a title and body, both empty by default.
 */
using System.Text.Json.Serialization;

namespace TalmeRix;

public sealed class LauncherAnnouncement
{
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("body")] public string Body { get; set; } = "";
}
