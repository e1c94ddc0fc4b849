using Avalonia.Controls;
using AppAnimation2d.App.ViewModels;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Nodes;
using System.Collections.Generic;

namespace AppAnimation2d.App.Controls;

public sealed partial class DrawingCanvasControl : Control, IStrokeSelection
{
    // A layer mask: the content it covers, the matte that reveals it, and
    // whether the reveal is reversed.
    private sealed partial record CanvasMask
    {
        public List<DrawItem> Content
        {
            get => dao;
            init => dao = value;
        }

        public List<DrawItem> Matte
        {
            get => dap;
            init => dap = value;
        }

        public bool Inverted
        {
            get => daq;
            init => daq = value;
        }

        public void Deconstruct(out List<DrawItem> Content, out List<DrawItem> Matte, out bool Inverted)
        {
            Content = this.Content;
            Matte = this.Matte;
            Inverted = this.Inverted;
        }
    }

    private readonly record struct WidthSpot(
        Stroke Stroke,
        float Along,
        System.Numerics.Vector2 Center,
        System.Numerics.Vector2 Normal,
        float Width,
        float Reach);

    private sealed record CanvasEffect(
        List<DrawItem> Content,
        EffectSettings Settings,
        EffectMotion Motion = null);

    private sealed class WrapperBuild
    {
        public readonly Dictionary<NodeId, List<DrawItem>> Content = new();
        public readonly Dictionary<NodeId, (List<DrawItem>, int)> Slots = new();
        public readonly Dictionary<List<DrawItem>, List<NodeId>> Sources = new();
    }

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
