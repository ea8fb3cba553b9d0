using Avalonia.Headless.XUnit;
using RenroLor.Desktop.Services;
using RenroLor.Desktop.Services.Editing;
using RenroLor.Desktop.ViewModels;
using Xunit;

namespace RenroLor.Tests;

/// <summary>The editor: its timeline through the commands, the saved project, and the export's arguments.</summary>
public class EditorTests
{
    [AvaloniaFact]
    public void An_edit_made_with_the_commands_is_saved_and_comes_back()
    {
        var home = TestSetup.FreshHome();
        var path = TestSetup.MakeClip(Path.Combine(home, "Videos", "RenroLor", "Overwatch", "Overwatch_2026-12-10_18-00-00.mp4"), 10);
        using var main = new MainViewModel(true);
        TestSetup.Pump(() => main.Clips.Count == 1);
        var clip = main.Clips[0];

        var editor = main.OpenEditor(clip, main.ClipsPage)!;
        editor.AttachPlayer(new ClockPlayer());
        editor.Position = 4;
        editor.SplitCommand.Execute(null);
        editor.Position = 7;
        editor.SplitCommand.Execute(null);
        Assert.Equal(3, editor.Parts.Count);
        editor.SelectedIndex = 1;
        editor.DeleteCommand.Execute(null);
        Assert.Equal(2, editor.Parts.Count);
        Assert.Equal(7, editor.Duration, 1);
        editor.UndoCommand.Execute(null);
        Assert.Equal(3, editor.Parts.Count);
        editor.RedoCommand.Execute(null);
        editor.BackCommand.Execute(null);
        Assert.Same(main.ClipsPage, main.CurrentPage);

        var again = main.OpenEditor(clip, main.ClipsPage)!;
        Assert.True(again.IsResumed);
        Assert.Equal(2, again.Parts.Count);
        Assert.Equal(7, again.Duration, 1);
    }

    [Fact]
    public void The_export_asks_for_the_shape_brand_and_captions_chosen()
    {
        var home = TestSetup.FreshHome();
        var logo = Path.Combine(home, "logo.png");
        File.WriteAllBytes(logo, [0x89, 0x50]);
        var timeline = EditTimeline.Whole("/clips/a.mp4", 20);
        timeline.Split(5, out _);
        timeline.Remove(0);
        var recipe = new ExportRecipe(ExportQuality.P1080, [ExportShapes.Vertical], 0.25,
            new BrandStyle { LogoPath = logo, Text = "VEX", Corner = "nowhere", CaptionBox = false }, "/tmp/captions.vtt");

        var args = EditExport.Arguments(timeline, "/clips/a_edit.mp4", ExportQuality.P1080, 720, recipe, ExportShapes.Vertical);
        Assert.Equal(["--montage", "/clips/a_edit.mp4", "--part", "/clips/a.mp4|5.000|20.000", "--height", "720", "--mbps", "16", "--kind", "edit",
            "--aspect", "9:16", "--focus", "0.25", "--logo", logo, "--logo-size", "12", "--text", "VEX", "--font", "Segoe UI", "--text-color", "#FFFFFF",
            "--corner", "bottom-right", "--opacity", "90", "--captions", "/tmp/captions.vtt", "--caption-color", "#FFFFFF", "--caption-plate", "0"], args);
        Assert.DoesNotContain("--aspect", EditExport.Arguments(timeline, "/o.mp4", ExportQuality.Original, 2160, ExportRecipe.Plain(ExportQuality.Original)));
    }
}
