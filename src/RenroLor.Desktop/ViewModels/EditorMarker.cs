using Avalonia.Media;

namespace RenroLor.Desktop.ViewModels;

/// <summary>One thing that could be cut, drawn on the timeline (ADR-041). It wears its kind's
/// colour and answers to the name dev.ckpt's details gives that colour (docs/GRAMMAR.md).</summary>
public sealed record EditorMarker(string Type, double Seconds)
{
    /// <summary>
    /// Colour and label both come from Type, so a marker's kind decides how it looks and reads.
    /// </summary>
    public IBrush Brush => EventKinds.Brush(Type);

    public string Label => EventKinds.Label(Type);
}
