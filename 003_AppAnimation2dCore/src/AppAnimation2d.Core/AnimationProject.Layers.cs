using AppAnimation2d.Core.Audio;
using AppAnimation2d.Core.Camera;
using AppAnimation2d.Core.Deform;
using AppAnimation2d.Core.Nodes;
using AppAnimation2d.Core.Story;
using AppAnimation2d.Core.Perspective;
using AppAnimation2d.Core.Puppeteer;
using System.Collections.Concurrent;
using System.Numerics;

namespace AppAnimation2d.Core;

/// <summary>
/// An animation project: its layers on one timeline, the canvas, palettes, storyboard,
/// node graph and undo history.
/// </summary>
public sealed partial class AnimationProject
{
    private const int StepOverhead = 48;
    /// <summary>
    /// Largest turn for the non-flat shapes. ApplyBackgroundTurn caps the Flat shape at 75 degrees.
    /// </summary>
    private const float CylinderMaxAngle = 180f;
    /// <summary>
    /// Wrap period for guide yaw in GuideShownAt.
    /// </summary>
    private const float GuideQuarter = 90f;
    private const int EdgeSamplesPerSpan = 4;
    public const int MaxFrames = 100000;
    private const int NodeStepBytes = 96;
    private const float PushGap = 16f;
    private const int LayerGuidePort = 1;
    public const float DefaultJointRadius = 14f;
    private const int MaxPathSteps = 64;
    private const float SortPerUnit = 100f;
    private const float CardBehind = -1e7f;
    public const int MaxShapePoints = 1024;
    private const float HiddenOpacity = 0.01f;
    public const float DefaultTurnSeconds = 2f;
    private const int JointGrid = 48;
    private const int CurveSteps = 6;
    private const float Reached = 0.25f;
    private const int MaxWrapperDepth = 16;

    public string Name { get; init; } = "Nuevo proyecto";
    public int FrameCount { get; private set; } = 24;

    // Authoring and output rates. They stay separate: a 24 fps original can be
    // delivered at 12, drawn at 12 and delivered at 24, or any combination.
    private int _authorFps = 12;

    public int AuthorFps
    {
        get => _authorFps;
        set => _authorFps = ProjectTime.ClampFps(value);
    }

    private int _outputFps = 12;

    public int OutputFps
    {
        get => _outputFps;
        set => _outputFps = ProjectTime.ClampFps(value);
    }

    private bool _interpolateDrawings;

    /// <summary>
    /// Whether an output frame that falls between two authored frames is blended
    /// between the nearest distinct drawings instead of repeating the earlier one.
    /// </summary>
    public bool InterpolateDrawings
    {
        get => _interpolateDrawings;
        set
        {
            // Setting the same value does not dirty the render cache or raise Changed.
            if (_interpolateDrawings == value)
            {
                return;
            }
            _interpolateDrawings = value;
            // Cached renders were made with the other policy.
            Engine.MarkAllDirty();
            Changed?.Invoke();
        }
    }

    /// <summary>Frames emitted at <see cref="OutputFps"/>.</summary>
    public int OutputFrameCount => ProjectTime.OutputFrames(FrameCount, _authorFps, _outputFps);

    /// <summary>Length in seconds, from <see cref="FrameCount"/> and <see cref="AuthorFps"/>.</summary>
    public double DurationSeconds => FrameCount / (double)_authorFps;

    public CanvasSettings Canvas { get; } = new();
    public PaletteLibrary Palettes { get; } = new();
    public Storyboard Storyboard { get; } = new();
    public History History { get; } = new();

    public PerformanceProfile PerformanceProfile { get; set; }

    public IReadOnlyList<Layer> Layers => _layers;
    private readonly List<Layer> _layers = new();

    public NodeGraph Graph { get; } = new();

    public PatchCache PatchCache { get; } = new();

    private HashSet<Layer> _connected;
    private int _connectedVersion = -1;

    public NodeId CompositeNode { get; private set; } = NodeId.None;

    /// <summary>The node currently displayed; NodeId.None when the final output is shown.</summary>
    public NodeId DisplayNode { get; private set; } = NodeId.None;

