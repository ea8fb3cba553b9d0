using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace RenroLor.Desktop.Services;

/// <summary>
/// One play session, read from its <c>timeline</c> JSON lines.
///
/// The first line names the session and the game; the lines after it are notes, moments
/// and scoreboard reads.
/// </summary>
internal sealed class Timeline
{
    public required string Session { get; init; }
    public required string Game { get; init; }

    /// <summary>The session's start, parsed from its id (local time).</summary>
    public DateTime? Start =>
        DateTime.TryParseExact(Session, "yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeLocal, out var d) ? d : null;

    public List<TimelineMoment> Moments { get; } = new();
    public List<TimelineScores> Scores { get; } = new();
    public List<TimelineNote> Notes { get; } = new();

    public static string Folder => Path.Combine(AppPaths.DataDir, "timeline");

    /// <summary>Parse one session file; a torn line (game still writing) is skipped.</summary>
    public static Timeline? Parse(IEnumerable<string> lines)
    {
        // Stays null until the header line. The first object line that parses must carry session
        // and game, or the whole file is rejected.
        Timeline? t = null;
        // A stream the game is still writing can end mid-line.
        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            try
            {
                using var doc = JsonDocument.Parse(line);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) continue;
                string Text(string key) =>
                    root.TryGetProperty(key, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : "";
                // A missing or non-integer value reads as 0.
                int Number(string key) => root.TryGetProperty(key, out var e) && e.TryGetInt32(out var n) ? n : 0;

                if (t is null)
                {
                    // A non-string session or game makes GetString throw. The catch then skips the
                    // line and the next line is tried as the header.
                    if (!root.TryGetProperty("session", out var session) || !root.TryGetProperty("game", out var game))
                        return null; // not a timeline file
                    t = new Timeline { Session = session.GetString() ?? "", Game = game.GetString() ?? "" };
                    continue;
                }
                // A missing time or match reads as 0.
                double at = root.TryGetProperty("t", out var tEl) && tEl.TryGetDouble(out var td) ? td : 0;
                int match = root.TryGetProperty("match", out var mEl) && mEl.TryGetInt32(out var mn) ? mn : 0;
                // A line with note is only a note, even if it also has type or stats. Type wins
                // over stats.
                if (root.TryGetProperty("note", out var noteKind) && noteKind.ValueKind == JsonValueKind.String)
                    t.Notes.Add(new TimelineNote(at, match, noteKind.GetString() ?? "",
                        Text("value"), Number("amount"), Number("xp"), Text("text")));
                else if (root.TryGetProperty("type", out var type))
                {
                    string text = Text("text");
                    t.Moments.Add(new TimelineMoment(at, match, Text("type"), text));
                }
                else if (root.TryGetProperty("stats", out var statsEl) && statsEl.ValueKind == JsonValueKind.Object)
                {
                    var stats = new Dictionary<string, int>();
                    foreach (var p in statsEl.EnumerateObject())
                        if (p.Value.ValueKind == JsonValueKind.Number && p.Value.TryGetInt32(out var n)) stats[p.Name] = n;
                    // A non-string source throws, so the whole read is skipped.
                    string source = root.TryGetProperty("source", out var s) ? s.GetString() ?? "" : "";
                    t.Scores.Add(new TimelineScores(at, match, stats, source));
                }
            }
            catch (Exception e) when (e is JsonException or InvalidOperationException)
            {
            }
        }
        // Null when no header was found, e.g. an empty file.
        return t;
    }

    /// <summary>Every session found under <paramref name="folder"/>; a missing folder yields none.</summary>
    public static IReadOnlyList<Timeline> LoadAll(string folder)
    {
        var result = new List<Timeline>();
        if (!Directory.Exists(folder)) return result;
        // Only top-level .jsonl files, in enumeration order, not sorted.
        foreach (var path in Directory.EnumerateFiles(folder, "*.jsonl"))
        {
            try
            {
                // Read while the game holds the file open.
                using var f = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                using var r = new StreamReader(f);
                var lines = new List<string>();
                string? l;
                while ((l = r.ReadLine()) is not null) lines.Add(l);
                if (Parse(lines) is { } t) result.Add(t);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        return result;
    }
}

internal sealed record TimelineMoment(double Seconds, int Match, string Type, string Text);

/// <summary>A scoreboard read: name -> count.</summary>
internal sealed record TimelineScores(double Seconds, int Match,
    IReadOnlyDictionary<string, int> Stats, string Source = "");

/// <summary>
/// A scoreboard's kills and deaths next to the ones counted from the log.
/// </summary>
internal sealed record ScoreboardCheck(int BoardKills, int CountedKills, int BoardDeaths, int CountedDeaths)
{
    /// <summary>Board kills the log never showed.</summary>
    public int MissedKills => Math.Max(0, BoardKills - CountedKills);

    /// <summary>Kills the log counted but the board doesn't.</summary>
    public int ExtraKills => Math.Max(0, CountedKills - BoardKills);

    /// <summary>
    /// Equals min(board, counted): board 10, counted 7 gives 3 missed and 7 caught. Counted 12
    /// gives 2 extra and 10 caught.
    /// </summary>
    public int CaughtKills => BoardKills - MissedKills;
    public int MissedDeaths => Math.Max(0, BoardDeaths - CountedDeaths);
    public int ExtraDeaths => Math.Max(0, CountedDeaths - BoardDeaths);
}
