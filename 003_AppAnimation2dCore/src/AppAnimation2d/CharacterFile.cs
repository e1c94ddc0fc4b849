using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AppAnimation2d.Core.Nodes;
using AppAnimation2d.Core.Perspective;
using AppAnimation2d.Core.Puppeteer;

namespace AppAnimation2d.Core;

/// <summary>Where an imported subtree lands: at <c>Node</c> coordinates, or ordered above
/// the <c>Above</c> layer.</summary>
public readonly record struct CharacterPlace(
    (float X, float Y)? Node = null, Layer Above = null);

/// <summary>The source file an element came from: its absolute path, byte length and
/// last-write tick.</summary>
public sealed record CharacterOrigin(string Path, long Length, long Ticks)
{
    /// <summary>Stats <paramref name="path"/>: the absolute path, the byte length, and the
    /// last-write tick.</summary>
    public static CharacterOrigin Of(string path)
    {
        FileInfo info = new(path);
        // UTC ticks keep the stamp independent of the local time zone. FileInfo.Length throws when
        // the file does not exist.
        return new(info.FullName, info.Length, info.LastWriteTimeUtc.Ticks);
    }
}

/// <summary>An element, unbound from any graph: its key, node, pad index, palette (null: none)
/// and the prints of its design and motion.</summary>
public sealed record CharacterElement(string Key, NodeId Node, int Pad, Guid? Palette,
    ulong Design, ulong Motion);

/// <summary>A character imported from another project: its group here, its master node, the file it came
/// from, the print of its wiring when imported, and its elements.</summary>
public sealed record CharacterLink(NodeId Group, NodeId Master, CharacterOrigin Origin, ulong Wiring,
    CharacterElement[] Elements);

/// <summary>What updating a linked character changed: elements updated, added and removed, the local
/// edits kept, whether the local wiring was kept, and the rig keys dropped.</summary>
public sealed record CharacterUpdate(int Updated, int Added, int Removed, List<string> Kept, bool WiringKept,
    int RigKeysDropped)
{
    /// <summary>How many elements the update touched.</summary>
    public int Touched => Updated + Added + Removed;
}

/// <summary>A saved subtree brought back as live nodes, bound to the process.</summary>
/// <param name="Group">The subtree's root node.</param>
/// <param name="Orchestrator">Its Orchestrator input.</param>
public sealed record CharacterImport(NodeId Group, NodeId Orchestrator, string Name,
    CharacterWarnings Warnings);

internal static class CharacterElements
{
    public const string MasterKey = "~master";

    private const NodeFlags DesignFlags = NodeFlags.Patch | NodeFlags.Inverted;

    /// <summary>Keys every node of the project's graph but Display and layer nodes by
    /// (Kind, Path, Name); the composite node gets the Master key.</summary>
    public static Dictionary<NodeId, string> Keys(AnimationProject project)
    {
        NodeGraph graph = project.Graph;
        NodeId[] ids = new NodeId[graph.NodeCount];
        // The array is sized by NodeCount; only the first n entries are filled and read.
        int n = graph.CopyNodes(ids);
        var keys = new Dictionary<NodeId, string>(n);
        var seen = new Dictionary<string, int>();
        for (int i = 0; i < n; i++)
        {
            NodeId node = ids[i];
            // The composite is checked before the kind filter, so it always gets the master key.
            if (node == project.CompositeNode) { keys[node] = MasterKey; continue; }
            if (graph.KindOf(node) is NodeKind.Display or NodeKind.SavedGraph or NodeKind.Raster) continue;
            // Path ends in '/', so a Hand peg inside Body gives "Peg:Body/Hand", and one at the
            // top gives "Peg:Hand".
            keys[node] = Numbered(seen, Kind(project, node) + ":" + Path(graph, node) + graph.NameOf(node));
        }
        return keys;
    }

    /// <summary>Keys every pose pad of the project by its kind and name.</summary>
    public static Dictionary<PosePad, string> PadKeys(AnimationProject project)
    {
        var seen = new Dictionary<string, int>();
        var keys = new Dictionary<PosePad, string>();
        foreach (PosePad pad in project.Pads)
            keys[pad] = Numbered(seen, $"Pad:{pad.Kind}:{pad.Name}");
        return keys;
    }

    public static string PaletteKey(Guid id) => "Palette:" + id.ToString();

    public static ulong PalettePrint(Palette palette)
        => ProjectFile.JsonPrint(palette.Capture().Swatches);

    /// <summary>The design and motion prints of a node: a layer's own prints, else its kind's
    /// settings and keys next to its routing flags.</summary>
    public static (ulong, ulong) Print(AnimationProject project, NodeId id)
    {
        Layer layer = project.FindLayer(id);
        if (layer != null)
            return (ProjectFile.LayerDesignPrint(layer), ProjectFile.LayerMotionPrint(layer));

        NodeGraph graph = project.Graph;
        // Only the two bits in 0x60 enter the print, so changes to any other flag bits leave the
        // design print unchanged.
        byte flags = (byte)((byte)graph.FlagsOf(id) & 0x60);
        switch (graph.KindOf(id))
        {
            case NodeKind.Peg:
                // Pivot is null when the controller has none, so "no pivot" and a pivot at the
                // origin print differently.
                return (ProjectFile.JsonPrint(new
                    {
                        Flags = flags,
                        Pivot = project.HasControllerPivot(id)
                            ? new[] { project.ControllerPivot(id).X, project.ControllerPivot(id).Y }
                            : null,
                    }),
                    ProjectFile.JsonPrint(ProjectGraphFile.KeyFiles(project.ControllerMotion(id).Keys)));
            case NodeKind.Effect:
                return (ProjectFile.JsonPrint(new { Flags = flags, Settings = project.EffectOf(id) }),
                    ProjectFile.JsonPrint(project.EffectKeys(id)
                        .Select(k => new { k.Frame, k.Settings, Curve = k.Curve?.ToCode() })));
            // A Guide node with no guide entry falls through to the default case and prints its
            // flags only.
            case NodeKind.Guide when project.Guides.Of(id) is { } guide:
                // Kinds without keyed motion return 0 as their motion print.
                return (ProjectFile.JsonPrint(PerspectiveFile.From(guide.Guide, guide.Look)), 0ul);
            case NodeKind.Attach:
                return (ProjectFile.JsonPrint(project.AttachOf(id)), 0ul);
            case NodeKind.Composite:
                return (ProjectFile.JsonPrint(new { Flags = flags, Settings = project.OrchestratorOf(id) }), 0ul);
            default:
                return (ProjectFile.JsonPrint(flags), 0ul);
        }
    }