    private GraphNotes _notes = GraphNotes.Empty;

    private Dictionary<NodeId, AttachSettings> _attaches = new();

    /// <summary>The attach sidecars as the save codec needs them; attaches are graph nodes.</summary>
    internal IReadOnlyDictionary<NodeId, AttachSettings> Attaches => _attaches;

    /// <summary>Hands the optional sidecars from a load to the project in one move.</summary>
    internal void AdoptAttaches(Dictionary<NodeId, AttachSettings> attaches) => _attaches = attaches;

    /// <summary>Whether <paramref name="id"/> is a live attach node.</summary>
    public bool IsAttach(NodeId id) => Graph.IsAlive(id) && Graph.KindOf(id) == NodeKind.Attach;

    /// <summary>The placement of an attach node; defaults when it has no sidecar.</summary>
    public AttachSettings AttachOf(NodeId id) =>
        _attaches.TryGetValue(id, out var settings) ? settings : new AttachSettings(0f, 0f, -1, 1f, 0f, false);

    private readonly Dictionary<int, Layer> _layersByNode = new();

    private CameraBank _bank = CameraBank.Empty;
    private NodeId _editingCamera = NodeId.None;

    private readonly Dictionary<NodeId, MotionTrack> _controllerTracks = new();
    private List<CharacterLink> _characterLinks = new();
    private readonly Dictionary<int, Layer> _deformerOwners = new();

    private EffectBank _effects = EffectBank.Empty;

    private Dictionary<NodeId, GroupPush[]> _pushes = new();

    private GuideBank _guides = GuideBank.Empty;

    private AudioTimeline _audio;
    private bool _depthEvaluated;

    private readonly object _pathGate = new();
    private readonly Dictionary<int, (NodeId[], OrchestratorLook)> _layerPaths = new();
    private object _pathsSettings;
    private int _pathsVersion = -1;
    private List<MaskLink> _maskLinks;
    private int _maskLinksVersion = -1;
    private HashSet<Layer> _drawnDirectly;
    private int _drawnDirectlyVersion = -1;

    // Cached geometry; any change makes it stale.
    private readonly ConcurrentDictionary<int, Vector2> _orbitAnchors = new();
    private readonly ConcurrentDictionary<int, Box?> _floorBoxes = new();

    private Dictionary<NodeId, OrchestratorSettings> _orchestrators = new();

    private Func<float, float> _yawTurns;

    /// <summary>
    /// One flag per thread, so a measurement on one thread never sees another thread's state.
    /// </summary>
    [ThreadStatic]
    private static bool t_measuringFeet;

    private Dictionary<NodeId, PadLink[]> _padIndex;
    private bool _anyPadDepth;
    private (PosePad pad, int cell)? _posing;
    private Dictionary<NodeId, float> _poseTest;
    private (Layer, int, Stroke[], Stroke[])? _lastHeldRetouch;

    private readonly object _timeGate = new();
    private object _timeSettings;
    private int _timeGraphVersion = -1;
    private HashSet<int> _timeShared = new();
    private int _timeLayerEdits = -1;
    private int _layerEdits;
    private bool _usesLeftToRight;

    private Dictionary<Layer, NodeId[]> _wrapperChains;
    private int _wrapperChainsVersion = -1;

    /// <summary>
    /// The guide as shown at a time: a box that follows the camera turns with the
    /// camera's orbit. Other guides come back unchanged.
    /// </summary>
    public PerspectiveGuide GuideShownAt(PerspectiveGuide guide, float time)
    {
        var box = guide.Box;
        // The guide comes back unchanged without a box, when the box does not follow the camera,
        // when there is no depth at this time, or when the depth has no orbit.
        if (box is null || !box.FollowsCamera || !TryDepthAt(time, out var depth) || !depth.HasOrbit)
        {
            return guide;
        }
        float yaw = box.Yaw + depth.Yaw;
        // The cone grid's fourfold symmetry lets the yaw wrap by a quarter.
        yaw -= GuideQuarter * MathF.Round(yaw / GuideQuarter);
        // Camera yaw adds to the box yaw, while camera pitch is subtracted.
        return (box with { Yaw = yaw, Pitch = box.Pitch - depth.Pitch }).Normalized().ToGuide();
    }

