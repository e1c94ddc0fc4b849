using System;
using System.Collections.Generic;
using System.Linq;
using AppAnimation2d.Core.Deform;
using AppAnimation2d.Core.Nodes;
using AppAnimation2d.Core.Puppeteer;

namespace AppAnimation2d.Core;

// Re-creating a connected character in place: the half of character handling
// that reaches INTO the scene — the pads it watches, the layers they drive,
// and the wiring between the palette, the master layer and the group.
public sealed partial class AnimationProject
{
	private sealed partial class CharacterUpdateRun
	{
		private void ApplyNode(NodeId id, NodeId here, bool design, bool motion)
		{
			if (_source.FindLayer(id) is { } from && _scene.FindLayer(here) is { } layer)
			{
				ApplyLayer(from, layer, design, motion);
				return;
			}

			if (design)
			{
				// Flags are part of the design, so they are copied only when the design is
				// applied.
				foreach (var flag in new[] { NodeFlags.Patch, NodeFlags.Inverted })
					_scene.SetNodeFlag(here, flag, _source.Graph.HasFlag(id, flag));
			}

			switch (_source.Graph.KindOf(id))
			{
				case NodeKind.Peg:
					var track = _source.ControllerMotion(id);
					_scene.MutateController(here, t =>
					{
						if (motion) t.Restore(track.Snapshot());
						if (design) t.Pivot = track.Pivot;
					});
					break;
				case NodeKind.Effect:
					// An effect with no entry yet gets one built from its settings, with no keys.
					var entry = _source.Effects.EntryOf(id) ?? new EffectEntry(id, _source.EffectOf(id), null);
					var current = _scene.EntryFor(here);
					// Settings follow the design copy and keys follow the motion copy; whichever
					// is not applied stays as the scene has it.
					_scene.WriteEntry(new EffectEntry(here, design ? entry.Settings : current.Settings, motion ? entry.Keys : current.Keys), null);
					break;
				case NodeKind.Guide:
					if (design && _source.Guides.Of(id) is { } guide)
						_scene.WriteGuides(_scene.Guides.With(guide with { Node = here }), null);
					break;
				case NodeKind.Attach:
					if (design) _scene.SetAttach(here, _source.AttachOf(id), null);
					break;
				case NodeKind.Composite:
					if (design) _scene.SetOrchestrator(here, _source.OrchestratorOf(id), null);
					break;
			}
		}

		private void ApplyLayer(Layer from, Layer layer, bool design, bool motion)
		{
			if (design)
			{
				layer.ReplaceDesignFrom(from);
				// The palette id is remapped through _moved, which UpdatePalettes fills; an id
				// that was not moved is kept.
				layer.LinkPalette(from.PaletteId is { } palette ? _moved.GetValueOrDefault(palette, palette) : (Guid?)null);
			}
			if (motion) layer.CopyMotionFrom(from);

			// The rig's shape comes from whichever copy gives the design, its keys from whichever
			// gives the motion — keys only carry over onto a rig of the same pose size.
			var shape = design ? from.Rig : layer.Rig;
			var timing = motion ? from.Rig : layer.Rig;
			if (shape is null)
			{
				if (layer.Rig is not null) layer.SetRig(null);
				return;
			}
			var sameSize = timing is not null && timing.PoseSize == shape.PoseSize;
			// Keys are counted as dropped only when the motion copy had some and its pose size
			// differs from the design copy's.
			if (!sameSize && timing is not null && timing.Keys.Length > 0) _rigKeysDropped++;
			layer.SetRig(sameSize ? shape.WithKeysOf(timing!) : shape.WithoutKeys());
		}

		private void UpdatePalettes()
		{
			foreach (var palette in _source.Palettes.Palettes)
			{
				var old = _old.GetValueOrDefault(CharacterElements.PaletteKey(palette.Id));
				if (old is null) continue;
				var target = _scene.Palettes.Find(old.Palette ?? palette.Id);
				// Swatches are replaced only while the scene palette still prints as recorded, so
				// a palette the user edited keeps its colours.
				if (target is not null && CharacterElements.PalettePrint(target) == old.Design)
					_scene.Palettes.ReplaceSwatches(target, palette.Capture().Swatches);
			}
			var (library, moved) = CharacterPalettes.Plan(_scene.Palettes, _source.Palettes, _scene.Graph.NameOf(_link.Group));
			_moved = moved;
			_scene.Palettes.AddMissing(library);
			foreach (var palette in _source.Palettes.Palettes)
				_next.Add(new CharacterElement(CharacterElements.PaletteKey(palette.Id), NodeId.None, 0,
					moved.GetValueOrDefault(palette.Id, palette.Id), CharacterElements.PalettePrint(palette), 0));
		}

