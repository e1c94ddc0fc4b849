using System.Numerics;
using AppAnimation2d.Core.Nodes;
using AppAnimation2d.Core.Puppeteer;

namespace AppAnimation2d.Core
{
    /// <summary>
    /// Whole animation document: canvas, frame range, ordered layer stack, and one <see cref="History"/>.
    /// Owns mutation of its layers so undo/redo and Changed notifications stay centralized.
    /// </summary>
    public sealed partial class AnimationProject
    {
        /// <summary>Authoring may size a reused character sheet to the target.</summary>
        bool FitCharacterSheet(AnimationProject source,
            NodeId master, CharacterFit fit)
        {
            var from = new System.Numerics.Vector2(source.Canvas.Width,
                source.Canvas.Height);
            var to = new System.Numerics.Vector2(Canvas.Width, Canvas.Height);
            // Equal canvas sizes need no fitting, and a missing master has nothing to fit; both
            // report false.
            if (from == to || master.IsNone) return false;
            _orchestrators[master] = CharacterSheet.Fit(
                OrchestratorOf(master), from, to, fit);
            return true;
        }
        /// <summary>Copies every layer of <paramref name="source"/> into this document under a
        /// new master group and merges the character's graph from <paramref name="file"/>.
        /// Palette links are carried over through <paramref name="moved"/>.</summary>
        (NodeId Master, NodeId Composite, NodeId[] Nodes) MergeCharacter(
            AnimationProject source, GraphFile file, string name,
            Dictionary<Guid, Guid> moved, CharacterPlace place)
        {
            // While this is set, SyncLayerOrder returns at once. The copies can then sit in
            // _layers before the merge cables them, and they are not restacked by half-built
            // wiring.
            OrderSyncSuspended = true;
            try
            {
                // A named group, collapsed and folded, holds the character.
                var master = Graph.Add(NodeKind.Group, name);
                Graph.SetFlag(master, NodeFlags.Collapsed, true);
                Graph.SetFlag(master, NodeFlags.Folded, true);

                // Where the hand put it, if anywhere.
                if (place.Node is (var x, var y)) Graph.SetPosition(master, x, y);

                int position = StackPositionAbove(place.Above);
                // The copies are added to _layers in source order before the merge cables them.
                var copies = new Layer[source.Layers.Count];
                for (int i = 0; i < copies.Length; i++)
                {
                    copies[i] = CopyCharacterLayer(source.Layers[i], moved);
                    _layers.Add(copies[i]);
                }
                var (composite, nodes) = ProjectGraphFile.Merge(this, file, copies, master, position);
                return (master, composite, nodes);
            }
            finally
            {
                // Always, after the stacking is on the graph. The listener
                // reacting to either would otherwise mistake the character
                // copied mid load for the stacking the file meant.
                OrderSyncSuspended = false;
            }
        }

        /// <summary>The composite input just above <paramref name="layer"/>'s entry, or -1 when
        /// there is no layer, it is not in this document, or its entry is not on the composite.</summary>
        int StackPositionAbove(Layer? layer)
        {
            if (layer == null || !_layers.Contains(layer)) return -1;
            var entry = EntryUnder(layer, CompositeNode);
            var cabled = new NodeId[Math.Max(Graph.EdgeCount, 1)];
            // The count is clamped to the buffer, so IndexOf never reads past what InputsOf could
            // fill. The buffer is sized by EdgeCount, with at least one slot, because no node can
            // have more inputs than the graph has edges.
            int n = Math.Min(Graph.InputsOf(CompositeNode, 0, cabled), cabled.Length);
            int index = entry.IsNone ? -1 : Array.IndexOf(cabled, entry, 0, n);
            // Returns the slot just above the entry: an entry at input 2 gives position 3.
            return index < 0 ? -1 : index + 1;
        }

        /// <summary>A copy of <paramref name="source"/> bound to this document. Its palette link
        /// is resolved through <paramref name="moved"/> rather than kept as it was.</summary>
        Layer CopyCharacterLayer(Layer source, Dictionary<Guid, Guid> moved)
        {
            var layer = new Layer(source.Name) { Canvas = Canvas, Library = Palettes };
            if (source.IsRaster) layer.MakeRaster();
            layer.CopyContentFrom(source);
            // A palette id that is not in moved leaves RestorePaletteLink uncalled.
            if (source.PaletteId is { } id && moved.TryGetValue(id, out var now))
                layer.RestorePaletteLink(now);
            layer.ShowDeformers = source.ShowDeformers;
            layer.RestoreLocked(source.IsLocked);
            layer.AttachHistory(History);
            // Each copied layer's changes are relayed as document changes.
            layer.Changed += () => Changed?.Invoke();
            AttachNewNode(layer);
            return layer;
        }

