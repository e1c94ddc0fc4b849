/*
 * Moves a rig during one gesture. Begin copies the rig's active part (the curve if it has one,
 * otherwise the lattice controls, otherwise the bone local poses) into saved arrays. Each Apply
 * transforms that saved copy into work buffers and writes the result to the rig, so successive
 * matrices replace each other instead of adding up. End keeps the last applied state. Cancel
 * writes the snapshot back before releasing the rig. The buffers are reused between gestures.
 */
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
    /// <summary>
    /// Scaling is offered only for rigs without bones.
    /// </summary>
    public static bool CanScale(DeformRig rig) => rig.Bones == null;

    public static bool TryBounds(DeformRig rig, out Vector2 min, out Vector2 max)
    {
        // Starts inverted, so with no points min.X stays above max.X and the method returns false.
        min = new Vector2(float.MaxValue);
        max = new Vector2(float.MinValue);
        // Uses the same curve, then lattice, then bones priority as Begin and Apply.
        if (rig.Curve is { } curve)
            foreach (var point in curve.Curve)
                Grow(point.Position, ref min, ref max);
        else if (rig.Envelope is { } envelope)
            foreach (var point in envelope.Lattice.Control)
                Grow(point, ref min, ref max);
        else if (rig.Bones is { } bones)
            for (var bone = 0; bone < bones.Skeleton.BoneCount; bone++)
            {
                // Both ends of each bone count, so a single bone still gives a box with area.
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
        // Both arrays are reallocated together, so work always matches saved in length. An
        // unchanged length reuses them without allocating.
        if (saved.Length != source.Length)
        {
            saved = new T[source.Length];
            work = new T[source.Length];
        }
        source.CopyTo(saved);
    }

    /// <summary>
    /// Lleva la pose guardada al empezar por <paramref name="matrix"/> y la pone en el rig: los
    /// puntos de la curva con sus manijas, los controles de la retícula, o los huesos raíz (los
    /// hijos los siguen). Sin gesto en curso no hace nada.
    /// </summary>
    public void Apply(Matrix3x2 matrix)
    {
        if (_rig is not { } rig) return;
        // If the point count changed since Begin, that part is not written and Touch is not
        // called.
        if (rig.Curve is { } curve && _curve.Length == curve.Curve.Length)
        {
            // Positions get the full transform. Handles use TransformNormal, so they rotate and
            // scale but ignore the translation.
            for (var i = 0; i < _curve.Length; i++)
                _curveWork[i] = new ControlPoint(
                    Vector2.Transform(_curve[i].Position, matrix),
                    Vector2.TransformNormal(_curve[i].HandleIn, matrix),
                    Vector2.TransformNormal(_curve[i].HandleOut, matrix));
            curve.SetCurve(_curveWork);
        }
        else if (rig.Envelope is { } envelope && _lattice.Length == envelope.Lattice.Control.Length)
        {
            for (var i = 0; i < _lattice.Length; i++)
                _latticeWork[i] = Vector2.Transform(_lattice[i], matrix);
            envelope.SetControls(_latticeWork);
        }
        else if (rig.Bones is { } bones && _bones.Length == bones.Skeleton.BoneCount)
        {
            var specs = bones.Skeleton.Bones;
            // Only roots get the matrix. Child poses stay relative to their parent, so they follow
            // it.
            for (var i = 0; i < _bones.Length; i++)
                _bonesWork[i] = specs[i].IsRoot ? _bones[i] * matrix : _bones[i];
            bones.SetLocalPoses(_bonesWork);
        }
        else return;
        // Reached only when one of the branches wrote to the rig.
        rig.Touch();
    }

    public void End() => _rig = null;

    public void Cancel()
    {
        // The identity writes the saved snapshot back unchanged. It must run before _rig is
        // cleared, or Apply would return at once.
        Apply(Matrix3x2.Identity);
        _rig = null;
    }
}
