namespace AppAnimation2d.Core.Deform;

/// <summary>
/// Bernstein basis functions — the polynomial machinery behind Bézier
/// curves.
/// </summary>
public static class Bernstein
{
    /// <summary>
    /// Fills <paramref name="basis"/> with the <paramref name="degree"/>+1
    /// basis values at <paramref name="t"/>, using De Casteljau's
    /// construction: numerically stable and allocation-free, where the
    /// closed-form binomial coefficients overflow for high degrees.
    /// </summary>
    public static void Basis(int degree, float t, Span<float> basis)
    {
        // Only the first degree + 1 entries are written; any extra room is left untouched.
        if (degree < 0 || basis.Length < degree + 1)
        {
            throw new ArgumentException("El arreglo debe tener degree + 1 espacios.", nameof(basis));
        }

        basis[0] = 1f;
        float omt = 1f - t;

        for (int level = 1; level <= degree; level++)
        {
            float carry = 0f;
            for (int index = 0; index < level; index++)
            {
                float value = basis[index];
                // Each level splits every value: (1−t) stays at its index and t carries to the
                // next. Degree 2 at t = 0.5 goes [1] → [0.5, 0.5] → [0.25, 0.5, 0.25], always
                // summing to one.
                basis[index] = carry + omt * value;
                carry = t * value;
            }

            basis[level] = carry;
        }
    }
}
