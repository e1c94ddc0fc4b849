using System.Linq;
using System.Numerics;
using Vec = System.Numerics.Vector2;

namespace AppAnimation2d.Core.Import;

/// <summary>
/// Where the drawn part of a vector is: the box around its points and the
/// control points of its curves.
/// </summary>
public static class VectorBounds
{
    /// <summary>
    /// Control points are included, so the box may be larger than the curve but always encloses it.
    /// </summary>
    public static (Vec Min, Vec Max) Of(VectorItem item)
    {
        var min     = new Vec(float.MaxValue);
        var max     = new Vec(float.MinValue);
        void Grow(Vec p) { min = Vec.Min(min, p); max = Vec.Max(max, p); }

        foreach (var sub in item.Subpaths)
        {
            Grow(sub.Start);
            foreach (var seg in sub.Segments)
            {
                Grow(seg.End);
                if (!seg.Curve) continue;
                Grow(seg.C1);
                Grow(seg.C2);
            }
        }

        // No points leaves min above max, and a NaN fails the comparison. Both give a zero box at
        // the origin.
        if (!(min.X <= max.X)) return (Vec.Zero, Vec.Zero);
        return (min, max);
    }

    /// <summary>
    /// The comparisons are inclusive, so boxes that only share an edge touch even with margin 0. A
    /// gap up to margin also counts.
    /// </summary>
    public static bool Intersect((Vec Min, Vec Max) a, (Vec Min, Vec Max) b, float margin)
        => a.Min.X - margin <= b.Max.X && b.Min.X - margin <= a.Max.X &&
           a.Min.Y - margin <= b.Max.Y && b.Min.Y - margin <= a.Max.Y;
}