        /// <summary>The undo step for a character drop: the nodes and pads that did not exist
        /// before it, and the banks before and after.</summary>
        CharacterStep NewCharacterStep(HashSet<NodeId> nodesBefore, PosePad[] padsBefore,
            CharacterBanks banksBefore) => new(this,
                AliveNodeList().Where(id => !nodesBefore.Contains(id)).ToArray(),
                _pads.Where(p => !padsBefore.Contains(p)).ToArray(),
                banksBefore, CaptureCharacterBanks());

        HashSet<NodeId> AliveNodeSet()
        {
            var set = new HashSet<NodeId>();
            foreach (var id in AliveNodeList()) set.Add(id);
            return set;
        }

        /// <summary>Which nodes exist, for telling what a drop created.</summary>
        NodeId[] AliveNodeList()
        {
            var ids = new NodeId[Graph.NodeCount];
            int n = Graph.CopyNodes(ids);
            return ids[..n];
        }

        #region InsertOnCable
        /// <summary>
        /// Bring a dragged-in node onto an existing cable: feed it from the cable's
        /// source and route its result into the cable's target. The value the cable
        /// carried now comes out of the new node, which is the whole thing a user
        /// means when they drop a mask onto a wire.
        ///
        /// Only single ports. A node without an input that takes the cable's source
        /// and an output that the cable's target takes is left out rather than wired
        /// up half right.
        /// </summary>
        public bool InsertOnCable(NodeId node, Edge cable)
        {
            if (!CanInsertOnCable(node, cable) || FindPorts(node, cable) is not (var live, var result))
                return false;

            // Read before the group, while the cable still exists. Once it is disconnected, its
            // place among the target's inputs can no longer be found.
            int position = PositionOfCable(cable);
            // Disconnect and both reconnections undo as one step.
            using (History.Group())
            {
                DisconnectNodes(cable.From, cable.FromPort, cable.To, cable.ToPort);
                ConnectNodes(cable.From, cable.FromPort, node, live, false);
                ConnectNodes(node, result, cable.To, cable.ToPort, false, position);
            }
            return true;
        }

        (int Live, int Result)? FindPorts(NodeId node, Edge cable)
        {
            var kind = Graph.KindOf(node);
            int live = -1, result = -1;
            // Only the first input that accepts the cable's source is taken, so the lowest such
            // port wins. Duplicate counts as a fit here along with Allowed.
            for (int port = 0; port < NodePorts.Inputs(kind).Length && live < 0; port++)
                if (Graph.CanConnect(cable.From, cable.FromPort, node, port) is ConnectResult.Allowed or ConnectResult.Duplicate)
                    live = port;
            for (int port = 0; port < NodePorts.Outputs(kind).Length && result < 0; port++)
                if (Graph.CanConnect(node, port, cable.To, cable.ToPort) is ConnectResult.Allowed or ConnectResult.Occupied)
                    result = port;
            return live < 0 || result < 0 ? null : (live, result);
        }

        bool HasCables(NodeId node)
        {
            foreach (var e in Graph.Edges)
                if (e.From == node || e.To == node) return true;
            return false;
        }

        /// <summary>Whether <see cref="InsertOnCable"/> would take <paramref name="node"/>: a live node
        /// with no cables of its own, neither end of a cable that is there, nor the composite or the
        /// display, with one input the cable's source feeds and one output its target takes.</summary>
        public bool CanInsertOnCable(NodeId node, Edge cable) =>
            Graph.IsAlive(node) && node != cable.From && node != cable.To
            && node != CompositeNode && node != DisplayNode
            && !HasCables(node) && PositionOfCable(cable) >= 0
            && FindPorts(node, cable) is not null;
        #endregion

