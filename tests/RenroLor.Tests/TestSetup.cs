using Avalonia;
using Avalonia.Headless;
using RenroLor.Desktop;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(RenroLor.Tests.TestSetup))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenroLor.Tests;

/// <summary>The app as the program builds it, on Avalonia's headless platform; and a fresh home for each test's files.</summary>
public static class TestSetup
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false }).WithInterFont();

    /// <summary>Points the user's data and videos folders at a new empty folder, and returns it.</summary>
    public static string FreshHome()
    {
        var home = Path.Combine(Path.GetTempPath(), "renrolor-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, ".local", "share"));
        Environment.SetEnvironmentVariable("XDG_VIDEOS_DIR", Path.Combine(home, "Videos"));
        return home;
    }
}
