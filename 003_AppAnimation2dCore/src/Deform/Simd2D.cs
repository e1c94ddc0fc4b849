/*
 * Element-wise 2D helpers over spans. Lerp, AddScaledDifference and Offset view the Vector2 data
 * as a float span, process Vector<float>.Count floats per step, and finish any remainder one float
 * at a time. Transform and Bounds use plain loops. Methods that take more than one span throw
 * ArgumentException when the lengths differ.
 */
using System.Numerics;

namespace AppAnimation2d.Core.Deform;

/// <summary>
/// Matemática 2D por bloques de Vector&lt;float&gt;; lo que sobra al final se
/// calcula valor por valor.
/// </summary>
public static class Simd2D
{
    public static void Transform(ReadOnlySpan<Vector2> src, Span<Vector2> dst, in Matrix3x2 m)
    {
        RequireSame(src.Length, dst.Length);
        for (var i = 0; i < src.Length; i++)
            dst[i] = Vector2.Transform(src[i], m);
    }

    /// <summary>
    /// t is not clamped, so values outside 0..1 extrapolate. With t = 0.5, (0,0) and (2,4) give
    /// (1,2).
    /// </summary>
    public static void Lerp(ReadOnlySpan<Vector2> a, ReadOnlySpan<Vector2> b, Span<Vector2> dst, float t)
    {
        RequireSame(a.Length, b.Length);
        RequireSame(a.Length, dst.Length);
        var af = System.Runtime.InteropServices.MemoryMarshal.Cast<Vector2, float>(a);
        var bf = System.Runtime.InteropServices.MemoryMarshal.Cast<Vector2, float>(b);
        var df = System.Runtime.InteropServices.MemoryMarshal.Cast<Vector2, float>(dst);
        var width = Vector<float>.Count;
        var i = 0;
        // Three Vector2 values make 6 floats. With a width of 4, one block covers floats 0 to 3
        // and the scalar loop handles 4 and 5.
        for (; i <= af.Length - width; i += width)
        {
            var x = new Vector<float>(af.Slice(i, width));
            var y = new Vector<float>(bf.Slice(i, width));
            (x + (y - x) * t).CopyTo(df.Slice(i, width));
        }
        for (; i < af.Length; i++)
            df[i] = af[i] + (bf[i] - af[i]) * t;
    }

    /// <summary>
    /// Adds (a - b) * weight into dst in place. For a = (3,1), b = (1,1) and weight 0.5, dst gains
    /// (1,0).
    /// </summary>
    public static void AddScaledDifference(
        Span<Vector2> dst,
        ReadOnlySpan<Vector2> a,
        ReadOnlySpan<Vector2> b,
        float weight)
    {
        RequireSame(a.Length, b.Length);
        RequireSame(a.Length, dst.Length);
        var af = System.Runtime.InteropServices.MemoryMarshal.Cast<Vector2, float>(a);
        var bf = System.Runtime.InteropServices.MemoryMarshal.Cast<Vector2, float>(b);
        var df = System.Runtime.InteropServices.MemoryMarshal.Cast<Vector2, float>(dst);
        var width = Vector<float>.Count;
        var i = 0;
        for (; i <= af.Length - width; i += width)
        {
            var delta = new Vector<float>(af.Slice(i, width)) - new Vector<float>(bf.Slice(i, width));
            (new Vector<float>(df.Slice(i, width)) + delta * weight).CopyTo(df.Slice(i, width));
        }
        for (; i < af.Length; i++)
            df[i] += (af[i] - bf[i]) * weight;
    }

    public static void Offset(Span<Vector2> points, Vector2 delta)
    {
        var floats = System.Runtime.InteropServices.MemoryMarshal.Cast<Vector2, float>(points);
        var width = Vector<float>.Count;
        Span<float> pattern = stackalloc float[Vector<float>.Count];
        // Filling X,Y pairs needs an even width. Blocks then start at even float indices, so X
        // offsets land on X values.
        for (var i = 0; i < pattern.Length; i += 2)
        {
            pattern[i] = delta.X;
            pattern[i + 1] = delta.Y;
        }
        var offset = new Vector<float>((ReadOnlySpan<float>)pattern);
        var position = 0;
        for (; position <= floats.Length - width; position += width)
            (new Vector<float>(floats.Slice(position, width)) + offset)
                .CopyTo(floats.Slice(position, width));
        // Steps by two because every Vector2 is exactly two floats.
        for (; position < floats.Length; position += 2)
        {
            floats[position] += delta.X;
            floats[position + 1] += delta.Y;
        }
    }

    public static (Vector2 Min, Vector2 Max) Bounds(ReadOnlySpan<Vector2> points)
    {
        // An empty span gives a zero box at the origin instead of an inverted one.
        if (points.IsEmpty) return (Vector2.Zero, Vector2.Zero);
        var min = points[0];
        var max = points[0];
        for (var i = 1; i < points.Length; i++)
        {
            min = Vector2.Min(min, points[i]);
            max = Vector2.Max(max, points[i]);
        }
        return (min, max);
    }

    private static void RequireSame(int a, int b)
    {
        if (a != b) throw new ArgumentException("Los arreglos deben tener el mismo largo.");
    }
}
