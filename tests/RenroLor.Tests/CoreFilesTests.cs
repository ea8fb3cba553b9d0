/*
 * Round-trips each shared file kind through its loader and saver in a fresh home: desktop settings
 * JSON, the engine cfg, clip sidecars, and clip keybinds both alone and per game. Each test writes
 * with one call and reads back with a fresh Load or Read, so a field lost in either direction
 * fails. Broken or foreign input is also fed in to check defaults, kept lines and refusals.
 */
using RenroLor.Desktop.Services;
using Xunit;

namespace RenroLor.Tests;

/// <summary>The files the app and the engine share: settings.json, renrolor.cfg, clip sidecars and clip keys.</summary>
public class CoreFilesTests
{
    [Fact]
    public void Desktop_settings_are_written_and_read_back()
    {
        var file = Path.Combine(TestSetup.FreshHome(), "settings.json");
        var first = DesktopSettings.Load(file);
        // WasNew is true when Load finds no file. The second Load after Save reports false.
        Assert.True(first.WasNew);
        first.ShareLimitMb = 50;
        first.ImportFolders.Add("/clips/shared");
        first.StatsOverlay.Corner = "bottom-right";
        first.Save();

        var again = DesktopSettings.Load(file);
        Assert.False(again.WasNew);
        Assert.Equal(50, again.ShareLimitMb);
        Assert.Equal(["/clips/shared"], again.ImportFolders);
        Assert.Equal("bottom-right", again.StatsOverlay.Corner);
    }

    [Fact]
    public void A_broken_file_gives_the_defaults()
    {
        var file = Path.Combine(TestSetup.FreshHome(), "settings.json");
        File.WriteAllText(file, "{ not json");
        // Unparsable JSON gives the defaults instead of a throw, and the default ShareLimitMb is
        // 10.
        Assert.Equal(10, DesktopSettings.Load(file).ShareLimitMb);
    }

    [Fact]
    public void Engine_settings_are_written_and_read_back_keeping_other_lines()
    {
        var cfg = Path.Combine(TestSetup.FreshHome(), "renrolor.cfg");
        // The comment and hud_scale lines must survive Save, and hud_scale must stay readable
        // through HudScales afterwards.
        File.WriteAllText(cfg, "# mine\nhud_scale = valorant 120\nfps = 30\n");
        var settings = EngineSettings.Load(cfg);
        Assert.Equal(30, settings.Fps);
        // The file has no resolution line, so Resolution loads as 0.
        Assert.Equal(0, settings.Resolution);

        settings.Resolution = 1440;
        settings.Volumes["mic"] = 150;
        settings.MutedAudio = ["discord"];
        settings.MoreClipHotkeys = [new ClipKeybind("Alt+F8", 15)];
        settings.AutoClipEvents = ["kill", "death"];
        settings.Save(cfg);

        var text = File.ReadAllText(cfg);
        Assert.Contains("# mine", text);
        Assert.Contains("hud_scale = valorant 120", text);
        var back = EngineSettings.Load(cfg);
        Assert.Equal(1440, back.Resolution);
        Assert.Equal(150, back.VolumeOf("mic"));
        Assert.True(back.IsMuted("discord"));
        Assert.Equal([new ClipKeybind("Alt+F8", 15)], back.MoreClipHotkeys);
        Assert.Equal(["kill", "death"], back.AutoClipEvents);
        Assert.Equal(120, HudScales.For(cfg, "valorant"));
    }

    [Fact]
    public void A_clip_sidecar_is_written_and_read_back()
    {
        var clip = Path.Combine(TestSetup.FreshHome(), "Valorant_2026-12-10_18-00-00.mp4");
        var meta = new ClipMetadata { Game = "Valorant", Seconds = 30, Trigger = "auto", Favorite = true };
        meta.Events.Add(new ClipEvent { Type = "kill", Time = 12.5, Text = "ELIMINATED" });
        ClipMetadataFile.WriteSidecar(clip, meta);

        var back = ClipMetadataFile.Read(clip)!;
        Assert.Equal("Valorant", back.Game);
        Assert.True(back.Favorite);
        // Trigger was "auto" when written, and the read-back reports IsAutomatic.
        Assert.True(back.IsAutomatic);
        Assert.Equal(12.5, Assert.Single(back.Events).Time);
        // A path that has no sidecar reads as null.
        Assert.Null(ClipMetadataFile.Read(clip + ".other.mp4"));
    }

    [Fact]
    public void Clip_keys_are_parsed_and_wrong_ones_refused()
    {
        // Only two of the four entries survive Parse: Q is a bare letter, which Problem refuses
        // below, and F10 has "none" for its seconds.
        Assert.Equal([new ClipKeybind("Alt+F8", 15), new ClipKeybind("Shift+F9", 60)],
            ClipKeybinds.Parse("Alt+F8 15, Shift+F9 60, Q 10, F10 none"));
        // Ctrl+Shift+F8 has no problem. An empty key, a bare letter and two function keys joined
        // each get one.
        Assert.Null(ClipKeybinds.Problem("Ctrl+Shift+F8"));
        Assert.NotNull(ClipKeybinds.Problem(""));
        Assert.NotNull(ClipKeybinds.Problem("Q"));
        Assert.NotNull(ClipKeybinds.Problem("F8+F9"));
        // Normalize ignores case and modifier order, so both spellings give the same string.
        Assert.Equal(ClipKeybinds.Normalize("shift+ctrl+f8"), ClipKeybinds.Normalize("Ctrl+Shift+F8"));
    }

    [Fact]
    public void A_game_keeps_its_own_clip_keys_until_they_are_removed()
    {
        var cfg = Path.Combine(TestSetup.FreshHome(), "renrolor.cfg");
        // A game with no saved keys reads as null, not as an empty list. Saving null for it
        // removes its entry again.
        Assert.Null(ClipKeybinds.LoadForGame(cfg, "valorant"));
        ClipKeybinds.SaveForGame(cfg, "valorant", [new ClipKeybind("Alt+F8", 20)]);
        Assert.Equal([new ClipKeybind("Alt+F8", 20)], ClipKeybinds.LoadForGame(cfg, "valorant"));
        // Keys saved for valorant do not show up for another game.
        Assert.Null(ClipKeybinds.LoadForGame(cfg, "overwatch"));
        ClipKeybinds.SaveForGame(cfg, "valorant", null);
        Assert.Null(ClipKeybinds.LoadForGame(cfg, "valorant"));
    }
}
