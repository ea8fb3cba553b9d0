/*
 * Tests the Settings page's view model. Each test starts from a fresh home and builds the view
 * model from default engine settings and loaded desktop settings. A callback counts how often the
 * settings are applied. The tests check what a save writes, by starting a real EngineHost that
 * reads the file back. They also check which clip keys and hotkeys are refused, and how the plan
 * caps the recording height.
 */
using System.Collections.Concurrent;
using Avalonia.Headless.XUnit;
using RenroLor.Desktop.Services;
using RenroLor.Desktop.ViewModels;
using Xunit;

namespace RenroLor.Tests;

/// <summary>The Settings page's view model: what it saves, what it refuses, and what the plan caps.</summary>
public class SettingsTests
{
    [AvaloniaFact]
    public void Saving_writes_the_file_the_engine_starts_with()
    {
        TestSetup.FreshHome();
        var applied = 0;
        // The callback counts applies, so the test can check that one save applies exactly once.
        var settings = new SettingsViewModel(new EngineSettings(), DesktopSettings.Load(null), () => { applied++; return Task.CompletedTask; })
        {
            Updates = null!, Notifications = null!, Feedback = null!,
        };
        settings.ClipSeconds = 45;
        settings.SaveHotkey = "Alt+F8";
        Assert.True(settings.HasChanges);
        settings.SaveCommand.Execute(null);
        Assert.Equal(1, applied);
        Assert.False(settings.HasChanges);

        // Engine events are queued here. The loop waits up to 20 s for each one and stops at the
        // first SaveHotkey or when a wait times out.
        var heard = new BlockingCollection<EngineEvent>();
        using var engine = new EngineHost((_, _) => { }, heard.Add);
        engine.Start();
        SaveHotkey? press = null;
        while (press == null && heard.TryTake(out var e, TimeSpan.FromSeconds(20))) press = e as SaveHotkey;
        // The engine reports the hotkey and clip length saved above, which shows it read the file
        // written by the save.
        Assert.Equal(new SaveHotkey("Alt+F8", 45), press);
    }

    [AvaloniaFact]
    public void A_wrong_clip_key_or_hotkey_is_refused_with_its_message()
    {
        TestSetup.FreshHome();
        var desktop = DesktopSettings.Load(null);
        var settings = new SettingsViewModel(new EngineSettings(), desktop, () => Task.CompletedTask)
        {
            Updates = null!, Notifications = null!, Feedback = null!,
        };
        settings.MoreClipKeys.AddCommand.Execute(null);
        settings.MoreClipKeys.Rows[0].Hotkey = "Q";
        // A bare letter is refused as a clip key, the save stops with that message, and no engine
        // settings file is written.
        settings.SaveCommand.Execute(null);
        Assert.StartsWith("Fix the clip keys first.", settings.SavedMessage);
        Assert.False(File.Exists(AppPaths.EngineSettingsFile));

        settings.MoreClipKeys.Rows[0].Hotkey = "F8";
        // F8 is refused because it clashes with a hotkey already in use.
        Assert.Equal("F8: Already used by another hotkey.", settings.MoreClipKeys.FirstProblem);

        settings.SidePanelHotkey = "banana";
        Assert.NotNull(settings.SidePanelHotkeyProblem);
        // An unreadable side-panel hotkey gets a problem message and leaves the stored default
        // unchanged.
        Assert.Equal("Alt+Shift+C", desktop.SidePanelHotkey);
    }

    [AvaloniaFact]
    public void The_recording_height_is_capped_by_the_plan()
    {
        TestSetup.FreshHome();
        var settings = new SettingsViewModel(new EngineSettings(), DesktopSettings.Load(null), () => Task.CompletedTask)
        {
            Updates = null!, Notifications = null!, Feedback = null!,
        };
        settings.Resolution = settings.ResolutionOptions.First(o => o.Value == 2160);
        // Picking 2160 still sends 1080 to the engine, while 720 sits under the cap and passes
        // through unchanged.
        Assert.Equal(1080, settings.ToEngineSettings().Resolution);
        settings.Resolution = settings.ResolutionOptions.First(o => o.Value == 720);
        Assert.Equal(720, settings.ToEngineSettings().Resolution);
    }
}
