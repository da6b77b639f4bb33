/*
 * Finds steam.exe and a Counter-Strike 2 install on Windows. It tries candidate paths from the
 * saved setting, two registry keys and Program Files (x86), and takes the first existing file. It
 * then gathers the library folders listed in libraryfolders.vdf. Each library is searched for the
 * app 730 manifest, whose install directory must contain cs2.exe.
 */
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace TalmeRix.Services;

/// <summary>
/// GamePath is empty unless Cs2Found is true, and SteamExe is empty unless SteamFound is true.
/// </summary>
public sealed record SteamInstallation(string SteamExe, string GamePath, bool SteamFound, bool Cs2Found);

public static class SteamLocator
{
    public static SteamInstallation Detect(string? savedSteamPath)
    {
        using var userSteam = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
        using var machineSteam = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Valve\Steam");
        // Array order sets priority: the saved path wins over registry values. Directory values
        // gain steam.exe, so "C:\Steam" becomes "C:\Steam\steam.exe".
        var steamExe = new[]
        {
            savedSteamPath,
            userSteam?.GetValue("SteamExe")?.ToString(),
            userSteam?.GetValue("SteamPath")?.ToString(),
            machineSteam?.GetValue("InstallPath")?.ToString(),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam", "steam.exe")
        }
        .Where(p => !string.IsNullOrWhiteSpace(p))
        .Select(p => p!.Trim('"'))
        .Select(p => p.EndsWith("steam.exe", StringComparison.OrdinalIgnoreCase) ? p : Path.Combine(p, "steam.exe"))
        .FirstOrDefault(File.Exists) ?? "";

        if (steamExe.Length == 0) return new SteamInstallation("", "", false, false);

        var root = Path.GetDirectoryName(steamExe)!;
        // The Steam root is always searched; the case-insensitive set stops a library listed twice
        // from being scanned twice.
        var libraries = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { root };
        var vdf = Path.Combine(root, "steamapps", "libraryfolders.vdf");
        if (File.Exists(vdf))
        {
            // A read failure leaves only the root library in the set.
            try
            {
                foreach (Match match in Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s*\"([^\"]+)\"", RegexOptions.IgnoreCase))
                {
                    // The VDF escapes backslashes, so "D:\\SteamLibrary" is collapsed to
                    // "D:\SteamLibrary".
                    var path = match.Groups[1].Value.Replace(@"\\", @"\");
                    if (Directory.Exists(path)) libraries.Add(path);
                }
            }
            catch (IOException) { }
        }

        foreach (var library in libraries)
        {
            var manifest = Path.Combine(library, "steamapps", "appmanifest_730.acf");
            if (!File.Exists(manifest)) continue;
            try
            {
                var match = Regex.Match(File.ReadAllText(manifest), "\"installdir\"\\s*\"([^\"]+)\"", RegexOptions.IgnoreCase);
                if (!match.Success) continue;
                var installDir = match.Groups[1].Value;
                // Rejecting separators and dot names keeps the combined path inside
                // steamapps\common.
                if (installDir.Contains('/') || installDir.Contains('\\') || installDir is "." or "..") continue;
                var gamePath = Path.Combine(library, "steamapps", "common", installDir);
                // A manifest without cs2.exe on disk moves the search on to the next library.
                if (File.Exists(Path.Combine(gamePath, "game", "bin", "win64", "cs2.exe")))
                    return new SteamInstallation(steamExe, gamePath, true, true);
            }
            catch (IOException) { }
        }
        return new SteamInstallation(steamExe, "", true, false);
    }
}
