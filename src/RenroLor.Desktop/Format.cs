/*
 * Turns raw values into the short text and brushes the UI shows. Durations, byte sizes, relative
 * times and badge initials are formatted with the invariant culture, so they read the same
 * whatever the locale. EventKinds maps engine event type strings to labels, plurals and colours,
 * with fallbacks for unknown types. Palettes hashes a name to a fixed gradient pair. None of the
 * classes keep state.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace RenroLor.Desktop;

/// <summary>How times, lengths, sizes and names read everywhere in the app.</summary>
internal static class Format
{
    /// <summary>"0:42", "12:05", "1:02:10".</summary>
    public static string Duration(TimeSpan d)
    {
        // Negative spans are clamped, so a reversed range reads "0:00" and never shows a minus
        // sign.
        if (d < TimeSpan.Zero) d = TimeSpan.Zero;
        // From one hour up, the total hours are printed without wrapping, so 26h 3m 4s gives
        // "26:03:04"; below an hour, minutes are not padded, so 62 seconds gives "1:02".
        return d.TotalHours >= 1
            ? string.Create(CultureInfo.InvariantCulture, $"{(int)d.TotalHours}:{d.Minutes:00}:{d.Seconds:00}")
            : string.Create(CultureInfo.InvariantCulture, $"{d.Minutes}:{d.Seconds:00}");
    }

    /// <summary>"820 KB", "14.2 MB", "3.1 GB".</summary>
    public static string Bytes(long bytes) => bytes switch
    {
        < 1024 => $"{Math.Max(0, bytes)} B",
        < 1024 * 1024 => string.Create(CultureInfo.InvariantCulture, $"{bytes / 1024d:0} KB"),
        < 1024L * 1024 * 1024 => string.Create(CultureInfo.InvariantCulture, $"{bytes / (1024d * 1024):0.0} MB"),
        _ => string.Create(CultureInfo.InvariantCulture, $"{bytes / (1024d * 1024 * 1024):0.0} GB"),
    };

    /// <summary>"Just now", "5 min ago", "Today 14:02", "Yesterday 09:15", "3 Mar 21:40".</summary>
    public static string When(DateTime at)
    {
        // The comparison is against local now, so the Today and Yesterday checks only match the
        // user's calendar when at is local time.
        var now = DateTime.Now;
        var ago = now - at;
        if (ago < TimeSpan.FromMinutes(1) && ago > TimeSpan.FromMinutes(-1)) return "Just now";
        // Only past times under an hour get minutes, and they are truncated: 5m 40s ago reads "5
        // min ago".
        if (ago > TimeSpan.Zero && ago < TimeSpan.FromHours(1)) return $"{(int)ago.TotalMinutes} min ago";
        if (at.Date == now.Date) return "Today " + at.ToString("HH:mm", CultureInfo.InvariantCulture);
        if (at.Date == now.Date.AddDays(-1)) return "Yesterday " + at.ToString("HH:mm", CultureInfo.InvariantCulture);
        // Times earlier in the current year keep the clock time; dates in other years show the
        // year instead.
        return at.ToString(at.Year == now.Year ? "d MMM HH:mm" : "d MMM yyyy", CultureInfo.InvariantCulture);
    }

    /// <summary>Up to two letters for a badge: "Apex Legends" → "AL", "valorant" → "VA".</summary>
    public static string Initials(string? name)
    {
        // RemoveEmptyEntries guarantees that w[0] exists; words starting with punctuation, such as
        // "(beta)", are dropped.
        var words = (name ?? "").Split([' ', '-', '_', ':', '.'], StringSplitOptions.RemoveEmptyEntries)
            .Where(w => char.IsLetterOrDigit(w[0])).ToList();
        // One word gives its first two characters upper-cased ("x" gives "X"); two or more words
        // give the first letters of the first two; no usable word gives "?".
        return words.Count switch
        {
            0 => "?",
            1 => words[0][..Math.Min(2, words[0].Length)].ToUpperInvariant(),
            _ => string.Concat(char.ToUpperInvariant(words[0][0]), char.ToUpperInvariant(words[1][0])),
        };
    }
}

/// <summary>The names and colours of the moment types the engine detects.</summary>
internal static class EventKinds
{
    /// <summary>
    /// An unknown type gets its first letter upper-cased and underscores turned to spaces
    /// ("first_blood" gives "First blood"); an empty type gives "Moment".
    /// </summary>
    public static string Label(string type) => type switch
    {
        "kill" => "Kill",
        "assist" => "Assist",
        "death" => "Death",
        "revive" => "Revive",
        "match_start" => "Match start",
        "match_end" => "Match end",
        "highlight" => "Highlight",
        _ => type.Length > 0 ? char.ToUpperInvariant(type[0]) + type[1..].Replace('_', ' ') : "Moment",
    };

    public static string Plural(string type) => type switch
    {
        "match_start" => "Match starts",
        "match_end" => "Match ends",
        _ => Label(type) + "s",
    };

    /// <summary>"1 Kill", "3 Kills".</summary>
    public static string Count(string type, int count) =>
        $"{count} {(count == 1 ? Label(type) : Plural(type))}";

    public static IBrush Brush(string type) => new ImmutableSolidColorBrush(type switch
    {
        "kill" => Color.FromRgb(0xFF, 0xC2, 0x1A),
        "assist" => Color.FromRgb(0x5B, 0xB8, 0xFF),
        "death" => Color.FromRgb(0xFF, 0x4D, 0x4D),
        "revive" => Color.FromRgb(0x4C, 0xE0, 0x8A),
        "match_start" => Color.FromRgb(0x9A, 0xA0, 0xA8),
        "match_end" => Color.FromRgb(0xC0, 0x84, 0xFC),
        "highlight" => Color.FromRgb(0xFF, 0x8A, 0x3D),
        _ => Color.FromRgb(0xB0, 0xB4, 0xBA),
    });
}

/// <summary>The placeholder colours of games and clips without art: one pair per name, always the same.</summary>
internal static class Palettes
{
    /// <summary>
    /// IndexFor and Gradient reduce indexes modulo this length, so adding or removing a pair
    /// changes which pair existing names get.
    /// </summary>
    private static readonly (Color From, Color To)[] Pairs =
    [
        (Color.FromRgb(0x3A, 0x2A, 0x0A), Color.FromRgb(0x8A, 0x62, 0x0C)),
        (Color.FromRgb(0x0E, 0x24, 0x3A), Color.FromRgb(0x1F, 0x5C, 0x8F)),
        (Color.FromRgb(0x30, 0x10, 0x16), Color.FromRgb(0x85, 0x23, 0x35)),
        (Color.FromRgb(0x0C, 0x2E, 0x22), Color.FromRgb(0x1E, 0x7A, 0x55)),
        (Color.FromRgb(0x26, 0x14, 0x3A), Color.FromRgb(0x62, 0x37, 0x93)),
        (Color.FromRgb(0x2A, 0x2C, 0x30), Color.FromRgb(0x5E, 0x63, 0x6B)),
    ];

    /// <summary>The same index for the same name, whatever its case.</summary>
    public static int IndexFor(string? name)
    {
        // The hash runs over the lower-cased text, so "Apex" and "APEX" share a pair; unchecked
        // lets it wrap on overflow.
        var hash = 0;
        foreach (var c in (name ?? "").ToLowerInvariant()) hash = unchecked(hash * 31 + c);
        // The uint cast keeps a wrapped negative hash from giving a negative index; a null or
        // empty name hashes to 0.
        return (int)((uint)hash % Pairs.Length);
    }

    public static IBrush Gradient(int index)
    {
        // The double modulo maps any int into range: with six pairs, -1 becomes (-1 + 6) % 6 = 5.
        var (from, to) = Pairs[((index % Pairs.Length) + Pairs.Length) % Pairs.Length];
        // The gradient runs diagonally in relative units, so it scales with whatever element it
        // fills.
        return new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
            GradientStops = { new GradientStop(from, 0), new GradientStop(to, 1) },
        };
    }
}
