using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenroLor.Desktop.Services;

/// <summary>One saved clip on disk, as the library last saw it.</summary>
internal sealed record ClipFile(string Path, string Game, DateTime Created, long Bytes,
    TimeSpan? Duration, ClipMetadata? Metadata);

/// <summary>A moment inside a clip: its type, its time from the clip's start, and what was read.</summary>
internal sealed class ClipEvent
{
    [JsonPropertyName("type")] public string Type { get; set; } = "";
    [JsonPropertyName("time")] public double Time { get; set; }
    [JsonPropertyName("text")] public string Text { get; set; } = "";

    /// <summary>The rules that saw it, the one that counted it first; absent on older clips.</summary>
    [JsonPropertyName("found_by")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<ScanWitness>? FoundBy { get; set; }
}

/// <summary>The JSON sidecar the engine writes beside each clip ("clip.mp4" → "clip.json").</summary>
internal static class ClipMetadataFile
{
    public static string SidecarPath(string clip) => Path.ChangeExtension(clip, ".json");

    /// <summary>The clip's metadata, or null when it has no readable sidecar.</summary>
    public static ClipMetadata? Read(string clip) => ReadSidecar(clip);

    public static ClipMetadata? ReadSidecar(string clip)
    {
        try
        {
            var file = SidecarPath(clip);
            var metadata = File.Exists(file)
                ? JsonSerializer.Deserialize(File.ReadAllText(file), ClipMetadataJson.Default.ClipMetadata)
                : null;
            metadata?.MergeRepeats();
            return metadata;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public static void WriteSidecar(string clip, ClipMetadata metadata) =>
        File.WriteAllText(SidecarPath(clip), JsonSerializer.Serialize(metadata, ClipMetadataJson.Default.ClipMetadata));
}
