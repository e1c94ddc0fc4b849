/*
 * Builds a palette from every colour used on a layer, then links the layer's strokes to it. A
 * first pass gathers the distinct stroke and fill colours of all cels in first-seen order. After
 * the palette is created, a second pass sets each stroke's swatch ids from a colour-to-id map. The
 * layer is then linked to the new palette.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AppAnimation2d.Core
{
    public static class PaletteExtractor
    {
        public static Palette FromLayer(AnimationProject project, Layer layer, string name)
        {
            // Disposed when the method returns, so the palette creation and every stroke edit fall
            // inside one history group.
            using var _ = project.History.Group();
            var colors = new List<uint>();
            foreach (int frame in layer.CelFrames)
            {
                foreach (var stroke in layer.PeekCel(frame).Strokes)
                {
                    // Erasers carry no paint colour and get no swatch.
                    if (stroke.IsEraser) { continue; }
                    if (!colors.Contains(stroke.Color)) { colors.Add(stroke.Color); }
                    // A fill counts only when enabled and non-zero; the second pass uses the same
                    // test, so every fill it looks up was collected here.
                    if (stroke.Fill && stroke.FillColor != 0 && !colors.Contains(stroke.FillColor))
                    {
                        colors.Add(stroke.FillColor);
                    }
                }
            }
            Palette palette = project.Palettes.Create(name, colors);
            var id = palette.Swatches.ToDictionary(swatch => swatch.Color, swatch => swatch.Id);
            foreach (int frame in layer.CelFrames)
            {
                DrawingDocument doc = layer.PeekCel(frame);
                var changes = new Dictionary<Stroke, Stroke>();
                foreach (Stroke stroke in doc.Strokes)
                {
                    if (stroke.IsEraser) { continue; }
                    // Strokes without a usable fill get fill swatch id 0, which Palette.Resolve
                    // treats as unlinked.
                    int fillId = stroke.Fill && stroke.FillColor != 0 ? id[stroke.FillColor] : 0;
                    changes[stroke] = stroke.Derive(
                        swatchId: id[stroke.Color],
                        fillSwatchId: fillId);
                }
                // Edits are applied once per cel, and cels holding only erasers are left alone.
                if (changes.Count > 0) { doc.ReplaceStrokes(changes); }
            }
            layer.LinkPalette(palette.Id);
            return palette;
        }
    }
}
