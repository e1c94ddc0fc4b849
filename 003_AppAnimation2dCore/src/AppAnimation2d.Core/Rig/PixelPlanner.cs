using System.Numerics;
using AppAnimation2d.Core.Raster;

namespace AppAnimation2d.Core.Rig;

/// <summary>
/// Gives every opaque pixel of a raster cel an owner on a skeleton.
///
/// Each bone claims the pixels nearest its bone shape. The distance is
/// measured against that bone's own radius. The radius adapts to the drawing:
/// it is the median distance-field value sampled along the bone's shape. A
/// thin tail and a fat thigh are each measured against themselves.
///
/// Nothing matches by colour. A pixel more than <see cref="MaxScore"/> radii
/// from every shape is left without an owner. That is the caller's cue to move
/// the pivots onto the drawing.
/// </summary>
public static class PixelPlanner
{
    public const float MaxScore = 3f;

    // The radius used when a shape crosses no drawing at all, so that never
    // divides by zero.
    const float FallbackRadius = 6f;

    // Fraction of the parent bone's length that a leaf's shape reaches past
    // its joint.
    const float TipLength = 0.5f;
    const int SampleStep = 2;

    /// <summary>
    /// Builds a plan for the opaque pixels of <paramref name="cel"/>. Returns
    /// <c>null</c> when there is nothing to plan, so a caller falls back to
    /// pivots alone.
    /// <para>
    /// <paramref name="sheetWidth"/> and <paramref name="sheetHeight"/> define
    /// the full sheet that the cel is cut out of and every piece is placed in.
    /// </para>
    /// <para>
    /// <paramref name="clip"/> confines the plan to that window of the sheet.
    /// A cel outside the window contributes nothing.
    /// </para>
    /// </summary>
    public static PixelPlan? Plan(
        RasterCel cel, int sheetWidth, int sheetHeight, SkeletonPose pose,
        IReadOnlyList<SkeletonBone>? bones = null, (int Left, int Top, int Right, int Bottom)? clip = null)
    {
        // A cel with no bounds, or none inside the clip, ends here with null.
        var box = Clipped(cel.Bounds(), clip);
        if (box is not var (left, top, right, bottom))
        {
            return null;
        }

        var skeleton = bones ?? SkeletonTemplate.Biped;
        var w = right - left;
        var h = bottom - top;
        var opaque = RasterSilhouette.OpaqueMask(cel, left, top, w, h);

        var fields = DistanceField.Of(opaque, w, h);
        var shapes = Shapes(pose, skeleton);
        var radii = new float[skeleton.Count];
        for (var b = 0; b < radii.Length; b++)
        {
            radii[b] = Radius(fields, shapes[b], left, top);
        }

        var plan = new PixelPlan(sheetWidth, sheetHeight, pose.Clone(), skeleton, radii, fields, left, top);
        Assign(plan, opaque, w, h, shapes, left, top);
        plan.Grow();
        return plan;
    }

    /// <summary>
    /// The part of a bounding box falling inside a clip window, or nothing.
    /// Without a clip the box is used whole.
    /// </summary>
    static (int Left, int Top, int Right, int Bottom)? Clipped(
        (int Left, int Top, int Right, int Bottom)? box, (int Left, int Top, int Right, int Bottom)? clip)
    {
        if (box is not var (left, top, right, bottom))
        {
            return null;
        }

        if (clip is not var (clipLeft, clipTop, clipRight, clipBottom))
        {
            return (left, top, right, bottom);
        }

        var l = Math.Max(left, clipLeft);
        var t = Math.Max(top, clipTop);
        var r = Math.Min(right, clipRight);
        var bm = Math.Min(bottom, clipBottom);
        // Right and Bottom are exclusive, so a window meeting the box only along an edge leaves
        // zero width or height and gives null.
        return l < r && t < bm ? (l, t, r, bm) : null;
    }

