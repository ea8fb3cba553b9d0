namespace RenroLor.Desktop.Services.Stats;

/// <summary>
///     Which readouts the HUD should draw. The seven settings line up one-for-one with the rows of
///     the Stats page, and the HUD asks only for the ones on rather than drawing everything and
///     hiding the rest, because a hidden LibreHardwareMonitor query is still a query. It is a
///     record so a unit test can pin the mapping from setting to readout without allocating a
///     whole <c>AppSettings</c> just to answer one seven-boolean question.
/// </summary>
internal sealed record StatsChoice(
    bool Fps,
    bool Lows,
    bool Cpu,
    bool Gpu,
    bool GpuTemp,
    bool Vram,
    bool Ram);
