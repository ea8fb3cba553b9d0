using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenroLor.Desktop.Services;

/// <summary>
/// A report as the support page reports it on its list: no log and no reporter details.
/// </summary>
internal sealed record FeedbackReport(
    long Id,
    string Kind, string KindLabel,
    string Title, string Text,
    string Status, string StatusLabel,
    bool Closed, string? Reply, bool Listed,
    DateTimeOffset Sent)
{
    /// <summary>
    /// Null unless an object with an integer id; every other field has a default.
    /// </summary>
    public static FeedbackReport? From(JsonNode? n)
    {
        if (n is not JsonObject) return null;
        if (n["id"] is not JsonValue idValue || !idValue.TryGetValue<long>(out var id)) return null;
        DateTimeOffset sent;
        // Missing or non-integer milliseconds fall back to the Unix epoch.
        if (n["created"] is JsonValue c && c.TryGetValue<long>(out var e))
            sent = DateTimeOffset.FromUnixTimeMilliseconds(e);
        else
            sent = DateTimeOffset.UnixEpoch;
        // An empty reply becomes null, so null alone means no reply.
        var reply = TextOf(n["reply"]);
        return new FeedbackReport(
            id,
            TextOf(n["kind"], "other"), TextOf(n["kindLabel"], "Other"),
            TextOf(n["title"]), TextOf(n["text"]),
            TextOf(n["status"], "new"), TextOf(n["statusLabel"], "New"),
            n["closed"] is JsonValue cl && cl.TryGetValue<bool>(out var cb) && cb,
            reply.Length > 0 ? reply : null,
            n["listed"] is JsonValue l && l.TryGetValue<bool>(out var lb) && lb,
            sent);
    }

    /// <summary>
    /// Only a JSON string is read; numbers and booleans give the fallback.
    /// </summary>
    internal static string TextOf(JsonNode? t, string fallback = "") =>
        t is JsonValue v && v.TryGetValue<string>(out var s) ? s : fallback;
}

/// <summary>What the user wrote, plus what the optional toggles chose to send alongside it.</summary>
internal sealed record FeedbackDraft(
    string Kind, string Title, string Text, string Contact,
    string? Version, string? System, string? Log);
