using System.Globalization;
using System.Text;

namespace RenroLor.Desktop.Services;

/// <summary>
/// A record of your sessions, read from the timeline RenroLor already records.
///
/// The recorder writes one line per interesting moment - the map, the operation, what you came in
/// with, every kill and what it was worth, the loot as it's found, the final tally when a
/// session ends, your deaths. The journal is built from those lines and the clips on disk.
/// </summary>
internal static class Journal
{
    /// <summary>The most recent ended runs the extraction count is taken over.</summary>
    public const int RecentRuns = 10;

    /// <summary>
    /// How long, in seconds, what was picked before a run still belongs to it, and how long a
    /// queue waits before it counts as an operation that wasn't entered.
    /// </summary>
    const double PickedWithin = 900;

    /// <summary>How long, in seconds, after a run ends its late lines still belong to it.</summary>
    const double ResultsFor = 180;

    /// <summary>A gap longer than this, in seconds, between inventory lines starts a fresh look at the pockets.</summary>
    const double InventoryLook = 10;

    /// <summary>The shortest run, in seconds, that is given a duration.</summary>
    const double ShortestTimed = 10;

    public static JournalBook Build(
        IEnumerable<Timeline> timelines,
        IReadOnlyDictionary<string, int>? logged = null,
        IEnumerable<ClipFile>? clips = null)
    {
        var runs = new List<JournalRun>();
        foreach (var timeline in timelines)
        {
            // Timelines with no notes or no start time are skipped. RunsOf relies on at least one
            // note being present.
            if (timeline.Notes.Count == 0 || timeline.Start is not { } start) continue;
            runs.AddRange(RunsOf(timeline, start, logged ?? new Dictionary<string, int>()));
        }

        // Each run that was entered gets the clips of its game saved during it or just after.
        if (clips is not null)
        {
            // Clips are grouped by game, ignoring case, to match run.Game. Within each game they
            // are in creation order, so each run's clips come out oldest first.
            var recorded = clips.GroupBy(c => c.Game, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.OrderBy(c => c.Created).ToList(), StringComparer.OrdinalIgnoreCase);
            foreach (var run in runs.Where(r => r.Entered))
                if (recorded.TryGetValue(run.Game, out var all))
                    run.Clips = all.Where(c => c.Created >= run.Start
                        && c.Created <= run.End + ClipSavedWithin).ToList();
        }

        var games = new List<JournalGame>();
        foreach (var byGame in runs.GroupBy(r => r.Game, StringComparer.OrdinalIgnoreCase))
        {
            // Runs are listed newest first. all[0] is the latest run, and the game sort below
            // relies on that.
            var all = byGame.OrderByDescending(r => r.Start).ToList();
            var ended = all.Where(r => r.Ended).ToList();
            var shortest = ended.OrderBy(r => r.Duration).ThenBy(r => r.Start).FirstOrDefault();
            var longest = ended.OrderByDescending(r => r.Duration ?? TimeSpan.Zero).ThenBy(r => r.Start).FirstOrDefault();
            var enemies = all.Where(r => r.EnemyCount > 0).OrderByDescending(r => r.EnemyCount).ThenBy(r => r.Start).FirstOrDefault();
            var loot = all.Where(r => r.Xp > 0).OrderByDescending(r => r.Xp).ThenBy(r => r.Start).FirstOrDefault();

            // The streak is counted in play order, which is why these are sorted oldest first.
            var clean = all.Where(r => r.Ended).OrderBy(r => r.Start).ToList();

            // The longest streak of getting out, in the order the runs were played. Any ended run
            // that didn't get out starts the count again.
            int streak = 0, best = 0;
            JournalRun? streakRun = null;
            foreach (var run in clean)
            {
                streak = run.Outcome == RunOutcome.Extracted ? streak + 1 : 0;
                if (streak > best) { best = streak; streakRun = run; }
            }

            var words = JournalWords.For(byGame.Key);
            if (ended.Count >= 2)
            {
                longest?.Highlights.Add($"Your longest {words.Run} yet.");
                // With tied durations, both orderings can pick the same run, and this stops it
                // from being labelled both longest and shortest.
                if (!ReferenceEquals(shortest, longest))
                    shortest?.Highlights.Add($"Your shortest {words.Run} on record.");
            }
            if (all.Count(r => r.EnemyCount > 0) >= 2 && enemies is not null)
                enemies.Highlights.Add($"The most {words.Enemies} you've {words.EnemyVerb.ToLowerInvariant()} in one {words.Run}.");
            if (best >= 2 && streakRun is not null)
                streakRun.Highlights.Add($"{best} {words.Runs} in a row without dying.");

            // The first time out of each map, counted against the ended runs on it before that one.
            foreach (var byMap in all.Where(r => r.Map is not null && r.Ended).GroupBy(r => r.Map!, StringComparer.OrdinalIgnoreCase))
            {
                var order = byMap.OrderBy(r => r.Start).ToList();
                var first = order.FindIndex(r => r.Outcome == RunOutcome.Extracted);
                // A map whose first ended run already got out gets no highlight. If the first
                // success is at index 2, the text reads "after 2 tries".
                if (first > 0) order[first].Highlights.Add(
                    $"Your first time making it out of {order[first].Map}, after {PlayerRecords.Plural(first, "try", "tries")}.");
            }

            // ended is newest first, so this takes the 10 most recent ended runs.
            var recent = ended.Take(RecentRuns).ToList();

            games.Add(new JournalGame
            {
                Game = all[0].Game,
                Runs = all,
                Shortest = shortest,
                Longest = longest,
                MostEnemies = enemies,
                MostXp = loot,
                BestExtractionStreak = best,
                Maps = all.Where(r => r.Entered && r.Map is not null)
                    .GroupBy(r => r.Map!, StringComparer.OrdinalIgnoreCase)
                    .Select(g => new JournalPlace(g.First().Map!,
                        g.Count(),
                        g.Count(r => r.Outcome == RunOutcome.Extracted),
                        g.Count(r => r.Ended)))
                    .OrderByDescending(p => p.Runs).ThenBy(p => p.Name).ToList(),
                EnemyTypes = all.SelectMany(r => r.Enemies)
                    .GroupBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(g => new JournalEnemy(g.First().Name, g.Sum(e => e.Count), g.Sum(e => e.Xp)))
                    .OrderByDescending(e => e.Count).ThenBy(e => e.Name).ToList(),
                MostLost = Tally(all.SelectMany(r => r.Lost)),
                MostFound = Tally(all.SelectMany(r => r.Loot)),
                RecentEnded = recent.Count,
                RecentExtracted = recent.Count(r => r.Outcome == RunOutcome.Extracted),
            });
        }
        // Games with more runs come first; ties go to the game played most recently.
        games.Sort((a, b) => b.Runs.Count != a.Runs.Count
            ? b.Runs.Count.CompareTo(a.Runs.Count)
            : b.Runs[0].Start.CompareTo(a.Runs[0].Start));

        return new JournalBook { Games = games };
    }

