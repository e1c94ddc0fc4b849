using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using AppAnimation2d.Core;

namespace AppAnimation2d.Rendering;

/// <summary>
/// Rasteriza los fotogramas de una exportación en varios hilos y los entrega en
/// su orden.
///
/// Un hilo prepara las escenas de forma secuencial, una por fotograma. Los
/// trabajadores sólo rasterizan la escena resultante, cada uno con su propio
/// <see cref="StrokeRenderer"/>.
/// </summary>
internal sealed class FramePipeline : IDisposable
{
    private const int BytesPerPixel = 4;
    private const int ExtraFrames = 2;
    private const int MemoryCheckEvery = 8;
    private const int WaitMilliseconds = 100;

    private readonly AnimationProject _project;
    private readonly (int Width, int Height) _size;
    private readonly FrameRate _rate;
    private readonly (int First, int Last, int Total) _span;
    private readonly FrameRenderOptions _options;
    private readonly SkiaSharp.SKImageInfo _info;

    // Ventana deslizante: un fotograma por trabajador más dos de margen.
    private readonly int _window;
    private readonly byte[][] _ready;
    private readonly Stack<byte[]> _free = [];
    private readonly object _gate = new();
    private readonly BlockingCollection<Job> _jobs = new();
    private readonly List<Thread> _threads = [];
    private readonly CancellationTokenSource _stop;
    private readonly CancellationToken _caller;
    private ExceptionDispatchInfo? _failure;
    private int _next;
    private bool _memoryLow;

    public FramePipeline(
        AnimationProject project,
        int width,
        int height,
        FrameRate rate,
        int first,
        int last,
        int total,
        FrameRenderOptions options,
        int? workers,
        CancellationToken cancellationToken)
    {
        _project = project;
        _size = (width, height);
        _rate = rate;
        _span = (first, last, total);
        _options = options;
        _caller = cancellationToken;
        _info = new SkiaSharp.SKImageInfo(width, height, SkiaSharp.SKColorType.Bgra8888,
            options.Transparent ? SkiaSharp.SKAlphaType.Unpremul : SkiaSharp.SKAlphaType.Premul);
        _stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        ExportResources resources = ExportResources.Detect();
        Workers = workers ?? resources.RenderWorkers((long)width * height * BytesPerPixel);
        _window = Workers + ExtraFrames;
        _ready = new byte[_window][];
        RasterRenderer.ReserveForExport(resources);

        Start(Prepare, "Export prepare");
        for (int worker = 0; worker < Workers; worker++)
            Start(Paint, "Export paint");
    }

    public int Workers { get; }

    private void Start(Action body, string name)
    {
        Thread thread = new(() => Guarded(body))
        {
            IsBackground = true,
            Name = name,
            Priority = ThreadPriority.BelowNormal,
        };
        _threads.Add(thread);
        thread.Start();
    }

    private void Guarded(Action body)
    {
        try
        {
            body();
        }
        catch (OperationCanceledException)
        {
            // The pulse makes Next and WaitForRoom see the cancellation straight away instead of
            // after the timeout.
            lock (_gate)
                Monitor.PulseAll(_gate);
        }
        catch (Exception exception)
        {
            lock (_gate)
            {
                // Only the first failure is kept and rethrown by Next. Cancelling outside the lock
                // stops the other threads.
                _failure ??= ExceptionDispatchInfo.Capture(exception);
                Monitor.PulseAll(_gate);
            }

            _stop.Cancel();
        }
    }

