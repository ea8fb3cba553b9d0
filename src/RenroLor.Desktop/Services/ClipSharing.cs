using System.Globalization;
using Avalonia.Media.Imaging;

namespace RenroLor.Desktop.Services;

/// <summary>A share copy that couldn't be made; the message is for the user.</summary>
internal sealed class ShareFailedException(string message) : Exception(message);

/// <summary>A trim or an export that failed; the message is for the user.</summary>
internal sealed class EditFailedException(string message) : Exception(message);

/// <summary>Copies of clips: small ones to share, and clips brought in from elsewhere.</summary>
internal static class ClipSharing
{
    private static string ShareDir => Path.Combine(AppPaths.DataDir, "share");

    /// <summary>
    /// A copy under <paramref name="limitMb"/>, made by the engine: at most <paramref name="maxLines"/>
    /// tall when given, and with the "Made with RenroLor" badge when <paramref name="watermark"/>.
    /// </summary>
    public static async Task<(string Path, double Megabytes)> MakeShareCopyAsync(string path, int limitMb,
        IProgress<int> progress, CancellationToken cancel = default, int maxLines = 0, bool watermark = false)
    {
        if (!File.Exists(AppPaths.EngineExe))
            throw new ShareFailedException("Making a share copy needs the engine (renrolor.exe).");
        Directory.CreateDirectory(ShareDir);
        var output = UniquePath(ShareDir, Path.GetFileNameWithoutExtension(path) + "_share.mp4");
        List<string> args = ["--share", path, output, "--limit-mb", limitMb.ToString(CultureInfo.InvariantCulture)];
        if (maxLines > 0) args.AddRange(["--height", maxLines.ToString(CultureInfo.InvariantCulture)]);
        if (watermark) args.Add("--watermark");

        (string Path, double Megabytes)? done = null;
        var (exit, error) = await EngineCommand.RunAsync(args, e =>
        {
            if (e is ExportProgress p) progress.Report(p.Percent);
            if (e is Exported x) done = (x.Path, x.Megabytes);
        }, cancel);
        if (exit != 0 || done is not { } result || !File.Exists(result.Path))
            throw new ShareFailedException("Couldn't make a share copy: " + (error ?? $"the engine stopped with code {exit}"));
        return result;
    }

    /// <summary>Copies a clip, and its sidecar, into a folder under a free name; the new path.</summary>
    public static string Import(string path, string folder)
    {
        Directory.CreateDirectory(folder);
        var target = UniquePath(folder, Path.GetFileName(path));
        File.Copy(path, target);
        var sidecar = ClipMetadataFile.SidecarPath(path);
        if (File.Exists(sidecar)) File.Copy(sidecar, ClipMetadataFile.SidecarPath(target), overwrite: true);
        return target;
    }

    /// <summary><paramref name="name"/> in the folder, or "name (2)", "name (3)"… when it is taken.</summary>
    public static string UniquePath(string directory, string name)
    {
        var path = Path.Combine(directory, name);
        var stem = Path.GetFileNameWithoutExtension(name);
        var extension = Path.GetExtension(name);
        for (var n = 2; File.Exists(path); n++)
            path = Path.Combine(directory, $"{stem} ({n}){extension}");
        return path;
    }
}

/// <summary>Cuts a clip down, through the engine, into a new clip beside it.</summary>
internal static class ClipEditing
{
    public static async Task<string> TrimAsync(string path, double start, double end)
    {
        if (!File.Exists(AppPaths.EngineExe))
            throw new EditFailedException("Trimming needs the engine (renrolor.exe).");
        var output = ClipSharing.UniquePath(Path.GetDirectoryName(path)!, Path.GetFileNameWithoutExtension(path) + "_trim.mp4");
        string? saved = null;
        var (exit, error) = await EngineCommand.RunAsync(
            ["--trim", path, output, "--from", StudioTools.Number(start), "--to", StudioTools.Number(end)],
            e => { if (e is Trimmed t) saved = t.Path; });
        if (exit != 0 || saved is null || !File.Exists(saved))
            throw new EditFailedException("Couldn't trim the clip: " + (error ?? $"the engine stopped with code {exit}"));
        var meta = ClipMetadataFile.ReadSidecar(path);
        if (meta != null)
        {
            // The moments that are left, and the marks, moved to the new start.
            List<ClipEvent> Cut(List<ClipEvent> events) => events.Where(e => e.Time >= start && e.Time <= end)
                .Select(e => new ClipEvent { Type = e.Type, Time = e.Time - start, Text = e.Text, FoundBy = e.FoundBy }).ToList();
            meta.Events = Cut(meta.Events);
            if (meta.Labels != null) meta.Labels = Cut(meta.Labels);
            meta.Retitle();
            meta.Seconds = end - start;
            if (meta.HasSession) meta.SessionSeconds += start;
            if (meta.UtcStart > 0) meta.UtcStart += (long)Math.Round(start * 1000);
            ClipMetadataFile.WriteSidecar(saved, meta);
        }
        return saved;
    }
}

/// <summary>A frame of a clip as a PNG, made by the engine: cached for the library, or a throwaway for uploads.</summary>
internal static class ThumbnailFile
{
    /// <summary>A PNG of the clip's frame a second in, <paramref name="width"/> wide; null when none could be made.</summary>
    public static async Task<string?> MakeAsync(string clip, int width)
    {
        if (!File.Exists(AppPaths.EngineExe)) return null;
        var png = Path.Combine(Path.GetTempPath(), $"renrolor-{Guid.NewGuid():N}.png");
        return await FrameAsync(clip, png, width) ? png : null;
    }

    public static void Delete(string? png)
    {
        if (png == null) return;
        try { File.Delete(png); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    internal static async Task<bool> FrameAsync(string clip, string png, int width)
    {
        try
        {
            var (exit, _) = await EngineCommand.RunAsync(
                ["--frame", clip, png, "--at", "1", "--width", width.ToString(CultureInfo.InvariantCulture)], _ => { });
            return exit == 0 && File.Exists(png);
        }
        catch (Exception e) when (e is IOException or System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }
}

/// <summary>The clip cards' pictures, kept in the data folder so each clip's frame is made once.</summary>
internal static class Thumbnails
{
    private static string CacheDir => Path.Combine(AppPaths.DataDir, "thumbs");

    public static async Task<Bitmap?> LoadAsync(string clip, int width)
    {
        try
        {
            var info = new FileInfo(clip);
            var png = Path.Combine(CacheDir, $"{Path.GetFileNameWithoutExtension(clip)}-{info.Length:x}-{info.LastWriteTimeUtc.Ticks:x}-{width}.png");
            if (!File.Exists(png))
            {
                Directory.CreateDirectory(CacheDir);
                if (!File.Exists(AppPaths.EngineExe) || !await ThumbnailFile.FrameAsync(clip, png, width)) return null;
            }
            await using var stream = File.OpenRead(png);
            return new Bitmap(stream);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }
}
