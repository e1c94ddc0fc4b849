using AppAnimation2d.Core.Perspective;
using System.Numerics;

namespace AppAnimation2d.Core.Nodes;

/// <summary>
/// A standalone node graph, as cut out of an <see cref="AnimationProject"/>.
/// </summary>
public sealed class NodeClip
{
    internal NodeClip(AnimationProject source, ClipNode[] nodes, ClipEdge[] edges, ClipOuterEdge[] outer)
    {
        Source = new WeakReference<AnimationProject>(source);
        Nodes = nodes;
        Edges = edges;
        Outer = outer;
    }

    /// <summary>
    /// The project the clip was cut from, held weakly so a clip kept on the clipboard does not
    /// keep a closed project alive.
    /// </summary>
    internal WeakReference<AnimationProject> Source { get; }

    internal ClipNode[] Nodes { get; }

    internal ClipEdge[] Edges { get; }

    internal ClipOuterEdge[] Outer { get; }

    public int Count => Nodes.Length;

    public bool IsEmpty => Nodes.Length == 0;

    public (float X, float Y) Centre
    {
        get
        {
            // An empty clip centres on the origin rather than dividing by zero.
            if (Nodes.Length == 0)
            {
                return (0f, 0f);
            }
            float x = 0f, y = 0f;
            foreach (ClipNode node in Nodes)
            {
                x += node.X;
                y += node.Y;
            }
            // Mean of the node positions: nodes at (0, 0) and (10, 4) give (5, 2).
            return (x / Nodes.Length, y / Nodes.Length);
        }
    }
}

internal sealed record ClipNode(
    NodeKind Kind,
    string Name,
    float X,
    float Y,
    uint Color,
    Layer? Layer = null,
    MotionKey[]? Motion = null,
    Vector2? Pivot = null,
    GuideEntry? Guide = null,
    EffectEntry? Effect = null,
    AttachSettings? Attach = null);

internal readonly record struct ClipEdge(int From, int FromPort, int To, int ToPort, bool FromLayerRig);

internal readonly record struct ClipOuterEdge(NodeId Outside, int OutsidePort, int Inside, int InsidePort, bool InsideIsSource);
