namespace RenroLor.Desktop.Services.Stats;

/// <summary>How close to trouble a figure is sitting. Drives the colour, nothing else.</summary>
internal enum StatLevel
{
    /// <summary>
    /// Normal is the zero value, so a default StatLevel draws without a warning colour.
    /// </summary>
    Normal,
    Warn,
    Bad
}

/// <summary>
///     One line the HUD draws, already turned into the text that will be on screen. Keeping the
///     units, the rounding and the one-decimal gigabyte here means the renderer owns layout and the
///     formatting rules are pinnable in a test.
/// </summary>
internal sealed record StatReadout(string Label, string Value, StatLevel Level);
