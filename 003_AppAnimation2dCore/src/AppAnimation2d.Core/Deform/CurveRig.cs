using System.Numerics;
using static AppAnimation2d.Core.Deform.CurveMath;

namespace AppAnimation2d.Core.Deform;

/// <summary>
/// Enlace de un vértice con una curva de Bézier: el parámetro del punto más cercano en su
/// posición de reposo, la coordenada a lo largo de la tangente allí y la desviación a lo
/// largo de la normal.
/// </summary>
public readonly record struct CurveBinding(float T, float Along, float Offset);

/// <summary>
/// Reubica los vértices de un trazo a lo largo de su curva mediante un marco de tangente
/// y normal, de modo que el trazo conserva su forma respecto de la curva. Muestrea la
/// curva antes de refinar el parámetro más cercano: sobre una curva muy doblada, un
/// refinamiento unimodal sin muestreo previo se pierde y ata el vértice al tramo opuesto.
/// </summary>
public static class CurveRig
{
    private const int SamplesPerSegment = 24;
    private const int RefineSteps = 14;
    private const float GoldenRatio = 0.618034f; // 1/φ: reducción de intervalo por mínimo unimodal

    public static void Bind(ReadOnlySpan<Vector2> vertices, ReadOnlySpan<ControlPoint> restCurve, Span<CurveBinding> destination)
    {
        if (restCurve.Length < 2) throw new ArgumentException("La curva necesita al menos dos puntos.", nameof(restCurve));
        if (destination.Length != vertices.Length) throw new ArgumentException("El destino debe tener un enlace por vértice.", nameof(destination));

        for (int i = 0; i < vertices.Length; i++)
        {
            float t = NearestParameter(vertices[i], restCurve);
            var point = Evaluate(restCurve, t, out var tangent);
            // Bind and Apply share Evaluate and Frame, so a vertex applied to the unedited rest
            // curve returns to its rest position.
            var (along, across) = Frame(tangent);
            var d = vertices[i] - point;
            // Along stays nonzero mainly where the nearest point is a curve end, so vertices past
            // the ends keep their distance beyond them.
            destination[i] = new CurveBinding(t, Vector2.Dot(d, along), Vector2.Dot(d, across));
        }
    }

    public static void Apply(ReadOnlySpan<CurveBinding> bindings, ReadOnlySpan<ControlPoint> curve, Span<Vector2> destination)
    {
        if (destination.Length != bindings.Length) throw new ArgumentException("El destino debe tener un vértice por enlace.", nameof(destination));

        for (int i = 0; i < bindings.Length; i++)
        {
            var b = bindings[i];
            var point = Evaluate(curve, b.T, out var tangent);
            var (along, across) = Frame(tangent);
            destination[i] = point + along * b.Along + across * b.Offset;
        }
    }

    /// <summary>
    /// Marco ortonormal de una tangente. Con una tangente nula se usan los ejes X e Y.
    /// </summary>
    private static (Vector2 Along, Vector2 Across) Frame(Vector2 tangent)
    {
        float length = tangent.Length();
        // This fallback is the same in Bind and Apply, which keeps them consistent when the
        // tangent is zero.
        if (length < 1e-6f) return (Vector2.UnitX, Vector2.UnitY);
        var along = tangent / length;
        // La normal es la tangente girada 90°.
        return (along, new Vector2(-along.Y, along.X));
    }

    /// <summary>Parámetro de la curva, entre 0 y el número de tramos, más cercano al punto.</summary>
    private static float NearestParameter(Vector2 point, ReadOnlySpan<ControlPoint> curve)
    {
        int segments = CurveMath.SegmentCount(curve);
        // Samples run from 0 to segments inclusive, so 2 segments take 49 evaluations.
        int total = segments * SamplesPerSegment;
        int bestSample = 0;
        float bestDistance = float.MaxValue;
        for (int i = 0; i <= total; i++)
        {
            float d = Vector2.DistanceSquared(point, Evaluate(curve, (float)i / SamplesPerSegment, out _));
            if (d < bestDistance) { bestDistance = d; bestSample = i; }
        }

        float step = 1f / SamplesPerSegment;
        // The bracket spans one sample on each side of the best, clamped to the curve's range.
        float lo = Math.Max(0, (bestSample - 1) * step);
        float hi = Math.Min(segments, (bestSample + 1) * step);
        // Each step keeps 0.618 of the bracket. After 14 steps, a bracket of 2/24 shrinks to about
        // 1e-4 in parameter. Both probes are evaluated anew each step.
        for (int i = 0; i < RefineSteps; i++)
        {
            float a = hi - (hi - lo) * GoldenRatio;
            float b = lo + (hi - lo) * GoldenRatio;
            float da = Vector2.DistanceSquared(point, Evaluate(curve, a, out _));
            float db = Vector2.DistanceSquared(point, Evaluate(curve, b, out _));
            // This assumes one distance minimum inside the bracket, which the sampling above is
            // there to find.
            if (da < db) hi = b; else lo = a;
        }
        return (lo + hi) / 2;
    }

}
