/*
 * Builds an effect node's output from the draw items wired into its port 0. The output is the
 * plain content when the node is disabled or has no effect settings at the current time, or an
 * effect item pairing that content with the settings. For motion blur, that item also carries
 * motion sampled over the shutter. Process first tries to keep the previous value, then rebuilds
 * it and reports a change only when the result differs from what is stored.
 */
using System;
using System.Numerics;

namespace AppAnimation2d.Core.Nodes
{
    internal sealed class EffectNodeProcessor(AnimationProject project) : IPortAwareProcessor, INodeProcessor
    {
        bool IPortAwareProcessor.Process(in NodeContext context, ReadOnlySpan<NodeValue> inputs, ReadOnlySpan<int> ports, ReadOnlySpan<NodeId> sources, ref NodeValue value) =>
            Process(in context, inputs, ports, sources, ref value);

        public bool IsTimeVarying => true;

        bool INodeProcessor.Process(in NodeContext context, ReadOnlySpan<NodeValue> inputs, ref NodeValue value) => Process(in context, inputs, ref value);

        public bool Process(in NodeContext context, ReadOnlySpan<NodeValue> inputs, ref NodeValue value)
        {
            // A fresh int array is all zeros, so every wire counts as port 0. The empty sources
            // span leaves every item with NodeId.None.
            Span<int> ports = new int[inputs.Length];
            return Process(in context, inputs, ports, [], ref value);
        }

        public bool Process(in NodeContext context, ReadOnlySpan<NodeValue> inputs, ReadOnlySpan<int> ports, ReadOnlySpan<NodeId> sources, ref NodeValue value)
        {
            EffectSettings settings = project.Graph.HasFlag(context.Node, NodeFlags.Disabled) ? null : project.EffectAt(context.Node, context.Time);
            if (value.Data is EffectItem previous)
            {
                var group = previous.Group;
                // Motion blur skips this shortcut because its samples depend on the time even when
                // settings and content are unchanged.
                if (settings == group.Settings && settings.Mode != BlurMode.Motion && SameContent(inputs, ports, group.Content)) return false;
            }
            var content = MaskNodeProcessor.Collect(inputs, ports, 0);
            // Empty content yields null whatever the settings are.
            object data = content.Length == 0 ? null : settings is null ? content : new EffectItem(new EffectGroup(content, settings, Motion(settings, content, inputs, ports, sources, context.Time)));
            // Returning false lets callers skip work when the rebuilt value equals the stored one.
            if (Same(value.Data, data)) return false;
            value.Data = data;
            return true;
        }

        private EffectMotion Motion(EffectSettings settings, DrawItem[] content, ReadOnlySpan<NodeValue> inputs, ReadOnlySpan<int> ports, ReadOnlySpan<NodeId> sources, float time)
        {
            if (settings.Mode != BlurMode.Motion || settings.Kind != EffectKind.Blur) return null;
            // Rented arrays may be longer than content, so only the first count entries are passed
            // on.
            var matrices = System.Buffers.ArrayPool<Matrix3x2>.Shared.Rent(content.Length);
            var ids = System.Buffers.ArrayPool<NodeId>.Shared.Rent(content.Length);
            try
            {
                var count = 0;
                for (int wire = 0; wire < inputs.Length; wire++)
                {
                    if (ports[wire] != 0) continue;
                    // Only a wire carrying a single DrawItem gets its source node. Layers from an
                    // array wire get NodeId.None.
                    NodeId source = inputs[wire].Data is DrawItem && wire < sources.Length ? sources[wire] : NodeId.None;
                    int layers = inputs[wire].Data is DrawItem one ? 1 : inputs[wire].Data is DrawItem[] many ? many.Length : 0;
                    // The count guard keeps the walk within content when the wires hold more
                    // layers than were collected.
                    for (int layer = 0; layer < layers && count < content.Length; layer++, count++)
                    {
                        matrices[count] = LayerNodeProcessor.Unwrap(content[count], out _).Transform;
                        ids[count] = source;
                    }
                }
                return project.MotionFor(settings, matrices.AsSpan(0, count), ids.AsSpan(0, count), time);
            }
            finally
            {
                System.Buffers.ArrayPool<Matrix3x2>.Shared.Return(matrices);
                System.Buffers.ArrayPool<NodeId>.Shared.Return(ids);
            }
        }

        /// <summary>
        /// Walks port-0 wires in order, flattening arrays, and matches them element by element
        /// against content. For example, two wired items against three stored ones pass the loop
        /// but fail the final count check. Wires holding other data are skipped.
        /// </summary>
        static bool SameContent(ReadOnlySpan<NodeValue> inputs, ReadOnlySpan<int> ports, DrawItem[] content)
        {
            int index = 0;
            for (int wire = 0; wire < inputs.Length; wire++)
            {
                if (ports[wire] != 0) continue;
                switch (inputs[wire].Data)
                {
                    case DrawItem one:
                        if (index >= content.Length || !one.Equals(content[index++])) return false;
                        break;
                    case DrawItem[] list:
                        foreach (var item in list)
                        {
                            if (index >= content.Length || !item.Equals(content[index++])) return false;
                        }
                        break;
                }
            }
            return index == content.Length;
        }

        /// <summary>
        /// Null matches only null, and mixed kinds such as an array against an effect item never
        /// match.
        /// </summary>
        static bool Same(object previous, object next) => previous switch
        {
            null => next is null,
            DrawItem[] a when next is DrawItem[] b => a.AsSpan().SequenceEqual(b),
            EffectItem a when next is EffectItem b => a.Group.SameAs(b.Group),
            _ => false
        };
    }
}