        #region Joints
        /// <summary>
        /// Where a joint belongs on the layer's canvas, in the coordinates its strokes are
        /// saved in. A selection holds the spot; otherwise the controller's pivot, carried
        /// back from the controller's rotate frame into the layer. Null when the layer has
        /// no controller with a pivot, or the frames cannot be inverted.
        /// </summary>
        public Vector2? JointCenterFor(Layer layer, int frame, Box? selection)
        {
            // A selection's center takes priority over the controller's pivot.
            if (selection is { } kept) return new Vector2(kept.CenterX, kept.CenterY);
            var owner = ControllerOf(layer);
            if (owner.IsNone || !HasControllerPivot(owner)
                || !LayerToControllerSpace(layer, owner, frame, out var toSpace)) return null;
            // Goes back from the controller's rotate frame to the layer, which is the inverse of
            // the mapping PlaceJointPivot uses.
            if (!Matrix3x2.Invert(toSpace, out var toLayer)) return null;
            return Vector2.Transform(ControllerPivot(owner), toLayer);
        }

        /// <summary>Draws a joint ring into <paramref name="layer"/>'s cel at <paramref name="frame"/>
        /// and puts the controller's pivot at the joint's center, under one undo step.
        /// Refused on raster or locked layers, layers not in this document, negative frames,
        /// and when the center lies outside the joint's shape.</summary>
        public bool AddJoint(Layer layer, int frame, JointSpec spec, StrokeStyle style,
            uint color, float size)
        {
            if (layer.IsRaster || layer.IsLocked || frame < 0 || !_layers.Contains(layer))
                return false;
            // The joint's center must lie inside its own shape.
            if (!JointBuilder.Contains(spec, spec.X, spec.Y)) return false;
            var joint = JointBuilder.BuildRing(spec, style, color, size);
            // The ring and the pivot move are one undo step.
            using (History.Group())
            {
                layer.Cel(frame).Add(joint);
                PlaceJointPivot(layer, frame, new Vector2(spec.X, spec.Y));
            }
            return true;
        }

        /// <summary>Where a joint's pivot actually sits. <paramref name="center"/> is in the
        /// layer, since that is what the joint was measured in; the pivot lives in the
        /// controller's own rotate frame, so the center is carried into that frame and set
        /// as the controller's pivot. The mapping is only valid at the frame it was
        /// measured on, so it is not remembered anywhere.</summary>
        internal void PlaceJointPivot(Layer layer, int frame, Vector2 center)
        {
            var controller = ControllerOf(layer);
            if (controller.IsNone
                || !LayerToControllerSpace(layer, controller, frame, out var toSpace))
                return;
            SetControllerPivot(controller, Vector2.Transform(center, toSpace));
        }

        /// <summary>How points in <paramref name="layer"/> land in <paramref name="controller"/>'s rotate frame at
        /// <paramref name="frame"/>, where its pivot lives. Its own transform alone would misplace a joint whenever
        /// the controller already turns the chain at that frame.</summary>
        bool LayerToControllerSpace(Layer layer, NodeId controller, int frame, out Matrix3x2 toSpace)
        {
            // Identity is assigned first, so the out value is defined even when the controller
            // matrix cannot be inverted.
            toSpace = Matrix3x2.Identity;
            if (!Matrix3x2.Invert(ControllerMatrixAt(controller, frame), out var overChain))
                return false;
            // Row-vector order, so the layer's own transform is applied first and the controller's
            // inverse second. A layer shifted by (10, 0) under a controller shifted by (4, 0)
            // gives a net shift of (6, 0).
            toSpace = layer.TotalTransformAt(frame) * overChain;
            return true;
        }
        #endregion

        /// <summary>
        /// Layers follow the cables, so a change to the cables is a change to the
        /// stack and the list has to be put back in step. The layer list is refilled
        /// in the order the composite's inputs lead to them, and
        /// <see cref="StructureChanged"/> fires only when that order differs.
        /// </summary>
        internal void SyncLayerOrder()
        {
            if (OrderSyncSuspended) return;
            var cabled = new NodeId[Math.Max(Graph.EdgeCount, 1)];
            int n = Math.Min(Graph.InputsOf(CompositeNode, 0, cabled), cabled.Length);

            var ordered = new List<Layer>(_layers.Count);
            var seen = new HashSet<Layer>();
            for (int i = 0; i < n; i++)
                AddInStackOrder(cabled[i], ordered, seen, depth: 0);
            // Layers the composite does not lead to stay in the list, after the cabled ones.
            foreach (var layer in _layers)
                if (seen.Add(layer)) ordered.Add(layer);

            // When the order is unchanged, the list is left alone and no event fires.
            if (ordered.SequenceEqual(_layers)) return;
            _layers.Clear();
            _layers.AddRange(ordered);
            StructureChanged?.Invoke();
        }

