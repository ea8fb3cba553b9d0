using System.Globalization;
using System.Runtime.InteropServices;

namespace RenroLor.Desktop.Services;

/// <summary>
/// How much memory the replay buffer takes: the buffer's seconds at the recording's bit rate,
/// held in RAM until a clip is saved.
/// </summary>
internal static partial class ReplayMemory
{
    internal sealed record Advice(ReplayAdviceLevel Level, string Text);

    /// <summary>The main monitor's height and refresh rate; 1080 at 60 Hz where they can't be asked.</summary>
    public static (int Height, int RefreshRate) MainMonitor()
    {
        if (!OperatingSystem.IsWindows())
            return (1080, 60);
        var dc = GetDC(0);
        try
        {
            var height = GetSystemMetrics(1);        // SM_CYSCREEN
            var refresh = GetDeviceCaps(dc, 116);    // VREFRESH
            return (height > 0 ? height : 1080, refresh > 1 ? refresh : 60);
        }
        finally
        {
            ReleaseDC(0, dc);
        }
    }

    /// <summary>This PC's memory and logical processors.</summary>
    public static (long Bytes, int LogicalProcessors) ThisPc() =>
        (GC.GetGCMemoryInfo().TotalAvailableMemoryBytes, Environment.ProcessorCount);

    /// <summary>What a buffer of this length costs, as a share of this PC's memory.</summary>
    /// <param name="mbps">The bit rate; 0 is the engine's own choice, estimated from the frame.</param>
    public static Advice? For(int bufferSec, int frameHeight, int fps, int mbps, long memory, int cores)
    {
        if (bufferSec <= 0 || memory <= 0)
            return null;
        var rate = mbps > 0 ? mbps : AutoMbps(frameHeight, fps);
        var bytes = (long)bufferSec * rate * 1_000_000 / 8;
        var share = (double)bytes / memory;
        var size = string.Create(CultureInfo.InvariantCulture, $"{bytes / 1e9:0.0} GB");
        var level = share switch
        {
            < 0.05 => ReplayAdviceLevel.Expected,
            < 0.10 => ReplayAdviceLevel.Noted,
            < 0.25 => ReplayAdviceLevel.Caution,
            _ => ReplayAdviceLevel.OutOfBounds,
        };
        var text = level switch
        {
            ReplayAdviceLevel.Expected => $"It takes about {size} of memory.",
            ReplayAdviceLevel.Noted => $"It takes about {size} of memory, {share:P0} of this PC's.",
            ReplayAdviceLevel.Caution => $"It takes about {size}, {share:P0} of this PC's memory: games may slow down.",
            _ => $"It would take about {size}, {share:P0} of this PC's memory. Shorten the buffer or lower the quality.",
        };
        // A few threads can't encode high frame rates and still run the game smoothly.
        if (cores < 4 && fps > 60 && level < ReplayAdviceLevel.Caution)
            return new Advice(ReplayAdviceLevel.Caution, text + $" {fps} fps on {cores} threads may stutter.");
        return new Advice(level, text);
    }

    /// <summary>The engine's automatic rate: about 0.15 bits a pixel, for a 16:9 frame.</summary>
    private static int AutoMbps(int height, int fps) =>
        Math.Max(4, (int)(height * (height * 16 / 9) * (long)fps * 0.15 / 1_000_000));

    [LibraryImport("user32.dll")]
    private static partial nint GetDC(nint hwnd);

    [LibraryImport("user32.dll")]
    private static partial int ReleaseDC(nint hwnd, nint dc);

    [LibraryImport("user32.dll")]
    private static partial int GetSystemMetrics(int index);

    [LibraryImport("gdi32.dll")]
    private static partial int GetDeviceCaps(nint dc, int index);
}
