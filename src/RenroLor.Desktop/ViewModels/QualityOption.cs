namespace RenroLor.Desktop.ViewModels;

/// <summary>One outcome, and the name it gets.</summary>
public sealed record QualityOption(string Name, string Label)
{
    /// <summary>
    /// Whatever shows this outcome as plain text shows its label; the name stays out of sight.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>
/// Where a tag has to be, before it counts.
/// </summary>
public sealed record PositionOption(string Name, string Label)
{
    /// <summary>Names are written in lower case.</summary>
    public static IReadOnlyList<PositionOption> All { get; } =
    [
        new("anywhere", "Anywhere in the box"),
        new("start", "Start of a row (the killer, in a killfeed)"),
        new("end", "End of a row (who died, in a killfeed)"),
        new("middle", "Between two names (an assister, in a killfeed)"),
    ];

    /// <summary>
    /// Text displays get the long label, while the lower-case name is the value kept.
    /// </summary>
    public override string ToString() => Label;
}