    public const int MaxGroupDepth = 10;
    private const int MaxDepthChain = 64;
    private const float MaxDepth = 1000f;

    private System.Func<NodeId, float, Matrix3x2?> _sourceTransformAt;

    public event Action Changed;
    public event Action StructureChanged;

    private readonly Func<int, string> _layerNamer;
    private readonly List<PosePad> _pads = new();

    private readonly Dictionary<Layer, DrawingDocument[]> _alternateCels = new();

    private readonly object _alternatesLock = new();
    private int _nextPadId = 1;


    public AnimationProject(Func<int, string> layerNamer = null)
    {
        // The namer gets a one-based number, so the default names are "Layer 1", "Layer 2", and so
        // on.
        _layerNamer = layerNamer ?? (n => $"Layer {n}");
        Canvas.AttachHistory(History);
        Canvas.Changed += () => Changed?.Invoke();
        // Cached geometry goes stale on any change.
        Changed += _orbitAnchors.Clear;
        Changed += _floorBoxes.Clear;
        Changed += ForgetAlternateCels;
        Storyboard.AttachHistory(History);
        Storyboard.AttachSheet(Canvas, Palettes);
        Storyboard.Changed += () => Changed?.Invoke();
        Palettes.AttachHistory(History);
        Palettes.Changed += () =>
        {
            // A palette edit can change the colour of any layer, so every cached render is marked
            // dirty.
            Engine.MarkAllDirty();
            Changed?.Invoke();
        };
        // The graph must exist before AddLayer, because NewLayer attaches a node to it.
        InitGraph();
        AddLayer();
        // The starting layer is not something to undo.
        History.Clear();
    }

    /// <summary>
    /// Builds a fresh layer wired to the project's events, history, canvas and palettes.
    /// </summary>
    private Layer NewLayer(string name)
    {
        // The number comes from the current count, so names can repeat. With three layers,
        // removing one and then adding one produces "Layer 3" again.
        var layer = new Layer(name ?? _layerNamer(_layers.Count + 1));
        layer.Changed += () => Changed?.Invoke();
        layer.AttachHistory(History);
        layer.Canvas = Canvas;
        layer.Library = Palettes;
        AttachNewNode(layer);
        return layer;
    }

    public Layer AddLayer(string name = null)
    {
        var layer = NewLayer(name);
        InsertLayer(_layers.Count, layer);
        return layer;
    }

    /// <summary>
    /// Adds a layer at an index, connects its node and records the step.
    /// </summary>
    private void InsertLayer(int index, Layer layer)
    {
        // The layer goes into the list before its node is connected at the same index. The step is
        // recorded before listeners hear of the change.
        _layers.Insert(index, layer);
        ConnectLayerNode(layer, index);
        History.Record(new LayerStep(this, layer, index, added: true, snapshot: null));
        StructureChanged?.Invoke();
    }

    /// <summary>
    /// Adds a raster layer as one undo unit.
    /// </summary>
    public Layer AddRasterLayer(string name)
    {
        using var unit = History.Group();
        var layer = NewLayer(name);
        layer.MakeRaster();
        InsertLayer(_layers.Count, layer);
        return layer;
    }

    /// <summary>
    /// Adds a card of one opaque colour as the base layer, behind everything.
    /// </summary>
    public Layer AddColorCard(string name, uint argb)
    {
        using var unit = History.Group();
        var layer = NewLayer(name);
        // OR-ing in the alpha byte forces the card to be opaque: 0x00336699 becomes 0xFF336699.
        layer.RestoreLook(new LayerLook(
            1f,
            null,
            false,
            argb | 0xFF000000,
            false,
            0f,
            true,
            false,
            true,
            DepthPlane.None));
        // Index 0 is the bottom of the stack.
        InsertLayer(0, layer);
        return layer;
    }

