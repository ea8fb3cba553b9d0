using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Session;

namespace RenroLor.Desktop.Services.Stats;

/// <summary>
/// Reads the machine once a second for the stats overlay: CPU, GPU and its memory from Windows'
/// performance counters, RAM from the system, the GPU's temperature and memory size from NVIDIA's
/// NVML, and the game's frames from an ETW session on its Present calls. Frame timing needs Windows'
/// permission (<see cref="FrameTimingAccess"/>); without it, or where the counters are missing, a
/// figure stays empty rather than reading zero.
/// </summary>
internal sealed partial class StatsSampler(Action<GameStats> onStats) : IDisposable
{
    private const double LowWindowMs = 10_000; // how far back the 1% low looks

    // DXGI (Direct3D 10 to 12) and Direct3D 9 log every Present; these are their Present_Start events.
    private static readonly (Guid Provider, int Id)[] PresentStarts =
        [(new Guid("CA11C036-0102-4A2D-A6AD-F03CFED5D3C9"), 42), (new Guid("783ACA0A-790E-4D7F-8451-AA850511C6B9"), 1)];

    private Timer? _timer;
    private bool _timingChecked;
    private object? _cpu;
    private TraceEventSession? _frameSession;
    private FrameTiming? _framesOpened;          // Ok while the session runs, Unavailable once it couldn't open
    private readonly Queue<(int Process, double At)> _presents = new(); // Present calls, in ms on the session's clock
    private bool? _nvml;

    public event Action<FrameTiming>? FrameTimingChecked;

    public bool Running => _timer != null;

    public void Start()
    {
        if (_timer != null) return;
        _timer = new Timer(_ => Sample());
        _timer.Change(TimeSpan.Zero, TimeSpan.FromSeconds(1)); // set before the first reading, which a stop is judged by
    }

    public void Stop()
    {
        TraceEventSession? session;
        lock (_presents)
        {
            _timer?.Dispose();
            _timer = null;
            (session, _frameSession, _framesOpened) = (_frameSession, null, null);
            _presents.Clear();
        }
        session?.Dispose(); // outside the lock, which the session's reading thread may be waiting on
    }

    public void Dispose()
    {
        Stop();
        (_cpu as IDisposable)?.Dispose();
        if (_nvml == true && OperatingSystem.IsWindows()) nvmlShutdown();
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
        var frames = FrameTimingAccess.Allowed() ? OpenFrames() : FrameTiming.NeedsPermission;
        Report(frames);
        var (fps, low) = frames == FrameTiming.Ok ? FrameRates() : (null, null);
        var (celsius, vramTotal) = Nvidia();
        var (ramUsed, ramTotal) = Memory();
        return new GameStats
        {
            Frames = frames,
            Fps = fps,
            OnePercentLow = low,
            GpuCelsius = celsius,
            VramTotal = vramTotal,
            CpuPercent = Try(Cpu),
            GpuPercent = Try<double>(() => GpuCounters.Busiest(Read("GPU Engine", "Utilization Percentage")).Values.DefaultIfEmpty().Max()),
            VramUsed = Try(() => (long?)GpuCounters.MemoryInUse(Read("GPU Adapter Memory", "Dedicated Usage")).Values.DefaultIfEmpty().Max()),
            RamUsed = ramUsed,
            RamTotal = ramTotal,
        };
    }

    /// <summary>Opens the real-time ETW session on Present calls once; Unavailable when Windows won't open it.</summary>
    [SupportedOSPlatform("windows")]
    private FrameTiming OpenFrames()
    {
        lock (_presents)
        {
            if (_framesOpened is { } known) return known;
            if (_timer is null) return FrameTiming.Unavailable; // stopped while this sample ran
            try
            {
                var session = new TraceEventSession("RenroLor-Frames");
                foreach (var (provider, _) in PresentStarts) session.EnableProvider(provider, TraceEventLevel.Verbose);
                session.Source.AllEvents += OnEvent;
                new Thread(() => session.Source.Process()) { IsBackground = true, Name = "Frame timing" }.Start();
                (_frameSession, _framesOpened) = (session, FrameTiming.Ok);
            }
            catch (Exception e) when (e is UnauthorizedAccessException or COMException or InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                _framesOpened = FrameTiming.Unavailable;
            }
            return _framesOpened.Value;
        }
    }

    private void OnEvent(TraceEvent e)
    {
        if (!PresentStarts.Contains((e.ProviderGuid, (int)e.ID))) return;
        lock (_presents)
        {
            _presents.Enqueue((e.ProcessID, e.TimeStampRelativeMSec));
            while (_presents.Peek().At < e.TimeStampRelativeMSec - LowWindowMs) _presents.Dequeue();
        }
    }

    /// <summary>
    /// The process in front: its frames in the last second, and the 1% low, the rate of its slowest
    /// 1% of frames over the last seconds. Both null while it presents nothing.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private (double? Fps, double? Low) FrameRates()
    {
        var process = Win32.ForegroundProcessId();
        double now;
        double[] times;
        lock (_presents)
        {
            now = _presents.Count > 0 ? _presents.Max(p => p.At) : 0;
            times = _presents.Where(p => p.Process == process).Select(p => p.At).Order().ToArray();
        }
        if (times.Length < 2) return (null, null);
        var frames = times.Zip(times.Skip(1), (a, b) => b - a).Order().ToArray();
        var slowest = frames[(int)Math.Ceiling(frames.Length * 0.99) - 1];
        return (times.Count(t => t > now - 1000), slowest > 0 ? 1000 / slowest : null);
    }

    /// <summary>
    /// Temperature and memory size of the NVIDIA GPU holding the most memory, the one the game draws
    /// on, from NVML where the driver installed it; nulls without it.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private (double? Celsius, long? Total) Nvidia()
    {
        try
        {
            _nvml ??= nvmlInit_v2() == 0;
            if (_nvml != true || nvmlDeviceGetCount_v2(out var count) != 0) return (null, null);
            (double? Celsius, long? Total, ulong Used) busiest = (null, null, 0);
            for (uint i = 0; i < count; i++)
            {
                if (nvmlDeviceGetHandleByIndex_v2(i, out var device) != 0 || nvmlDeviceGetMemoryInfo(device, out var memory) != 0
                    || (busiest.Total != null && memory.Used <= busiest.Used)) continue;
                busiest = (nvmlDeviceGetTemperature(device, 0, out var celsius) == 0 ? celsius : null, (long)memory.Total, memory.Used);
            }
            return (busiest.Celsius, busiest.Total);
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            _nvml = false;
            return (null, null);
        }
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

    [StructLayout(LayoutKind.Sequential)]
    private struct NvmlMemory
    {
        public ulong Total, Free, Used;
    }

    [LibraryImport("nvml.dll")] private static partial int nvmlInit_v2();
    [LibraryImport("nvml.dll")] private static partial int nvmlShutdown();
    [LibraryImport("nvml.dll")] private static partial int nvmlDeviceGetCount_v2(out uint count);
    [LibraryImport("nvml.dll")] private static partial int nvmlDeviceGetHandleByIndex_v2(uint index, out nint device);
    [LibraryImport("nvml.dll")] private static partial int nvmlDeviceGetTemperature(nint device, int sensor, out uint celsius); // sensor 0: the GPU die
    [LibraryImport("nvml.dll")] private static partial int nvmlDeviceGetMemoryInfo(nint device, out NvmlMemory memory);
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
