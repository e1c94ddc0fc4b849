using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace AppAnimation2d.Core.Deform;

/// <summary>
/// Several strokes as one point set in one mesh, so every stroke bends with the same deformer.
/// What <see cref="StrokeMesh"/> does for one stroke, for a group.
/// </summary>
public sealed class StrokeGroupMesh {
    // Strokes in document order, with the index of each one's first flattened point, so the
    // committed strokes take the points the deformed mesh moved, at the same indexes.
    readonly Stroke[] _sources;
    readonly int[] _starts; // sources.Length + 1, the point ranges' bounds
    readonly float[] _pressures;

    StrokeGroupMesh(Stroke[] sources, int[] starts, float[] pressures, DeformMesh mesh) {
        _sources = sources; _starts = starts; _pressures = pressures; Mesh = mesh;
    }

    public DeformMesh Mesh { get; }

    // The strokes the mesh flattened, in the order the committed strokes follow.
    public IReadOnlyList<Stroke> Sources => _sources;

    /// <summary>
    /// <b>Complexity</b>: time and memory O(K), K the points of all the strokes: one flatten per stroke.
    /// </summary>
    public static StrokeGroupMesh Create(IReadOnlyList<Stroke> strokes) {
        var curves = new StrokePoint[strokes.Count][];
        // Cumulative bounds with starts[0] = 0: strokes of 3 and 5 points give 0, 3, 8, so the
        // second stroke is indexes 3 to 7.
        var starts = new int[strokes.Count + 1];
        for (int i = 0; i < strokes.Count; i++) {
            // Each stroke is flattened once, from a snapshot, so the mesh and the rebuilt strokes
            // agree on the point count.
            curves[i] = StrokeCurve.Flatten(strokes[i].Snapshot());
            starts[i + 1] = starts[i] + curves[i].Length;
        }
        // An empty stroke list gives a mesh with no points.
        var rest = new Vector2[starts[^1]];
        var pressures = new float[starts[^1]];
        for (int i = 0; i < curves.Length; i++)
            for (int k = 0; k < curves[i].Length; k++) {
                rest[starts[i] + k] = new(curves[i][k].X, curves[i][k].Y);
                pressures[starts[i] + k] = curves[i][k].Pressure;
            }
        // The strokes are copied to an array, so later changes to the caller's list cannot shift
        // the ranges.
        return new(strokes.ToArray(), starts, pressures, new(rest));
    }

    /// <summary>The done strokes: meshed points moved through the mesh, pressures kept.</summary>
    public Dictionary<Stroke, Stroke> BuildStrokes() {
        var map = new Dictionary<Stroke, Stroke>(_sources.Length);
        FillStrokes(map);
        return map;
    }

    /// <summary>BuildStrokes into a reused dictionary, cleared first.</summary>
    public void FillStrokes(Dictionary<Stroke, Stroke> map) {
        // Clearing first drops entries left over from a previous fill.
        map.Clear();
        var current = Mesh.Current;
        for (int i = 0; i < _sources.Length; i++) {
            var points = new StrokePoint[_starts[i + 1] - _starts[i]];
            for (int k = 0; k < points.Length; k++) {
                var p = current[_starts[i] + k];
                points[k] = new(p.X, p.Y, _pressures[_starts[i] + k]);
            }
            // The map is keyed by source stroke, so a stroke listed twice keeps only its last
            // range.
            map[_sources[i]] = _sources[i].WithPoints((PointSlice)points);
        }
    }
}
