/*
 * Declares event types as immutable positional records sharing one abstract base, so any of them
 * can be passed as EngineEvent and handled by switching on its concrete type. Records compare by
 * value.
 */
using System;
using System.IO;
using System.Text.Json;

namespace RenroLor.Desktop.Services;

/// <summary>
/// The base has no members of its own. Every derived record is internal, so code outside this
/// assembly can hold an EngineEvent but cannot name its concrete types.
/// </summary>
public abstract record EngineEvent;
internal sealed record RecordingStarted(string Label, int Width, int Height, int Fps,
                                      string Codec, int Mbps, string Encoder) : EngineEvent;
internal sealed record RecordingStopped(string Label)          : EngineEvent;
internal sealed record GameAway(string Game)                   : EngineEvent;
internal sealed record GameBack(string Game)                   : EngineEvent;
internal sealed record ClipSaved(string Path, double Seconds, double Megabytes) : EngineEvent;
internal sealed record MomentDetected(string Type, string Game, string Text)   : EngineEvent;
internal sealed record ExportProgress(int Percent)             : EngineEvent;
internal sealed record Exported(string Path, double Megabytes) : EngineEvent;
internal sealed record Trimmed(string Path, double Seconds, double From) : EngineEvent;
internal sealed record FrameSaved(string Path, int Width, int Height) : EngineEvent;
