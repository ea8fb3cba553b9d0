/*
 * Turns raw Engine console text into typed events in two stages. ParseLine splits a line into
 * timestamp, level and message. ParseEvent then tries the message against a fixed series of
 * anchored patterns and returns the event of the first one that matches, with numbers converted by
 * Int and Double under the invariant culture. Callers run ParseLine first and pass its result on,
 * and a null from either stage means the line carries no event, not that it is an error. Patterns
 * are tried top to bottom, so a broad one placed late only sees lines that every narrower one
 * before it rejected.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace RenroLor.Desktop.Services;

/// <summary>A scoreboard read by the Engine, its stats given as `key value` pairs.
/// Pairs that do not fit are skipped, because the Engine owns the grammar.</summary>
internal sealed record ScoreboardRead(
    string Game,
    IReadOnlyDictionary<string, int> Stats) : EngineEvent;

/// <summary>The Engine's game journal rendered as one `Journal note in Game: value` line, an event as it happens
/// (died, extracted, the run failed, the player left).</summary>
internal sealed record JournalNoted(string Note, string Game, string Value) : EngineEvent
{
    /// <summary>The human name for one journal event.</summary>
    public static string Describe(string note) =>
        note switch
        {
            "extracted" => "Extracted",
            "died" => "Died",
            "failed" => "Run failed",
            "left" => "Left the run",
            _ => note.Length > 0
                ? char.ToUpperInvariant(note[0]) + note[1..].Replace('_', ' ')
                : "Journal",
        };
}

/// <summary>One line of the engine's console: when, how serious, and what it said.</summary>
internal sealed record LogLine(DateTime At, LogLevel Level, string Message);

/// <summary>
/// Events with no summary of their own, each built by one pattern in ParseEvent; SaveHotkey, for
/// example, comes from `Press &lt;key&gt; to save the last &lt;n&gt; seconds`, with n becoming
/// ClipSeconds.
/// </summary>
internal sealed record EngineStarted(string Version) : EngineEvent;
/// <summary>
/// Names is the text after `Waiting for a supported game:` split on comma-space with empty pieces
/// dropped, so `A, B` gives two names and `A, , B` gives the same two.
/// </summary>
internal sealed record SupportedGames(IReadOnlyList<string> Names) : EngineEvent;
internal sealed record ClipsFolder(string Path) : EngineEvent;
internal sealed record SaveHotkey(string Hotkey, int ClipSeconds) : EngineEvent;
/// <summary>
/// GameDetected and GameClosed share the last pattern ParseEvent tries, and the line's final word
/// picks which of the two records is made.
/// </summary>
internal sealed record GameDetected(string Game) : EngineEvent;
internal sealed record GameClosed(string Game) : EngineEvent;

/// <summary>
/// Turns one engine console line into an event.
///
/// The lines are the engine's own wire format, so this is the whole contract between the two: an unrecognised
/// line is not an error, it is simply not news yet, and no event comes of it.
/// </summary>
internal static partial class EngineLogParser
{
    /// <summary>
    /// The timestamp part only checks digit counts. The `\s+` after the level lets levels padded to
    /// a common width still match, and the rest of the line, possibly empty, becomes the message.
    /// </summary>
    [GeneratedRegex(@"^(\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3}) (INFO|WARN|ERROR)\s+(.*)$")]
    private static partial Regex LineRegex();

    [GeneratedRegex(@"^RenroLor (\S+) starting$")]
    private static partial Regex StartingRegex();

    [GeneratedRegex(@"^Waiting for a supported game: (.+)$")]
    private static partial Regex WaitingRegex();

    [GeneratedRegex(@"^Clips go to: (.+)$")]
    private static partial Regex ClipsGoToRegex();

    [GeneratedRegex(@"^Press (.+) to save the last (\d+) seconds$")]
    private static partial Regex PressRegex();

    /// <summary>
    /// Seven groups in order, with the game first and the text after `on` last; `Recording Foo:
    /// 1920x1080 at 60 fps, h264 40 Mbps on gpu0` yields Foo, 1920, 1080, 60, h264, 40 and gpu0.
    /// </summary>
    [GeneratedRegex(@"^Recording (.+): (\d+)x(\d+) at (\d+) fps, (\S+) (\d+) Mbps on (.+)$")]
    private static partial Regex RecordingRegex();

    [GeneratedRegex(@"^Stopped recording (.+)$")]
    private static partial Regex StoppedRegex();

    [GeneratedRegex(@"^Saved ([\d.]+)s clip \(([\d.]+) MB\) to (.+)$")]
    private static partial Regex SavedRegex();

    /// <summary>
    /// The lazy game group stops at the first `: `, so in `Detected kill in Foo: a: b` the game is
    /// Foo and the detail is `a: b`; the journal and scoreboard patterns split the same way.
    /// </summary>
    [GeneratedRegex(@"^Detected (\S+) in (.+?): (.*)$")]
    private static partial Regex MomentRegex();

    [GeneratedRegex(@"^Export progress (\d+)%$")]
    private static partial Regex ExportProgressRegex();

    [GeneratedRegex(@"^Exported ([\d.]+) MB to (.+)$")]
    private static partial Regex ExportedRegex();

    [GeneratedRegex(@"^Trimmed ([\d.]+)s from ([\d.]+)s to (.+)$")]
    private static partial Regex TrimmedRegex();

    [GeneratedRegex(@"^Frame (\d+)x(\d+) saved to (.+)$")]
    private static partial Regex FrameRegex();

    [GeneratedRegex(@"^Video length: ([\d.]+)$")]
    private static partial Regex VideoLengthRegex();

    [GeneratedRegex(@"^Read: ?(.*)$")]
    private static partial Regex ReadRegex();

    [GeneratedRegex(@"^Matches: (\d+)$")]
    private static partial Regex MatchesRegex();

    [GeneratedRegex(@"^Press (.+) to start or stop a long recording$")]
    private static partial Regex RecordHotkeyRegex();

    [GeneratedRegex(@"^Long recording started in (.+); press .+ again to stop it$")]
    private static partial Regex LongStartedRegex();

    /// <summary>
    /// The `because` clause is optional; when it is absent its group does not succeed and
    /// ParseEvent passes null as the reason.
    /// </summary>
    [GeneratedRegex(@"^Long recording stopped after (\d+)s(?: because (.+))?$")]
    private static partial Regex LongStoppedRegex();

    [GeneratedRegex(@"^Saved ([\d.]+)s long recording \(([\d.]+) MB\) to (.+)$")]
    private static partial Regex LongSavedRegex();

    [GeneratedRegex(@"^Journal ([a-z0-9_\-]+) in (.+?): (.*)$")]
    private static partial Regex JournalRegex();

    [GeneratedRegex(@"^Scoreboard in (.+?): (.+)$")]
    private static partial Regex ScoreboardRegex();

    /// <summary>
    /// Stat keys are lowercase letters, digits and underscores, and values may be negative, as in
    /// `deaths -1`.
    /// </summary>
    [GeneratedRegex(@"^([a-z0-9_]+) (-?\d+)$")]
    private static partial Regex StatRegex();

    [GeneratedRegex(@"^(.+) isn't in front, so the recording shows Game Not Found until you're back$")]
    private static partial Regex AwayRegex();

    [GeneratedRegex(@"^Back in (.+), recording it again$")]
    private static partial Regex BackRegex();

    [GeneratedRegex(@"^Scan found (\S+) at ([\d.]+): ?(.*)$")]
    private static partial Regex ScanFoundRegex();

    [GeneratedRegex(@"^Scan progress (\d+)%$")]
    private static partial Regex ScanProgressRegex();

    [GeneratedRegex(@"^Scan done: (\d+) moments$")]
    private static partial Regex ScanDoneRegex();

    /// <summary>
    /// The offset must carry a sign, as in `+1.5` or `-0.25`, and the third word becomes a bool
    /// that is true only for `counted`.
    /// </summary>
    [GeneratedRegex(@"^Scan witness (\S+) ([+-][\d.]+)s (counted|agreed): ?(.*)$")]
    private static partial Regex ScanWitnessRegex();

    /// <summary>
    /// Unlike the other patterns, the game field here may be empty.
    /// </summary>
    [GeneratedRegex(@"^Learn example (\S+) in (\S*): ?(.*)$")]
    private static partial Regex LearnExampleRegex();

    [GeneratedRegex(@"^Learn progress (\d+)%$")]
    private static partial Regex LearnProgressRegex();

    [GeneratedRegex(@"^Learn done: (\d+) new examples$")]
    private static partial Regex LearnDoneRegex();

    [GeneratedRegex(@"^Track at ([\d.]+): (\d+) \| ?(.*)$")]
    private static partial Regex TrackReadRegex();

    [GeneratedRegex(@"^Track progress (\d+)%$")]
    private static partial Regex TrackProgressRegex();

    [GeneratedRegex(@"^Track done: (\d+) reads$")]
    private static partial Regex TrackDoneRegex();

    [GeneratedRegex(@"^Sound saved to (.+)$")]
    private static partial Regex SoundSavedRegex();

    [GeneratedRegex(@"^Moment (\S+) at (\d+)$")]
    private static partial Regex MomentTimeRegex();

    [GeneratedRegex(@"^Squad view (\S+) saved to (.+)$")]
    private static partial Regex SquadViewSavedRegex();

    [GeneratedRegex(@"^Squad moment (\S+) skipped: (.+)$")]
    private static partial Regex SquadViewSkippedRegex();

    [GeneratedRegex(@"^Montage progress (\d+)%$")]
    private static partial Regex MontageProgressRegex();

    [GeneratedRegex(@"^Highlight saved \(([\d.]+) MB\) to (.+)$")]
    private static partial Regex HighlightSavedRegex();

    /// <summary>
    /// The name group is greedy up to the last space, so `Foo Bar detected` gives the game `Foo
    /// Bar`.
    /// </summary>
    [GeneratedRegex(@"^(.+) (detected|closed)$")]
    private static partial Regex GameRegex();

    /// <summary>
    /// Returns null for any line not in the console's layout. A trailing carriage return or newline
    /// is stripped first, because in .NET `$` can match before a final newline but not before a
    /// carriage return, so CRLF lines would otherwise fail.
    /// </summary>
    public static LogLine? ParseLine(string line)
    {
        Match m = LineRegex().Match(line.TrimEnd('\r', '\n'));
        if (!m.Success)
            return null;

        // The pattern accepts any two digits for month, hour and so on, so a value such as month
        // 13 passes it, and ParseExact then throws FormatException instead of the method returning
        // null.
        DateTime at = DateTime.ParseExact(
            m.Groups[1].Value, "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);

        // The pattern admits only three levels, so the default arm stands for INFO.
        LogLevel level = m.Groups[2].Value switch
        {
            "WARN" => LogLevel.Warn,
            "ERROR" => LogLevel.Error,
            _ => LogLevel.Info,
        };

        return new LogLine(at, level, m.Groups[3].Value);
    }

    /// <summary>
    /// Returns the event of the first pattern that fully matches the message, or null. Every
    /// pattern is anchored at both ends, so a message matches only as a whole line.
    /// </summary>
    public static EngineEvent? ParseEvent(LogLine line)
    {
        // Only the Engine's normal output is read as events. Its own WARN/ERROR lines say what went wrong, and the user sees
        // those through the log.
        if (line.Level != LogLevel.Info)
            return null;

        string message = line.Message;

        // The version is the single whitespace-free word between `RenroLor` and `starting`.
        if (StartingRegex().Match(message) is { Success: true } starting)
            return new EngineStarted(starting.Groups[1].Value);

        if (WaitingRegex().Match(message) is { Success: true } waiting)
            return new SupportedGames(
                waiting.Groups[1].Value.Split(", ", StringSplitOptions.RemoveEmptyEntries));

        if (ClipsGoToRegex().Match(message) is { Success: true } clipsGoTo)
            return new ClipsFolder(clipsGoTo.Groups[1].Value);

        if (PressRegex().Match(message) is { Success: true } press)
            return new SaveHotkey(press.Groups[1].Value, Int(press.Groups[2]));

        if (RecordingRegex().Match(message) is { Success: true } recording)
            return new RecordingStarted(
                recording.Groups[1].Value,
                Int(recording.Groups[2]),
                Int(recording.Groups[3]),
                Int(recording.Groups[4]),
                recording.Groups[5].Value,
                Int(recording.Groups[6]),
                recording.Groups[7].Value);

        if (StoppedRegex().Match(message) is { Success: true } stopped)
            return new RecordingStopped(stopped.Groups[1].Value);

        // ClipSaved takes the path first, so the groups go out of order: path from group 3, then
        // seconds from group 1 and megabytes from group 2.
        if (SavedRegex().Match(message) is { Success: true } saved)
            return new ClipSaved(
                saved.Groups[3].Value,
                Double(saved.Groups[1]),
                Double(saved.Groups[2]));

        if (MomentRegex().Match(message) is { Success: true } moment)
            return new MomentDetected(
                moment.Groups[1].Value,
                moment.Groups[2].Value,
                moment.Groups[3].Value);

        if (JournalRegex().Match(message) is { Success: true } journal)
            return new JournalNoted(
                journal.Groups[1].Value,
                journal.Groups[2].Value,
                journal.Groups[3].Value);

        // The percentage is not bounded, so any digit run, even one above 100, is passed on as it
        // stands.
        if (ExportProgressRegex().Match(message) is { Success: true } exportProgress)
            return new ExportProgress(Int(exportProgress.Groups[1]));

        // As with ClipSaved, the path in group 2 goes first and the megabytes in group 1 second.
        if (ExportedRegex().Match(message) is { Success: true } exported)
            return new Exported(exported.Groups[2].Value, Double(exported.Groups[1]));

        // `Trimmed 4.5s from 30s to out.mp4` passes the path out.mp4, then 4.5 and 30.
        if (TrimmedRegex().Match(message) is { Success: true } trimmed)
            return new Trimmed(
                trimmed.Groups[3].Value,
                Double(trimmed.Groups[1]),
                Double(trimmed.Groups[2]));

        if (FrameRegex().Match(message) is { Success: true } frame)
            return new FrameSaved(frame.Groups[3].Value, Int(frame.Groups[1]), Int(frame.Groups[2]));

        if (VideoLengthRegex().Match(message) is { Success: true } length)
            return new VideoLength(Double(length.Groups[1]));

        // An empty read still reports, as empty text.
        if (ReadRegex().Match(message) is { Success: true } read)
            return new TextRead(read.Groups[1].Value);

        if (MatchesRegex().Match(message) is { Success: true } matches)
            return new RuleMatches(Int(matches.Groups[1]));

        // `Press F9 to start or stop a long recording` never matched PressRegex above, because
        // that pattern must end in `seconds`, so the order of the two checks does not matter.
        if (RecordHotkeyRegex().Match(message) is { Success: true } recordHotkey)
            return new RecordHotkey(recordHotkey.Groups[1].Value);

        if (LongStartedRegex().Match(message) is { Success: true } longStarted)
            return new LongRecordingStarted(longStarted.Groups[1].Value);

        // The seconds are whole digits but go through Double, so `after 90s` gives 90.0.
        if (LongStoppedRegex().Match(message) is { Success: true } longStopped)
            return new LongRecordingStopped(
                Double(longStopped.Groups[1]),
                longStopped.Groups[2].Success ? longStopped.Groups[2].Value : null);

        // SavedRegex needs `s clip` right after the number, so `Saved 12s long recording (...)`
        // skipped it and is caught here.
        if (LongSavedRegex().Match(message) is { Success: true } longSaved)
            return new LongRecordingSaved(
                longSaved.Groups[3].Value,
                Double(longSaved.Groups[1]),
                Double(longSaved.Groups[2]));

        if (ScoreboardRegex().Match(message) is { Success: true } scoreboard)
        {
            // Pairs are split on comma-space keeping empty pieces. Those pieces, and any StatRegex
            // rejects, are skipped, and a repeated key keeps its last value, so `kills 3, x, kills
            // 5` stores kills as 5.
            var stats = new Dictionary<string, int>();
            foreach (string pair in scoreboard.Groups[2].Value.Split(", ", StringSplitOptions.None))
            {
                Match stat = StatRegex().Match(pair);
                if (stat.Success)
                    stats[stat.Groups[1].Value] = Int(stat.Groups[2]);
            }

            // A read with no stat that fits parses to nothing.
            if (stats.Count > 0)
                return new ScoreboardRead(scoreboard.Groups[1].Value, stats);
        }

        // A scoreboard line with no fitting stat also reaches this point and is tried against
        // these later patterns, ending at GameRegex.
        if (AwayRegex().Match(message) is { Success: true } away)
            return new GameAway(away.Groups[1].Value);

        if (BackRegex().Match(message) is { Success: true } back)
            return new GameBack(back.Groups[1].Value);

        // The time is read as a double, and the space after the colon is optional, so `Scan found
        // kill at 12.5:` gives an empty detail.
        if (ScanFoundRegex().Match(message) is { Success: true } scanFound)
            return new ScanFound(
                scanFound.Groups[1].Value,
                Double(scanFound.Groups[2]),
                scanFound.Groups[3].Value);

        if (ScanProgressRegex().Match(message) is { Success: true } scanProgress)
            return new ScanProgress(Int(scanProgress.Groups[1]));

        if (ScanDoneRegex().Match(message) is { Success: true } scanDone)
            return new ScanDone(Int(scanDone.Groups[1]));

        if (ScanWitnessRegex().Match(message) is { Success: true } scanWitness)
            return new ScanWitness(
                scanWitness.Groups[1].Value,
                Double(scanWitness.Groups[2]),
                scanWitness.Groups[3].Value == "counted",
                scanWitness.Groups[4].Value);

        if (LearnExampleRegex().Match(message) is { Success: true } learnExample)
            return new LearnExample(
                learnExample.Groups[1].Value,
                learnExample.Groups[2].Value,
                learnExample.Groups[3].Value);

        if (LearnProgressRegex().Match(message) is { Success: true } learnProgress)
            return new LearnProgress(Int(learnProgress.Groups[1]));

        if (LearnDoneRegex().Match(message) is { Success: true } learnDone)
            return new LearnDone(Int(learnDone.Groups[1]));

        // `Track at 12.5: 3 | note` gives the time 12.5, the integer 3 and `note`; the space after
        // the bar is optional, and the text after it may be empty.
        if (TrackReadRegex().Match(message) is { Success: true } trackRead)
            return new TrackRead(
                Double(trackRead.Groups[1]),
                Int(trackRead.Groups[2]),
                trackRead.Groups[3].Value);

        if (TrackProgressRegex().Match(message) is { Success: true } trackProgress)
            return new TrackProgress(Int(trackProgress.Groups[1]));

        if (TrackDoneRegex().Match(message) is { Success: true } trackDone)
            return new TrackDone(Int(trackDone.Groups[1]));

        if (SoundSavedRegex().Match(message) is { Success: true } soundSaved)
            return new SoundSaved(soundSaved.Groups[1].Value);

        // The number is parsed as long, so values beyond int's range are accepted here where Int
        // would throw OverflowException.
        if (MomentTimeRegex().Match(message) is { Success: true } momentTime)
            return new MomentTime(
                momentTime.Groups[1].Value,
                long.Parse(momentTime.Groups[2].Value, CultureInfo.InvariantCulture));

        if (SquadViewSavedRegex().Match(message) is { Success: true } squadViewSaved)
            return new SquadViewSaved(squadViewSaved.Groups[1].Value, squadViewSaved.Groups[2].Value);

        if (SquadViewSkippedRegex().Match(message) is { Success: true } squadViewSkipped)
            return new SquadViewSkipped(
                squadViewSkipped.Groups[1].Value,
                squadViewSkipped.Groups[2].Value);

        if (MontageProgressRegex().Match(message) is { Success: true } montageProgress)
            return new MontageProgress(Int(montageProgress.Groups[1]));

        if (HighlightSavedRegex().Match(message) is { Success: true } highlight)
            return new HighlightSaved(highlight.Groups[2].Value, Double(highlight.Groups[1]));

        // Any text ending in ` detected` or ` closed` matches, so only messages that no earlier
        // pattern took reach this check.
        if (GameRegex().Match(message) is { Success: true } game)
            return game.Groups[2].Value == "detected"
                ? new GameDetected(game.Groups[1].Value)
                : new GameClosed(game.Groups[1].Value);

        // Unrecognised INFO messages end here with null.
        return null;
    }

    /// <summary>
    /// The invariant culture keeps parsing independent of the user's locale. int.Parse throws
    /// OverflowException for digits outside int's range, such as a stat above 2147483647.
    /// </summary>
    private static int Int(Group g) =>
        int.Parse(g.Value, CultureInfo.InvariantCulture);

    /// <summary>
    /// The invariant culture reads `.` as the decimal point in any locale. The `[\d.]+` groups also
    /// admit strings such as `1.2.3`, and double.Parse throws FormatException for those.
    /// </summary>
    private static double Double(Group g) =>
        double.Parse(g.Value, CultureInfo.InvariantCulture);
}
