using System;
using System.Numerics;

namespace AppAnimation2d.Core.Nodes;

public sealed record EffectMotion(Matrix3x2[] Deltas, int Samples)
{
    public bool SameAs(EffectMotion other) =>
        other is not null && Samples == other.Samples && Deltas.AsSpan().SequenceEqual(other.Deltas);
}

/// <summary>Estimates, for each sampled time, how far the content has moved on the canvas.</summary>
public static class MotionSampler
{
    const float PixelsPerSample = 1.5f;
    const float Probe = 200;

    /// <summary>The transform leading from the current placement back to the one the source node had at the given time; identity when the source or either transform is unavailable.</summary>
    static Matrix3x2 Delta(Matrix3x2 now, NodeId source, float at, Func<NodeId, float, Matrix3x2?> transformAt) =>
        !source.IsNone && transformAt(source, at) is { } before && Matrix3x2.Invert(now, out var inverse) ? inverse * before : Matrix3x2.Identity;

    /// <summary>How far corresponding points have drifted apart. Distance of the origin alone would read a node rolling on its own axis as standing still; the change of rotation and scale has to get in as well.</summary>
    static float Distance(Matrix3x2 a, Matrix3x2 b)
    {
        float Drift(Vector2 p) => Vector2.Distance(Vector2.Transform(p, a), Vector2.Transform(p, b));
        var span = MathF.Max(Drift(new Vector2(Probe, 0)), Drift(new Vector2(0, Probe)));
        return MathF.Max(Vector2.Distance(a.Translation, b.Translation), span);
    }
}
