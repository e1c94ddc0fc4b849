using System.Numerics;

namespace AppAnimation2d.Core.Import;

/// <summary>
/// Lo que hay que dibujar en cada instante de la animación, y solo lo que hay.
///
/// Aquí no se resuelve nada: las posiciones ya vienen hechas en <see cref="ShapePose"/> y este
/// archivo solo las recorre.
/// </summary>
public static class TurnSampler
{
    /// <summary>
    /// Entre dos vistas contiguas el relevo entre la que se ve y la que monta va en sus colores
    /// y solo en este tramo: la que queda encima se desvanece mientras la otra aumenta. Fuera
    /// del tramo no se mezcla nada.
    /// </summary>
    private const float RelayStart = 0.44f;
    private const float RelayEnd = 0.56f;

    public static List<SampledShape> At(TurnPlan plan, float turn)
    {
        var views = plan.ViewCount;
        // Any turn, including a negative one, wraps into [0, views). With 6 views, -0.5 becomes
        // 5.5: view 5 to view 0 at t = 0.5.
        var position = turn - MathF.Floor(turn / views) * views;

        // Min guards against position rounding up to exactly views.
        int view = Math.Min(views - 1, (int)MathF.Floor(position));
        float t = position - view;
        int next = (view + 1) % views;

        float step = MathF.Tau / views;

        var shapes = new List<SampledShape>(plan.Tracks.Count);

        for (int i = 0; i < plan.Tracks.Count; i++)
        {
            var a = plan.Poses[i][view];
            var b = plan.Poses[i][next];

            var alpha = Alpha(a.State, b.State, t);
            if (alpha <= 0) continue;

            // Every pose outline must have at least 96 points. Only the first 96 are read.
            var points = new Vector2[96];
            for (int k = 0; k < 96; k++)
            {
                points[k] = new Vector2(
                    Arc.X(a.Points[k].X, b.Points[k].X, t * step, step),
                    a.Points[k].Y + (b.Points[k].Y - a.Points[k].Y) * t);
            }

            // El relleno son 0xAARRGGBB; el alfa sale del relevo.
            var fill = (plan.Fills[i] & 0x00FFFFFFu) | ((uint)MathF.Round(alpha * 255f) << 24);

            shapes.Add(new SampledShape(i, points, fill, Depth(a, b, t)));
        }

        // De detrás adelante y el mayor el último, para que se quede el de delante.
        shapes.Sort(static (p, q) => p.Depth.CompareTo(q.Depth));

        return shapes;
    }

    /// <summary>
    /// Por el estado de los dos lados y no por el tiempo solo: la pieza recogida sigue del
    /// lado contrario en el cruce, y mezclar eso con las mounted se llevaba los extremos.
    /// </summary>
    private static float Alpha(PoseState a, PoseState b, float t)
    {
        if (a == PoseState.Shown && b == PoseState.Shown) return 1;
        if (a != PoseState.Shown && b != PoseState.Shown) return 0;

        var shownIsA = a == PoseState.Shown;
        var other = shownIsA ? b : a;

        // Con la que monta el relevo se hace solo en el tramo de en medio.
        if (other == PoseState.Mounted)
        {
            // The shown piece stays opaque up to t = 0.44, is at half alpha at t = 0.5, and is
            // gone from t = 0.56.
            return Math.Clamp(shownIsA
                ? (RelayEnd - t) / (RelayEnd - RelayStart)
                : (t - RelayStart) / (RelayEnd - RelayStart), 0f, 1f);
        }

        return shownIsA ? 1 - t : t;
    }

    /// <summary>
    /// Si las dos se ven, la profundidad cambia a mitad del paso. Si solo se ve una, manda
    /// la de la vista siguiente cuando es esa la que se ve, y si no la de la actual.
    /// </summary>
    private static float Depth(ShapePose a, ShapePose b, float t)
    {
        if (b.State == PoseState.Shown)
        {
            if (a.State == PoseState.Shown) return t < 0.5f ? a.Z : b.Z;
            return b.Z;
        }

        return a.Z;
    }
}

/// <summary>
/// El arco que une dos posiciones separadas por <c>step</c>. El radio sale de que la
/// cuerda tiene que quedar en el eje de las x por cada punto: así la anchura de la proyección
/// es continua mientras los dos puntos se giran a una velocidad angular constante.
/// </summary>
public static class Arc
{
    public static float X(float xa, float xb, float theta, float step)
    {
        // Con media vuelta o más entre vistas la cuerda no fija el arco: se une por el coseno.
        if (step >= MathF.PI)
            return (xa + xb) * 0.5f + (xa - xb) * 0.5f * MathF.Cos(theta * MathF.PI / step);

        var (sin, cos) = MathF.SinCos(step);
        // yb makes theta = step land exactly on xb, since xa cos(step) + yb sin(step) = xb.
        var yb = (xb - xa * cos) / sin;

        return xa * MathF.Cos(theta) + yb * MathF.Sin(theta);
    }
}
