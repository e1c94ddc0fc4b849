using System.Numerics;

namespace AppAnimation2d.Core.Rig;

/// <summary>
/// Decides which strokes belong to which puppet piece — the assignment step
/// of auto-rigging, split out so it can be tested without the network.
/// </summary>
public static class PuppetPlanner
{
    /// <summary>
    /// Every stroke, assigned to the bone nearest its centre; strokes without
    /// bounds are left out. The result is parallel to <paramref name="joints"/>.
    /// </summary>
    public static List<Stroke>[] Assign(IReadOnlyList<Stroke> strokes, IReadOnlyList<Vector2> joints)
    {
        var buckets = new List<Stroke>[joints.Count];
        for (var i = 0; i < buckets.Length; i++)
            buckets[i] = [];
        // With no joints there is no bone to assign to, so every stroke is dropped rather than
        // indexed into an empty array.
        if (buckets.Length == 0)
            return buckets;

        // Each stroke is placed by the centre of its own bounds, not by the centre of the whole
        // selection.
        foreach (var stroke in strokes)
            if (CenterOf([stroke]) is { } at)
                buckets[NearestBone(joints, at)].Add(stroke);

        return buckets;
    }

    /// <summary>The non-empty pieces, each with its bone's joint as pivot.</summary>
    public static List<(List<Stroke> Strokes, Vector2 Pivot)> Propose(
        IReadOnlyList<Stroke> strokes, IReadOnlyList<Vector2> joints)
    {
        var buckets = Assign(strokes, joints);
        var pieces = new List<(List<Stroke>, Vector2)>(buckets.Length);
        // Empty buckets are skipped, so a piece's position in the result no longer matches its
        // joint's index.
        for (var i = 0; i < buckets.Length; i++)
            if (buckets[i].Count > 0)
                pieces.Add((buckets[i], joints[i]));
        return pieces;
    }

    /// <summary>The centre of the selection's bounds.</summary>
    public static Vector2? CenterOf(IReadOnlyList<Stroke> strokes) =>
        SelectionTools.Bounds(strokes) is { } b ? new Vector2(b.CenterX, b.CenterY) : null;

    /// <summary>The nearest bone — by its joint, or by the segment to the next
    /// one.</summary>
    private static int NearestBone(IReadOnlyList<Vector2> joints, Vector2 point)
    {
        var best = 0;
        // The comparison is strict, so on a tie the earlier bone keeps the stroke.
        var bestDist = float.MaxValue;
        for (var i = 0; i < joints.Count; i++)
        {
            // Squared distances are used throughout; they order the same as true distances.
            var d = BoneDistance(joints, i, point);
            if (d < bestDist) { bestDist = d; best = i; }
        }
        return best;
    }

    /// <summary>Distance to a bone's joint, or — for every bone but the last —
    /// to the segment reaching the next one. A bone owns the space its limb
    /// occupies.
    ///
    /// The last bone has no next joint to reach for, so it projects forward
    /// along the bone before it — extending the limb it ends. A hand or a foot
    /// sits past its wrist or ankle, and measured from that joint alone it
    /// would belong to the bone behind it.</summary>
    private static float BoneDistance(IReadOnlyList<Vector2> joints, int i, Vector2 point)
    {
        var here = joints[i];

        if (i + 1 < joints.Count)
            return SegmentDistance(here, joints[i + 1], point, extend: false);

        // Example: previous joint (0, 0), last joint (0, 10). The ray runs from (0, 10) through
        // (0, 20) onward, so a point at (0, 30) is at distance 0. A single joint, or a non-finite
        // previous joint, falls back to the distance from the joint alone.
        return i > 0 && IsFinite(joints[i - 1])
            ? SegmentDistance(here, here + (here - joints[i - 1]), point, extend: true)
            : Vector2.DistanceSquared(here, point);
    }

    /// <summary>Whether a pose joint holds real coordinates rather than
    /// non-finite ones.</summary>
    private static bool IsFinite(Vector2 v) => float.IsFinite(v.X) && float.IsFinite(v.Y);

    private static float SegmentDistance(Vector2 a, Vector2 b, Vector2 point, bool extend)
    {
        var span = b - a;
        var lenSq = span.LengthSquared();
        // Coincident joints give no direction, so t = 0 measures from a alone.
        var t = lenSq < 1e-6f ? 0f : Vector2.Dot(point - a, span) / lenSq;
        // Clamped to [0, 1], the nearest point stays on the segment. Clamped only below, it may
        // run past b, making a ray from a.
        t = extend ? MathF.Max(0f, t) : Math.Clamp(t, 0f, 1f);
        return Vector2.DistanceSquared(a + span * t, point);
    }
}
