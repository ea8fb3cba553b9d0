using System.Globalization;
using System.Text;

namespace RenroLor.Desktop.Services;

/// <summary>
/// The detection file the engine reads: <c>[settings]</c> (<c>sample_ms</c>), a <c>[game]</c> section
/// naming a game the user added (<c>name</c>, <c>exe</c>), and one <c>[game.event]</c> or
/// <c>[game.event.suffix]</c> section per rule. The shipped file sits beside the app; the user's,
/// which holds only what the user changed, in the data folder and wins game by game.
/// </summary>
internal sealed class DetectionIni
{
    /// <summary>
    /// Comments holds the comment lines that came before the header, and they are written back
    /// above it.
    /// </summary>
    private sealed record Section(string Name, List<KeyValuePair<string, string>> Keys, List<string> Comments);

    private readonly List<Section> _sections = [];
    private readonly string? _file;

    private DetectionIni(string? file) => _file = file;

    public static string ShippedFile => Path.Combine(AppContext.BaseDirectory, "detection.ini");
    public static string UserFile => Path.Combine(AppPaths.DataDir, "detection.ini");

    public static DetectionIni LoadShipped() => Load(ShippedFile, null);
    public static DetectionIni LoadUser() => Load(UserFile, UserFile);

    /// <summary>An empty set of changes, saved to the user's file.</summary>
    public static DetectionIni NewChanges() => new(UserFile);

    public static DetectionIni Parse(string text) => Parse(text, null);

    private static DetectionIni Load(string path, string? saveTo) =>
        File.Exists(path) ? Parse(File.ReadAllText(path), saveTo) : new DetectionIni(saveTo);

