using System.Numerics;
using System.Runtime.InteropServices;

namespace AppAnimation2d.Core.Nodes;

/// <summary>
/// DrawItem-level composition: runs of consecutive joinable items collapse into chains whose
/// items are split per art role (Color / Line / Detail), with Line strokes masked by the matte
/// strokes of the chain items before them. When no chain is formed, or the composed stream
/// equals the input, the result is null and callers keep the input as it is.
/// </summary>
internal static class PatchCompose
{
    public static DrawItem[]? Build(ReadOnlySpan<DrawItem> items) => Build(items, joined: null);

    /// <summary>
    /// `joined[i]` allows item i to join its predecessor's run; a null `joined` allows every
    /// adjacent pair of eligible items to join.
    /// </summary>
    public static DrawItem[]? Build(ReadOnlySpan<DrawItem> items, bool[]? joined)
    {
        if (items.Length < 2) return null;

        List<DrawItem>? result = null;
        var chain = new List<int>();
        int copied = 0;

        // Runs one past the end so a chain still open after the last item is flushed.
        for (int i = 0; i <= items.Length; i++)
        {
            // A non-null joined must be at least as long as items; joined[0] is never read.
            if (i < items.Length && i > 0 && (joined is null || joined[i]) && Eligible(items[i]) && Eligible(items[i - 1]))
            {
                if (chain.Count == 0) chain.Add(i - 1);
                chain.Add(i);
                continue;
            }

            if (chain.Count > 1)
            {
                // Each chain item can split into up to three items, hence two spare slots per
                // chain index: 5 items with a chain of 3 reserve 11.
                result ??= new List<DrawItem>(items.Length + chain.Count * 2);
                // The chain's first item is copied unchanged; only later ones are split and
                // masked.
                for (; copied <= chain[0]; copied++) result.Add(items[copied]);
                AddChain(result, items, chain);
                copied = chain[^1] + 1;
            }
            chain.Clear();
        }

        if (result is null) return null;
        for (; copied < items.Length; copied++) result.Add(items[copied]);
        // Null when splitting reproduced the input exactly, so callers keep the input.
        return result.Count != items.Length || !items.SequenceEqual(CollectionsMarshal.AsSpan(result))
            ? result.ToArray()
            : null;
    }

    private static bool Eligible(DrawItem item)
    {
        // Masked/effect items and items with a tilted linear part never join a chain.
        return item is not (MaskedItem or EffectItem)
            && item.Linear?.Tilt is null
            && JoinPatch.CanJoin(item.Strokes, item.Opacity, item.Transform);
    }

    /// <summary>
    /// Emits each chain item after the first as separate Color / Line / Detail items; Line
    /// strokes are masked by the matte strokes gathered from the chain items before them.
    /// </summary>
    private static void AddChain(List<DrawItem> result, ReadOnlySpan<DrawItem> items, List<int> chain)
    {
        var matte = new List<DrawItem>(chain.Count);
        AddMatte(matte, items[chain[0]]);
        for (int c = 1; c < chain.Count; c++)
        {
            var anchor = items[chain[c]];
            var split = ArtSplit.Of(anchor.Strokes);
            // With only Line strokes the item is reused as is instead of copied.
            bool single = split.Color.Length == 0 && split.Detail.Length == 0;
            if (split.Color.Length != 0)
                result.Add(anchor with { Strokes = split.Color });
            if (split.Line.Length != 0)
            {
                var line = single ? anchor : anchor with { Strokes = split.Line };
                // The matte is snapshotted because it keeps growing for later chain items.
                result.Add(matte.Count == 0 ? line : new MaskedItem(new MaskGroup([line], matte.ToArray(), true)));
            }
            if (split.Detail.Length != 0)
                result.Add(anchor with { Strokes = split.Detail });
            // An item's own matte is added after its Line item, so it masks only later items.
            AddMatte(matte, anchor);
        }
    }

    private static void AddMatte(List<DrawItem> matte, DrawItem item)
    {
        var groups = ArtSplit.Of(item.Strokes).Matte;
        if (groups.Length != 0) matte.Add(item with { Strokes = groups });
    }

    /// <summary>Moves the points by the matrix through JoinPatch.</summary>
    internal static StrokePoint[] MovePoints(PointSlice points, Matrix3x2 matrix) =>
        JoinPatch.MovePoints(points, matrix);
}

public sealed record PlaneTilt(Vector3 W, Vector3 Keep);

// Not a readonly record struct: reference equality short-circuits PatchCache's
// sequence compare of unchanged items to a per-element test instead of a struct walk.
public record DrawItem(StrokeSnapshot[] Strokes, float Dx, float Dy, float Opacity,
    ReferenceImage? Image, uint Card = 0, AppAnimation2d.Core.Raster.RasterCel? Pixels = null,
    int PixelsVersion = 0, LinearPart? Linear = null, float Depth = 0f)
{
    /// <summary>For the groups that draw their own content (<see cref="EffectItem"/>, <see cref="MaskedItem"/>):
    /// no strokes of their own, in place, fully opaque.</summary>
    protected DrawItem() : this([], 0f, 0f, 1f, null) { }

    /// <summary>The placement as a matrix: the linear part when present, plus the
    /// translation by Dx/Dy.</summary>
    public System.Numerics.Matrix3x2 Transform => Linear is { } L
        ? new System.Numerics.Matrix3x2(L.M11, L.M12, L.M21, L.M22, Dx, Dy)
        : System.Numerics.Matrix3x2.CreateTranslation(Dx, Dy);
}

/// <summary>
/// Processor output for button controllers: the accumulated transform the group subtree inherits.
/// </summary>
public readonly record struct ControllerTransform(System.Numerics.Matrix3x2 Matrix);

/// <summary>
/// Button controller node. Composes the node's local controller transform with the parent
/// chain's transform.
///
/// <para>The processor reads ONLY <c>inputs</c>, writes only <c>value</c>, and returns whether
/// <c>value</c> changed.</para>
/// </summary>
internal sealed class ControllerNodeProcessor(AnimationProject project) : INodeProcessor
{
    public bool IsTimeVarying => true;

    public bool Process(in NodeContext context, ReadOnlySpan<NodeValue> inputs, ref NodeValue value)
    {
        // A missing or non-controller parent input counts as identity, so a root uses its local
        // matrix alone.
        var parent = inputs.Length > 0 && inputs[0].Data is ControllerTransform p
            ? p.Matrix
            : System.Numerics.Matrix3x2.Identity;
        // Row-vector order: local applies before parent. Local translation (1,0) under parent
        // scale 2 maps the origin to (2,0).
        var result = new ControllerTransform(project.ControllerLocalMatrix(context.Node, context.Time) * parent);

        // An equal result reports no change and keeps the stored value.
        if (value.Data is ControllerTransform cached && cached == result) return false;
        value.Data = result;
        return true;
    }
}
