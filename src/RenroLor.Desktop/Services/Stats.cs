using System.Globalization;

namespace RenroLor.Desktop.Services;

internal sealed record DetectionCheck(
    int Matches,
    int BoardKills,
    int CaughtKills,
    int ExtraKills,
    int BoardDeaths,
    int CaughtDeaths,
    int ExtraDeaths)
{
    public const int Enough = 3;

    public int MissedKills => BoardKills - CaughtKills;
    /// <summary>
    /// With no scoreboard kills there was nothing to miss, so the share counts as fully caught.
    /// </summary>
    public double KillShare => BoardKills is 0 ? 1 : (double)CaughtKills / BoardKills;
    /// <summary>
    /// With no scoreboard kills, any extra kill makes the share 1 and none makes it 0, which avoids
    /// dividing by zero.
    /// </summary>
    public double ExtraShare => BoardKills is 0 ? ExtraKills > 0 ? 1 : 0 : (double)ExtraKills / BoardKills;
    /// <summary>
    /// Tuning is only suggested once at least Enough matches are counted. Below 85% of scoreboard
    /// kills caught or above 10% extra triggers it: 17 of 20 caught is 0.85 and passes, while 3
    /// extra on 20 is 0.15 and fails.
    /// </summary>
    public bool NeedsTuning => Matches >= Enough && (KillShare < 0.85 || ExtraShare > 0.1);

    public static DetectionCheck? Of(IEnumerable<ScoreboardCheck> checks)
    {
        // The checks are listed once so that every sum below reads the same items. No checks gives
        // null rather than a zero record.
        var attached = checks.ToList();
        if (attached.Count is 0)
            return null;
        return new DetectionCheck(
            attached.Count,
            attached.Sum(c => c.BoardKills),
            attached.Sum(c => c.CaughtKills),
            attached.Sum(c => c.ExtraKills),
            attached.Sum(c => c.BoardDeaths),
            attached.Sum(c => c.BoardDeaths - c.MissedDeaths),
            attached.Sum(c => c.ExtraDeaths));
    }
}

/// <summary>A note about the match, placed where it happened.</summary>
internal sealed record TimelineNote(double Seconds, int Match, string Note, string Value, int Amount, int Xp, string Text);

/// <summary>What the games said about one match, ready to count up.</summary>
internal sealed class MatchStats
{
    public required string Game { get; init; }
    public required DateTime Start { get; init; }
    public int Kills { get; init; }
    public int Deaths { get; init; }
    public int Assists { get; init; }
    public int Revives { get; init; }
    public int Highlights { get; init; }
    public int BestStreak { get; init; }
    public int BestBurst { get; init; }
    public string? Result { get; init; }

    /// <summary>Other numbers the games offered, by the name they gave them.</summary>
    public IReadOnlyDictionary<string, int> Extra { get; init; } = new Dictionary<string, int>();

    /// <summary>True when these numbers came off the post-match scoreboard.</summary>
    public bool FromScoreboard { get; init; }

    /// <summary>The scoreboard reading this one came from, so it can be checked.</summary>
    public ScoreboardCheck? Check { get; init; }

    /// <summary>
    /// The result text is matched case-insensitively on parts of words. A null result counts as
    /// neither won nor lost.
    /// </summary>
    public bool Won => Result?.Contains("VICTORY", StringComparison.OrdinalIgnoreCase) == true
        || Result?.Contains("WIN", StringComparison.OrdinalIgnoreCase) == true
        || Result?.Contains("EXTRACT", StringComparison.OrdinalIgnoreCase) == true;

    public bool Lost => Result?.Contains("DEFEAT", StringComparison.OrdinalIgnoreCase) == true
        || Result?.Contains("LOSE", StringComparison.OrdinalIgnoreCase) == true
        || Result?.Contains("LOST", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// With no deaths the ratio is the kill count itself, so 5 kills and 0 deaths gives 5.
    /// </summary>
    public double KillDeathRatio => Deaths is 0 ? Kills : (double)Kills / Deaths;
    public bool HasCombat => Kills + Deaths + Assists + Revives > 0;

    /// <summary>The same numbers, now that the game's own scoreboard has been read as well.</summary>
    public MatchStats With(ScoreboardCheck check) => new()
    {
        Game = Game,
        Start = Start,
        Kills = Kills,
        Deaths = Deaths,
        Assists = Assists,
        Revives = Revives,
        Highlights = Highlights,
        BestStreak = BestStreak,
        BestBurst = BestBurst,
        Result = Result,
        Extra = Extra,
        FromScoreboard = FromScoreboard,
        Check = check,
    };
}

/// <summary>One statistic on your resume: its name, the number, and how to show it.</summary>
internal sealed record PlayerRecord(string Key, string Title, int Value, string ValueText, string Game, DateTime When)
{
    public string Detail => Game + " · " + When.ToString("d MMM yyyy", CultureInfo.CurrentCulture);
}

/// <summary>What one game has added up to.</summary>
internal sealed record GameTotals(
    string Game,
    int Matches,
    int Wins,
    int Kills,
    int Deaths,
    int Assists,
    int Revives,
    int BestKills,
    DetectionCheck? Check = null)
{
    public double KillDeathRatio => Deaths is 0 ? Kills : (double)Kills / Deaths;
}
