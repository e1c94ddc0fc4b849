using AppAnimation2d.Core.Nodes;

namespace AppAnimation2d.Core
{
    public sealed partial class AnimationProject
    {
        /// <summary>
        /// Inverts a mask (the content shows outside the shape instead of inside), as one undo step.
        /// </summary>
        public void SetMaskInverted(NodeId mask, bool inverted)
        {
            if (!Graph.IsAlive(mask) || Graph.KindOf(mask) != NodeKind.Mask) return;
            SetNodeFlag(mask, NodeFlags.Inverted, inverted);
        }

        /// <summary>
        /// Shows the mask's shape drawings as drawings too, or only as the cut: shown cables each
        /// shape layer straight into the composite beside the mask; hidden takes those cables away,
        /// so the shape is drawn only through the mask. One undo step; nothing when already so.
        /// </summary>
        public void SetMatteShown(NodeId mask, bool shown)
        {
            if (MaskLinkOf(mask) is not { } link || link.Matte.Count == 0 || link.MatteShown == shown) return;
            using var group = History.Group();
            foreach (var layer in link.Matte)
            {
                var output = OutputNodeOf(layer);
                if (shown)
                {
                    if (!DrawnDirectly(layer))
                        ConnectNodes(output, 0, CompositeNode, 0, replace: false,
                            position: System.Math.Max(CompositePosition(OutputNodeOf(link.Content[0])), 0));
                }
                else
                {
                    foreach (var e in Graph.Edges.ToArray())
                        if (e.From == output && e.To == CompositeNode)
                            DisconnectNodes(e.From, e.FromPort, e.To, e.ToPort);
                }
            }
        }
    }
}
