using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace RenroLor.Desktop.Services;

/// <summary>A release on GitHub: its version, notes, page and the zip to download.</summary>
internal sealed record UpdateRelease(Version Version, string? Notes, string PageUrl, string AssetName, string DownloadUrl);

/// <summary>An update that can't be checked, downloaded or installed; the message is for the user.</summary>
internal sealed class UpdateException(string message) : Exception(message);

/// <summary>Looks on GitHub for a newer release and downloads it.</summary>
internal static class UpdateFeed
{
    public const string DefaultRepo = "elvinix/RenroLor";

    /// <summary>GitHub's API; RENROLOR_GITHUB_API points it elsewhere (a mirror, or a test server on this PC).</summary>
    private static string Api =>
        (Environment.GetEnvironmentVariable("RENROLOR_GITHUB_API") is { Length: > 0 } api ? api : "https://api.github.com").TrimEnd('/');

    public static Version CurrentVersion { get; } =
        typeof(UpdateFeed).Assembly.GetName().Version is { } v ? new Version(v.Major, v.Minor, Math.Max(0, v.Build)) : new Version(0, 0, 0);

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>The latest release when it is newer than this one; null when this one is the latest.</summary>
    public static async Task<UpdateRelease?> CheckAsync(string repo, string token, CancellationToken cancel)
    {
        using var request = Request(HttpMethod.Get, $"{Api}/repos/{repo}/releases/latest", token, "application/vnd.github+json");
        HttpResponseMessage response;
        try
        {
            response = await Http.SendAsync(request, cancel);
        }
        catch (HttpRequestException e)
        {
            throw new UpdateException("Couldn't reach GitHub: " + e.Message);
        }
        using (response)
        {
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                throw new UpdateException($"{repo} has no releases, or it is private and needs a token.");
            if (!response.IsSuccessStatusCode)
                throw new UpdateException($"GitHub answered {(int)response.StatusCode}. Try again later.");
            var json = JsonNode.Parse(await response.Content.ReadAsStringAsync(cancel));
            var tag = json?["tag_name"]?.GetValue<string>() ?? "";
            if (!Version.TryParse(tag.TrimStart('v', 'V'), out var version))
                throw new UpdateException($"The latest release, \"{tag}\", has no version number.");
            var asset = json?["assets"]?.AsArray().FirstOrDefault(a =>
                a?["name"]?.GetValue<string>().EndsWith(".zip", StringComparison.OrdinalIgnoreCase) == true);
            if (asset == null)
                throw new UpdateException($"Release {tag} has no zip to install.");
            var release = new UpdateRelease(version, json?["body"]?.GetValue<string>(),
                json?["html_url"]?.GetValue<string>() ?? $"https://github.com/{repo}/releases",
                Path.GetFileName(asset["name"]!.GetValue<string>()),
                // A private repository's files come from the API address, with the token.
                token.Length > 0 ? asset["url"]?.GetValue<string>() ?? "" : asset["browser_download_url"]?.GetValue<string>() ?? "");
            return version > CurrentVersion ? release : null;
        }
    }

    public static async Task DownloadAsync(UpdateRelease release, string token, string zipPath,
        IProgress<double> progress, CancellationToken cancel)
    {
        using var request = Request(HttpMethod.Get, release.DownloadUrl, token, "application/octet-stream");
        try
        {
            using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel);
            if (!response.IsSuccessStatusCode)
                throw new UpdateException($"The download failed: GitHub answered {(int)response.StatusCode}.");
            Directory.CreateDirectory(Path.GetDirectoryName(zipPath)!);
            var total = response.Content.Headers.ContentLength ?? 0;
            await using var source = await response.Content.ReadAsStreamAsync(cancel);
            await using var file = File.Create(zipPath);
            var buffer = new byte[81920];
            long done = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, cancel)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, read), cancel);
                done += read;
                if (total > 0) progress.Report((double)done / total);
            }
        }
        catch (HttpRequestException e)
        {
            throw new UpdateException("The download failed: " + e.Message);
        }
    }

    private static HttpRequestMessage Request(HttpMethod method, string url, string token, string accept)
    {
        var request = new HttpRequestMessage(method, url);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(accept));
        request.Headers.UserAgent.Add(new ProductInfoHeaderValue("RenroLor", CurrentVersion.ToString(3)));
        if (token.Length > 0) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return request;
    }
}

/// <summary>Unpacks a release zip and puts its files in place of the running ones.</summary>
internal static class UpdateInstaller
{
    private const string OldSuffix = ".old";

    /// <summary>Deletes the files the last install moved aside; they were in use then.</summary>
    public static void CleanUp(string appDir)
    {
        foreach (var old in Directory.EnumerateFiles(appDir, "*" + OldSuffix, SearchOption.AllDirectories))
        {
            try { File.Delete(old); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Unpacks into a fresh staging folder; returns the folder that holds RenroLor.exe.</summary>
    public static string Unpack(string zip, string stagingDir)
    {
        if (Directory.Exists(stagingDir)) Directory.Delete(stagingDir, true);
        try
        {
            ZipFile.ExtractToDirectory(zip, stagingDir);
        }
        catch (InvalidDataException)
        {
            throw new UpdateException("That file isn't a zip RenroLor can open.");
        }
        var exe = Directory.EnumerateFiles(stagingDir, "RenroLor.exe", SearchOption.AllDirectories)
            .OrderBy(p => p.Length).FirstOrDefault()
            ?? throw new UpdateException("That zip doesn't hold RenroLor.exe, so it isn't a RenroLor release.");
        return Path.GetDirectoryName(exe)!;
    }

    /// <summary>The file version of an exe, or null when it has none.</summary>
    public static Version? VersionOf(string exePath)
    {
        try
        {
            var info = FileVersionInfo.GetVersionInfo(exePath);
            return info.FileMajorPart + info.FileMinorPart + info.FileBuildPart > 0
                ? new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart)
                : null;
        }
        catch (Exception e) when (e is IOException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Copies the new files over the app's; a file in use is renamed aside first.</summary>
    public static void Install(string unpackedDir, string appDir)
    {
        foreach (var source in Directory.EnumerateFiles(unpackedDir, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(appDir, Path.GetRelativePath(unpackedDir, source));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            if (File.Exists(target)) File.Move(target, target + OldSuffix, overwrite: true);
            File.Copy(source, target);
        }
    }
}

/// <summary>A GitHub token kept with Windows' data protection, so only this user on this PC can read it.</summary>
internal static class UpdateToken
{
    public static string Protect(string token)
    {
        if (token.Length == 0) return "";
        if (!OperatingSystem.IsWindows())
            throw new CryptographicException("Only Windows can keep the token protected.");
        return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser));
    }

    /// <summary>The token, or "" when there is none or it can't be read here.</summary>
    public static string Unprotect(string stored)
    {
        if (stored.Length == 0 || !OperatingSystem.IsWindows()) return "";
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception e) when (e is CryptographicException or FormatException)
        {
            return "";
        }
    }
}
