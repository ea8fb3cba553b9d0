using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using RenroLor.Desktop;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(RenroLor.Tests.TestSetup))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenroLor.Tests;

/// <summary>The app as the program builds it, on Avalonia's headless platform; and a fresh home for each test's files.</summary>
public static class TestSetup
{
    /// <summary>
    /// Real Skia drawing, not headless drawing, so text and layout measure as in the app.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false }).WithInterFont();

    /// <summary>Points the user's data and videos folders at a new empty folder, and returns it.</summary>
    public static string FreshHome()
    {
        var home = Path.Combine(Path.GetTempPath(), "renrolor-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        // HOME and the XDG folders redirect the app's paths; a new folder per test keeps files
        // apart, and tests run one at a time because these variables are process-wide.
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, ".local", "share"));
        Environment.SetEnvironmentVariable("XDG_VIDEOS_DIR", Path.Combine(home, "Videos"));
        return home;
    }

    /// <summary>Runs the app's dispatcher, timers and all, until the condition holds or the time is up.</summary>
    public static void Pump(Func<bool> until, int milliseconds = 8000)
    {
        using var stop = new CancellationTokenSource(milliseconds);
        // Checks every 20 ms at background priority; cancelling stops the main loop.
        var check = new DispatcherTimer(TimeSpan.FromMilliseconds(20), DispatcherPriority.Background, (_, _) =>
        {
            if (until()) stop.Cancel();
        });
        check.Start();
        // Returns on the condition or on timeout alike, so callers assert afterwards.
        Dispatcher.UIThread.MainLoop(stop.Token);
        check.Stop();
    }

    /// <summary>A short clip with picture and sound, made with ffmpeg as the stand-in engine makes its clips.</summary>
    public static string MakeClip(string path, int seconds = 2)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A test pattern at 320x180, 30 fps, and a sine tone, cut to the given seconds; -y
        // overwrites an existing file.
        using var ffmpeg = System.Diagnostics.Process.Start("ffmpeg", ["-y", "-loglevel", "error", "-f", "lavfi", "-i", "testsrc2=size=320x180:rate=30",
            "-f", "lavfi", "-i", "sine", "-t", seconds.ToString(), "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest", path])!;
        // The file is complete only once ffmpeg exits.
        ffmpeg.WaitForExit();
        return path;
    }
}
