/*
 * Covers two parts of the shell that lie outside the main window. A link sent by a second launch
 * through InstanceChannel reaches the listener and opens the page it names. The stats overlay
 * turns the chosen stats into labelled rows with warn and bad levels.
 */
using Avalonia.Headless.XUnit;
using RenroLor.Desktop.Services;
using RenroLor.Desktop.Services.Stats;
using RenroLor.Desktop.ViewModels;
using Xunit;

namespace RenroLor.Tests;

/// <summary>The parts of the shell outside the main window: the second launch's hand-over and the stats overlay.</summary>
public class ShellPartsTests
{
    [AvaloniaFact]
    public void A_link_handed_over_by_a_second_launch_opens_its_page()
    {
        TestSetup.FreshHome();
        using var main = new MainViewModel(true);   // a fresh install, which takes an invite code
        using var quit = new CancellationTokenSource();
        string? received = null;
        InstanceChannel.Listen(message => received = message, quit.Token);

        // Sending is retried for up to 3 s, since the listener may not be accepting yet; the test
        // then waits up to 5 s for the message to arrive.
        TestSetup.Pump(() => InstanceChannel.TrySend("renrolor://invite/ABCD2345"), 3000);
        TestSetup.Pump(() => received != null, 5000);
        quit.Cancel();
        Assert.Equal("renrolor://invite/ABCD2345", received);

        // An invite link opens the Friends page with the code filled in, and a squad join link
        // opens the Squad page.
        main.OpenLink(received!);
        Assert.Same(main.Friends, main.CurrentPage);
        Assert.Equal("ABCD2345", main.Invite.CodeInput);
        main.OpenLink("renrolor://squad/join/SQD42");
        Assert.Same(main.Squad, main.CurrentPage);
    }

    [AvaloniaFact]
    public void The_overlay_rows_follow_the_chosen_stats_and_their_levels()
    {
        var overlay = new StatsOverlayViewModel();
        // 3L << 30 is 3 GiB used out of 4 GiB, and it shows as "3.0G".
        var stats = new GameStats { Frames = FrameTiming.Ok, Fps = 45, CpuPercent = 97, RamUsed = 3L << 30, RamTotal = 4L << 30 };
        overlay.Show(stats, new StatsChoice(Fps: true, Lows: false, Cpu: true, Gpu: false, GpuTemp: false, Vram: false, Ram: true));
        Assert.Equal(["FPS", "CPU", "RAM"], overlay.Items.Select(i => i.Label));
        // At 45 fps the FPS row warns but is not bad, and at 97% the CPU row is at least at warn.
        Assert.Equal(("45", true, false), (overlay.Items[0].Value, overlay.Items[0].IsWarn, overlay.Items[0].IsBad));
        Assert.True(overlay.Items[1].IsBad || overlay.Items[1].IsWarn);
        Assert.Equal("3.0G", overlay.Items[2].Value);

        // When frame timing needs a permission, the FPS value shows as OFF.
        overlay.Show(stats with { Frames = FrameTiming.NeedsPermission }, new StatsChoice(true, false, false, false, false, false, false));
        Assert.Equal("OFF", Assert.Single(overlay.Items).Value);
    }
}
