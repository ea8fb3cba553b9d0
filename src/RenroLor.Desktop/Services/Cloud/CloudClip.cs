/*
 * Builds an immutable record of one cloud clip from a parsed JSON object, substituting a default
 * for each field the JSON lacks so callers never receive null except for LocalId.
 */
using System.Text.Json.Nodes;

namespace RenroLor.Desktop.Services.Cloud;

/// <summary>
/// One clip as the cloud sees it.
/// </summary>
internal sealed record CloudClip(
    string Id,
    string Code,
    string? LocalId,
    string Title,
    string Game,
    long Recorded,
    double Seconds,
    long Size,
    bool Uploaded,
    bool Thumb,
    string Visibility,
    bool Featured,
    int Views
) {
    /// <summary>
    /// A null node, a missing key or a JSON null gives "" for strings, 0 or false otherwise, and
    /// "private" for Visibility. A key whose value has another JSON type is not defaulted, because
    /// GetValue throws.
    /// </summary>
    public static CloudClip From(JsonNode? n) => new(
        Id: n?["id"]?.GetValue<string>() ?? "",
        Code: n?["code"]?.GetValue<string>() ?? "",
        LocalId: n?["localId"]?.GetValue<string>(),
        Title: n?["title"]?.GetValue<string>() ?? "",
        Game: n?["game"]?.GetValue<string>() ?? "",
        Recorded: n?["recorded"]?.GetValue<long>() ?? 0,
        Seconds: n?["seconds"]?.GetValue<double>() ?? 0,
        Size: n?["size"]?.GetValue<long>() ?? 0,
        Uploaded: n?["uploaded"]?.GetValue<bool>() ?? false,
        Thumb: n?["thumb"]?.GetValue<bool>() ?? false,
        Visibility: n?["visibility"]?.GetValue<string>() ?? "private",
        Featured: n?["featured"]?.GetValue<bool>() ?? false,
        Views: n?["views"]?.GetValue<int>() ?? 0
    );
}
