/*
 * Holds a pose as a flat array of Vector2 offsets, with helpers to build, blend, add and compare
 * poses. Lerp and Add always allocate a new array sized from the first pose, so neither input is
 * changed.
 */
using System.Numerics;

namespace AppAnimation2d.Core.Deform;

/// <summary>
/// Desplazamientos relativos a la pose en reposo. Puntos para la curva y la
/// malla; posiciones y extremos para huesos.
/// </summary>
public sealed class RigPose
{
    private readonly Vector2[] _values;

    /// <summary>
    /// Stores the caller's array itself, so later writes to that array show through Values.
    /// </summary>
    public RigPose(Vector2[] values) => _values = values;
    public ReadOnlySpan<Vector2> Values => _values;
    public int Length => _values.Length;

    public static RigPose Zero(int length) => new(new Vector2[length]);
    public bool IsZero
    {
        get
        {
            // An empty pose counts as zero.
            foreach (var value in _values)
                if (value != Vector2.Zero) return false;
            return true;
        }
    }

    public static RigPose Lerp(RigPose a, RigPose b, float t)
    {
        // Simd2D.Lerp throws ArgumentException if b is not the same length as a.
        var values = new Vector2[a.Length];
        Simd2D.Lerp(a.Values, b.Values, values, t);
        return new RigPose(values);
    }

    public static RigPose Add(RigPose a, RigPose b)
    {
        var values = new Vector2[a.Length];
        // If b is shorter than a, the indexing throws, and any extra values in b are ignored.
        for (var i = 0; i < values.Length; i++)
            values[i] = a._values[i] + b._values[i];
        return new RigPose(values);
    }

    /// <summary>
    /// Compares exact float values element by element, so poses of different lengths are never
    /// equal.
    /// </summary>
    public bool SameAs(RigPose other) => _values.AsSpan().SequenceEqual(other._values);
}