    /// <summary>
    /// Adds a locked layer holding a reference image, behind the existing layers.
    /// </summary>
    public Layer AddImageLayer(string name, ReferenceImage image, float opacity = 0.5f, bool export = false)
    {
        using var unit = History.Group();
        var layer = NewLayer(name);
        layer.RestoreLook(new LayerLook(
            opacity,
            image,
            export,
            0u,
            false,
            0f,
            true,
            false,
            true,
            DepthPlane.None));
        // Restored after the look, inside the same undo unit.
        layer.RestoreLocked(true);
        InsertLayer(0, layer);
        return layer;
    }

    /// <summary>
    /// Points each layer linked to a palette of the variant's family at the variant;
    /// an undo unit, swapping a whole background combination in one step.
    /// </summary>
    public void ApplyVariant(Palette variant)
    {
        using var unit = History.Group();
        foreach (var layer in _layers)
        {
            var linked = layer.LinkedPalette;
            // Layers with no linked palette, or linked to another family, are left untouched.
            if (linked is not null && linked.Family == variant.Family)
            {
                layer.LinkPalette(variant.Id);
            }
        }
    }

    public bool RemoveLayer(Layer layer)
    {
        int index = _layers.IndexOf(layer);
        // The last layer is never removed, and a layer that is not in the project returns false.
        if (_layers.Count <= 1 || index < 0)
        {
            return false;
        }

        _layers.RemoveAt(index);
        // The snapshot from detaching the node is what the undo step restores.
        var snapshot = DetachLayerNode(layer);
        History.Record(new LayerStep(this, layer, index, added: false, snapshot: snapshot));
        StructureChanged?.Invoke();
        return true;
    }

    public void AddFrame() => SetFrameCount(FrameCount + 1);

    public void SetFrameCount(int count)
    {
        int before = FrameCount;
        // The count is floored at 1 and has no upper clamp here. The step is recorded only on a
        // real change, but StructureChanged always fires.
        FrameCount = Math.Max(1, count);
        if (before != FrameCount)
        {
            History.Record(new FrameCountStep(this, before, FrameCount));
        }
        StructureChanged?.Invoke();
    }

    /// <summary>
    /// The drawings the layer's cycle steps through, each by the first frame that shows
    /// it: the drawing library's order first, then exposed drawings the library does not
    /// hold. Rasters cycle nothing.
    /// </summary>
    public IReadOnlyList<int> AlternateDrawings(NodeId layer)
    {
        var body = FindLayer(layer);
        if (body is null || body.IsRaster)
        {
            return Array.Empty<int>();
        }
        var exposed = ExposedDrawings(body);
        // Without a library, the cycle follows the order in which drawings are exposed.
        if (body.DrawingLibrary.Count == 0)
        {
            return exposed;
        }
        var order = new List<int>(exposed.Count);
        foreach (var content in body.DrawingLibrary)
        {
            // Library drawings that no frame exposes are skipped.
            int index = IndexOfDrawing(body, exposed, content.Strokes);
            if (index >= 0)
            {
                order.Add(exposed[index]);
            }
        }
        // A drawing the library does not catalogue still cycles; it sorts last.
        foreach (int first in exposed)
        {
            if (body.DrawingLibraryIndexOf(body.PeekCel(first).Strokes) < 0)
            {
                order.Add(first);
            }
        }
        return order;
    }

    /// <summary>
    /// The cels of <see cref="AlternateDrawings"/>, in its order: what a pad's drawing
    /// step indexes. Kept until the project next changes; the renderer reads it too.
    /// </summary>
    private DrawingDocument[] AlternateCelsOf(Layer layer)
    {
        lock (_alternatesLock)
        {
            // The lock guards the cache against the renderer reading it at the same time. The
            // cached array is shared, so callers must not modify it.
            if (_alternateCels.TryGetValue(layer, out var cached)) return cached;
            var frames = AlternateDrawings(layer.Node);
            var cels = new DrawingDocument[frames.Count];
            for (int i = 0; i < cels.Length; i++) cels[i] = layer.PeekCel(frames[i]);
            _alternateCels[layer] = cels;
            return cels;
        }
    }

    private void ForgetAlternateCels()
    {
        lock (_alternatesLock) _alternateCels.Clear();
    }

