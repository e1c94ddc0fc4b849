using AppAnimation2d.Core;
using AppAnimation2d.Core.Import;
using SkiaSharp;

namespace AppAnimation2d.Rendering;

/// <summary>
/// Draws a sequence of stroke snapshots with the same look as the on-screen canvas:
/// lines as anti-aliased polylines, dots as filled circles, eraser strokes punched out
/// of the strokes beneath. Used by project thumbnails and the export path.
/// The caller owns the background; drawing stops at the end.
/// </summary>
public sealed partial class StrokeRenderer : IDisposable
{
    /// <summary>
    /// Shared by every draw. Methods that change Style, Join or Shader put them back to these
    /// values before returning.
    /// </summary>
    private readonly SKPaint _paint = new() { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round };
    private readonly SKPath _path = new();
    private readonly SKPaint _tonePaint = new();
    // Destination-in keeps the shade inside its silhouette: a cross-hatch cannot bleed past the
    // shape it tones.
    private readonly SKPaint _clipPaint = new() { BlendMode = SKBlendMode.DstIn };
    private readonly SKPaint _cutPaint = new()
    {
        IsAntialias = true,
        Style = SKPaintStyle.Stroke,
        StrokeWidth = 2f,
        Color = new SKColor(0xFF3D9BFFU),
        PathEffect = SKPathEffect.CreateDash([10f, 7f], 0f),
    };

    /// <summary>
    /// Cut guides are part of the interactive drawing tool, not of the picture. Playback and exports
    /// leave this false so the guides do not show up in the output.
    /// </summary>
    public bool ShowCuts { get; set; }

    /// <param name="strokes">Snapshots in order.</param>
    /// <param name="onionTint">When set, everything drawn is recoloured to a flat tint (onion skin).</param>
    public void Draw(SKCanvas canvas, IReadOnlyList<StrokeSnapshot> strokes, SKColor? onionTint = null)
    {
        // Colour-bearing SaveLayers are needed when an eraser must punch through the batch into
        // the canvas bitmap behind it, or when an onion tint recolours the whole group.
        var needsLayer = onionTint.HasValue || HasEraser(strokes);
        if (onionTint is { } t)
        {
            // SrcIn replaces every colour with the tint and keeps its alpha, so the whole batch
            // reads as one flat onion colour.
            using var filter = new SKPaint { ColorFilter = SKColorFilter.CreateBlendMode(t, SKBlendMode.SrcIn) };
            canvas.SaveLayer(filter);
        }
        else if (needsLayer)
        {
            // Eraser strokes use Clear, and this layer keeps that clearing inside the batch
            // instead of wiping the canvas behind it.
            canvas.SaveLayer();
        }

        // Cut guides are also hidden on onion-skinned frames.
        var cuts = ShowCuts && onionTint is null;
        for (int i = 0; i < strokes.Count; i++)
        {
            var stroke = strokes[i];
            if (stroke.Art == ArtLayer.Tone)
            {
                // Once per shade run, never per stroke: a hatch block is hundreds of strokes of
                // one shade, and re-filtering the page under each would cost the sum of both.
                i = DrawTone(canvas, strokes, i, cuts) - 1;
                continue;
            }
            DrawStroke(canvas, stroke);
        }

        if (needsLayer) canvas.Restore();
    }

    // Erasers need a layer to punch through; most batches hold none, so the common case is
    // a scan that finds nothing and no layer at all.
    private static bool HasEraser(IReadOnlyList<StrokeSnapshot> strokes)
    {
        for (var i = 0; i < strokes.Count; i++)
        {
            if (strokes[i].IsEraser) return true;
        }
        return false;
    }

