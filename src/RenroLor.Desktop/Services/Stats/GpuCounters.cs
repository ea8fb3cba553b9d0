using System.Globalization;
using System.Text.RegularExpressions;

namespace RenroLor.Desktop.Services.Stats;

/// <summary>
///     One GPU as the "GPU Engine" performance counter names it. Windows publishes the adapter
///     inside the instance name rather than as a property, so the LUID, the physical adapter and
///     the engine all come out of one string.
/// </summary>
internal readonly record struct GpuInstance(long Luid, int Physical, int Engine);

/// <summary>
///     Parses <c>GPU Engine</c> instance names and aggregates their utilisation. The name format,
///     observed on a live machine rather than taken from a header, is
///     <c>pid_1234_luid_0x00000000_0x0001A2B3_phys_0_eng_0_engtype_3D</c>. The two LUID halves are
///     hex and <c>phys</c> and <c>eng</c> are decimal, which is why the groups are parsed with
///     different radixes and why getting that wrong would silently key the map by a number nothing
///     else could look up.
/// </summary>
internal static partial class GpuCounters
{
    /// <summary>
    /// Unanchored, so the pid prefix and engtype suffix are passed over. Each LUID half is capped
    /// at eight hex digits so it always fits a uint.
    /// </summary>
    [GeneratedRegex(@"luid_0x([0-9A-Fa-f]{1,8})_0x([0-9A-Fa-f]{1,8})_phys_(\d+)(?:_eng_(\d+))?")]
    private static partial Regex InstanceRegex();

    /// <summary><c>null</c> for a name that carries no LUID and physical adapter.</summary>
    public static GpuInstance? Parse(string name)
    {
        Match match = InstanceRegex().Match(name);
        if (!match.Success)
        {
            return null;
        }
        uint high = uint.Parse(match.Groups[1].ValueSpan, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        uint low = uint.Parse(match.Groups[2].ValueSpan, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        // Physical adapter index. Most machines show 3D on phys_0; hybrid laptops show it on 1
        // while phys_0 carries only Copy / Video*, which would make a phys-keyed match read 0%.
        int physical = int.Parse(match.Groups[3].ValueSpan, CultureInfo.InvariantCulture);
        // Some counters repeat the adapter without an eng; LUID+phys still identifies which GPU.
        int engine = match.Groups[4].Success ? int.Parse(match.Groups[4].ValueSpan, CultureInfo.InvariantCulture) : -1;
        return new GpuInstance(Luid(high, low), physical, engine);
    }

    /// <summary>
    /// low is a uint, so it ORs in without sign extension. For example, 0x00000000 and 0x0001A2B3
    /// give 107187. A high half with its top bit set makes the result negative.
    /// </summary>
    public static long Luid(uint high, uint low) => ((long)high << 32) | low;

    /// <summary>
    ///     Busiest 3D engine per adapter, keyed by LUID alone so a hybrid laptop's display adapter
    ///     lines up with its NVML adapter, which always reports <c>phys_0</c>. Summing engines
    ///     instead would read past 100% the moment a frame holds the graphics and compute queues
    ///     together, which is the common case, so the honest figure is the busiest engine.
    /// </summary>
    public static Dictionary<long, double> Busiest(IEnumerable<(string Name, double Value)> engines)
    {
        Dictionary<GpuInstance, double> sums = [];
        foreach ((string name, double value) in engines)
        {
            // Non-finite readings are dropped here, but unlike MemoryInUse a negative one is not.
            if (Parse(name) is not { } queue || !double.IsFinite(value))
            {
                continue;
            }
            // The key leaves out the pid, so every process running on the same LUID, phys and
            // engine adds into one sum.
            sums[queue] = sums.GetValueOrDefault(queue) + value;
        }
        // Several engine queues can claim the same physical adapter, and a hybrid laptop can
        // report the same display LUID under more than one phys; the busiest of those wins.
        Dictionary<long, double> byAdapter = [];
        foreach ((GpuInstance queue, double value) in sums)
        {
            // Each engine sum is capped at 100 before the comparison. The missing-key default of 0
            // means an adapter with only negative sums reads 0.
            byAdapter[queue.Luid] = Math.Max(byAdapter.GetValueOrDefault(queue.Luid), Math.Min(value, 100));
        }
        return byAdapter;
    }

    /// <summary>
    ///     Memory in use per adapter, keyed by LUID and summed over every entry that names it.
    ///     Negative or non-finite readings are skipped.
    /// </summary>
    public static Dictionary<long, long> MemoryInUse(IEnumerable<(string Name, double Value)> adapters)
    {
        Dictionary<long, long> inUse = [];
        foreach ((string name, double value) in adapters)
        {
            if (Parse(name) is not { } adapter || !double.IsFinite(value) || value < 0)
            {
                continue;
            }
            // The cast drops any fractional byte. Input that parses to nothing gives an empty map,
            // not zeros.
            inUse[adapter.Luid] = inUse.GetValueOrDefault(adapter.Luid) + (long)value;
        }
        return inUse;
    }
}
