using System.Globalization;
using RenroLor.Desktop.Services;

namespace RenroLor.Desktop.ViewModels;

/// <summary>
/// The Journal page: the story of every run, drawn from the journal the engine keeps.
/// One game's book at a time, picked with the tabs along its top, so every game keeps
/// its own maps, enemies, records and words.
/// </summary>
/// <remarks>
/// Everything is already a finished line; the view only lays it out.
/// </remarks>
public sealed class JournalViewModel : ObservableObject
{
    /// <summary>The most runs drawn at once, in case a long book is opened in one breath.</summary>
    private const int ShownRuns = 30;

    /// <summary>The book being shown; one fresh journal when none has been read yet.</summary>
    private JournalBook _book = new();

    /// <summary>The game whose book the page is showing.</summary>
    private string? _game;

    /// <summary>One tab for every game in the book, in the order the tabs draw them.</summary>
    public IReadOnlyList<JournalGameTab> GameTabs { get; private set; } = [];

    /// <summary>The running totals for the game, in the order the tiles read.</summary>
    public IReadOnlyList<TotalTile> Totals { get; private set; } = [];

    /// <summary>The game's record runs.</summary>
    public IReadOnlyList<JournalBestCard> Bests { get; private set; } = [];

    /// <summary>Where the player has gone off to fight.</summary>
    public IReadOnlyList<JournalPlaceRow> Maps { get; private set; } = [];

    /// <summary>Who the player has fought most.</summary>
    public IReadOnlyList<JournalEnemyRow> Enemies { get; private set; } = [];

    /// <summary>What the player has lost, most often.</summary>
    public IReadOnlyList<JournalEnemyRow> MostLost { get; private set; } = [];

    /// <summary>What the player has found, most often.</summary>
    public IReadOnlyList<JournalEnemyRow> MostFound { get; private set; } = [];

    /// <summary>Every run, newest first.</summary>
    public IReadOnlyList<JournalRunCard> Runs { get; private set; } = [];

    internal JournalViewModel(MainViewModel main)
    {
        Main = main;
        // Only a string parameter selects a game; anything else is ignored.
        SelectGameCommand = new RelayCommand(p => { if (p is string g) SelectGame(g); });
    }

    /// <summary>The shell itself.</summary>
    public MainViewModel Main { get; }

    /// <summary>Pick which of the player's games' books the page shows – one tab for each.</summary>
    public RelayCommand SelectGameCommand { get; }

    /// <summary>Log kills the engine did not see, for a run on the book.</summary>
    internal Action<string, int>? LogPlayerKills { get; set; }

    /// <summary>The book being shown.</summary>
    internal JournalBook Book => _book;

    /// <summary>The game being shown, read from the book rather than kept in a second copy.</summary>
    private JournalGame? Shown => _game == null ? null : _book.Find(_game);

    public bool HasJournal => _book.Games.Count > 0;
    public bool HasNoJournal => !HasJournal;

    /// <summary>Tabs are only worth showing when there is a second game to choose.</summary>
    public bool HasSeveralGames => _book.Games.Count > 1;

    /// <summary>The game whose book is open.</summary>
    public string GameTitle => Shown?.Game ?? "";

    /// <summary>The page's one paragraph of prose.</summary>
    public string Summary
    {
        get
        {
            var game = Shown;
            // With no game to show, which includes an empty book, the page invites the player to
            // start one.
            if (game is null)
                return "Play ARC Raiders, Escape from Tarkov, Hunt: Showdown 1896, Helldivers 2 or Deep Rock Galactic"
                     + " with RenroLor running, and the story of every run starts here.";

            var words = game.Words;
            // Runs backed out of before entering are counted apart from the entered runs above.
            string unplayed = game.NotEntered > 0 ? $", and {PlayerRecords.Plural(game.NotEntered, "time", null)} you picked a map and backed out" : "";
            return $"{Cap(PlayerRecords.Plural(game.Entered, words.Run, words.Runs))} in {game.Game}{unplayed}."
                 + $"{Lately(game)} Every map, fight, find and loss the engine saw, run by run.";
        }
    }

