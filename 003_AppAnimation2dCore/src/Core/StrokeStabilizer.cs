using System.Numerics;

namespace AppAnimation2d.Core;

/// <summary>
/// Forwards a drawn line's input through the brush's radius-decoupled stabilizer and returns the displayed points.
/// </summary>
public sealed class StrokeStabilizer
{
    /// <summary>Spacing between resampled points, in pen pixels.</summary>
    public const float SpacingPixels = 2f;

    /// <summary>Stabiliser 1.0 averages roughly this many pixels of input.</summary>
    public const float MaxWindowPixels = 40f;

    /// <summary>
    /// The half window is clamped to 0..MaxHalf.
    /// </summary>
    private const int MaxHalf = 30;
    /// <summary>
    /// A window spans at most 2*MaxHalf+1 = 61 of the newest samples, so the 128-slot ring never
    /// overwrites a sample that is still being averaged.
    /// </summary>
    private const int Ring    = 128;

    private readonly Vector3[] _samples = new Vector3[Ring];

    private StrokePoint[] _out = new StrokePoint[64];
    private int   _outCount;
    private float _length;
    private float _step;
    private int   _half;

    private Vector2 _lead;
    private float   _leadPressure;
    private float   _carry;
    private int     _count;
    private int     _emitted;
    private StrokePoint _raw;
    private bool    _firstPressure;

    /// <summary>Reset with the line's length and stabiliser; returns the point to draw instantly.</summary>
    /// <param name="pixel">One pen pixel, as a fraction of the page, for spacing and window — both are measured in pixels independent of the brush radius.</param>
    public StrokePoint Begin(StrokePoint first, float length, float smoothing, float pixel = 1f)
    {
        _length = MathF.Max(0f, length);
        // The floor keeps the step positive; a zero step would never advance Walk's loop.
        _step   = SpacingPixels * MathF.Max(1e-4f, pixel);
        // For example, smoothing 0.5 gives 0.5*40/2/2 = 5, a window of 11 samples spanning about
        // 20 px.
        _half   = Math.Clamp((int)MathF.Round(Math.Clamp(smoothing, 0f, 1f) * MaxWindowPixels / SpacingPixels / 2f), 0, MaxHalf);

        _lead          = new Vector2(first.X, first.Y);
        _leadPressure  = first.Pressure;
        _carry         = 0f;
        _count         = 0;
        // Sample 0 is the point Begin returns, so emitting starts at sample 1.
        _emitted       = 1;
        _raw           = first;
        _firstPressure = true;
        Store(new Vector3(first.X, first.Y, first.Pressure));
        return first;
    }

    /// <summary>One pointer sample; the displayed points it resolves, possibly none. Valid until the next call.</summary>
    public ReadOnlySpan<StrokePoint> Push(StrokePoint raw)
    {
        _outCount = 0;
        _raw      = raw;
        TrustPressure(raw.Pressure);

        var gap = new Vector2(raw.X, raw.Y) - _lead;
        var dist = gap.Length();
        if (dist <= _length)
        {
            // Within the line's length the lead stays put; only its pressure follows the cursor.
            _leadPressure = raw.Pressure;
            return ReadOnlySpan<StrokePoint>.Empty;
        }

        // The lead trails the cursor by _length. For example, a lead at (0,0), length 10 and
        // cursor at (30,0) walk the lead to (20,0). Here dist > _length >= 0, so the division is
        // safe.
        Walk(_lead + gap * ((dist - _length) / dist), raw.Pressure);
        return _out.AsSpan(0, _outCount);
    }

    /// <summary>Pen-up: walks to where the cursor ended, stores that point, and flushes the remaining points with windows narrowing toward the end.</summary>
    public ReadOnlySpan<StrokePoint> Finish()
    {
        _outCount = 0;
        Walk(new Vector2(_raw.X, _raw.Y),_raw.Pressure);

        var last = At(_count - 1);
        // Skips a duplicate end sample when walking already landed on the cursor.
        if (Vector2.Distance(new Vector2(last.X, last.Y), new Vector2(_raw.X, _raw.Y)) > 0.01f)
            Store(new Vector3(_raw.X, _raw.Y, _raw.Pressure));
        EmitReady(_count - 1);
        return _out.AsSpan(0, _outCount);
    }

    private void Walk(Vector2 to, float pressure)
    {
        var from        = _lead;
        var from_p      = _leadPressure;
        var total       = Vector2.Distance(from, to);
        // _carry is the distance walked past the last sample, so spacing stays exactly _step
        // across calls. It stays below _step, so next is positive and a zero total never enters
        // the loop.
        var next        = _step - _carry;
        while (next <= total)
        {
            var t = next / total;
            var p = Vector2.Lerp(from, to, t);
            Store(new Vector3(p.X, p.Y, from_p + (pressure - from_p) * t));
            // Emission lags by _half samples, so each emitted point has a full window on both
            // sides.
            EmitReady(_count - 1 - _half);
            next += _step;
        }

        // For example, step 2, carry 0 and total 5 place samples at 2 and 4 and leave a carry of
        // 1.
        _carry         = total - (next - _step);
        _lead          = to;
        _leadPressure  = pressure;
    }

    /// <summary>Everything whose window is not cut off by the end — with half 0 that is every sample as it arrives.</summary>
    private void EmitReady(int upTo)
    {
        var lastIndex = _count - 1;
        while (_emitted <= upTo)
        {
            // Near either end the window shrinks, so it never reads before sample 0 or past the
            // newest sample.
            var half = Math.Min(_half, Math.Min(_emitted, lastIndex - _emitted));
            Append(Average(_emitted, half));
            _emitted++;
        }
    }

    /// <summary>Triangle-weighted mean of the samples within <paramref name="half"/> of <paramref name="center"/>.</summary>
    private StrokePoint Average(int center, int half)
    {
        var sum = Vector3.Zero;
        var weightSum = 0f;
        for (var k = -half; k <= half; k++)
        {
            // For example, half 2 gives weights 1,2,3,2,1, which sum to 9.
            var weight = half + 1 - Math.Abs(k);
            sum += At( center + k) * weight;
            weightSum += weight;
        }

        sum /= weightSum;
        return new StrokePoint(sum.X, sum.Y, sum.Z, false, null);
    }

    /// <summary>On the first real pressure change, a rise of at least 0.2 means the samples so far were taken before contact; they take the new pressure.</summary>
    private void TrustPressure(float pressure)
    {
        // Only the first change of at least 0.02 is judged; later changes are never reconsidered.
        if (!_firstPressure || MathF.Abs(pressure - _leadPressure) < 0.02f)
            return;
        _firstPressure = false;

        const float fullPress = 0.2f;
        if (pressure - _leadPressure < fullPress)
            return;

        // Only samples still in the ring are rewritten; points already emitted keep their old
        // pressure.
        for (var i = Math.Max(0, _count - Ring); i < _count; i++)
            _samples[i % Ring].Z = pressure;
        _leadPressure = pressure;
    }

    private void Store(Vector3 sample) => _samples[_count++ % Ring] = sample;

    private Vector3 At(int index) => _samples[index % Ring];

    private void Append(StrokePoint point)
    {
        if (_outCount == _out.Length)
            Array.Resize(ref _out, _out.Length * 2);
        _out[_outCount++] = point;
    }
}
