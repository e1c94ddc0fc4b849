namespace AppAnimation2d.Core;

/// <summary>
/// The machine budget an export may safely used. The project renders every frame
/// independently, and a frame costs RAM: the composite drawable, the smoothing tree and every
/// raster shader underneath a percent-sized brush, roughly `width² × 4 × 4` bytes. Running one
/// per core on first-generation hardware used to exhaust the memory the machine had to spare,
/// grinding the whole desktop instead of just the export.
///
/// The workers therefore partition both axes – cores for time (N frames at once) and memory for
/// space (N frames held at all) – and share one budget, so the process stays inside the RAM the
/// machine has free whatever the other component does. The heavyweight frames (smoothing and
/// percent-sized brushes enlarge the structured-store commands) each render on their own
/// structured dispatcher, so the workers genuinely overlap. Preview keeps the full in-memory
/// cache (FrameCache). Holding MORE RAM DOES speed it up, but what is scarce here is the frame
/// render cost already spent: the memory budget caps how many frames render at once rather than
/// how many frames an export may hold.
/// </summary>
public readonly record struct ExportResources(int Threads, long FreeMemoryBytes)
{
    // A render worker is a thread and its GPU render target, no more: 64 stays well under the
    // driver's render-target budget, and past it extra workers only queue.
    private const int MaxWorkers = 64;

    // A parallel worker holds the frame it is drawing only: the in-flight renders falling behind
    // their result are capped separately (ExportWorker's backlog), so this is the frames a
    // worker sitting at six drawn ahead would hold. Several renders on larger thread pools
    // overlap across workers instead of piling up inside one.
    private const int FramesPerWorker = 6;

    // Below this the remaining budget is not enough for an export however it is rendered
    // (MainWindowModel surfaces the estimate these workers run within), so the detector logs
    // as such rather than letting tasks throw mid-run.
    private const long LowMemoryFloor = 512L * 1024 * 1024;

    /// <summary>
    /// Threads is the raw processor count and FreeMemoryBytes is read once here; neither is
    /// refreshed, so a long export keeps the budget it started with.
    /// </summary>
    public static ExportResources Detect() => new(Environment.ProcessorCount, FreeMemory());

    /// <summary>
    /// How many frames may be in flight at once, out of what the machine had to spare.
    ///
    /// Half the free memory goes to the frame images (a 4K LowerBound eraser overlay is 32 MB
    /// alone): the other half is the moving parts – the trajectories, the render-worker threads
    /// and their native heaps, the caches.
    /// </summary>
    public int RenderWorkers(long frameBytes)
    {
        // A worker is charged for six frames, and only half the free memory is shared out. With 8
        // GiB free and 64 MiB frames: 4096 MiB / 384 MiB = 10 workers, since integer division
        // drops the fraction. Math.Max keeps a zero or negative frameBytes from dividing by zero.
        var byMemory = FreeMemoryBytes / 2 / Math.Max(1, frameBytes * FramesPerWorker);
        // One thread is the output thread itself.
        return (int)Math.Clamp(Math.Min(Threads - 1, byMemory), 1, MaxWorkers);
    }

    /// <summary>
    /// How many full-canvas tile images a shader effect may hold in its own cache. 64-bit turns
    /// the tiles into 64-bit-per-channel (FP16) canvases twice the size, which the budget must
    /// count or an FP16 effect would blow the cache well past what a 32-bit one holds.
    /// </summary>
    public long TileImageBudget(long tileBytes) => FreeMemoryBytes / 4 / Math.Max(1, tileBytes);

    /// <summary>True when the machine has too little left for a memory-aware export.</summary>
    public static bool MemoryIsLow() => FreeMemory() < LowMemoryFloor;

    // No free-memory measure at all still sizes the pool to the current footprint, never the
    // whole machine.
    private static long FreeMemory()
    {
        // A zero or negative reading means no measure. Half of what the GC reports as available
        // stands in for it.
        var free = SystemLoad.FreeMemoryBytes();
        return free > 0 ? free : GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 2;
    }
}