    /// <summary>
    /// Replaces the strokes of the layer's cel at a frame with the next or previous
    /// drawing of its cycle. Returns false when the layer is a raster, holds no drawing
    /// there, or has fewer than two drawings.
    /// </summary>
    public bool CycleAlternate(NodeId layer, int frame, bool forward)
    {
        var body = FindLayer(layer);
        if (body is null || body.IsRaster || !body.HasDrawing(frame))
        {
            return false;
        }
        var order = AlternateDrawings(layer);
        if (order.Count < 2)
        {
            return false;
        }
        var current = body.PeekCel(frame);
        int position = IndexOfDrawing(body, order, current.Strokes);
        if (position < 0)
        {
            return false;
        }
        // Stepping backward adds Count - 1 instead of subtracting 1, so the modulo never goes
        // negative. With 3 drawings, going backward from position 0 gives 2.
        int next = (position + (forward ? 1 : order.Count - 1)) % order.Count;
        // A copy of the other drawing's strokes replaces the shown cel's.
        current.ReplaceWith(body.PeekCel(order[next]).Strokes.ToArray());
        return true;
    }

    /// <summary>
    /// The first frame of each distinct drawing the layer exposes.
    /// </summary>
    private static List<int> ExposedDrawings(Layer layer)
    {
        var firsts = new List<int>();
        foreach (var frame in layer.CelFrames)
        {
            // Drawings are compared by their strokes, not by reference, so repeated exposures of
            // the same drawing count once. The check is quadratic in the number of distinct
            // drawings.
            if (layer.HasDrawing(frame) && IndexOfDrawing(layer, firsts, layer.PeekCel(frame).Strokes) < 0)
            {
                firsts.Add(frame);
            }
        }
        return firsts;
    }

