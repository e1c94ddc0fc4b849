using System.Numerics;

namespace AppAnimation2d.Core.Deform;

/// <summary>
/// A freehand stroke as a mesh: its flattened points become the deformer's rest
/// shape, and pressures travel by index (mesh ↔ stroke) so the committed stroke keeps its width and
/// identity through the deform. Immutable.
/// </summary>
public sealed class StrokeMesh {
    // The source stroke and its points' pressures, index-aligned with the mesh's rest shape.
    readonly Stroke _source;
    readonly float[] _pressures;

    StrokeMesh(Stroke source, DeformMesh mesh, float[] pressures) {
        _source = source;
        Mesh = mesh;
        _pressures = pressures;
    }

    /// <summary>The deformable mesh: the flattened points at rest.</summary>
    public DeformMesh Mesh { get; }

    /// <summary>
    /// Builds the mesh from a stroke: vertices in flatten order, index-aligned with the stroke's own
    /// flatten.
    /// </summary>
    public static StrokeMesh Create(Stroke stroke) {
        // Flattening a snapshot fixes the point count and order the pressures are aligned to.
        var points = StrokeCurve.Flatten(stroke.Snapshot());
        var rest = new Vector2[points.Length];
        var pressures = new float[points.Length];
        for (int i = 0; i < points.Length; i++) {
            rest[i] = new(points[i].X, points[i].Y);
            pressures[i] = points[i].Pressure; // index-aligned: mesh vertex ↔ stroke point
        }
        return new(stroke, new(rest), pressures);
    }

    /// <summary>
    /// The stroke to materialize now: the mesh's current (deformed) points back as stroke points, in the
    /// same flatten order, pressures carried by the same index.
    /// </summary>
    public Stroke ToStroke() {
        // Pressures are read at the same index, so the current points must keep the rest shape's
        // count.
        var current = Mesh.Current;
        var points = new StrokePoint[current.Length];
        for (int i = 0; i < points.Length; i++)
            points[i] = new(current[i].X, current[i].Y, _pressures[i]);
        // WithPoints is called on the source, so only the points change; everything else about the
        // stroke comes from it.
        return _source.WithPoints((PointSlice)points);
    }
}
