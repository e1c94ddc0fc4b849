using System.Text.RegularExpressions;

namespace AppAnimation2d.Core;

/// <summary>
/// One adapter as a video codec would choose between it: how much memory it owns and whether that memory is physically
/// on the card. The encoder picker needs both, and only the first is reported by Windows's own adapter list.
/// </summary>
public sealed partial record GpuInfo(string Name, long VramBytes, GpuKind Kind)
{
    /// <summary>At or above this much memory an unrecognised adapter is taken to be a card of its own.</summary>
    private const long DedicatedHint = 2L << 30;

    /// <summary>
    /// The name is trimmed and negative memory is stored as 0, but Classify sees the raw values; a
    /// negative count with no matching name ends at Unknown.
    /// </summary>
    public static GpuInfo From(string name, long vramBytes) =>
        new(name.Trim(), Math.Max(0, vramBytes), Classify(name, vramBytes));

    public static GpuKind Classify(string name, long vramBytes)
    {
        // Invariant upper-casing lets the capitalised patterns match any casing without
        // culture-specific letter rules.
        var upper = name.ToUpperInvariant();

        // Checked before the rest so that "Parsec Virtual Display" on a machine that also has a GeForce is still known to be something encoding hardware has to mirror through system memory.
        if (VirtualNames().IsMatch(upper))
        {
            return GpuKind.Virtual;
        }

        // Dedicated comes before integrated because "RADEON RX" also contains RADEON and "INTEL
        // ARC A770" contains INTEL; reversed, both would rank as integrated.
        if (DedicatedNames().IsMatch(upper))
        {
            return GpuKind.Dedicated;
        }

        if (IntegratedNames().IsMatch(upper))
        {
            return GpuKind.Integrated;
        }

        // An unrecognised adapter owning more memory than an integrated part could plausibly carry is taken to be a card of its own. Below that the truth is simply not knowable from here.
        return vramBytes >= DedicatedHint ? GpuKind.Dedicated : GpuKind.Unknown;
    }

    /// <summary>All of them, ranked for a codec that will use at most one.</summary>
    public static List<GpuInfo> Ranked(IEnumerable<GpuInfo> gpus)
    {
        var list = new List<GpuInfo>(gpus);
        // Higher rank first, then more memory first: a dedicated 2 GB card beats an integrated
        // part reporting 8 GB. List.Sort is unstable, so exact ties may come out in either order.
        list.Sort((a, b) => Rank(b.Kind) == Rank(a.Kind) ? b.VramBytes.CompareTo(a.VramBytes) : Rank(b.Kind).CompareTo(Rank(a.Kind)));
        return list;
    }

    /// <summary>
    /// Virtual and anything unlisted rank 0, so they sort last.
    /// </summary>
    private static int Rank(GpuKind kind) => kind switch
    {
        GpuKind.Dedicated => 3,
        GpuKind.Integrated => 2,
        GpuKind.Unknown => 1,
        _ => 0
    };

    [GeneratedRegex("BASIC (RENDER|DISPLAY)|VIRTUAL|REMOTE|PARSEC|MIRAGE|SPACEDESK|VMWARE|VIRTUALBOX|HYPER-V|LLVMPIPE|SOFTWARE|\\bIDD\\b")]
    private static partial Regex VirtualNames();

    [GeneratedRegex("NVIDIA|GEFORCE|QUADRO|\\bRTX\\b|\\bGTX\\b|TESLA|RADEON\\s*(\\(TM\\)\\s*)?(RX|PRO)|FIREPRO|\\bARC(\\(TM\\))?\\s+[AB]\\d")]
    private static partial Regex DedicatedNames();

    [GeneratedRegex("INTEL|RADEON|\\bAMD\\b|\\bVEGA\\b|APPLE|ADRENO|MALI")]
    private static partial Regex IntegratedNames();
}
