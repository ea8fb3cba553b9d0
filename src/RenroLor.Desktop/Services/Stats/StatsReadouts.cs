using System.Globalization;

namespace RenroLor.Desktop.Services.Stats;

/// <summary>
///     Turns a <see cref="GameStats" /> reading into the lines the HUD draws, and colours each one.
///     Pure: no window, no Dispatcher, no LibreHardwareMonitor, so the figures and the thresholds
///     are pinned against a test instead of being checked by starting a game.
/// </summary>
internal static class StatsReadouts
{
    /// <summary>
    ///     What a figure shows when the machine did not report one. A single shared string so the
    ///     preview, the Performance page and the HUD could never drift onto three spellings of
    ///     "not available".
    /// </summary>
    public const string None = "--";

    public static IReadOnlyList<StatReadout> For(GameStats stats, StatsChoice show)
    {
        // The capacity matches the seven choices, and the order of these checks is the order the
        // lines appear on screen.
        List<StatReadout> lines = new(7);
        if (show.Fps)
        {
            // With no source for frame timing the FPS pick did nothing at all and the HUD opened
            // on a lone divider. Say it is off, the way the GSI port is shown off on screen.
            string fps = stats.Frames == FrameTiming.NeedsPermission ? "OFF" : Whole(stats.Fps);
            // The colour follows Fps even when the text reads OFF. 29.6 shows as 30 but is still
            // Bad because the test uses the unrounded figure.
            lines.Add(new StatReadout("FPS", fps, stats.Fps is { } value && value < 30 ? StatLevel.Bad :
                stats.Fps is { } less && less < 55 ? StatLevel.Warn : StatLevel.Normal));
        }
        if (show.Lows)
        {
            lines.Add(new StatReadout("1% LOW",
                stats.Frames == FrameTiming.NeedsPermission ? "OFF" : Whole(stats.OnePercentLow),
                Low(stats)));
        }
        if (show.Cpu)
        {
            lines.Add(new StatReadout("CPU", Percent(stats.CpuPercent), Load(stats.CpuPercent)));
        }
        if (show.Gpu)
        {
            // GPU load is never coloured, unlike CPU.
            lines.Add(new StatReadout("GPU", Percent(stats.GpuPercent), StatLevel.Normal));
        }
        if (show.GpuTemp)
        {
            lines.Add(new StatReadout("GPU °C", Whole(stats.GpuCelsius), Heat(stats.GpuCelsius)));
        }
        if (show.Vram)
        {
            lines.Add(new StatReadout("VRAM", Gigabytes(stats.VramUsed), Share(stats.VramUsed, stats.VramTotal)));
        }
        if (show.Ram)
        {
            lines.Add(new StatReadout("RAM", Gigabytes(stats.RamUsed), Share(stats.RamUsed, stats.RamTotal)));
        }
        return lines;
    }

    /// <summary>
    ///     Rounded, never floored: 59.6 FPS reads as 60.
    /// </summary>
    private static string Whole(double? value) =>
        value is not { } figure || !double.IsFinite(figure) ? None : Math.Round(figure).ToString("0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Rounding comes before the clamp, so 100.4 reads 100% and -5 reads 0%.
    /// </summary>
    private static string Percent(double? value) =>
        value is not { } figure || !double.IsFinite(figure) ? None :
        Math.Clamp(Math.Round(figure), 0, 100).ToString("0", CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// Binary gigabytes: 1,610,612,736 bytes reads 1.5G.
    /// </summary>
    private static string Gigabytes(long? bytes) =>
        bytes is not { } held || held < 0 ? None : (held / (double)(1L << 30)).ToString("0.0", CultureInfo.InvariantCulture) + "G";

    /// <summary>
    ///     The test a low is judged against: clearly below what the game is drawing is the whole
    ///     point of the 1% low. Below 30 on its own is red regardless, because 30 is the line an
    ///     eye can see rather than a percentage of the average.
    /// </summary>
    private static StatLevel Low(GameStats stats)
    {
        if (stats is not { OnePercentLow: { } low, Fps: { } fps and > 0 })
        {
            return StatLevel.Normal;
        }
        // With fps 60, a low of 25 or 29 is Bad, 35 is Warn (under 42), and 45 is Normal.
        return low < 30 || low < fps * 0.5 ? StatLevel.Bad : low < fps * 0.7 ? StatLevel.Warn : StatLevel.Normal;
    }

    /// <summary>
    /// A null or NaN reading matches neither pattern, so it stays Normal.
    /// </summary>
    private static StatLevel Load(double? percent) =>
        percent is >= 95 ? StatLevel.Bad : percent is >= 85 ? StatLevel.Warn : StatLevel.Normal;

    private static StatLevel Heat(double? celsius) =>
        celsius is >= 87 ? StatLevel.Bad : celsius is >= 80 ? StatLevel.Warn : StatLevel.Normal;

    /// <summary>
    /// The product is a double. A pool of 8G with 7.7G held is 96%, which is Bad.
    /// </summary>
    private static StatLevel Share(long? used, long? total) => used is { } held && total is { } pool && pool > 0
        ? held >= pool * 0.95 ? StatLevel.Bad : held >= pool * 0.85 ? StatLevel.Warn : StatLevel.Normal
        : StatLevel.Normal;
}