		private void UpdatePads()
		{
			var padKeys = CharacterElements.PadKeys(_source);
			foreach (var pad in _source.Pads)
			{
				var key = padKeys[pad];
				var (design, motion) = CharacterElements.Print(pad);
				var here = _old.TryGetValue(key, out var old) ? _scene.FindPad(old.Pad) : null;
				// Keeping the old element with fresh prints means the pad is not created again on
				// the next run.
				if (old is not null && here is null)
				{
					// The pad is gone from the scene — keep its element rather than losing it.
					_next.Add(old with { Design = design, Motion = motion });
					continue;
				}

				if (old is null)
				{
					// A pad of its own, made since the character was made — carry it over as a new one.
					here = _scene.RestorePad(0, pad.Kind, MapTargets(pad.Capture()));
					// The step is recorded at the list's last index, right after the pad is
					// restored.
					_scene.History.Record(new PadListStep(_scene, here, _scene._pads.Count - 1, true));
					_scene.AfterPadChange(here);
					_added++;
				}
				else
				{
					// Tell which copy actually changed, and only then apply.
					var (shape, timing) = Decide(old, CharacterElements.Print(here!), (design, motion), here!.Name);
					if (shape || timing) ApplyPad(pad, here, shape, timing);
				}
				_next.Add(new CharacterElement(key, NodeId.None, here!.Id, null, design, motion));
				// Runs after mapping and applying, since a target can map to no node or to a rig
				// of another pose size.
				DropBrokenTargets(here);
			}
		}

		private void ApplyPad(PosePad pad, PosePad here, bool design, bool motion)
		{
			var current = here.Capture();
			var incoming = MapTargets(pad.Capture());
			var state = design
				? incoming with { Name = current.Name, Keys = motion ? incoming.Keys : current.Keys }
				: current with { Keys = incoming.Keys };
			_scene.MutatePad(here, p => p.Restore(state));
		}

		// Targets point into the source; each one is moved onto the scene node it maps to,
		// or onto no node at all when nothing in the scene matches it.
		private PadState MapTargets(PadState state) => state with
		{
			Targets = state.Targets.Select(t => t with { Node = _map.GetValueOrDefault(t.Node, NodeId.None) }).ToArray(),
		};

		/// <summary>Drops any target that no longer reaches anything it can drive.</summary>
		private void DropBrokenTargets(PosePad pad)
		{
			// Walks backwards so removing a target does not shift the ones still to be checked;
			// the index is copied because the lambda would otherwise capture the shared loop
			// variable.
			for (var t = pad.Targets.Count - 1; t >= 0; t--)
			{
				var target = pad.Targets[t];
				var layer = _scene.FindLayer(target.Node);
				var broken = !_scene.Graph.IsAlive(target.Node)
					|| (target.Kind == PadTargetKind.LayerRig && layer?.Rig?.PoseSize != target.RigSize);
				if (!broken) continue;
				var index = t;
				_scene.MutatePad(pad, p => p.RemoveTarget(index));
				_rigKeysDropped++;
			}
		}

		private void RemoveGone()
		{
			var kept = _next.Select(e => e.Key).ToHashSet();
			foreach (var element in _link.Elements)
			{
				if (kept.Contains(element.Key)) continue;
				if (!RemoveIfUntouched(element)) _next.Add(element);
			}
		}

		private bool RemoveIfUntouched(CharacterElement old)
		{
			// Palette elements are dropped from the list without touching the scene palette.
			if (old.Palette is not null) return true;
			if (old.Pad != 0)
			{
				if (_scene.FindPad(old.Pad) is not { } here) return true;
				var (design, motion) = CharacterElements.Print(here);
				// A pad edited since it was placed is kept and its name reported rather than
				// removed.
				if (design != old.Design || motion != old.Motion) { _kept.Add(here.Name); return false; }
				_scene.RemovePad(old.Pad);
				_removed++;
				return true;
			}
			if (!_scene.Graph.IsAlive(old.Node)) return true;
			var (design2, motion2) = CharacterElements.Print(_scene, old.Node);
			if (design2 != old.Design || motion2 != old.Motion)
			{
				_kept.Add(_scene.Graph.NameOf(old.Node));
				return false;
			}
			_scene.RemoveNode(old.Node);
			_removed++;
			return true;
		}

