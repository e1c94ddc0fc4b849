using System;
using System.Numerics;

namespace AppAnimation2d.Core.Nodes;

/// <summary>
/// Deltas holds Samples entries per content item, item by item: item i, sample s sits at i *
/// Samples + s.
/// </summary>
public sealed record EffectMotion(Matrix3x2[] Deltas, int Samples)
{
    /// <summary>
    /// A record's generated equality compares the array by reference, so this compares the matrices
    /// themselves.
    /// </summary>
    public bool SameAs(EffectMotion other) =>
        other is not null && Samples == other.Samples && Deltas.AsSpan().SequenceEqual(other.Deltas);
}

/// <summary>Estimates, for each sampled time, how far the content has moved on the canvas.</summary>
public static class MotionSampler
{
    const float PixelsPerSample = 1.5f;
    const float Probe = 200;

    /// <summary>
    /// The motion of each content item over the open shutter: <see cref="EffectSettings.Shutter"/> degrees of a frame
    /// leading up to <paramref name="time"/>, sampled evenly from now back to the shutter's opening. The copies are as
    /// many as keep them about <see cref="PixelsPerSample"/> apart along the fastest item's path, between
    /// <see cref="EffectSettings.MinSamples"/> and the settings' <see cref="EffectSettings.Samples"/>. Null with no content.
    /// </summary>
    /// <param name="transforms">Each item's placement now.</param>
    /// <param name="sources">The node each item came from, matched by position; an item without one stands still.</param>
    /// <param name="transformAt">Where a source node placed its content at a time; null when it cannot say.</param>
    public static EffectMotion? Sample(EffectSettings settings, ReadOnlySpan<Matrix3x2> transforms, ReadOnlySpan<NodeId> sources,
        float time, Func<NodeId, float, Matrix3x2?> transformAt)
    {
        if (transforms.Length == 0) return null;
        // The shutter as a fraction of a frame: 180 degrees gives 0.5, so sampling reaches half a
        // frame back.
        float open = Math.Clamp(settings.Shutter, 0f, EffectSettings.MaxAngle) / 360f;

        float travel = 0f;
        for (int i = 0; i < transforms.Length; i++)
        {
            var source = i < sources.Length ? sources[i] : NodeId.None;
            // Only the shutter's opening is probed: the sample count is decided by the whole
            // span's movement.
            var back = Delta(transforms[i], source, time - open, transformAt);
            travel = MathF.Max(travel, Distance(transforms[i], transforms[i] * back));
        }

        // Raising the cap to MinSamples keeps Clamp's minimum at or below its maximum, which Clamp
        // requires.
        int most = Math.Max(settings.Samples, EffectSettings.MinSamples);
        // Both ends count as samples: 6 px of travel gives ceil(6 / 1.5) + 1 = 5. NaN or infinite
        // travel takes the cap.
        int samples = float.IsFinite(travel)
            ? Math.Clamp((int)MathF.Ceiling(travel / PixelsPerSample) + 1, EffectSettings.MinSamples, most)
            : most;
        var deltas = new Matrix3x2[transforms.Length * samples];
        for (int i = 0; i < transforms.Length; i++)
        {
            var source = i < sources.Length ? sources[i] : NodeId.None;
            for (int sample = 0; sample < samples; sample++)
            {
                // Sample 0 is now and the last sample is the shutter's opening.
                float at = time - open * sample / (samples - 1);
                // The current placement is its own starting point, so no lookup is needed.
                deltas[(i * samples) + sample] = sample == 0 ? Matrix3x2.Identity : Delta(transforms[i], source, at, transformAt);
            }
        }
        return new EffectMotion(deltas, samples);
    }

    /// <summary>The transform leading from the current placement back to the one the source node had at the given time; identity when the source or either transform is unavailable.</summary>
    static Matrix3x2 Delta(Matrix3x2 now, NodeId source, float at, Func<NodeId, float, Matrix3x2?> transformAt) =>
        !source.IsNone && transformAt(source, at) is { } before && Matrix3x2.Invert(now, out var inverse) ? inverse * before : Matrix3x2.Identity;

    /// <summary>How far corresponding points have drifted apart. Distance of the origin alone would read a node rolling on its own axis as standing still; the change of rotation and scale has to get in as well.</summary>
    static float Distance(Matrix3x2 a, Matrix3x2 b)
    {
        float Drift(Vector2 p) => Vector2.Distance(Vector2.Transform(p, a), Vector2.Transform(p, b));
        // Points Probe units from the origin turn rotation and scale into distance: a 90 degree
        // turn moves them about 283 units.
        var span = MathF.Max(Drift(new Vector2(Probe, 0)), Drift(new Vector2(0, Probe)));
        return MathF.Max(Vector2.Distance(a.Translation, b.Translation), span);
    }
}
