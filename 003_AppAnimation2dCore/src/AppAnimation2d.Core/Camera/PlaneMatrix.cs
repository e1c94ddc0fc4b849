using System.Numerics;

namespace AppAnimation2d.Core.Camera;

/// <summary>
/// A plane's 2D projective map: an affine part, its third column, and a second column carried alongside it.
/// </summary>
public readonly record struct PlaneMatrix(Matrix3x2 Top, Vector3 W, Vector3 Keep) : IEquatable<PlaneMatrix>
{
    /// <summary>
    /// Below this, a value counts as zero when testing the third column and the determinant.
    /// </summary>
    private const float Flat = 1e-7f;
    /// <summary>
    /// Below this, a perspective divisor counts as vanishing in Map.
    /// </summary>
    private const float Edge = 1e-5f;

    /// <summary>The affine part: the leading two columns.</summary>
    public Matrix3x2 Top { get; init; } = Top;

    /// <summary>The third column, whose dot product with a point gives the perspective divisor.</summary>
    public Vector3 W { get; init; } = W;

    /// <summary>
    /// A column carried through <see cref="After"/> alongside <see cref="W"/>; <see cref="Normalized"/> leaves it as is.
    /// </summary>
    public Vector3 Keep { get; init; } = Keep;

    /// <summary>The affine matrix alone, with identity third columns.</summary>
    public static PlaneMatrix Of(in Matrix3x2 m)
    {
        return new PlaneMatrix(m, Vector3.UnitZ, Vector3.UnitZ);
    }

    /// <summary>
    /// Affine exactly: the projective column and the carried column are both the identity's.
    /// </summary>
    public bool IsAffine => W == Vector3.UnitZ && Keep == Vector3.UnitZ;

    /// <summary>
    /// Scales the affine part so the divisor is one — a no-op when the third column has projective terms or a
    /// vanishing divisor.
    /// </summary>
    public PlaneMatrix Normalized()
    {
        // Only a column of the form (0, 0, z) with |z| at least 1e-7 is folded in. For W = (0, 0,
        // 2), every Top entry is halved and W becomes UnitZ.
        if (float.Abs(W.X) > Flat || float.Abs(W.Y) > Flat || float.Abs(W.Z) < Flat)
        {
            return this;
        }

        var scale = 1f / W.Z;
        return new PlaneMatrix(
            new Matrix3x2(Top.M11 * scale, Top.M12 * scale, Top.M21 * scale, Top.M22 * scale, Top.M31 * scale, Top.M32 * scale),
            Vector3.UnitZ,
            Keep);
    }

    /// <summary>
    /// <c>this</c> followed by <paramref name="m"/>: the product <c>this · m</c>. The third column is unchanged.
    /// </summary>
    public PlaneMatrix Then(in Matrix3x2 m)
    {
        // The third column of m is (0, 0, 1), so the product keeps W. Each row of Top also picks
        // up its W entry times m's translation row.
        return this with
        {
            Top = new Matrix3x2(
                Top.M11 * m.M11 + Top.M12 * m.M21 + W.X * m.M31,
                Top.M11 * m.M12 + Top.M12 * m.M22 + W.X * m.M32,
                Top.M21 * m.M11 + Top.M22 * m.M21 + W.Y * m.M31,
                Top.M21 * m.M12 + Top.M22 * m.M22 + W.Y * m.M32,
                Top.M31 * m.M11 + Top.M32 * m.M21 + W.Z * m.M31,
                Top.M31 * m.M12 + Top.M32 * m.M22 + W.Z * m.M32),
        };
    }

    /// <summary>
    /// <paramref name="m"/> followed by <c>this</c>: the product <c>m · this</c>, applied to <see cref="W"/> and
    /// <see cref="Keep"/> alike.
    /// </summary>
    public PlaneMatrix After(in Matrix3x2 m)
    {
        // Rows of m times columns of this. The translation row of m adds Top's own translation,
        // because m's last entry is 1.
        var top = new Matrix3x2(
            m.M11 * Top.M11 + m.M12 * Top.M21,
            m.M11 * Top.M12 + m.M12 * Top.M22,
            m.M21 * Top.M11 + m.M22 * Top.M21,
            m.M21 * Top.M12 + m.M22 * Top.M22,
            m.M31 * Top.M11 + m.M32 * Top.M21 + Top.M31,
            m.M31 * Top.M12 + m.M32 * Top.M22 + Top.M32);
        return new PlaneMatrix(top, Form(W, m), Form(Keep, m));
    }

    /// <summary><paramref name="m"/> applied to one column.</summary>
    private static Vector3 Form(in Vector3 f, in Matrix3x2 m)
    {
        // The rows of m, extended with (0, 0, 1) as the third column, times the column f.
        return new Vector3(m.M11 * f.X + m.M12 * f.Y, m.M21 * f.X + m.M22 * f.Y, m.M31 * f.X + m.M32 * f.Y + f.Z);
    }

    /// <summary>
    /// Where <paramref name="p"/> lands, perspective divide included. A divisor closer to zero than <c>1e-5</c> is
    /// replaced by a fixed factor of <c>100000</c>.
    /// </summary>
    public Vector2 Map(Vector2 p)
    {
        // The divisor is (x, y, 1)·W; for an affine plane, W is UnitZ and this is 1.
        var w = W.X * p.X + W.Y * p.Y + W.Z;
        // The fixed factor keeps the result finite near the vanishing line. It is positive on both
        // sides of zero.
        var side = float.Abs(w) < Edge ? 100000f : 1f / w;
        return new Vector2((Top.M11 * p.X + Top.M21 * p.Y + Top.M31) * side, (Top.M12 * p.X + Top.M22 * p.Y + Top.M32) * side);
    }

    /// <summary>
    /// The point that <see cref="Map"/> takes to <paramref name="at"/>.
    /// </summary>
    /// <returns><see langword="false"/> where the system is singular.</returns>
    public bool TryUnmap(Vector2 at, out Vector2 p)
    {
        // Two linear equations in p, solved by Cramer's rule.
        float a11, a21, w1, a12, a22, w2;
        // Map(p) = at rearranges to x·a11 + y·a21 = w1 and x·a12 + y·a22 = w2.
        a11 = Top.M11 - at.X * W.X;
        a21 = Top.M21 - at.X * W.Y;
        w1 = at.X * W.Z - Top.M31;
        a12 = Top.M12 - at.Y * W.X;
        a22 = Top.M22 - at.Y * W.Y;
        w2 = at.Y * W.Z - Top.M32;
        var det = (a11 * a22) - (a21 * a12);
        p = default;
        // A determinant this small has no unique solution, and dividing by it would blow up.
        if (float.Abs(det) < Flat)
        {
            return false;
        }

        p = new Vector2(((w1 * a22) - (a21 * w2)) / det, ((a11 * w2) - (w1 * a12)) / det);
        return true;
    }

    /// <summary>
    /// The affine map the plane locally is at <paramref name="at"/>: unit-step differences as its rows, and a
    /// translation chosen so it takes <paramref name="at"/> to <c>Map(at)</c>.
    /// </summary>
    public Matrix3x2 Tangent(Vector2 at)
    {
        // Differences over a one-unit step: exact for an affine plane, an approximation where
        // perspective bends the map.
        var a = Map(at);
        var dx = Map(at + Vector2.UnitX) - a;
        var dy = Map(at + Vector2.UnitY) - a;
        // For the identity, dx = (1, 0) and dy = (0, 1), and the translation comes out (0, 0).
        return new Matrix3x2(dx.X, dx.Y, dy.X, dy.Y, a.X - (dx.X * at.X) - (dy.X * at.Y), a.Y - (dx.Y * at.X) - (dy.Y * at.Y));
    }
}