    /// <summary>Each item once, with its count across the list.</summary>
    static List<JournalItem> Tally(IEnumerable<JournalItem> items) =>
        items.GroupBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
            .Select(g => new JournalItem(g.First().Name, g.Sum(i => i.Count)))
            .OrderByDescending(i => i.Count).ThenBy(i => i.Name).ToList();

    /// <summary>
    /// One timeline, into the runs it contains. The walk keeps the state the lines carry between
    /// them: the map and the operation arrive before you deploy, your inventory as an
    /// item list that is replaced rather than added to, and a tally that is only worth reading at
    /// its highest.
    /// </summary>
    static List<JournalRun> RunsOf(
        Timeline timeline, DateTime start, IReadOnlyDictionary<string, int> logged)
    {
        var drafts = new List<Draft>();
        var pending = new Pending();
        Draft? run = null, last = null;

        // OrderBy is stable, so notes with the same second keep their recorded order. For example,
        // deploy followed by inventory at one instant is still read in that order.
        foreach (var note in timeline.Notes.OrderBy(n => n.Seconds))
        {
            var t = note.Seconds;
            var text = note.Value.Trim();
            // The item and kill counts never drop below 1, so a line with amount 0 still counts
            // once. Tallies and XP read note.Amount directly.
            var count = Math.Max(1, note.Amount);

            switch (note.Note)
            {
                case "map":
                    if (text.Length == 0) break;
                    if (run is not null)
                    {
                        // A map line during a run only fills in a map that is still missing and
                        // never replaces one.
                        run.Map ??= text;
                        break;
                    }
                    // The conditions belong to the map they were picked with, so choosing a
                    // different one forgets them.
                    if (!string.Equals(pending.Map, text, StringComparison.OrdinalIgnoreCase))
                        pending.Conditions = [];
                    pending.Map = text;
                    pending.MapAt = t;
                    break;

                case "condition":
                    // A condition seen after deploying goes to the open run; before that, it waits
                    // with the pending choice.
                    var conditions = run?.Conditions ?? pending.Conditions;
                    if (text.Length > 0 && !conditions.Contains(text, StringComparer.OrdinalIgnoreCase))
                        conditions.Add(text);
                    break;

                case "mission":
                    if (text.Length == 0) break;
                    if (run is not null) { run.Mission ??= text; break; }
                    pending.Mission = text;
                    break;

                case "queue":
                    if (run is not null) break;
                    // A queue that has waited too long was never gone into: file it as not
                    // entered rather than under the next deploy.
                    if (pending.QueuedAt is { } earlier && t - earlier > PickedWithin) Discard(t);
                    // Repeated queue lines keep the earliest queue time.
                    pending.QueuedAt ??= t;
                    break;

                case "deploy":
                    // A deploy less than 90 seconds after the open run's start counts as a repeat.
                    // Only the first repeat can move the start, and only when the run was opened
                    // by some other line.
                    if (run is not null && t - run.Start < 90)
                    {
                        // A second deploy this soon is the same one reported again; it fixes the
                        // start of a run that was found midway through.
                        if (!run.StartSeen) run.Start = t;
                        run.StartSeen = true;
                        if (text.Length > 0) run.Mission ??= text;
                        break;
                    }
                    // Deploying again without having come home is a new run: the old one ended
                    // at its last line.
                    if (run is not null) Finish(run, RunOutcome.Unknown, run.End);
                    run = Open(t, startSeen: true);
                    if (text.Length > 0) run.Mission ??= text;
                    break;

                case "inventory":
                    // A fresh look at the pockets settles what they hold, as what you carry and as
                    // what you came in with, whichever of them that is in the run you're in.
                    if (run is not null)
                    {
                        // LastInventory starts at negative infinity, so the first look always
                        // starts fresh. Lines within 10 s of each other form one look and are
                        // merged with See, keeping the largest stack.
                        if (t - run.LastInventory > InventoryLook) run.Carried.Clear();
                        run.Carried.See(text, count);
                        run.LastInventory = t;
                        run.End = t;
                    }
                    else
                    {
                        // Works the same way as the run's inventory, but builds up the loadout
                        // that the next Open may take.
                        if (t - pending.LoadoutAt > InventoryLook) pending.Loadout.Clear();
                        pending.Loadout.See(text, count);
                        pending.LoadoutAt = t;
                    }
                    break;

                case "xp":
                case "lost":
                    // The run that reported its own result has ended, so what follows it - the
                    // XP lines and the lost items - joins that run rather than opening a new one.
                    if (note.Note == "xp" && run is not null) Finish(run, RunOutcome.Unknown, t);
                    var attached = run ?? LastEnded(t);
                    if (attached is null) break;
                    if (note.Note == "xp")
                    {
                        // Digits and punctuation are stripped so that repeats of one results line
                        // share a key, e.g. "TOTAL XP: 1,250" and "TOTAL XP: 1,300" both become
                        // "TOTAL XP". The screen may print a line more than once, so only its
                        // highest amount is kept.
                        var line = string.Join(' ', note.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                            .Select(w => new string(w.Where(char.IsLetter).ToArray()))
                            .Where(w => w.Length > 0));
                        attached.XpByLine[line] = Math.Max(attached.XpByLine.GetValueOrDefault(line), note.Amount);
                    }
                    else attached.Lost.Add(text, count);
                    break;

                case "extracted" or "failed" or "died" or "left":
                    var outcome = note.Note switch
                    {
                        "extracted" => RunOutcome.Extracted, "died" => RunOutcome.Died,
                        "failed" => RunOutcome.Failed, _ => RunOutcome.Left,
                    };
                    if (run is null)
                    {
                        // An end with no run open: the verdict for a run already written down,
                        // or a run whose start wasn't seen.
                        if (LastEnded(t) is { } ended)
                        {
                            // A verdict never overwrites an outcome that is already known.
                            if (ended.Outcome == RunOutcome.Unknown) ended.Outcome = outcome;
                            break;
                        }
                        // With nothing to attach to, the end opens a run of zero length. Its start
                        // wasn't seen, and because it is shorter than ShortestTimed it gets no
                        // duration.
                        run = Open(t, startSeen: false);
                    }
                    Finish(run, outcome, t);
                    break;

                default:
                    // Everything else belongs to the open run, or opens one. Kills reported just
                    // after a run has ended are its tally, sent again whenever that total is
                    // revised, so only the highest of them counts.
                    if (run is null)
                    {
                        // After a run has ended, enemy and player_kill amounts are running totals,
                        // not single kills, so each key keeps its maximum instead of adding up. An
                        // objective that arrives here is dropped so it doesn't open a new run.
                        if (note.Note is "enemy" or "player_kill" or "objective" && LastEnded(t) is { } after)
                        {
                            if (note.Amount > 0 && note.Note != "objective")
                            {
                                // The key has the form "enemy|<name>" or "player_kill|". Build
                                // later splits on the "enemy|" prefix, so the two forms must stay
                                // in step.
                                var key = note.Note == "enemy" ? "enemy|" + (text.Length > 0 ? text : "Enemy") : "player_kill|";
                                after.Tallies[key] = Math.Max(after.Tallies.GetValueOrDefault(key), note.Amount);
                            }
                            break;
                        }
                        run = Open(t, startSeen: false);
                    }
                    run!.End = t;
                    switch (note.Note)
                    {
                        case "enemy":
                            Enemy(run, text.Length > 0 ? text : "Enemy", count, note.Xp);
                            break;
                        case "player_kill":
                            run.PlayerKills += count;
                            break;
                        case "downed":
                            run.Downs++;
                            break;
                        case "loot":
                            run.Loot.Add(text, count);
                            break;
                        case "objective":
                            var objective = text.Length > 0 ? text : note.Text.Trim();
                            if (objective.Length > 0) run.Objectives.Add(objective);
                            break;
                        default:
                            run.Other.Add(text.Length > 0 ? $"{Label(note.Note)}: {text}" : Label(note.Note));
                            break;
                    }
                    break;
            }

            // XP carried on ordinary lines accrues to the open run, or else to the run just ended.
            // xp lines are left out here because they feed XpByLine instead.
            if (note.Xp > 0 && note.Note != "xp" && (run ?? LastEnded(t)) is { } scored) scored.XpLines += note.Xp;
        }

        if (run is not null) Finish(run, RunOutcome.Unknown, run.End);
        // A queue still waiting when the timeline ends is filed as not entered, dated up to the
        // last note. Max would throw on an empty list, which is why timelines without notes are
        // skipped in Build.
        Discard(timeline.Notes.Max(n => n.Seconds));

        return drafts.Select(draft => Build(draft)).ToList();

        void Finish(Draft draft, RunOutcome outcome, double t)
        {
            draft.Outcome = outcome;
            // The end time never moves backwards. A late verdict can extend a run but never
            // shorten it.
            draft.End = Math.Max(draft.End, t);
            drafts.Add(draft);
            last = draft;
            run = null;
        }

        /// <summary>The last run to have ended, while the results are still on screen.</summary>
        Draft? LastEnded(double t) =>
            run is null && last is not null && t - last.End <= ResultsFor && pending.QueuedAt is null ? last : null;

        /// <summary>A queue that nobody went in on is an operation that wasn't run.</summary>
        void Discard(double t)
        {
            if (pending.QueuedAt is not { } from) return;
            var draft = new Draft { Start = from, End = t, Map = pending.Map, Conditions = pending.Conditions, Mission = pending.Mission };
            draft.Outcome = RunOutcome.NotEntered;
            drafts.Add(draft);
            pending.QueuedAt = null;
        }

        /// <summary>A run from the moment it began, with what was picked for it shortly before.</summary>
        Draft Open(double t, bool startSeen)
        {
            var draft = new Draft { Start = t, End = t, StartSeen = startSeen };
            // MapAt starts at negative infinity, so when no map was picked the difference is
            // infinite and nothing is copied.
            if (t - pending.MapAt <= PickedWithin)
            {
                draft.Map = pending.Map;
                draft.Conditions = pending.Conditions;
                draft.Mission = pending.Mission;
            }
            // The loadout is handed over, not copied. Pending is replaced on the next line, so the
            // two never share it afterwards.
            if (t - pending.LoadoutAt <= PickedWithin) draft.Loadout = pending.Loadout;
            pending = new Pending();
            return draft;
        }

        /// <summary>Turns a finished draft into what the journal keeps.</summary>
        JournalRun Build(Draft draft)
        {
            // The start is written as whole seconds in invariant culture, e.g. 125.6 becomes
            // "…|126". This id is the key into the logged player kills, so changing its format
            // detaches those counts.
            var id = $"{timeline.Game}|{timeline.Session}|{draft.Start.ToString("0", CultureInfo.InvariantCulture)}";

            // The tallies reported after the run ended join what was counted during it.
            foreach (var (key, count) in draft.Tallies)
                if (key.StartsWith("enemy|", StringComparison.Ordinal))
                    Enemy(draft, key["enemy|".Length..], count, 0);
                else draft.PlayerKills += count;

            var outcome = draft.Outcome ?? RunOutcome.Unknown;
            var seconds = draft.End - draft.Start;
            // Not-entered runs and runs shorter than 10 s get no duration. Story then leaves the
            // time out.
            var duration = outcome == RunOutcome.NotEntered || seconds < ShortestTimed
                ? (TimeSpan?)null : TimeSpan.FromSeconds(seconds);

            // The game's own list of what was lost, or, for a death without one, everything that
            // was carried, brought in or found.
            var lost = draft.Lost.Any ? draft.Lost.List()
                : outcome == RunOutcome.Died ? Items.Union(draft.Carried, draft.Loadout, draft.Loot)
                : [];

            return new JournalRun
            {
                Id = id,
                Game = timeline.Game,
                Start = start.AddSeconds(draft.Start),
                End = start.AddSeconds(draft.End),
                Duration = duration,
                DurationApproximate = !draft.StartSeen,
                Map = draft.Map,
                Conditions = draft.Conditions,
                Mission = draft.Mission,
                Outcome = outcome,
                Enemies = draft.Enemies.Select(e => new JournalEnemy(e.Name, e.Count, e.Xp)).ToList(),
                NotedPlayerKills = draft.PlayerKills,
                LoggedPlayerKills = logged.GetValueOrDefault(id),
                Downs = draft.Downs,
                Loadout = draft.Loadout.List(),
                Loot = draft.Loot.List(),
                Carried = Items.Union(draft.Carried, draft.Loadout, draft.Loot),
                Lost = lost,
                Xp = draft.Xp,
                Objectives = draft.Objectives,
                Other = draft.Other,
            };
        }
    }

