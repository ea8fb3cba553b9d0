/*
 * Exercises the clip editor three ways. First through EditorViewModel commands, then through a
 * shown MainWindow driven by headless mouse input, and last through EditExport.Arguments as a
 * plain call. The first two tests scan a fresh home holding one 10-second clip and open it with
 * OpenEditor, and every length they assert follows from that duration. The last test checks the
 * full engine argument list for a trimmed timeline and a vertical recipe.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using RenroLor.Desktop.Services;
using RenroLor.Desktop.Services.Editing;
using RenroLor.Desktop.ViewModels;
using RenroLor.Desktop.Views;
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
        // Splits at 4 and 7 cut the 10-second clip into parts 0–4, 4–7 and 7–10. Deleting index 1
        // drops 3 seconds, leaving a Duration of 7.
        editor.Position = 4;
        editor.SplitCommand.Execute(null);
        editor.Position = 7;
        editor.SplitCommand.Execute(null);
        Assert.Equal(3, editor.Parts.Count);
        editor.SelectedIndex = 1;
        editor.DeleteCommand.Execute(null);
        Assert.Equal(2, editor.Parts.Count);
        Assert.Equal(7, editor.Duration, 1);
        // Undo brings the deleted part back, and redo removes it again, so two parts remain when
        // the editor is left.
        editor.UndoCommand.Execute(null);
        Assert.Equal(3, editor.Parts.Count);
        editor.RedoCommand.Execute(null);
        // Back returns to the page passed to OpenEditor. Reopening the same clip then resumes the
        // saved edit with two parts and 7 seconds.
        editor.BackCommand.Execute(null);
        Assert.Same(main.ClipsPage, main.CurrentPage);

        var again = main.OpenEditor(clip, main.ClipsPage)!;
        Assert.True(again.IsResumed);
        Assert.Equal(2, again.Parts.Count);
        Assert.Equal(7, again.Duration, 1);
    }

    [AvaloniaFact]
    public void The_editor_view_moves_parts_trims_edges_under_the_pointer_and_keeps_refused_choices_off()
    {
        var home = TestSetup.FreshHome();
        TestSetup.MakeClip(Path.Combine(home, "Videos", "RenroLor", "Overwatch", "Overwatch_2026-12-10_18-00-00.mp4"), 10);
        using var main = new MainViewModel(true);
        // The window is shown so the editor's controls exist as logical and visual descendants,
        // for lookups and pointer input.
        var window = new MainWindow { DataContext = main, Width = 1400, Height = 900 };
        window.Show();
        TestSetup.Pump(() => main.Clips.Count == 1);
        var editor = main.OpenEditor(main.Clips[0], main.ClipsPage)!;
        editor.ShowExportOptions = true;
        editor.Position = 4;
        editor.SplitCommand.Execute(null);
        // Waiting for any CheckBox makes sure the editor view is built before Find is used.
        TestSetup.Pump(() => window.GetLogicalDescendants().OfType<CheckBox>().Any());
        // Find returns the first control that matches, and First throws if none does.
        T Find<T>(Func<T, bool> match) where T : class => window.GetLogicalDescendants().OfType<T>().First(match);

        // The selected part's row: "later" plays it after the next one.
        editor.SelectedIndex = 0;
        TestSetup.Pump(() => Find<Button>(b => ToolTip.GetTip(b) as string == "Play this part later").IsEffectivelyVisible);
        Find<Button>(b => ToolTip.GetTip(b) as string == "Play this part later").Command!.Execute(null);
        // With the split at 4 the parts last 4 and 6 seconds. Playing the first one later swaps
        // them to 6 then 4.
        Assert.Equal([6, 4], editor.Parts.Select(p => Math.Round(p.Length)));

        // The end of the first part, dragged in and back out on the spot, stays under the pointer.
        var strip = window.GetVisualDescendants().OfType<Filmstrip>().Single();
        // The first part now ends at 6 of 10 seconds, which is 60% of the strip's width.
        var end = strip.TranslatePoint(new Point(strip.Bounds.Width * 0.6, 40), window)!.Value;
        window.MouseDown(end, MouseButton.Left);
        // The moves jitter between -30 and -31 pixels and the release is at -30, so the trim must
        // land where -30 maps rather than add up the steps.
        foreach (var dx in new[] { -30, -31, -30, -31, -30 }) window.MouseMove(end + new Point(dx, 0));
        window.MouseUp(end + new Point(-30, 0), MouseButton.Left);
        // The strip spends width/10 pixels per second, so a 30-pixel pull takes 30 ÷ (width/10)
        // seconds off 6. For example, a 1000-pixel strip gives 6 − 0.3 = 5.7, compared to one
        // decimal.
        Assert.Equal(6 - 30 / (strip.Bounds.Width / 10), editor.Parts[0].Length, 1);

        // Free: a Pro shape or captions are refused, and the controls show what stands.
        var shape = Find<ComboBox>(c => c.ItemsSource == editor.Shapes);
        var captions = Find<CheckBox>(c => c.Content as string == "Captions");
        shape.SelectedItem = editor.Shapes.First(s => s.Needs == Plan.Pro);
        captions.IsChecked = true;
        // Both controls are checked in one condition, bounded at 2000, before the assertions read
        // them.
        TestSetup.Pump(() => ReferenceEquals(shape.SelectedItem, editor.Shape) && captions.IsChecked == false, 2000);
        Assert.Same(editor.Shape, shape.SelectedItem);
        Assert.False(captions.IsChecked);
        window.Close();
    }

    [Fact]
    public void The_export_asks_for_the_shape_brand_and_captions_chosen()
    {
        var home = TestSetup.FreshHome();
        var logo = Path.Combine(home, "logo.png");
        File.WriteAllBytes(logo, [0x89, 0x50]);
        // Whole covers 0–20. Splitting at 5 and removing part 0 leaves one part, 5–20, seen below
        // as a.mp4|5.000|20.000.
        var timeline = EditTimeline.Whole("/clips/a.mp4", 20);
        timeline.Split(5, out _);
        timeline.Remove(0);
        // The two written bytes only make the logo path exist. The corner "nowhere" comes out as
        // --corner bottom-right, and the 0.25 focus passes straight through.
        var recipe = new ExportRecipe(ExportQuality.P1080, [ExportShapes.Vertical], 0.25,
            new BrandStyle { LogoPath = logo, Text = "VEX", Corner = "nowhere", CaptionBox = false }, "/tmp/captions.vtt");

        var args = EditExport.Arguments(timeline, "/clips/a_edit.mp4", ExportQuality.P1080, 720, recipe, ExportShapes.Vertical);
        // --height is the 720 passed in, not a height taken from P1080. With CaptionBox false,
        // --caption-plate is 0.
        Assert.Equal(["--montage", "/clips/a_edit.mp4", "--part", "/clips/a.mp4|5.000|20.000", "--height", "720", "--mbps", "16", "--kind", "edit",
            "--aspect", "9:16", "--focus", "0.25", "--logo", logo, "--logo-size", "12", "--text", "VEX", "--font", "Segoe UI", "--text-color", "#FFFFFF",
            "--corner", "bottom-right", "--opacity", "90", "--captions", "/tmp/captions.vtt", "--caption-color", "#FFFFFF", "--caption-plate", "0"], args);
        // A plain recipe at Original quality, with no shape passed, adds no --aspect.
        Assert.DoesNotContain("--aspect", EditExport.Arguments(timeline, "/o.mp4", ExportQuality.Original, 2160, ExportRecipe.Plain(ExportQuality.Original)));
    }
}
