using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PrilaTra;

/// <summary>
/// Reads this process's CPU and the system's memory at most every four seconds; background catalog
/// work may run only while neither is under pressure. The readings also serve as playback evidence,
/// so SampledAt uses the same Environment.TickCount64 clock as the video samples.
/// </summary>
internal sealed class CatalogIdleBudget
{
    const long Interval = 4000;
    // The level the freeze diagnosis already calls high normalized process CPU.
    const double CpuLimit = 85;
    const int PressureLoad = 90;
    readonly Process process = Process.GetCurrentProcess();
    TimeSpan lastCpu;
    long lastAt;

    internal long SampledAt { get; private set; }
    internal double? CpuPercent { get; private set; }
    internal long? WorkingSetMb { get; private set; }
    internal int? MemoryLoad { get; private set; }
    internal long? FreeMemoryMb { get; private set; }
    internal bool? MemoryPressure { get; private set; }

    internal bool Available()
    {
        long now = Environment.TickCount64;
        if (SampledAt == 0 || now - SampledAt >= Interval) Sample(now);
        // An unknown reading does not hold work back.
        return !(CpuPercent >= CpuLimit) && MemoryPressure != true;
    }

    /// <summary>The next check samples afresh instead of reusing a reading up to four seconds old.</summary>
    internal void Reset() => SampledAt = 0;

    void Sample(long now)
    {
        process.Refresh();
        var cpu = process.TotalProcessorTime;
        // CPU needs two readings; it is normalized over all cores, so 100 means every core busy.
        CpuPercent = lastAt == 0 || now <= lastAt ? null
            : (cpu - lastCpu).TotalMilliseconds / (now - lastAt) / Environment.ProcessorCount * 100;
        lastCpu = cpu;
        lastAt = now;
        WorkingSetMb = process.WorkingSet64 / 1_048_576;
        var status = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
        if (OperatingSystem.IsWindows() && GlobalMemoryStatusEx(ref status))
        {
            MemoryLoad = (int)status.Load;
            FreeMemoryMb = (long)(status.AvailPhys / 1_048_576);
            MemoryPressure = status.Load >= PressureLoad;
        }
        else
        {
            MemoryLoad = null;
            FreeMemoryMb = null;
            MemoryPressure = null;
        }
        SampledAt = now;
    }

    [DllImport("kernel32.dll", SetLastError = true)] static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);

    struct MemoryStatus
    {
        internal uint Length, Load;
        internal ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }
}