    /// <summary>
    /// Espera al fotograma siguiente en orden y lo entrega. El llamador es dueño del
    /// resultado y debe devolverlo con <see cref="Recycle"/> cuando acabe de
    /// escribirlo, para que un trabajador pueda reutilizarlo.
    /// </summary>
    public byte[] Next()
    {
        lock (_gate)
        {
            // Slots are reused modulo the window. They never collide because WaitForRoom keeps
            // every queued index below _next + _window. For example, with 4 workers the window is
            // 6, and frame 8 reuses slot 2 only once frame 3 is next.
            int slot = _next % _window;
            while (_ready[slot] is null)
            {
                _failure?.Throw();
                _caller.ThrowIfCancellationRequested();
                _stop.Token.ThrowIfCancellationRequested();
                // The wait has a timeout because cancellation from the caller cancels _stop
                // through the link without pulsing, so waiters only notice it when the timeout
                // wakes them.
                Monitor.Wait(_gate, WaitMilliseconds);
            }

            byte[] frame = _ready[slot];
            _ready[slot] = null;
            _next++;
            // This wakes Prepare, which may be waiting in WaitForRoom for the slot just freed.
            Monitor.PulseAll(_gate);
            return frame;
        }
    }

    public void Recycle(byte[] frame)
    {
        lock (_gate)
            _free.Push(frame);
    }

    private void Prepare()
    {
        for (int index = 0; index < _span.Total; index++)
        {
            // La presión de memoria se consulta cada pocos fotogramas; si es alta,
            // sólo se adelanta un fotograma al que se está entregando.
            if (index % MemoryCheckEvery == 0)
                _memoryLow = ExportResources.MemoryIsLow();

            WaitForRoom(index);
            (int dragged, float fraction) = ProjectTime.At(index, _project.AuthorFps, _rate);
            FrameScene scene = FrameExporter.Prepare(_project,
                Math.Min(_span.Last, _span.First + dragged), fraction, _options);
            _jobs.Add(new Job(index, scene), _stop.Token);
        }

        // This ends the consuming loop in each Paint thread.
        _jobs.CompleteAdding();
    }

    /// <summary>
    /// Espera hasta que el fotograma cabe en la ventana; con poca memoria sólo
    /// cabe uno por delante del siguiente que se entrega.
    /// </summary>
    private void WaitForRoom(int index)
    {
        lock (_gate)
        {
            // When memory is low, only the frame whose index equals _next may be queued. Memory is
            // checked again while waiting, so the full window comes back once pressure drops.
            while (index - _next >= (_memoryLow ? 1 : _window))
            {
                _stop.Token.ThrowIfCancellationRequested();
                Monitor.Wait(_gate, WaitMilliseconds);
                if (_memoryLow)
                    _memoryLow = ExportResources.MemoryIsLow();
            }
        }
    }

    private void Paint()
    {
        using StrokeRenderer strokes = new();
        foreach (Job job in _jobs.GetConsumingEnumerable(_stop.Token))
        {
            // The buffer must be pinned because its address is passed to ReadPixels. Recycled
            // buffers come back through Next, so they have the same size.
            byte[] frame = Rent();
            using (SkiaSharp.SKBitmap bitmap = FrameExporter.Render(
                       job.Scene, _size.Width, _size.Height, strokes, _options))
            using (SkiaSharp.SKPixmap pixels = bitmap.PeekPixels())
            {
                if (!pixels.ReadPixels(_info,
                    Marshal.UnsafeAddrOfPinnedArrayElement(frame, 0), _size.Width * BytesPerPixel))
                {
                    throw new InvalidOperationException("No se pudieron leer los píxeles del fotograma.");
                }
            }

            lock (_gate)
            {
                _ready[job.Index % _window] = frame;
                Monitor.PulseAll(_gate);
            }
        }
    }

    private byte[] Rent()
    {
        lock (_gate)
        {
            if (_free.TryPop(out byte[]? frame))
                return frame;
        }

        // Sin inicializar: la lectura de píxeles sobrescribe el fotograma entero.
        return GC.AllocateUninitializedArray<byte>(_size.Width * _size.Height * BytesPerPixel, pinned: true);
    }

    public void Dispose()
    {
        _stop.Cancel();
        lock (_gate)
            Monitor.PulseAll(_gate);

        // All threads are joined before _jobs and _stop are disposed, because they still use both.
        foreach (Thread thread in _threads)
            thread.Join();

        _jobs.Dispose();
        _stop.Dispose();
        RasterRenderer.EndExport();
    }

    private sealed record Job(int Index, FrameScene Scene);
}
