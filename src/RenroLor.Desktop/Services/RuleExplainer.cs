using System.Globalization;

namespace RenroLor.Desktop.Services;

/// <summary>
/// Says in plain words what a detection rule does and what part it plays among the game's rules:
/// whether it counts on its own, decides for a group that counts once, backs that group up, only
/// confirms what another rule found, or is off.
/// </summary>
internal static class RuleExplainer
{
    /// <summary>What people call the rule: its type, or the words of its section's suffix.</summary>
    public static string Name(StudioRule rule) => rule.Suffix.Length == 0 || int.TryParse(rule.Suffix, out _)
        ? EventKinds.Label(rule.Event) + (rule.Suffix.Length > 0 ? " " + rule.Suffix : "")
        : char.ToUpperInvariant(rule.Suffix[0]) + rule.Suffix[1..].Replace('_', ' ');

    /// <summary>The ms within which this rule's finds count as one with its group's; 0 when they don't.</summary>
    public static int Merge(StudioRule rule) => Math.Max(0, rule.IntSetting("merge_ms") ?? 0);

    /// <summary>Among rules that count once together, the highest priority decides; 0 turns a rule off.</summary>
    public static int Priority(StudioRule rule) => rule.IntSetting("priority") ?? 1;

    /// <summary>"4 s", "1.5 s".</summary>
    public static string Seconds(int ms) => (ms / 1000.0).ToString("0.#", CultureInfo.InvariantCulture) + " s";

    /// <summary>How often the engine checks a rule that sets no rate of its own: match starts and ends less often.</summary>
    public static int DefaultSampleMs(string eventName, int sampleMs) =>
        eventName is "match_start" or "match_end" ? sampleMs * 4 : sampleMs;

    public static RuleRole Role(StudioRule rule, IReadOnlyList<StudioRule> all, bool hasPlayerNames)
    {
        if (Priority(rule) == 0 || rule.NeedsPlayer && !hasPlayerNames) return RuleRole.Off;
        if (rule.ConfirmOnly) return RuleRole.Agrees;
        if (Merge(rule) == 0) return RuleRole.Counts;
        var leader = all.Where(r => r.Event == rule.Event && Merge(r) > 0 && !r.ConfirmOnly
                                    && Priority(r) > 0 && !(r.NeedsPlayer && !hasPlayerNames))
            .OrderByDescending(Priority)
            .First();
        return ReferenceEquals(leader, rule) ? RuleRole.Decides : RuleRole.BacksUp;
    }

    public static string RoleText(RuleRole role) => role switch
    {
        RuleRole.Counts => "Counts on its own",
        RuleRole.Decides => "Decides",
        RuleRole.Agrees => "Only confirms",
        RuleRole.BacksUp => "Backs up",
        _ => "Off",
    };

    /// <summary>The rule, sentence by sentence.</summary>
    public static IReadOnlyList<string> Explain(StudioRule rule, IReadOnlyList<StudioRule> all, bool hasPlayerNames, int sampleMs)
    {
        var label = EventKinds.Label(rule.Event).ToLowerInvariant();
        var lines = new List<string>();
        if (rule.IsSound)
            lines.Add($"Listens for its sound and finds a {label} when it plays.");
        else if (rule.Image != null)
            lines.Add($"Looks for its picture in the box and finds a {label} when it shows.");
        else if (rule.Words.Length > 0)
            lines.Add($"Reads the box and finds a {label} when it says {string.Join(" or ", rule.Words.Split('|', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Select(w => $"\"{w}\""))}.");
        else
            lines.Add($"Reads the box, but has no words to look for yet.");
        if (rule.Exclude.Length > 0)
            lines.Add($"Not when it also says \"{rule.Exclude}\".");
        if (rule.NeedsPlayer)
            lines.Add(hasPlayerNames ? "{player} is your in-game name." : "It needs your in-game name, which isn't set, so it's off.");

        var merge = Merge(rule);
        switch (Role(rule, all, hasPlayerNames))
        {
            case RuleRole.Off when Priority(rule) == 0:
                lines.Add("Its priority is 0, so it's off.");
                break;
            case RuleRole.Agrees:
                lines.Add($"It only confirms a {label} another rule found; alone it counts nothing.");
                break;
            case RuleRole.Decides:
                lines.Add($"Finds within {Seconds(merge)} of the other {label} rules count once, and this rule's reading is kept.");
                break;
            case RuleRole.BacksUp:
                lines.Add($"Finds within {Seconds(merge)} of the other {label} rules count once; it counts when a higher-priority rule missed it.");
                break;
            case RuleRole.Counts:
                lines.Add($"Each find counts, at most once every {Seconds(rule.CooldownMs)}.");
                break;
        }
        var sample = rule.IntSetting("sample_ms") ?? DefaultSampleMs(rule.Event, sampleMs);
        lines.Add($"Checked every {sample} ms.");
        return lines;
    }
}