        #region Spatial Structure
        void AddInStackOrder(NodeId cable, List<Layer> ordered, HashSet<Layer> seen, int depth)
        {
            var output = OwnerLayerOf(cable);
            // A node that belongs to a layer adds that layer once and stops the walk there.
            if (output != null) { if (seen.Add(output)) ordered.Add(output); return; }

            if (IsWrapper(cable))
            {
                foreach (var layer in MaskContentInOrder(cable))
                    if (seen.Add(layer)) ordered.Add(layer);
                return;
            }
            // The depth limit stops recursion through nested or looping groups past MaxGroupDepth.
            if (!IsOrchestrator(cable) || depth > MaxGroupDepth) return;
            var groupCabled = new NodeId[Math.Max(Graph.EdgeCount, 1)];
            int n = Math.Min(Graph.InputsOf(cable, 0, groupCabled), groupCabled.Length);
            for (int i = 0; i < n; i++)
                AddInStackOrder(groupCabled[i], ordered, seen, depth + 1);
        }

        /// <summary>Every orchestrator keeps one input per layer entry, so its inputs are
        /// reordered to follow <paramref name="order"/>.</summary>
        void ReorderOrchestrators(Layer[] order)
        {
            var ids = new NodeId[Graph.NodeCount];
            int n = Graph.CopyNodes(ids);
            for (int i = 0; i < n; i++)
            {
                if (!IsOrchestrator(ids[i])) continue;
                var wanted = new List<NodeId>(order.Length);
                foreach (var layer in order)
                {
                    var entry = EntryUnder(layer, ids[i]);
                    if (entry.IsNone) continue;
                    // Remove then Add moves an entry to the place of the topmost layer it brings.
                    // For order [A, B, C] where A and C share entry E and B has entry F, the list
                    // goes [E], then [E, F], then [F, E].
                    wanted.Remove(entry);
                    wanted.Add(entry);
                }
                // A single entry has nothing to reorder.
                if (wanted.Count > 1) Graph.ReorderInputs(ids[i], 0, wanted.ToArray());
            }
        }

        NodeId EntryUnder(Layer layer, NodeId orchestrator)
        {
            var node = CompositeEntryOf(layer);
            // At most MaxGroupDepth + 1 steps up, so a loop of orchestrators still ends with None.
            for (int guard = 0; guard <= MaxGroupDepth && !node.IsNone; guard++)
            {
                var up = NodeId.None;
                foreach (var cable in Graph.Edges)
                {
                    if (cable.From != node || cable.ToPort != 0) continue;
                    if (cable.To == orchestrator) return node;
                    // If several orchestrators take this node on port 0, the last one found is the
                    // one climbed to.
                    if (IsOrchestrator(cable.To)) up = cable.To;
                }
                node = up;
            }
            return NodeId.None;
        }
        #endregion

        /// <summary>
        /// Layer-local clock reading for time sampling, from the engine's time map. The
        /// second value tells whether the layer, or any node on its path to the master,
        /// is under signal control at that time. With no time map the answer is the raw
        /// clock and no control.
        ///
        /// Time here is fractional, and this keeps it fractional. Floor it only where
        /// the result is used as a frame index, which is <see cref="LocalFrameOf"/>.
        /// </summary>
        public (float Time, bool UnderControl) LocalTimeOf(Layer layer, float time)
        {
            SyncTimeMap();
            var map = Engine.TimeMap;
            if (map == null) return (time, false);
            // Splits the clock into a frame and a fraction: 12.75 becomes frame 12 and fraction
            // 0.75.
            int frame = (int)MathF.Floor(time);
            var (_, local, control) = map.Local(layer.Node.Index, frame, time - frame);
            if (control) return (local, true);
            // Any node on the path to the master that is under control counts as well.
            foreach (var node in PathOf(layer).Path)
                if (map.Local(node.Index, frame, time - frame).Item3) return (local, true);
            return (local, false);
        }

        /// <summary>Layer-local integer frame at the same location as <see cref="LocalTimeOf"/>,
        /// floored from its fractional time.</summary>
        public int LocalFrameOf(Layer layer, int frame) => (int)MathF.Floor(LocalTimeOf(layer, frame).Time);

        /// <summary>Composed transform and opacity of the orchestrators between a layer
        /// and the master.</summary>
        public OrchestratorLook OrchestratorLookOf(Layer layer) => PathOf(layer).Look;

