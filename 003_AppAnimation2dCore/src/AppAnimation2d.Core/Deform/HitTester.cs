using System.Numerics;

namespace AppAnimation2d.Core.Deform;

/// <summary>
/// Pruebas de selección en el espacio del mundo.
///
/// No dependen de la cámara, así que se pueden verificar con puntos fijos.
/// </summary>
public static class HitTester
{
    /// <summary>Convierte un intervalo en píxeles de pantalla al mundo de un zoom dado.</summary>
    public static float PixelsToWorld(float pixels, float zoom) => pixels / MathF.Max(zoom, 1e-4f);

    /// <summary>Distancia de un punto al segmento AB.</summary>
    public static float DistanceToSegment(Vector2 point, Vector2 a, Vector2 b)
    {
        var ab = b - a;
        float lengthSquared = ab.LengthSquared();
        // A segment shorter than about 3e-5 counts as a point, which avoids dividing by a
        // near-zero length. The distance is then measured to A.
        float t = lengthSquared < 1e-9f
            ? 0f
            : Math.Clamp(Vector2.Dot(point - a, ab) / lengthSquared, 0f, 1f);

        return Vector2.Distance(point, a + ab * t);
    }

    /// <summary>
    /// Índice del punto más próximo dentro del radio, o -1 si ninguno lo está.
    /// En caso de empate gana el último índice.
    /// </summary>
    public static int NearestPoint(ReadOnlySpan<Vector2> points, Vector2 cursor, float radius, out float distance)
    {
        int best = -1;
        // Starting at the radius admits only points within it. Because the test uses <=, a point
        // exactly on the radius counts and the later index wins a tie. On -1, distance is returned
        // as radius.
        distance = radius;
        for (int i = 0; i < points.Length; i++)
        {
            float d = Vector2.Distance(points[i], cursor);
            if (d <= distance)
            {
                distance = d;
                best = i;
            }
        }

        return best;
    }
}