    /// <summary>A note's name, as a reader would write it.</summary>
    static string Label(string note) => note.Length == 0 ? note
        : char.ToUpperInvariant(note[0]) + note[1..].Replace('_', ' ');

    /// <summary>
    /// The run, as prose, summarised from the journal's own record of it.
    ///
    /// It is assembled rather than stored, so it can't drift out of step with the figures that sit
    /// next to it. Every sentence is a fixed pattern over a number, a name or a list we already have.
    /// </summary>
    public static string Story(JournalRun run)
    {
        var words = run.Words;
        var story = new StringBuilder();
        void Say(string sentence)
        {
            if (story.Length > 0) story.Append(' ');
            story.Append(sentence);
        }

        var place = run.Map ?? run.Mission;
        var modifiers = run.Conditions.Count > 0 ? " (" + string.Join(", ", run.Conditions) + ")" : "";

        if (!run.Entered)
        {
            Say(place is null
                ? $"Queued for a {words.Run} but didn't go in."
                : $"Picked {(run.Map is not null && run.Mission is not null ? run.Mission + " in " : "")}{place}{modifiers} but didn't go in.");
            return story.ToString();
        }

        Say(place is null
            ? $"Started a {words.Run}."
            : $"Went into {(run.Map is not null && run.Mission is not null ? run.Mission + " in " : "")}{place}{modifiers}.");

        if (run.Loadout.Count > 0) Say("Took in " + ItemList(run.Loadout, 3) + ".");

        if (run.Enemies.Count > 0)
            Say($"{words.EnemyVerb} {Sentence(run.Enemies.OrderByDescending(e => e.Count).Select(e => Counted(e.Count, e.Name)).ToList(), 4)}.");
        if (run.PlayerKills > 0)
            Say($"{words.PlayerVerb} {Counted(run.PlayerKills, words.Player, words.Players)}.");
        if (run.Downs > 0) Say(run.Downs == 1 ? "Went down once." : $"Went down {run.Downs} times.");

        foreach (var objective in run.Objectives.Distinct(StringComparer.OrdinalIgnoreCase).Take(3)) Say(objective + ".");

        if (run.Loot.Count > 0)
        {
            var count = run.Loot.Sum(i => i.Count);
            Say($"Picked up {Counted(count, "item")}: {ItemList(run.Loot, 3)}.");
        }

        var time = run.Duration is { } d
            ? (run.DurationApproximate ? "at least " : "") + Duration(d)
            : null;

        switch (run.Outcome)
        {
            case RunOutcome.Extracted:
                var carried = run.Carried.Sum(i => i.Count);
                // The item count below is appended without Say, so no space comes before " with".
                Say((time is not null ? words.Extracted + " after " + time : words.Extracted) ?? "");
                story.Append(carried > 0 ? " with " + Counted(carried, "item") + "." : ".");
                break;
            case RunOutcome.Died:
                // With a time this reads "Died 12:34 in, losing …". Without one it reads "Died,
                // losing …".
                Say(time is null ? "Died" : "Died " + time + " in");
                story.Append(run.Lost.Count > 0 ? ", losing " + ItemList(run.Lost, 4) + "." : ".");
                break;
            case RunOutcome.Failed:
                Say(time is null ? $"The {words.Run} failed." : $"The {words.Run} failed after {time}.");
                break;
            case RunOutcome.Left:
                Say(time is null ? $"Left the {words.Run} early." : $"Left the {words.Run} after {time}.");
                break;
            default:
                Say($"The recording stopped before the {words.Run} ended.");
                break;
        }

        // The thousands separator follows the current culture, e.g. "+1,250 XP."
        if (run.Xp > 0) Say("+" + run.Xp.ToString("N0", CultureInfo.CurrentCulture) + " XP.");

        foreach (var highlight in run.Highlights) Say(highlight);

        return story.ToString();
    }

