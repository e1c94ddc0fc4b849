/*
 * Builds the draw item for one layer at a given time. TryBuild collects the layer's strokes,
 * linked image, raster cel, opacity, offset, controller transform and depth placement into a
 * Frame, or reports that nothing is drawn. Process compares that Frame and the layer's defocus
 * with the item it already holds. It builds a new item only when one of them differs, and wraps
 * the item in a blur EffectItem when the defocus is above zero.
 */
using AppAnimation2d.Core.Camera;
using AppAnimation2d.Core.Raster;

namespace AppAnimation2d.Core.Nodes;

internal sealed class LayerNodeProcessor : INodeProcessor
{
    AnimationProject project;
    public LayerNodeProcessor(AnimationProject project) { this.project = project; }
    public bool IsTimeVarying => true;
    public bool Process(in NodeContext context, ReadOnlySpan<NodeValue> inputs, ref NodeValue value)
    {
        if (!TryBuild(context, inputs, out var frame, out var layer))
        {
            // An undrawn layer clears its value, and an already empty value counts as no change.
            if (value.Data == null) return false;
            value.Data = null;
            return true;
        }
        // The cached item already carries its effect, so a change in how far the
        // layer is away from the camera has to be caught here as well as on the
        // stroke side - otherwise crossing the blur threshold would change nothing
        float defocus = project.DefocusOf(layer, context.SceneTime);
        // Unwrap peels off the blur so the Frame is checked against the inner item, while the
        // radius is checked on its own.
        if (value.Data is DrawItem reused && Unwrap(reused, out float reusedDefocus) is { } kept && frame.Matches(kept) && reusedDefocus == defocus) return false;
        var item = frame.ToItem();
        // Writing !(defocus > 0f) also sends NaN down the plain path. Defocus 0 gives the bare
        // item, while 2.5 gives an EffectItem with Radius 2.5 that copies the inner item's depth.
        value.Data = !(defocus > 0f) ? item
            : new EffectItem(new EffectGroup([item], EffectSettings.Default(EffectKind.Blur) with { Radius = defocus })) { Depth = item.Depth };
        return true;
    }
    // A blurred layer's item wraps the layer's own item in its effect; this hands
    // back the item inside together with the blur radius
    internal static DrawItem? Unwrap(DrawItem item, out float defocus)
    {
        defocus = 0f;
        // Only an effect group holding exactly one item counts as a wrapped layer; any other item
        // comes back as is with defocus 0.
        if (item is EffectItem { Group: { Content: [var inner], Settings: var settings } })
        {
            defocus = settings.Radius;
            return inner;
        }
        return item;
    }
    readonly record struct Frame(StrokeSnapshot[] Strokes, System.Numerics.Matrix3x2 Transform, float Opacity, ReferenceImage? Image, uint Card, RasterCel? Pixels, int PixelsVersion,
        float Depth, System.Numerics.Vector3 W, System.Numerics.Vector3 Keep)
    {
        public StrokeSnapshot[] Strokes { get; init; } = Strokes;
        public System.Numerics.Matrix3x2 Transform { get; init; } = Transform;
        public float Opacity { get; init; } = Opacity;
        public ReferenceImage? Image { get; init; } = Image;
        public uint Card { get; init; } = Card;
        public RasterCel? Pixels { get; init; } = Pixels;
        public int PixelsVersion { get; init; } = PixelsVersion;
        public float Depth { get; init; } = Depth;
        // The homography is kept whole rather than collapsed to a matrix
        public System.Numerics.Vector3 W { get; init; } = W;
        public System.Numerics.Vector3 Keep { get; init; } = Keep;
        /// <summary>
        /// Unit Z for both W and Keep stands for no tilt.
        /// </summary>
        bool IsTilted => W != System.Numerics.Vector3.UnitZ || Keep != System.Numerics.Vector3.UnitZ;
        bool SameTilt(DrawItem item)
        {
            var linear = item.Linear?.Tilt;
            // An item with no tilt part matches only an untilted frame.
            return linear is null ? !IsTilted : linear.W == W && linear.Keep == Keep;
        }
        /// <summary>
        /// Strokes, image and cel are compared by reference, so a fresh snapshot array counts as a
        /// change even with equal contents. PixelsVersion catches edits made inside the same cel.
        /// </summary>
        public bool Matches(DrawItem item) => ReferenceEquals(item.Strokes, Strokes)
            && item.Transform == Transform && item.Opacity == Opacity && ReferenceEquals(item.Image, Image) && item.Card == Card
            && ReferenceEquals(item.Pixels, Pixels) && item.PixelsVersion == PixelsVersion && item.Depth == Depth && SameTilt(item);
        public DrawItem ToItem() => new(Strokes, Transform.M31, Transform.M32, Opacity, Image, Card, Pixels, PixelsVersion,
            LinearPart.Of(new PlaneMatrix(Transform, W, Keep)), Depth);
    }
    bool TryBuild(in NodeContext context, ReadOnlySpan<NodeValue> inputs, out Frame frame, out Layer? layer)
    {
        frame = default;
        layer = project.FindLayer(context.Node);
        if (layer == null) return false;
        var opacity = layer.OpacityAt(context.Time);
        if (opacity <= 0) return false;
        // Bit 0 of Key marks composing. Bit 1 lets non-solo layers through while a solo is active.
        bool composing = (context.Key & 1) != 0;
        // Guide layers are drawn only while composing
        if (layer.IsGuide && !composing) return false;
        if (project.SoloActive && !layer.IsSolo && (context.Key & 2) == 0) return false;
        var linked = layer.Image;
        var image = linked != null && (composing || layer.ExportImage) ? linked : null;
        // Deformed strokes are asked for only when the layer has no deformer node;
        // DeformerNodeProcessor passes deformed: true on its own.
        var strokes = layer.Snapshot(context.Time, layer.DeformerNode.IsNone);
        var pixels = layer.IsRaster ? layer.PeekRaster(context.Frame) : null;
        // A cel without pixels is treated as no cel.
        if (pixels is { HasPixels: false }) pixels = null;
        if (image == null && strokes.Length == 0 && !layer.IsColorCard && pixels == null) return false;
        var (offX, offY) = layer.OffsetAt(context.Time);
        var transform = System.Numerics.Matrix3x2.CreateTranslation(offX, offY);
        // Only the first controller input applies, after the offset: with offset (10, 0) and a
        // controller scaling by 2, the origin lands at (20, 0).
        foreach (var input in inputs)
        {
            if (input.Data is not ControllerTransform controller) continue;
            transform *= controller.Matrix;
            break;
        }
        float depth = project.PadDepthAt(layer, context.Time);
        var whole = System.Numerics.Vector3.UnitZ;
        var plane = System.Numerics.Vector3.UnitZ;
        // Plane-in layers keep the whole homography in W and Keep, while other layers multiply an
        // affine placement into the transform.
        if (project.TryDepthAt(context.SceneTime, out var view) && AnimationProject.IsPlaneIn(layer))
        {
            var move = project.PlaneInDepth(view, layer, transform, context.Time, out var home).After(transform);
            transform = move.Top;
            whole = move.W;
            plane = move.Keep;
            // The orbit sort term shifts the sort depth by where the layer sits relative to the
            // camera view.
            depth += project.OrbitSortOf(view, layer, home);
        }
        else if (project.TryDepthAt(context.SceneTime, out view))
        {
            var placed = project.PlaceInDepth(view, layer, transform, context.Time, out var depthAbandoned, out var cameraHome);
            // A layer whose placement gives up its depth is not drawn at all.
            if (depthAbandoned) return false;
            transform *= placed;
            depth += project.OrbitSortOf(view, layer, cameraHome);
        }
        frame = new Frame(strokes, transform, opacity, image, layer.Card, pixels, pixels?.Version ?? 0, depth, whole, plane);
        return true;
    }
    bool INodeProcessor.Process(in NodeContext context, ReadOnlySpan<NodeValue> inputs, ref NodeValue value) => Process(context, inputs, ref value);
}
