using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RenroLor.Desktop.Services;

// ═══════════════════════════════════════════════════════════════════════════════
// A rule — one `[<game>.<event>]` section, held as the fields the editor has a
// control for, plus every other key the section carried, untouched.
// ═══════════════════════════════════════════════════════════════════════════════
internal sealed class StudioRule
{
    public string Game { get; set; } = "";
    public string Event { get; set; } = "kill";
    public string Suffix { get; set; } = "";

    public double Left { get; set; } = 0.35;
    public double Top { get; set; } = 0.4;
    public double Width { get; set; } = 0.3;
    public double Height { get; set; } = 0.15;

    public string Words { get; set; } = "";
    public string Exclude { get; set; } = "";
    public int CooldownMs { get; set; } = 1000;
    public int Threshold { get; set; }

    /// <summary>Every other key of the section, in order: <c>position</c>, <c>image</c>,
    /// <c>skip_tag</c>, <c>confirm_only</c>, <c>classify</c>, <c>sound</c>, …</summary>
    public List<KeyValuePair<string, string>> Other { get; } = new();

    public string Position =>
        Setting("position") ?? "anywhere";

    public string? Image => Setting("image");

    public bool SkipTag => Flag("skip_tag");
    public bool ConfirmOnly => Flag("confirm_only");
    public bool Classify => Flag("classify");
    public bool IsSound => Setting("sound") != null;
    /// <summary>
    /// The bar between the two strings keeps a token from being formed across them. "{player}" in
    /// either Words or Exclude counts.
    /// </summary>
    public bool NeedsPlayer => $"{Words}|{Exclude}".Contains("{player}", StringComparison.OrdinalIgnoreCase);

    /// <summary>The integer at <paramref name="key"/>, or <c>null</c> when there is none or it
    /// does not parse.</summary>
    public int? IntSetting(string key) =>
        int.TryParse(Setting(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : null;

    /// <summary>
    /// Case and surrounding spaces are ignored. A missing key or any other value gives false.
    /// </summary>
    private bool Flag(string key) =>
        Setting(key)?.Trim().ToLowerInvariant() is "true" or "yes" or "1";

    public StudioRule Clone()
    {
        var copy = new StudioRule
        {
            Game = Game, Event = Event, Suffix = Suffix,
            Left = Left, Top = Top, Width = Width, Height = Height,
            Words = Words, Exclude = Exclude, CooldownMs = CooldownMs, Threshold = Threshold,
        };
        // The copy gets its own list, so editing its settings leaves this rule's settings
        // unchanged.
        copy.Other.AddRange(Other);
        return copy;
    }

    /// <summary>The value of the last occurrence of <paramref name="key"/>, or <c>null</c>.</summary>
    public string? Setting(string key) => Other.LastOrDefault(kv => kv.Key == key).Value;

    /// <summary>
    /// Sets <paramref name="key"/>: replaces every occurrence (keeping the position of the
    /// first), or appends; a <c>null</c> value removes the key.
    /// </summary>
    public void SetSetting(string key, string? value)
    {
        // The index is taken before removal. Nothing before the first match is removed, so it
        // stays valid: [a, k, b, k] set k=v gives [a, k=v, b].
        var first = Other.FindIndex(kv => kv.Key == key);
        Other.RemoveAll(kv => kv.Key == key);
        if (value == null) return;
        Other.Insert(first < 0 ? Other.Count : Math.Min(first, Other.Count), new KeyValuePair<string, string>(key, value));
    }

    /// <summary>`<c>game.event</c>` or `<c>game.event.suffix</c>`.</summary>
    public string Section => Suffix.Length > 0 ? $"{Game}.{Event}.{Suffix}" : $"{Game}.{Event}";

    /// <summary>`0.35, 0.4, 0.3, 0.15`.</summary>
    public string RegionText => string.Join(", ", new[] { Left, Top, Width, Height }.Select(Number));

    /// <summary>Culture-invariant, trailing zeros dropped: `0.35`, not `0.350000`.</summary>
    internal static string Number(double value) =>
        Math.Round(value, 3).ToString("0.###", CultureInfo.InvariantCulture);
}
