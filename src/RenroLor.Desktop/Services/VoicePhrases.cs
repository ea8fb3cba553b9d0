using System.Globalization;

namespace RenroLor.Desktop.Services;

/// <summary>
/// The phrases that save a clip by voice, as typed on the Settings page: "clip that, save the last
/// minute 60". A number at the end of a phrase is how many seconds that phrase saves.
/// </summary>
internal static class VoicePhrases
{
    internal sealed record Phrase(string Words, int Seconds);

    public static IReadOnlyList<Phrase> Parse(string text)
    {
        var phrases = new List<Phrase>();
        foreach (var entry in text.Replace('#', ' ').Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var words = entry.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
            var seconds = 0;
            if (words.Count > 1 && int.TryParse(words[^1], NumberStyles.None, CultureInfo.InvariantCulture, out var n))
            {
                seconds = n;
                words.RemoveAt(words.Count - 1);
            }
            var phrase = string.Join(' ', words).ToLowerInvariant();
            if (phrase.Any(char.IsLetter) && phrases.All(p => p.Words != phrase))
                phrases.Add(new Phrase(phrase, seconds));
        }
        return phrases;
    }

    /// <summary>Why the text can't be used, or null.</summary>
    public static string? Problem(string text)
    {
        var phrases = Parse(text);
        if (phrases.Count == 0) return "Type at least one phrase, like \"clip that\".";
        return phrases.FirstOrDefault(p => p.Seconds is > 0 and < 5) is { } tooShort
            ? $"\"{tooShort.Words}\" saves {tooShort.Seconds} seconds; a clip is at least 5."
            : null;
    }

    /// <summary>A hint about phrases that work but could work better, or null.</summary>
    public static string? Advice(string text) =>
        Parse(text).FirstOrDefault(p => !p.Words.Contains(' ')) is { } single
            ? $"\"{single.Words}\" is one word, which gets heard by mistake. Two or three words work best."
            : null;
}
