namespace RenroLor.Desktop.Services;

/// <summary>
/// One moment in a match: its type, how many seconds after the match's start it happened,
/// and its text.
/// </summary>
internal sealed record MatchEvent(string Type, double Seconds, string Text);
