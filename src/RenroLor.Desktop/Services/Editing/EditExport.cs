using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace RenroLor.Desktop.Services.Editing;

/// <summary>Render settings for the editor, as labelled in its export panel.</summary>
public sealed record ExportQualityOption(ExportQuality Quality, string Label, string Detail)
{
    /// <summary>
    /// Lets a list bound to these options show the label.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>
/// <c>--montage</c> needs a file on disk, so the edit is planned here and the engine is left to
/// cut, join, scale and encode it — reusing the encoder that already writes highlights.
/// </summary>
internal static class EditExport
{
    public static IReadOnlyList<string> Arguments(
        EditTimeline timeline, string output, ExportQuality quality, int maxLines = 2160,
        ExportRecipe? recipe = null, ExportShape? shape = null)
    {
        var arguments = new List<string> { "--montage", output };
        void Part(string source, double from, double to)
        {
            arguments.Add("--part");
            arguments.Add(string.Create(CultureInfo.InvariantCulture, $"{source}|{from:0.000}|{to:0.000}"));
        }

        // Brand assets render inline with the edited clip — they are parts of the same montage.
        if (recipe?.Brand?.IntroPath is { Length: > 0 } && recipe.IntroSeconds > 0)
        {
            // A brand clip is taken from its own start for the recipe's number of seconds. Parts
            // are added as intro, then segments, then outro.
            Part(recipe.Brand.IntroPath, 0, recipe.IntroSeconds);
        }

        foreach (var segment in timeline.Segments)
        {
            Part(segment.Source, segment.From, segment.To);
        }

        if (recipe?.Brand?.OutroPath is { Length: > 0 } && recipe.OutroSeconds > 0)
        {
            Part(recipe.Brand.OutroPath, 0, recipe.OutroSeconds);
        }

        // Original asks for 2160 lines and leaves the bitrate to the engine. The cap below brings
        // it down to the source.
        var (height, mbps) = quality switch
        {
            ExportQuality.P1080 => ("1080", "16"),
            ExportQuality.P720 => ("720", "8"),
            _ => ("2160", "auto"),
        };

        // Never upscale a source that is smaller than the target it was asked for.
        var cap = Math.Clamp(maxLines, 480, 2160);
        // maxLines is first held to 480–2160. With 1080p asked and maxLines 720, the height
        // becomes 720. With maxLines 300, the cap is 480.
        if (int.Parse(height, CultureInfo.InvariantCulture) > cap)
        {
            height = cap.ToString(CultureInfo.InvariantCulture);
        }

        arguments.AddRange(["--height", height, "--mbps", mbps, "--kind", "edit"]);
        if (recipe is not null)
        {
            // Without a shape, the recipe's flags are those for the original framing.
            arguments.AddRange(recipe.FlagsFor(shape ?? ExportShapes.Original));
        }

        return arguments;
    }

    /// <summary>
    /// One file for every selected shape. Square and vertical re-crop the same kept time, so the
    /// edit is planned once and the engine is run once per shape.
    /// </summary>
    public static async Task<IReadOnlyList<string>> RunAsync(
        EditTimeline timeline, ExportRecipe recipe, int maxLines, Action<int> progress,
        System.Threading.CancellationToken cancel = default)
    {
        Check(timeline);
        // When no shape is picked, one file is still rendered at the original shape.
        var shapes = recipe.Shapes.Count != 0 ? recipe.Shapes : [ExportShapes.Original];
        // Outputs go beside the first segment's source.
        var directory = Path.GetDirectoryName(timeline.Segments[0].Source)!;
        var saved = new List<string>();

        // Each shape renders the full clip again, so progress spans all of them.
        for (var i = 0; i < shapes.Count; i++)
        {
            var output = ClipSharing.UniquePath(directory, ExportRecipe.NameFor(timeline.Segments[0].Source, shapes[i]));
            // Copied so the progress callback keeps this shape's index. With three shapes and the
            // second at 50%, overall progress is (100 + 50) / 3 = 50, by integer division.
            var done = i;
            await RunOneAsync(
                Arguments(timeline, output, recipe.Quality, maxLines, recipe, shapes[i]),
                output,
                percent => progress((done * 100 + percent) / shapes.Count),
                cancel);
            saved.Add(output);
        }

        return saved;
    }

