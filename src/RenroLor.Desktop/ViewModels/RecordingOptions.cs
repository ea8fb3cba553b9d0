using RenroLor.Desktop.Services;

namespace RenroLor.Desktop.ViewModels;

/// <summary>A frame rate in the Settings list; 0 matches the monitor.</summary>
public sealed record FpsOption(int Value, string Label)
{
    /// <summary>
    /// The list shows this label, because ToString is what a list control falls back on to display
    /// an item.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>A recording height in the Settings list; 0 is the highest the plan allows.</summary>
public sealed record ResolutionOption(int Value)
{
    public string Label => Resolutions.Name(Value);

    public override string ToString() => Label;
}
