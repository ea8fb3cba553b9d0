using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Themes.Fluent;
using RenroLor.Desktop.Services;

namespace RenroLor.Desktop;

internal static class Program
{
    /// <summary>
    /// Passed ahead of the relaunch after an update: "--after-update &lt;pid&gt;".
    /// The new copy waits for &lt;pid&gt; (the old process, already on its way out)
    /// before starting.
    /// </summary>
    internal const string AfterUpdateArg = "--after-update";

    internal static bool StartedAfterUpdate { get; private set; }

    [STAThread]
    public static int Main(string[] args)
    {
        // The marker counts only when it comes first and a pid follows. Both are stripped so the
        // remaining arguments reach the app as usual.
        if (args is [AfterUpdateArg, var pid, ..])
        {
            StartedAfterUpdate = true;
            args = args[2..];
            // Waiting comes before taking the mutex, which the old process holds until it exits.
            // This lets the new copy come up as the first instance.
            WaitForExit(pid);
        }

        // One instance only. A second launch hands its argument to the first
        // (a clip file to import, or a renrolor:// link to open) and exits.
        using var instance = new Mutex(true, "Local\\RenroLor.Desktop", out var first);
        if (!first)
        {
            // With no argument an empty string is sent. The first instance then only brings its
            // window forward.
            InstanceChannel.TrySend(args.FirstOrDefault() ?? "");
            return 0;
        }

        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    /// <summary>
    /// Lets the previous instance finish exiting before this one starts,
    /// waiting at most 30 seconds.
    /// </summary>
    private static void WaitForExit(string pid)
    {
        // A pid that isn't a number means there's nothing to wait for.
        if (!int.TryParse(pid, out var id))
        {
            return;
        }

        try
        {
            using var old = Process.GetProcessById(id);
            // Returns after 30 seconds even if the old process is still running.
            old.WaitForExit(TimeSpan.FromSeconds(30));
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
        {
            // Already gone, or the pid is stale: nothing left to wait for.
        }
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
