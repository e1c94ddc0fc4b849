using System.Numerics;

namespace AppAnimation2d.Core.Deform;

/// <summary>
/// Cálculo sobre el spline de Bézier: cada punto de control lleva una manija de entrada
/// y otra de salida, y cada tramo cúbico une dos puntos con sus manijas.
/// </summary>
public static class CurveMath
{
    /// <summary>
    /// This is the floor for a chord length before it is raised to alpha.
    /// </summary>
    private const float Epsilon = 1e-6f;

    /// <summary>Número de tramos de una curva de <paramref name="curve"/> puntos.</summary>
    public static int SegmentCount(ReadOnlySpan<ControlPoint> curve) => Math.Max(0, curve.Length - 1);

    /// <summary>Punto sobre un tramo de Bézier cúbico.</summary>
    public static Vector2 Cubic(Vector2 p0, Vector2 c1, Vector2 c2, Vector2 p3, float t)
    {
        float u = 1 - t;
        // Bernstein form: t = 0 gives p0 and t = 1 gives p3 exactly.
        return u * u * u * p0 + 3 * u * u * t * c1 + 3 * u * t * t * c2 + t * t * t * p3;
    }

    /// <summary>Derivada del tramo: su dirección y el ritmo con que recorre la cuerda.</summary>
    public static Vector2 CubicTangent(Vector2 p0, Vector2 c1, Vector2 c2, Vector2 p3, float t)
    {
        float u = 1 - t;
        // At t = 0 this is 3·(c1 − p0), so a zero out handle gives a zero tangent at the segment
        // start.
        return 3 * u * u * (c1 - p0) + 6 * u * t * (c2 - c1) + 3 * t * t * (p3 - c2);
    }

    /// <summary>Punto sobre un tramo de catmull-rom de cuatro puntos.</summary>
    public static Vector2 CatmullRom(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, float t)
    {
        float t2 = t * t, t3 = t2 * t;
        return 0.5f * (2 * p1 + (p2 - p0) * t + (2 * p0 - 5 * p1 + 4 * p2 - p3) * t2 +
                       (3 * p1 - p0 - 3 * p2 + p3) * t3);
    }

    /// <summary>
    /// Manijas de Bézier a partir de una Catmull-Rom que pasa por <paramref name="points"/>.
    /// La manija de salida de cada tramo vale <c>(l0²·p2 − l1²·p0 + (2l0² + 3·l0·l1 + l1²)·p1)
    /// / (3·l0·(l0 + l1))</c>, con un punto fantasma <c>2·p_i − p_vecino</c> en los extremos.
    /// <paramref name="alpha"/> eleva la longitud de la cuerda: 0 da la uniforme, 0.5 la centrípeta.
    /// </summary>
    public static void FromCatmullRom(ReadOnlySpan<Vector2> points, Span<ControlPoint> destination, float alpha = 0.5f)
    {
        if (points.Length < 2) throw new ArgumentException("Una curva necesita al menos dos puntos.", nameof(points));
        if (destination.Length != points.Length) throw new ArgumentException("El destino debe tener un punto de control por cada punto.", nameof(destination));

        int n = points.Length;
        // Every point starts as a corner. The loop then fills each out handle and the next point's
        // in handle, so interior points end up with both.
        for (int i = 0; i < n; i++) destination[i] = ControlPoint.Corner(points[i]);

        for (int i = 0; i < n - 1; i++)
        {
            // Ghost points mirror the neighbour through the end point. For example, p[0] = (0,0)
            // and p[1] = (1,0) give (−1,0).
            var p0 = i > 0 ? points[i - 1] : 2 * points[0] - points[1];
            var p1 = points[i];
            var p2 = points[i + 1];
            var p3 = i + 2 < n ? points[i + 2] : 2 * points[n - 1] - points[n - 2];

            // Una cuerda de largo 0 (dos puntos coincidentes) partiría Catmull-Rom en
            // 0/0: se le da un largo mínimo para no romper la curva.
            float l0 = MathF.Pow(Math.Max(Vector2.Distance(p0, p1), Epsilon), alpha);
            float l1 = MathF.Pow(Math.Max(Vector2.Distance(p1, p2), Epsilon), alpha);
            float l2 = MathF.Pow(Math.Max(Vector2.Distance(p2, p3), Epsilon), alpha);

            // With alpha = 0 every l is 1. This then reduces to p1 + (p2 − p0)/6, and incoming
            // reduces to p2 − (p3 − p1)/6.
            var outgoing = (l0 * l0 * p2 - l1 * l1 * p0 + (2 * l0 * l0 + 3 * l0 * l1 + l1 * l1) * p1) / (3 * l0 * (l0 + l1));
            // La manija que toca al punto siguiente se mide respecto de él: la recta es la
            // misma, el sentido que le da el modelo es el inverso.
            var incoming = (l2 * l2 * p1 - l1 * l1 * p3 + (2 * l2 * l2 + 3 * l2 * l1 + l1 * l1) * p2) / (3 * l2 * (l2 + l1));

            // Handles are stored relative to their own point.
            destination[i] = destination[i] with { HandleOut = outgoing - p1 };
            destination[i + 1] = destination[i + 1] with { HandleIn = incoming - p2 };
        }
    }

    /// <summary>
    /// Punto de la curva en el parámetro <paramref name="t"/>, que va de 0 al número de tramos: la
    /// parte entera elige el tramo y la fraccionaria recorre ese tramo. Fuera de ese intervalo se
    /// toma el extremo. Devuelve también la tangente (la derivada del tramo) en ese punto.
    /// </summary>
    public static Vector2 Evaluate(ReadOnlySpan<ControlPoint> curve, float t, out Vector2 tangent)
    {
        // An empty curve returns the origin and a single point returns itself, both with a zero
        // tangent.
        if (curve.Length == 0) { tangent = Vector2.Zero; return Vector2.Zero; }
        if (curve.Length == 1) { tangent = Vector2.Zero; return curve[0].Position; }

        int segments = SegmentCount(curve);
        // NaN or infinity becomes 0. Example: three points give two segments. t = 1.25 is segment
        // 1 at 0.25, and t = 2 stays on segment 1 at 1 instead of indexing past the end.
        t = Math.Clamp(float.IsFinite(t) ? t : 0, 0, segments);
        int segment = Math.Min((int)t, segments - 1);
        float local = t - segment;
        var a = curve[segment];
        var b = curve[segment + 1];
        tangent = CubicTangent(a.Position, a.AbsoluteOut, b.AbsoluteIn, b.Position, local);
        return Cubic(a.Position, a.AbsoluteOut, b.AbsoluteIn, b.Position, local);
    }
}
