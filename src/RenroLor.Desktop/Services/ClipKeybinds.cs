using System.Globalization;
using System.Text;

namespace RenroLor.Desktop.Services;

/// <summary>One more key that saves a clip, and how many seconds it saves.</summary>
internal sealed record ClipKeybind(string Hotkey, int Seconds);

/// <summary>
/// The clip keys in renrolor.cfg: <c>more_clip_hotkeys = Alt+F8 15, Shift+F8 60</c> for every game,
/// and <c>clip_hotkeys_&lt;game id&gt; = …</c> for a game that has its own.
/// </summary>
internal static class ClipKeybinds
{
    private const string GamePrefix = "clip_hotkeys_";

    public static string Format(IEnumerable<ClipKeybind> keys) =>
        string.Join(", ", keys.Select(k => $"{k.Hotkey.Trim()} {k.Seconds.ToString(CultureInfo.InvariantCulture)}"));

    /// <summary>The keys of a <see cref="Format"/> text; an entry without a usable key or length is skipped.</summary>
    public static List<ClipKeybind> Parse(string text)
    {
        var keys = new List<ClipKeybind>();
        foreach (var entry in text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var space = entry.LastIndexOf(' ');
            if (space > 0 && IsKey(entry[..space])
                && int.TryParse(entry[(space + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds) && seconds > 0)
            {
                keys.Add(new ClipKeybind(entry[..space].Trim(), seconds));
            }
        }
        return keys;
    }

    /// <summary>Why a hotkey can't be used, or null when it can.</summary>
    public static string? Problem(string? hotkey) =>
        string.IsNullOrWhiteSpace(hotkey) ? "Type a key, like Alt+F8."
        : !HotkeyText.TryParse(hotkey, out _, out _) ? "Not a key RenroLor can use. Try one like Alt+F8 or F10."
        : null;

    public static bool IsKey(string? hotkey) => Problem(hotkey) == null;

    /// <summary>One spelling for the same key: modifiers in a fixed order, upper case.</summary>
    public static string Normalize(string hotkey)
    {
        var parts = hotkey.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(p => p.ToUpperInvariant() switch { "CONTROL" => "CTRL", "WINDOWS" => "WIN", var x => x })
            .ToList();
        string[] order = ["CTRL", "ALT", "SHIFT", "WIN"];
        return string.Join("+", order.Where(parts.Contains).Concat(parts.Where(p => !order.Contains(p))));
    }

    /// <summary>A game's own keys, or null when the game uses the keys from Settings.</summary>
    public static List<ClipKeybind>? LoadForGame(string file, string gameId)
    {
        if (!File.Exists(file)) return null;
        foreach (var line in File.ReadAllLines(file))
            if (TryValue(line, GamePrefix + gameId.ToLowerInvariant(), out var value))
                return Parse(value);
        return null;
    }

    /// <summary>Stores a game's own keys; null removes them, so the game goes back to the Settings keys.</summary>
    public static void SaveForGame(string file, string gameId, List<ClipKeybind>? keys)
    {
        var key = GamePrefix + gameId.ToLowerInvariant();
        var lines = File.Exists(file) ? File.ReadAllLines(file).ToList() : [];
        var at = lines.FindIndex(l => TryValue(l, key, out _));
        if (keys == null)
        {
            if (at >= 0) lines.RemoveAt(at);
        }
        else if (at >= 0) lines[at] = $"{key} = {Format(keys)}";
        else lines.Add($"{key} = {Format(keys)}");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, string.Join(Environment.NewLine, lines) + Environment.NewLine, new UTF8Encoding(false));
    }

    /// <summary>The value of a `key = value` line, comment stripped.</summary>
    private static bool TryValue(string line, string key, out string value)
    {
        var body = line.Split('#')[0];
        var eq = body.IndexOf('=');
        value = eq > 0 ? body[(eq + 1)..].Trim() : "";
        return eq > 0 && body[..eq].Trim().Equals(key, StringComparison.OrdinalIgnoreCase);
    }
}
