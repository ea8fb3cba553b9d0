using System.Globalization;

namespace RenroLor.Desktop.Services;

/// <summary>
/// Groups recordings that belong together into one match.
/// </summary>
/// <remarks>
/// Clips that carry a readable session are grouped by game, session and match number.
/// Older ones are grouped per game into runs. A run continues while the gap between clips
/// stays within <see cref="SessionGap"/>. These runs are numbered 0.
/// </remarks>
internal static class MatchGrouping
{
    /// <summary>Longer gaps between clips than this start a new match.</summary>
    public static readonly TimeSpan SessionGap = TimeSpan.FromMinutes(20);

    /// <summary>
    /// Events of the same type that are closer together than this many seconds count as one.
    /// </summary>
    private const double SameMoment = 1;

    public static IReadOnlyList<MatchGroup> Group(IEnumerable<ClipFile> clips)
    {
        // Each clip's start and session key are worked out once here. A null key means the clip
        // has no readable session and goes to the per-game runs below.
        var starts = clips.Select(c => (clip: c, start: StartOf(c), key: SessionKey(c))).ToList();
        var groups = new List<MatchGroup>();
        // Keys compare ignoring case. A key is non-null only when Metadata is present, so the !
        // below holds. The match number comes from the first clip.
        foreach (var session in starts.Where(p => p.key is not null).GroupBy(p => p.key!, StringComparer.OrdinalIgnoreCase))
            groups.Add(Build(session.Key, session.Select(p => (p.clip, p.start)).ToList(),
                             session.First().clip.Metadata!.Match));

        foreach (var game in starts.Where(p => p.key is null).GroupBy(p => p.clip.Game, StringComparer.OrdinalIgnoreCase))
        {
            var run = new List<(ClipFile clip, DateTime start)>();
            foreach (var p in game.OrderBy(p => p.start))
            {
                // The gap is measured from the previous clip's end, not its start. For example, a
                // clip starting 10:00 that runs 5 minutes ends at 10:05, and a next clip at 10:26
                // is 21 minutes later, so it opens a new run.
                if (run.Count > 0 && p.start - EndOf(run[^1]) > SessionGap)
                {
                    groups.Add(Build(LegacyKey(run), run, 0));
                    run = [];
                }
                run.Add((p.clip, p.start));
            }
            if (run.Count > 0) groups.Add(Build(LegacyKey(run), run, 0));
        }

        // Newest match first.
        groups.Sort((a, b) => b.Start.CompareTo(a.Start));
        return groups;
    }

    /// <summary>When a clip began. The session is used where it has one; otherwise the file's creation time minus its length.</summary>
    public static DateTime StartOf(ClipFile clip)
    {
        var m = clip.Metadata;
        if (m is not null && m.HasSession && TryParseSession(m.Session, out var s))
            return s.AddSeconds(m.SessionSeconds);
        // For example, a clip created at 10:10 that runs 3 minutes started at 10:07.
        return clip.Created - Length(clip);
    }

    /// <summary>
    /// A negative Seconds is clamped to zero, so it can never move the start later than the
    /// creation time.
    /// </summary>
    private static TimeSpan Length(ClipFile clip) => clip.Duration
        ?? TimeSpan.FromSeconds(Math.Max(0, clip.Metadata?.Seconds ?? 0));

    private static DateTime EndOf((ClipFile clip, DateTime start) p) => p.start + Length(p.clip);

    private static string? SessionKey(ClipFile clip)
    {
        var m = clip.Metadata;
        // This uses the same session test as StartOf, so a clip is grouped by session exactly when
        // its start came from that session.
        return m is not null && m.HasSession && TryParseSession(m.Session, out _)
            ? $"{clip.Game}|{m.Session}|{m.Match}"
            : null;
    }

    /// <summary>
    /// Two runs in one game differ by their first clip's start, written in the sortable "s" form.
    /// </summary>
    private static string LegacyKey(List<(ClipFile clip, DateTime start)> run) =>
        $"{run[0].clip.Game}|{run[0].start.ToString("s", CultureInfo.InvariantCulture)}|0";

    /// <summary>
    /// A session is a local time to the second, in ISO form.
    /// </summary>
    private static bool TryParseSession(string? session, out DateTime time) =>
        DateTime.TryParseExact(session, "yyyy-MM-dd'T'HH:mm:ss",
            CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out time);

    private static MatchGroup Build(string key, List<(ClipFile clip, DateTime start)> clips, int number)
    {
        // This sorts the caller's list in place, so the earliest start becomes the match's origin.
        clips.Sort((a, b) => a.start.CompareTo(b.start));
        var origin = clips[0].start;
        // The latest end, not the last clip's end, since an earlier clip can run past a later one.
        var end = clips.Max(EndOf);
        var events = new List<MatchEvent>();
        foreach (var (clip, start) in clips)
        {
            foreach (var e in clip.Metadata?.Events ?? [])
            {
                // Event times are shifted onto the match's clock. For example, a clip starting 90
                // s after the origin with an event at 12 s gives 102 s.
                var sec = (start - origin).TotalSeconds + e.Time;
                // An event is dropped when one of the same type already sits within SameMoment of
                // it, as when overlapping clips record the same moment.
                if (!events.Any(x => x.Type == e.Type && Math.Abs(x.Seconds - sec) < SameMoment))
                    events.Add(new MatchEvent(e.Type, sec, e.Text));
            }
        }
        events.Sort((a, b) => a.Seconds.CompareTo(b.Seconds));
        return new MatchGroup
        {
            Key = key,
            Game = clips[0].clip.Game,
            Start = origin,
            End = end,
            Number = number,
            Clips = clips.Select(c => c.clip).ToList(),
            Events = events,
        };
    }
}

/// <summary>One match: its clips, the moments taken from them, and how it ended.</summary>
internal sealed class MatchGroup
{
    public required string Key { get; init; }
    public required string Game { get; init; }
    public required DateTime Start { get; init; }
    public required DateTime End { get; init; }
    public TimeSpan Length => End - Start;
    public required int Number { get; init; }
    public required IReadOnlyList<ClipFile> Clips { get; init; }
    public required IReadOnlyList<MatchEvent> Events { get; init; }

    public int Count(string type) => Events.Count(e => e.Type == type);

    /// <summary>
    /// Only the last match_end counts, and empty text is treated as no result.
    /// </summary>
    public string? Result => Events.LastOrDefault(e => e.Type == "match_end")?.Text is { Length: > 0 } r ? r : null;
}