    /// <summary>The design and motion prints of a pose pad.</summary>
    public static (ulong, ulong) Print(PosePad pad)
    {
        PadState state = pad.Capture();
        // Only these four target fields enter the design print; other target data does not change
        // it.
        var targets = state.Targets.Select(t => new { t.Kind, t.RigSize, t.Strokes, t.TemplateDrawing });
        return (ProjectFile.JsonPrint(new
            {
                state.Interpolation,
                state.Columns,
                state.Rows,
                Targets = targets,
                state.Values,
                state.Posed,
                state.DrawingThreshold,
                state.TurnAxis,
            }),
            ProjectFile.JsonPrint(ProjectGraphFile.KeyFiles(state.Keys)));
    }

    /// <summary>The print of the graph's wiring between keyed nodes: every edge as
    /// "to:port&lt;from:port", ordered by its target, and every keyed node's parent.</summary>
    public static ulong Wiring(AnimationProject project, IReadOnlyDictionary<NodeId, string> keys, NodeId root)
    {
        PinScope scope;
        scope.keys = keys;
        scope.project = project;

        var edges = new List<string>();
        ReadOnlySpan<Edge> all = scope.project.Graph.Edges;
        foreach (Edge edge in all)
        {
            string from = Pin(edge.From, ref scope);
            // Edges with an end that has no key are left out of the print, for example edges
            // touching Display, SavedGraph or Raster nodes.
            if (from == null) continue;
            string to = Pin(edge.To, ref scope);
            if (to == null) continue;
            edges.Add($"{to}:{edge.ToPort}<{from}:{edge.FromPort}");
        }

        var parents = new List<string>();
        foreach (var (node, key) in scope.keys)
        {
            // The key map can hold nodes no longer in the graph; those are skipped, as is the
            // master.
            if (key == MasterKey || !scope.project.Graph.IsAlive(node)) continue;
            NodeId parent = scope.project.Graph.ParentOf(node);
            // A parent that is the root or none prints as an empty string. So does a parent with
            // no key, because Pin returns null and concatenating null yields "". Both cases give
            // "key^".
            parents.Add(key + "^" + (parent == root || parent.IsNone ? "" : Pin(parent, ref scope)));
        }

        IEnumerable<string> ordered = edges
            .Select((edge, index) => (edge, index))
            .OrderBy(x => x.edge.Substring(0, x.edge.IndexOf('<')), StringComparer.Ordinal)
            .ThenBy(x => x.index)
            .Select(x => x.edge);
        parents.Sort(StringComparer.Ordinal);
        return ProjectFile.JsonPrint(new { Edges = ordered.ToArray(), Parents = parents });
    }

    /// <summary>Numbered suffix: first occurrence of a (Kind, Path, Name) path is unmarked, each
    /// repeat takes its 1-based index ("#2", "#3").</summary>
    private static string Numbered(Dictionary<string, int> seen, string key)
    {
        // For example, three nodes with the key "Peg:Body/Hand" become "Peg:Body/Hand",
        // "Peg:Body/Hand#2" and "Peg:Body/Hand#3". The numbering follows the order CopyNodes
        // returns.
        int previous = seen.GetValueOrDefault(key);
        seen[key] = previous + 1;
        return previous == 0 ? key : $"{key}#{previous + 1}";
    }

    private static string Kind(AnimationProject project, NodeId id)
    {
        Layer layer = project.FindLayer(id);
        // A raster layer is keyed as "Bitmap" instead of by its node kind.
        return layer is { IsRaster: true } ? "Bitmap" : project.Graph.KindOf(id).ToString();
    }

    /// <summary>The "/"-joined names of the Groups above; "" at the composite's level.</summary>
    private static string Path(NodeGraph graph, NodeId id)
    {
        string path = "";
        foreach (NodeId folder in TimelineFolders.GroupsAbove(graph, id))
            path += graph.NameOf(folder) + '/';
        return path;
    }

    /// <summary>A graph object's key: its own key when it has one, else the key of the layer
    /// owning the deformer it is. <c>null</c> when it has neither.</summary>
    private static string Pin(NodeId id, ref PinScope scope)
    {
        if (scope.keys.TryGetValue(id, out string key)) return key;
        // A deformer takes "def:" plus its owning layer's key. Every deformer of the same layer
        // therefore shares one key in the print.
        if (scope.project.Graph.IsAlive(id) && scope.project.Graph.KindOf(id) == NodeKind.Deformer
            && scope.project.OwnerLayerOf(id) is { } variant && scope.keys.TryGetValue(variant.Node, out string layerKey))
            return "def:" + layerKey;
        return null;
    }

    private struct PinScope
    {
        public IReadOnlyDictionary<NodeId, string> keys;
        public AnimationProject project;
    }
}
