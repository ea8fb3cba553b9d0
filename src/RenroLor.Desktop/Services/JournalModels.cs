namespace RenroLor.Desktop.Services;

/// <summary>One item a run touched, and how many — loadout and loot share this shape.</summary>
internal sealed record JournalItem(string Name, int Count);

/// <summary>An enemy type and the XP it was worth when it went down.</summary>
internal sealed record JournalEnemy(string Name, int Count, int Xp);

/// <summary>"raids", "matches", "Downed" — the words one game uses for what CE calls a run.</summary>
internal sealed record JournalWords(
    string Run, string Runs, string Enemies, string EnemyVerb,
    string Player, string Players, string PlayerVerb, string Extracted)
{
    /// <summary>The words for a game, matched case-insensitively; unknown games get the generic words.</summary>
    public static JournalWords For(string game) =>
        game.ToLowerInvariant() switch
        {
            "arc raiders" => new("raid", "raids", "ARC", "Destroyed", "raider", "raiders", "Downed", "Extracted"),
            "escape from tarkov" => new("raid", "raids", "enemies", "Killed", "player", "players", "Killed", "Survived"),
            "hunt: showdown 1896" => new("match", "matches", "monsters", "Killed", "hunter", "hunters", "Took down", "Extracted"),
            "helldivers 2" => new("mission", "missions", "enemies", "Killed", "player", "players", "Killed", "Extracted"),
            "deep rock galactic" => new("mission", "missions", "creatures", "Killed", "player", "players", "Killed", "Made it out"),
            _ => new("run", "runs", "enemies", "Killed", "player", "players", "Killed", "Extracted"),
        };
}

/// <summary>What one run was: its facts, its outcome and the clips it produced.</summary>
internal sealed class JournalRun
{
    public required string Id { get; init; }
    /// <summary>
    /// Also selects the words through JournalWords.For, which matches the whole title after
    /// lowercasing, so a short name such as "Tarkov" gets the generic words.
    /// </summary>
    public required string Game { get; init; }
    public required DateTime Start { get; init; }
    public DateTime End { get; init; }
    public TimeSpan? Duration { get; init; }
    /// <summary>True when <see cref="Duration"/> is an estimate rather than observed.</summary>
    public bool DurationApproximate { get; init; }
    public string? Map { get; init; }
    public string? Mission { get; init; }
    public RunOutcome Outcome { get; init; }
    /// <summary>Player kills taken from the run's notes.</summary>
    public int NotedPlayerKills { get; init; }
    /// <summary>Player kills that the log's own count shows and the notes do not.</summary>
    public int LoggedPlayerKills { get; init; }
    public int Downs { get; init; }
    public int Xp { get; init; }
    public IReadOnlyList<string> Conditions { get; init; } = [];
    public IReadOnlyList<JournalEnemy> Enemies { get; init; } = [];
    /// <summary>
    /// Sums the counts, not the entries: two enemy types with 3 and 5 give 8.
    /// </summary>
    public int EnemyCount => Enemies.Sum(e => e.Count);
    public IReadOnlyList<JournalItem> Loadout { get; init; } = [];
    public IReadOnlyList<JournalItem> Loot { get; init; } = [];
    public IReadOnlyList<JournalItem> Carried { get; init; } = [];
    public IReadOnlyList<JournalItem> Lost { get; init; } = [];
    public IReadOnlyList<string> Objectives { get; init; } = [];
    public IReadOnlyList<string> Other { get; init; } = [];
    /// <summary>
    /// The list itself is fixed but can be added to after the run is built; Clips, by contrast, can
    /// be replaced outright.
    /// </summary>
    public List<string> Highlights { get; } = [];
    public IReadOnlyList<ClipFile> Clips { get; set; } = [];
    /// <summary>What this game's words call a run — it differs per game, so ask rather than guess.</summary>
    public JournalWords Words => JournalWords.For(Game);
    /// <summary>Players killed this run — notes and log combined, never below zero.</summary>
    public int PlayerKills => Math.Max(0, NotedPlayerKills + LoggedPlayerKills);
    /// <summary>Whether there is anything to look back on at all — most launches are not a match.</summary>
    public bool Entered => Outcome != RunOutcome.NotEntered;
    /// <summary>Whether the run is over, and so whether this page is the final word on it.</summary>
    public bool Ended => Outcome is RunOutcome.Extracted or RunOutcome.Died or RunOutcome.Disconnected or RunOutcome.Unknown;
}
