/*
 * Feeds single engine log lines through ParseLine and then ParseEvent, and checks the typed event
 * each gives. The helper wraps a message with a timestamp and a level, so the tests write only the
 * message. A line that fails either step, carries another level or says something unknown must
 * give null.
 */
using RenroLor.Desktop.Services;
using Xunit;

namespace RenroLor.Tests;

public class EngineLogParserTests
{
    /// <summary>
    /// When ParseLine returns null, the pattern fails and the helper returns null without calling
    /// ParseEvent.
    /// </summary>
    private static EngineEvent? Parse(string message, string level = "INFO") =>
        EngineLogParser.ParseLine($"2026-12-10 18:00:00.123 {level}  {message}") is { } line ? EngineLogParser.ParseEvent(line) : null;

    [Fact]
    public void A_session_reads_as_its_events()
    {
        Assert.Equal(new EngineStarted("1.0.6"), Parse("RenroLor 1.0.6 starting"));
        Assert.Equal(["Valorant", "The Finals"], Assert.IsType<SupportedGames>(Parse("Waiting for a supported game: Valorant, The Finals")).Names);
        Assert.Equal(new SaveHotkey("F8", 30), Parse("Press F8 to save the last 30 seconds"));
        Assert.Equal(new GameDetected("Valorant"), Parse("Valorant detected"));
        Assert.Equal(new RecordingStarted("Valorant", 1920, 1080, 60, "h264", 40, "NVENC"),
            Parse("Recording Valorant: 1920x1080 at 60 fps, h264 40 Mbps on NVENC"));
        Assert.Equal(new MomentDetected("kill", "Valorant", "ELIMINATED Vex"), Parse("Detected kill in Valorant: ELIMINATED Vex"));
        Assert.Equal(new ClipSaved("/clips/a.mp4", 30, 41.5), Parse("Saved 30s clip (41.5 MB) to /clips/a.mp4"));
        // This stop line names only the seconds, so the record's second field is null.
        Assert.Equal(new LongRecordingStopped(12, null), Parse("Long recording stopped after 12s"));
        Assert.Equal(new GameClosed("Valorant"), Parse("Valorant closed"));
    }

    [Fact]
    public void Other_lines_make_no_event()
    {
        Assert.Null(EngineLogParser.ParseLine("not a log line"));
        Assert.Null(Parse("Something the app doesn't know yet"));
        // The same message that gives GameDetected at INFO gives nothing at WARN, so the level
        // decides.
        Assert.Null(Parse("Valorant detected", "WARN"));
        Assert.Null(Parse("Scoreboard in Valorant: nothing to read"));
    }
}
