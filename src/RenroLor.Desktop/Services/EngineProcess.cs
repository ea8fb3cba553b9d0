/*
 * Declares sealed positional records, each its own EngineEvent subtype holding a few read-only
 * values, so an event's kind is told apart by its runtime type.
 */
namespace RenroLor.Desktop.Services;

internal sealed record LearnDone(int Added) : EngineEvent;
internal sealed record ScanWitness(string Rule, double Offset, bool Counted, string Text) : EngineEvent;

internal sealed record TrackRead(double Seconds, int Matches, string Text) : EngineEvent;

internal sealed record TrackProgress(int Percent) : EngineEvent;

internal sealed record TrackDone(int Reads) : EngineEvent;
internal sealed record SoundSaved(string Path) : EngineEvent;

/// <summary>
/// As records, two instances with equal field values compare equal, and a `with` expression copies
/// one with a field changed.
/// </summary>
internal sealed record MomentTime(string Type, long UnixMs) : EngineEvent;

internal sealed record SquadViewSaved(string Moment, string Path) : EngineEvent;

internal sealed record SquadViewSkipped(string Moment, string Reason) : EngineEvent;

internal sealed record MontageProgress(int Percent) : EngineEvent;

internal sealed record HighlightSaved(string Path, double Megabytes) : EngineEvent;