    private static void Check(EditTimeline timeline)
    {
        if (!OperatingSystem.IsWindows() || !File.Exists(AppPaths.EngineExe))
        {
            throw new EditFailedException("Exporting needs renrolor.exe next to the app.");
        }

        // Under a quarter second of kept time counts as nothing to export.
        if (timeline.Segments.Count == 0 || timeline.Duration < 0.25)
        {
            throw new EditFailedException("There's nothing left in the edit to export.");
        }

        foreach (var source in timeline.Sources)
        {
            if (!File.Exists(source.Path))
            {
                throw new EditFailedException(Path.GetFileName(source.Path) + " isn't there any more.");
            }
        }
    }

    private static async Task RunOneAsync(
        IReadOnlyList<string> arguments, string output, Action<int> progress, System.Threading.CancellationToken cancel)
    {
        string? saved = null;
        try
        {
            var (exit, stderr) = await EngineCommand.RunAsync(
                arguments,
                message =>
                {
                    if (message is MontageProgress p)
                    {
                        progress(p.Percent);
                    }

                    if (message is HighlightSaved s)
                    {
                        saved = s.Path;
                    }
                },
                cancel);

            // Success needs all three: exit code 0, a HighlightSaved message, and the file on
            // disk. An exit code of 0 alone is not enough.
            if (exit != 0 || saved is null || !File.Exists(output))
            {
                // The engine's stderr is shown without its highlight prefix. With no stderr, the
                // exit code is reported instead.
                var problem = stderr?.Replace("Highlight failed: ", "") ?? $"the engine exited with code {exit}";
                throw new EditFailedException("Couldn't export the edit: " + problem);
            }
        }
        catch (OperationCanceledException)
        {
            // Don't leave the half-written video behind to be mistaken for a finished export.
            try { File.Delete(output + ".part"); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            // The cancellation still reaches the caller after cleanup, and a failed delete is
            // ignored.
            throw;
        }
    }

    /// <summary>The same folder, a name that can't collide with the source clip's own.</summary>
    public static string OutputFor(EditTimeline timeline)
    {
        var directory = Path.GetDirectoryName(timeline.Segments[0].Source)!;
        return ClipSharing.UniquePath(directory, Path.GetFileNameWithoutExtension(timeline.Segments[0].Source) + "_edit.mp4");
    }

    /// <summary>Renders the timeline to a new clip and returns its path.</summary>
    public static async Task<string> RunAsync(
        EditTimeline timeline, ExportQuality quality, int maxLines, Action<int> progress,
        System.Threading.CancellationToken cancel = default)
    {
        // This overload renders a single file without a recipe, so it adds no brand parts and no
        // shape flags. The file is named by OutputFor.
        if (!OperatingSystem.IsWindows() || !File.Exists(AppPaths.EngineExe))
        {
            throw new EditFailedException("Exporting needs renrolor.exe next to the app.");
        }

        if (timeline.Segments.Count == 0 || timeline.Duration < 0.25)
        {
            throw new EditFailedException("There's nothing left in the edit to export.");
        }

        foreach (var source in timeline.Sources)
        {
            if (!File.Exists(source.Path))
            {
                throw new EditFailedException(Path.GetFileName(source.Path) + " isn't there any more.");
            }
        }

        var output = OutputFor(timeline);
        string? saved = null;
        try
        {
            var (exit, stderr) = await EngineCommand.RunAsync(
                Arguments(timeline, output, quality, maxLines),
                message =>
                {
                    if (message is MontageProgress p)
                    {
                        progress(p.Percent);
                    }

                    if (message is HighlightSaved s)
                    {
                        saved = s.Path;
                    }
                },
                cancel);

            if (exit != 0 || saved is null || !File.Exists(output))
            {
                var problem = stderr?.Replace("Highlight failed: ", "") ?? $"the engine exited with code {exit}";
                throw new EditFailedException("Couldn't export the edit: " + problem);
            }
        }
        catch (OperationCanceledException)
        {
            // Don't leave the half-written video behind to be mistaken for a finished export.
            try { File.Delete(output + ".part"); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }

        return output;
    }

    /// <summary>What the panel offers. <c>Original</c> re-encodes at roughly the source bitrate.</summary>
    public static IReadOnlyList<ExportQualityOption> Qualities { get; } =
    [
        new(ExportQuality.Original, "Original", "Same size as the clip, at a high bitrate"),
        new(ExportQuality.P1080, "1080p", "Up to 1920×1080, 16 Mbps"),
        new(ExportQuality.P720, "720p", "Up to 1280×720, 8 Mbps, quick to upload"),
    ];
}

/// <summary>
/// A saved edit: where the cuts are, so reopening a clip carries on instead of starting over.
///
/// One file per clip, in the app's data folder — the project is an editing convenience, not part
/// of the clip, so deleting a clip should not happen to leave an edit's worth of files behind.
/// </summary>
internal sealed class EditProject
{
    /// <summary>
    /// ToTimeline ignores projects written with a version higher than this.
    /// </summary>
    public const int CurrentVersion = 1;

    [JsonPropertyName("version")]
    public int Version { get; set; } = CurrentVersion;

    [JsonPropertyName("saved")]
    public DateTimeOffset Saved { get; set; }

    [JsonPropertyName("sources")]
    public List<EditProjectSource> Sources { get; set; } = [];

    [JsonPropertyName("segments")]
    public List<EditProjectSegment> Segments { get; set; } = [];

    public static EditProject From(EditTimeline timeline, DateTimeOffset now) => new()
    {
        Sources = timeline.Sources.Select(s => new EditProjectSource { Path = s.Path, Duration = s.Duration }).ToList(),
        Segments = timeline.Segments.Select(s => new EditProjectSegment { Source = s.Source, From = s.From, To = s.To }).ToList(),
        Saved = now,
    };

    public EditTimeline? ToTimeline(string clip, double duration)
    {
        // Null means starting fresh. That happens for a newer format, no segments, the clip
        // missing from the sources, or a duration off by more than half a second.
        if (Version > CurrentVersion || Segments.Count == 0)
        {
            return null;
        }

        // Paths are compared ignoring case.
        var source = Sources.FirstOrDefault(s => string.Equals(s.Path, clip, StringComparison.OrdinalIgnoreCase));
        if (source is null || Math.Abs(source.Duration - duration) > 0.5)
        {
            return null;
        }

        var timeline = new EditTimeline(
            Sources.Select(s => new EditSource(s.Path, s.Duration)),
            Segments.Select(s => new EditSegment(s.Source, s.From, s.To)));
        return timeline.Segments.Count == 0 ? null : timeline;
    }

    public static string FolderIn(string dataDir) => Path.Combine(dataDir, "edits");

    // Per clip, but the clip's own folder would mean a project file appears next to the user's
    // recordings. Keyed by path so the same clip always finds its own.
    public static string PathFor(string dataDir, string clip)
    {
        // The full path in upper case is hashed, so differing case and relative forms of one path
        // share a project file. The first 12 bytes give a 24-character hex name.
        var hash = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(clip).ToUpperInvariant()));
        return Path.Combine(FolderIn(dataDir), Convert.ToHexString(hash, 0, 12).ToLowerInvariant() + ".json");
    }

    public static EditProject? Load(string file)
    {
        try
        {
            // A missing, unreadable or malformed file reads as no saved edit rather than as an
            // error.
            return File.Exists(file) ? JsonSerializer.Deserialize(File.ReadAllText(file), EditProjectJson.Default.EditProject) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    // Written beside the destination and moved over it, so a crash mid-write can't leave a
    // half-file that reads back as "no edit".
    public void Save(string file)
    {
        // The edits folder may not exist before the first save.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var tmp = file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, EditProjectJson.Default.EditProject));
        File.Move(tmp, file, overwrite: true);
    }

    public static void Delete(string file)
    {
        // A failed delete is ignored, because the project is only an editing convenience.
        try { File.Delete(file); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}

internal sealed class EditProjectSource
{
    [JsonPropertyName("path")]
    public string Path { get; set; } = "";

    /// <summary>Kept so a project whose clip has changed underneath it is not applied to the wrong video.</summary>
    [JsonPropertyName("duration")]
    public double Duration { get; set; }
}

internal sealed class EditProjectSegment
{
    [JsonPropertyName("source")]
    public string Source { get; set; } = "";

    [JsonPropertyName("from")]
    public double From { get; set; }

    [JsonPropertyName("to")]
    public double To { get; set; }
}
