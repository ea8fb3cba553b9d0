using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net.Http.Headers;
using System.Runtime.Versioning;
using System.Text.Json;
using Avalonia.Media.Imaging;

namespace RenroLor.Desktop.Services;

/// <summary>
/// Artwork for the configured games: a banner from Steam and the game's own icon, both kept in a
/// cache on disk.
/// </summary>
static class GameArt
{
    /// <summary>Fires for every game whose artwork changed.</summary>
    public static event Action<string>? Changed;

    /// <summary>
    /// Keys are case-insensitive, matching the Distinct in LoadAsync, so "dota 2" and "Dota 2"
    /// share one entry.
    /// </summary>
    static readonly ConcurrentDictionary<string, GameArtwork> Art = new(StringComparer.OrdinalIgnoreCase);

    public static string CacheDir => Path.Combine(AppPaths.DataDir, "art");

    /// <summary>What is on record, or null if there is nothing worth showing.</summary>
    public static GameArtwork? Get(string game) =>
        game != null && Art.TryGetValue(game, out var a) && !a.IsEmpty ? a : null;

    public static void Set(string game, GameArtwork art)
    {
        Art[game] = art;
        Changed?.Invoke(game);
    }

    static readonly HttpClient Http = CreateClient();

    /// <summary>A game Steam had no artwork for is asked about again after a week.</summary>
    static readonly TimeSpan RetryMissing = TimeSpan.FromDays(7);

    public static async Task LoadAsync(IEnumerable<string> games, GameScan scan, bool online,
        CancellationToken cancel = default)
    {
        var names = games.Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // The first pass publishes whatever is on disk before any network request, so cached art
        // shows at once; the second pass fills only the gaps.
        foreach (var name in names)
        {
            cancel.ThrowIfCancellationRequested();
            var banner = Decode(CacheFile(name, "banner.jpg"), 460);
            var icon = Decode(CacheFile(name, "icon.png"), 128);
            if (banner != null || icon != null) Set(name, new GameArtwork(banner, icon));
        }

        foreach (var name in names)
        {
            cancel.ThrowIfCancellationRequested();
            var current = Get(name);
            var banner = current?.Banner;
            var icon = current?.Icon;
            var install = scan.Find(name);

            if (banner == null)
            {
                var file = await FindBannerAsync(name, install, scan.SteamPath, online, cancel);
                banner = file == null ? null : Decode(file, 460);
            }

            if (icon == null && install?.Exe is { } exe && OperatingSystem.IsWindows())
            {
                icon = await IconAsync(name, exe, cancel);
            }

            // Bitmaps are compared by reference. When nothing new was decoded, both sides are the
            // same objects, no Set happens and Changed does not fire.
            if (banner == current?.Banner && icon == current?.Icon) continue;
            Set(name, new GameArtwork(banner, icon));
        }
    }

    [SupportedOSPlatform("windows")]
    static async Task<Bitmap?> IconAsync(string game, string exe, CancellationToken cancel)
    {
        var file = CacheFile(game, "icon.png");
        var done = await Task.Run(() => ShellIcon.SavePng(exe, file, 256), cancel);
        return done ? Decode(file, 128) : null;
    }

    /// <summary>
    /// The cache file for a game's artwork, named after the game with nothing but lower-case
    /// letters and digits: a game called "Half-Life 2" gets "half_life_2".
    /// </summary>
    internal static string CacheFile(string game, string kind)
    {
        // Every character that is not a letter or digit becomes '_', and the ends are trimmed:
        // "Hunt: Showdown 1896" gives "hunt__showdown_1896". Names differing only in punctuation
        // share a file, and an all-punctuation name falls back to "game".
        var safe = new string(game.Select(c => char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : '_')
            .ToArray()).Trim('_');
        return Path.Combine(CacheDir, (safe.Length == 0 ? "game" : safe) + "." + kind);
    }

