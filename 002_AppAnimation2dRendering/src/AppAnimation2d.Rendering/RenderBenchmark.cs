using System.Diagnostics;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Samples;

namespace AppAnimation2d.Rendering;

/// <summary>
/// Measures how fast this machine rasterizes frames: the face sample, played through its frames
/// at 640×360, first on one thread and then on every hardware thread at once. The performance
/// profile scores the two rates.
/// </summary>
public sealed class RenderBenchmark
{
    private const int Width = 640;
    private const int Height = 360;

    /// <summary>How long each of the two measures runs.</summary>
    public TimeSpan Duration { get; init; } = TimeSpan.FromSeconds(1.5);

    public Task<BenchmarkResult> RunAsync(CancellationToken cancellationToken = default) => Task.Run(() =>
    {
        var project = FaceSample.Build(part => part.ToString());
        // The scenes are prepared once: the measure is the drawing, as in an export's workers.
        var scenes = new FrameScene[project.FrameCount];
        for (int i = 0; i < scenes.Length; i++)
            scenes[i] = FrameExporter.Prepare(project, i, 0f, default);

        // One untimed frame warms the shared caches up.
        using (var warm = new StrokeRenderer())
            FrameExporter.Render(scenes[0], Width, Height, warm, default).Dispose();

        var single = Measure(scenes, 1, cancellationToken);
        var threads = Environment.ProcessorCount;
        var all = threads > 1 ? Measure(scenes, threads, cancellationToken) : single;
        return new BenchmarkResult(single, all, threads);
    }, cancellationToken);

    /// <summary>Frames per second drawn by <paramref name="threads"/> threads together.</summary>
    private double Measure(FrameScene[] scenes, int threads, CancellationToken cancellationToken)
    {
        long frames = 0;
        var clock = Stopwatch.StartNew();
        var workers = new Thread[threads];
        for (int t = 0; t < threads; t++)
        {
            int start = t;
            workers[t] = new Thread(() =>
            {
                using var strokes = new StrokeRenderer();
                for (int i = start; clock.Elapsed < Duration && !cancellationToken.IsCancellationRequested; i++)
                {
                    FrameExporter.Render(scenes[i % scenes.Length], Width, Height, strokes, default).Dispose();
                    Interlocked.Increment(ref frames);
                }
            }) { IsBackground = true, Name = "Render benchmark" };
            workers[t].Start();
        }
        foreach (var worker in workers) worker.Join();
        cancellationToken.ThrowIfCancellationRequested();
        return frames / clock.Elapsed.TotalSeconds;
    }
}
