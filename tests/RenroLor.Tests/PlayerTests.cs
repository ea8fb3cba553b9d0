using Avalonia.Headless.XUnit;
using RenroLor.Desktop.Services;
using RenroLor.Desktop.ViewModels;
using Xunit;

namespace RenroLor.Tests;

/// <summary>The player page: markers, the trim through the engine, and the detection check's counts.</summary>
public class PlayerTests
{
    [AvaloniaFact]
    public void The_player_moves_between_markers_and_saves_a_trimmed_copy()
    {
        var home = TestSetup.FreshHome();
        var path = TestSetup.MakeClip(Path.Combine(home, "Videos", "RenroLor", "Overwatch", "Overwatch_2026-12-10_18-00-00.mp4"), 8);
        // Events and labels sit at known times so that their shift in the trimmed copy can be
        // traced below.
        ClipMetadataFile.WriteSidecar(path, new ClipMetadata
        {
            Game = "Overwatch", Seconds = 8, Title = "2 kills", UtcStart = 1_796_936_959_033,
            Events = [new ClipEvent { Type = "kill", Time = 4 }, new ClipEvent { Type = "kill", Time = 7, Text = "ELIMINATED Vex" }],
            Labels = [new ClipEvent { Type = "kill", Time = 4.5 }, new ClipEvent { Type = "death", Time = 7.5 }],
        });
        using var main = new MainViewModel(true);
        TestSetup.Pump(() => main.Clips.Count == 1);
        var player = main.OpenPlayer(main.Clips[0]);
        player.AttachPlayer(new ClockPlayer());
        Assert.Equal(2, player.Markers.Count);

        // Each step must land on the marker's seek time to within 0.1 s, going forward twice and
        // then back once.
        player.NextMarkerCommand.Execute(null);
        Assert.Equal(player.Markers[0].SeekSeconds, player.Position, 1);
        player.NextMarkerCommand.Execute(null);
        Assert.Equal(player.Markers[1].SeekSeconds, player.Position, 1);
        player.PreviousMarkerCommand.Execute(null);
        Assert.Equal(player.Markers[0].SeekSeconds, player.Position, 1);

        player.TrimCommand.Execute(null);
        (player.TrimStart, player.TrimEnd) = (1, 6);
        player.SaveTrimCommand.Execute(null);
        // The trim is saved through the engine, so the test waits up to 20 s for the main page to
        // become a different player holding the trimmed copy.
        TestSetup.Pump(() => main.CurrentPage is PlayerViewModel other && other != player, 20000);
        var trimmed = Assert.IsType<PlayerViewModel>(main.CurrentPage).Clip;
        Assert.EndsWith("_trim.mp4", trimmed.Path);
        var meta = ClipMetadataFile.Read(trimmed.Path)!;
        // A 1–6 s trim moves the kill at 4 s to 3 s and drops the kill at 7 s, so one event
        // remains and the title becomes "1 kill".
        Assert.Equal(3, Assert.Single(meta.Events).Time, 2);
        Assert.Equal("1 kill", meta.Title);
        // The label at 4.5 s becomes 3.5 s, and the one at 7.5 s falls past the 6 s end. The start
        // time moves 1000 ms later for the 1 s cut from the front.
        Assert.Equal(3.5, Assert.Single(meta.Labels!).Time, 2);
        Assert.Equal(1_796_936_960_033, meta.UtcStart);
        Assert.DoesNotContain("is_automatic", File.ReadAllText(ClipMetadataFile.SidecarPath(trimmed.Path)));
    }

    [Fact]
    public void The_check_counts_caught_missed_and_extra_moments()
    {
        ClipEvent At(string type, double time) => new() { Type = type, Time = time };
        // The kill detected at 21.9 s still pairs with the labelled kill at 20. The kill at 8
        // pairs with no label, and the labelled death at 10 has no detected death.
        var result = DetectionAccuracy.Compare([At("kill", 4), At("death", 10), At("kill", 20)], [At("kill", 4.5), At("kill", 8), At("kill", 21.9)]);
        Assert.Equal([4, 20], result.Caught.Select(e => e.Time));
        Assert.Equal(10, Assert.Single(result.Missed).Time);
        Assert.Equal(8, Assert.Single(result.Extra).Time);
    }
}
