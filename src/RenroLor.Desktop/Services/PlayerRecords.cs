/*
 * Turns the engine's per-session timelines, plus clips from sessions that have no timeline, into
 * one stats row per match, then derives all-time bests and per-game totals from those rows. Build
 * collects each match's moments and its last scoreboard read, hands them to Match for counts,
 * streaks and bursts, and sorts the rows newest first. Records and Totals then read only that
 * list. Scoreboard figures win over counted moments wherever a key was read.
 */
using System.Globalization;

namespace RenroLor.Desktop.Services;

/// <summary>
/// Adds up what the engine wrote about each match: the per-match stats, the player's all-time bests
/// and each game's totals, with the scoreboard's own count beside the engine's where it was read.
/// </summary>
internal static class PlayerRecords
{
    /// <summary>Kills this close together count as one burst.</summary>
    private const double BurstSeconds = 10;

    /// <summary>"1 kill", "3 kills", "2 matches".</summary>
    public static string Plural(int count, string name, string? plural = null) =>
        $"{count.ToString("N0", CultureInfo.CurrentCulture)} {(count == 1 ? name : plural ?? name + "s")}";

    /// <summary>The record book of these sessions; clips with match metadata stand in for sessions that have no timeline.</summary>
    public static RecordBook Build(IEnumerable<Timeline>? timelines, IEnumerable<ClipFile> clips)
    {
        var matches = new List<MatchStats>();
        var sessions = new HashSet<string>();
        foreach (var timeline in timelines ?? [])
        {
            // The session is recorded before the Start check, so a timeline without a start still
            // keeps its clips out of the second loop.
            sessions.Add(timeline.Session);
            if (timeline.Start is not { } start) continue;
            // Match numbers come from both moments and scoreboard reads; numbers of 0 or below are
            // dropped, and each number is handled once, in ascending order.
            var numbers = timeline.Moments.Select(m => m.Match).Concat(timeline.Scores.Select(s => s.Match))
                .Where(n => n > 0).Distinct().Order();
            foreach (var number in numbers)
            {
                var moments = timeline.Moments.Where(m => m.Match == number).OrderBy(m => m.Seconds)
                    .Select(m => (m.Type, m.Seconds, m.Text)).ToList();
                // When a match has several scoreboard reads, only the last one is used.
                var board = timeline.Scores.LastOrDefault(s => s.Match == number);
                // Min never sees an empty list, because the number came from at least one moment
                // or read. Moments at 120 s and 300 s with a board at 90 s start the match at
                // start + 90 s.
                var first = moments.Select(m => m.Seconds).Concat(board is null ? [] : [board.Seconds]).Min();
                matches.Add(Match(timeline.Game, start.AddSeconds(first), moments, board?.Stats));
            }
        }

        // Clips of sessions without a timeline: their moments, one match per session and match number.
        foreach (var group in clips.Where(c => c.Metadata is { Match: > 0, HasSession: true } m && !sessions.Contains(m.Session))
                     .GroupBy(c => (c.Metadata!.Session, c.Metadata.Match)))
        {
            // Event times are relative to their clip, so each is shifted by the clip's
            // SessionSeconds. An event at 12 s in a clip at 600 s becomes 612 s, which lets
            // several clips' moments sort together.
            var moments = group.SelectMany(c => c.Metadata!.Events.Select(e => (e.Type, Seconds: c.Metadata.SessionSeconds + e.Time, e.Text)))
                .OrderBy(m => m.Seconds).ToList();
            // The earliest-created clip in the group supplies the game and the start time.
            var clip = group.OrderBy(c => c.Created).First();
            matches.Add(Match(clip.Game, MatchGrouping.StartOf(clip), moments, null));
        }

        // Sorted newest first; Records and Totals don't depend on this order.
        matches.Sort((a, b) => b.Start.CompareTo(a.Start));
        return new RecordBook { Matches = matches, Records = Records(matches), Games = Totals(matches) };
    }

