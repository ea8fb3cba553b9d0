using System.Text;

namespace RenroLor.Desktop.Services;

/// <summary>The in-game overlay's size, per game.</summary>
/// <remarks>
/// Stored in renrolor.cfg under its own key — only this key is written and the rest of
/// the file is left as it is.
/// </remarks>
internal static class HudScales
{
    private const string Key = "hud_scale";
    public const int Min = 50;
    public const int Max = 200;

    public static IReadOnlyDictionary<string, int> Load(string file)
    {
        if (!File.Exists(file))
        {
            return new Dictionary<string, int>();
        }
        // Only the first active hud_scale line counts; Save rewrites that same line.
        foreach (var line in File.ReadAllLines(file))
        {
            if (TryValue(line, out var value))
            {
                return Parse(value);
            }
        }
        return new Dictionary<string, int>();
    }

    /// <summary>The percent for one game, 100 when it has no entry of its own.</summary>
    public static int For(string file, string gameId) => Load(file).TryGetValue(gameId, out var p) ? p : 100;

    /// <summary>Record one game's percent, keeping the rest of the file untouched.</summary>
    public static void Save(string file, string gameId, int percent)
    {
        // Copy into a mutable dictionary, since Load hands back a read-only view.
        var scales = Load(file).ToDictionary(kv => kv.Key, kv => kv.Value);
        if (percent == 100)
        {
            scales.Remove(gameId); // the missing entry already means 100 — keep the file clean
        }
        else
        {
            scales[gameId] = Math.Clamp(percent, Min, Max);
        }
        var value = Format(scales);
        // Rewrite the active `hud_scale = ...` line in place; create the file if it is new.
        var lines = File.Exists(file) ? File.ReadAllLines(file).ToList() : new List<string>();
        var at = lines.FindIndex(l => TryValue(l, out _));
        if (at >= 0)
        {
            // The whole line is replaced, so a trailing # comment on it is dropped.
            lines[at] = $"{Key} = {value}";
        }
        else
        {
            lines.Add($"{Key} = {value}");
        }
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // Written without a byte-order mark, and always ending in a newline.
        File.WriteAllText(file, string.Join(Environment.NewLine, lines) + Environment.NewLine, new UTF8Encoding(false));
    }

    internal static Dictionary<string, int> Parse(string value)
    {
        var scales = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var pair in value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Splitting at the last separator lets ids contain spaces: "hunt: showdown 1896 120"
            // gives id "hunt: showdown 1896" and 120.
            var space = pair.LastIndexOfAny([' ', '\t', ':']);
            // Skips pairs with no separator or one only at the very start.
            if (space <= 0)
            {
                continue;
            }
            var id = pair[..space].Trim().ToLowerInvariant();
            var v = pair[(space + 1)..].Trim().TrimEnd('%');
            if (id.Length > 0 && int.TryParse(v, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var pct))
            {
                // Values read from the file are held to 25–400; ids are lowercased.
                scales[id] = Math.Clamp(pct, 25, 400);
            }
        }
        return scales;
    }

    internal static string Format(IReadOnlyDictionary<string, int> scales) =>
        string.Join(", ", scales.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => $"{kv.Key} {kv.Value}"));

    /// <summary>The value of a `key = value` line, comment stripped.</summary>
    private static bool TryValue(string line, out string value)
    {
        value = "";
        var hash = line.IndexOf('#');
        // Everything after '#' is ignored, even inside the value.
        var body = hash >= 0 ? line[..hash] : line;
        var eq = body.IndexOf('=');
        // The key matches in any case, so "HUD_SCALE=..." counts too.
        if (eq < 0 || !body[..eq].Trim().Equals(Key, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        value = body[(eq + 1)..].Trim();
        return true;
    }
}
