using System;
using System.Collections.Generic;
using System.Linq;

namespace RenroLor.Desktop.Services;

/// <summary>
/// <para>
/// The whole journal, folded: one <see cref="JournalGame"/> per game, each holding its runs.
/// </para>
/// <para>
/// It keeps no state of its own beyond the games. The run list is derived from them
/// rather than saved beside them, so it cannot drift from them.
/// </para>
/// </summary>
internal sealed class JournalBook
{
    /// <summary>Every run you have played, most recent first - the one list runs are read from.</summary>
    public IReadOnlyList<JournalRun> Runs =>
        Games.SelectMany(g => g.Runs).OrderByDescending(r => r.Start).ToList();

    /// <summary>
    /// The only stored list. Runs above is rebuilt and re-sorted from it on every read, so keep
    /// that result instead of reading Runs in a loop.
    /// </summary>
    public IReadOnlyList<JournalGame> Games { get; init; } = Array.Empty<JournalGame>();

    /// <summary>
    /// Ordinal and case-insensitive, so "Foo" and "foo" find the same game. The first match wins,
    /// and null comes back when none does.
    /// </summary>
    public JournalGame? Find(string game) => Games
        .FirstOrDefault(g => string.Equals(g.Game, game, StringComparison.OrdinalIgnoreCase));
}

/// <summary>One game's place in the journal, and everything worth saying about it.</summary>
internal sealed class JournalGame
{
    public required string Game { get; init; }

    /// <summary>
    /// What the HUD should call this game.
    /// </summary>
    public JournalWords Words => JournalWords.For(Game);

    public IReadOnlyList<JournalRun> Runs { get; init; } = Array.Empty<JournalRun>();

    /// <summary>
    /// Entered and NotEntered split every run between them, so together they equal Runs.Count.
    /// </summary>
    public int Entered => Runs.Count(r => r.Entered);
    public int Extracted => Runs.Count(r => r.Outcome == RunOutcome.Extracted);
    public int Died => Runs.Count(r => r.Outcome == RunOutcome.Died);
    public int NotEntered => Runs.Count(r => !r.Entered);
    public int Ended => Runs.Count(r => r.Ended);

    /// <summary>
    /// Divides by ended runs, not all runs, so unfinished ones neither help nor hurt: 3 extracted
    /// of 4 ended gives 0.75. No ended runs gives 0 instead of NaN.
    /// </summary>
    public double ExtractionRate => Ended == 0 ? 0 : (double)Extracted / Ended;

    // Totals, read out of runs rather than out of memory.
    public int EnemyCount => Runs.Sum(r => r.EnemyCount);
    public int PlayerKills => Runs.Sum(r => r.PlayerKills);
    public int Xp => Runs.Sum(r => r.Xp);
    /// <summary>
    /// Sums item counts, not entries: one entry of 5 counts as 5.
    /// </summary>
    public int ItemsLost => Runs.Sum(r => r.Lost.Sum(i => i.Count));
    public int ItemsFound => Runs.Sum(r => r.Loot.Sum(i => i.Count));

    // Records. Null when there is no run to hold the record.
    public JournalRun? Shortest { get; init; }
    public JournalRun? Longest { get; init; }
    public JournalRun? MostEnemies { get; init; }
    public JournalRun? MostXp { get; init; }

    public int BestExtractionStreak { get; init; }

    /// <summary>
    /// Maps as written - the raw local ids the game volunteers.
    /// </summary>
    public IReadOnlyList<JournalPlace> Maps { get; init; } = Array.Empty<JournalPlace>();

    /// <summary>
    /// Enemy types as written - the same as <see cref="Maps"/>.
    /// </summary>
    public IReadOnlyList<JournalEnemy> EnemyTypes { get; init; } = Array.Empty<JournalEnemy>();

    /// <summary>What this operator loses most (name, count), across all runs.</summary>
    public IReadOnlyList<JournalItem> MostLost { get; init; } = Array.Empty<JournalItem>();

    /// <summary>What this operator most often brings out (name, count), across all runs.</summary>
    public IReadOnlyList<JournalItem> MostFound { get; init; } = Array.Empty<JournalItem>();

    /// <summary>Extraction rate over the most recent runs, rather than everything.</summary>
    public int RecentEnded { get; init; }
    public int RecentExtracted { get; init; }
    /// <summary>
    /// Same zero guard as ExtractionRate, but over stored counts rather than counts read from Runs.
    /// </summary>
    public double RecentExtractionRate => RecentEnded == 0 ? 0 : (double)RecentExtracted / RecentEnded;
}

internal sealed record JournalPlace(string Name, int Runs, int Extracted, int Ended)
{
    /// <summary>
    /// Zero rather than NaN when no run here has ended.
    /// </summary>
    public double ExtractionRate => Ended == 0 ? 0 : (double)Extracted / Ended;
}
