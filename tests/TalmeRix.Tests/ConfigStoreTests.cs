/*
 * Checks that ConfigStore round-trips settings through disk and falls back to the defaults. Each
 * test first points the store at an empty folder.
 */
using TalmeRix.Services;

namespace TalmeRix.Tests;

[Collection(ConfigFolder.Collection)]
public class ConfigStoreTests
{
    [Fact]
    public void SavedSettingsComeBackInANewStore()
    {
        ConfigFolder.UseFresh();
        var settings = new LauncherSettings { ApiUrl = "https://feed.example/servers", SelectedGameId = "dota2" };
        settings.LocalServers.Add(new ServerEntry { Name = "LAN", Address = "192.168.1.20", Port = 27016 });

        new ConfigStore().Save(settings);
        // A second store reads the file the first one wrote, since the paths come from the folder
        // alone.
        var loaded = new ConfigStore().Load();

        Assert.Equal("https://feed.example/servers", loaded.ApiUrl);
        Assert.Equal("dota2", loaded.SelectedGameId);
        var server = Assert.Single(loaded.LocalServers);
        Assert.Equal(("LAN", "192.168.1.20", 27016), (server.Name, server.Address, server.Port));
    }

    [Fact]
    public void MissingOrDamagedSettingsGiveTheDefaults()
    {
        ConfigFolder.UseFresh();
        var store = new ConfigStore();
        var missing = store.Load();
        // SettingsPath is private, so its folder is taken from CachePath, which shares it.
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(store.CachePath)!, "settings.json"), "{ not json");
        // The missing file fails the read and the broken JSON fails parsing; Load catches both and
        // returns the defaults.
        var damaged = store.Load();

        foreach (var settings in new[] { missing, damaged })
        {
            Assert.Equal("", settings.ApiUrl);
            Assert.Equal("cs2", settings.SelectedGameId);
            Assert.Empty(settings.LocalServers);
        }
    }
}
