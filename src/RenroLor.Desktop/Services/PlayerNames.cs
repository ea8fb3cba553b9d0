/*
 * Reads and writes a comma-separated list of names under one key in a line-based config file. Load
 * and Save both locate the first line that TryValue matches, so Save rewrites the same line Load
 * reads and leaves every other line alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace RenroLor.Desktop.Services;

/// <summary>
/// <c>player_names</c> in the config file: the user's own names, comma-separated.
/// </summary>
internal static class PlayerNames
{
    private const string Key = "player_names";

    public static IReadOnlyList<string> Load(string file)
    {
        if (!File.Exists(file)) return Array.Empty<string>();
        foreach (var line in File.ReadAllLines(file))
        {
            // Only the first matching line counts, and a match with an empty value gives an empty
            // list.
            if (TryValue(line, out var value)) return Split(value);
        }
        return Array.Empty<string>();
    }

    /// <summary>Replaces the <c>player_names =</c> line in place (adds one if absent), keeping the rest of
    /// the file untouched.</summary>
    public static void Save(string file, IEnumerable<string> names)
    {
        string value = string.Join(", ", names.Select(n => n.Trim()).Where(n => n.Length > 0));
        var lines = File.Exists(file) ? File.ReadAllLines(file).ToList() : new List<string>();
        int at = lines.FindIndex(l => TryValue(l, out _));
        string line = $"{Key} = {value}";
        if (at >= 0) lines[at] = line; else lines.Add(line);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // UTF8Encoding(false) writes the file without a byte-order mark.
        File.WriteAllText(file, string.Join(Environment.NewLine, lines) + Environment.NewLine, new UTF8Encoding(false));
    }

    /// <summary>
    /// Example: "Ann, bob # me, ANN" gives Ann and bob, because the duplicate check ignores case.
    /// </summary>
    public static IReadOnlyList<string> Split(string text) =>
        text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(n => n.Split('#')[0].Trim())
            .Where(n => n.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    private static bool TryValue(string line, out string value)
    {
        value = "";
        int comment = line.IndexOf('#');
        var text = comment >= 0 ? line[..comment] : line;
        int eq = text.IndexOf('=');
        // Text after '#' is cut off first, so "x # player_names = a" does not match.
        if (eq < 0 || !text[..eq].Trim().Equals(Key, StringComparison.OrdinalIgnoreCase)) return false;
        value = text[(eq + 1)..].Trim();
        return true;
    }
}
