/*
 * Builds a posed, read-only copy of rig geometry from RigData and a RigPose for one frame. Curve
 * mode fills only Curve, Envelope mode fills only Points, and every other mode fills Points and
 * Tips from the posed bones. Unused arrays are left empty.
 */
using System.Numerics;

namespace AppAnimation2d.Core.Deform;

/// <summary>
/// Geometría ya posteada del rig para pintar la superficie. No guarda cálculos
/// anteriores: basta reemplazarla cuando hay una pose nueva.
/// </summary>
public sealed partial class RigOutline
{
    private RigOutline(
        RigData data,
        int frame,
        ControlPoint[] curve,
        Vector2[] points,
        Vector2[] tips)
    {
        Data = data;
        Frame = frame;
        Curve = curve;
        Points = points;
        Tips = tips;
    }

    public RigData Data { get; }
    public int Frame { get; }
    public ControlPoint[] Curve { get; }
    public Vector2[] Points { get; }
    public Vector2[] Tips { get; }

    public static RigOutline Create(RigData data, RigPose pose, int frame)
    {
        var values = pose.Values;
        return data.Mode switch
        {
            DeformMode.Curve => new(data, frame, PosedCurve(data, values), [], []),
            DeformMode.Envelope => new(data, frame, [], PosedLattice(data, values), []),
            _ => PosedBones(data, values, frame),
        };
    }

    /// <summary>
    /// The pose holds three offsets per control point: position, HandleIn, then HandleOut. Point 2
    /// therefore reads values[6], [7] and [8], and the pose must hold at least three times the
    /// point count.
    /// </summary>
    private static ControlPoint[] PosedCurve(RigData data, ReadOnlySpan<Vector2> values)
    {
        var curve = new ControlPoint[data.Curve.Length];
        for (var i = 0; i < curve.Length; i++)
        {
            var old = data.Curve[i];
            curve[i] = new(
                old.Position + values[i * 3],
                old.HandleIn + values[i * 3 + 1],
                old.HandleOut + values[i * 3 + 2]);
        }
        return curve;
    }

    /// <summary>Raíz y extremo de cada hueso en la pose, con el largo de reposo del hueso.</summary>
    private static RigOutline PosedBones(RigData data, ReadOnlySpan<Vector2> values, int frame)
    {
        // Only the world matrices are kept. The second array passed to PoseBones is created and
        // then dropped.
        var specs = data.Bones;
        var world = new Matrix3x2[specs.Length];
        DeformRig.PoseBones(specs, values, world, new Matrix3x2[specs.Length]);
        var points = new Vector2[specs.Length];
        var tips = new Vector2[specs.Length];
        for (var i = 0; i < specs.Length; i++)
        {
            // The tip is placed at the bone's rest length along its world X axis. A bone from
            // (0,0) to (3,4) gives length 5, so the tip is (5,0) transformed by world[i].
            var length = Vector2.Distance(specs[i].Origin, specs[i].Tip);
            points[i] = world[i].Translation;
            tips[i] = Vector2.Transform(new Vector2(length, 0), world[i]);
        }
        return new(data, frame, [], points, tips);
    }

    private static Vector2[] PosedLattice(RigData data, ReadOnlySpan<Vector2> values)
    {
        // Envelope mode expects Lattice to be set. The rest grid is rebuilt from the spec, and
        // each pose value offsets the control with the same index.
        var spec = data.Lattice!;
        var rest = new FfdLattice(spec.Origin, spec.Size, spec.Columns, spec.Rows).Rest;
        var points = new Vector2[rest.Length];
        for (var i = 0; i < points.Length; i++)
            points[i] = rest[i] + values[i];
        return points;
    }
}
