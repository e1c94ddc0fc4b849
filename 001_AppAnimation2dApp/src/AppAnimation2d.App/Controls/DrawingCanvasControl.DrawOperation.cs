/*
 * Paints the canvas's draw items onto the Skia canvas leased from Avalonia, either through a
 * camera matrix and lens or through the editor's pan and zoom. In the pan-and-zoom case the items
 * are recorded once at screen resolution, then drawn faintly outside the sheet and fully inside
 * it. Draw recurses through masks and effects and reaches the stroke renderer, raster and image
 * painters at the leaves. Effects can be drawn through a cache keyed by a 64-bit signature of
 * their whole content tree, built by CanvasSignature. The optional overlay is drawn last, outside
 * every clip and transform.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using AppAnimation2d.App.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Nodes;
using AppAnimation2d.Core.Raster;
using AppAnimation2d.Rendering;
using SkiaSharp;

namespace AppAnimation2d.App.Controls;

public sealed partial class DrawingCanvasControl : Control, IStrokeSelection {
    /// <summary>
    /// One paintable unit; a nonzero Card is an ARGB colour filled behind the item's content and
    /// clipped to the page.
    /// </summary>
    private readonly record struct DrawItem(
        StrokeSnapshot[] Strokes, SKColor? Tint, System.Numerics.Matrix3x2 Transform,
        float Opacity, ReferenceImage? Image, uint Card = 0, RasterCel? Pixels = null,
        CanvasMask? Mask = null, CanvasEffect? Effect = null, SKPicture? Picture = null, PlaneTilt? Tilt = null);

    private sealed class CanvasDrawOperation(
        Rect bounds, List<DrawItem> items, StrokeRenderer renderer, Point pan, double zoom,
        int sheetWidth, int sheetHeight, SKColor background,
        (SKMatrix Matrix, SKRect Lens)? camera = null, Action<SKCanvas>? overlay = null,
        float ghost = 1f, bool playing = false, EffectCache? cache = null) : ICustomDrawOperation {
        public Rect Bounds { get; } = bounds;
        public void Dispose() { }
        /// <summary>
        /// Never reports equality with another operation, so no two operations are treated as the
        /// same drawing.
        /// </summary>
        public bool Equals(ICustomDrawOperation? other) => false;
        public bool HitTest(Point p) => Bounds.Contains(p);

        public void Render(ImmediateDrawingContext context) {
            var lease = context.TryGetFeature<ISkiaSharpApiLeaseFeature>();
            // Without the Skia lease feature nothing is drawn, not even the overlay.
            if (lease is null) return;
            using var api = lease.Lease();
            var canvas = api.SkCanvas;
            // Paired with the Restore after drawing, so the clips and transforms below do not
            // reach the overlay, which draws in plain control coordinates.
            canvas.Save();
            var screen = new SKRect((float)Bounds.Left, (float)Bounds.Top, (float)Bounds.Right, (float)Bounds.Bottom);
            canvas.ClipRect(screen);
            var page = new SKRect(0, 0, sheetWidth, sheetHeight);
            // The paper fills the lens before the camera matrix is applied; the page clip is set
            // after it, so it is in sheet units.
            if (camera is var (matrix, lens)) {
                SheetPainter.Paper(canvas, lens, background, 1);
                canvas.ClipRect(lens);
                canvas.Concat(in matrix);
                canvas.ClipRect(page);
            } else {
                canvas.Translate((float)pan.X, (float)pan.Y);
                canvas.Scale((float)zoom);
                // The drop shadow is offset 4 and 6 sheet units and blurred, under the paper.
                using (var shadow = new SKPaint { Color = new SKColor(0, 0, 0, 90), MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 10) })
                    canvas.DrawRect(4, 6, sheetWidth, sheetHeight, shadow);
                SheetPainter.Paper(canvas, page, background, (float)zoom);
            }
            if (camera != null) DrawItems(canvas, page);
            else DrawSheetAndOutside(canvas, screen, page);
            canvas.Restore();
            overlay?.Invoke(canvas);
        }

        // One recording under the logical page, like the export but cut to the
        // visible screen: unzoomed brush dabs resolve at their true outline.
        private void DrawSheetAndOutside(SKCanvas canvas, SKRect screen, SKRect page) {
            // Maps the visible screen back into sheet units; with pan (100, 50) and zoom 2, a
            // screen left edge of 0 becomes -50.
            float z = (float)zoom;
            var view = new SKRect(
                (screen.Left - (float)pan.X) / z, (screen.Top - (float)pan.Y) / z,
                (screen.Right - (float)pan.X) / z, (screen.Bottom - (float)pan.Y) / z);
            using var recorder = new SKPictureRecorder();
            // Recording bounds are the view in zoomed pixels (-50 * 2 = -100), and the recording
            // scales by z, so items in sheet units rasterize at screen resolution.
            var scan = recorder.BeginRecording(new SKRect(view.Left * z, view.Top * z, view.Right * z, view.Bottom * z));
            scan.Scale(z);
            DrawItems(scan, page);
            using var scene = recorder.EndRecording();
            var sheetBounds = new SKRect(0, 0, page.Right * z, page.Bottom * z);
            canvas.Save();
            // Undoes the zoom so the recorded picture, already in zoomed pixels, maps one to one
            // onto the screen; sheetBounds is the page in the same pixels.
            canvas.Scale(1 / z);
            // A ghost of 0 hides everything outside the sheet.
            if (ghost > 0) SheetPainter.Ghost(canvas, scene, sheetBounds, ghost);
            canvas.Save();
            canvas.ClipRect(sheetBounds);
            canvas.DrawPicture(scene);
            canvas.Restore();
            canvas.Restore();
            // The frame is drawn after both restores, back in sheet units with zoom applied.
            SheetPainter.Frame(canvas, page, z);
        }

        private void DrawItems(SKCanvas canvas, SKRect page) {
            foreach (var item in items) Draw(canvas, item, page);
        }

        /// <summary>
        /// The motion path runs only when the effect has both motion and settings; otherwise
        /// EffectPainter gets the settings even when null.
        /// </summary>
        private void DrawEffect(SKCanvas canvas, CanvasEffect effect, SKRect page) {
            if (effect.Motion is { } motion && effect.Settings is { } settings) {
                MotionPainter.Draw(canvas, motion, effect.Content.Count, EffectPainter.IsDraft(settings, playing),
                    (c, i) => Draw(c, effect.Content[i], page));
                return;
            }
            EffectPainter.Draw(canvas, effect.Settings, page, c => {
                foreach (var item in effect.Content) Draw(c, item, page);
            }, playing);
        }

        /// <summary>
        /// A mask item is checked first and an effect item next; either one returns early, so that
        /// item's own strokes, image, pixels, card and transform are not drawn.
        /// </summary>
        private void Draw(SKCanvas canvas, DrawItem item, SKRect page) {
            if (item.Mask is { } mask) {
                MaskPainter.Draw(canvas, mask.Inverted, c => {
                    foreach (var it in mask.Content) Draw(c, it, page);
                }, c => {
                    // Matte items are drawn with their strokes turned into solid shapes by
                    // MatteShape.Solid.
                    foreach (var it in mask.Matte) Draw(c, it with { Strokes = MatteShape.Solid(it.Strokes) }, page);
                });
                return;
            }
            if (item.Effect is { } effect) {
                // The cache is used only when one was passed in and the effect has settings; its
                // key covers the content tree and the draft flag is passed alongside.
                if (cache is not null && effect.Settings is { } cached)
                    cache.Draw(canvas, CanvasSignature.Of(effect), EffectPainter.IsDraft(cached, playing),
                        c => DrawEffect(c, effect, page));
                else DrawEffect(canvas, effect, page);
                return;
            }
            canvas.Save();
            // The card clip is set before the item's transform, so it stays on the untransformed
            // page.
            if (item.Card != 0) canvas.ClipRect(page);
            SkiaMatrix.Apply(canvas, item.Transform, item.Tilt);
            bool fade = item.Opacity < 1;
            if (fade) {
                // The layer fades the item's content as one group; opacity 0.5 gives alpha
                // Math.Round(127.5) = 128.
                using var paint = new SKPaint { Color = SKColors.White.WithAlpha((byte)Math.Round(item.Opacity * 255)) };
                canvas.SaveLayer(paint);
            }
            // DrawPaint fills the whole current clip; content drawn after it stacks in order:
            // image, picture, pixels, then strokes on top.
            if (item.Card != 0) using (var back = new SKPaint { Color = new SKColor(item.Card) })
                canvas.DrawPaint(back);
            if (item.Image is { } image) ReferenceImages.Draw(canvas, image);
            if (item.Picture is { } picture) canvas.DrawPicture(picture);
            // Pixels read like their reference: beneath the stage's freehand.
            if (item.Pixels is { } cel) RasterRenderer.Draw(canvas, cel, item.Tint);
            if (item.Strokes.Length > 0) renderer.Draw(canvas, item.Strokes, item.Tint);
            // Restores the opacity layer first, then the save made at the start of this item.
            if (fade) canvas.Restore();
            canvas.Restore();
        }
    }

    private readonly record struct OpenEnd(Stroke Stroke, bool AtEnd, System.Numerics.Vector2 At);

    private static class CanvasSignature {
        /// <summary>
        /// Two HashCode accumulators get the same values, the high one seeded first so its result
        /// differs; the uint cast keeps the low half from sign-extending over the high 32 bits.
        /// </summary>
        public static long Of(CanvasEffect effect) {
            var low = new HashCode();
            var high = new HashCode();
            high.Add(25214903917L);
            Add(ref low, ref high, effect);
            return (long)high.ToHashCode() << 32 | (uint)low.ToHashCode();
        }

        private static void Add(ref HashCode low, ref HashCode high, CanvasEffect effect) {
            low.Add(effect.Settings);
            high.Add(effect.Settings);
            if (effect.Motion is { } motion)
                foreach (var delta in motion.Deltas) { low.Add(delta); high.Add(delta); }
            AddAll(ref low, ref high, effect.Content);
        }

        private static void AddAll(ref HashCode low, ref HashCode high, List<DrawItem> items) {
            foreach (var item in items) Add(ref low, ref high, item);
        }

        /// <summary>
        /// Strokes, image, picture and pixels are keyed by object identity, so replacing one
        /// changes the signature; the pixel Version adds changes made to the same cel.
        /// </summary>
        private static void Add(ref HashCode low, ref HashCode high, DrawItem item) {
            if (item.Effect is { } cut) Add(ref low, ref high, cut);
            if (item.Mask is { } mask) {
                low.Add(mask.Inverted);
                AddAll(ref low, ref high, mask.Content);
                AddAll(ref low, ref high, mask.Matte);
            }
            Both(ref low, ref high, item.Strokes.Length);
            foreach (var stroke in item.Strokes) Both(ref low, ref high, RuntimeHelpers.GetHashCode(stroke));
            Both(ref low, ref high, item.Image is null ? 0 : RuntimeHelpers.GetHashCode(item.Image));
            Both(ref low, ref high, item.Picture is null ? 0 : RuntimeHelpers.GetHashCode(item.Picture));
            Both(ref low, ref high, item.Pixels is null ? 0 : RuntimeHelpers.GetHashCode(item.Pixels));
            Both(ref low, ref high, item.Pixels?.Version ?? 0);
            Both(ref low, ref high, (int)item.Card);
            // A null tint hashes the same as the all-zero colour.
            Both(ref low, ref high, (int)(uint)(item.Tint ?? default));
            low.Add(item.Transform);
            high.Add(item.Transform);
            low.Add(item.Tilt);
            high.Add(item.Tilt);
            low.Add(item.Opacity);
            high.Add(item.Opacity);
        }

        private static void Both(ref HashCode low, ref HashCode high, int value) {
            low.Add(value);
            high.Add(value);
        }
    }

    private sealed partial record CanvasMask(List<DrawItem> Content, List<DrawItem> Matte, bool Inverted);
}
