using System.Numerics;

namespace AppAnimation2d.Core.Import;

/// <summary>Lays an <see cref="VectorDocument"/> onto the sheet as fresh layers of
///   editable strokes.</summary>
public static class VectorLayers
{
    /// <summary>How much of the sheet the artwork may cover.</summary>
    public const float MaxShare = 0.9f;

    /// <summary>One layer per source layer, layerless artwork on a layer of its own,
    ///   each held from <paramref name="frame"/> to the last frame. The whole
    ///   import is grouped in history, so it is one undo.</summary>
    public static Result Import(AnimationProject project, VectorDocument doc,
        int frame, Func<string?, int, string> name)
    {
        // One placement is computed for the whole document, so every new layer shares the same
        // mapping and the artwork keeps its layout across layers.
        var to = Fit(doc, project.Canvas.Width, project.Canvas.Height);

        var groups = Grouped(doc);
        var layers = new List<Layer>(groups.Count);
        var strokes = 0;

        // Every layer added inside this block undoes together.
        using (project.History.Group())
        {
            for (var g = 0; g < groups.Count; g++)
            {
                // The name callback gets the source layer name, or null for layerless artwork, and
                // the 1-based position among the new layers.
                var layer = project.AddLayer(name(groups[g].Name, g + 1));
                var cel = layer.Cel(frame);

                foreach (var item in groups[g].Items)
                    foreach (var add in VectorStrokes.From(item, to))
                    {
                        cel.Add(add);
                        strokes++;
                    }

                // No run means its cels draw nowhere.
                layer.Hold(frame, Math.Max(frame, project.FrameCount - 1));
                layers.Add(layer);
            }
        }

        return new Result(layers, to, strokes);
    }

    /// <summary>Lays artwork into an existing layer's own drawing, mapped into its
    ///   transform.</summary>
    public static int ImportInto(AnimationProject project, VectorDocument doc,
        Layer layer, int frame)
    {
        var to = Fit(doc, project.Canvas.Width, project.Canvas.Height);

        // Into the layer's own space: its strokes are drawn through its
        // transform, so the sheet placement is taken back through the inverse.
        var parent = layer.TotalTransformAt(frame);
        // Row-vector order: a point is first placed on the sheet, then taken back into the layer.
        // If the transform can't be inverted, for example at zero scale, the sheet placement is
        // used unmapped.
        var into = Matrix3x2.Invert(parent, out var back)
            ? to * back
            : to;

        var strokes = 0;
        using (project.History.Group())
        {
            var cel = layer.Cel(frame);
            // Source layers are ignored here; every item goes into this one cel.
            foreach (var item in doc.Items)
                foreach (var add in VectorStrokes.From(item, into))
                {
                    cel.Add(add);
                    strokes++;
                }
        }

        return strokes;
    }

    /// <summary>Lays `doc` onto the sheet, centred, as large as <see cref="MaxShare"/>
    ///   of the canvas allows.</summary>
    public static Matrix3x2 Fit(VectorDocument doc, float canvasWidth, float canvasHeight)
    {
        // The 1e-3 floor keeps a zero-size document from dividing by zero. Example: canvas
        // 1920×1080 and document 100×50 give min(17.28, 19.44) = 17.28.
        var scale = MathF.Min(canvasWidth * MaxShare / MathF.Max(1e-3f, doc.Width),
                              canvasHeight * MaxShare / MathF.Max(1e-3f, doc.Height));
        // Continuing the example: left = (1920 − 1728) / 2 = 96 and top = (1080 − 864) / 2 = 108.
        var left = (canvasWidth - doc.Width * scale) / 2f;
        var top = (canvasHeight - doc.Height * scale) / 2f;
        // Scale comes first, then translation, so the offsets are in sheet units.
        return Matrix3x2.CreateScale(scale) * Matrix3x2.CreateTranslation(left, top);
    }

    /// <summary>Items by the layer they came from: one group per named layer, consecutive
    ///   layerless items bundled into groups of their own.</summary>
    private static List<(string? Name, List<VectorItem> Items)> Grouped(VectorDocument doc)
    {
        var groups = new List<(string? Name, List<VectorItem> Items)>();
        var byName = new Dictionary<string, int>();

        foreach (var item in doc.Items)
        {
            if (item.Layer is null)
            {
                // Layerless items separated by a named item start a fresh group rather than
                // joining an earlier one.
                if (groups.Count == 0 || groups[^1].Name is not null)
                    groups.Add((null, new List<VectorItem>()));
                groups[^1].Items.Add(item);
                continue;
            }

            // One name stays one layer even when its items are interleaved
            // with others.
            if (!byName.TryGetValue(item.Layer, out var g))
            {
                groups.Add((item.Layer, new List<VectorItem>()));
                byName[item.Layer] = g = groups.Count - 1;
            }

            groups[g].Items.Add(item);
        }

        return groups;
    }

    /// <summary>What the import built, and how the file's numbers mapped onto the sheet.</summary>
    public sealed record Result(
        IReadOnlyList<Layer> Layers,
        Matrix3x2 ToSheet,
        int Strokes);
}
