using System.Numerics;

namespace AppAnimation2d.Core.Deform;

/// <summary>Corrige el tamaño del rig ya deformado manteniendo su pose.</summary>
public static class RigTransform
{
    /// <summary>
    /// El rig llevado por <paramref name="matrix"/>: los puntos de la curva, la retícula y los
    /// huesos se mueven con ella, y las poses de sus claves se reescalan por
    /// <paramref name="scale"/> (<see cref="ScalePose"/>). La retícula sigue alineada con los ejes:
    /// se mueve su origen y se escala su tamaño.
    /// </summary>
    public static RigData Transformed(RigData rig, Matrix3x2 matrix, float scale)
    {
        var curve = rig.Curve.ToArray();
        for (var i = 0; i < curve.Length; i++)
            curve[i] = new ControlPoint(
                Vector2.Transform(curve[i].Position, matrix),
                Vector2.TransformNormal(curve[i].HandleIn, matrix),
                Vector2.TransformNormal(curve[i].HandleOut, matrix));

        var bones = rig.Bones.ToArray();
        for (var i = 0; i < bones.Length; i++)
            bones[i] = bones[i] with
            {
                Origin = Vector2.Transform(bones[i].Origin, matrix),
                Tip = Vector2.Transform(bones[i].Tip, matrix),
            };

        var lattice = rig.Lattice;
        // A lattice with no columns is left unchanged.
        if (lattice.Columns > 0)
            lattice = lattice with
            {
                Origin = Vector2.Transform(lattice.Origin, matrix),
                Size = Vector2.Max(lattice.Size * MathF.Abs(scale), Vector2.One),
            };

        // Mismo número de puntos, controles y huesos: las claves se conservan en cada paso.
        var moved = rig.WithCurve(curve).WithLattice(lattice).WithBoneSpecs(bones);
        // Each key's pose is rescaled and written back with its own curve.
        foreach (var key in rig.Keys)
            moved = moved.WithKey(key.Frame, ScalePose(key.Pose, scale, rig.Mode), key.Curve);
        return moved;
    }

    public static RigPose ScalePose(RigPose pose, float scale, DeformMode mode)
    {
        var values = new Vector2[pose.Length];
        for (var i = 0; i < values.Length; i++)
        {
            // In bones mode, values alternate between position and extreme; odd indices keep their
            // value, and the others are multiplied by scale.
            var isBoneExtreme = mode == DeformMode.Bones && i % 2 == 1;
            values[i] = isBoneExtreme ? pose.Values[i] : pose.Values[i] * scale;
        }
        return new RigPose(values);
    }
}
