using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace RenroLor.Desktop.Services.Editing;

/// <summary>
/// Splits a transcribed phrase into caption lines, and turns caption lines into the engine's
/// text file and back into the editable text shown in the Captions tab.
/// </summary>
public static partial class CaptionLines
{
    /// <summary>The most words shown at once — short lines are the style of these clips.</summary>
    public const int MaxWords = 7;

    /// <summary>The longest a line stays on screen; longer lines are read too fast to follow.</summary>
    public const double MaxSeconds = 3.5;

    /// <summary>The shortest a line is shown for, however few words it has.</summary>
    public const double MinSeconds = 0.6;

    /// <summary>
    /// One transcribed phrase split into on-screen lines. The text is shared out over the phrase
    /// in proportion to length, which follows the speech much better than an even split would.
    /// </summary>
    public static IReadOnlyList<CaptionLine> FromPhrase(string text, double start, double length)
    {
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Empty text, a length of zero or less, or a time that isn't finite gives no lines. Past
        // this check, total is above zero.
        if (words.Length == 0 || length <= 0 || !double.IsFinite(start) || !double.IsFinite(length))
        {
            return [];
        }

        // The line count is the larger of what time needs (one line per 3.5 s) and what the words
        // need (one per 7 words), but never more than the word count. For example, ten words over
        // 8 s gives 3 lines by time and 2 by words. So it uses 3 lines of up to 4 words: 4, 4 and
        // 2.
        var byTime = Math.Max(1, (int)Math.Ceiling(length / MaxSeconds));
        var byWords = Math.Min(words.Length, Math.Max(byTime, (int)Math.Ceiling(words.Length / (double)MaxWords)));
        var target = (int)Math.Ceiling(words.Length / (double)byWords);

        var texts = words.Chunk(target).Select(w => string.Join(' ', w)).ToList();
        var total = texts.Sum(t => t.Length);
        var lines = new List<CaptionLine>();
        var cursor = start;
        foreach (var line in texts)
        {
            // Shares follow character counts, so together they add up to the phrase length. The
            // shown end is stretched to MinSeconds, but the cursor moves only by the true share,
            // so later lines stay in step with the speech.
            var share = length * line.Length / total;
            lines.Add(new CaptionLine(Round(cursor), Round(cursor + Math.Max(share, MinSeconds)), line));
            cursor += share;
        }

        // A stretched end can run into the next line's start, so it is cut back to that start. A
        // trimmed line can therefore end up shorter than MinSeconds. The last line may still run
        // past the phrase.
        for (var i = 0; i < lines.Count - 1; i++)
        {
            if (lines[i].To > lines[i + 1].From)
            {
                lines[i] = lines[i] with { To = lines[i + 1].From };
            }
        }

        return lines;
    }

    /// <summary>
    /// Lines in clip-relative time, moved onto the stitched edit. Whatever falls outside the
    /// part — cut away, or in a picture inserted over part of the clip — is left out.
    /// </summary>
    public static IEnumerable<CaptionLine> Shift(IEnumerable<CaptionLine> lines, double offset, double partLength) =>
        lines
            .Where(l => l.From < partLength && l.To > 0)
            .Select(l => new CaptionLine(Round(offset + Math.Max(0, l.From)), Round(offset + Math.Min(partLength, l.To)), l.Text));

    /// <summary>
    /// The engine's plain format: one line per caption, <c>from|to|text</c>, seconds. The engine
    /// reads it back without a JSON library, which is why it isn't JSON.
    /// </summary>
    public static string ToEngineFile(IEnumerable<CaptionLine> lines)
    {
        var text = new StringBuilder();
        foreach (var line in lines.OrderBy(l => l.From))
        {
            var cleaned = Clean(line.Text);
            // Lines that clean down to nothing, or that have no duration, are left out.
            if (cleaned.Length == 0 || line.To <= line.From)
            {
                continue;
            }

            // Invariant culture keeps '.' as the decimal point whatever the user's locale. Times
            // carry at most three decimals.
            text.Append(CultureInfo.InvariantCulture, $"{line.From:0.###}|{line.To:0.###}|{cleaned}\n");
        }

        return text.ToString();
    }

    /// <summary>What the Captions tab shows: one editable <c>0:04.2 - 0:06.7 text</c> line each.</summary>
    public static string ToEditable(IEnumerable<CaptionLine> lines) =>
        string.Join(Environment.NewLine, lines.OrderBy(l => l.From).Select(l => $"{Time(l.From)} - {Time(l.To)} {Clean(l.Text)}"));

    /// <summary>
    /// The editable text brought back into caption lines. Lines that don't parse are dropped
    /// rather than failing the render.
    /// </summary>
    public static IReadOnlyList<CaptionLine> FromEditable(string text)
    {
        var lines = new List<CaptionLine>();
        foreach (var raw in text.Split('\n'))
        {
            // Trim also drops the '\r' that ToEditable's Environment.NewLine leaves on Windows.
            var match = EditableLine().Match(raw.Trim());
            if (!match.Success)
            {
                continue;
            }

            var from = ParseTime(match.Groups[1].Value);
            var to = ParseTime(match.Groups[2].Value);
            var words = Clean(match.Groups[3].Value);
            if (from is not null && to is not null && to > from && words.Length > 0)
            {
                lines.Add(new CaptionLine(from.Value, to.Value, words));
            }
        }

        return lines.OrderBy(l => l.From).ToList();
    }

    public static string Time(double seconds)
    {
        // Seconds are rounded to a tenth before the minutes are taken, so 59.96 shows as 1:00.0
        // and not as 0:60.0.
        seconds = Math.Round(Math.Max(0, seconds), 1, MidpointRounding.AwayFromZero);
        var minutes = (int)(seconds / 60);
        return string.Create(CultureInfo.InvariantCulture, $"{minutes}:{seconds - minutes * 60:00.0}");
    }

    private static double? ParseTime(string text)
    {
        var parts = text.Split(':');
        // Accepts m:ss with the seconds below 60, or else bare seconds. Anything else, such as
        // 1:75, gives null.
        if (parts.Length == 2 &&
            int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var minutes) &&
            double.TryParse(parts[1], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var seconds) &&
            seconds < 60)
        {
            return Round(minutes * 60 + seconds);
        }

        return double.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var total)
            ? Round(total)
            : null;
    }

    /// <summary>
    /// Runs of whitespace, newlines included, become single spaces so each caption stays on one
    /// line of the file. The result is then cut at 200 characters.
    /// </summary>
    private static string Clean(string text)
    {
        // The engine's format has no way to escape these, so they don't go in the file.
        var cleaned = string.Join(' ', text.Replace('|', '/').Split(null as char[], StringSplitOptions.RemoveEmptyEntries));
        return cleaned.Length <= 200 ? cleaned : cleaned[..200];
    }

    private static double Round(double value) => Math.Round(value, 2);

    /// <summary>
    /// Each side is either m:ss(.f) or bare seconds, and the two are split by a hyphen or an en
    /// dash.
    /// </summary>
    [GeneratedRegex(@"^(\d+:\d{1,2}(?:\.\d+)?|\d+(?:\.\d+)?)\s*[-–]\s*(\d+:\d{1,2}(?:\.\d+)?|\d+(?:\.\d+)?)\s+(.+)$")]
    private static partial Regex EditableLine();
}
