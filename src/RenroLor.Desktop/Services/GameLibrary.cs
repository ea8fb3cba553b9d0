using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RenroLor.Desktop.Services;

/// <summary>The games RenroLor knows, matched against whatever is installed on the machine.</summary>
internal static partial class GameLibrary
{
    /// <summary>Display name to the executables that identify it. Executable names are the one
    /// identity every store agrees on, where display names are localised and carry trademark glyphs.</summary>
    public static readonly IReadOnlyDictionary<string, string[]> Executables =
        new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["The Finals"] = ["Discovery.exe"],
            ["Overwatch"] = ["Overwatch.exe"],
            ["Battlefield 6"] = ["bf6.exe"],
            ["Counter-Strike 2"] = ["cs2.exe"],
            ["Dota 2"] = ["dota2.exe"],
            ["League of Legends"] = ["League of Legends.exe"],
            ["Rocket League"] = ["RocketLeague.exe"],
            ["Team Fortress 2"] = ["tf_win64.exe", "tf.exe"],
            ["Valorant"] = ["VALORANT-Win64-Shipping.exe"],
            ["Fortnite"] = ["FortniteClient-Win64-Shipping.exe"],
            ["Apex Legends"] = ["r5apex.exe", "r5apex_dx12.exe"],
            ["PUBG"] = ["TslGame.exe"],
            ["Marvel Rivals"] = ["Marvel-Win64-Shipping.exe"],
            ["Rainbow Six Siege"] = ["RainbowSix.exe", "RainbowSix_Vulkan.exe", "RainbowSix_DX11.exe"],
            ["Call of Duty"] = ["cod.exe", "cod24-cod.exe", "cod25-cod.exe"],
            ["Delta Force"] = ["DeltaForceClient-Win64-Shipping.exe"],
            ["Deadlock"] = ["deadlock.exe", "project8.exe"],
            ["Halo Infinite"] = ["HaloInfinite.exe"],
            ["Halo MCC"] = ["MCC-Win64-Shipping.exe", "MCCWinStore-Win64-Shipping.exe"],
            ["Battlefield 2042"] = ["BF2042.exe"],
            ["Battlefield V"] = ["bfv.exe"],
            ["Battlefield 1"] = ["bf1.exe"],
            ["Battlefield 4"] = ["bf4.exe", "bf4_x86.exe"],                    // x64 build, then x86
            ["Paladins"] = ["Paladins.exe"],
            ["Splitgate"] = ["PortalWars2-Win64-Shipping.exe", "PortalWars-Win64-Shipping.exe"],
            ["ARC Raiders"] = ["PioneerGame.exe"],
            ["Escape from Tarkov"] = ["EscapeFromTarkov.exe"],
            ["Helldivers 2"] = ["helldivers2.exe"],
            ["Deep Rock Galactic"] = ["FSD-Win64-Shipping.exe"],
            ["Hunt: Showdown 1896"] = ["HuntGame.exe"],
            ["Roblox"] = ["RobloxPlayerBeta.exe"],                             // Shared by Bloxstrap and Fishstrap
            ["Minecraft"] = ["Minecraft.Windows.exe"],
        };

    /// <summary>Display name to Steam app id.</summary>
    public static readonly IReadOnlyDictionary<string, int> SteamIds =
        new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["The Finals"] = 2073850,
            ["Overwatch"] = 2357570,
            ["Battlefield 6"] = 2807960,
            ["Counter-Strike 2"] = 730,
            ["Dota 2"] = 570,
            ["Rocket League"] = 252950,
            ["Apex Legends"] = 1172470,
            ["PUBG"] = 578080,
            ["Marvel Rivals"] = 2767030,
            ["Rainbow Six Siege"] = 359550,
            ["Call of Duty"] = 1938090,
            ["Delta Force"] = 2507950,
            ["Deadlock"] = 1422450,
            ["Halo Infinite"] = 1240440,
            ["Team Fortress 2"] = 440,
            ["Halo MCC"] = 976730,
            ["Battlefield 2042"] = 1517290,
            ["Battlefield V"] = 1238810,
            ["Battlefield 1"] = 1238840,
            ["Battlefield 4"] = 1238860,
            ["Paladins"] = 444090,
            ["Splitgate"] = 2918300,
            ["ARC Raiders"] = 1808500,
            ["Hunt: Showdown 1896"] = 594650,
            ["Helldivers 2"] = 553850,
            ["Deep Rock Galactic"] = 548430,
        };

    /// <summary>Display name to the other names a store can use for the same game. Registry
    /// entries and launcher manifests name games in the store's own wording. Strictly
    /// one-directional: a match always returns the game under its own name.</summary>
    private static readonly IReadOnlyDictionary<string, string[]> Aliases =
        new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["Overwatch"] = ["Overwatch 2"],
            ["Counter-Strike 2"] = ["Counter-Strike Global Offensive"],
            ["Rainbow Six Siege"] = ["Tom Clancy's Rainbow Six Siege", "Tom Clancy's Rainbow Six Siege X", "Rainbow Six Siege X"],
            ["PUBG"] = ["PUBG: Battlegrounds", "PlayerUnknown's Battlegrounds"],
            ["Call of Duty"] = ["Call of Duty HQ", "Call of Duty Modern Warfare III", "Call of Duty Black Ops 6", "Call of Duty Black Ops 7", "Call of Duty Warzone"],
            ["Delta Force"] = ["Delta Force Hawk Ops"],
            ["Halo MCC"] = ["Halo: The Master Chief Collection", "Halo The Master Chief Collection"],
            ["Battlefield 1"] = ["Battlefield 1 Revolution"],
            ["Battlefield 4"] = ["Battlefield 4 Premium Edition"],
            ["Splitgate"] = ["Splitgate 2", "Splitgate: Arena Reloaded", "Splitgate Arena Reloaded"],
            ["Hunt: Showdown 1896"] = ["Hunt Showdown", "Hunt: Showdown"],
            ["Helldivers 2"] = ["HELLDIVERS 2"],
            ["Roblox"] = ["Roblox Player"],
            ["Minecraft"] = ["Minecraft for Windows", "Minecraft Bedrock"],
        };

    /// <summary>Folded identity for matching: letters and digits only, lower-cased, so
    /// punctuation and trademark glyphs do not keep two spellings of a name apart.</summary>
    public static string Normalize(string name) =>
        new string(name.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

    internal static string? Match(IReadOnlyList<GameTarget> games, string? displayName, string? exe = null)
    {
        // The executable outranks the display name: it is an identity, and display names are localised and carry trademark glyphs.
        var exeName = string.IsNullOrEmpty(exe) ? null : exe.Split('\\', '/')[^1];
        if (exeName is not null)
        {
            // Games are tried in list order; if two targets share an executable, the first one
            // listed claims it.
            foreach (var game in games)
                if (game.Executables.Any(e => string.Equals(e, exeName, StringComparison.OrdinalIgnoreCase)))
                    return game.Name;
        }

        if (string.IsNullOrWhiteSpace(displayName))
            return null;
        var key = Normalize(displayName);
        // A name made only of punctuation or glyphs folds to "", and is treated as no name rather
        // than matched.
        if (key.Length == 0)
            return null;
        foreach (var game in games)
        {
            if (Normalize(game.Name) == key)
                return game.Name;
            // Aliases are looked up by the target's own name, so a store name such as "PUBG:
            // Battlegrounds" still returns "PUBG".
            if (Aliases.TryGetValue(game.Name, out var alias) && alias.Any(name => Normalize(name) == key))
                return game.Name;
        }
        return null;
    }

    // MARK: Scan

    public static GameScan Scan(IReadOnlyList<GameTarget> games)
    {
        // Every source read here is Windows-only; on other systems the scan reports Unknown rather
        // than an empty result.
        if (!OperatingSystem.IsWindows())
            return GameScan.Unknown;
        var found = new Dictionary<string, GameInstall>(StringComparer.OrdinalIgnoreCase);

        var steam = SteamPath();
        // The order of the scanners sets precedence. Remember keeps the first source's details, so
        // Steam's folder and exe outrank Epic's, Epic's outrank the uninstall registry's, and so
        // on down the list.
        Action[] scanners =
        [
            () => { foreach (var i in ScanSteam(steam, games)) Remember(i); },
            () => { foreach (var i in ScanEpic(games)) Remember(i); },
            () => { foreach (var i in ScanUninstallEntries(games)) Remember(i); },
            () => { foreach (var i in ScanXbox(games)) Remember(i); },
            () => { foreach (var i in ScanRoblox(games)) Remember(i); },
            () => { foreach (var i in ScanStorePackages(games)) Remember(i); },
        ];
        foreach (var scanner in scanners)
        {
            // Each scanner is a lazy iterator, so an exception mid-walk drops only that scanner's
            // remaining hits. Installs it already yielded stay remembered.
            try { scanner(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or JsonException)
            {
                // Best-effort by design: one unreadable registry branch or manifest drops that branch's hits, not the rest
            }
        }

        // Executables are located after the scan, for installs whose source named only a folder.
        foreach (var (name, install) in found.ToList())
        {
            // An exe that was already found and still exists is kept; only missing or stale ones
            // are searched for.
            if (install.Exe is string exe && File.Exists(exe))
                continue;
            var target = games.FirstOrDefault(g => g.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            // An install with no folder keeps whatever Exe it had, because there is nothing to
            // search.
            if (target is not null && install.Folder is string folder)
                found[name] = install with { Exe = FindExe(folder, target.Executables) };
        }

        // Steam app ids for games found through other sources, taken from the known list.
        foreach (var (name, install) in found.ToList())
            if (install.SteamAppId is null && SteamIds.TryGetValue(name, out var steamId))
                found[name] = install with { SteamAppId = steamId };

        return new GameScan(found, steam, true);

        // A game found by several sources keeps the first source's details and fills in what it lacked.
        void Remember(GameInstall install)
        {
            if (found.TryGetValue(install.Name, out var known))
                found[install.Name] = known with
                {
                    Folder = known.Folder ?? install.Folder,
                    Exe = known.Exe ?? install.Exe,
                    SteamAppId = known.SteamAppId ?? install.SteamAppId,
                };
            else
                found[install.Name] = install;
        }
    }

    // MARK: Steam

    /// <summary>
    /// Steam's install path from the registry: the per-user key first, then the machine-wide one.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static string? SteamPath()
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
        var steam = key?.GetValue("SteamPath") as string;
        if (string.IsNullOrEmpty(steam))
        {
            using var machineKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Valve\Steam");
            steam = machineKey?.GetValue("InstallPath") as string;
        }
        // The registry may hold forward slashes, as in "c:/program files (x86)/steam"; they are
        // converted and the path made absolute.
        return string.IsNullOrEmpty(steam) ? null : Path.GetFullPath(steam.Replace('/', Path.DirectorySeparatorChar));
    }

    private static IEnumerable<GameInstall> ScanSteam(string? steam, IReadOnlyList<GameTarget> games)
    {
        if (steam is null)
            yield break;
        // The main Steam folder usually also appears in libraryfolders.vdf; the case-insensitive
        // Distinct below keeps it from being scanned twice.
        var roots = new List<string> { steam };
        var libraries = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
        if (File.Exists(libraries))
            roots.AddRange(ParseLibraryFolders(File.ReadAllText(libraries)));

        // SteamIds is inverted here, so every app id in it must be unique; a repeated id makes
        // ToDictionary throw and the Steam scan finds nothing.
        var byId = SteamIds.ToDictionary(kv => kv.Value, kv => kv.Key);
        foreach (var root in roots.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var apps = Path.Combine(root, "steamapps");
            if (!Directory.Exists(apps))
                continue;
            foreach (var manifest in Directory.EnumerateFiles(apps, "appmanifest_*.acf"))
            {
                // The manifest's display name is only consulted when the app id is not in the
                // known list, or the game it maps to is not being looked for.
                if (ParseAppManifest(File.ReadAllText(manifest)) is not var (appId, dname, installdir))
                    continue;
                // Known games are identified by their Steam app id; the manifest's
                // name remains the fallback for editions with differing ids.
                var match = byId.TryGetValue(appId, out var known) && games.Any(g => g.Name.Equals(known, StringComparison.OrdinalIgnoreCase))
                    ? known
                    : Match(games, dname);
                if (match is null)
                    continue;
                // The folder is only recorded if it exists on disk. The exe is left null for the
                // search after the scan.
                var folder = installdir.Length > 0 ? Path.Combine(apps, "common", installdir) : null;
                yield return new GameInstall(match, "Steam", folder is not null && Directory.Exists(folder) ? folder : null, null, appId);
            }
        }
    }

    [GeneratedRegex("\"path\"\\s+\"([^\"]+)\"", RegexOptions.IgnoreCase)]
    private static partial Regex LibraryPath();
    /// <summary>The library directories named by libraryfolders.vdf, backslashes unescaped.</summary>
    internal static IReadOnlyList<string> ParseLibraryFolders(string vdf) =>
        LibraryPath().Matches(vdf)
            .Select(m => m.Groups[1].Value.Replace("\\\\", "\\"))
            .ToList();

    /// <summary>appid, name and installdir from an appmanifest; null when it carries no numeric appid.</summary>
    internal static (int AppId, string Name, string InstallDir)? ParseAppManifest(string acf)
    {
        if (!int.TryParse(AcfValue(acf, "appid"), out var appId))
            return null;
        return (appId, AcfValue(acf, "name") ?? "", AcfValue(acf, "installdir") ?? "");
    }

    private static string? AcfValue(string acf, string key)
    {
        // The first quoted "key" followed by a quoted value wins, wherever it sits in the file and
        // whatever its case.
        var match = Regex.Match(acf, $"\"{Regex.Escape(key)}\"" + "\\s+\"([^\"]*)\"", RegexOptions.IgnoreCase);
        return match.Success ? match.Groups[1].Value.Replace("\\\\", "\\") : null;
    }

    // MARK: Epic Games

    /// <summary>Epic records each install as a .item manifest in ProgramData, naming the game,
    /// its install folder and its launch executable.</summary>
    private static IEnumerable<GameInstall> ScanEpic(IReadOnlyList<GameTarget> games)
    {
        var manifests = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Epic", "EpicGamesLauncher", "Data", "Manifests");
        if (!Directory.Exists(manifests))
            yield break;
        foreach (var file in Directory.EnumerateFiles(manifests, "*.item"))
        {
            if (ParseEpicManifest(File.ReadAllText(file)) is not var (name, location, launch))
                continue;
            var match = Match(games, name, launch);
            if (match is null)
                continue;
            // LaunchExecutable is relative to InstallLocation. A missing folder or exe is recorded
            // as null rather than as a path that does not exist.
            var exe = launch.Length > 0 ? Path.Combine(location, launch) : null;
            yield return new GameInstall(match, "Epic Games", Directory.Exists(location) ? location : null,
                exe is not null && File.Exists(exe) ? exe : null, null);
        }
    }

    internal static (string Name, string Path, string Launch)? ParseEpicManifest(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        string Text(string key) => root.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        // This check must come before any call to Text, because TryGetProperty throws on a root
        // that is not an object, such as an array.
        if (root.ValueKind != JsonValueKind.Object)
            return null;
        var location = Text("InstallLocation");
        return location.Length == 0 ? null : (Text("DisplayName"), location, Text("LaunchExecutable").Replace('/', Path.DirectorySeparatorChar));
    }

    // MARK: Uninstall registry - where EA, Ubisoft, Battle.net and installed titles all publish their install paths

    private static IEnumerable<GameInstall> ScanUninstallEntries(IReadOnlyList<GameTarget> games)
    {
        if (!OperatingSystem.IsWindows())
            yield break;
        foreach (var entry in UninstallEntries())
        {
            // DisplayIcon usually names the game's own executable.
            var icon = IconPath(entry.DisplayIcon);
            // The icon's exe only takes part in matching when the file exists, so a stale
            // DisplayIcon cannot claim a game.
            var iconPath = icon is not null && File.Exists(icon) ? icon : null;
            // The executable the icon names outranks the display name, which is localised and carries trademark glyphs.
            var match = Match(games, entry.Name, iconPath);
            if (match is not null)
            {
                var install = entry.Location.Length > 0 && Directory.Exists(entry.Location) ? entry.Location : null;
                // Without a recorded install path, the executable's folder stands in
                install ??= iconPath is not null ? Path.GetDirectoryName(iconPath) : null;
                yield return new GameInstall(match, StoreFor(entry.Publisher, entry.Key), install, iconPath);
            }
        }
    }

    [SupportedOSPlatform("windows")]
    private static IEnumerable<(string Key, string Name, string Location, string DisplayIcon, string Publisher)> UninstallEntries()
    {
        (Microsoft.Win32.RegistryKey Root, string Path)[] branches =
        [
            (Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
            (Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
            (Microsoft.Win32.Registry.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
        ];
        foreach (var (root, branch) in branches)
        {
            using var key = root.OpenSubKey(branch);
            if (key is null)
                continue;
            foreach (var sub in key.GetSubKeyNames())
            {
                using var app = key.OpenSubKey(sub);
                // Entries without a DisplayName are skipped before any other value is read.
                if (app?.GetValue("DisplayName") is not string name)
                    continue;
                yield return (sub, name,
                    app.GetValue("InstallLocation") as string ?? "",
                    app.GetValue("DisplayIcon") as string ?? "",
                    app.GetValue("Publisher") as string ?? "");
            }
        }
    }

    /// <summary>The executable path in a DisplayIcon value, which may carry quotes and a trailing
    /// ",index"; null when the path is not an .exe.</summary>
    internal static string? IconPath(string displayIcon)
    {
        if (string.IsNullOrWhiteSpace(displayIcon))
            return null;
        var path = displayIcon.Trim();
        var comma = path.LastIndexOf(',');
        // The suffix is stripped only when it parses as an integer. "C:\G\game.exe,0" becomes
        // "C:\G\game.exe", while a comma inside a folder name stays.
        if (comma > 0 && int.TryParse(path[(comma + 1)..].Trim(), out _))
            path = path[..comma];
        // Quotes are trimmed after the index is removed, so "\"C:\G\game.exe\",-101" also ends as
        // C:\G\game.exe.
        path = path.Trim().Trim('"');
        return path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? path : null;
    }
    // MARK: Store mapping

    internal static string StoreFor(string publisher, string key)
    {
        // Registry key prefixes are checked before the publisher and the first hit wins. A "Steam
        // App 730" key is Steam whatever publisher it names.
        if (key.StartsWith("Steam App", StringComparison.OrdinalIgnoreCase)) return "Steam";
        if (key.StartsWith("Uplay Install", StringComparison.OrdinalIgnoreCase)) return "Ubisoft Connect";
        if (key.StartsWith("Riot Game", StringComparison.OrdinalIgnoreCase)) return "Riot";
        var p = publisher.ToLowerInvariant();
        if (p.Contains("blizzard") || p.Contains("activision")) return "Battle.net";
        if (p.Contains("electronic arts")) return "EA app";
        if (p.Contains("riot")) return "Riot";
        if (p.Contains("ubisoft")) return "Ubisoft Connect";
        if (p.Contains("battlestate")) return "BSG Launcher";
        if (p.Contains("roblox")) return "Roblox";
        return "Installed";
    }

    // MARK: Xbox app - every fixed drive, not just the launch drive

    private static IEnumerable<GameInstall> ScanXbox(IReadOnlyList<GameTarget> games)
    {
        foreach (var drive in DriveInfo.GetDrives())
        {
            // Removable, network and not-ready drives are skipped, so an empty card reader or a
            // sleeping share is never touched.
            if (drive.DriveType != DriveType.Fixed || !drive.IsReady)
                continue;
            var games_root = Path.Combine(drive.RootDirectory.FullName, "XboxGames");
            if (!Directory.Exists(games_root))
                continue;
            foreach (var folder in Directory.EnumerateDirectories(games_root))
            {
                var content = Path.Combine(folder, "Content");
                var installFolder = Directory.Exists(content) ? content : folder;
                var nameMatch = Match(games, Path.GetFileName(folder));
                // A known executable, searched two levels deep, identifies the game first
                var exe = FindExe(installFolder, games.SelectMany(g => g.Executables).ToList(), 2);
                var match = exe is not null ? Match(games, null, exe) : null;
                // Failing that, the folder's own name.
                match ??= nameMatch;
                if (match is not null)
                    yield return new GameInstall(match, "Xbox app", installFolder, exe);
            }
        }
    }

    // MARK: Executable search

    /// <summary>The first executable under the folder, up to depth levels down, whose file name is one of the given names.</summary>
    internal static string? FindExe(string folder, IReadOnlyCollection<string> names, int depth = 4)
    {
        if (names.Count == 0 || !Directory.Exists(folder))
            return null;
        var options = new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = depth, IgnoreInaccessible = true, MatchCasing = MatchCasing.CaseInsensitive };
        try
        {
            foreach (var path in Directory.EnumerateFiles(folder, "*.exe", options))
            {
                var name = Path.GetFileName(path);
                if (names.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)))
                    return path;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        return null;
    }

    private static IEnumerable<GameInstall> ScanRoblox(IReadOnlyList<GameTarget> games)
    {
        var roblox = games.FirstOrDefault(g => g.Name.Equals("Roblox", StringComparison.OrdinalIgnoreCase));
        if (roblox is null)
            yield break;
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Only one Roblox install is reported. The plain Roblox folder is tried before the
        // Bloxstrap and Fishstrap ones, and the first launcher with a build wins.
        foreach (var launcher in new[] { "Roblox", "Bloxstrap", "Fishstrap" })
        {
            var versions = Path.Combine(local, launcher, "Versions");
            if (!Directory.Exists(versions))
                continue;
            // Build folders accumulate one per update; the most recently written one is taken.
            var exe = Directory.EnumerateDirectories(versions)
                .Select(d => Path.Combine(d, "RobloxPlayerBeta.exe"))
                .Where(File.Exists)
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault();
            if (exe is not null)
            {
                yield return new GameInstall(roblox.Name, "Roblox", Path.GetDirectoryName(exe), exe);
                yield break;
            }
        }
    }

    private static IEnumerable<GameInstall> ScanStorePackages(IReadOnlyList<GameTarget> games)
    {
        if (!OperatingSystem.IsWindows() || !games.Any(g => g.Name.Equals("Minecraft", StringComparison.OrdinalIgnoreCase)))
            yield break;
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
            @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages");
        if (key is null)
            yield break;
        // Any registered Minecraft UWP package counts as one install
        if (key.GetSubKeyNames().Any(n => n.StartsWith("Microsoft.MinecraftUWP_", StringComparison.OrdinalIgnoreCase)))
            yield return new GameInstall("Minecraft", "Microsoft Store", null, null);
    }
}