    public bool HasItems => MostLost.Count > 0 || MostFound.Count > 0;
    public bool HasMostLost => MostLost.Count > 0;
    public bool HasMostFound => MostFound.Count > 0;
    public bool HasMaps => Maps.Count > 0;
    public bool HasEnemies => Enemies.Count > 0;

    /// <summary>The enemies card's title, built from the game's words.</summary>
    public string EnemiesTitle
    {
        get
        {
            var game = Shown;
            return game is null ? "" : $"{game.Words.Enemies.ToUpper(CultureInfo.CurrentCulture)} {game.Words.EnemyVerb.ToUpper(CultureInfo.CurrentCulture)}";
        }
    }

    /// <summary>The run card's shelf title, "EVERY SHOWDOWN" or "EVERY EXTRACTION".</summary>
    public string RunsTitle
    {
        get
        {
            var game = Shown;
            return game is null ? "" : $"EVERY {game.Words.Run.ToUpper(CultureInfo.CurrentCulture)}";
        }
    }

    /// <summary>
    /// Replaces the book on the page, keeping the game it is on when that game has one to show.
    /// </summary>
    internal void SetBook(JournalBook book)
    {
        _book = book;
        // Keeps the open game if the new book still has it, else falls back to the first game, or
        // to none when the book is empty.
        if (_game == null || book.Find(_game) == null) _game = book.Games.FirstOrDefault()?.Game;
        Update();
    }

    /// <summary>Turns the page to another of the player's games' books, if that game has one here.</summary>
    internal void SelectGame(string game)
    {
        // Unknown games are ignored, so _game only ever changes to a game this book holds.
        if (_book.Find(game) == null) return;

        _game = game;
        Update();
    }

    private void Update()
    {
        GameTabs = _book.Games.Select(g => new JournalGameTab(
            g.Game, PlayerRecords.Plural(g.Runs.Count(r => r.Entered), g.Words.Run, g.Words.Runs),
            string.Equals(g.Game, _game, StringComparison.OrdinalIgnoreCase), SelectGameCommand)).ToList();

        var game = Shown;
        if (game != null)
        {
            var w = game.Words;
            Totals = new TotalTile[]
            {
                new(Count(game.Entered), Cap(w.Runs), EventKinds.Brush("match_start")),
                new(game.Ended == 0 ? "—" : game.ExtractionRate.ToString("0%", CultureInfo.CurrentCulture), w.Extracted, EventKinds.Brush("match_end")),
                new(Count(game.EnemyCount), $"{Cap(w.Enemies)} {w.EnemyVerb.ToLowerInvariant()}", EventKinds.Brush("kill")),
                new(Count(game.PlayerKills), $"{Cap(w.Players)} {w.PlayerVerb.ToLowerInvariant()}", EventKinds.Brush("assist")),
                new(game.Shortest?.Duration is { } shortest ? Journal.Duration(shortest) : "—", $"Shortest {w.Run}", EventKinds.Brush("revive")),
                new(game.Longest?.Duration is { } longest ? Journal.Duration(longest) : "—", $"Longest {w.Run}", EventKinds.Brush("highlight")),
            };

            var bests = new List<JournalBestCard>();
            if (game.Longest is { } alsoLongest && alsoLongest.Duration is { } l)
                bests.Add(new JournalBestCard($"Longest {w.Run}", Journal.Duration(l), Outcome(alsoLongest), alsoLongest));
            // When one run is both the shortest and the longest, as with a single timed run, only
            // the Longest card is shown so the same run is not drawn twice.
            if (game.Shortest is { } alsoShortest && alsoShortest.Duration is { } t && !ReferenceEquals(alsoShortest, game.Longest))
                bests.Add(new JournalBestCard($"Shortest {w.Run}", Journal.Duration(t), Outcome(alsoShortest), alsoShortest));
            if (game.MostEnemies is { } most)
                bests.Add(new JournalBestCard($"Most {w.Enemies} in a {w.Run}", Count(most.EnemyCount), $"{w.Enemies} {w.EnemyVerb.ToLowerInvariant()}", most));
            if (game.MostXp is { } rich)
                bests.Add(new JournalBestCard($"Most XP in a {w.Run}", Count(rich.Xp), "XP", rich));
            if (game.BestExtractionStreak >= 2)
            {
                // The streak's run is found by its highlight text and may not exist; the card then
                // has no detail line and takes its colour from the title.
                var streak = game.Runs.FirstOrDefault(r => r.Highlights.Any(h => h.Contains("in a row", StringComparison.Ordinal)));
                bests.Add(new JournalBestCard("Best streak", Count(game.BestExtractionStreak), $"{w.Runs} in a row, {w.Extracted.ToLowerInvariant()}", streak));
            }
            Bests = bests;

            // Only the first eight places are drawn.
            Maps = game.Maps.Take(8).Select(p => new JournalPlaceRow(p, w)).ToList();

            // DefaultIfEmpty(1) keeps Max from throwing on a game with no enemies; the rows' bars
            // scale against this top count.
            var most2 = game.EnemyTypes.Select(e => e.Count).DefaultIfEmpty(1).Max();
            Enemies = game.EnemyTypes.Take(8).Select(e => new JournalEnemyRow(e, most2)).ToList();
            MostLost = ItemRows(game.MostLost);
            MostFound = ItemRows(game.MostFound);

            // At most ShownRuns cards are built, however long the book.
            Runs = game.Runs.Take(ShownRuns).Select(r => new JournalRunCard(r, this)).ToList();
        }
        else
        {
            // Clears every list, so rows from a previously shown game never linger on an empty
            // page.
            Totals = []; Bests = []; Maps = []; Enemies = []; MostLost = []; MostFound = []; Runs = [];
        }

        // Every property here is computed or replaced as a whole with no notice of its own, so all
        // are raised after each update, the Has* flags included.
        Raise(nameof(HasJournal));
        Raise(nameof(HasNoJournal));
        Raise(nameof(HasSeveralGames));
        Raise(nameof(GameTabs));
        Raise(nameof(GameTitle));
        Raise(nameof(Summary));
        Raise(nameof(Totals));
        Raise(nameof(Bests));
        Raise(nameof(Maps));
        Raise(nameof(Enemies));
        Raise(nameof(HasMaps));
        Raise(nameof(HasEnemies));
        Raise(nameof(MostLost));
        Raise(nameof(MostFound));
        Raise(nameof(HasItems));
        Raise(nameof(HasMostLost));
        Raise(nameof(HasMostFound));
        Raise(nameof(EnemiesTitle));
        Raise(nameof(RunsTitle));
        Raise(nameof(Runs));
    }

