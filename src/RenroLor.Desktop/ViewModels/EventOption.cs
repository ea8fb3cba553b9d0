namespace RenroLor.Desktop.ViewModels;

/// <summary>An entry of a track: its name, its label, and the colour it is laid out in.</summary>
public sealed record EventOption(string Name, string Label, Avalonia.Media.IBrush Brush)
{
    /// <summary>
    /// Whatever shows this entry as plain text shows its label, not its name.
    /// </summary>
    public override string ToString() => Label;
}
