/*
 * Computes the bones' world transforms by chaining each bone's local matrix with its parent's
 * world matrix. The constructor does this once for RestLocal to store bind matrices and their
 * inverses. ComputeWorld does it for any local pose, and ComputeSkin multiplies each inverse bind
 * by the posed world. A pose equal to the rest pose therefore gives identity skin matrices.
 */
using System.Numerics;

namespace AppAnimation2d.Core.Deform;

/// <summary>
/// Esqueleto 2D. RestLocal es la transformación de cada hueso respecto del
/// padre; los huesos deben estar guardados en orden parent-first.
/// </summary>
public sealed class Skeleton
{
    private readonly Bone[] _bones;
    private readonly Matrix3x2[] _bindWorld;
    private readonly Matrix3x2[] _inverseBind;

    public Skeleton(ReadOnlySpan<Bone> bones)
    {
        _bones = bones.ToArray();
        _bindWorld = new Matrix3x2[_bones.Length];
        _inverseBind = new Matrix3x2[_bones.Length];
        for (var i = 0; i < _bones.Length; i++)
        {
            var parent = _bones[i].Parent;
            // The unsigned cast rejects negative parents other than -1 and parents at or after i
            // in one test. Parent -2 becomes a huge value, and parent 3 for bone 2 fails too.
            if (parent != -1 && (uint)parent >= (uint)i)
                throw new ArgumentException($"El hueso {i} tiene un padre que no va antes que él.", nameof(bones));
            // With System.Numerics row vectors, local * parentWorld applies the local transform
            // first and then the parent's.
            _bindWorld[i] = parent == -1 ? _bones[i].RestLocal : _bones[i].RestLocal * _bindWorld[parent];
            // A bone that cannot be inverted, for example one with zero scale, is rejected here
            // instead of producing a broken skin later.
            if (!Matrix3x2.Invert(_bindWorld[i], out _inverseBind[i]))
                throw new ArgumentException($"El hueso {i} tiene una transformación que no se puede invertir.", nameof(bones));
        }
    }

    public int BoneCount => _bones.Length;
    public ReadOnlySpan<Bone> Bones => _bones;
    public ReadOnlySpan<Matrix3x2> BindWorld => _bindWorld;

    public void CopyRestPose(Span<Matrix3x2> localPose)
    {
        RequireLength(localPose.Length);
        for (var i = 0; i < _bones.Length; i++)
            localPose[i] = _bones[i].RestLocal;
    }

    public void ComputeWorld(ReadOnlySpan<Matrix3x2> localPose, Span<Matrix3x2> world)
    {
        RequireLength(localPose.Length);
        RequireLength(world.Length);
        for (var i = 0; i < _bones.Length; i++)
        {
            var parent = _bones[i].Parent;
            // Correct only because the parent-first order checked in the constructor ensures
            // world[parent] is already filled.
            world[i] = parent == -1 ? localPose[i] : localPose[i] * world[parent];
        }
    }

    /// <summary>
    /// Recorre la cadena y combina la inversa del bind de cada hueso con su
    /// transformación de mundo.
    /// </summary>
    public void ComputeSkin(
        ReadOnlySpan<Matrix3x2> localPose,
        Span<Matrix3x2> world,
        Span<Matrix3x2> skin)
    {
        // skin is checked before ComputeWorld runs, so a wrong skin length throws before world is
        // written.
        RequireLength(skin.Length);
        ComputeWorld(localPose, world);
        for (var i = 0; i < _bones.Length; i++)
            skin[i] = _inverseBind[i] * world[i];
    }

    private void RequireLength(int length)
    {
        if (length != _bones.Length)
            throw new ArgumentException("Debe haber una matriz por hueso.");
    }
}