    /// <summary>"Lately 2 of your last 5 ended extracted, down from 60% overall."</summary>
    private static string Lately(JournalGame g)
    {
        // Shown only when at least 5 recent runs ended and some ended runs fall outside that
        // window; otherwise "recent" is the whole record and the comparison says nothing. With 20
        // ended, 2 of the last 5 extracted and 60% overall, this reads "down from 60%".
        if (g.Ended <= g.RecentEnded || g.RecentEnded < 5) return "";
        var w = g.Words;
        double vs = g.RecentExtractionRate - g.ExtractionRate;
        // Within 5 points either way counts as level rather than up or down.
        string direction = Math.Abs(vs) < 0.05 ? "about your" : vs > 0 ? "up from" : "down from";
        return $" Lately {g.RecentExtracted} of your last {g.RecentEnded} {w.Runs} ended {w.Extracted.ToLowerInvariant()}, {direction} {g.ExtractionRate.ToString("0%", CultureInfo.CurrentCulture)} overall.";
    }

    /// <summary>An item table laid out as rows.</summary>
    private static List<JournalEnemyRow> ItemRows(IReadOnlyList<JournalItem> items)
    {
        // As with enemies, 1 stands in for an empty table so Max does not throw. Items reuse the
        // enemy row with no XP, so their XP text stays empty.
        int most = items.Select(i => i.Count).DefaultIfEmpty(1).Max();
        return items.Take(6).Select(i => new JournalEnemyRow(new JournalEnemy(i.Name, i.Count, 0), most)).ToList();
    }

    /// <summary>Opens a kept clip, for a run's Watch button.</summary>
    internal Action<ClipFile>? OpenClip { get; set; }