        (NodeId[] Path, OrchestratorLook Look) PathOf(Layer layer)
        {
            // The lock keeps the clear-and-refill of the shared path cache from interleaving
            // between callers.
            lock (_pathGate)
            {
                // The cache is dropped whenever the graph version or the orchestrator settings
                // differ from the ones it was built against.
                if (_pathsVersion != Graph.Version || _pathsSettings != _orchestrators)
                {
                    _layerPaths.Clear();
                    (_pathsVersion, _pathsSettings) = (Graph.Version, _orchestrators);
                }
                return _layerPaths.TryGetValue(layer.Node.Index, out var hit) ? hit
                    : _layerPaths[layer.Node.Index] = WalkToMaster(layer.Node);
            }
        }

        (NodeId[] Path, OrchestratorLook Look) WalkToMaster(NodeId start)
        {
            var path = new List<NodeId>();
            var transform = Matrix3x2.Identity;
            float opacity = 1f;
            var node = start;
            // At most 64 steps, so a cable loop that never reaches the master still ends.
            for (int step = 0; step < 64 && !IsMasterOrchestrator(node); step++)
            {
                var next = NodeId.None;
                foreach (var cable in Graph.Edges)
                    if (cable.From == node && cable.FromPort == 0 && cable.ToPort == 0)
                        { next = cable.To; break; }
                if (next.IsNone) break;
                node = next;
                path.Add(node);
                if (IsOrchestrator(node))
                {
                    var settings = OrchestratorOf(node);
                    // Transforms are composed from the layer outward, in the order the
                    // orchestrators are met.
                    if (settings.Moves) transform *= settings.Transform(CanvasCenter);
                    opacity *= settings.Opacity;
                }
            }
            return (path.ToArray(), new OrchestratorLook(transform, opacity));
        }

        #region Masks

        /// <summary>Whether <paramref name="id"/> is a live mask node.</summary>
        public bool IsMask(NodeId id) => Graph.IsAlive(id) && Graph.KindOf(id) == NodeKind.Mask;

        /// <summary>
        /// Every mask in force right now, and what it gates. One entry per mask node that
        /// reaches the display. Cached against the graph version, so callers ask freely
        /// rather than each walking the wires.
        /// </summary>
        public IReadOnlyList<MaskLink> MaskLinks()
        {
            if (_maskLinks != null && _maskLinksVersion == Graph.Version) return _maskLinks;

            var content = new Dictionary<int, List<Layer>>();
            var matte = new Dictionary<int, List<Layer>>();
            foreach (var e in Graph.Edges)
            {
                if (!IsMask(e.To)) continue;
                var layer = LayerOfOutput(e.From);
                if (layer == null) continue;
                // Port 0 carries the content; every other port is counted as matte.
                var side = e.ToPort == 0 ? content : matte;
                if (!side.TryGetValue(e.To.Index, out var list))
                    side[e.To.Index] = list = [];
                list.Add(layer);
            }

            _maskLinks = [];
            foreach (var (index, ordered) in content)
            {
                // The id is rebuilt with the slot's current generation, because the dictionaries
                // are keyed by index alone.
                var mask = new NodeId(index, Graph.GenerationOfSlot(index));
                // A mask that does not reach the display is not in force and gets no entry.
                if (!Graph.Reaches(mask, DisplayNode)) continue;

                var cutters = matte.GetValueOrDefault(index) ?? [];
                // Stacking order on both sides.
                ordered.Sort((a, b) => _layers.IndexOf(a).CompareTo(_layers.IndexOf(b)));
                cutters.Sort((a, b) => _layers.IndexOf(a).CompareTo(_layers.IndexOf(b)));
                // True only when there is at least one matte and every matte is also drawn outside
                // the mask.
                bool between = cutters.Count > 0 && cutters.TrueForAll(DrawnDirectly);
                _maskLinks.Add(new MaskLink(mask, Graph.HasFlag(mask, NodeFlags.Inverted),
                    ordered, cutters, between));
            }
            _maskLinksVersion = Graph.Version;
            return _maskLinks;
        }

        /// <summary>The mask a layer belongs to, or null.</summary>
        public MaskLink? MaskOf(Layer layer)
        {
            foreach (var link in MaskLinks())
                if (link.Content.Contains(layer)) return link;
            return null;
        }

