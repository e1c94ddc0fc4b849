/*
 * Builds a one-time summary of the machine: OS name, CPU name, logical thread count, memory
 * available to the GC, graphics adapters and disk space. SummaryAsync runs Detect once on the
 * thread pool and hands the same task to every later caller, so that cached summary is never
 * refreshed. Detect calls each reader through Safe, so a reader that throws contributes a fallback
 * value instead of failing the whole summary. The OS and CPU readers try the registry on Windows
 * and text files on Linux before falling back to runtime information or the Hardware.Info library.
 */
using Hardware.Info;

namespace AppAnimation2d.Core;

public sealed record HardwareSummary(
    string OperatingSystem,
    string CpuName,
    int Threads,
    long TotalMemoryBytes,
    IReadOnlyList<GpuInfo> Gpus,
    long DiskTotalBytes,
    long DiskFreeBytes)
{
    /// <summary>
    /// Null when no adapter was found; otherwise the first entry of the list, which ReadGpus
    /// returns in the order produced by GpuInfo.Ranked.
    /// </summary>
    public GpuInfo? MainGpu => Gpus.Count > 0 ? Gpus[0] : null;
}

public static class HardwareProbe
{
    /// <summary>
    /// CPU name reported when every lookup fails.
    /// </summary>
    public const string Unavailable = "n/a";
    static readonly Lock Gate = new();
    static Task<HardwareSummary>? _summary;

    public static Task<HardwareSummary> SummaryAsync()
    {
        // The lock makes concurrent first callers share one Task; once assigned, the same task is
        // returned even after it has completed.
        lock (Gate) return _summary ??= Task.Run(Detect);
    }

    public static HardwareSummary Detect()
    {
        // A failed or unready disk read reports zero for both totals.
        var (diskTotal, diskFree) = Safe(ReadDisk, (0L, 0L));
        return new HardwareSummary(
            Safe(ReadOperatingSystem, System.Runtime.InteropServices.RuntimeInformation.OSDescription),
            Safe(ReadCpuName, Unavailable),
            Environment.ProcessorCount,
            GC.GetGCMemoryInfo().TotalAvailableMemoryBytes,
            Safe(ReadGpus, []),
            diskTotal,
            diskFree);
    }

    /// <summary>
    /// On Windows the product name is relabelled when the build number is 22000 or above, so
    /// "Windows 10 Pro" with build 22631 yields "Windows 11 Pro"; a missing key gives "Windows"
    /// with build 0.
    /// </summary>
    static string ReadOperatingSystem()
    {
        if (OperatingSystem.IsWindows())
        {
            using var key = Microsoft.Win32.Registry.LocalMachine
                .OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            var product = key?.GetValue("ProductName") as string ?? "Windows";
            static int Build(string? value) => int.TryParse(value, out var number) ? number : 0;
            return Build(key?.GetValue("CurrentBuildNumber") as string) >= 22000
                ? product.Replace("Windows 10", "Windows 11")
                : product;
        }

        if (OperatingSystem.IsLinux() && File.Exists("/etc/os-release"))
        {
            foreach (var line in File.ReadLines("/etc/os-release"))
            {
                // "PRETTY_NAME=" is 12 characters, so the slice keeps only the value, with
                // surrounding quotes trimmed; if no such line exists, control falls through to the
                // runtime description.
                if (line.StartsWith("PRETTY_NAME=", StringComparison.Ordinal))
                    return line[12..].Trim('"');
            }
        }

        return OperatingSystem.IsMacOS()
            ? $"macOS {Environment.OSVersion.Version.Major}"
            : System.Runtime.InteropServices.RuntimeInformation.OSDescription;
    }

    static string ReadCpuName()
    {
        if (OperatingSystem.IsWindows())
        {
            using var key = Microsoft.Win32.Registry.LocalMachine
                .OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            if (key?.GetValue("ProcessorNameString") is string name) return name.Trim();
        }

        if (OperatingSystem.IsLinux() && File.Exists("/proc/cpuinfo"))
        {
            foreach (var line in File.ReadLines("/proc/cpuinfo"))
            {
                // Takes the text after the first colon of the first "model name" line, which is
                // the first processor's entry.
                if (line.StartsWith("model name", StringComparison.Ordinal))
                    return line[(line.IndexOf(':') + 1)..].Trim();
            }
        }

        // Reached on macOS or when the earlier lookups find nothing; an empty CPU list throws
        // here, and Safe in Detect turns that into Unavailable.
        var hardware = new HardwareInfo();
        hardware.RefreshCPUList(includePercentProcessorTime: false);
        return hardware.CpuList[0].Name.Trim();
    }

    static List<GpuInfo> ReadGpus()
    {
        var hardware = new HardwareInfo();
        hardware.RefreshVideoControllerList();
        var raw = new List<GpuInfo>();
        foreach (var controller in hardware.VideoControllerList)
        {
            // Unnamed controllers are skipped, since the name is also the key used to match the
            // registry entry.
            if (string.IsNullOrWhiteSpace(controller.Name)) continue;
            // AdapterRAM saturates at 4 GiB, so the registry value is preferred when larger.
            var vram = Math.Max((long)controller.AdapterRAM,
                Safe(() => RegistryVram(controller.Name), 0L));
            // For example, an AdapterRAM of 4 GiB and a registry size of 8 GiB give 8 GiB; off
            // Windows the registry side is 0, so AdapterRAM stands.
            raw.Add(GpuInfo.From(controller.Name, vram));
        }
        return GpuInfo.Ranked(raw);
    }

    static long RegistryVram(string gpuName)
    {
        if (!OperatingSystem.IsWindows()) return 0;
        // Scans every adapter subkey of this device class and returns the memory size of the first
        // one whose DriverDesc equals the controller name; 0 means no match or no usable value.
        using var display = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
        if (display is null) return 0;

        foreach (var adapter in display.GetSubKeyNames())
        {
            using var key = display.OpenSubKey(adapter);
            if (key?.GetValue("DriverDesc") as string != gpuName) continue;
            // HardwareInformation.qwMemorySize is dword64 and is not limited by AdapterRAM.
            switch (key.GetValue("HardwareInformation.qwMemorySize"))
            {
                case long bytes: return bytes;
                case ulong bytes: return (long)bytes;
                // A binary value of at least eight bytes is read as a 64-bit integer from its
                // first eight bytes in machine byte order.
                case byte[] raw when raw.Length >= 8:
                    return BitConverter.ToInt64(raw, 0);
            }
        }
        return 0;
    }

    static (long Total, long Free) ReadDisk()
    {
        // An empty profile path falls back to the working directory, and a null root falls back to
        // "/".
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The profile folder normally sits on the system volume.
        var root = Path.GetPathRoot(string.IsNullOrEmpty(home) ? Environment.CurrentDirectory : home) ?? "/";
        var drive = new DriveInfo(root);
        return drive.IsReady ? (drive.TotalSize, drive.AvailableFreeSpace) : (0, 0);
    }

    /// <summary>
    /// Returns the reader's value, or the fallback if the reader throws any exception; used in
    /// Detect and once per adapter in ReadGpus.
    /// </summary>
    internal static T Safe<T>(Func<T> read, T fallback)
    {
        // Hardware probing is best-effort. A failed registry or driver query
        // should not prevent the rest of the summary from being produced.
        try { return read(); } catch (Exception) { return fallback; }
    }
}
