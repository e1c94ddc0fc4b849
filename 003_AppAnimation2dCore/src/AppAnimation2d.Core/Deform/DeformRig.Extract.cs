using System.Numerics;

namespace AppAnimation2d.Core.Deform;

public sealed partial class DeformRig
{
    /// <summary>
    /// La disposición actual de la máquina como pose guardable, el camino inverso de
    /// <see cref="ApplyPose"/>: tres desplazamientos por punto de la curva, uno por control de la
    /// retícula, dos por hueso (raíz, y extremo medido desde donde lo lleva su padre).
    /// </summary>
    public RigPose ExtractPose()
    {
        if (Curve is { } curve)
        {
            var rest = Data.Curve;
            var posed = curve.Curve;
            var values = new Vector2[rest.Length * 3];
            for (int i = 0; i < rest.Length && i < posed.Length; i++)
            {
                values[i * 3] = posed[i].Position - rest[i].Position;
                values[i * 3 + 1] = posed[i].HandleIn - rest[i].HandleIn;
                values[i * 3 + 2] = posed[i].HandleOut - rest[i].HandleOut;
            }
            return new RigPose(values);
        }
        if (Envelope is { } envelope)
        {
            var rest = envelope.Lattice.Rest;
            var controls = envelope.Lattice.Control;
            var values = new Vector2[rest.Length];
            for (int i = 0; i < values.Length; i++) values[i] = controls[i] - rest[i];
            return new RigPose(values);
        }
        if (Bones is { } bones)
        {
            var specs = Data.Bones;
            var values = new Vector2[specs.Length * 2];
            var carry = new Matrix3x2[specs.Length];
            for (int i = 0; i < specs.Length; i++)
            {
                bones.BoneEnds(i, out var joint, out var tip);
                var (origin, restTip, parent) = specs[i];
                var move = parent >= 0 ? carry[parent] : Matrix3x2.Identity;
                var carriedRoot = Vector2.Transform(origin, move);
                var shift = joint - carriedRoot;
                values[i * 2] = shift;
                values[i * 2 + 1] = tip - (Vector2.Transform(restTip, move) + shift);

                // Lo mismo que PoseBones: el paso del reposo a la pose, para los hijos.
                var direction = tip - joint;
                float angle = direction.LengthSquared() > 1e-12f
                    ? MathF.Atan2(direction.Y, direction.X)
                    : MathF.Atan2(restTip.Y - origin.Y, restTip.X - origin.X);
                Matrix3x2.Invert(RestWorld(specs[i]), out var restInverse);
                carry[i] = restInverse * (Matrix3x2.CreateRotation(angle) * Matrix3x2.CreateTranslation(joint));
            }
            return new RigPose(values);
        }
        return RigPose.Zero(0);
    }

    /// <summary>
    /// La forma actual tomada como nuevo reposo: la curva posada, o los huesos donde están ahora.
    /// Null para la retícula, cuyo reposo es siempre una rejilla regular y no guarda controles movidos.
    /// </summary>
    public RigData? ExtractStructure()
    {
        if (Curve is { } curve)
            return Data.WithCurve(curve.Curve);
        if (Bones is { } bones)
        {
            var specs = Data.Bones;
            var posed = new BoneSpec[specs.Length];
            for (int i = 0; i < specs.Length; i++)
            {
                bones.BoneEnds(i, out var joint, out var tip);
                posed[i] = new BoneSpec(joint, tip, specs[i].Parent);
            }
            return Data.WithBoneSpecs(posed);
        }
        return null;
    }
}
