using System.Numerics;
using SkiaSharp;

namespace AppAnimation2d.Rendering;

/// <summary>Vanishing-point guides for the CPU renderer.
///
/// For a converging family the lines go through a single point, so it is a fan of lines
/// from that point; a parallel family is drawn as evenly spaced lines one pitch apart;
/// any other family is drawn as arcs through its two points.</summary>
internal static class PerspectiveLines
{
    /// <summary>Draws into <paramref name="area"/> only, never past it.</summary>
    public static void Draw(SKCanvas canvas, SKPaint paint, SKRect area, SKMatrix sheetToScreen, Core.Perspective.GuideFamily[] families, int density, float pitch, SKColor color)
    {
        // Degenerate transform: nothing to draw and MapPoints would be meaningless.
        if (!sheetToScreen.TryInvert(out var screenToSheet)) return;

        // Mapping the area's corners back into sheet space gives a centre and a reach
        // long enough to cross the whole visible area, for any zoom and rotation.
        var corners = screenToSheet.MapPoints(new[] { new SKPoint(area.Left, area.Top), new SKPoint(area.Right, area.Top), new SKPoint(area.Right, area.Bottom), new SKPoint(area.Left, area.Bottom) });
        var center = new Vector2(corners.Average(c => c.X), corners.Average(c => c.Y));
        // Twice the farthest corner distance, so a line through any visible point crosses the
        // whole area. Corners of a 100×100 sheet square give about 70.7 × 2 ≈ 141.4.
        var reach = corners.Max(c => Vector2.Distance(center, new Vector2(c.X, c.Y))) * 2f;

        canvas.Save();
        canvas.ClipRect(area);
        canvas.Concat(sheetToScreen);
        paint.Color = color;
        // Divides by the x-axis scale so the line stays one screen pixel wide after Concat. At
        // zoom 4 that is 0.25 sheet units. Max keeps a zero scale from dividing by zero.
        paint.StrokeWidth = 1f / Math.Max(1e-4f, new Vector2(sheetToScreen.ScaleX, sheetToScreen.SkewY).Length());
        foreach (var family in families) DrawFamily(canvas, paint, family, density, pitch, center, reach);
        canvas.Restore();
    }

    private static void DrawFamily(SKCanvas canvas, SKPaint paint, Core.Perspective.GuideFamily family, int density, float pitch, Vector2 center, float reach)
    {
        switch (family.Kind)
        {
            // A fan through the vanishing point: evenly spaced angles, each line long
            // enough to reach the visible corners.
            case Core.Perspective.FamilyKind.Converging:
                // Angles span only [0, π) because each line runs both ways. Density 4 gives 0°,
                // 45°, 90° and 135°. Density 0 draws nothing.
                for (var i = 0; i < density; i++)
                {
                    var direction = Angle(i * MathF.PI / density);
                    Line(canvas, paint, family.A - direction * reach, family.A + direction * reach);
                }

                break;

            // Parallel lines one `pitch` apart: cover the reach in units of that pitch
            // along the family's normal.
            case Core.Perspective.FamilyKind.Parallel:
                var normal = new Vector2(-family.B.Y, family.B.X);
                // Lines sit at whole multiples of pitch from the sheet origin, not from the view,
                // so the grid stays put while panning. Pitch must be positive; the renderer keeps
                // it at 1 or more.
                for (var i = MathF.Floor((Vector2.Dot(center, normal) - reach) / pitch); i * pitch <= Vector2.Dot(center, normal) + reach; i++)
                {
                    var point = normal * (i * pitch);
                    Line(canvas, paint, point - family.B * reach, point + family.B * reach);
                }

                break;

            // Arcs through both points, centred on the segment's bisector, one per
            // intermediate angle.
            default:
                DrawArcs(canvas, paint, family.A, family.B, density, reach);
                break;
        }
    }

    private static void DrawArcs(SKCanvas canvas, SKPaint paint, Vector2 a, Vector2 b, int density, float reach)
    {
        var chord = Vector2.Distance(a, b);
        // Coincident points would make the Normalize calls below produce NaN.
        if (chord < 1e-3f) return;

        var middle = (a + b) / 2;
        var bisector = Vector2.Normalize(new Vector2(-(b - a).Y, (b - a).X));
        Line(canvas, paint, a - Vector2.Normalize(b - a) * reach, b + Vector2.Normalize(b - a) * reach);
        // Inscribed angle theorem: a circle of radius chord/(2 sin θ) sees the chord at angle θ. A
        // chord of 10 at 90° gives radius 5, centred on the midpoint. The loop starts at 1 because
        // θ = 0 would give an infinite radius; the straight line above stands in for it.
        for (var i = 1; i < density; i++)
        {
            var angle = i * MathF.PI / density;
            var radius = chord / (2 * MathF.Sin(angle));
            var centre = middle + bisector * (chord / 2 / MathF.Tan(angle));
            // Skips near-straight circles far too large to show a visible curve.
            if (radius < reach * 8) canvas.DrawCircle(centre.X, centre.Y, radius, paint);
        }
    }

    private static Vector2 Angle(float radians) => new(MathF.Cos(radians), MathF.Sin(radians));

    private static void Line(SKCanvas canvas, SKPaint paint, Vector2 from, Vector2 to)
        => canvas.DrawLine(from.X, from.Y, to.X, to.Y, paint);
}
