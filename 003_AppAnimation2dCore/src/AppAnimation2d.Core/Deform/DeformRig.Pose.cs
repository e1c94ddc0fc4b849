using System.Numerics;

namespace AppAnimation2d.Core.Deform;

public sealed partial class DeformRig
{
    /// <summary>
    /// Lleva la máquina activa a una pose guardada y refresca la vista previa. La pose son
    /// desplazamientos respecto del reposo (<see cref="RigPose"/>): tres por punto de la curva
    /// (posición, manija de entrada, manija de salida), uno por control de la retícula, y dos por
    /// hueso (ver <see cref="PoseBones"/>). Un valor que falte cuenta como cero. No marca el rig
    /// como editado: la pose viene de fuera, no de la mano.
    /// </summary>
    public void ApplyPose(RigPose pose)
    {
        var values = pose.Values;
        if (Curve is { } curve)
        {
            var rest = Data.Curve;
            var posed = new ControlPoint[rest.Length];
            for (int i = 0; i < posed.Length; i++)
            {
                posed[i] = new ControlPoint(
                    rest[i].Position + ValueAt(values, i * 3),
                    rest[i].HandleIn + ValueAt(values, i * 3 + 1),
                    rest[i].HandleOut + ValueAt(values, i * 3 + 2));
            }
            curve.SetCurve(posed);
        }
        else if (Envelope is { } envelope)
        {
            var rest = envelope.Lattice.Rest;
            var controls = new Vector2[rest.Length];
            for (int i = 0; i < controls.Length; i++) controls[i] = rest[i] + ValueAt(values, i);
            envelope.SetControls(controls);
        }
        else if (Bones is { } bones)
        {
            var count = bones.Skeleton.BoneCount;
            var world = new Matrix3x2[count];
            var local = new Matrix3x2[count];
            PoseBones(Data.Bones, values, world, local);
            bones.SetLocalPoses(local);
        }

        if (Pipeline.Update()) Group.FillStrokes(_preview);
    }

    private static Vector2 ValueAt(ReadOnlySpan<Vector2> values, int index) =>
        (uint)index < (uint)values.Length ? values[index] : Vector2.Zero;

    /// <summary>
    /// Coloca los huesos de una pose. Cada hueso guarda dos desplazamientos: el de su raíz
    /// (índice <c>2·hueso</c>) y el de su extremo medido desde la raíz ya desplazada (índice
    /// <c>2·hueso + 1</c>). Un hijo parte de donde lo lleva su padre ya posado; el hueso apunta de su
    /// raíz a su extremo y conserva su largo de reposo, así que la piel lo sigue como un sólido.
    /// </summary>
    /// <param name="world">Transformación de mundo de cada hueso posado.</param>
    /// <param name="local">La misma, respecto del padre posado (lo que recibe el esqueleto).</param>
    internal static void PoseBones(ReadOnlySpan<BoneSpec> specs, ReadOnlySpan<Vector2> values,
        Span<Matrix3x2> world, Span<Matrix3x2> local)
    {
        Span<Matrix3x2> carry = specs.Length <= 64 ? stackalloc Matrix3x2[specs.Length] : new Matrix3x2[specs.Length];
        for (int i = 0; i < specs.Length; i++)
        {
            var (root, end, _) = BoneEnds(specs, values, carry, i);
            var (origin, tip, parent) = specs[i];
            var direction = end - root;
            float angle = direction.LengthSquared() > 1e-12f
                ? MathF.Atan2(direction.Y, direction.X)
                : MathF.Atan2(tip.Y - origin.Y, tip.X - origin.X);
            world[i] = Matrix3x2.CreateRotation(angle) * Matrix3x2.CreateTranslation(root);
            Matrix3x2.Invert(RestWorld(specs[i]), out var restInverse);
            carry[i] = restInverse * world[i];
            if (parent < 0) local[i] = world[i];
            else
            {
                Matrix3x2.Invert(world[parent], out var parentInverse);
                local[i] = world[i] * parentInverse;
            }
        }
    }

    /// <summary>
    /// Raíz posada de un hueso, su extremo (el punto al que apunta) y dónde quedaría ese extremo
    /// sin su propio desplazamiento. <paramref name="carry"/> lleva, para cada hueso anterior, el
    /// paso del reposo a su pose.
    /// </summary>
    private static (Vector2 Root, Vector2 End, Vector2 Carried) BoneEnds(
        ReadOnlySpan<BoneSpec> specs, ReadOnlySpan<Vector2> values, ReadOnlySpan<Matrix3x2> carry, int bone)
    {
        var (origin, tip, parent) = specs[bone];
        var move = parent >= 0 ? carry[parent] : Matrix3x2.Identity;
        var shift = ValueAt(values, bone * 2);
        var root = Vector2.Transform(origin, move) + shift;
        var carried = Vector2.Transform(tip, move) + shift;
        return (root, carried + ValueAt(values, bone * 2 + 1), carried);
    }

    /// <summary>Transformación de mundo de un hueso en reposo: girado hacia su extremo, en su raíz.</summary>
    internal static Matrix3x2 RestWorld(BoneSpec spec) =>
        Matrix3x2.CreateRotation(MathF.Atan2(spec.Tip.Y - spec.Origin.Y, spec.Tip.X - spec.Origin.X)) *
        Matrix3x2.CreateTranslation(spec.Origin);

    /// <summary>
    /// Gira un hueso posado hasta el ángulo de mundo <paramref name="angle"/> sin mover su raíz:
    /// reescribe el desplazamiento de su extremo en <paramref name="values"/>. Los hijos lo siguen.
    /// </summary>
    internal static void TurnBone(ReadOnlySpan<BoneSpec> specs, Span<Vector2> values, int bone, float angle)
    {
        var world = new Matrix3x2[specs.Length];
        var local = new Matrix3x2[specs.Length];
        PoseBones(specs, values, world, local);
        var carry = new Matrix3x2[specs.Length];
        for (int i = 0; i < specs.Length; i++)
        {
            Matrix3x2.Invert(RestWorld(specs[i]), out var restInverse);
            carry[i] = restInverse * world[i];
        }
        var (root, end, carried) = BoneEnds(specs, values, carry, bone);
        float length = MathF.Max(Vector2.Distance(root, end), Vector2.Distance(specs[bone].Origin, specs[bone].Tip));
        var (sin, cos) = MathF.SinCos(angle);
        values[bone * 2 + 1] = root + new Vector2(cos, sin) * length - carried;
    }
}
