/*
 * Declares the private nested records, a holder of three lookup dictionaries, and the enums that
 * name the canvas's drag and mode states.
 */
using Avalonia.Controls;
using AppAnimation2d.App.ViewModels;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Nodes;
using System.Collections.Generic;

namespace AppAnimation2d.App.Controls;

public sealed partial class DrawingCanvasControl : Control, IStrokeSelection
{
    // CanvasMask: the built record is in DrawingCanvasControl.DrawOperation.cs (positional); this was its decompiled expansion.

    private readonly record struct WidthSpot(
        Stroke Stroke,
        float Along,
        System.Numerics.Vector2 Center,
        System.Numerics.Vector2 Normal,
        float Width,
        float Reach);

    /// <summary>
    /// Motion is optional and defaults to null; the record's generated equality compares Content by
    /// list reference, not by the items it holds.
    /// </summary>
    private sealed record CanvasEffect(
        List<DrawItem> Content,
        EffectSettings Settings,
        EffectMotion Motion = null);

    private sealed class WrapperBuild
    {
        public readonly Dictionary<NodeId, List<DrawItem>> Content = new();
        public readonly Dictionary<NodeId, (List<DrawItem>, int)> Slots = new();
        /// <summary>
        /// Keyed by the list instance itself: List&lt;T&gt; does not override equality, so two
        /// lists with equal items count as separate keys.
        /// </summary>
        public readonly Dictionary<List<DrawItem>, List<NodeId>> Sources = new();
    }

    /// <summary>
    /// Every enum here starts with None, which is the zero value, so an unassigned or defaulted
    /// field of any of these types reads as None.
    /// </summary>
    private enum AnchorDrag
    {
        None,
        Marquee,
        Move,
        Scale,
        Rotate,
        Handle,
        Pull,
    }

    private enum CameraDrag
    {
        None,
        Move,
        Zoom,
        Rotate,
    }

    private enum ControllerDrag
    {
        None,
        Move,
        Rotate,
        Scale,
        Pivot,
        Reach,
    }

    private enum GuideMode
    {
        None,
        Pending,
        Moving,
    }

    private enum ImageDrag
    {
        None,
        Move,
        Scale,
        Rotate,
    }

    private enum ManipGrab
    {
        None,
        Move,
        Rotate,
        Scale,
    }

    private enum MoveMode
    {
        None,
        Content,
        Key,
        Control,
        Spacing,
    }

    private enum PenGrab
    {
        None,
        Out,
        In,
        Anchor,
        Retract,
    }

    private enum RigRole
    {
        None,
        Draft,
        Animate,
    }

    private enum SelectDrag
    {
        None,
        Marquee,
        Move,
        Scale,
        Rotate,
        AnimatePending,
    }
}
