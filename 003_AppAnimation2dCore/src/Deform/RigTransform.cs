using System.Numerics;

namespace AppAnimation2d.Core.Deform;

/// <summary>Corrige el tamaño del rig ya deformado manteniendo su pose.</summary>
public static class RigTransform
{
    public static RigPose ScalePose(RigPose pose, float scale, DeformMode mode)
    {
        var values = new Vector2[pose.Length];
        for (var i = 0; i < values.Length; i++)
        {
            var isBoneExtreme = mode == DeformMode.Bones && i % 2 == 1;
            values[i] = isBoneExtreme ? pose.Values[i] : pose.Values[i] * scale;
        }
        return new RigPose(values);
    }
}
