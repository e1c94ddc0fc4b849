/*
 * Keeps a clip's gain automation as frame/decibel points sorted by frame, at most one per frame,
 * and interpolates between them linearly. Every edit builds a new instance through the
 * constructor, so sorting, clamping and merging run again each time; equality compares the points
 * in order.
 */
namespace AppAnimation2d.Core.Audio;

public readonly record struct EnvelopePoint(long Frame, float Db);

/// <summary>
/// Curva de automatización de un clip. Lineal a tramos, clavada en los extremos:
/// antes y después se sostiene su último valor. Sin puntos es null — sin
/// coste, sin ganancia por muestra y con el clip intacto.
/// </summary>
public sealed class AudioEnvelope : IEquatable<AudioEnvelope>
{
    private readonly EnvelopePoint[] _points;

    public AudioEnvelope(IEnumerable<EnvelopePoint> points)
    {
        // Keyed by frame, so a later point on an existing frame replaces the earlier one; negative
        // frames become 0.
        var sorted = new SortedList<long, float>();
        foreach (var point in points)
            sorted[Math.Max(0, point.Frame)] = AudioGain.ClampClip(point.Db);
        _points = new EnvelopePoint[sorted.Count];
        for (var i = 0; i < _points.Length; i++)
            _points[i] = new EnvelopePoint(sorted.Keys[i], sorted.Values[i]);
    }

    public IReadOnlyList<EnvelopePoint> Points => _points;

    public float DbAt(long frame)
    {
        var points = _points;
        if (points.Length == 0) return 0;
        if (frame <= points[0].Frame) return points[0].Db;
        if (frame >= points[^1].Frame) return points[^1].Db;
        var low = 0;
        var high = points.Length - 1;
        // Invariant: points[low].Frame <= frame < points[high].Frame. Example: points (0, -6 dB)
        // and (100, 0 dB), frame 25 gives -6 + 6 × 0.25 = -4.5 dB.
        while (high - low > 1)
        {
            var mid = (low + high) / 2;
            if (points[mid].Frame <= frame) low = mid;
            else high = mid;
        }

        var before = points[low];
        var after = points[high];
        return before.Db + (after.Db - before.Db) * ((float)(frame - before.Frame) / (after.Frame - before.Frame));
    }

    public AudioEnvelope With(EnvelopePoint point) => new(_points.Append(point));
    public AudioEnvelope Without(int index) => new(_points.Where((_, i) => i != index));
    /// <summary>
    /// The appended point comes last, so it wins over any point already on its new frame.
    /// </summary>
    public AudioEnvelope Moved(int index, EnvelopePoint point) => new(_points.Where((_, i) => i != index).Append(point));

    public AudioEnvelope? OrNull() => _points.Length == 0 ? null : this;

    public bool Equals(AudioEnvelope? other)
        => other is not null && _points.AsSpan().SequenceEqual(other._points);
    public override bool Equals(object? obj) => Equals(obj as AudioEnvelope);
    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var point in _points) hash.Add(point);
        return hash.ToHashCode();
    }
}
