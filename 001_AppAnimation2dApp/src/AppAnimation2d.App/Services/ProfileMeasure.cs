using System.Threading.Tasks;
using AppAnimation2d.Core;
using AppAnimation2d.Rendering;

namespace AppAnimation2d.App.Services;

/// <summary>
/// Runs the frame benchmark and stores the resulting profile, so every later launch draws at the
/// tier this hardware earned rather than a guess. Called once, from the first-run prompt or from
/// Settings → Re-measure.
/// </summary>
public static class ProfileMeasure
{
    /// <summary>
    /// Measures only on a machine that has never been measured. When the diagnostics window is set
    /// to open on start the measurement is skipped.
    /// </summary>
    public static async Task<PerformanceProfile?> RunIfNeededAsync()
    {
        var settings = SettingsService.Current;
        // Returns null both when the machine is already measured and when diagnostics open on
        // start; null means no measurement ran.
        if (settings.FirstRunCompleted || settings.ShowDiagnosticsOnStart)
            return null;
        // The hardware summary comes first, because the scorer weighs the frame rates against
        // memory and the main GPU.
        var (_, result) = await RunAndSaveAsync(await HardwareProbe.SummaryAsync());
        return result.Profile;
    }

    /// <summary>Benchmarks, scores the result against the hardware summary and stores it in the settings.</summary>
    public static async Task<(BenchmarkResult, PerformanceProfileResult)> RunAndSaveAsync(HardwareSummary summary)
    {
        var bench = await new RenderBenchmark().RunAsync();
        var result = PerformanceScorer.Score(bench, summary.TotalMemoryBytes, summary.MainGpu);
        // FirstRunCompleted is saved together with the profile, so the next launch skips the
        // measurement. A re-measure overwrites all five values.
        await SettingsService.UpdateAsync(c => c with
        {
            FirstRunCompleted = true,
            Profile = result.Profile,
            Score = result.Score,
            BenchSingleFps = bench.SingleCoreFps,
            BenchAllFps = bench.AllCoresFps,
        });
        return (bench, result);
    }
}