    private void DrawStroke(SKCanvas canvas, StrokeSnapshot stroke)
    {
        var points = stroke.Points;
        if (points.Length == 0) return;

        // Clear makes an eraser remove pixels from the current layer rather than paint over them.
        _paint.BlendMode = stroke.IsEraser ? SKBlendMode.Clear : SKBlendMode.SrcOver;
        // One colour everywhere below — dots, paths, fills and the charcoal mesh all key off
        // the same value — so set it once here rather than at every draw call.
        _paint.Color = new SKColor(stroke.Color);

        // Dashes re-dispatch each sub-stroke through here, which is why only whole strokes
        // reach the branches below.
        if (stroke.Style.IsDashed && stroke.Outline && !stroke.IsEraser && points.Length > 1)
        {
            DrawDashed(canvas, stroke);
            return;
        }

        // A single classic point is drawn as a filled circle of its width.
        if (points.Length == 1)
        {
            if (stroke.Style.IsClassic)
            {
                _paint.Style = SKPaintStyle.Fill;
                canvas.DrawCircle(points[0].X, points[0].Y, WidthAt(stroke, points[0]) / 2f, _paint);
                _paint.Style = SKPaintStyle.Stroke;
                return;
            }
        }

        if (points.Length > 1 && StrokeCurve.IsPath(stroke) && DrawsAsPath(stroke))
        {
            DrawPath(canvas, stroke);
            return;
        }

        // fill — interior that follows the drawn shape, not its bounding box.
        if (stroke.Fill && points.Length >= 3)
        {
            // A FillColor of 0 means "use the stroke colour". The stroke colour is restored
            // afterwards for the outline.
            _paint.Color = new SKColor(stroke.FillColor != 0 ? stroke.FillColor : stroke.Color);
            FillShape(canvas, points, FillGeometry.IsBucketFill(stroke));
            _paint.Color = new SKColor(stroke.Color);
        }

        if (!stroke.Outline) return;

        // The mesh comes after the fill, so a textured stroke still gets its interior first.
        if (points.Length > 1 && StrokeMeshPainter.Paints(stroke))
        {
            StrokeMeshPainter.Draw(canvas, stroke, _paint);
            return;
        }

        // A constant width is one stroked path rather than a per-corner outline.
        if (stroke.Style.IsClassic && IsUniformWidth(stroke))
        {
            _path.Rewind();
            _path.MoveTo(points[0].X, points[0].Y);
            for (int i = 1; i < points.Length; i++) _path.LineTo(points[i].X, points[i].Y);
            // For a uniform stroke the first point's width stands for all of them, to within 0.2.
            _paint.StrokeWidth = WidthAt(stroke, points[0]);
            canvas.DrawPath(_path, _paint);
            return;
        }

        // Variable-width strokes fall back to a filled outline polygon.
        FillOutline(canvas, Core.StrokeOutline.ForDrawing(stroke));
    }

    private void FillOutline(SKCanvas canvas, ReadOnlySpan<System.Numerics.Vector2> outline)
    {
        if (outline.Length < 3) return;
        _path.Rewind();
        // Winding keeps self-overlapping outlines solid. Even-odd would leave holes where a stroke
        // crosses itself.
        _path.FillType = SKPathFillType.Winding;
        _path.MoveTo(outline[0].X, outline[0].Y);
        for (int i = 1; i < outline.Length; i++) _path.LineTo(outline[i].X, outline[i].Y);
        _path.Close();
        _paint.Style = SKPaintStyle.Fill;
        canvas.DrawPath(_path, _paint);
        _paint.Style = SKPaintStyle.Stroke;
    }

