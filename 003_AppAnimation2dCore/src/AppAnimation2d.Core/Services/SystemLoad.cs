using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;

namespace AppAnimation2d.Core;

/// <summary>
/// One reading of how busy the machine and this process are. Percentages are 0–100; a byte count
/// of 0 means the machine gave no reading for it.
/// </summary>
public readonly record struct LoadSample(
    double CpuPercent,
    double MemoryPercent,
    long TotalMemoryBytes,
    long UsedMemoryBytes,
    long AppMemoryBytes,
    double AppCpuPercent);

/// <summary>
/// The live load of the machine: CPU from the kernel's tick counters (<c>/proc/stat</c> on Linux,
/// <c>GetSystemTimes</c> on Windows), memory from <c>/proc/meminfo</c> or
/// <c>GlobalMemoryStatusEx</c>, and this process's own share. CPU is a rate, so each
/// <see cref="Sample"/> measures the span since the previous one (the first, since boot and since
/// the process started). Where the platform gives no reading the value stays 0.
/// </summary>
public sealed partial class SystemLoad
{
    private long _busyTicks;
    private long _totalTicks;
    private TimeSpan _appCpu;
    private DateTime _appWall = ProcessStart();

    /// <summary>Reads the machine now, against the previous reading.</summary>
    public LoadSample Sample()
    {
        double cpu = 0;
        if (CpuTicks() is { Busy: var busy, Total: var total } && total > _totalTicks)
        {
            cpu = Percent(busy - _busyTicks, total - _totalTicks);
            (_busyTicks, _totalTicks) = (busy, total);
        }

        var (totalMemory, available) = Memory();
        long used = totalMemory > 0 ? Math.Max(0, totalMemory - available) : 0;

        long appMemory = 0;
        double appCpu = 0;
        try
        {
            using var self = Process.GetCurrentProcess();
            appMemory = self.WorkingSet64;
            var spent = self.TotalProcessorTime;
            var now = DateTime.UtcNow;
            var wall = (now - _appWall).TotalMilliseconds * Environment.ProcessorCount;
            if (wall > 0) appCpu = Percent((spent - _appCpu).TotalMilliseconds, wall);
            (_appCpu, _appWall) = (spent, now);
        }
        catch (Exception e) when (e is InvalidOperationException or NotSupportedException or PlatformNotSupportedException)
        {
            // A sandbox may hide the process's own counters: the machine's still stand.
        }

        return new LoadSample(cpu, totalMemory > 0 ? Percent(used, totalMemory) : 0,
            totalMemory, used, appMemory, appCpu);
    }

    /// <summary>Memory the machine can still hand out without swapping, or 0 when it gives no reading.</summary>
    public static long FreeMemoryBytes() => Memory().Available;

    private static double Percent(double part, double whole) =>
        whole > 0 ? Math.Clamp(part * 100.0 / whole, 0, 100) : 0;

    private static DateTime ProcessStart()
    {
        try
        {
            using var self = Process.GetCurrentProcess();
            return self.StartTime.ToUniversalTime();
        }
        catch (Exception e) when (e is InvalidOperationException or NotSupportedException or PlatformNotSupportedException)
        {
            return DateTime.UtcNow;
        }
    }

    /// <summary>Busy and total CPU ticks since boot, over every core; null where there is no counter.</summary>
    private static (long Busy, long Total)? CpuTicks()
    {
        try
        {
            if (OperatingSystem.IsLinux()) return LinuxTicks();
            if (OperatingSystem.IsWindows() && GetSystemTimes(out var idle, out var kernel, out var user))
            {
                // Kernel time already holds the idle time.
                long total = kernel + user;
                return (total - idle, total);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        return null;
    }

    /// <summary>The first line of <c>/proc/stat</c>: user nice system idle iowait irq softirq steal
    /// (guest time is already inside user). Idle and iowait are the idle share.</summary>
    private static (long Busy, long Total)? LinuxTicks()
    {
        foreach (var line in File.ReadLines("/proc/stat"))
        {
            if (!line.StartsWith("cpu ", StringComparison.Ordinal)) continue;
            var fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            long total = 0, idle = 0;
            for (int i = 1; i < Math.Min(fields.Length, 9); i++)
            {
                if (!long.TryParse(fields[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out var ticks)) return null;
                total += ticks;
                if (i is 4 or 5) idle += ticks;
            }
            return (total - idle, total);
        }
        return null;
    }

    /// <summary>Physical memory and what of it is still available, in bytes; zeros where there is no reading.</summary>
    private static (long Total, long Available) Memory()
    {
        try
        {
            if (OperatingSystem.IsLinux()) return LinuxMemory();
            if (OperatingSystem.IsWindows())
            {
                var status = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
                if (GlobalMemoryStatusEx(ref status))
                    return ((long)status.TotalPhys, (long)status.AvailPhys);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        return (0, 0);
    }

    /// <summary><c>/proc/meminfo</c>, in kB. Kernels older than 3.14 have no MemAvailable: free plus
    /// the page cache stands in for it.</summary>
    private static (long Total, long Available) LinuxMemory()
    {
        long total = 0, available = -1, free = 0, buffers = 0, cached = 0;
        foreach (var line in File.ReadLines("/proc/meminfo"))
        {
            int colon = line.IndexOf(':');
            if (colon < 0) continue;
            var value = line[(colon + 1)..].Trim();
            if (value.EndsWith(" kB", StringComparison.Ordinal)) value = value[..^3];
            if (!long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var kb)) continue;
            switch (line[..colon])
            {
                case "MemTotal": total = kb * 1024; break;
                case "MemAvailable": available = kb * 1024; break;
                case "MemFree": free = kb * 1024; break;
                case "Buffers": buffers = kb * 1024; break;
                case "Cached": cached = kb * 1024; break;
            }
        }
        if (available < 0) available = free + buffers + cached;
        return (total, Math.Clamp(available, 0, total));
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatus
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GlobalMemoryStatusEx(ref MemoryStatus buffer);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetSystemTimes(out long idleTime, out long kernelTime, out long userTime);
}
