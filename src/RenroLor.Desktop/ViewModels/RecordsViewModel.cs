/*
 * Builds the bindable view of the player's record book and of the match in progress. SetBook swaps
 * in a RecordBook, rebuilds the card, per-game, recent-match and total lists, then raises change
 * notifications so bound views refresh. The live part keeps engine-counted tallies for one game:
 * AddLiveMoment increments them, SetLiveScoreboard overlays a scoreboard snapshot, and each shown
 * live stat is the higher of the two. StartLiveMatch must set a game first, because moments and
 * scoreboards are dropped while no live game is set or the game name differs, ignoring case.
 * RecordCard, GameTotalsRow and MatchRow turn book entries into preformatted strings and brushes.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RenroLor.Desktop.Services;
using Avalonia.Media;

namespace RenroLor.Desktop.ViewModels;

/// <summary>
/// Records: the player's own best-ever stats, totals per game and recent matches,
/// plus a live count of the match being played. Kills counted by the engine feed
/// the live count, and the game's scoreboard, when read, takes over where it is higher.
/// </summary>
public sealed class RecordsViewModel : ObservableObject
{
    /// <summary>
    /// Caps RecentMatches at the first twelve entries of book.Matches, in the book's own order.
    /// </summary>
    const int ShownMatches = 12;
    RecordBook _book = new RecordBook();

    public MainViewModel Main { get; }
    internal RecordsViewModel(MainViewModel main) => Main = main;
    internal RecordBook Book => _book;

    // ---- Bound output ------------------------------------------------------
    public IReadOnlyList<RecordCard> Records { get; private set; } = System.Array.Empty<RecordCard>();
    public IReadOnlyList<GameTotalsRow> GameTotals { get; private set; } = System.Array.Empty<GameTotalsRow>();
    public IReadOnlyList<MatchRow> RecentMatches { get; private set; } = System.Array.Empty<MatchRow>();
    public IReadOnlyList<TotalTile> Totals { get; private set; } = System.Array.Empty<TotalTile>();

    public bool HasRecords => _book.Matches.Count > 0;
    public bool HasNoRecords => !HasRecords;
    public string Summary
    {
        get
        {
            if (_book.Matches.Count == 0)
                return "Play a match with RenroLor running and your records start here.";
            return $"From {PlayerRecords.Plural(_book.Matches.Count, "match", "matches")} across {PlayerRecords.Plural(_book.Games.Count, "game")}. " +
                   "Every kill the engine sees counts, clipped or not, and games' own scoreboards keep the numbers exact.";
        }
    }

    /// <summary>
    /// The lists are replaced with new objects rather than changed in place, so the Raise calls
    /// below are what make bound views pick them up. RaiseLive runs too, because the live
    /// comparison and record flag read BestKills from the new book.
    /// </summary>
    internal void SetBook(RecordBook book)
    {
        _book = book;
        var culture = CultureInfo.CurrentCulture;
        Records = book.Records.Select(r => new RecordCard(r)).ToList();
        // Each row's tune action opens the studio for that row's game, with null as the second
        // argument.
        GameTotals = book.Games.Select(g => new GameTotalsRow(g, game => Main.OpenStudio(game, null))).ToList();
        RecentMatches = book.Matches.Take(ShownMatches).Select(m =>
            new MatchRow(m, IsRecordMatch(m))).ToList();
        // K/D uses two fixed decimals in the current culture, and the win label is singular only
        // when Wins is exactly 1.
        Totals =
        [
            new(Count(book.Kills), "Kills", EventKinds.Brush("kill")),
            new(Count(book.Deaths), "Deaths", EventKinds.Brush("death")),
            new(Count(book.Assists), "Assists", EventKinds.Brush("assist")),
            new(Count(book.Revives), "Revives", EventKinds.Brush("revive")),
            new(book.KillDeathRatio.ToString("0.00", culture), "K/D", EventKinds.Brush("highlight")),
            new(Count(book.Wins), book.Wins == 1 ? "Win" : "Wins", EventKinds.Brush("match_end"))
        ];
        Raise(nameof(Records));
        Raise(nameof(GameTotals));
        Raise(nameof(RecentMatches));
        Raise(nameof(Totals));
        Raise(nameof(HasRecords));
        Raise(nameof(HasNoRecords));
        Raise(nameof(Summary));
        RaiseLive();
    }

    /// <summary>
    /// A match counts as a record match when any record has the same start time and the same game
    /// name, ignoring case, except records keyed "day".
    /// </summary>
    bool IsRecordMatch(MatchStats m) => _book.Records.Any(r =>
        r.When == m.Start && string.Equals(r.Game, m.Game, System.StringComparison.OrdinalIgnoreCase) && r.Key != "day");

    // ---- This match, as the engine sees it right now -----------------------
    string? _liveGame;
    /// <summary>
    /// Engine-counted tallies for the live match. StartLiveMatch zeroes them, and so does
    /// SetLiveScoreboard when the scoreboard's kills drop.
    /// </summary>
    int _liveKills, _liveDeaths, _liveAssists, _liveRevives;
    /// <summary>
    /// Latest scoreboard snapshot, read by stat keys such as "kills" and "deaths". An empty
    /// dictionary means no scoreboard has been read this match.
    /// </summary>
    Dictionary<string, int> _liveBoard = new();

    public bool HasLiveMatch => _liveGame is not null;
    public string LiveTitle => _liveGame is null ? "" : "This match · " + _liveGame;
    public string LiveKills => Count(LiveValue("kills", _liveKills));
    public string LiveDeaths => Count(LiveValue("deaths", _liveDeaths));
    public string LiveAssists => Count(LiveValue("assists", _liveAssists));
    public string LiveRevives => Count(LiveValue("revives", _liveRevives));
    public bool LiveFromScoreboard => _liveBoard.Count > 0;
    /// <summary>
    /// Needs an existing best above zero, so a first match in a game never shows as a record;
    /// LiveComparison handles that case with its own message.
    /// </summary>
    public bool IsLiveRecord => _liveGame is not null && LiveValue("kills", _liveKills) > _book.BestKills(_liveGame) && _book.BestKills(_liveGame) > 0;
    public string LiveComparison
    {
        get
        {
            if (_liveGame is null) return "";
            var best = _book.BestKills(_liveGame);
            var live = LiveValue("kills", _liveKills);
            if (best == 0)
                return "Your first " + _liveGame + " record is being set right now.";
            if (live > best)
                return $"New {_liveGame} record! Your best was {PlayerRecords.Plural(best, "kill")}.";
            if (live == best)
                return $"Level with your {_liveGame} best of {PlayerRecords.Plural(best, "kill")}.";
            // Example: a best of 20 and a live count of 17 reads "3 kills from your … best of 20."
            return $"{PlayerRecords.Plural(best - live, "kill")} from your {_liveGame} best of {best}.";
        }
    }

    /// <summary>
    /// A missing stat reads as 0, so the engine count stands. Example: counted 5 and board kills 7
    /// gives 7; counted 8 and board 7 gives 8.
    /// </summary>
    int LiveValue(string stat, int counted) => System.Math.Max(counted, _liveBoard.GetValueOrDefault(stat));
    internal int LiveKillCount => LiveValue("kills", _liveKills);
    internal int BestKills(string game) => _book.BestKills(game);

    /// <summary>
    /// A null game turns live tracking off: HasLiveMatch goes false and later moments and
    /// scoreboards are ignored.
    /// </summary>
    internal void StartLiveMatch(string? game)
    {
        _liveGame = game;
        _liveKills = _liveDeaths = _liveAssists = _liveRevives = 0;
        _liveBoard = new Dictionary<string, int>();
        RaiseLive();
    }

    internal void AddLiveMoment(string game, string type)
    {
        // Moments for another game, or while no match is live, change nothing.
        if (_liveGame is null || !string.Equals(game, _liveGame, System.StringComparison.OrdinalIgnoreCase)) return;
        switch (type)
        {
            // A match_start for the same game clears the counts and the board; StartLiveMatch
            // already raises notifications, hence the early return.
            case "match_start": StartLiveMatch(_liveGame); return;
            case "kill": _liveKills++; break;
            case "death": _liveDeaths++; break;
            case "assist": _liveAssists++; break;
            case "revive": _liveRevives++; break;
            // Any other type is ignored and raises no notifications.
            default: return;
        }
        RaiseLive();
    }

    internal void SetLiveScoreboard(string game, IReadOnlyDictionary<string, int> stats)
    {
        if (_liveGame is null || !string.Equals(game, _liveGame, System.StringComparison.OrdinalIgnoreCase)) return;
        // Scoreboard kills lower than the previous reading are taken as a fresh match, so the
        // engine counts are zeroed; otherwise the old counts would outweigh the new board through
        // Max. Example: board 12 then 2 with 12 counted shows 2, not 12.
        if (stats.TryGetValue("kills", out var kills) && kills < _liveBoard.GetValueOrDefault("kills"))
            _liveKills = _liveDeaths = _liveAssists = _liveRevives = 0;
        // The snapshot is copied into a new dictionary and replaces the old board whole; a
        // snapshot without "kills" leaves the counts as they are.
        _liveBoard = new Dictionary<string, int>(stats);
        RaiseLive();
    }

    void RaiseLive()
    {
        Raise(nameof(HasLiveMatch)); Raise(nameof(LiveTitle));
        Raise(nameof(LiveKills)); Raise(nameof(LiveDeaths));
        Raise(nameof(LiveAssists)); Raise(nameof(LiveRevives));
        Raise(nameof(LiveFromScoreboard)); Raise(nameof(IsLiveRecord));
        Raise(nameof(LiveComparison));
    }

    /// <summary>
    /// N0 groups thousands in the current culture, e.g. 1234 becomes "1,234" under en-US.
    /// </summary>
    static string Count(int n) => n.ToString("N0", CultureInfo.CurrentCulture);
}

public sealed record TotalTile(string Value, string Label, IBrush Brush);

/// <summary>One all-time best.</summary>
public sealed class RecordCard
{
    internal RecordCard(PlayerRecord record)
    {
        Title = record.Title;
        Value = record.Value.ToString("N0", CultureInfo.CurrentCulture);
        // Values keyed "kd" are held as the ratio times 100: 257 shows as "2.57" and 300 as "3".
        if (record.Key == "kd")
            Value = (record.Value / 100.0).ToString("0.##", CultureInfo.CurrentCulture);
        // When the first word of ValueText contains a digit, it is cut off so the number is not
        // shown twice beside Value: "14 kills" becomes "kills". Text without a space, text whose
        // first word has no digit, and all kd records keep ValueText whole.
        var firstToken = record.ValueText.Split(' ')[0];
        ValueText = record.Key != "kd" && record.ValueText.Contains(' ')
                    && firstToken.Any(char.IsDigit)
            ? record.ValueText[(firstToken.Length + 1)..]
            : record.ValueText;
        Detail = record.Detail;
        Gradient = Palettes.Gradient(Palettes.IndexFor(record.Game));
    }

    public string Title { get; }
    public string Label => Title.ToUpper(System.Globalization.CultureInfo.CurrentCulture);
    public string Value { get; }
    public string ValueText { get; }
    public string Detail { get; }
    public IBrush Gradient { get; }
}

public sealed class GameTotalsRow
{
    internal GameTotalsRow(GameTotals totals, System.Action<string>? tune = null)
    {
        Game = totals.Game;
        Initials = Format.Initials(totals.Game);
        Gradient = Palettes.Gradient(Palettes.IndexFor(totals.Game));
        Matches = PlayerRecords.Plural(totals.Matches, "match", "matches");
        // Empty when there are no wins, so Caption then shows only the match count.
        Wins = totals.Wins > 0 ? PlayerRecords.Plural(totals.Wins, "win") : "";
        Kills = totals.Kills.ToString("N0", CultureInfo.CurrentCulture);
        Deaths = totals.Deaths.ToString("N0", CultureInfo.CurrentCulture);
        Assists = totals.Assists.ToString("N0", CultureInfo.CurrentCulture);
        KillDeath = totals.KillDeathRatio.ToString("0.00", CultureInfo.CurrentCulture);
        Best = PlayerRecords.Plural(totals.BestKills, "kill");
        // Check is optional; without it CheckText and CheckTip stay null and HasCheck is false.
        var check = totals.Check;
        if (check is not null)
        {
            var matches = PlayerRecords.Plural(check.Matches, "match", "matches");
            // KillShare is formatted as a percentage, e.g. 0.8 shows as "80%": "Caught 8 of the 10
            // kills the scoreboard showed (80%)".
            var text = check.BoardKills > 0
                ? $"Caught {check.CaughtKills} of the {PlayerRecords.Plural(check.BoardKills, "kill")} the scoreboard showed ({check.KillShare:0%})"
                : "The scoreboard showed no kills";
            if (check.ExtraKills > 0) text += $", {check.ExtraKills} extra";
            CheckText = text + " · last " + matches;
            // The tooltip repeats the check for deaths and, below three checked matches, adds a
            // note that the sample is still small.
            CheckTip = $"Kills and deaths counted in your last {matches} with the scoreboard read, against the scoreboard. " +
                       $"Deaths: caught {check.CaughtDeaths} of {check.BoardDeaths}" +
                       (check.ExtraDeaths > 0 ? $", {check.ExtraDeaths} extra." : ".") +
                       (check.Matches < 3 ? " A few more matches and it's a fair check." : "");
            NeedsTuning = check.NeedsTuning;
        }
        // The command can execute only when a tune action was passed, so a row built without one
        // has it disabled.
        TuneCommand = new RelayCommand(() => tune?.Invoke(Game), () => tune is not null);
    }

    /// <summary>The game's kill detection checked against its own scoreboard.</summary>
    public string? CheckText { get; }
    public string? CheckTip { get; }
    public bool HasCheck => CheckText is not null;
    public bool NeedsTuning { get; }
    public RelayCommand TuneCommand { get; }

    public string Game { get; }
    public string Initials { get; }
    public IBrush Gradient { get; }
    public string Matches { get; }
    public string Wins { get; }
    public string Kills { get; }
    public string Deaths { get; }
    public string Assists { get; }
    public string KillDeath { get; }
    public string Best { get; }
    public string Caption => Wins.Length > 0 ? Matches + " · " + Wins : Matches;
}

public sealed class MatchRow
{
    internal MatchRow(MatchStats match, bool isRecord)
    {
        Game = match.Game;
        Initials = Format.Initials(match.Game);
        Gradient = Palettes.Gradient(Palettes.IndexFor(match.Game));
        When = Format.When(match.Start);
        // Kills, deaths and assists in that order, e.g. "12 / 4 / 7".
        Line = $"{match.Kills} / {match.Deaths} / {match.Assists}";
        Result = match.Result;
        IsWin = match.Won;
        IsLoss = match.Lost;
        IsRecord = isRecord;
        // Tells whether the match's numbers came from the game's scoreboard or from the engine's
        // detected moments.
        Source = match.FromScoreboard ? "From the game's scoreboard" : "From detected moments";
    }

    public string Game { get; }
    public string Initials { get; }
    public IBrush Gradient { get; }
    public string When { get; }
    public string Line { get; }
    public string? Result { get; }
    public bool HasResult => Result is not null;
    public bool IsWin { get; }
    public bool IsLoss { get; }
    public bool IsRecord { get; }
    public string Source { get; }
}
