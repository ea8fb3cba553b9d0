/*
 * Derives career totals from the init-only Matches list, recomputing each sum on every read, and
 * offers lookups over Matches and Records.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenroLor.Desktop.Services;

internal sealed class RecordBook
{
    public int Kills => Matches.Sum(m => m.Kills);
    public int Deaths => Matches.Sum(m => m.Deaths);
    public int Assists => Matches.Sum(m => m.Assists);
    public int Revives => Matches.Sum(m => m.Revives);
    public int Wins => Matches.Count(m => m.Won);
    /// <summary>
    /// With no deaths the ratio is the kill count itself, so 7 kills gives 7.0; otherwise 7 kills
    /// over 2 deaths gives 3.5.
    /// </summary>
    public double KillDeathRatio => Deaths == 0 ? Kills : (double)Kills / Deaths;

    public IReadOnlyList<MatchStats> Matches { get; init; } = Array.Empty<MatchStats>();
    public IReadOnlyList<PlayerRecord> Records { get; init; } = Array.Empty<PlayerRecord>();
    public IReadOnlyList<GameTotals> Games { get; init; } = Array.Empty<GameTotals>();

    /// <summary>
    /// Exact, case-sensitive key match; returns null when nothing matches.
    /// </summary>
    public PlayerRecord? Find(string key) => Records.FirstOrDefault(r => r.Key == key);
    /// <summary>
    /// Game names compare ignoring case; DefaultIfEmpty makes Max return 0 instead of throwing when
    /// no match exists.
    /// </summary>
    public int BestKills(string game) => Matches.Where(m => string.Equals(m.Game, game, StringComparison.OrdinalIgnoreCase))
        .Select(m => m.Kills).DefaultIfEmpty().Max();
}
