using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenroLor.Desktop.Services.Cloud;

/// <summary>One review request. `Opened` is null when the value is missing
/// or not positive.</summary>
public sealed record TeamReview(
    string Id, string Code, string Link, string Clip, string Title,
    long Expires, bool Expired, bool Password, string By, long? Opened,
    int Feedback, int Open)
{
    /// <summary>
    /// A value that cannot be read as a whole long, such as a string or a fraction, also gives a
    /// null Opened instead of throwing. Feedback and Open pass 0 as their fallback.
    /// </summary>
    public static TeamReview From(JsonNode n) => new(
        Id: Json.Text(n, "id"), Code: Json.Text(n, "code"), Link: Json.Text(n, "link"),
        Clip: Json.Text(n, "clip"), Title: Json.Text(n, "title"),
        Expires: Json.Long(n, "expires"), Expired: Json.Bool(n, "expired"),
        Password: Json.Bool(n, "password"), By: Json.Text(n, "by"),
        Opened: (n?["opened"] as JsonValue) is { } j && j.TryGetValue<long>(out var o) && o > 0 ? o : null,
        Feedback: Json.Int(n, "feedback", 0),
        Open: Json.Int(n, "open", 0));
}

/// <summary>One feedback note on a review. `FromTeam` is read from the
/// `team` field.</summary>
public sealed record TeamFeedback(
    long Id, double Time, string Name, string Text, bool Resolved, bool FromTeam)
{
    /// <summary>
    /// "Reviewer" is passed as the fallback, so a note whose name field gives nothing still shows a
    /// label.
    /// </summary>
    public static TeamFeedback From(JsonNode n) => new(
        Id: Json.Long(n, "id"), Time: Json.Double(n, "time"),
        Name: Json.Text(n, "name", "Reviewer"), Text: Json.Text(n, "text"),
        Resolved: Json.Bool(n, "resolved"), FromTeam: Json.Bool(n, "team"));
}