    /// <summary>The file holding a game's Steam banner, fetched if need be; null if there is none.</summary>
    static async Task<string?> FindBannerAsync(string game, GameInstall? install, string? steamPath,
        bool online, CancellationToken cancel)
    {
        var target = CacheFile(game, "banner.jpg");

        // Steam keeps the banners it has shown in its own cache; a copy from there needs no request.
        var appId = install?.SteamAppId ?? GameLibrary.SteamIds.GetValueOrDefault(game);
        // GetValueOrDefault gives 0 for a game not in the known list, and 0 means no app id.
        if (appId > 0 && steamPath != null)
        {
            var cached = SteamCacheBanner(steamPath, appId);
            if (cached != null)
            {
                try
                {
                    Directory.CreateDirectory(CacheDir);
                    File.Copy(cached, target, true);
                    return target;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // When the copy cannot be written, Steam's own file is used in place.
                    return cached;
                }
            }
        }

        if (!online) return null;

        // A game Steam had no artwork for is remembered, and not asked about again for a week.
        var missing = CacheFile(game, "missing");
        // The marker's age is its write time, so writing it again after another empty answer
        // restarts the week.
        if (File.Exists(missing) && DateTime.UtcNow - File.GetLastWriteTimeUtc(missing) < RetryMissing) return null;

        try
        {
            if (appId <= 0) appId = await FindSteamAppAsync(game, cancel) ?? 0;
            var header = appId > 0 ? await HeaderImageAsync(appId, cancel) : null;
            if (header != null)
            {
                var bytes = await Http.GetByteArrayAsync(header, cancel);
                Directory.CreateDirectory(CacheDir);
                await File.WriteAllBytesAsync(target, bytes, cancel);
                File.Delete(missing);
                return target;
            }
            // Steam answered, and the game has no artwork there: remember that, so it is not asked again.
            Directory.CreateDirectory(CacheDir);
            // This is also reached when search found no exact match, since then appId stays 0 and
            // no header is requested.
            await File.WriteAllTextAsync(missing, "", cancel);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException
            or JsonException or UnauthorizedAccessException)
        {
            // no network, a changed API or an unwritable disk all mean the same: no banner
        }
        return null;
    }

    /// <summary>
    /// The header Steam keeps in its library cache: the flat file, else one inside the game's own
    /// folder there.
    /// </summary>
    internal static string? SteamCacheBanner(string steamPath, int appId)
    {
        var cache = Path.Combine(steamPath, "appcache", "librarycache");
        var flat = Path.Combine(cache, $"{appId}_header.jpg");
        if (File.Exists(flat)) return flat;

        var folder = Path.Combine(cache, appId.ToString(CultureInfo.InvariantCulture));
        if (!Directory.Exists(folder)) return null;
        var options = new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 2, IgnoreInaccessible = true };
        return Directory.EnumerateFiles(folder, "header.jpg", options).FirstOrDefault();
    }

    static async Task<int?> FindSteamAppAsync(string game, CancellationToken cancel)
    {
        var url = "https://store.steampowered.com/api/storesearch/?term=" +
                  Uri.EscapeDataString(game) + "&l=english&cc=US";
        return ParseStoreSearch(await Http.GetStringAsync(url, cancel), game);
    }

    static async Task<string?> HeaderImageAsync(int appId, CancellationToken cancel)
    {
        var url = $"https://store.steampowered.com/api/appdetails?appids={appId}&filters=basic";
        return ParseHeaderImage(await Http.GetStringAsync(url, cancel), appId);
    }

    /// <summary>The appid of the first search result that is exactly this game.</summary>
    internal static int? ParseStoreSearch(string json, string game)
    {
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array) return null;
        var wanted = GameLibrary.Normalize(game);
        foreach (var item in items.EnumerateArray())
        {
            if (!item.TryGetProperty("name", out var name) || name.ValueKind != JsonValueKind.String) continue;
            // Search matches generously: "Left 4 Dead" also finds "Left 4 Dead 2", which would
            // give a game a banner of somebody else's game.
            if (GameLibrary.Normalize(name.GetString() ?? "") != wanted) continue;
            // An exact name match without an integer id does not end the search; later items are
            // still tried.
            if (item.TryGetProperty("id", out var id) && id.TryGetInt32(out var appId)) return appId;
        }
        return null;
    }

    /// <summary>The game's own header image, from Steam's store API.</summary>
    internal static string? ParseHeaderImage(string json, int appId)
    {
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty(appId.ToString(CultureInfo.InvariantCulture), out var entry)) return null;
        if (!entry.TryGetProperty("success", out var ok) || ok.ValueKind != JsonValueKind.True) return null;
        if (!entry.TryGetProperty("data", out var data) || !data.TryGetProperty("header_image", out var header)) return null;
        var url = header.GetString();
        // Only an absolute https URL is fetched; anything else counts as no header.
        return Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps ? url : null;
    }

    static Bitmap? Decode(string path, int width)
    {
        if (!File.Exists(path)) return null;
        try
        {
            using var stream = File.OpenRead(path);
            return Bitmap.DecodeToWidth(stream, width, BitmapInterpolationMode.HighQuality);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                        or ArgumentException or InvalidOperationException)
        {
            return null; // a corrupt cache entry is just no artwork
        }
    }

    static HttpClient CreateClient()
    {
        // A request that runs past 20 seconds throws TaskCanceledException, which FindBannerAsync
        // treats as no banner.
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("RenroLor", UpdateFeed.CurrentVersion.ToString()));
        return client;
    }
}
