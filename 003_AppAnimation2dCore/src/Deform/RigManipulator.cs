using System.Numerics;

namespace AppAnimation2d.Core.Deform;

/// <summary>
/// Estado temporal de "Mover vértices". Cada gesto recalcula desde la pose
/// original, no desde el resultado.
/// </summary>
public sealed partial class RigManipulator
{
    private DeformRig? _rig;
    private ControlPoint[] _curve = Array.Empty<ControlPoint>();
    private ControlPoint[] _curveWork = Array.Empty<ControlPoint>();
    private Vector2[] _lattice = Array.Empty<Vector2>();
    private Vector2[] _latticeWork = Array.Empty<Vector2>();
    private Matrix3x2[] _bones = Array.Empty<Matrix3x2>();
    private Matrix3x2[] _bonesWork = Array.Empty<Matrix3x2>();

    public bool IsActive => _rig != null;
    public static bool CanScale(DeformRig rig) => rig.Bones == null;

    public static bool TryBounds(DeformRig rig, out Vector2 min, out Vector2 max)
    {
        min = new Vector2(float.MaxValue);
        max = new Vector2(float.MinValue);
        if (rig.Curve is { } curve)
            foreach (var point in curve.Curve)
                Grow(point.Position, ref min, ref max);
        else if (rig.Envelope is { } envelope)
            foreach (var point in envelope.Lattice.Control)
                Grow(point, ref min, ref max);
        else if (rig.Bones is { } bones)
            for (var bone = 0; bone < bones.Skeleton.BoneCount; bone++)
            {
                bones.BoneEnds(bone, out var origin, out var tip);
                Grow(origin, ref min, ref max);
                Grow(tip, ref min, ref max);
            }
        return min.X <= max.X;
    }

    private static void Grow(Vector2 point, ref Vector2 min, ref Vector2 max)
    {
        min = Vector2.Min(min, point);
        max = Vector2.Max(max, point);
    }

    public void Begin(DeformRig rig)
    {
        _rig = rig;
        if (rig.Curve is { } curve)
            Snapshot(curve.Curve, ref _curve, ref _curveWork);
        else if (rig.Envelope is { } envelope)
            Snapshot<Vector2>(envelope.Lattice.Control, ref _lattice, ref _latticeWork);
        else if (rig.Bones is { } bones)
            Snapshot(bones.LocalPose, ref _bones, ref _bonesWork);
    }

    private static void Snapshot<T>(
        ReadOnlySpan<T> source,
        ref T[] saved,
        ref T[] work)
    {
        if (saved.Length != source.Length)
        {
            saved = new T[source.Length];
            work = new T[source.Length];
        }
        source.CopyTo(saved);
    }

    public void End() => _rig = null;

    public void Cancel()
    {
        Apply(Matrix3x2.Identity);
        _rig = null;
    }
}