    private void DrawPath(SKCanvas canvas, StrokeSnapshot stroke)
    {
        var points = stroke.Points;
        _path.Rewind();
        _path.FillType = SKPathFillType.Winding;
        _path.MoveTo(points[0].X, points[0].Y);
        var segments = StrokeCurve.SegmentCount(stroke);
        for (int i = 0; i < segments; i++)
        {
            // The modulo wraps the last segment of a closed stroke back to its first point.
            var to = points[(i + 1) % points.Length];
            var (c1, c2, straight) = StrokeCurve.Controls(points, stroke.Closed, i);
            if (straight) _path.LineTo(to.X, to.Y);
            else _path.CubicTo(c1.X, c1.Y, c2.X, c2.Y, to.X, to.Y);
        }
        if (stroke.Closed) _path.Close();

        if (stroke.Fill && points.Length >= 3)
        {
            _paint.Color = new SKColor(stroke.FillColor != 0 ? stroke.FillColor : stroke.Color);
            _paint.Style = SKPaintStyle.Fill;
            canvas.DrawPath(_path, _paint);
        }
        _paint.Style = SKPaintStyle.Stroke;
        if (!stroke.Outline) return;

        _paint.Color = new SKColor(stroke.Color);
        // Never thinner than half a unit, so a zero-size stroke still shows.
        _paint.StrokeWidth = Math.Max(0.5f, stroke.Size);
        _paint.StrokeJoin = stroke.Style.Join switch
        {
            Core.StrokeJoin.Bevel => SKStrokeJoin.Bevel,
            Core.StrokeJoin.Miter => SKStrokeJoin.Miter,
            _ => SKStrokeJoin.Round,
        };
        // Limit 4 bevels sharp miter corners instead of letting them spike out.
        _paint.StrokeMiter = 4f;
        canvas.DrawPath(_path, _paint);
        // Round is the constructor's join, and the other draws rely on it.
        _paint.StrokeJoin = SKStrokeJoin.Round;
    }

    private void DrawDashed(SKCanvas canvas, StrokeSnapshot stroke)
    {
        var parts = StrokeDash.For(stroke);
        var fill = parts.FillOnly;
        // Fill goes first so the dash pieces sit on top of it.
        if (fill is not null) DrawStroke(canvas, fill);
        foreach (var piece in parts.Pieces) DrawStroke(canvas, piece);
    }

    private static bool DrawsAsPath(StrokeSnapshot stroke) =>
        !HasWidthProfile(stroke)
            && (stroke.Closed || stroke.Fill || stroke.IsEraser || stroke.Style.IsClassic && IsUniformWidth(stroke));

    // A closed shape still deserves the native Bezier when its width is constant, so the ring it
    // strokes reads as one curved band rather than straight runs. Only a real variation falls
    // through to the per-corner outline.
    private static bool HasWidthProfile(StrokeSnapshot stroke) =>
        stroke.Closed && stroke.Outline && !stroke.IsEraser && !StrokeCurve.IsCurved(stroke) && !IsUniformWidth(stroke);

    /// <summary>
    /// Widths that differ by no more than a small tolerance count as uniform, so float jitter
    /// does not push a plain line onto the more expensive outline path.
    /// </summary>
    private static bool IsUniformWidth(StrokeSnapshot stroke)
    {
        var points = stroke.Points;
        // Needs at least one point. Every caller has already checked the length.
        var width = WidthAt(stroke, points[0]);
        for (int i = 1; i < points.Length; i++)
        {
            // Each width is compared with the first point's, not its neighbour's. A slow drift
            // past 0.2 therefore counts as a real variation.
            if (Math.Abs(WidthAt(stroke, points[i]) - width) > 0.2f) return false;
        }
        return true;
    }

    private static float WidthAt(StrokeSnapshot stroke, StrokePoint p) => Core.StrokeOutline.WidthAt(stroke, p);

    public void Dispose()
    {
        _paint.Dispose();
        _path.Dispose();
        _tonePaint.Dispose();
        _clipPaint.Dispose();
        _cutPaint.Dispose();
    }

