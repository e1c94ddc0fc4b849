// Stand-in for the NuGet package Hardware.Info (not available here), written from its one caller,
// AppAnimation2d.Core's HardwareProbe.cs. Only the members HardwareProbe uses; reads Linux's
// /proc/cpuinfo and /sys/class/drm. Elsewhere the lists stay empty.
namespace Hardware.Info;

/// <summary>One physical processor package.</summary>
public sealed class CPU
{
    public string Name { get; set; } = "";
}

/// <summary>One display adapter.</summary>
public sealed class VideoController
{
    public string Name { get; set; } = "";

    /// <summary>Dedicated video memory in bytes; 0 when the driver does not report it.</summary>
    public ulong AdapterRAM { get; set; }
}

/// <summary>Reads this machine's processors and display adapters on request.</summary>
public sealed class HardwareInfo
{
    public List<CPU> CpuList { get; private set; } = [];

    public List<VideoController> VideoControllerList { get; private set; } = [];

    /// <summary>One entry per physical package in /proc/cpuinfo, named by its "model name".</summary>
    /// <param name="includePercentProcessorTime">Accepted for the real API's sake; load is not measured.</param>
    public void RefreshCPUList(bool includePercentProcessorTime = true)
    {
        var cpus = new List<CPU>();
        if (File.Exists("/proc/cpuinfo"))
        {
            var seen = new HashSet<string>();
            // Blocks are separated by blank lines; each is one logical processor.
            foreach (var block in File.ReadAllText("/proc/cpuinfo").Split("\n\n"))
            {
                var fields = Fields(block);
                if (!fields.TryGetValue("model name", out var name)) continue;
                if (seen.Add(fields.GetValueOrDefault("physical id", "") + "|" + name))
                    cpus.Add(new CPU { Name = name });
            }
        }
        CpuList = cpus;
    }

    /// <summary>One entry per /sys/class/drm/cardN, named from its PCI ids and driver.</summary>
    public void RefreshVideoControllerList()
    {
        var list = new List<VideoController>();
        const string drm = "/sys/class/drm";
        if (Directory.Exists(drm))
        {
            var cards = Directory.GetDirectories(drm, "card*")
                .Where(path => Path.GetFileName(path) is { Length: > 4 } name && name[4..].All(char.IsAsciiDigit))
                .Order(StringComparer.Ordinal);
            foreach (var card in cards)
            {
                var device = Path.Combine(card, "device");
                if (!Directory.Exists(device)) continue;
                var vendor = Id(Path.Combine(device, "vendor"));
                var model = Id(Path.Combine(device, "device"));
                var driver = new DirectoryInfo(Path.Combine(device, "driver")).LinkTarget is { } target
                    ? Path.GetFileName(target) : "";
                ulong.TryParse(Read(Path.Combine(device, "mem_info_vram_total")), out var vram);
                list.Add(new VideoController { Name = NameOf(vendor, model, driver), AdapterRAM = vram });
            }
        }
        VideoControllerList = list;
    }

    static Dictionary<string, string> Fields(string block)
    {
        var fields = new Dictionary<string, string>();
        foreach (var line in block.Split('\n'))
        {
            var colon = line.IndexOf(':');
            if (colon > 0) fields.TryAdd(line[..colon].Trim(), line[(colon + 1)..].Trim());
        }
        return fields;
    }

    static string Read(string path) => File.Exists(path) ? File.ReadAllText(path).Trim() : "";

    /// <summary>"0x10de" as "10de".</summary>
    static string Id(string path) => Read(path).Replace("0x", "").ToLowerInvariant();

    /// <summary>Vendor and device names from pci.ids where installed, else the known vendors and the raw ids.</summary>
    static string NameOf(string vendor, string model, string driver)
    {
        var (vendorName, modelName) = PciNames(vendor, model);
        vendorName ??= vendor switch { "10de" => "NVIDIA", "1002" => "AMD", "8086" => "Intel", _ => null };
        var ids = vendor.Length > 0 ? $"[{vendor}:{model}]" : "";
        var parts = new[] { vendorName, modelName ?? driver, modelName is null ? ids : null };
        return string.Join(' ', parts.Where(part => !string.IsNullOrEmpty(part)));
    }

    static (string? Vendor, string? Model) PciNames(string vendor, string model)
    {
        var file = new[] { "/usr/share/misc/pci.ids", "/usr/share/hwdata/pci.ids" }.FirstOrDefault(File.Exists);
        if (file is null || vendor.Length == 0) return (null, null);
        string? vendorName = null;
        foreach (var line in File.ReadLines(file))
        {
            if (vendorName is null)
            {
                if (line.StartsWith(vendor + "  ", StringComparison.Ordinal)) vendorName = line[6..].Trim();
            }
            else if (!line.StartsWith('\t') && !line.StartsWith('#') && line.Length > 0) break;
            else if (line.StartsWith($"\t{model}  ", StringComparison.Ordinal)) return (vendorName, line[7..].Trim());
        }
        return (vendorName, null);
    }
}
