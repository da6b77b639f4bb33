using System.IO;
using System.Text.Json;

namespace TalmeRix.Services;

/// <summary>
/// Keeps settings.json and the last good feed in a folder of the launcher's own under the user's
/// application data.
/// </summary>
public sealed class ConfigStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    // Made on first use, so that the feed cache can be written on a first run.
    private static string Folder => Directory.CreateDirectory(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TalmeRix")).FullName;

    private static string SettingsPath => Path.Combine(Folder, "settings.json");

    public string CachePath => Path.Combine(Folder, "servers-cache.json");

    /// <summary>
    /// A missing or unreadable file gives the defaults, so a damaged file never stops the start.
    /// </summary>
    public LauncherSettings Load()
    {
        try
        {
            return JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(SettingsPath), Options) ?? new LauncherSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new LauncherSettings();
        }
    }

    public void Save(LauncherSettings settings) => File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, Options));
}