    /// <summary>
    /// The <c>[parent, child]</c> segments that each bone claims pixels along,
    /// in world px. A leaf extends from its joint along its parent's direction,
    /// so feet and hands still span.
    /// </summary>
    public static (Vector2 A, Vector2 B)[][] Shapes(
        SkeletonPose pose, IReadOnlyList<SkeletonBone> bones)
    {
        var shapes = new (Vector2 A, Vector2 B)[bones.Count][];
        for (var b = 0; b < bones.Count; b++)
        {
            var bone = bones[b];
            var outAt = pose[bone.From];

            if (bone.To is { } endId)
            {
                // With a Through joint the shape is two segments, and the nearer one counts.
                shapes[b] = bone.Through is { } through
                    ? [(outAt, pose[through]), (pose[through], pose[endId])]
                    : [(outAt, pose[endId])];
                continue;
            }

            var parent = bone.Parent >= 0 ? bones[bone.Parent] : null;
            // A leaf without a parent, or whose parent has no end joint, points straight along
            // SkeletonTemplate.H. With a parent spanning (0,0) to (0,40) the leaf reaches 20 px
            // past its joint.
            var inward = parent?.To is { } down
                ? pose[down] - pose[parent.From]
                : new Vector2(0f, SkeletonTemplate.H);
            shapes[b] = [(outAt, outAt + inward * TipLength)];
        }

        return shapes;
    }

    static float Radius(DistanceField field, (Vector2 A, Vector2 B)[] shape, int left, int top)
    {
        var distances = new List<float>();
        foreach (var (a, b) in shape)
        {
            // Samples about every 2 px and always both ends. A 9 px segment gives 4 steps, so 5
            // samples.
            var steps = Math.Max(1, (int) (Vector2.Distance(a, b) / SampleStep));
            for (var i = 0; i <= steps; i++)
            {
                var p = Vector2.Lerp(a, b, i / (float) steps);
                var d = field.At((int) p.X - left, (int) p.Y - top);
                // Only samples with a positive field value count, so the stretch of a shape lying
                // off the drawing does not drag the median down.
                if (d > 0f)
                {
                    distances.Add(d);
                }
            }
        }

        if (distances.Count == 0)
        {
            return FallbackRadius;
        }

        distances.Sort();
        // With an even count this takes the upper middle value. The floor of 1 keeps the score's
        // divisor at least 1.
        return Math.Max(1f, distances[distances.Count / 2]);
    }

    static void Assign(
        PixelPlan plan, bool[] opaque, int w, int h,
        (Vector2 A, Vector2 B)[][] shapes, int left, int top)
    {
        var cut = MaxScore * MaxScore;
        for (var y = 0; y < h; y++)
        {
            for (var x = 0; x < w; x++)
            {
                if (!opaque[y * w + x])
                {
                    continue;
                }

                // Measures from the pixel's centre, in sheet coordinates.
                var p = new Vector2(left + x + 0.5f, top + y + 0.5f);
                var owner = -1;
                // Starting at the cut leaves a pixel unowned (-1) unless some bone scores below
                // it. The strict comparison gives ties to the lower bone index.
                var nearest = cut;
                for (var b = 0; b < shapes.Length; b++)
                {
                    // The score is squared distance over squared radius, so it is compared against
                    // MaxScore squared and needs no square root. With radius 4 and distance 10 px,
                    // 100/16 = 6.25, which is under 9, that is 2.5 radii.
                    var d = SquaredDistance(p, shapes[b]) / (plan.Radii[b] * plan.Radii[b]);
                    if (d < nearest)
                    {
                        nearest = d;
                        owner = b;
                    }
                }

                plan.Place(left + x, top + y, owner);
            }
        }
    }

    static float SquaredDistance(Vector2 p, (Vector2 A, Vector2 B)[] shape)
    {
        var best = float.MaxValue;
        foreach (var (a, b) in shape)
        {
            best = MathF.Min(best, SegmentDistance(p, a, b));
        }

        return best;
    }

    /// <summary>The squared distance of a point from a segment.</summary>
    public static float SegmentDistance(Vector2 p, Vector2 a, Vector2 b)
    {
        var along = b - a;
        var lengthSquared = along.LengthSquared();
        // A zero-length segment measures from its start point.
        var t = lengthSquared > 0f ? Math.Clamp(Vector2.Dot(p - a, along) / lengthSquared, 0f, 1f) : 0f;
        return Vector2.DistanceSquared(p, a + along * t);
    }
}