        /// <summary>
        /// Whether a connected layer's output reaches the display other than through a mask.
        /// Cached against the graph version.
        /// </summary>
        public bool IsDrawnDirectly(Layer layer)
        {
            if (_drawnDirectly == null || _drawnDirectlyVersion != Graph.Version)
            {
                _drawnDirectly = [];
                foreach (var other in _layers)
                    if (IsLayerConnected(other) && DrawnDirectly(other)) _drawnDirectly.Add(other);
                _drawnDirectlyVersion = Graph.Version;
            }
            return _drawnDirectly.Contains(layer);
        }

        bool DrawnDirectly(Layer layer)
        {
            var node = OutputNodeOf(layer);
            foreach (var e in Graph.Edges)
                if (e.From == node && !IsWrapper(e.To) && (e.To == DisplayNode || Graph.Reaches(e.To, DisplayNode)))
                    return true;
            return false;
        }

        /// <summary>
        /// A mask's content in the order it appears in the layer list, bottom of the stack first.
        /// </summary>
        List<Layer> MaskContentInOrder(NodeId mask)
        {
            var found = new List<Layer>();
            AddWrappedLayers(mask, found, 0);
            // A layer missing from _layers gets index -1 and sorts first.
            found.Sort((a, b) => _layers.IndexOf(a).CompareTo(_layers.IndexOf(b)));
            return found;
        }

        /// <summary>The layer whose own image comes out of this node, whether it is the layer's
        /// output or its deformer node. Everything else has no single layer behind it.</summary>
        Layer? LayerOfOutput(NodeId node)
        {
            var layer = FindLayer(node);
            // A deformer node with no layer of its own stands for its owner's image.
            if (layer == null && Graph.KindOf(node) == NodeKind.Deformer) layer = OwnerLayerOf(node);
            return layer;
        }

        /// <summary>
        /// Mask <paramref name="content"/> with <paramref name="matte"/> and return the mask.
        /// A layer already in a mask keeps that mask; otherwise it joins the mask just below
        /// it when that one holds the same matte, or gets a new mask of its own.
        /// </summary>
        public NodeId MaskWith(Layer content, Layer matte, string? name = null)
        {
            if (ReferenceEquals(content, matte) || !_layers.Contains(content) || !_layers.Contains(matte))
                return NodeId.None;
            // Refused when content already sits in the matte's own mask, since masking it with
            // that matte would make the two feed each other.
            if (MaskOf(matte) is { } tail && tail.Content.Contains(content)) return NodeId.None;

            using var group = History.Group();
            var mask = MaskOf(content) is { } link
                ? link.Mask
                : JoinBelow(content, matte) ?? NewMask(content, name);

            // Asked again because the join or new mask changed the graph, and the cached links
            // follow its version. The matte is cabled only if the mask does not already hold it.
            if (MaskOf(content) is not { } now || !now.Matte.Contains(matte))
                ConnectNodes(OutputNodeOf(matte), 0, mask, 1);
            return mask;
        }

        /// <summary>Put <paramref name="content"/> on the mask of the layer below it, when that
        /// mask holds <paramref name="matte"/>; otherwise null.</summary>
        NodeId? JoinBelow(Layer content, Layer matte)
        {
            int at = _layers.IndexOf(content);
            // The bottom layer has nothing below it to join.
            if (at <= 0 || MaskOf(_layers[at - 1]) is not { } link || !link.Matte.Contains(matte))
                return null;

            var output = OutputNodeOf(content);
            ConnectNodes(output, 0, link.Mask, 0);
            // Only disconnected when it was cabled into the composite; now it reaches the display
            // through the mask.
            if (CompositePosition(output) >= 0) DisconnectNodes(output, 0, CompositeNode, 0);
            // Restack the composite's inputs to match the layer list.
            Graph.ReorderInputs(CompositeNode, 0, CompositeOrder(_layers.ToArray()));
            return link.Mask;
        }

        /// <summary>A new mask placed one column right of the layer's output, taking the
        /// output's place on the composite.</summary>
        NodeId NewMask(Layer content, string? name)
        {
            var output = OutputNodeOf(content);
            // Read before the mask is cabled in, so the mask takes the output's old place.
            int position = CompositePosition(output);
            var (x, y) = Graph.PositionOf(output);
            var mask = AddNode(NodeKind.Mask, name,
                x + NodeLayout.NodeWidth + NodeLayout.ColumnGap, y);
            ConnectNodes(output, 0, mask, 0);
            ConnectNodes(mask, 0, CompositeNode, 0, position: position);
            // A -1 position means the output was not on the composite, so there is nothing to
            // disconnect.
            if (position >= 0) DisconnectNodes(output, 0, CompositeNode, 0);
            return mask;
        }

