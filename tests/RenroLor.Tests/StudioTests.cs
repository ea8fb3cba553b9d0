/*
 * Tests the Detection Studio through the main view model. Saving an edited built-in rule writes it
 * to the user detection file and marks the game as edited. Saving the shipped words again clears
 * that mark. The marked-clips check first reports that there are no marks, then lists the clip
 * with its missed moment after a rescan, and cutting a sound adds a rule to the caption's count.
 * The last test gives RuleExplainer six rules with different settings and checks the role each one
 * is given among the others.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using RenroLor.Desktop.Services;
using RenroLor.Desktop.ViewModels;
using RenroLor.Desktop.Views;
using Xunit;

namespace RenroLor.Tests;

/// <summary>The Detection Studio: rules saved to the detection file, and what each rule does.</summary>
public class StudioTests
{
    [AvaloniaFact]
    public void An_edited_rule_is_saved_to_the_detection_file_and_the_built_in_rules_are_not()
    {
        TestSetup.FreshHome();
        using var main = new MainViewModel(true);
        var studio = main.OpenStudio("The Finals");
        // Opening by display name selects the game whose id is the_finals.
        Assert.Equal("the_finals", studio.SelectedGame!.Id);
        var kill = studio.Rules.First(r => r.Rule.Section == "the_finals.kill");
        var shipped = kill.Words;

        // Appending an alternative word makes the rule differ from the shipped one, so the studio
        // has unsaved changes.
        kill.Words = shipped + " | DOWNED";
        Assert.True(studio.HasUnsaved);
        studio.SaveCommand.Execute(null);
        TestSetup.Pump(() => !studio.HasUnsaved);
        var user = DetectionIni.LoadUser();
        Assert.Contains("the_finals", user.EditedGames);
        // Only the edited game is written to the user file, with the changed words.
        Assert.Equal(shipped + " | DOWNED", user.RulesFor("the_finals").Single(r => r.Section == "the_finals.kill").Words);

        // Putting the shipped words back and saving removes the game from the edited list.
        kill.Words = shipped;
        studio.SaveCommand.Execute(null);
        TestSetup.Pump(() => !studio.HasUnsaved);
        Assert.DoesNotContain("the_finals", DetectionIni.LoadUser().EditedGames);
    }

    [AvaloniaFact]
    public void Marked_clips_answer_with_none_marked_then_show_each_marked_clip_and_a_cut_sound_counts_as_a_rule()
    {
        var home = TestSetup.FreshHome();
        var clip = TestSetup.MakeClip(Path.Combine(home, "Videos", "RenroLor", "The Finals", "The Finals_2026-12-10_18-00-00.mp4"), 4);
        ClipMetadataFile.WriteSidecar(clip, new ClipMetadata { Game = "The Finals", Seconds = 4 });
        using var main = new MainViewModel(true);
        var window = new MainWindow { DataContext = main, Width = 1400, Height = 900 };
        window.Show();
        TestSetup.Pump(() => main.Clips.Count == 1);
        // The studio is pumped until it is idle before the check runs.
        var studio = main.OpenStudio("The Finals", main.Clips[0], 1);
        TestSetup.Pump(() => !studio.IsBusy);
        studio.TestMarkedCommand.Execute(null);
        // The sidecar has no labels yet, so the check reports that no clips are marked.
        Assert.StartsWith("No The Finals clips are marked yet.", studio.Status);

        // Marks saved since the last scan: the clip's row shows its title and the moment that was missed.
        ClipMetadataFile.WriteSidecar(clip, new ClipMetadata { Game = "The Finals", Seconds = 4, Labels = [new ClipEvent { Type = "kill", Time = 2 }] });
        // The labels are written after the last scan, so the clip list is refreshed before the
        // check runs again.
        var rescan = main.RefreshClipsAsync();
        TestSetup.Pump(() => rescan.IsCompleted);
        studio.TestMarkedCommand.Execute(null);
        // Collects the texts shown inside the MarkedList control, which is re-read each time the
        // test pumps.
        IEnumerable<string?> Shown() => window.GetVisualDescendants().OfType<ItemsControl>().Single(c => c.Name == "MarkedList")
            .GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text);
        // The check compares the labelled kill at 2 s with detection, and the test waits up to 20
        // s for the row to show "Missed".
        TestSetup.Pump(() => Shown().Contains("Missed"), 20000);
        Assert.Contains(main.Clips[0].Title, Shown());

        var (count, caption) = (studio.Rules.Count, studio.GameCaption);
        // The caption is captured as it changes, since the added rule shows up after the command
        // returns.
        studio.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(studio.GameCaption)) caption = studio.GameCaption; };
        studio.CutSoundCommand.Execute(null);
        TestSetup.Pump(() => studio.Rules.Count > count, 20000);
        Assert.EndsWith($"· {count + 1} rules", caption);
    }

    [Fact]
    public void Each_rule_is_told_its_part_among_the_games_rules()
    {
        StudioRule Rule(string suffix, params (string Key, string Value)[] settings)
        {
            // Every rule shares a game, an event and words, so only the suffix and settings tell
            // them apart.
            var rule = new StudioRule { Game = "g", Event = "kill", Suffix = suffix, Words = "KILLED" };
            foreach (var (key, value) in settings) rule.SetSetting(key, value);
            return rule;
        }
        var feed = Rule("", ("merge_ms", "4000"), ("priority", "2"));
        var banner = Rule("banner", ("merge_ms", "4000"));
        var alone = Rule("alone");
        var confirm = Rule("confirm", ("confirm_only", "true"));
        var named = Rule("named");
        named.Words = "{player} KILLED";
        var off = Rule("off", ("priority", "0"));
        IReadOnlyList<StudioRule> all = [feed, banner, alone, confirm, named, off];

        // The feed rule has merge_ms and priority 2, so it decides. The banner shares its merge
        // window at the default priority, so it backs up. The rule with no settings only counts,
        // and confirm_only makes a rule agree.
        Assert.Equal(RuleRole.Decides, RuleExplainer.Role(feed, all, false));
        Assert.Equal(RuleRole.BacksUp, RuleExplainer.Role(banner, all, false));
        Assert.Equal(RuleRole.Counts, RuleExplainer.Role(alone, all, false));
        Assert.Equal(RuleRole.Agrees, RuleExplainer.Role(confirm, all, false));
        // Words with {player} put a rule off unless the last argument is true, and priority 0 also
        // puts a rule off.
        Assert.Equal(RuleRole.Off, RuleExplainer.Role(named, all, false));
        Assert.Equal(RuleRole.Counts, RuleExplainer.Role(named, all, true));
        Assert.Equal(RuleRole.Off, RuleExplainer.Role(off, all, false));
        // The banner's explanation says it counts when a higher-priority rule missed the moment,
        // and its name is the suffix capitalised.
        Assert.Contains(RuleExplainer.Explain(banner, all, false, 250), line => line.Contains("higher-priority rule missed it"));
        Assert.Equal("Banner", RuleExplainer.Name(banner));
    }
}
