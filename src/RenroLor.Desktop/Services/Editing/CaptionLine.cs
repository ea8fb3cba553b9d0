namespace RenroLor.Desktop.Services.Editing;

/// <summary>One subtitle cue with start/end seconds (workspace-relative), for the Captions art layer.</summary>
public sealed record CaptionLine(double From, double To, string Text);