		private ulong UpdateWiring(Dictionary<NodeId, string> keys)
		{
			var fresh = CharacterElements.Wiring(_source, keys, NodeId.None);
			var hereKeys = new Dictionary<NodeId, string> { [_link.Master] = "~master" };
			foreach (var element in _link.Elements)
			{
				if (element.Pad == 0 && element.Palette is null && _scene.Graph.IsAlive(element.Node))
					hereKeys[element.Node] = element.Key;
			}
			// The master is keyed as "~master" so the scene's wiring can be compared with the
			// recorded one.
			var untouched = CharacterElements.Wiring(_scene, hereKeys, _link.Group) == _link.Wiring;

			// New wiring is only adopted when the scene's wiring is still as it was placed; a
			// user's rewiring is kept and reported instead.
			var partsOffered = fresh != _link.Wiring;
			// Once set for this run, the kept-wiring flag stays set.
			_wiringKept = _wiringKept || (partsOffered && !untouched);
			var rewire = partsOffered && untouched;
			// Nothing needs connecting when there is no rewire and no layer was created.
			if (!rewire && _created.Count == 0) return fresh;

			// The finally block restores order syncing even if a connection step throws.
			_scene.OrderSyncSuspended = true;
			try
			{
				FreeNewLayers();
				if (rewire) DisconnectInside();
				Connect(rewire);
				ApplyParents(rewire);
			}
			finally { _scene.OrderSyncSuspended = false; }

			// One pass at the end rather than one per connection.
			_scene.SyncLayerOrder();
			return fresh;
		}

		private void FreeNewLayers()
		{
			foreach (var id in _created)
				if (_scene.FindLayer(id) is { } layer)
					_scene.DisconnectNodes(_scene.OutputNodeOf(layer), 0, _scene.CompositeNode, 0);
		}

		// Removes the connections BETWEEN two nodes that both belong to the part being
		// replaced, so the rebuild does not end up with a doubled or crossed wire.
		private void DisconnectInside()
		{
			var inside = _map.Values.ToHashSet();
			foreach (var edge in _scene.Graph.Edges.ToArray())
			{
				if (!Inside(edge.From, inside) || !Inside(edge.To, inside)) continue;

				// A layer's own link to its OWN deformer must stay.
				if (IsLayerToItsDeformer(_scene, edge)) continue;

				_scene.DisconnectNodes(edge.From, edge.FromPort, edge.To, edge.ToPort);
			}
		}

		// A node is inside the part when it is one of the mapped nodes, or the deformer of a
		// mapped layer.
		private bool Inside(NodeId id, HashSet<NodeId> inside)
			=> inside.Contains(id) || (_scene.Graph.IsAlive(id)
				&& _scene.Graph.KindOf(id) == NodeKind.Deformer
				&& _scene.OwnerLayerOf(id) is { } owner && inside.Contains(owner.Node));

		private static bool IsLayerToItsDeformer(AnimationProject project, Edge edge)
			=> project.FindLayer(edge.From) is { } layer && layer.DeformerNode == edge.To;

		private void Connect(bool all)
		{
			foreach (var edge in _source.Graph.Edges)
			{
				// A layer's link to its own deformer already exists in the scene and is never
				// disconnected, so it is not made again.
				if (IsLayerToItsDeformer(_source, edge)) continue;

				var from = MapEnd(edge.From);
				var to = MapEnd(edge.To);
				if (from.IsNone || to.IsNone) continue;

				// Only a wire that involves something built just now, unless everything is rewired.
				var needed = _created.Contains(from) || _created.Contains(to) || IsNewOutput(edge.From);
				if (!all && !needed) continue;

				_scene.ConnectNodes(from, edge.FromPort, to, edge.ToPort);
			}
		}

		private bool IsNewOutput(NodeId id) => _source.OwnerLayerOf(id) is { } layer && _map.TryGetValue(layer.Node, out var made) && _created.Contains(made);

		// What a connection end points at in the scene — the node it maps to, or the output of
		// the layer whose deformer it is. An end that maps to nothing is left out of the wiring.
		private NodeId MapEnd(NodeId id)
		{
			if (_map.TryGetValue(id, out var direct)) return direct;
			if (_source.Graph.KindOf(id) == NodeKind.Deformer
				&& _source.OwnerLayerOf(id) is { } owner
				&& _map.TryGetValue(owner.Node, out var made)
				&& _scene.FindLayer(made) is { } layer)
				return _scene.OutputNodeOf(layer);
			return NodeId.None;
		}

		private void ApplyParents(bool all)
		{
			foreach (var (from, to) in _map)
			{
				if (to == _link.Master) continue; // the group slot is the group
				if (!all && !_created.Contains(to)) continue;
				var targetParent = _source.Graph.ParentOf(from);
				// A node with no parent, or with a parent outside the map, goes under the group.
				var parent = targetParent.IsNone ? _link.Group : _map.GetValueOrDefault(targetParent, _link.Group);
				if (_scene.Graph.ParentOf(to) != parent) _scene.SetParentRecorded(to, parent);

				// The layer's deformer goes under the same parent as the layer.
				var built = _scene.FindLayer(to);
				// Deformers are moved only when they exist and sit under a different parent.
				if (built?.DeformerNode is { } deformer && !deformer.IsNone && _scene.Graph.ParentOf(deformer) != parent)
					_scene.SetParentRecorded(deformer, parent);
			}
		}
	}
}