    /// <summary>Changes the player-kills count for a run, by one.</summary>
    internal void ChangePlayerKills(JournalRun run, int by)
    {
        // Refuses any change that would take the run's total below zero; the change itself is
        // passed on through LogPlayerKills.
        if (run.PlayerKills + by < 0) return;
        LogPlayerKills?.Invoke(run.Id, by);
    }

    private static string Outcome(JournalRun run) => run.Outcome switch
    {
        RunOutcome.Extracted => run.Words.Extracted,
        RunOutcome.Died => "Died",
        RunOutcome.Failed => $"The {run.Words.Run} failed",
        RunOutcome.Left => "Left early",
        _ => Cap(run.Words.Run),
    };

    /// <summary>A count, grouped as the player's own culture writes numbers.</summary>
    internal static string Count(int n) => n.ToString("N0", CultureInfo.CurrentCulture);
    /// <summary>
    /// An empty string is returned as is, since s[0] would throw.
    /// </summary>
    internal static string Cap(string s) => s.Length == 0 ? s : char.ToUpper(s[0], CultureInfo.CurrentCulture) + s[1..];
}

/// <summary>
/// One tab along the top of the page: the game and how often it is played.
/// </summary>
public sealed record JournalGameTab(string Game, string Caption, bool IsSelected, RelayCommand Select);

public sealed class JournalBestCard
{
    internal JournalBestCard(string title, string value, string valueText, JournalRun? run)
    {
        Label = title.ToUpper(CultureInfo.CurrentCulture);
        Value = value;
        ValueText = valueText;
        // Runs with no map fall back to the game's name; with no run at all the detail is empty.
        Detail = run == null ? "" : $"{run.Map ?? run.Game} · {run.Start.ToString("d MMM yyyy", CultureInfo.CurrentCulture)}";
        // Keyed on map, then game, then title, so cards for the same map share the same colours.
        Gradient = Palettes.Gradient(Palettes.IndexFor(run?.Map ?? run?.Game ?? title));
    }

    public string Label { get; }
    public string Value { get; }
    public string ValueText { get; }
    public string Detail { get; }
    public Avalonia.Media.IBrush Gradient { get; }
}

public sealed class JournalPlaceRow
{
    internal JournalPlaceRow(JournalPlace place, JournalWords words)
    {
        Name = place.Name;
        Initials = Format.Initials(place.Name);
        Gradient = Palettes.Gradient(Palettes.IndexFor(place.Name));
        Caption = PlayerRecords.Plural(place.Runs, words.Run, words.Runs);
        Rate = place.ExtractionRate.ToString("0%", CultureInfo.CurrentCulture);
        RateCaption = words.Extracted.ToLowerInvariant();
    }

    public string Name { get; }
    public string Initials { get; }
    public Avalonia.Media.IBrush Gradient { get; }
    public string Caption { get; }
    public string Rate { get; }
    public string RateCaption { get; }
}

public sealed class JournalEnemyRow
{
    internal JournalEnemyRow(JournalEnemy enemy, int most)
    {
        Name = enemy.Name;
        Count = JournalViewModel.Count(enemy.Count);
        Xp = enemy.Xp > 0 ? $"{JournalViewModel.Count(enemy.Xp)} XP" : "";
        // Bar width runs from 4 to 200: the top row gets the full 196 on top of the 4, so with
        // most = 10 a count of 5 gives 4 + 98 = 102. Max(1, most) keeps a zero top count from
        // dividing by zero.
        Bar = 4 + 196d * enemy.Count / Math.Max(1, most);
    }

    public string Name { get; }
    public string Count { get; }
    public string Xp { get; }
    public double Bar { get; }
}

public sealed class JournalRunCard : ObservableObject
{
    private readonly JournalRun _run;

