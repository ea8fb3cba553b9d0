using Avalonia.Headless.XUnit;
using RenroLor.Desktop.Services;
using RenroLor.Desktop.ViewModels;
using Xunit;

namespace RenroLor.Tests;

/// <summary>The clip library: scanning, favourites, imports and the storage clean-up.</summary>
public class LibraryTests
{
    [AvaloniaFact]
    public void Saved_clips_scan_into_their_games_with_repeats_folded_and_a_new_star_survives_a_rescan()
    {
        var home = TestSetup.FreshHome();
        var clips = Path.Combine(home, "Videos", "RenroLor");
        var kill = TestSetup.MakeClip(Path.Combine(clips, "Overwatch", "Overwatch_2026-12-10_18-00-00.mp4"), 3);
        ClipEvent Kill(double time, string text) => new() { Type = "kill", Time = time, Text = text };
        ClipMetadataFile.WriteSidecar(kill, new ClipMetadata
        {
            Game = "Overwatch", Seconds = 3, Events = [Kill(1, "ELIMINATED Vex"), Kill(2, "ELIMINATED Vex"), Kill(2.5, "ELIMINATED Kai")],
        });
        var plain = TestSetup.MakeClip(Path.Combine(clips, "Valorant", "plain.mp4"), 2);

        using var main = new MainViewModel(true);
        TestSetup.Pump(() => main.Clips.Count == 2);
        var overwatch = Assert.Single(main.Clips, c => c.Game == "Overwatch");
        Assert.Equal("0:03", overwatch.Duration);
        Assert.Equal(["ELIMINATED Vex", "ELIMINATED Kai"], overwatch.Events.Select(e => e.Text));
        Assert.Equal("2 kills", overwatch.File.Metadata!.Title);
        var valorant = Assert.Single(main.Clips, c => c.Path == plain);
        Assert.Equal("Valorant", valorant.Game);
        Assert.Contains("Overwatch", main.Filters);

        // The clean-up's preview reads the rescan's files.
        main.Settings.Keep30Days = true;
        File.SetCreationTime(plain, DateTime.Now.AddDays(-40));
        var aged = main.RefreshClipsAsync();
        TestSetup.Pump(() => aged.IsCompleted);
        Assert.StartsWith("1 clip ", main.Settings.CleanupPreview);

        // A clip with no sidecar gets one for its star, and the rescan reads it.
        main.FavoriteClipCommand.Execute(valorant);
        var rescan = main.RefreshClipsAsync();
        TestSetup.Pump(() => rescan.IsCompleted);
        Assert.True(Assert.Single(main.Clips, c => c.Path == plain).IsFavorite);
        Assert.Contains(MainViewModel.FavoritesFilter, main.Filters);
    }

    [Fact]
    public void An_import_goes_into_the_chosen_folder_under_a_free_name()
    {
        var home = TestSetup.FreshHome();
        var clip = TestSetup.MakeClip(Path.Combine(home, "Downloads", "funny.mp4"));
        ClipMetadataFile.WriteSidecar(clip, new ClipMetadata { Game = "PUBG" });
        var folder = Path.Combine(home, "Shared with me");

        var first = ClipSharing.Import(clip, folder);
        var second = ClipSharing.Import(clip, folder);
        Assert.Equal(Path.Combine(folder, "funny.mp4"), first);
        Assert.Equal(Path.Combine(folder, "funny (2).mp4"), second);
        Assert.Equal("PUBG", ClipMetadataFile.Read(second)!.Game);
    }

    [Fact]
    public void The_clean_up_keeps_starred_recent_and_imported_clips()
    {
        var now = new DateTime(2026, 12, 10, 18, 0, 0);
        const long gb = 1024L * 1024 * 1024;
        ClipFile Clip(string name, double daysOld, long bytes, bool favorite = false, string folder = "/clips/Game") =>
            new(Path.Combine(folder, name), "Game", now.AddDays(-daysOld), bytes, null, new ClipMetadata { Favorite = favorite });
        var files = new[]
        {
            Clip("old.mp4", 40, gb), Clip("starred.mp4", 60, gb, favorite: true), Clip("recent.mp4", 0.01, 30 * gb),
            Clip("week.mp4", 8, 20 * gb), Clip("imported.mp4", 90, gb, folder: "/clips/Shared with me"),
        };

        Assert.Equal(["old.mp4"], StorageCleanup.Plan(files, "/clips", ["/clips/Shared with me"], now, 30, 0).Select(c => Path.GetFileName(c.Path)));
        Assert.Equal(["old.mp4", "week.mp4"], StorageCleanup.Plan(files, "/clips", ["/clips/Shared with me"], now, 0, 50).Select(c => Path.GetFileName(c.Path)));
        Assert.Empty(StorageCleanup.Plan(files, "/clips", [], now, 0, 0));
    }
}
