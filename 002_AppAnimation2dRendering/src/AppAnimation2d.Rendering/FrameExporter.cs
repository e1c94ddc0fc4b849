namespace AppAnimation2d.Rendering;

/// <summary>Draws a single frame to a bitmap — for thumbnails and export. Shares the renderer.</summary>
public static class FrameExporter
{
    /// <summary>
    /// Creates and disposes its own renderer on every call, which suits one-off use.
    /// </summary>
    public static SkiaSharp.SKBitmap Render(AppAnimation2d.Core.AnimationProject project, int frame, int width, int height)
    {
        using var renderer = new StrokeRenderer();
        return Render(project, frame, width, height, renderer);
    }

    public static SkiaSharp.SKBitmap Render(AppAnimation2d.Core.AnimationProject project, int frame,
        int width, int height, StrokeRenderer renderer, float subFrame = 0f)
    {
        System.ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        System.ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);

        // Default options never carry a shutter, so the plain path always applies.
        return RenderPlain(Prepare(project, frame, subFrame, default), width, height, renderer);
    }

    /// <summary>
    /// Evaluates what a frame contains, with no pixels allocated. Every frame an
    /// export delivers has been through this, so what is drawn and what is handed
    /// to the encoder cannot drift apart.
    /// </summary>
    public static FrameScene Prepare(AppAnimation2d.Core.AnimationProject project, int frame,
                                     float subFrame, FrameRenderOptions options)
    {
        System.ArgumentOutOfRangeException.ThrowIfNegative(frame);
        // Frame must lie in [0, FrameCount).
        System.ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(frame, project.FrameCount);

        // A shutter scene carries only its instants: no items, no view and a zero-sized sheet. It
        // must be rendered with the same options, or nothing is drawn.
        if (options.Shutter > 0)
            return new FrameScene([], default, 0, 0, 0,
                                  MotionAccumulator.Instants(project, frame, subFrame, options));

        var canvas = project.Canvas;
        var view = project.ViewAt(frame + subFrame);
        // Matching DrawLayers' argument order, reference items are left out and solo is ignored.
        var items = project.EvaluateFrame(frame, false, true, subFrame);
        return new(items, view, canvas.Width, canvas.Height, canvas.Background);
    }

    /// <summary>
    /// Rasterises an already-prepared scene.
    ///
    /// The scene is the one thing every path into here shares: a plain frame, a
    /// bitmap handed to someone, and the frame the encoder receives. Everything
    /// about a frame is worked out before this word is called, so what is looked
    /// at and what is delivered cannot drift apart.
    ///
    /// The shutter is the one shape that does not draw a scene — it evaluates its
    /// own instants — so it is carried in the scene and drawn on the way in.
    /// </summary>
    public static SkiaSharp.SKBitmap Render(FrameScene scene, int width, int height,
                                            StrokeRenderer renderer, FrameRenderOptions options)
    {
        if (options.Shutter > 0)
            return MotionAccumulator.Render(scene, width, height, renderer, options);

        // Any non-default option, even Transparent alone, switches to the delivery pipeline.
        return options == default
            ? RenderPlain(scene, width, height, renderer)
            : RenderForDelivery(scene, width, height, renderer, options);
    }

    private static SkiaSharp.SKBitmap RenderPlain(FrameScene scene, int width, int height,
                                                  StrokeRenderer renderer)
    {
        // This uses the platform default pixel format, unlike delivery's Rgba8888 unpremultiplied.
        var bitmap = new SkiaSharp.SKBitmap(new SkiaSharp.SKImageInfo(width, height));
        // On success the caller owns the bitmap. On failure it is disposed before rethrowing.
        try
        {
            using var skCanvas = new SkiaSharp.SKCanvas(bitmap);
            skCanvas.Clear(new SkiaSharp.SKColor(scene.Background));
            var matrix = ViewMatrix(scene.View, width, height);
            // The clear comes before the matrix so it covers the whole bitmap. The clip comes
            // after, so it is in sheet units and trims anything drawn off the sheet.
            skCanvas.Concat(ref matrix);
            skCanvas.ClipRect(new SkiaSharp.SKRect(0, 0, scene.SheetWidth, scene.SheetHeight),
                              antialias: false);
            DrawScene(skCanvas, scene, renderer);
            return bitmap;
        }
        catch
        {
            bitmap.Dispose();
            throw;
        }
    }

    public static SkiaSharp.SKBitmap Render(
        AppAnimation2d.Core.AnimationProject project, int frame,
        int width, int height, StrokeRenderer renderer,
        float subFrame, FrameRenderOptions options)
        => Render(Prepare(project, frame, subFrame, options), width, height, renderer, options);

    /// <summary>Delivers an already-evaluated scene.
    ///
    /// The same pipeline as <see cref="RenderPlain"/>, differing only in the matrix
    /// and the clip — and deliberately so, because a frame means one thing whether it
    /// is looked at or handed over. An option that could change <i>what</i> is drawn
    /// rather than where would let the two disagree; these cannot.</summary>
    private static SkiaSharp.SKBitmap RenderForDelivery(
        FrameScene scene, int width, int height, StrokeRenderer renderer,
        FrameRenderOptions options)
    {
        var bitmap = new SkiaSharp.SKBitmap(new SkiaSharp.SKImageInfo(
            width, height, SkiaSharp.SKColorType.Rgba8888, SkiaSharp.SKAlphaType.Unpremul));
        try
        {
            using var canvas = new SkiaSharp.SKCanvas(bitmap);
            var view = scene.View;
            // Fill and Fit place the sheet differently but draw it identically, which
            // is why it is laid out here and nowhere else.
            var target = options.Fill ? FillArea(view, width, height)
                       : options.Fit  ? FitArea(view, width, height)
                       : new SkiaSharp.SKRect(0, 0, width, height);
            // Black fills any letterbox area. White paper goes under the background, so a
            // translucent background shows over white rather than black.
            canvas.Clear(options.Transparent ? SkiaSharp.SKColors.Transparent : SkiaSharp.SKColors.Black);
            if (!options.Transparent)
            {
                using var paper = new SkiaSharp.SKPaint { Color = SkiaSharp.SKColors.White };
                canvas.DrawRect(target, paper);
                paper.Color = new SkiaSharp.SKColor(scene.Background);
                canvas.DrawRect(target, paper);
            }

            // Screen space from here: reframe the camera onto `target`.
            canvas.ClipRect(target, antialias: false);
            canvas.Translate(target.Left, target.Top);
            var matrix = ViewMatrix(view, target.Width, target.Height);
            canvas.Concat(ref matrix);
            canvas.ClipRect(new SkiaSharp.SKRect(0, 0, scene.SheetWidth, scene.SheetHeight),
                            antialias: false);
            DrawScene(canvas, scene, renderer);
            return bitmap;
        }
        catch
        {
            bitmap.Dispose();
            throw;
        }
    }

    /// <summary>Covers the target completely and therefore overscans symmetric view crop.</summary>
    public static SkiaSharp.SKRect FillArea(
        AppAnimation2d.Core.Camera.CameraView view, int width, int height)
    {
        // For a 16:9 view in a square target, Fill scales by the height ratio and crops the sides.
        // Fit scales by the width ratio and leaves bars above and below. A negative origin here is
        // expected.
        var scale = System.Math.Max(width / view.ViewWidth, height / view.ViewHeight);
        var viewWidth = view.ViewWidth * scale;
        var viewHeight = view.ViewHeight * scale;
        return SkiaSharp.SKRect.Create((width - viewWidth) / 2, (height - viewHeight) / 2,
                                       viewWidth, viewHeight);
    }

    /// <summary>The sheet, whole, with PAR honoured — letterboxed into the target.</summary>
    public static SkiaSharp.SKRect FitArea(
        AppAnimation2d.Core.Camera.CameraView view, int width, int height)
    {
        var scale = System.Math.Min(width / view.ViewWidth, height / view.ViewHeight);
        var viewWidth = view.ViewWidth * scale;
        var viewHeight = view.ViewHeight * scale;
        return SkiaSharp.SKRect.Create((width - viewWidth) / 2, (height - viewHeight) / 2,
                                       viewWidth, viewHeight);
    }

    /// <summary>The matrix the camera draws with: linear view coordinates onto
    /// pixels — the view scales the already-widescreen area up to fill the target,
    /// about its own centre.</summary>
    public static SkiaSharp.SKMatrix ViewMatrix(
        AppAnimation2d.Core.Camera.CameraView view, float width, float height)
    {
        var scale = SkiaSharp.SKMatrix.CreateScale(width / view.ViewWidth, height / view.ViewHeight);
        var pivot = SkiaSharp.SKMatrix.CreateTranslation(
            view.ViewWidth / 2f, view.ViewHeight / 2f);
        var rotation = SkiaSharp.SKMatrix.CreateRotationDegrees(-view.Rotation);
        var offset = SkiaSharp.SKMatrix.CreateTranslation(-view.CenterX, -view.CenterY);
        // PreConcat applies these right to left to a point. The camera centre moves to the origin,
        // gets counter-rotated, then moves to the view centre and is scaled. So the camera centre
        // always lands at (width/2, height/2).
        return scale.PreConcat(pivot).PreConcat(rotation).PreConcat(offset);
    }

    /// <summary>One layer's picture alone, on the project's plain-cell surround,
    /// scaled to fit — the layer Info dialog's "preview the layer".</summary>
    public static SkiaSharp.SKBitmap RenderNode(
        AppAnimation2d.Core.AnimationProject project,
        AppAnimation2d.Core.Nodes.NodeId node, int frame,
        int width, int height, StrokeRenderer renderer)
    {
        var bitmap = new SkiaSharp.SKBitmap(new SkiaSharp.SKImageInfo(
            width, height, SkiaSharp.SKColorType.Rgba8888, SkiaSharp.SKAlphaType.Unpremul));
        using var skCanvas = new SkiaSharp.SKCanvas(bitmap);
        var canvas = project.Canvas;
        var scale = System.Math.Min((float)width / canvas.Width, (float)height / canvas.Height);
        var sheet = SkiaSharp.SKRect.Create(
            (width - canvas.Width * scale) / 2, (height - canvas.Height * scale) / 2,
            canvas.Width * scale, canvas.Height * scale);
        // The checker is drawn first and the background over it, so it shows only through a
        // translucent background.
        skCanvas.ClipRect(sheet, antialias: false);
        Checker(skCanvas, sheet);

        using (var paint = new SkiaSharp.SKPaint { Color = new SkiaSharp.SKColor(canvas.Background) })
            skCanvas.DrawRect(sheet, paint);
        skCanvas.Translate(sheet.Left, sheet.Top);
        skCanvas.Scale(scale);
        // The canvas is already scaled to sheet units, so the sheet rect stays unscaled. No
        // culling is applied here.
        foreach (var item in project.EvaluateNode(node, frame))
            DrawItem(skCanvas, item, renderer, SheetOf(project));
        return bitmap;
    }

    /// <summary>The transparency checker, in screen space — inside the sheet's
    /// clip, beneath the picture.</summary>
    private static void Checker(SkiaSharp.SKCanvas canvas, SkiaSharp.SKRect area)
    {
        using var paint = new SkiaSharp.SKPaint { Color = new SkiaSharp.SKColor(0xFFC8CCD6) };
        canvas.DrawRect(area, paint);
        paint.Color = new SkiaSharp.SKColor(0xFFF2F3F7);
        const float cell = 8f;
        for (var y = area.Top; y < area.Bottom; y += cell)
            for (var x = area.Left + (int)((y - area.Top) / cell) % 2 * cell; x < area.Right; x += cell * 2)
                canvas.DrawRect(x, y, cell, cell, paint);
    }

    /// <summary>What paint would read at a sheet point: the pixel at that point
    /// is drawn into a one-pixel bitmap on the plain surround, and whatever
    /// draws there is the colour.</summary>
    public static uint SampleColor(AppAnimation2d.Core.AnimationProject project,
                                   int frame, float x, float y)
    {
        using var bitmap = new SkiaSharp.SKBitmap(new SkiaSharp.SKImageInfo(1, 1));
        using var skCanvas = new SkiaSharp.SKCanvas(bitmap);
        using var renderer = new StrokeRenderer();

        var canvas = project.Canvas;
        skCanvas.Clear(new SkiaSharp.SKColor(canvas.Background));
        // Flooring puts the sheet pixel that contains the point at (0, 0). For example, (12.7,
        // 3.2) samples pixel (12, 3).
        skCanvas.Translate(-System.MathF.Floor(x), -System.MathF.Floor(y));
        skCanvas.ClipRect(new SkiaSharp.SKRect(0, 0, canvas.Width, canvas.Height), antialias: false);
        // Reference items are included here, and solo is respected, unlike Prepare.
        DrawLayers(skCanvas, project, frame, renderer, true, false);
        return (uint)bitmap.GetPixel(0, 0);
    }

    private static void DrawScene(SkiaSharp.SKCanvas canvas, FrameScene scene,
                                  StrokeRenderer renderer)
    {
        var sheet = new SkiaSharp.SKRect(0, 0, scene.SheetWidth, scene.SheetHeight);
        var items = scene.Items;
        for (var i = 0; i < items.Count; i++)
            DrawItem(canvas, items[i], renderer, sheet, cull: true);
    }

    /// <summary>Draws what <see cref="AppAnimation2d.Core.AnimationProject.EvaluateFrame"/>
    /// reports, in order.</summary>
    private static void DrawLayers(SkiaSharp.SKCanvas canvas,
                                   AppAnimation2d.Core.AnimationProject project,
                                   int frame, StrokeRenderer renderer,
                                   bool includeReference, bool ignoreSolo, float subFrame = 0)
    {
        var sheet = SheetOf(project);
        foreach (var item in project.EvaluateFrame(
            frame, includeReference, ignoreSolo, subFrame: subFrame))
        {
            DrawItem(canvas, item, renderer, sheet);
        }
    }

    /// <summary>An effect group: its motion repeats the content, otherwise the
    /// effect painter draws the content once with the group's settings.</summary>
    private static void DrawEffect(SkiaSharp.SKCanvas canvas,
                                   AppAnimation2d.Core.Nodes.EffectGroup effect,
                                   StrokeRenderer renderer, SkiaSharp.SKRect sheet)
    {
        if (effect.Motion is { } motion)
        {
            MotionPainter.Draw(canvas, motion, effect.Content.Length,
                               EffectPainter.IsDraft(effect.Settings, playing: false),
                               (c, i) => DrawItem(c, effect.Content[i], renderer, sheet));
        }
        else
        {
            EffectPainter.Draw(canvas, effect.Settings, sheet,
                c => { foreach (var item in effect.Content) DrawItem(c, item, renderer, sheet); });
        }
    }

    private static SkiaSharp.SKRect SheetOf(AppAnimation2d.Core.AnimationProject project)
        => new SkiaSharp.SKRect(0, 0, project.Canvas.Width, project.Canvas.Height);

    /// <param name="cull">Scene entry is already on sheet. Test every retained item
    /// once: recursing or letting a mask/effect notice that its descendants are off
    /// sheet multiplies Skia bounds calls without changing the output.</param>
    private static void DrawItem(SkiaSharp.SKCanvas canvas, AppAnimation2d.Core.Nodes.DrawItem item,
                                 StrokeRenderer renderer, SkiaSharp.SKRect sheet, bool cull = false)
    {
        // The item type, not a property a caller could set alongside some other
        // recipe — "has a matte, is not a mask" was a description with holes in it.
        if (item is AppAnimation2d.Core.Nodes.MaskedItem mi)
        {
            var mask = mi.Group;
            MaskPainter.Draw(canvas, mask.Inverted,
                c => { foreach (var child in mask.Content) DrawItem(c, child, renderer, sheet, cull); },
                c => { foreach (var shape in mask.Matte)
                           DrawItem(c, AppAnimation2d.Core.Nodes.MatteShape.Solid(shape), renderer, sheet); });
            return;
        }

        if (item is AppAnimation2d.Core.Nodes.EffectItem ei)
        {
            var effect = ei.Group;
            // What lets a cache tell two effects apart at all, and keeps every
            // motion frame's glow as its own entry rather than one overwritten
            // place. The painter owns drafting, so a plain frame and a motion frame
            // cannot diverge in resolution — which is the whole of the cache's point.
            EffectCache.Shared.Draw(
                canvas,
                EffectSignature.Of(effect),
                EffectPainter.IsDraft(effect.Settings, playing: false),
                c => DrawEffect(c, effect, renderer, sheet));
            return;
        }

			// Every return after this point must pass through a Restore, as the early exit below
			// does.
			canvas.Save();

				var tilt = item.Linear?.Tilt;
			SkiaMatrix.Apply(canvas, item.Transform, tilt);
				// Any plane projection deliberately abandons affine-only pixel culling;
				// Core's SKMatrix44 path owns its denominator/backfacing semantics.
				if (cull && tilt is null && FrameCulling.IsOutside(canvas, item))
			{
				canvas.Restore();
				return;
			}

            // A layer lets overlapping parts of the item combine first and then fade as one. An
            // opacity of 0.5 rounds to alpha 128. An opacity of 1 or more skips the layer.
            var fade = item.Opacity < 1f;
            if (fade)
            {
                using var fadePaint = new SkiaSharp.SKPaint
                {
                    Color = SkiaSharp.SKColors.White.WithAlpha(
                        (byte)System.Math.Round(item.Opacity * 255)),
                };
                canvas.SaveLayer(fadePaint);
            }

            if (item.Card != default)
            {
                // The camera outline's every area, on the background it lifts off —
                // a plain colour in the plain cell's surround or the move hold cell's.
                using var card = new SkiaSharp.SKPaint { Color = new SkiaSharp.SKColor(item.Card) };
                // DrawPaint fills the entire current clip, which is why a card is exempt from
                // culling.
                canvas.DrawPaint(card);
            }
            if (item.Image is { } image)
                ReferenceImages.Draw(canvas, image);

            if (item.Pixels is { } pixels)
                RasterRenderer.Draw(canvas, pixels);

            if (item.Strokes.Length != 0)
                renderer.Draw(canvas, item.Strokes);

            // The fade layer is restored before the transform save, in LIFO order.
            if (fade) canvas.Restore();
            canvas.Restore();
    }
}