    /// <summary>
    /// The moments must be in time order, since the streak and burst are read as they happen.
    /// </summary>
    private static MatchStats Match(string game, DateTime start, List<(string Type, double Seconds, string Text)> moments,
        IReadOnlyDictionary<string, int>? board)
    {
        int Count(string type) => moments.Count(m => m.Type == type);
        // A streak counts kills since the last death. A burst counts the kills within 10 s up to
        // and including each kill. Kills at 0, 4, 9 and 15 s give bursts of 1, 2, 3 and 2, so the
        // best is 3.
        int streak = 0, bestStreak = 0, bestBurst = 0;
        var kills = new List<double>();
        foreach (var (type, seconds, _) in moments)
        {
            if (type == "death") streak = 0;
            if (type != "kill") continue;
            bestStreak = Math.Max(bestStreak, ++streak);
            kills.Add(seconds);
            bestBurst = Math.Max(bestBurst, kills.Count(k => seconds - k <= BurstSeconds));
        }
        var counted = (Kills: Count("kill"), Deaths: Count("death"), Assists: Count("assist"), Revives: Count("revive"));
        // The scoreboard's value is used when its key was read; otherwise the counted moments are
        // used.
        int Board(string key, int fallback) => board != null && board.TryGetValue(key, out var v) ? v : fallback;
        // The result is the text of the last match_end, or null when that text is empty. Extra
        // keeps the scoreboard keys other than the four counted ones. Check compares board kills
        // and deaths, treating missing keys as 0, with the counted ones.
        return new MatchStats
        {
            Game = game,
            Start = start,
            Kills = Board("kills", counted.Kills),
            Deaths = Board("deaths", counted.Deaths),
            Assists = Board("assists", counted.Assists),
            Revives = Board("revives", counted.Revives),
            Highlights = Count("highlight"),
            BestStreak = bestStreak,
            BestBurst = bestBurst,
            Result = moments.LastOrDefault(m => m.Type == "match_end").Text is { Length: > 0 } result ? result : null,
            Extra = board?.Where(kv => kv.Key is not ("kills" or "deaths" or "assists" or "revives"))
                .ToDictionary(kv => kv.Key, kv => kv.Value) ?? new Dictionary<string, int>(),
            FromScoreboard = board != null,
            Check = board != null
                ? new ScoreboardCheck(Board("kills", 0), counted.Kills, Board("deaths", 0), counted.Deaths)
                : null,
        };
    }

    private static IReadOnlyList<PlayerRecord> Records(List<MatchStats> matches)
    {
        var records = new List<PlayerRecord>();
        void Best(string key, string title, Func<MatchStats, int> value, string noun, string? plural = null)
        {
            // Only matches with a value above 0 can hold a record; a tie goes to the earlier
            // match.
            var best = matches.Where(m => value(m) > 0).OrderByDescending(value).ThenBy(m => m.Start).FirstOrDefault();
            if (best != null)
                records.Add(new PlayerRecord(key, title, value(best), Plural(value(best), noun, plural), best.Game, best.Start));
        }

        Best("kills", "Most kills", m => m.Kills, "kill");
        Best("streak", "Longest streak", m => m.BestStreak, "kill in a row", "kills in a row");
        Best("burst", "Biggest burst", m => m.BestBurst, "kill in 10 seconds", "kills in 10 seconds");
        Best("assists", "Most assists", m => m.Assists, "assist");
        Best("revives", "Most revives", m => m.Revives, "revive");

        // K/D over a match with kills, kept as a whole number: 2.5 is 250.
        var kd = matches.Where(m => m.Kills > 0).OrderByDescending(m => m.KillDeathRatio).ThenBy(m => m.Start).FirstOrDefault();
        // Stored ×100 and rounded, so a ratio of 2.5 is 250; the text shows the raw kills and
        // deaths.
        if (kd != null)
            records.Add(new PlayerRecord("kd", "Best K/D", (int)Math.Round(kd.KillDeathRatio * 100),
                $"{kd.Kills} / {kd.Deaths}", kd.Game, kd.Start));

        // Kills are summed per calendar day of the match start; a tie goes to the earlier day.
        var day = matches.GroupBy(m => m.Start.Date).Select(d => (Day: d, Kills: d.Sum(m => m.Kills)))
            .Where(d => d.Kills > 0).OrderByDescending(d => d.Kills).ThenBy(d => d.Day.Key).FirstOrDefault();
        // With no day above 0 kills, FirstOrDefault gives a default tuple whose Day is null.
        if (day.Day != null)
        {
            // Names are compared case-insensitively. One game shows its name; three show "3
            // games".
            var games = day.Day.Select(m => m.Game).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            records.Add(new PlayerRecord("day", "Best day", day.Kills, Plural(day.Kills, "kill"),
                games.Count == 1 ? games[0] : Plural(games.Count, "game"), day.Day.Key));
        }
        return records;
    }

    /// <summary>
    /// Games are grouped case-insensitively, and each total takes the first spelling seen. Games
    /// with the most matches come first.
    /// </summary>
    private static IReadOnlyList<GameTotals> Totals(List<MatchStats> matches) => matches
        .GroupBy(m => m.Game, StringComparer.OrdinalIgnoreCase)
        .Select(g => new GameTotals(g.Key, g.Count(), g.Count(m => m.Won), g.Sum(m => m.Kills), g.Sum(m => m.Deaths),
            g.Sum(m => m.Assists), g.Sum(m => m.Revives), g.Max(m => m.Kills),
            DetectionCheck.Of(g.Select(m => m.Check).OfType<ScoreboardCheck>())))
        .OrderByDescending(t => t.Matches)
        .ToList();
}
