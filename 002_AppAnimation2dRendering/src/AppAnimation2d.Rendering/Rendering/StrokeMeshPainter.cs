using System.Runtime.CompilerServices;
using AppAnimation2d.Core;
using SkiaSharp;

namespace AppAnimation2d.Rendering;

/// <summary>Paints the textured body of a ribbon or dab stroke. Outlines still go through the normal
/// path stroke; the texture must paint the actual swept strip, not the on-screen width law.</summary>
internal static class StrokeMeshPainter
{
    // One texture repeat spans six times the authored thickness.
    private const float TextureWidths = 6f;

    // Meshes of whole strokes, keyed by the snapshot so each mesh lives as long as its stroke.
    private static readonly ConditionalWeakTable<StrokeSnapshot, SKVertices> Cache = new();

    /// <summary>
    /// Only textured brushes on open, unfilled, non-eraser strokes get a mesh. Flat brushes,
    /// erasers, closed shapes and fills stay on the path and outline drawing in StrokeRenderer.
    /// </summary>
    public static bool Paints(StrokeSnapshot stroke) =>
        stroke.Style.Brush != BrushKind.Flat && !stroke.IsEraser && !stroke.Closed && !stroke.Fill;

    public static void Draw(SKCanvas canvas, StrokeSnapshot stroke, SKPaint paint)
    {
        // Whole strokes are static during playback and repaint, so their mesh is built once.
        // In-progress strokes keep changing and use a small temporary vertex mesh instead.
        var cached = stroke.Points.IsWhole;
        // A cached mesh belongs to the table and is dropped with its snapshot. A built-on-demand
        // one must be disposed below.
        var vertices = cached ? Cache.GetValue(stroke, static snapshot => Build(snapshot)!) : Build(stroke);
        if (vertices is null) return;

        paint.Shader = stroke.Style.Brush == BrushKind.Charcoal
            ? BrushTextures.Grain : BrushTextures.Bristles;
        paint.Style = SKPaintStyle.Fill;
        paint.Color = SKColors.White;
        // Vertex colours carry the ink and its pressure alpha, the shader supplies the texture,
        // and DstIn combines the two under the white paint colour.
        canvas.DrawVertices(vertices, SKBlendMode.DstIn, paint);

        // The paint is StrokeRenderer's shared one, which expects no shader and Stroke style after
        // this call.
        paint.Shader = null;
        paint.Style = SKPaintStyle.Stroke;
        if (!cached) vertices.Dispose();
    }

    private static SKVertices? Build(StrokeSnapshot stroke)
    {
        var strip = StrokeStrip.For(stroke);
        var count = strip.VertexCount;
        var positions = new SKPoint[count];
        var colors = new SKColor[count];
        // Only bristles get texture coordinates. Without them the grain shader is sampled at
        // canvas positions, so charcoal grain stays fixed to the page.
        var uvs = stroke.Style.Brush == BrushKind.Bristle ? new SKPoint[count] : null;
        var ink = new SKColor(stroke.Color);
        // Size 4 gives 128 / 24 ≈ 5.33 texture units per unit of length. Sizes below 1 count as 1,
        // so the divisor is never zero.
        var tilesPerUnit = 128f / (Math.Max(1f, stroke.Size) * TextureWidths);
        for (int i = 0; i < count; i++)
        {
            positions[i] = new SKPoint(strip.Positions[i].X, strip.Positions[i].Y);
            // Pressure darkens charcoal without changing its width, while the bristles already
            // carry their pressure in width. The remaining floor keeps a dab visible at contact.
            colors[i] = ink.WithAlpha((byte)(ink.Alpha * Opacity(stroke.Style.Brush, strip.Pressure[i])));
            // Strip vertices alternate sides, so even ones take v = 0 and odd ones v = 31,
            // spanning the texture across the width.
            if (uvs is not null) uvs[i] = new SKPoint(strip.Along[i] * tilesPerUnit, (i % 2 == 0) ? 0 : 31);
        }
        return SKVertices.CreateCopy(SKVertexMode.TriangleStrip, positions, uvs, colors);
    }

    // Charcoal never falls below a sparse, visible grain; bristles keep broad body from soft
    // release. Pressure alters width first, so flattening its alpha avoids double-counting.
    private static float Opacity(BrushKind brush, float pressure) =>
        brush == BrushKind.Charcoal ? 0.30f + 0.70f * Math.Clamp(pressure, 0f, 1f) : 0.65f + 0.35f * Math.Clamp(pressure, 0f, 1f);
}
