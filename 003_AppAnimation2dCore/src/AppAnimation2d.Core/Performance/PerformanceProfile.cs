namespace AppAnimation2d.Core;

/// Points by dimension, each 0 to 10. Bench dimensions scale linearly with FPS; memory is a logarithmic bonus between 2 and 32 GB; GPU is a fixed scale by kind, VRAM and name.
public sealed record ScoreParts(double SingleCore, double AllCores, double Graphics, double Memory);
public sealed record PerformanceProfileResult(PerformanceProfile Profile, double Score, string ProfileKey, ScoreParts? Parts = null);

/// Throughput measured single-threaded and across all threads, with the thread count used.
public sealed record BenchmarkResult(double SingleCoreFps, double AllCoresFps, int Threads);

/// The score of the machine rounded to one decimal, 0 to 10; thresholds separate profiles: below 5 Lightweight, below 8 Standard, otherwise High.
public static class PerformanceScorer
{
    private const double SingleCoreFpsPerPoint = 11;   // ~110 FPS single-thread is 10 points
    private const double AllCoresFpsPerPoint = 110;    // ~1100 FPS with all threads is 10 points

    public static PerformanceProfileResult Score(BenchmarkResult bench, long totalMemoryBytes, GpuInfo? gpu)
    {
        var parts = new ScoreParts(
            Clamp(bench.SingleCoreFps / SingleCoreFpsPerPoint),
            Clamp(bench.AllCoresFps / AllCoresFpsPerPoint),
            GraphicsScore(gpu),
            MemoryScore(totalMemoryBytes));

        // The weights sum to 1, so raw stays within 0 to 10. For example, 110 FPS (10), 550 FPS
        // (5), dedicated 8 GB (10) and 16 GB (7.5) give 3.5 + 1 + 2.5 + 1.5 = 8.5, which is High.
        var raw = parts.SingleCore * 0.35 + parts.AllCores * 0.2 + parts.Graphics * 0.25 + parts.Memory * 0.2;
        // Rounding comes before the thresholds, so 4.96 becomes 5.0 and counts as Standard.
        var score = Math.Round(raw, 1);
        var profile = ProfileFor(score);
        return new PerformanceProfileResult(profile, score, KeyFor(profile), parts);
    }

    /// <summary>
    /// A score of exactly 5 is Standard and exactly 8 is High.
    /// </summary>
    public static PerformanceProfile ProfileFor(double score) =>
        score < 5 ? PerformanceProfile.Lightweight : score < 8 ? PerformanceProfile.Standard : PerformanceProfile.High;

    public static string KeyFor(PerformanceProfile profile) => profile switch
    {
        PerformanceProfile.Lightweight => "profile.light",
        PerformanceProfile.Standard => "profile.standard",
        _ => "profile.high"
    };

    /// The fixed GPU scale: dedicated 8 GB or more 10, at least 4 GB 8.5, any other dedicated 7; Apple Silicon 7; Iris Xe or Arc or Radeon 780M/680M 5.5; remaining integrated 4; virtual/indirect 1.5; no GPU at all 3.
    public static double GraphicsScore(GpuInfo? gpu)
    {
        if (gpu is null) return 3;
        var vram = gpu.VramBytes / (double)(1L << 30);
        // Trademark marks are stripped so "Iris(R) Xe" still matches. The leading space keeps ARC
        // from matching inside a longer word.
        var name = gpu.Name.ToUpperInvariant().Replace("(R)", "").Replace("(TM)", "");
        return gpu.Kind switch
        {
            GpuKind.Dedicated => vram >= 8 ? 10 : vram >= 4 ? 8.5 : 7,
            GpuKind.Integrated when name.Contains("APPLE M") => 7,
            GpuKind.Integrated when name.Contains("IRIS XE") || name.Contains(" ARC") || name.Contains("780M") || name.Contains("680M") => 5.5,
            GpuKind.Integrated => 4,
            GpuKind.Virtual => 1.5,
            _ => 3
        };
    }

    /// Logarithmic bonus: 2 GB contributes 0, 32 GB and more contribute 10.
    public static double MemoryScore(long bytes) => bytes > 0 ? Clamp(2.5 * Math.Log2(bytes / (double)(1L << 30) / 2)) : 0;

    /// <summary>
    /// This also floors memory under 2 GB at 0, because there Log2 goes negative.
    /// </summary>
    private static double Clamp(double value) => Math.Clamp(value, 0, 10);
}
