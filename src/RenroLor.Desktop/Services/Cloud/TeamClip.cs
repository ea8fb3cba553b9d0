namespace RenroLor.Desktop.Services.Cloud;

using System.Text.Json.Nodes;

/// <summary>
/// One clip in a team library (team side), as the team's clip list
/// returns it per entry.
/// </summary>
public sealed record TeamClip(
    string Id,
    string? LocalId,
    string Title,
    string Game,
    long Recorded,
    double Seconds,
    long Size,
    bool Uploaded,
    bool Thumb,
    string ByName,
    bool Pinned,
    string Note,
    bool Archived,
    int Reviews)
{
    /// <summary>
    /// Parses the wire entry; every field is defensively defaulted.
    /// </summary>
    public static TeamClip From(JsonNode n) => new(
        Json.Text(n, "id", ""),
        Json.TextOrNull(n, "localId"),
        Json.Text(n, "title", ""),
        Json.Text(n, "game", "Clip"),
        Json.Long(n, "recorded", 0L),
        Json.Double(n, "seconds", 0d),
        Json.Long(n, "size", 0L),
        Json.Bool(n, "uploaded"),
        Json.Bool(n, "thumb"),
        Json.Text(n?["by"], "name", ""),
        Json.Bool(n, "pinned"),
        Json.Text(n, "note", ""),
        Json.Bool(n, "archived"),
        Json.Int(n, "reviews", 0));
}