    /// <summary>A length of a run as m:ss, or h:mm:ss from an hour on.</summary>
    public static string Duration(TimeSpan d) => d.TotalHours >= 1
        ? d.ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture)
        : $"{(int)d.TotalMinutes}:{d.Seconds:00}";

    /// <summary>A few things with how many of each: "Compressor ×6 and Fire Prot. mod ×8".</summary>
    public static string ItemList(IReadOnlyList<JournalItem> items, int shown)
    {
        var parts = items.Take(shown).Select(i => i.Count > 1 ? $"{i.Name} ×{i.Count}" : i.Name).ToList();
        if (items.Count > shown) parts.Add($"{items.Count - shown} more");
        // Every part is shown, so Sentence adds nothing; ItemList has already added the "N more".
        // With 5 items and shown 3 the result is "a, b, c and 2 more".
        return Sentence(parts, parts.Count);
    }

    /// <summary>A count with its noun: "an item", "3 items".</summary>
    public static string Counted(int count, string name, string? plural = null) => count == 1
        ? (plural is null && name.EndsWith('s') && !name.EndsWith("ss", StringComparison.OrdinalIgnoreCase)
            ? $"1 {name}"
            : $"{("aeiou".Contains(char.ToLowerInvariant(name[0])) ? "an" : "a")} {name}")
        : $"{count.ToString("N0", CultureInfo.CurrentCulture)} {plural ?? Plural(name)}";

    /// <summary>
    /// Names ending in an uppercase "ARC" stay the same in the plural. A consonant followed by y
    /// becomes "ies", e.g. "Battery" gives "Batteries".
    /// </summary>
    static string Plural(string name) =>
        name.EndsWith("ss", StringComparison.OrdinalIgnoreCase) || name.EndsWith("ch", StringComparison.OrdinalIgnoreCase) ||
        name.EndsWith("sh", StringComparison.OrdinalIgnoreCase) || name.EndsWith('x') ? name + "es"
        : name.EndsWith('s') || name.EndsWith("ARC", StringComparison.Ordinal) ? name
        : name.EndsWith('y') && name.Length > 1 && !"aeiou".Contains(name[^2]) ? name[..^1] + "ies"
        : name + "s";

    /// <summary>"a, b and c", with a few spelled out and the rest counted.</summary>
    static string Sentence(IReadOnlyList<string> parts, int shown)
    {
        var list = parts.Take(shown).ToList();
        if (parts.Count > shown) list.Add($"{parts.Count - shown} more");
        return list.Count switch
        {
            0 => "",
            1 => list[0],
            _ => string.Join(", ", list.Take(list.Count - 1)) + " and " + list[^1],
        };
    }

    /// <summary>The same enemy again accrues; a new one is appended.</summary>
    static void Enemy(Draft draft, string name, int count, int xp)
    {
        var i = draft.Enemies.FindIndex(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
        // List elements are value tuples, so the slot is rewritten rather than modified in place.
        if (i >= 0) draft.Enemies[i] = (draft.Enemies[i].Name,
            draft.Enemies[i].Count + count, draft.Enemies[i].Xp + xp);
        else draft.Enemies.Add((name, count, xp));
    }

    /// <summary>
    /// One run, while the timeline is still being walked. No line names the run it belongs to,
    /// so the walk keeps a draft per run and finishes each once there are no more lines.
    /// </summary>
    sealed class Draft
    {
        public double Start, End;
        /// <summary>The deploy was recorded, rather than found midway through.</summary>
        public bool StartSeen;
        public string? Map, Mission;
        public List<string> Conditions = [];
        /// <summary>How the run ended, once it has.</summary>
        public RunOutcome? Outcome;

        public readonly List<(string Name, int Count, int Xp)> Enemies = [];
        public int PlayerKills, Downs;

        /// <summary>The XP counted along the way, from lines other than the results screen.</summary>
        public int XpLines;

        /// <summary>
        /// The total the results screen printed, or the sum of its lines, or else the XP counted
        /// along the way.
        /// </summary>
        public int Xp => XpByLine.Count > 0
            ? XpByLine.Where(x => x.Key.Contains("TOTAL", StringComparison.OrdinalIgnoreCase))
                .Select(x => x.Value).DefaultIfEmpty(0).Max() is > 0 and var total ? total : XpByLine.Values.Sum()
            : XpLines;

        /// <summary>What the pockets held the instant you dropped, and what was found.</summary>
        public Items Loadout = new(), Loot = new();

        /// <summary>What you're carrying, as the last look at the pockets saw it, and what the game listed as lost.</summary>
        public Items Carried = new(), Lost = new();

        public double LastInventory = double.NegativeInfinity;

        public readonly Dictionary<string, int> XpByLine = new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, int> Tallies = new(StringComparer.OrdinalIgnoreCase);

        public readonly List<string> Objectives = [], Other = [];
    }

    sealed class Pending
    {
        public string? Map, Mission;
        public List<string> Conditions = [];
        /// <summary>When the map and operation were chosen, and when the loadout was looked at.</summary>
        public double MapAt = double.NegativeInfinity, LoadoutAt = double.NegativeInfinity;
        public Items Loadout = new();
        public double? QueuedAt;
    }

    /// <summary>One inventory: items named in the order they were first seen, each once.</summary>
    sealed class Items
    {
        readonly List<(string Name, int Count)> _items = [];

        public bool Any => _items.Count > 0;

        /// <summary>A fresh find: the same item again adds to what's there.</summary>
        public void Add(string name, int count)
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            var i = _items.FindIndex(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            // Add sums the counts: two finds of 3 make 6. See, below, keeps the larger one
            // instead: seeing 3 and then 3 leaves 3.
            if (i >= 0) _items[i] = (_items[i].Name, _items[i].Count + count);
            else _items.Add((name, count));
        }

        /// <summary>A look at the pockets whole: stacks count, they don't come one at a time.</summary>
        public void See(string name, int count)
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            var i = _items.FindIndex(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (i >= 0) _items[i] = (_items[i].Name, Math.Max(_items[i].Count, count));
            else _items.Add((name, count));
        }

        public void Clear() => _items.Clear();

        public List<JournalItem> List() =>
            _items.Select(x => new JournalItem(x.Name, x.Count)).ToList();

        /// <summary>Several inventories as one, each item once at its largest count.</summary>
        public static List<JournalItem> Union(params Items[] sets)
        {
            var merged = new Items();
            foreach (var set in sets)
                foreach (var (name, count) in set._items) merged.See(name, count);
            return merged.List();
        }
    }

    /// <summary>A clip saved up to this long after a run's last line is that run's save.</summary>
    static readonly TimeSpan ClipSavedWithin = TimeSpan.FromSeconds(30);
}