    private static int IndexOfDrawing(Layer layer, IReadOnlyList<int> firsts, IReadOnlyList<Stroke> strokes)
    {
        for (int i = 0; i < firsts.Count; i++)
        {
            if (Layer.SameStrokes(layer.PeekCel(firsts[i]).Strokes, strokes))
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Splits line and colour in every cel of the layer as one undo unit.
    /// Returns how many cels were split.
    /// </summary>
    public int SplitLineAndColor(Layer layer)
    {
        int count = 0;
        using (History.Group())
        {
            foreach (var frame in layer.CelFrames)
            {
                // A frame with no cel counts as not split.
                if (layer.PeekCel(frame)?.SplitLineAndColor() == true)
                {
                    count++;
                }
            }
        }
        return count;
    }

    /// <summary>
    /// Attaches the hand layer to the arm layer through a new attach node placed
    /// below the arm's output. Returns NodeId.None when either layer is not in the
    /// project or both are the same layer.
    /// </summary>
    public NodeId Attach(Layer arm, Layer hand, int frame)
    {
        // Invalid input returns before any undo unit is opened, so nothing is recorded.
        if (!_layers.Contains(arm) || !_layers.Contains(hand) || ReferenceEquals(arm, hand))
        {
            return NodeId.None;
        }
        using (History.Group())
        {
            var source = OutputNodeOf(arm);
            var target = ControllerOf(hand);
            // A hand with no controller is driven through its own layer node.
            if (target.IsNone)
            {
                target = hand.Node;
            }
            var (x, y) = FreeSpotBelow(source);
            var attach = AddNode(NodeKind.Attach, "", x, y);
            var anchor = DefaultAnchor(arm, hand, frame);
            // The same defaults AttachOf uses, apart from the anchor.
            WriteAttach(attach, new AttachSettings(anchor.X, anchor.Y, -1, 1f, 0f, false), null);
            ConnectNodes(source, 0, attach, 0, false, -1);
            ConnectNodes(attach, 0, target, 0, true, -1);
            return attach;
        }
    }

    /// <summary>
    /// The transform an attach node passes on at a time: the arm's transform, shaped by
    /// the attach placement unless bypassed, and levelled when it keeps the world angle.
    /// </summary>
    public Matrix3x2 AttachMatrixAt(NodeId attach, float time)
    {
        var inputs = new NodeId[1];
        // Only the first input matters; its owner layer is the arm.
        if (!IsAttach(attach) || Graph.InputsOf(attach, 0, inputs) == 0 || OwnerLayerOf(inputs[0]) is not Layer arm)
        {
            return Matrix3x2.Identity;
        }
        var armTransform = arm.TotalTransformAt(time);
        if (IsBypassed(attach))
        {
            return armTransform;
        }
        var settings = AttachOf(attach);
        // With row-vector matrices, the placement acts in the arm's own space before the arm
        // transform.
        var placed = settings.Shape(arm.AttachAt(time, settings.Anchor)).FromRest * armTransform;
        if (!settings.KeepWorldAngle)
        {
            return placed;
        }
        return Level(placed, settings.Anchor.Rest);
    }

    private static Matrix3x2 Level(Matrix3x2 m, Vector2 anchor)
    {
        var pivot = Vector2.Transform(anchor, m);
        // Removes the matrix's rotation about the anchor's placed position. The anchor stays where
        // it is while the attachment keeps its world angle.
        return m * Matrix3x2.CreateRotation(-MathF.Atan2(m.M12, m.M11), pivot);
    }

    public void SetAttach(NodeId id, AttachSettings settings, string coalesce = null)
    {
        if (IsAttach(id))
        {
            // Settings are normalized before they are stored. Ids that are not attach nodes are
            // silently ignored.
            WriteAttach(id, settings.Normalized(), coalesce);
        }
    }

    private void WriteAttach(NodeId id, AttachSettings settings, string coalesce = null)
    {
        // Unchanged settings record no step and do not dirty the node.
        if (_attaches.TryGetValue(id, out var current) && current == settings)
        {
            return;
        }
        var before = _attaches;
        // A new dictionary is built on every write, so the before and after maps held by the step
        // are never mutated later.
        _attaches = new Dictionary<NodeId, AttachSettings>(_attaches) { [id] = settings };
        History.Record(new AttachStep(this, before, _attaches, coalesce));
        Engine.MarkDirty(id);
        Changed?.Invoke();
    }

    /// <summary>
    /// The first spot below a node, row by row, that no placed node covers.
    /// </summary>
    private (float, float) FreeSpotBelow(NodeId source)
    {
        var (x, y) = Graph.PositionOf(source);
        var nodes = new NodeId[Graph.NodeCount];
        int count = Graph.CopyNodes(nodes);
        float rowStep = NodeLayout.NodeHeight + NodeLayout.RowGap;
        // Tries rows 1 through 199. If all of them are covered, the node lands one row below the
        // source even though that spot is occupied.
        for (int row = 1; row < 200; row++)
        {
            float candidate = y + row * rowStep;
            bool free = true;
            for (int i = 0; i < count && free; i++)
            {
                var (nodeX, nodeY) = Graph.PositionOf(nodes[i]);
                // A placed node covers the candidate when it is within a node width horizontally
                // and a node height vertically. Unplaced nodes never block.
                free = !Graph.IsPlaced(nodes[i])
                    || MathF.Abs(nodeX - x) >= NodeLayout.NodeWidth
                    || MathF.Abs(nodeY - candidate) >= NodeLayout.NodeHeight;
            }
            if (free)
            {
                return (x, candidate);
            }
        }
        return (x, y + rowStep);
    }

    private Vector2 DefaultAnchor(Layer arm, Layer hand, int frame)
    {
        // The hand's pivot is mapped into the arm's space. Without a pivot, or when the arm
        // transform cannot be inverted, the rig tip is used instead.
        if (PivotOnSheet(hand, frame) is Vector2 pivot && ToLayerSpace(arm, frame, pivot) is Vector2 local)
        {
            return local;
        }
        return RigTip(arm.Rig);
    }

    /// <summary>
    /// Where a rig ends, in the layer's own space: the tip of its last bone, the last point of
    /// its curve, the middle of its envelope; the layer's origin without a rig.
    /// </summary>
    private static Vector2 RigTip(RigData? rig)
    {
        if (rig is null)
        {
            return Vector2.Zero;
        }
        return rig.Mode switch
        {
            DeformMode.Bones when rig.Bones.Length > 0 => rig.Bones[^1].Tip,
            DeformMode.Curve when rig.Curve.Length > 0 => rig.Curve[^1].Position,
            DeformMode.Envelope => rig.Lattice.Origin + (rig.Lattice.Size / 2f),
            _ => Vector2.Zero,
        };
    }

    private static Vector2? ToLayerSpace(Layer layer, int frame, Vector2 sheet)
    {
        // A singular transform, such as one with zero scale, has no inverse, so the caller falls
        // back.
        if (!Matrix3x2.Invert(layer.TotalTransformAt(frame), out var inverse))
        {
            return null;
        }
        return Vector2.Transform(sheet, inverse);
    }

    /// <summary>
    /// The layers whose controller hangs directly from the arm's controller.
    /// </summary>
    public List<Layer> HangingFrom(Layer arm)
    {
        var hanging = new List<Layer>();
        var armController = ControllerOf(arm);
        if (armController.IsNone)
        {
            return hanging;
        }
        var buffer = new NodeId[1];
        foreach (var layer in _layers)
        {
            var controller = ControllerOf(layer);
            // This skips the arm itself, layers with no controller, and layers that share the
            // arm's controller.
            if (!ReferenceEquals(layer, arm) && !controller.IsNone && controller != armController
                && ParentOf(controller, buffer) == armController)
            {
                hanging.Add(layer);
            }
        }
        return hanging;
    }

    /// <summary>
    /// Attaches every layer hanging from a rigged arm, as one undo unit.
    /// </summary>
    public List<NodeId> AttachHanging(Layer arm, int frame)
    {
        var attached = new List<NodeId>();
        // An arm with no rig returns an empty list and opens no undo unit.
        if (!arm.HasRig)
        {
            return attached;
        }
        using (History.Group())
        {
            foreach (var hand in HangingFrom(arm))
            {
                var attach = Attach(arm, hand, frame);
                if (!attach.IsNone)
                {
                    attached.Add(attach);
                }
            }
        }
        return attached;
    }

    private NodeId ControllerAbove(NodeId attach, NodeId[] buffer)
    {
        if (Graph.InputsOf(attach, 0, buffer) > 0 && OwnerLayerOf(buffer[0]) is Layer owner)
        {
            return ControllerOf(owner);
        }
        return NodeId.None;
    }

    private IEnumerable<RigCheckIssue> AttachIssues(RigChain chain)
    {
        var buffer = new NodeId[1];
        // Starts at 1, so the chain's first controller is never checked.
        for (int i = 1; i < chain.Controllers.Length; i++)
        {
            var parent = ParentOf(chain.Controllers[i], buffer);
            if (!IsController(parent))
            {
                continue;
            }
            foreach (var layer in _layers)
            {
                if (layer.HasRig && ControllerOf(layer) == parent)
                {
                    yield return new RigCheckIssue(RigCheckKind.NotAttached, i, 0f, 0f);
                    // One issue per controller at most, however many rigged layers share the
                    // parent.
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Created on first use and bound to the project's history.
    /// </summary>
    public AudioTimeline Audio => _audio ??= new AudioTimeline(History);

    /// <summary>Whether a visible colour card or exported image fills the background.</summary>
    public bool HasBackdrop()
    {
        foreach (var layer in _layers)
        {
            // The && binds tighter than ||: a visible colour card counts, as does a visible image
            // that is exported.
            if (layer.IsVisible && (layer.IsColorCard || layer.Image is not null && layer.ExportImage))
            {
                return true;
            }
        }
        return false;
    }

    public bool ExportsTransparent => Canvas.IsTransparent && !HasBackdrop();

    /// <summary>
    /// Gives the layer an envelope rig over its strokes and keys a smoothed turn of the
    /// given degrees between two frames, as one undo unit. Returns false for rasters,
    /// an empty range, a non-finite angle or a layer without strokes.
    /// </summary>
    public bool ApplyBackgroundTurn(Layer layer, int from, int to, float degrees, TurnShape shape)
    {
        if (layer.IsRaster || from < 0 || to <= from || !float.IsFinite(degrees) || StrokeBoundsOf(layer) is not Box bounds)
        {
            return false;
        }
        float limit = shape == TurnShape.Flat ? 75f : CylinderMaxAngle;
        float angle = Math.Clamp(degrees, -limit, limit);
        var rig = RigData.NewEnvelope(new Vector2(bounds.Left, bounds.Top), new Vector2(bounds.Right, bounds.Bottom), 8, 4);
        // The steps are capped at the frame span, so no two keys share a frame.
        int steps = Math.Min(BackgroundTurn.StepsFor(angle), to - from);
        using (History.Group())
        {
            layer.SetRig(rig);
            for (int step = 0; step <= steps; step++)
            {
                float t = (float)step / steps;
                // Smoothstep, 3t² - 2t³: t = 0.25 gives 0.15625 and t = 0.5 gives 0.5.
                float eased = t * t * (3f - 2f * t);
                // Integer division places the keys. From 0 to 10 in 4 steps, they fall at frames
                // 0, 2, 5, 7 and 10. Easing between keys is linear because the poses already carry
                // the smoothing.
                layer.SetRigKey(from + (to - from) * step / steps, BackgroundTurn.PoseAt(rig.Lattice, shape, angle * eased), Easing.Linear, false);
            }
        }
        return true;
    }

    private static Box? StrokeBoundsOf(Layer layer)
    {
        Box? bounds = null;
        foreach (var frame in layer.CelFrames)
        {
            if (layer.PeekCel(frame)?.Bounds() is Box cel)
            {
                bounds = Join(bounds, cel);
            }
        }
        return bounds;
    }

    public IReadOnlyList<NodeId> Cameras
    {
        get
        {
            // Only live cameras are listed, in bank order.
            var cameras = new List<NodeId>(_bank.Entries.Length);
            foreach (var entry in _bank.Entries)
            {
                if (Graph.IsAlive(entry.Node))
                {
                    cameras.Add(entry.Node);
                }
            }
            return cameras;
        }
    }

    public bool HasCamera => !FirstAlive().IsNone;

    /// <summary>The camera being edited, or the first live camera.</summary>
    public NodeId CameraNode
    {
        get
        {
            // The edited camera is used only while it is alive and still in the bank; otherwise
            // the first live camera is used.
            if (!_editingCamera.IsNone && Graph.IsAlive(_editingCamera) && EntryOf(_editingCamera) >= 0)
            {
                return _editingCamera;
            }
            return FirstAlive();
        }
    }

    public CameraState CameraData => StateOf(CameraNode);

    public CameraState CameraDataOf(NodeId camera) => StateOf(camera);

    public IReadOnlyList<CameraCut> CameraCuts => _bank.Cuts;

    public void SelectCamera(NodeId camera)
    {
        if (EntryOf(camera) >= 0 && Graph.IsAlive(camera))
        {
            _editingCamera = camera;
        }
    }

    public bool IsCameraOn
    {
        get
        {
            foreach (var entry in _bank.Entries)
            {
                if (Graph.IsAlive(entry.Node) && IsNodeOn(entry.Node))
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>The output size of the first live camera that is on, else the canvas size.</summary>
    public (int, int) OutputSize
    {
        get
        {
            foreach (var entry in _bank.Entries)
            {
                if (Graph.IsAlive(entry.Node) && IsNodeOn(entry.Node))
                {
                    // The first live camera that is on wins, in bank order.
                    return (entry.State.Settings.OutputWidth, entry.State.Settings.OutputHeight);
                }
            }
            return (Canvas.Width, Canvas.Height);
        }
    }

    private NodeId FirstAlive()
    {
        foreach (var entry in _bank.Entries)
        {
            if (Graph.IsAlive(entry.Node))
            {
                return entry.Node;
            }
        }
        return NodeId.None;
    }

    private int EntryOf(NodeId node)
    {
        for (int i = 0; i < _bank.Entries.Length; i++)
        {
            if (_bank.Entries[i].Node == node)
            {
                return i;
            }
        }
        return -1;
    }

    private CameraState StateOf(NodeId node)
    {
        int index = node.IsNone ? -1 : EntryOf(node);
        if (index < 0 || !Graph.IsAlive(node))
        {
            // Null for NodeId.None, for a node that is not in the bank, or for a dead node.
            return null;
        }
        return _bank.Entries[index].State;
    }
}
