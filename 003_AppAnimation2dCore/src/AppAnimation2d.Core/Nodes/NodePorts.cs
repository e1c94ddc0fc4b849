namespace AppAnimation2d.Core.Nodes;

/// <summary>
/// A kind's ports. The single place this is written down: the editor hit-tests
/// them, the canvas draws them, and the tool serialises a composite whose
/// links read the same ends.
///
/// <para>
/// Stays in the tool rather than moving here: the node types it enumerates -
/// <c>TransformNode</c>, <c>GuideNode</c>, <c>EffectNode</c>, the rest - are
/// still part of the animation core, and an enum the editor could match on
/// would stop naming them in one place.
/// </para>
/// </summary>
public static class NodePorts
{
    /// <summary>
    /// Kinds missing from both switches get this empty array, so they show no ports rather than
    /// throwing.
    /// </summary>
    private static readonly PortSpec[] None = [];
    /// <summary>
    /// Peg and Guide share this array; it is handed out only as a ReadOnlySpan, so no caller can
    /// change one kind's ports through the other.
    /// </summary>
    private static readonly PortSpec[] ParentIn = [new PortSpec(PortType.Transform, false, PortSide.Top)];
    private static readonly PortSpec[] ImageOut = [new PortSpec(PortType.Image, true, PortSide.Edge)];
    private static readonly PortSpec[] TransformOut = [new PortSpec(PortType.Transform, true, PortSide.Bottom)];
    /// <summary>
    /// This has the same type and side as ImageIn and differs only in the flag. Composite reads
    /// this one, and the single-input kinds read ImageIn.
    /// </summary>
    private static readonly PortSpec[] ImagesIn = [new PortSpec(PortType.Image, true, PortSide.Edge)];
    private static readonly PortSpec[] ImageIn = [new PortSpec(PortType.Image, false, PortSide.Edge)];
    private static readonly PortSpec[] AnyIn = [new PortSpec(PortType.Any, true, PortSide.Edge)];
    /// <summary>
    /// This has the same contents as AnyIn but is a separate array, so editing one leaves the other
    /// side of Group as it is.
    /// </summary>
    private static readonly PortSpec[] AnyOut = [new PortSpec(PortType.Any, true, PortSide.Edge)];
    /// <summary>
    /// Entry order is stacking order on the card, so swapping these two swaps where Transform and
    /// Guide sit.
    /// </summary>
    private static readonly PortSpec[] DrawingIn =
    [
        new PortSpec(PortType.Transform, false, PortSide.Top),
        new PortSpec(PortType.Guide, false, PortSide.Top),
    ];

    private static readonly PortSpec[] GuideOut = [new PortSpec(PortType.Guide, true, PortSide.Bottom)];
    private static readonly PortSpec[] EffectIn = [new PortSpec(PortType.Image, true, PortSide.Edge)];
    /// <summary>
    /// Both ports are image inputs; only their side and position tell them apart.
    /// </summary>
    private static readonly PortSpec[] MaskIn =
    [
        new PortSpec(PortType.Image, true, PortSide.Edge),
        new PortSpec(PortType.Image, true, PortSide.Top),
    ];

    /// <summary>The inputs a kind offers, the right edge stacked first.</summary>
    public static ReadOnlySpan<PortSpec> Inputs(NodeKind kind) => kind switch
    {
        NodeKind.Drawing => DrawingIn,
        NodeKind.Peg => ParentIn,
        NodeKind.Guide => ParentIn,
        NodeKind.Composite => ImagesIn,
        NodeKind.Display => ImageIn,
        NodeKind.Group => AnyIn,
        NodeKind.Deformer => ImageIn,
        NodeKind.Camera => ImageIn,
        NodeKind.Mask => MaskIn,
        NodeKind.Effect => EffectIn,
        NodeKind.Attach => ImageIn,
        _ => None,
    };

    /// <summary>The outputs a kind offers, the right edge stacked first.</summary>
    public static ReadOnlySpan<PortSpec> Outputs(NodeKind kind) => kind switch
    {
        NodeKind.Drawing => ImageOut,
        NodeKind.Peg => TransformOut,
        NodeKind.Composite => ImageOut,
        NodeKind.Group => AnyOut,
        NodeKind.Deformer => ImageOut,
        NodeKind.Camera => ImageOut,
        NodeKind.Guide => GuideOut,
        NodeKind.Mask => ImageOut,
        NodeKind.Effect => ImageOut,
        NodeKind.Attach => TransformOut,
        _ => None,
    };

    /// <summary>
    /// Whether two types may be wired. Equal types meet and nothing else
    /// crosses kinds. Any is the untyped account; it meets both.
    /// </summary>
    public static bool Compatible(PortType output, PortType input) =>
        output == PortType.Any || input == PortType.Any || output == input;
}
