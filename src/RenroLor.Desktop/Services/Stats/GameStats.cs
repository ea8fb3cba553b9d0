namespace RenroLor.Desktop.Services.Stats;

/// <summary>
///     One reading of how the machine is doing. Each figure carries its own <c>Nullable</c>
///     because a strange machine may not hand every counter over, and <see cref="StatsReadouts.For" />
///     turns "not there" into <c>--</c> rather than throwing or reading as zero. Zero is a real
///     reading here, an idle GPU or a 0G VRAM pool, and must stay distinct from never sampled.
/// </summary>
internal sealed record GameStats
{
    /// <summary>
    ///     <see cref="FrameTiming.NeedsPermission" /> means the ETW session could not be opened,
    ///     which on a stock Windows install is the normal case: the kernel only lets an
    ///     administrator touch a game's frame stream, so FPS is parked much like the GSI port is.
    /// </summary>
    public FrameTiming Frames { get; init; }

    /// <summary>
    /// Frames per second. Under 30 colours the FPS line red and under 55 amber, and this same
    /// figure is what the 1% low is judged against.
    /// </summary>
    public double? Fps { get; init; }
    public double? OnePercentLow { get; init; }
    public double? CpuPercent { get; init; }
    public double? GpuPercent { get; init; }
    public double? GpuCelsius { get; init; }

    /// <summary>
    ///     VRAM and RAM are read directly in bytes, not as a percentage. The Performance screen
    ///     shows them against the pool they are drawn from (which GPU, how much RAM), and that
    ///     label is the whole point of having the screen, so the proto does the division.
    /// </summary>
    public long? VramUsed { get; init; }

    /// <summary>
    /// A null, zero or negative total leaves the VRAM or RAM line at Normal colour whatever is in
    /// use, since no share can be taken.
    /// </summary>
    public long? VramTotal { get; init; }
    public long? RamUsed { get; init; }
    public long? RamTotal { get; init; }
}