    /// <remarks>
    /// The whole run is one SaveLayer, not one per stroke. Returns the index just past the run
    /// so the caller's loop steps over it.
    /// </remarks>
    private int DrawTone(SKCanvas canvas, IReadOnlyList<StrokeSnapshot> strokes, int start, bool cuts)
    {
        var shade = strokes[start].Shade;
        if (shade.IsCut)
        {
            // A cut is never part of a run. It only draws its guide, and only when guides are
            // shown.
            if (cuts && !strokes[start].IsEraser) DrawCut(canvas, strokes[start]);
            return start + 1;
        }
        var end = start + 1;
        // Erasers extend a run whatever their shade. Any other tone stroke must match the shade
        // exactly.
        while (end < strokes.Count
               && strokes[end].Art == ArtLayer.Tone
               && (strokes[end].IsEraser || strokes[end].Shade == shade)) end++;

        // An eraser that starts a run has nothing of the run beneath it, so only the eraser is skipped.
        if (strokes[start].IsEraser) return start + 1;

        var bounds = ToneBounds(strokes, start, end);
        _tonePaint.BlendMode = BlendOf(shade.Mode);
        // The run composites onto the picture through the shade's blend mode: multiply for shadow,
        // screen for light.
        canvas.SaveLayer(bounds, _tonePaint);
        for (int i = start; i < end; i++) DrawStroke(canvas, strokes[i]);

        // Inside the tone's own layer, before the shade is restored: clipping any earlier would narrow
        // the strokes, not the shade.
        canvas.SaveLayer(bounds, _clipPaint);
        // The silhouette's alpha masks the tone strokes through DstIn. Its colours do not matter.
        DrawSilhouette(canvas, strokes, shade);
        canvas.Restore();

        canvas.Restore();
        return end;
    }

    private void DrawCut(SKCanvas canvas, StrokeSnapshot stroke)
    {
        var points = stroke.Points;
        if (points.Length < 2) return;
        _path.Rewind();
        _path.MoveTo(points[0].X, points[0].Y);
        for (int i = 1; i < points.Length; i++) _path.LineTo(points[i].X, points[i].Y);
        if (stroke.Closed) _path.Close();
        canvas.DrawPath(_path, _cutPaint);
    }

    // The painted strokes the shade covers, not the shade's own strokes, define how far it reaches.
    private void DrawSilhouette(SKCanvas canvas, IReadOnlyList<StrokeSnapshot> strokes, StrokeShade shade)
    {
        for (int i = 0; i < strokes.Count; i++)
        {
            var stroke = strokes[i];
            // The whole list is scanned, not just the run, since the shade may cover paint drawn
            // before or after it.
            if (ArtLayers.IsPaint(stroke.Art) && shade.Covers(stroke)) DrawStroke(canvas, stroke);
        }
    }

    /// <summary>The tone's footprint, plus its strokes' own reach so a wide hatch is not cut off.</summary>
    private static SKRect ToneBounds(IReadOnlyList<StrokeSnapshot> strokes, int start, int end)
    {
        var left = float.MaxValue;
        var top = float.MaxValue;
        var right = float.MinValue;
        var bottom = float.MinValue;
        for (int i = start; i < end; i++)
        {
            var points = strokes[i].Points;
            // Two units beyond the stroke size leave room for anti-aliased edges.
            var reach = strokes[i].Size + 2f;
            for (int j = 0; j < points.Length; j++)
            {
                left = MathF.Min(left, points[j].X - reach);
                top = MathF.Min(top, points[j].Y - reach);
                right = MathF.Max(right, points[j].X + reach);
                bottom = MathF.Max(bottom, points[j].Y + reach);
            }
        }
        // The layer is padded past the strokes' reach so its edges do not clip to a hard rectangle.
        if (left > right) return SKRect.Empty;
        // A 200 × 100 footprint gets a pad of 30 on every side.
        var pad = MathF.Max(right - left, bottom - top) * 0.15f;
        return new SKRect(left - pad, top - pad, right + pad, bottom + pad);
    }

    private static SKBlendMode BlendOf(ShadeMode mode) => mode switch
    {
        ShadeMode.Shadow => SKBlendMode.Multiply,
        ShadeMode.Light => SKBlendMode.Screen,
        _ => SKBlendMode.SrcOver,
    };
}
