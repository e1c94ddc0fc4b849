namespace AppAnimation2d.Core;

using System.Runtime.CompilerServices;

/// <summary>
/// Equality for <see cref="IReadOnlyList{Stroke}"/> through <c>Layer.SameStrokes</c>.
/// The hash covers the count and the first eight strokes by reference.
/// </summary>
public sealed class StrokeListComparer : IEqualityComparer<IReadOnlyList<Stroke>>
{
    public static readonly StrokeListComparer Instance = new();

    public bool Equals(IReadOnlyList<Stroke>? x, IReadOnlyList<Stroke>? y)
    {
        // Two nulls count as equal; one null never does.
        if (ReferenceEquals(x, y)) return true;
        if (x is null || y is null) return false;
        return Layer.SameStrokes(x, y);
    }

    public int GetHashCode(IReadOnlyList<Stroke> obj)
    {
        HashCode hc = new();
        hc.Add(obj.Count);
        // Keeps hashing cost fixed for long lists. Lists that differ only after the eighth stroke
        // share a hash and are told apart by Equals.
        int examine = Math.Min(obj.Count, 8);
        for (int i = 0; i < examine; i++)
            hc.Add(RuntimeHelpers.GetHashCode(obj[i]));
        return hc.ToHashCode();
    }
}
