using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Vec = System.Numerics.Vector2;

namespace AppAnimation2d.Core.Import;

/// <summary>
/// Figures found on one flattened sheet.
/// A figure is a group of touching shapes.
/// </summary>
public static class SheetFigures
{
    /// <summary>
    /// Shapes bigger than this share of the whole sheet are page furniture: a
    /// background fill, a wash, a frame. They touch everything and have to stay
    /// out of every figure.
    /// </summary>
    private const float BackgroundShare = 0.9f;

    /// <param name="margin">
    /// Gap that still counts as touching, in sheet units.
    /// </param>
    public static List<SheetFigure> Find(VectorDocument doc, float margin = 0f)
    {
        var n   = doc.Items.Count;
        var box = new (Vec Min, Vec Max)[n];
        var big = new bool[n];

        for (var i = 0; i < n; i++)
        {
            box[i] = VectorBounds.Of(doc.Items[i]);
            var w  = box[i].Max.X - box[i].Min.X;
            var h  = box[i].Max.Y - box[i].Min.Y;
            // Both sides must pass 90%: on a 1000×800 sheet a shape needs a box at least 900 wide
            // and 720 tall. A full-width but short band stays an ordinary shape.
            big[i] = w >= doc.Width * BackgroundShare && h >= doc.Height * BackgroundShare;
        }

        // Union-find over the shapes: every pair whose boxes meet is one figure.
        // A shape touching two others joins their figures.
        var parent = new int[n];
        for (var i = 0; i < n; i++) parent[i] = i;

        for (var i = 0; i < n; i++)
        {
            // Big shapes are never unioned, and Collect skips them, so they end up in no figure at
            // all.
            if (big[i]) continue;
            for (var j = i + 1; j < n; j++)
            {
                if (big[j] || !VectorBounds.Intersect(box[i], box[j], margin)) continue;
                Union(parent, i, j);
            }
        }

        return Collect(doc, box, big, parent);
    }

    private static List<SheetFigure> Collect(VectorDocument doc, (Vec Min, Vec Max)[] boxes,
                                              bool[] skip, int[] parent)
    {
        var byRoot = new Dictionary<int, (List<VectorItem> Items, Vec Min, Vec Max)>();
        for (var i = 0; i < parent.Length; i++)
        {
            if (skip[i]) continue;
            var root = Find(parent, i);
            if (!byRoot.TryGetValue(root, out var acc))
            {
                acc = (new List<VectorItem>(), boxes[i].Min, boxes[i].Max);
            }
            acc.Items.Add(doc.Items[i]);
            // The tuple is a copy, so it has to be written back for Min and Max to grow. The Items
            // list is shared, so the Add above already sticks.
            byRoot[root] = (acc.Items,
                            Vec.Min(acc.Min, boxes[i].Min),
                            Vec.Max(acc.Max, boxes[i].Max));
        }

        var figures = new List<SheetFigure>(byRoot.Count);
        foreach (var acc in byRoot.Values)
        {
            figures.Add(new SheetFigure(acc.Items, acc.Min, acc.Max));
        }

        // Left to right.
        figures.Sort((a, b) => a.Min.X.CompareTo(b.Min.X));
        return figures;
    }

    private static int Find(int[] parent, int i)
    {
        while (parent[i] != i)
        {
            // Path halving points each visited node at its grandparent, which keeps trees shallow
            // without ranks.
            parent[i] = parent[parent[i]];
            i         = parent[i];
        }
        return i;
    }

    private static void Union(int[] parent, int a, int b)
    {
        a = Find(parent, a);
        b = Find(parent, b);
        // b's root is hung under a's root. Depth is kept down only by the halving in Find.
        if (a != b) parent[b] = a;
    }
}
