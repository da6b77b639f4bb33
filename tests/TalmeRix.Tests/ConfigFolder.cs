namespace TalmeRix.Tests;

/// <summary>
/// Points ApplicationData, and so ConfigStore, at a fresh temp folder. The classes that use it
/// share one collection, since the variable is the whole process's.
/// </summary>
public static class ConfigFolder
{
    public const string Collection = "ConfigStore";

    public static void UseFresh() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("talmerix-").FullName);
}
