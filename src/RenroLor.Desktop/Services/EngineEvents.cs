using System;

namespace RenroLor.Desktop.Services;

/// <summary>Video length in seconds.</summary>
internal sealed record VideoLength(double Seconds) : EngineEvent;

/// <summary>Transcribed text.</summary>
internal sealed record TextRead(string Text) : EngineEvent;

/// <summary>Rule-match count.</summary>
internal sealed record RuleMatches(int Count) : EngineEvent;

/// <summary>The record hotkey was triggered.</summary>
internal sealed record RecordHotkey(string Hotkey) : EngineEvent;

/// <summary>A long recording started for <paramref name="Game"/>.</summary>
internal sealed record LongRecordingStarted(string Game) : EngineEvent;

/// <summary>A long recording stopped after <paramref name="Seconds"/> for <paramref name="Reason"/>.</summary>
internal sealed record LongRecordingStopped(double Seconds, string? Reason) : EngineEvent;

/// <summary>Long recording saved (path, duration seconds, size in MB).</summary>
internal sealed record LongRecordingSaved(string Path, double Seconds, double Megabytes) : EngineEvent;

/// <summary>A segment was found while scanning (type, time seconds, text).</summary>
internal sealed record ScanFound(string Type, double Seconds, string Text) : EngineEvent;

/// <summary>Percent of the video scanned so far.</summary>
internal sealed record ScanProgress(int Percent) : EngineEvent;

/// <summary>Scan complete, with a count.</summary>
internal sealed record ScanDone(int Count) : EngineEvent;

/// <summary>One training sample (label, zone, text).</summary>
internal sealed record LearnExample(string Label, string Zone, string Text) : EngineEvent;

/// <summary>Training progress in percent.</summary>
internal sealed record LearnProgress(int Percent) : EngineEvent;
