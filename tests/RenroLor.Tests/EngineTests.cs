using System.Collections.Concurrent;
using RenroLor.Desktop.Services;
using Xunit;

namespace RenroLor.Tests;

/// <summary>The engine host and one-shot runs, against the stand-in engine.</summary>
public class EngineTests
{
    private sealed record State(EngineState Value, string? Problem);

    private static T WaitFor<T>(BlockingCollection<object> seen, int seconds = 20) where T : class
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < end)
            if (seen.TryTake(out var item, TimeSpan.FromMilliseconds(200)) && item is T found) return found;
        throw new TimeoutException("No " + typeof(T).Name);
    }

    [Fact]
    public void The_engine_starts_saves_a_clip_and_reports_when_it_stops_by_itself()
    {
        var home = TestSetup.FreshHome();
        Directory.CreateDirectory(AppPaths.DataDir);
        File.WriteAllText(AppPaths.EngineSettingsFile, $"record_without_game = true\nclip_seconds = 2\noutput_dir = {home}/clips\n");
        var seen = new BlockingCollection<object>();
        using var engine = new EngineHost((state, message) => seen.Add(new State(state, message)), seen.Add);

        engine.Start();
        Assert.Equal(new State(EngineState.Starting, null), WaitFor<State>(seen, 5));
        WaitFor<EngineStarted>(seen);
        Assert.Equal(EngineState.Running, engine.State);
        Assert.Equal(home + "/clips", WaitFor<ClipsFolder>(seen).Path);

        Assert.True(engine.SaveClip());
        var saved = WaitFor<ClipSaved>(seen);
        Assert.True(File.Exists(saved.Path));
        Assert.Equal("Desktop", ClipMetadataFile.Read(saved.Path)!.Game);

        Assert.True(engine.SendCommand("quit"));
        var stopped = WaitFor<State>(seen);
        Assert.Equal(EngineState.Stopped, stopped.Value);
        Assert.Contains("stopped unexpectedly", stopped.Problem);
        Assert.False(engine.SaveClip());
        Assert.True(File.Exists(AppPaths.EngineLogFile));

        // A start that fails lets go of the log it opened.
        var mode = File.GetUnixFileMode(AppPaths.EngineExe);
        File.SetUnixFileMode(AppPaths.EngineExe, UnixFileMode.UserRead);
        try { engine.Start(); }
        finally { File.SetUnixFileMode(AppPaths.EngineExe, mode); }
        Assert.Equal(EngineState.Stopped, engine.State);
        File.Open(AppPaths.EngineLogFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
    }

    [Fact]
    public async Task A_one_shot_run_reports_progress_and_its_error()
    {
        var home = TestSetup.FreshHome();
        var clip = Path.Combine(home, "clip.mp4");
        var made = await EngineCommand.RunAsync(["--montage", clip, "--part", "missing.mp4|0|1"], _ => { });
        Assert.NotEqual(0, made.Exit);
        Assert.StartsWith("Highlight failed: ", made.Error);

        TestSetup.MakeClip(clip);
        var log = new List<EngineEvent>();
        var share = Path.Combine(home, "share.mp4");
        var (exit, error) = await EngineCommand.RunAsync(["--share", clip, share, "--limit-mb", "1"], log.Add);
        Assert.Equal(0, exit);
        Assert.Null(error);
        Assert.Contains(log, e => e is ExportProgress);
        Assert.Equal(share, Assert.Single(log.OfType<Exported>()).Path);
    }
}
