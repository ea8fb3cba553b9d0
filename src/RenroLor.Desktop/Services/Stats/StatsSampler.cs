using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace RenroLor.Desktop.Services.Stats;

/// <summary>
/// Reads the machine once a second for the stats overlay: CPU, GPU and its memory from Windows'
/// performance counters, RAM from the system. Frame timing needs Windows' permission
/// (<see cref="FrameTimingAccess"/>); without it, or where the counters are missing, a figure stays
/// empty rather than reading zero.
/// </summary>
internal sealed partial class StatsSampler(Action<GameStats> onStats) : IDisposable
{
    private Timer? _timer;
    private bool _timingChecked;
    private object? _cpu;

    public event Action<FrameTiming>? FrameTimingChecked;

    public bool Running => _timer != null;

    public void Start()
    {
        if (_timer != null) return;
        _timer = new Timer(_ => Sample(), null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    public void Dispose()
    {
        Stop();
        (_cpu as IDisposable)?.Dispose();
    }

    private void Sample()
    {
        if (!OperatingSystem.IsWindows())
        {
            Report(FrameTiming.Unavailable);
            onStats(new GameStats { Frames = FrameTiming.Unavailable });
            return;
        }

        onStats(SampleWindows());
    }

    [SupportedOSPlatform("windows")]
    private GameStats SampleWindows()
    {
        // Frame times come from an ETW session this build does not open; permission decides what
        // the overlay says about it.
        var frames = FrameTimingAccess.Allowed() ? FrameTiming.Unavailable : FrameTiming.NeedsPermission;
        Report(frames);
        var (ramUsed, ramTotal) = Memory();
        return new GameStats
        {
            Frames = frames,
            CpuPercent = Try(Cpu),
            GpuPercent = Try<double>(() => GpuCounters.Busiest(Read("GPU Engine", "Utilization Percentage")).Values.DefaultIfEmpty().Max()),
            VramUsed = Try(() => (long?)GpuCounters.MemoryInUse(Read("GPU Adapter Memory", "Dedicated Usage")).Values.DefaultIfEmpty().Max()),
            RamUsed = ramUsed,
            RamTotal = ramTotal,
        };
    }

    private void Report(FrameTiming timing)
    {
        if (_timingChecked) return;
        _timingChecked = true;
        FrameTimingChecked?.Invoke(timing);
    }

    [SupportedOSPlatform("windows")]
    private double? Cpu()
    {
        var counter = (PerformanceCounter)(_cpu ??= new PerformanceCounter("Processor", "% Processor Time", "_Total"));
        return counter.NextValue();
    }

    [SupportedOSPlatform("windows")]
    private static IEnumerable<(string Name, double Value)> Read(string category, string counter)
    {
        var data = new PerformanceCounterCategory(category).ReadCategory();
        return data.Contains(counter)
            ? data[counter].Values.Cast<InstanceData>().Select(i => (i.InstanceName, (double)i.RawValue)).ToList()
            : [];
    }

    private static T? Try<T>(Func<T?> read) where T : struct
    {
        try { return read(); }
        catch (Exception e) when (e is InvalidOperationException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or PlatformNotSupportedException)
        {
            return null;
        }
    }

    private static (long? Used, long? Total) Memory()
    {
        var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        return GlobalMemoryStatusEx(ref status)
            ? ((long)(status.TotalPhys - status.AvailPhys), (long)status.TotalPhys)
            : (null, null);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GlobalMemoryStatusEx(ref MemoryStatusEx status);
}

/// <summary>
/// Windows lets only administrators and the Performance Log Users group read a game's frame times.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class FrameTimingAccess
{
    private const string Group = "Performance Log Users";

    public static bool Allowed()
    {
        var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
        return principal.IsInRole(WindowsBuiltInRole.Administrator)
            || principal.IsInRole(new SecurityIdentifier(WellKnownSidType.BuiltinPerformanceLoggingUsersSid, null));
    }

    /// <summary>Adds this user to the group, with Windows asking for an administrator's yes; the error, or null.</summary>
    public static async Task<string?> RequestAsync()
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo("net.exe", $"localgroup \"{Group}\" \"{Environment.UserDomainName}\\{Environment.UserName}\" /add")
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            });
            if (process == null) return "Windows didn't start the change.";
            await process.WaitForExitAsync();
            return process.ExitCode == 0 ? null : $"Windows refused the change (code {process.ExitCode}).";
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            return e.NativeErrorCode == 1223 ? "The permission wasn't given." : e.Message;
        }
    }
}
