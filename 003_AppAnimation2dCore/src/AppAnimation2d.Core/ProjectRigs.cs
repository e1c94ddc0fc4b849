using System.IO;
using System.Numerics;
using AppAnimation2d.Core.Deform;

namespace AppAnimation2d.Core;

/// <summary>
/// Una clave de rig dentro del archivo: el marco, el acabado de la entrada
/// —o su curva— y los valores, entremezclados x/y.
/// <paramref name="Curve"/> es opcional: si falta, no se reconoce o es de las antiguas,
/// cuentan el marco y el acabado.
/// </summary>
internal sealed record RigKeyFile(int Frame, Easing Easing, float[] Values, string? Curve = null);

/// <summary>
/// El rig como viaja en el proyecto. Curva, retícula y huesos se guardan en bruto
/// como arrays de floats; las claves viajan aparte. <paramref name="Keys"/> puede faltar
/// si no hay ninguna clave — nula es lo mismo que vacía.
/// </summary>
internal sealed record RigFile(DeformMode Mode, float[] Curve, float[] Lattice, int Columns, int Rows,
    float[] Bones, RigKeyFile[] Keys, float RigidTip = 0f, bool KeepVolume = false, bool KeepLength = false,
    bool LocalBones = false);

/// <summary>
/// Lo que el rig guarda en el archivo y su lectura de vuelta. Puro: cada acto
/// se prueba sin necesitar la vista.
/// </summary>
internal static class ProjectRigs
{
    // Seis floats por punto de la curva — posición y las dos manijas — y cinco por hueso.
    private const int CurveStride = 6;
    private const int BoneStride = 5;

    /// <summary>
    /// Vuelve a montar el rig de un archivo sobre <paramref name="layer"/>. Cualquier dato que no
    /// llegue a leerse tumba la apertura entera con una <see cref="InvalidDataException"/>.
    /// </summary>
    public static void Restore(Layer layer, RigFile? file, bool showDeformers)
    {
        if (file == null) return;
        var curve = ReadCurve(file.Curve ?? []);
        var lattice = ReadLattice(file);
        var bones = ReadBones(file.Bones ?? []);
        var baked = RigData.Restore(file.Mode, curve, lattice, bones, [], default);
        var keys = new List<RigKey>();
        foreach (var k in (file.Keys ?? []).OrderBy(k => k.Frame))
        {
            if (k.Frame < 0)
                throw new InvalidDataException("El archivo del proyecto está dañado: clave de rig negativa.");
            if (k.Values == null || k.Values.Length != baked.PoseSize * 2)
                throw new InvalidDataException("El archivo del proyecto está dañado: una clave de rig no encaja con su estructura.");
            keys.Add(EaseCurve.TryParse(k.Curve, out var ec) && !ec.IsLegacy
                ? RigKey.Create(k.Frame, Unflatten(k.Values), ec)
                : new RigKey(k.Frame, Unflatten(k.Values), k.Easing));
        }
        layer.RestoreRig(RigData.Restore(file.Mode, curve, lattice, bones, keys.ToArray(),
            new RigOptions(file.RigidTip, file.KeepVolume, file.KeepLength, file.LocalBones)), showDeformers);
    }

    /// <summary>
    /// El rig de una capa en la forma del archivo, o null si la capa no lleva rig. La retícula
    /// solo viaja con el modo de envolvente, que es el único que la lee de vuelta.
    /// </summary>
    public static RigFile? Capture(RigData? rig)
    {
        if (rig == null) return null;
        var curve = new float[rig.Curve.Length * CurveStride];
        for (var i = 0; i < rig.Curve.Length; i++)
        {
            var p = rig.Curve[i];
            var o = i * CurveStride;
            curve[o] = p.Position.X; curve[o + 1] = p.Position.Y;
            curve[o + 2] = p.HandleIn.X; curve[o + 3] = p.HandleIn.Y;
            curve[o + 4] = p.HandleOut.X; curve[o + 5] = p.HandleOut.Y;
        }
        var bones = new float[rig.Bones.Length * BoneStride];
        for (var i = 0; i < rig.Bones.Length; i++)
        {
            var b = rig.Bones[i];
            var o = i * BoneStride;
            bones[o] = b.Origin.X; bones[o + 1] = b.Origin.Y;
            bones[o + 2] = b.Tip.X; bones[o + 3] = b.Tip.Y;
            bones[o + 4] = b.Parent;
        }
        var l = rig.Lattice;
        float[] lattice = rig.Mode == DeformMode.Envelope ? [l.Origin.X, l.Origin.Y, l.Size.X, l.Size.Y] : [];
        var keys = new RigKeyFile[rig.Keys.Length];
        for (var i = 0; i < keys.Length; i++)
        {
            var k = rig.Keys[i];
            keys[i] = new RigKeyFile(k.Frame, k.Easing, Flatten(k.Pose), k.CustomCurve?.ToStoredCode());
        }
        var options = rig.Options;
        return new RigFile(rig.Mode, curve, lattice, l.Columns, l.Rows, bones, keys,
            options.RigidTip, options.KeepVolume, options.KeepLength, options.LocalBones);
    }

    /// <summary>x,y,x,y…</summary>
    private static float[] Flatten(RigPose pose)
    {
        var data = new float[pose.Length * 2];
        for (var i = 0; i < pose.Length; i++)
        {
            data[i * 2] = pose.Values[i].X;
            data[i * 2 + 1] = pose.Values[i].Y;
        }
        return data;
    }

    private static RigPose Unflatten(float[] values)
    {
        var points = new Vector2[values.Length / 2];
        for (var i = 0; i < points.Length; i++) points[i] = new Vector2(values[i * 2], values[i * 2 + 1]);
        return new RigPose(points);
    }

    private static ControlPoint[] ReadCurve(float[] data)
    {
        if (data.Length % CurveStride != 0)
            throw new InvalidDataException("El archivo del proyecto está dañado: la curva del rig está incompleta.");
        var points = new ControlPoint[data.Length / CurveStride];
        for (var i = 0; i < points.Length; i++)
        {
            var o = i * CurveStride;
            points[i] = new ControlPoint(new Vector2(data[o], data[o + 1]), new Vector2(data[o + 2], data[o + 3]), new Vector2(data[o + 4], data[o + 5]));
        }
        return points;
    }

    private static LatticeSpec ReadLattice(RigFile file)
    {
        if (file.Mode != DeformMode.Envelope) return default;
        var l = file.Lattice;
        if (l == null || l.Length != 4 || file.Columns < 2 || file.Columns > 16 || file.Rows < 2
            || file.Rows > 16 || !(l[2] > 0f) || !(l[3] > 0f))
            throw new InvalidDataException("El archivo del proyecto está dañado: la retícula del rig no es válida.");
        return new LatticeSpec(new Vector2(l[0], l[1]), new Vector2(l[2], l[3]), file.Columns, file.Rows);
    }

    private static BoneSpec[] ReadBones(float[] data)
    {
        if (data.Length % BoneStride != 0)
            throw new InvalidDataException("El archivo del proyecto está dañado: los huesos del rig están incompletos.");
        var bones = new BoneSpec[data.Length / BoneStride];
        for (var i = 0; i < bones.Length; i++)
        {
            var o = i * BoneStride;
            var parent = (int)data[o + 4];
            if (parent >= i || parent < -1)
                throw new InvalidDataException("El archivo del proyecto está dañado: un hueso depende de otro que no existe.");
            bones[i] = new BoneSpec(new Vector2(data[o], data[o + 1]), new Vector2(data[o + 2], data[o + 3]), parent);
        }
        return bones;
    }
}