    private static DetectionIni Parse(string text, string? saveTo)
    {
        var ini = new DetectionIni(saveTo);
        var comments = new List<string>();
        Section? current = null;
        // CRLF is normalised first. Keys before the first section, and comments after the last
        // header that aren't followed by another, are dropped.
        foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith('#') || line.StartsWith(';'))
                comments.Add(line);
            else if (line.StartsWith('[') && line.EndsWith(']'))
            {
                // Section names and keys are lowercased; values keep their case. The collected
                // comments move into this section.
                current = new Section(line[1..^1].Trim().ToLowerInvariant(), [], comments);
                comments = [];
                ini._sections.Add(current);
            }
            else if (current != null && line.IndexOf('=') is > 0 and var eq)
                current.Keys.Add(new(line[..eq].Trim().ToLowerInvariant(), line[(eq + 1)..].Trim()));
        }
        return ini;
    }

    /// <summary>How often the engine reads the screen, in ms; null when this file doesn't say.</summary>
    public int? SampleMs =>
        int.TryParse(Value("settings", "sample_ms"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var ms) ? ms : null;

    /// <summary>The games this file names, with their executables.</summary>
    public IReadOnlyList<StudioGame> Games => _sections
        .Where(s => IsGameSection(s.Name))
        .Select(s => new StudioGame(s.Name, Value(s, "name") ?? s.Name,
            (Value(s, "exe") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)))
        .ToList();

    /// <summary>Every game that has a section in this file.</summary>
    public IReadOnlySet<string> EditedGames =>
        _sections.Select(s => GameOf(s.Name)).Where(g => g.Length > 0 && g != "settings").ToHashSet();

    public IReadOnlyList<StudioRule> RulesFor(string gameId) => _sections
        .Where(s => GameOf(s.Name) == gameId && !IsGameSection(s.Name))
        .Select(ToRule)
        .ToList();

    public string RulesText(string gameId) => RulesText(RulesFor(gameId));

    /// <summary>The rules as the file would hold them: two equal texts are the same rules.</summary>
    public static string RulesText(IEnumerable<StudioRule> rules) =>
        string.Concat(rules.OrderBy(r => r.Section, StringComparer.Ordinal).Select(r => Text(FromRule(r))));

    public void RemoveGame(string gameId) => _sections.RemoveAll(s => GameOf(s.Name) == gameId);

    /// <summary>Replaces a game's sections with these rules; a game the user added keeps its name and executables.</summary>
    public void SetGame(string gameId, StudioGame? custom, IEnumerable<StudioRule> rules)
    {
        // This also removes the [game] section itself, so a null custom leaves the game with rules
        // only.
        RemoveGame(gameId);
        if (custom != null)
            _sections.Add(new Section(gameId, [new("name", custom.Name), new("exe", string.Join(", ", custom.Executables))], []));
        _sections.AddRange(rules.Select(FromRule));
    }

    /// <summary>A game's sections as text: all of them, or for a game only the user has, just its own [game] section.</summary>
    public string GameSectionsText(string gameId, bool forUserGame) => string.Concat(_sections
        .Where(s => forUserGame ? s.Name == gameId : GameOf(s.Name) == gameId)
        .Select(Text));

    /// <summary>Puts a pack's sections for a game in place of the ones there, under a comment saying where they came from.</summary>
    public void ReplaceGameText(string gameId, string name, string rules, string credit)
    {
        RemoveGame(gameId);
        var added = Parse(rules)._sections.Where(s => GameOf(s.Name) == gameId).ToList();
        // A pack without its own [game] section gets one carrying just the name. The credit goes
        // above whichever section comes first.
        if (!added.Any(s => s.Name == gameId))
            added.Insert(0, new Section(gameId, [new("name", name)], []));
        added[0].Comments.Add("# " + credit);
        _sections.AddRange(added);
    }

    /// <summary>Writes the user's changes, keeping the last version as detection.ini.bak.</summary>
    public void SaveToUserFile()
    {
        var file = _file ?? UserFile;
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // The .bak holds only the previous save and is overwritten each time.
        if (File.Exists(file)) File.Copy(file, file + ".bak", overwrite: true);
        File.WriteAllText(file, ToString(), new UTF8Encoding(false));
    }

    /// <summary>
    /// Each section's text ends in '\n', so joining on '\n' leaves one blank line between sections.
    /// </summary>
    public override string ToString() => string.Join("\n", _sections.Select(Text));

    private static string Text(Section s)
    {
        var sb = new StringBuilder();
        foreach (var c in s.Comments) sb.Append(c).Append('\n');
        sb.Append('[').Append(s.Name).Append("]\n");
        foreach (var (key, value) in s.Keys) sb.Append(key).Append(" = ").Append(value).Append('\n');
        return sb.ToString();
    }

    /// <summary>
    /// "apex.kill.2" gives "apex".
    /// </summary>
    private static string GameOf(string section) => section.Split('.')[0];
    private static bool IsGameSection(string section) => !section.Contains('.') && section != "settings";

    private string? Value(string section, string key) =>
        _sections.FirstOrDefault(s => s.Name == section) is { } s ? Value(s, key) : null;

    /// <summary>
    /// When a key repeats, the last one wins. A missing key gives the default pair, whose Value is
    /// null.
    /// </summary>
    private static string? Value(Section s, string key) => s.Keys.LastOrDefault(kv => kv.Key == key).Value;

    private static StudioRule ToRule(Section s)
    {
        // The split stops at 3 parts, so "g.kill.a.b" gives game g, event kill and suffix "a.b".
        var parts = s.Name.Split('.', 3);
        var rule = new StudioRule { Game = parts[0], Event = parts[1], Suffix = parts.Length > 2 ? parts[2] : "" };
        foreach (var (key, value) in s.Keys)
        {
            switch (key)
            {
                case "region":
                    // Values that fail to parse become 0. Anything other than exactly four values
                    // leaves the rule's region as it was.
                    var n = value.Split(',').Select(v => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0).ToArray();
                    if (n.Length == 4) (rule.Left, rule.Top, rule.Width, rule.Height) = (n[0], n[1], n[2], n[3]);
                    break;
                case "words": rule.Words = value; break;
                case "exclude": rule.Exclude = value; break;
                // An unreadable cooldown keeps the rule's current value, while an unreadable
                // threshold becomes 0.
                case "cooldown_ms": rule.CooldownMs = int.TryParse(value, out var c) ? c : rule.CooldownMs; break;
                case "threshold": rule.Threshold = int.TryParse(value, out var t) ? t : 0; break;
                // Unknown keys are kept in order and written back after the known ones.
                default: rule.Other.Add(new(key, value)); break;
            }
        }
        return rule;
    }

    private static Section FromRule(StudioRule r)
    {
        // region is always written. cooldown_ms is left out at 1000 and threshold at 0.
        var keys = new List<KeyValuePair<string, string>> { new("region", r.RegionText) };
        if (r.Words.Length > 0) keys.Add(new("words", r.Words));
        if (r.Exclude.Length > 0) keys.Add(new("exclude", r.Exclude));
        if (r.CooldownMs != 1000) keys.Add(new("cooldown_ms", r.CooldownMs.ToString(CultureInfo.InvariantCulture)));
        if (r.Threshold != 0) keys.Add(new("threshold", r.Threshold.ToString(CultureInfo.InvariantCulture)));
        keys.AddRange(r.Other);
        return new Section(r.Section, keys, []);
    }
}
