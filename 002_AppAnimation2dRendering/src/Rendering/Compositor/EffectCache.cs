using SkiaSharp;

namespace AppAnimation2d.Rendering;

/// <summary>
/// Caché compartido de efectos por capa (brightness/blur/shader), acotado y seguro entre hilos.
///
/// No guarda fotogramas enteros: guarda lo renderizado en SU rectángulo de recorte como una imagen pequeña,
/// que se vuelve a dibujar en el mismo sitio cuando la misma clave se repite.
///
/// La clave se compone de firma del efecto, transformación efectiva, recorte visible y modo borrador: una clave
/// poco específica se reproduciría donde no toca. Lo que sale de pantalla (recorte vacío o contenido fuera del
/// recorte) se descarta sin guardar nada.
///
/// No guarda la grabación, solo la imagen: retenerla anclaría la memoria del efecto aunque todas sus
/// entradas se descartaran.
///
/// Acota por bytes y descarta lo menos reciente (LRU) para no comerse la memoria en animaciones largas.
/// Es un singleton estático (<see cref="Shared"/>) porque los barridos de miniaturas y los de exportación
/// se ejecutan en hilos distintos; toda su contabilidad va bajo un mismo cerrojo.
/// </summary>
public sealed class EffectCache
{
    private long _maxBytes;
    private readonly Dictionary<Key, LinkedListNode<(Key Key, Entry Entry)>> _entries = new();
    private readonly LinkedList<(Key Key, Entry Entry)> _order = new();
    private readonly HashSet<Key> _seen = new();
    private long _bytes;
    private readonly Lock _lock = new();
    // Historial de claves ya vistas: una entrada solo se guarda la segunda vez que aparece su clave, para no
    // pagar la copia en lo que no va a repetirse.
    private const int MaxSeen = 512;

    public static EffectCache Shared { get; } = new();

    public EffectCache(long maxBytes = 192L * 1024 * 1024) => _maxBytes = maxBytes;

    public int Count { get { lock (_lock) return _entries.Count; } }

    /// <summary>Deja el efecto en el lienzo: reutiliza lo renderizado si la entrada está en el caché, o lo
    /// renderiza y lo guarda. La clave es (firma del efecto, transformación efectiva, recorte visible).</summary>
    public void Draw(SKCanvas canvas, long signature, bool draft, Action<SKCanvas> render)
    {
        var clip = canvas.DeviceClipBounds;
        // An empty clip means nothing is visible, so nothing is rendered or stored.
        if (clip.IsEmpty) return;
        // The matrix and clip are part of the key, so the same layer at another zoom, pan or
        // visible area gets its own entry.
        var key = new Key(signature, canvas.TotalMatrix, clip, draft);
        // The lock is not held while rendering, so two threads may render the same key. Store then
        // rejects the second copy and that thread draws and disposes its own image.
        if (TryBlit(canvas, key))
            return;
        // Se graba el efecto y solo se rasteriza la parte de su contenido que cae dentro del recorte.
        using var picture = Record(key, render);
        var cull = picture.CullRect;
        // The cull rect is rounded outward to whole pixels, then intersected with the clip. For
        // example, 10.2..20.7 becomes 10..21.
        var bounds = SKRectI.Intersect(new SKRectI(
            (int)MathF.Floor(cull.Left), (int)MathF.Floor(cull.Top),
            (int)MathF.Ceiling(cull.Right), (int)MathF.Ceiling(cull.Bottom)), clip);
        if (bounds.IsEmpty) return;
        using var surface = SKSurface.Create(new SKImageInfo(bounds.Width, bounds.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
        surface.Canvas.Clear(SKColors.Transparent);
        // Moves the device coordinates of bounds onto the small surface's origin.
        surface.Canvas.Translate(-bounds.Left, -bounds.Top);
        surface.Canvas.DrawPicture(picture);
        var image = surface.Snapshot();
        // Once Store succeeds, the cache owns the image, so it is not disposed here and is drawn
        // through the cache.
        if (SeenBefore(key) && Store(key, image, bounds))
        {
            TryBlit(canvas, key);
            return;
        }
        Blit(canvas, image, bounds);
        image.Dispose();
    }

    private static SKPicture Record(in Key key, Action<SKCanvas> render)
    {
        using var recorder = new SKPictureRecorder();
        // The canvas matrix is copied in, so the recording is already in device pixels, bounded by
        // the clip.
        var capture = recorder.BeginRecording(key.Clip, true);
        var matrix = key.Matrix;
        capture.SetMatrix(in matrix);
        render(capture);
        return recorder.EndRecording();
    }

    public void Clear()
    {
        lock (_lock)
        {
            foreach (var item in _order)
                item.Entry.Image.Dispose();
            _order.Clear();
            _entries.Clear();
            _seen.Clear();
            _bytes = 0;
        }
    }

    private static void Blit(SKCanvas canvas, SKImage image, SKRectI place)
    {
        canvas.Save();
        // The image is already in device pixels, so it is drawn with an identity matrix.
        // Save/Restore gives the caller its matrix back.
        canvas.ResetMatrix();
        canvas.DrawImage(image, place.Left, place.Top);
        canvas.Restore();
    }

    private bool TryBlit(SKCanvas canvas, in Key key)
    {
        lock (_lock)
        {
            if (!_entries.TryGetValue(key, out var node))
                return false;
            // Moving to the front marks the entry as most recent, and eviction takes from the
            // back.
            _order.Remove(node);
            _order.AddFirst(node);
            Blit(canvas, node.Value.Entry.Image, node.Value.Entry.Place);
            return true;
        }
    }

    private bool SeenBefore(in Key key)
    {
        lock (_lock)
        {
            // At 512 keys the whole history is forgotten at once, so every key must then be seen
            // twice again before it is stored.
            if (_seen.Count >= MaxSeen)
                _seen.Clear();
            return !_seen.Add(key);
        }
    }

    private bool Store(in Key key, SKImage image, SKRectI place)
    {
        // Bgra8888 takes 4 bytes per pixel, so 100×50 costs 20,000 bytes.
        var cost = (long)place.Width * place.Height * 4;
        lock (_lock)
        {
            // An image bigger than the whole budget is never stored, and a duplicate key leaves
            // ownership with the caller.
            if (cost > _maxBytes || _entries.ContainsKey(key))
                return false;
            while (_bytes + cost > _maxBytes && _order.Last is { } stale)
            {
                _order.RemoveLast();
                _entries.Remove(stale.Value.Key);
                _bytes -= stale.Value.Entry.Bytes;
                stale.Value.Entry.Image.Dispose();
            }
            _entries[key] = _order.AddFirst((key, new Entry(image, place, cost)));
            _bytes += cost;
            return true;
        }
    }

    private readonly record struct Key(long Signature, SKMatrix Matrix, SKRectI Clip, bool Draft);

    /// <summary>Lo renderizado sobre su zona visible, dibujado en <paramref name="Place"/> al reusarse.</summary>
    private sealed record Entry(SKImage Image, SKRectI Place, long Bytes);
}