    internal JournalRunCard(JournalRun run, JournalViewModel owner)
    {
        _run = run;
        var words = run.Words;

        Game = run.Game;
        Title = run.Map ?? run.Mission ?? JournalViewModel.Cap(words.Run);
        // The mission joins the subtitle only when the map is the title; otherwise the mission is
        // already the title. Empty parts and the separator are dropped.
        Subtitle = string.Join(" · ", new[] { run.Map != null ? run.Mission : null,
            run.Conditions.Count > 0 ? string.Join(", ", run.Conditions) : null }.Where(s => !string.IsNullOrEmpty(s)));
        When = Format.When(run.Start);
        // An approximate duration is a lower bound, hence the "≥".
        Length = run.Duration is { } d ? (run.DurationApproximate ? "≥ " : "") + Journal.Duration(d) : "";
        (Outcome, IsGood, IsBad) = run.Outcome switch
        {
            RunOutcome.Extracted => (words.Extracted.ToUpper(CultureInfo.CurrentCulture), true, false),
            RunOutcome.Died => ("DIED", false, true),
            RunOutcome.Failed => ("FAILED", false, true),
            RunOutcome.Left => ("LEFT", false, false),
            RunOutcome.NotEntered => ("BACKED OUT", false, false),
            _ => ("NO RESULT", false, false),
        };
        Story = Journal.Story(run);
        EnemyChips = run.Enemies.OrderByDescending(e => e.Count).Select(e => e.Count > 1 ? $"{e.Name} ×{e.Count}" : e.Name).ToList();
        Found = run.Loot.Count > 0 ? Journal.ItemList(run.Loot, 8) : "";
        Lost = run.Lost.Count > 0 ? Journal.ItemList(run.Lost, 8) : "";
        // Carried items count as brought home only when the run ended extracted.
        BroughtHome = run.Outcome == RunOutcome.Extracted && run.Carried.Count > 0 ? Journal.ItemList(run.Carried, 8) : "";
        Entered = run.Entered;
        PlayerKillsLabel = JournalViewModel.Cap($"{words.Players} {words.PlayerVerb.ToLowerInvariant()}");
        IsRecord = run.Highlights.Count > 0;
        ClipsLabel = run.Clips.Count == 0 ? "" : PlayerRecords.Plural(run.Clips.Count, "clip", null);
        // Opens only the first clip; the can-execute check keeps Clips[0] from being read on a run
        // with none.
        WatchClipsCommand = new RelayCommand(() => owner.OpenClip?.Invoke(_run.Clips[0]), () => _run.Clips.Count > 0);
        AddKillCommand = new RelayCommand(() => owner.ChangePlayerKills(_run, 1));
        // Disabled at zero kills, matching the floor in ChangePlayerKills.
        RemoveKillCommand = new RelayCommand(() => owner.ChangePlayerKills(_run, -1), () => _run.PlayerKills > 0);
    }

    public string Game { get; }
    public string Title { get; }
    public string Subtitle { get; }
    public bool HasSubtitle => Subtitle.Length > 0;
    public string When { get; }
    public string Length { get; }
    public bool HasLength => Length.Length > 0;
    public string Outcome { get; }
    public bool IsGood { get; }
    public bool IsBad { get; }
    public string Story { get; }
    public IReadOnlyList<string> EnemyChips { get; }
    public bool HasEnemies => EnemyChips.Count > 0;
    public string Found { get; }
    public bool HasFound => Found.Length > 0;
    public string Lost { get; }
    public bool HasLost => Lost.Length > 0;
    public string BroughtHome { get; }
    public bool HasBroughtHome => BroughtHome.Length > 0;
    public bool Entered { get; }
    public bool IsRecord { get; }
    public string PlayerKills => JournalViewModel.Count(_run.PlayerKills);
    public string PlayerKillsLabel { get; }
    /// <summary>
    /// Before anything is logged the tip explains the buttons; after, it splits the count, adding
    /// "+" to a positive logged number while a negative one carries its own minus.
    /// </summary>
    public string PlayerKillsTip => _run.LoggedPlayerKills == 0 ? "Seen by the engine. Use + and − to log kills it missed." : $"{_run.NotedPlayerKills} seen by the engine, {(_run.LoggedPlayerKills > 0 ? "+" : "")}{_run.LoggedPlayerKills} logged by you";
    public string ClipsLabel { get; }
    public bool HasClips => ClipsLabel.Length > 0;
    public RelayCommand WatchClipsCommand { get; }
    public RelayCommand AddKillCommand { get; }
    public RelayCommand RemoveKillCommand { get; }
}