        /// <summary>Take the layer's image back out of its mask. A mask whose last image
        /// leaves is dissolved instead.</summary>
        public bool Unmask(Layer content)
        {
            if (MaskOf(content) is not { } link) return false;
            // Snapshot of the stacking before the edit, so the composite can be put back into the
            // same order afterwards.
            var before = _layers.ToArray();

            using var group = History.Group();
            // A mask with only this image left is removed as a whole rather than left empty.
            if (link.Content.Count == 1)
                return DissolveMask(link.Mask);

            var output = OutputNodeOf(content);
            // Back into the composite just above the mask.
            ConnectNodes(output, 0, CompositeNode, 0, position: CompositePosition(link.Mask) + 1);
            DisconnectNodes(output, 0, link.Mask, 0);
            RestoreStacking(before);
            return true;
        }

        /// <summary>
        /// Put a mask's content back where it was stacked and drop the mask, under one
        /// undo step. Each image goes back into the composite at the place the mask held.
        /// Mattes that no longer reach the display are connected back into the composite
        /// at the first content's place.
        /// </summary>
        bool DissolveMask(NodeId mask)
        {
            // The link is looked up before the mask is removed; after removal the mask would no
            // longer appear in MaskLinks.
            var link = MaskLinkOf(mask);
            var before = _layers.ToArray();
            using var group = History.Group();

            // Read before the removal, because afterwards the mask has no place on the composite.
            int gap = CompositePosition(mask);
            Graph.Remove(mask, out var snapshot);
            History.Record(new NodeLifeStep(this, mask, snapshot, added: false));
            foreach (var layer in link?.Content ?? [])
                ConnectNodes(OutputNodeOf(layer), 0, CompositeNode, 0,
                    position: gap >= 0 ? gap++ : -1);
            foreach (var layer in link?.Matte ?? [])
                // A matte drawn only through the mask would otherwise vanish with it.
                if (!DrawnDirectly(layer)) ConnectNodes(OutputNodeOf(layer), 0, CompositeNode, 0,
                    position: Math.Max(CompositePosition(OutputNodeOf(link!.Content[0])), 0));
            RestoreStacking(before);
            return true;
        }

        /// <summary>The mask link of <paramref name="mask"/> while it is in force, or null.</summary>
        MaskLink? MaskLinkOf(NodeId mask)
        {
            foreach (var link in MaskLinks())
                if (link.Mask == mask) return link;
            return null;
        }

        /// <summary>Where <paramref name="node"/> is cabled into the composite, counted among the
        /// composite's inputs from the bottom of the stack; -1 when it is not cabled there.</summary>
        int CompositePosition(NodeId node)
        {
            var cabled = new NodeId[Math.Max(Graph.EdgeCount, 1)];
            int n = Math.Min(Graph.InputsOf(CompositeNode, 0, cabled), cabled.Length);
            return node.IsNone ? -1 : Array.IndexOf(cabled, node, 0, n);
        }

        /// <summary>The composite's inputs in the order <paramref name="order"/> stacks their
        /// layers: each entry at the place of the topmost layer it brings. Inputs that bring no
        /// layer are left out, which puts them after these.</summary>
        NodeId[] CompositeOrder(Layer[] order)
        {
            var wanted = new List<NodeId>(order.Length);
            foreach (var layer in order)
            {
                var entry = EntryUnder(layer, CompositeNode);
                if (entry.IsNone) continue;
                // As in ReorderOrchestrators, an entry ends up at the place of its topmost layer;
                // for example, [A, B, C] with A and C under E and B under F gives [F, E].
                wanted.Remove(entry);
                wanted.Add(entry);
            }
            return wanted.ToArray();
        }

        /// <summary>Reorder the composite's inputs to follow <paramref name="order"/>, recording
        /// the change for undo when anything moved.</summary>
        void RestoreStacking(Layer[] order)
        {
            // Nothing is recorded when no input moved.
            if (!Graph.ReorderInputs(CompositeNode, 0, CompositeOrder(order))) return;
            History.Record(new ReorderStep(this, order, _layers.ToArray()));
        }
        #endregion
    }
}
