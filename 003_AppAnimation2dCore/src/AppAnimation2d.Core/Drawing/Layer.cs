using AppAnimation2d.Core.Deform;
using AppAnimation2d.Core.Camera;
using AppAnimation2d.Core.Nodes;
using AppAnimation2d.Core.Puppeteer;
using AppAnimation2d.Core.Raster;
using System.Buffers;
using System.Numerics;

namespace AppAnimation2d.Core;

/// <summary>
/// A layer holds vector cels or raster frames by frame, along with motion keys, a rig and its look.
/// User-facing changes are recorded in History, while the Restore methods set state without
/// recording.
/// </summary>
public sealed class Layer
{
    /// <summary>
    /// This is the fixed part of each step's Cost; the per-item terms grow with what the step
    /// holds.
    /// </summary>
    private const int StepOverhead = 48;
    /// <summary>
    /// Milliseconds, matching Environment.TickCount64, within which rename steps merge.
    /// </summary>
    private const double CoalesceMs = 1_200;
    public const float MinDistance = -100f;
    public const float MaxDistance = 5000f;
    private History? _history;
    /// <summary>
    /// This lock guards the deform, in-between and probe caches. Rendering and AttachAt both take
    /// it.
    /// </summary>
    private readonly object _deformLock = new();
    private (float x, float y)? _anchor;
    private MotionKey[]? _keysCache;
    private bool _showDeformers = true;
    private string _name;
    private bool _isVisible = true;
    private bool _isLocked;
    private bool _isSolo;
    private LibraryDrawing[] _library = Array.Empty<LibraryDrawing>();
    private LayerLook _look = new(1f, null, false, 0u, false, 0f, true, false, true, DepthPlane.None);
    private NodeId _node = NodeId.None;
    private DeformRig? _probe;
    private RigData? _probeData;

    /// <summary>
    /// Single-slot cache for the eased in-between so an extended drag at the same
    /// sub-frame renders once, not sixty times.
    /// </summary>
    private sealed record MorphCache(
        StrokeSnapshot[] A, StrokeSnapshot[] B, MorphOptions Options, MorphPlan Plan)
    {
        public Dictionary<(int Frame, float Progress), StrokeSnapshot[]> Frames { get; } = new();
    }

    private MorphCache? _morphCache;

    /// <summary>A pad's outline for the artwork at a time; null when no pad shapes this layer.</summary>
    internal ShapeProvider?                                                         PadShapeProvider    { get; set; }

    private NodeGraph? _graph;

    public Layer(string name) => _name = name;

    public event Action? Changed;

    /// <summary>
    /// The History is created lazily. AttachHistory swaps it and re-points the existing cels and
    /// rasters; later cels attach to it when they are created.
    /// </summary>
    public History History => _history ??= new History();
    internal void AttachHistory(History history)
    {
        _history = history;
        foreach (var d in _cels.Values) d.AttachHistory(history);
        foreach (var c in _rasters.Values) c.AttachHistory(history);
    }

    internal CanvasSettings? Canvas   { get; set; }
    internal PaletteLibrary? Library  { get; set; }

    /// <summary>
    /// The palette this layer renders through, by id rather than by value.
    /// </summary>
    public Guid? PaletteId { get; private set; }
    /// <summary>
    /// The palette is looked up by id on each read, so palette edits show without relinking.
    /// </summary>
    public Palette? LinkedPalette => Library?.Find(PaletteId);

    public void LinkPalette(Guid? id)
    {
        if (id == PaletteId) return;
        History.Record(new PaletteLinkStep(this, PaletteId, id));
        PaletteId = id;
        Changed?.Invoke();
    }

    internal void InheritPalette(Layer source) => PaletteId = source.PaletteId;

    internal void RestorePaletteLink(Guid id) => PaletteId = id;

    public string Name
    {
        // While the node is alive, the name comes from the graph; otherwise it comes from the
        // local field.
        get => StoredName;
        set
        {
            var before = StoredName;
            if (before == value) return;
            StoreName(value);
            History.Record(new RenameStep(this, before, value));
            Changed?.Invoke();
        }
    }

    public bool IsVisible
    {
        get => StoredVisible;
        set
        {
            if (StoredVisible == value) return;
            StoreVisible(value);
            // The step keeps only the new value, and undo applies its negation. That is sound only
            // because a no-op assignment returns early and is never recorded. LockStep and
            // ShowDeformersStep depend on the same early return.
            History.Record(new VisibilityStep(this, value));
            Changed?.Invoke();
        }
    }

    private readonly Dictionary<int, DrawingDocument> _cels = new();

    public DrawingDocument Cel(int frame)
    {
        if (_cels.TryGetValue(frame, out var d)) return d;
        d = new DrawingDocument();
        d.AttachHistory(History);
        d.Changed += () => { _anchor = null; Changed?.Invoke(); };
        // A new cel records into the layer's history, and any edit to it clears the cached anchor.
        return _cels[frame] = d;
    }

    public DrawingDocument? PeekCel(int frame) => _cels.GetValueOrDefault(frame);

    public int                      CelCount   => IsRaster ? _rasters.Count : _cels.Count;
    public IReadOnlyList<int>       CelFrames  => _cels.Keys.OrderBy(f => f).ToList();
    /// <summary>
    /// A frame with no cel, or with an empty cel, has no drawing.
    /// </summary>
    public bool                     HasDrawing(int frame) =>
        IsRaster ? PeekRaster(frame)?.HasPixels == true : PeekCel(frame)?.Strokes.Count > 0;

    public Stroke[]? CopyCel(int frame) =>
        !HasDrawing(frame) ? null : PeekCel(frame)!.Strokes.ToArray();

    public void PasteCel(int frame, Stroke[]? strokes)
    {
        if (strokes is not { Length: > 0 })
        {
            // Null or empty input clears an existing cel without creating one.
            PeekCel(frame)?.Clear();
            return;
        }
        Cel(frame).ReplaceWith(strokes);
    }

    /// <summary>
    /// Copies the nearest drawing at or before <paramref name="from"/> into every later
    /// frame up to and including <paramref name="to"/>. Returns the count.
    /// </summary>
    public int Hold(int from, int to)
    {
        // Example with a drawing only at 2: Hold(5, 8) fills 5 through 8 and returns 4; frames 3
        // and 4 stay empty. Hold(2, 4) fills 3 and 4 and returns 2.
        if (IsRaster) return HoldRaster(from, to);
        var source = -1;
        for (var f = from; f >= 0; f--) if (HasDrawing(f)) { source = f; break; }
        if (source < 0) return 0;

        // Every filled frame gets the same stroke objects, so ContinuesDrawing sees them as a hold
        // by reference.
        var strokes = PeekCel(source)!.Strokes.ToArray();
        var filled = 0;
        // All the cel replacements inside this group undo as one.
        using (History.Group())
            for (var f = Math.Max(from, source) + (source == from ? 1 : 0); f <= to; f++)
            {
                if (f == source) continue;
                Cel(f).ReplaceWith(strokes);
                filled++;
            }
        return filled;
    }

    private sealed class MotionStep : IUndoStep
    {
        private readonly Layer _layer;
        private readonly MotionKey[] _before;
        private MotionKey[] _after;

        public MotionStep(Layer layer, MotionKey[] before, MotionKey[] after)
        {
            _layer = layer;
            _before = before;
            _after = after;
        }

        /// <summary>
        /// Each key is charged 40. Example: 3 keys before and 4 after cost 48 + 7 × 40 = 328.
        /// </summary>
        public long Cost => StepOverhead + (_before.Length + _after.Length) * 40L;
        public void Undo() => _layer.RestoreKeys(_before);
        public void Redo() => _layer.RestoreKeys(_after);

        // A run of edits within one group is the pieces of one drag; one step, one undo.
        public bool TryMerge(IUndoStep next, bool inGroup)
        {
            // Only edits inside one open group merge. The first step's before survives and the
            // latest after replaces its own, so undo returns to the state before the drag began.
            if (!inGroup || next is not MotionStep s || s._layer != _layer) return false;
            _after = s._after;
            return true;
        }
    }

    // Coalescing keeps "Rename" one entry however many keystrokes it took, while
    // memory holds what was left at the end. A new undo action wins when the
    // sequence had a pause in it.
    private sealed class RenameStep : IUndoStep
    {
        private readonly Layer _layer;
        private readonly string _old;
        private string _new;
        private long _stamp = Environment.TickCount64;

        public RenameStep(Layer layer, string old, string @new)
        {
            _layer = layer;
            _old = old;
            _new = @new;
        }

        /// <summary>
        /// Characters are charged two bytes each. Example: renaming "Ink" to "Inks" costs 48 + 2 ×
        /// 7 = 62.
        /// </summary>
        public long Cost => StepOverhead + 2 * (_old.Length + _new.Length);
        public void Undo() => Apply(_old);
        public void Redo() => Apply(_new);
        private void Apply(string name) { _layer.StoreName(name); _layer.Changed?.Invoke(); }

        public bool TryMerge(IUndoStep next, bool inGroup)
        {
            // Merging ignores groups and goes by time only. The gap is measured from the last
            // merged keystroke, because the stamp advances on each merge. The old name is kept, so
            // undo restores the name from before the first keystroke.
            if (next is not RenameStep s || s._layer != _layer || s._stamp - _stamp > CoalesceMs) return false;
            _new = s._new;
            _stamp = s._stamp;
            return true;
        }
    }

    private sealed class PaletteLinkStep(Layer layer, Guid? before, Guid? after) : IUndoStep
    {
        public long Cost => StepOverhead;
        public void Undo() => Apply(before);
        public void Redo() => Apply(after);

        /// <summary>
        /// The property is assigned directly rather than through LinkPalette, so undo and redo
        /// record no new step.
        /// </summary>
        private void Apply(Guid? id) { layer.PaletteId = id; layer.Changed?.Invoke(); }
    }

    private sealed class VisibilityStep(Layer layer, bool visible) : IUndoStep
    {
        public long Cost => StepOverhead;
        public void Undo() => Apply(!visible);
        public void Redo() => Apply(visible);

        private void Apply(bool value)
        {
            layer.StoreVisible(value);
            layer.Changed?.Invoke();
        }
    }

    private readonly SortedList<int, MotionKey> _keys = new();
    public IReadOnlyList<MotionKey> Keys => _keysCache ??= _keys.Values.ToArray();
    public bool HasMotion => _keys.Count > 0;
    public MotionKey? KeyAt(int frame) => _keys.GetValueOrDefault(frame);

    /// <summary>Offset at an arbitrary time. (0, 0) when there are no keys.</summary>
    public (float x, float y) OffsetAt(float frame)
    {
        if (_keys.Count == 0) return (0, 0);
        // SortedList keeps keys ordered by frame, so index 0 is the earliest key and ^1 the
        // latest.
        MotionKey first = _keys.Values[0], last = _keys.Values[^1];
        if (frame <= first.Frame) return (first.X, first.Y);
        if (frame >= last.Frame) return (last.X, last.Y);
        // Here frame lies strictly between the first and last keys, so a segment always exists.
        // Distinct keys in a SortedList make b.Frame − a.Frame nonzero.
        var (a, b) = Segment(frame)!.Value;
        // Example: keys at 0 and 10, frame 2.5, gives linear 0.25 before easing.
        var linear = (frame - a.Frame) / (b.Frame - a.Frame);
        var u = a.Curve.Evaluate(linear);
        return MotionMath.PointAt(a, b, u, a.CurveY is null ? u : a.CurveY.Evaluate(linear));
    }

    public (MotionKey a, MotionKey b)? Segment(float frame)
    {
        for (var i = 0; i < _keys.Count - 1; i++)
        {
            var a = _keys.Values[i];
            var b = _keys.Values[i + 1];
            // Segments are half-open, so a frame exactly on a key belongs to the segment that key
            // starts. The last key's frame has no segment.
            if (frame >= a.Frame && frame < b.Frame) return (a, b);
        }
        return null;
    }

    public MotionKey SetKey(int frame, float x, float y)
    {
        MotionKey result = null!;
        Mutate(() =>
        {
            // The first key set at a frame past 0 also gets a rest key at frame 0 with zero offset
            // and depth. The layer then starts where it was drawn and moves from there.
            if (_keys.Count == 0 && frame > 0) _keys[0] = new(0, 0, 0);

            // An existing key is changed in place. This is safe because Mutate has already cloned
            // the before state.
            if (_keys.TryGetValue(frame, out var k)) { k.X = x; k.Y = y; }
            else
            {
                // A new key takes the depth already interpolated at its frame, so adding it does
                // not make the layer jump in depth.
                k = new MotionKey(frame, x, y) { Z = MotionMath.ZAt(_keys.Values, frame) };
                _keys[frame] = k;
            }
            result = k;
        });
        return result;
    }

    /// <summary>
    /// The key must be one this layer holds, from Keys or KeyAt; otherwise the edit is recorded as
    /// an empty change. SetEasing, SetCurve and the other key setters have the same precondition.
    /// </summary>
    public void SetControl(MotionKey key, float x, float y) => Mutate(() =>
    {
        key.HasControl = true; key.ControlX = x; key.ControlY = y;
    });

    public void ClearControl(MotionKey key) => Mutate(() => key.HasControl = false);

    public void SetEasing(MotionKey key, Easing easing) => Mutate(() => key.Easing = easing);
    public void SetCurve(MotionKey key, EaseCurve curve) => Mutate(() => key.Curve = curve);
    /// <summary>
    /// Clearing CurveY makes the Y channel follow the same eased value as X in OffsetAt.
    /// </summary>
    public void SetCurveForBoth(MotionKey key, EaseCurve curve) =>
        Mutate(() => { key.Curve = curve; key.CurveY = null; });
    public void SetChannelCurve(MotionKey key, MotionChannel channel, EaseCurve curve) =>
        Mutate(() => key.SetChannelCurve(channel, curve));

    public bool RemoveKey(int frame)
    {
        if (!_keys.ContainsKey(frame)) return false;
        Mutate(() => _keys.Remove(frame));
        return true;
    }

    public void ClearMotion()
    {
        if (_keys.Count != 0) Mutate(_keys.Clear);
    }

    /// <summary>Replaces this layer's keys with copies of another layer's.</summary>
    public void CopyMotionFrom(Layer other)
    {
        // The snapshot is taken before the clear, so copying a layer's motion from itself keeps
        // its keys.
        var copy = other.SnapshotKeys();
        Mutate(() =>
        {
            _keys.Clear();
            // The keys are cloned again so the two layers never share a key object.
            foreach (var k in copy) _keys[k.Frame] = Clone(k);
        });
    }

    /// <summary>
    /// Every key change runs through here. Clones are taken before and after, the Keys cache is
    /// dropped, and then the change is recorded. A key edited in place anywhere else leaves Keys
    /// stale and goes unrecorded. Because the step holds clones, later in-place edits to live keys
    /// cannot alter the recorded history.
    /// </summary>
    private void Mutate(Action change)
    {
        var before = SnapshotKeys();
        change();
        _keysCache = null;
        History.Record(new MotionStep(this, before, SnapshotKeys()));
        Changed?.Invoke();
    }

    private MotionKey[] SnapshotKeys()
    {
        // These are clones so that undo and redo state never aliases keys that callers edit in
        // place.
        var keys = new MotionKey[_keys.Count];
        var values = _keys.Values;
        for (var i = 0; i < keys.Length; i++) keys[i] = Clone(values[i]);
        return keys;
    }

    private static MotionKey Clone(MotionKey k) => k.CopyAt(k.Frame);

    private void RestoreKeys(MotionKey[] keys)
    {
        _keys.Clear();
        // The step's array is cloned again on restore, so it stays intact for any number of undo
        // and redo cycles.
        foreach (var k in keys) _keys[k.Frame] = Clone(k);
        _keysCache = null;
        Changed?.Invoke();
    }

    /// <summary>Geometric center of the drawn content, used as the rotation pivot.
    /// Falls back to canvas center if there is no content.</summary>
    public (float x, float y) Anchor()
    {
        // The cached anchor is cleared whenever a cel or raster changes, on a frame shift and on a
        // design restore.
        if (_anchor is { } a) return a;
        // The earliest frame that has bounds wins.
        foreach (var frame in IsRaster ? _rasters.Keys.OrderBy(f => f) : _cels.Keys.OrderBy(f => f))
        {
            if (IsRaster && PeekRaster(frame)?.Bounds() is { } b)
            {
                _anchor = ((b.Item1 + b.Item3) / 2f, (b.Item2 + b.Item4) / 2f);
                return _anchor.Value;
            }
            if (!IsRaster && PeekCel(frame)?.Bounds() is { } box)
            {
                _anchor = (box.CenterX, box.CenterY);
                return _anchor.Value;
            }
        }
        // The canvas fallback is not cached, so it follows canvas size changes. Without a canvas
        // it is 1920 by 1080.
        return ((Canvas?.Width ?? 1920) / 2f, (Canvas?.Height ?? 1080) / 2f);
    }

    /// <summary>Where an attachment anchor lands under the rig's pose at a time. Identity
    /// when the rig is missing, empty or bypassed, or when the pose is at rest.</summary>
    public AttachFrame AttachAt(float time, AttachAnchor anchor)
    {
        var rig = _rig;
        if (rig is null || rig.IsEmpty || DeformerBypassed) return AttachFrame.Identity(anchor.Rest);

        var pose = rig.PoseAt(time);
        var pad = PadRigProvider?.Invoke(time);
        // A pad pose is added only when its length matches the rig's pose; otherwise it is
        // ignored.
        if (pad is not null && pad.Length == pose.Length) pose = RigPose.Add(pose, pad);
        if (pose.IsZero) return AttachFrame.Identity(anchor.Rest);

        // The probe's pose is mutated, and rendering shares this lock, so applying the pose and
        // reading the anchor must not interleave with another caller.
        lock (_deformLock)
        {
            // Rig data is replaced as a whole on every edit, so a change of reference is the
            // signal to rebuild the probe.
            if (_probe is null || _probeData is null || !ReferenceEquals(_probeData, rig))
            {
                _probe = new DeformRig(Array.Empty<Stroke>(), rig, null);
                _probeData = rig;
            }
            _probe.ApplyPose(pose);
            return _probe.AttachAt(anchor);
        }
    }

    /// <summary>Drops the stroke-less rig <see cref="AttachAt"/> poses, so the next call builds afresh.</summary>
    private void ForgetProbe()
    {
        _probe = null;
        _probeData = null;
    }

    /// <summary>
    /// The artwork and everything that makes it appear, captured by value: cels, rasters,
    /// drawing library and look. Nobody mutates these in place; they are replaced.
    /// </summary>
    private sealed record DesignState(Dictionary<int, DrawingDocument> Cels, Dictionary<int, RasterCel> Rasters,
                                      LibraryDrawing[] Library, LayerLook Look);

    /// <summary>
    /// The dictionaries are copied so the Clear calls that follow cannot empty the captured state.
    /// The cel and raster objects inside are shared, not copied.
    /// </summary>
    private DesignState CaptureDesign() => new(new(_cels), new(_rasters), _library, _look);

    /// <summary>
    /// Puts a captured design back; undo and redo of a design step return through here.
    /// </summary>
    private void ApplyDesign(DesignState state)
    {
        _cels.Clear();
        foreach (var (f, cel) in state.Cels) _cels[f] = cel;
        _rasters.Clear();
        foreach (var (f, cel) in state.Rasters) _rasters[f] = cel;
        _library = state.Library;
        _look    = state.Look;
        _anchor  = null;
        // The deform caches are keyed by cel object, and the restored cels differ from the live
        // ones.
        ForgetDeformed();

        Changed?.Invoke();
    }

    /// <summary>
    /// Takes another layer's artwork wholesale — cels, rasters, library and look — without
    /// touching what places or moves the layer: its keys, its rig, its palette link.
    /// One undo step for the whole of it.
    /// </summary>
    internal void ReplaceDesignFrom(Layer source)
    {
        // This is captured before anything is cleared; undo of the DesignStep returns here.
        var before = CaptureDesign();

        using (History.Group())
        {
            _cels.Clear();
            _rasters.Clear();
            foreach (var f in source.CelFrames) PasteCel(f, source.CopyCel(f));
            foreach (var f in source.RasterFrames) PasteRaster(f, source.CopyRaster(f));
            // The library array and look are taken by reference. This relies on arrays being
            // replaced rather than edited.
            _library = source._library;
            _look    = source._look;
            _anchor  = null;

            // This is captured after the paste, so redo restores the pasted cels themselves.
            var after = CaptureDesign();
            ForgetDeformed();
            History.Record(new DesignStep(this, before, after));
        }
        Changed?.Invoke();
    }

    private sealed class DesignStep(Layer layer, DesignState before, DesignState after) : IUndoStep
    {
        /// <summary>
        /// Only map entries are charged, at 16 each. Example: 10 cels before and 12 after, no
        /// rasters, cost 48 + 22 × 16 = 400.
        /// </summary>
        public long Cost => StepOverhead +
            (before.Cels.Count + after.Cels.Count + before.Rasters.Count + after.Rasters.Count) * 16L;
        public void Undo() => layer.ApplyDesign(before);
        public void Redo() => layer.ApplyDesign(after);
    }

    public bool  DistanceAnimated => _look.DistanceAnimated;
    public bool  FacesCamera      => _look.FacesCamera;
    public void  SetFacesCamera(bool faces) => SetLook(_look with { FacesCamera = faces });

    /// <summary>Restores the value without recording a step.</summary>
    internal void RestoreFacesCamera(bool faces) => _look = _look with { FacesCamera = faces };
    public DepthPlane DepthPlane => _look.Plane;
    public void      SetDepthPlane(DepthPlane plane) => SetLook(_look with { Plane = plane });

    /// <summary>Restores the value without recording a step; an unknown value falls back to the default plane.</summary>
    internal void RestoreDepthPlane(int plane) =>
        _look = _look with { Plane = Enum.IsDefined((DepthPlane)plane) ? (DepthPlane)plane : default };

    public float ZOffsetAt(float frame) => MotionMath.ZAt(_keys.Values, frame);

    public void SetDistanceAnimated(bool animated)
    {
        // One group, so switching depth animation off and zeroing every key's depth undo together.
        using (History.Group())
        {
            SetLook(_look with { DistanceAnimated = animated });
            if (!animated) ClearZ();
        }
    }

    internal void RestoreDistanceAnimated(bool animated) => _look = _look with { DistanceAnimated = animated };

    /// <summary>Sets the depth at a frame, keying the current offset there first when the
    /// frame has no key.</summary>
    public void SetZKey(int frame, float z)
    {
        // Negative frames are ignored. Where the frame has no key, the current offset is keyed
        // first, so the position does not change. The key and the depth are two Mutate calls, and
        // they merge only inside an open group.
        if (frame < 0) return;
        var (x, y) = OffsetAt(frame);
        var key    = _keys.ContainsKey(frame) ? _keys[frame] : SetKey(frame, x, y);
        SetKeyZ(key, z);
    }

    public void SetKeyZ(MotionKey key, float z) => Mutate(() => key.Z = CameraDepth.CleanZ(z));

    /// <summary>Zeroes every key's depth; nothing is recorded when all are already zero.</summary>
    private void ClearZ()
    {
        var any = false;
        foreach (var k in _keys.Values) any |= k.Z != 0;
        // When every depth is already zero, no step is recorded.
        if (!any) return;
        Mutate(() => { foreach (var k in _keys.Values) k.Z = 0; });
    }

    /// <summary>Drawings, look, palette, rig and motion — everything that makes a layer appear.</summary>
    internal void CopyContentFrom(Layer source)
    {
        // Frames the source lacks are left as they are on this layer. Each part records its own
        // step, and no group is opened here.
        foreach (var f in source.CelFrames)     PasteCel(f, source.CopyCel(f));
        foreach (var f in source.RasterFrames)  PasteRaster(f, source.CopyRaster(f));
        SetLook(source._look);
        CopyMotionFrom(source);

        if (source.PaletteId != PaletteId) LinkPalette(source.PaletteId);
        // A source without a rig leaves this layer's rig alone, and an empty source library leaves
        // this library alone.
        if (source.Rig is { } rig) SetRig(rig);
        if (source._library.Length > 0) SetDrawingLibrary(source._library);
    }

    /// <summary>
    /// True when this frame holds the same drawing as the previous one — a hold rather
    /// than a new drawing.
    /// </summary>
    public bool ContinuesDrawing(int frame)
    {
        // Frame 0 has no previous frame and so always counts as a new drawing.
        if (frame <= 0) return false;
        if (IsRaster)
        {
            var here = PeekRaster(frame);
            if (here is not { HasPixels: true }) return false;
            var before = PeekRaster(frame - 1);
            // A raster hold is recognised by shared pixels, not by comparing pixel values.
            return before is not null && here.SharesPixelsWith(before);
        }
        var cel = PeekCel(frame);
        if (cel is not { Strokes.Count: > 0 }) return false;
        var past = PeekCel(frame - 1);
        return past is not null && SameDrawing(cel.Strokes, past.Strokes);
    }

    /// <summary>
    /// True when two cels hold the same strokes in the same order: the same stroke
    /// objects, or strokes whose style and points are equal.
    /// </summary>
    internal static bool SameDrawing(IReadOnlyList<Stroke> a, IReadOnlyList<Stroke> b)
    {
        if (a.Count != b.Count) return false;
        for (var i = 0; i < a.Count; i++)
            if (!ReferenceEquals(a[i], b[i]) && !SameStroke(a[i].Snapshot(), b[i].Snapshot())) return false;
        return true;
    }

    /// <summary>Same style and the same points in the same order.</summary>
    private static bool SameStroke(StrokeSnapshot a, StrokeSnapshot b) =>
        a.Points.Length == b.Points.Length &&
            a.Color == b.Color && a.Size == b.Size && a.IsEraser == b.IsEraser &&
            a.Fill == b.Fill && a.FillColor == b.FillColor && a.Outline == b.Outline &&
            a.Closed == b.Closed && a.Style == b.Style &&
            a.Points.AsSpan().SequenceEqual(b.Points.AsSpan());

    /// <summary>
    /// The 1-based number of the drawing shown at the frame: each new drawing counts,
    /// a consecutive hold does not. 0 on an empty frame.
    /// </summary>
    public int DrawingNumberAt(int frame)
    {
        // Example: drawings at 0, 1 (a hold of 0), 3 (the same strokes as 1), frame 2 empty.
        // Frames 0 and 1 number 1, frame 2 numbers 0 and frame 3 numbers 2, because a hold is only
        // seen across adjacent frames.
        if (!HasDrawing(frame)) return 0;
        var n = 0;
        // This scans from frame 0 on every call, so the cost grows with the frame number.
        for (var f = 0; f <= frame; f++)
            if (HasDrawing(f) && !ContinuesDrawing(f)) n++;
        return n;
    }

    /// <summary>Extends the existing drawing at the frame (hold it until the next
    /// drawing), or, on an empty frame, holds the nearest earlier drawing up to it.</summary>
    public int ExtendTo(int frame, int frameCount)
    {
        if (frame < 0 || frame >= frameCount) return 0;
        // With 24 frames, a drawing at 5 and nothing at 6, this fills 6 and returns 1. It extends
        // by only one frame per call, and returns 0 when the next frame is already drawn or past
        // the end.
        if (HasDrawing(frame))
        {
            var to = frame + 1;
            if (to >= frameCount || HasDrawing(to)) return 0;
            return Hold(frame, to);
        }
        // With an empty frame 9 and the nearest drawing at 5, this fills 6 through 9 and returns
        // 4.
        for (var f = frame - 1; f >= 0; f--)
            if (HasDrawing(f)) return Hold(f, frame);
        return 0;
    }

    public bool MoveKey(int from, int to)
    {
        // Moving onto an occupied frame overwrites the key there. A missing source or a negative
        // target returns false with no step recorded.
        if (from == to || to < 0 || !_keys.TryGetValue(from, out var k)) return false;
        Mutate(() =>
        {
            _keys.Remove(from);
            _keys.Remove(to);
            // The moved key is a fresh copy at the new frame, not the original object.
            _keys[to] = k.CopyAt(to);
        });
        return true;
    }

    /// <summary>Moves a rig key from one frame to another.</summary>
    public bool MoveRigKey(int from, int to)
    {
        // A null from WithKeyMoved, like a missing rig, means nothing moves and nothing is
        // recorded.
        if (from == to || to < 0 || _rig?.WithKeyMoved(from, to) is not { } moved) return false;
        SetRig(moved);
        return true;
    }

    /// <summary>
    /// Moves every drawing, key and rig key at or after the shift's start across an insertion
    /// or deletion, in one undo step — undoing it puts back what was dropped.
    /// </summary>
    public void ShiftFrames(FrameShift shift)
    {
        // When nothing lies at or after the shift's start, no step is recorded.
        if (shift.IsNone || !TouchesAnything(shift)) return;
        var dropped = ApplyShift(shift);
        History.Record(new ShiftStep(this, shift, dropped));
        Changed?.Invoke();
    }

    private bool TouchesAnything(FrameShift shift)
    {
        foreach (var f in _cels.Keys) if (f >= shift.From) return true;
        foreach (var f in _rasters.Keys) if (f >= shift.From) return true;
        foreach (var k in _keys.Values) if (k.Frame >= shift.From) return true;
        if (_rig is { } rig)
            foreach (var key in rig.Keys) if (key.Frame >= shift.From) return true;
        return false;
    }

    private Dropped ApplyShift(FrameShift shift)
    {
        var cels    = new List<(int Frame, DrawingDocument Cel)>();
        var rasters = new List<(int Frame, RasterCel Raster)>();
        MoveFrames(_cels, shift, cels);
        MoveFrames(_rasters, shift, rasters);
        _anchor = null;

        // The full key set as it stood before the shift is what undo restores, not just the keys
        // that were dropped.
        var keys    = SnapshotKeys();
        var shifted = ShiftKeys(keys, shift);
        _keys.Clear();
        foreach (var k in shifted) _keys[k.Frame] = k;
        _keysCache = null;

        var rig = _rig;
        // A rig that WithFramesShifted returns null for stays as it was.
        if (_rig?.WithFramesShifted(shift) is { } moved) _rig = moved;
        ForgetDeformed();
        return new Dropped(cels, rasters, keys, rig);
    }

    // Frames are moved in order, highest first on an insert, so no frame lands on one not yet moved.
    private static void MoveFrames<T>(Dictionary<int, T> map, FrameShift shift, List<(int Frame, T Value)> dropped)
    {
        if (map.Count == 0) return;
        var frames = ArrayPool<int>.Shared.Rent(map.Count);
        try
        {
            var n = 0;
            foreach (var f in map.Keys) if (f >= shift.From) frames[n++] = f;
            var moving = frames.AsSpan(0, n);
            moving.Sort();
            if (shift.IsInsert) moving.Reverse();

            foreach (var from in moving)
            {
                var value = map[from];
                var to    = shift.Map(from);
                map.Remove(from);
                if (to < 0) dropped.Add((from, value));
                else map[to] = value;
            }
        }
        finally
        {
            ArrayPool<int>.Shared.Return(frames);
        }
    }

    internal static MotionKey[] ShiftKeys(ReadOnlySpan<MotionKey> keys, FrameShift shift)
    {
        var count = 0;
        // The count comes first so the result array is exact-sized. A key mapped below zero is
        // dropped.
        foreach (var k in keys) if (shift.Map(k.Frame) >= 0) count++;

        var result = new MotionKey[count];
        var at = 0;
        foreach (var k in keys)
        {
            var to = shift.Map(k.Frame);
            if (to >= 0) result[at++] = k.CopyAt(to);
        }
        return result;
    }

    /// <summary>What a shift carried off the end, with the keys and rig as the shift found
    /// them — restoring it puts the timing back exactly.</summary>
    private sealed record Dropped(
        List<(int Frame, DrawingDocument Cel)> Cels, List<(int Frame, RasterCel Raster)> Rasters,
        MotionKey[] Keys, RigData? Rig);

    private sealed class ShiftStep(Layer layer, FrameShift shift, Dropped dropped) : IUndoStep
    {
        /// <summary>
        /// Dropped cels and rasters cost 24 each, and keys 40 each. Keys holds the whole pre-shift
        /// set.
        /// </summary>
        public long Cost => StepOverhead + dropped.Cels.Count * 24 + dropped.Rasters.Count * 24 + dropped.Keys.Length * 40;

        public void Undo()
        {
            // The inverse shift reopens the gap first, so dropped cels and rasters land back on
            // frames that are empty again. Keys and rig are then replaced wholesale with the state
            // the shift found, so they come back exactly, even where the shift dropped or merged
            // keys.
            layer.ApplyShift(shift.Inverse);
            foreach (var (f, c) in dropped.Cels) layer._cels[f] = c;
            foreach (var (f, c) in dropped.Rasters) layer._rasters[f] = c;

            layer._keys.Clear();
            // Dropped.Keys already holds clones made before the shift, so these are placed back as
            // they are.
            foreach (var k in dropped.Keys) layer._keys[k.Frame] = k;
            layer._keysCache = null;
            layer._rig = dropped.Rig;
            layer.ForgetDeformed();
            layer.Changed?.Invoke();
        }

        public void Redo()
        {
            layer.ApplyShift(shift);
            layer.Changed?.Invoke();
        }
    }

    public MotionKey[] CopyKeys(int from, int to)
    {
        var copied = new List<MotionKey>();
        foreach (var k in _keys.Values)
            if (k.Frame >= from && k.Frame <= to) copied.Add(Clone(k));
        return copied.ToArray();
    }

    /// <summary>Pastes keys so the first lands at <paramref name="at"/>, keeping their spacing.</summary>
    public bool PasteKeys(IReadOnlyList<MotionKey> keys, int at)
    {
        if (keys.Count == 0 || at < 0) return false;
        // The first key sets the offset, so keys should come in frame order. Example: keys at 10
        // and 14 pasted at 20 land on 20 and 24, overwriting keys already there.
        var shift = at - keys[0].Frame;
        Mutate(() =>
        {
            // Copies are inserted so the same clipboard can be pasted again and again.
            foreach (var k in keys) _keys[k.Frame + shift] = k.CopyAt(k.Frame + shift);
        });
        return true;
    }

    public RigKey[] CopyRigKeys(int from, int to)
    {
        if (_rig is null) return Array.Empty<RigKey>();
        var copied = new List<RigKey>();
        foreach (var key in _rig.Keys)
            if (key.Frame >= from && key.Frame <= to) copied.Add(key);
        return copied.ToArray();
    }

    public bool PasteRigKeys(IReadOnlyList<RigKey> keys, int at)
    {
        var rig = _rig;
        // Only the first key's pose size is checked against the rig.
        if (keys.Count == 0 || at < 0 || rig is null || keys[0].Pose.Length != rig.PoseSize) return false;
        var shift = at - keys[0].Frame;
        // Each WithKey returns a new rig, and SetRig runs once, so the whole paste is one undo
        // step. RigKeyRedirect is not consulted here.
        foreach (var key in keys) rig = rig.WithKey(key.Frame + shift, key.Pose, key.Curve, false);
        SetRig(rig);
        return true;
    }

    public IReadOnlyList<LibraryDrawing> DrawingLibrary => _library;

    public int DrawingLibraryIndexOf(IReadOnlyList<Stroke> strokes)
    {
        for (var i = 0; i < _library.Length; i++)
            if (SameStrokes(_library[i].Strokes, strokes)) return i;
        return -1;
    }

    internal void SetDrawingLibrary(LibraryDrawing[] next)
    {
        // The step holds both arrays by reference, so callers pass a new array rather than editing
        // the current one.
        History.Record(new LibraryStep(this, _library, next));
        RestoreDrawingLibrary(next);
    }

    internal void RestoreDrawingLibrary(LibraryDrawing[] items)
    {
        _library = items;
        Changed?.Invoke();
    }

    public bool IsLocked
    {
        get => _isLocked;
        set
        {
            if (_isLocked == value) return;
            _isLocked = value;
            History.Record(new LockStep(this, value));
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// This sets the lock state without recording a step or raising Changed, like the other Restore
    /// methods.
    /// </summary>
    internal void RestoreLocked(bool locked) => _isLocked = locked;

    public LayerLook       Look        => _look;
    public float           Opacity     => _look.Opacity;
    public ReferenceImage? Image       => _look.Image;
    public bool            ExportImage => _look.ExportImage;
    public uint            Card        => _look.Card;
    public bool            IsColorCard => _look.Card != 0;
    public bool            IsGuide     => _look.Guide;
    public void SetGuide(bool guide) => SetLook(_look with { Guide = guide });

    public float Distance => _look.Distance;
    public bool  KeepSize => _look.KeepSize;
    public void  SetKeepSize(bool keep) => SetLook(_look with { KeepSize = keep });
    internal void RestoreKeepSize(bool keep) => _look = _look with { KeepSize = keep };

    public void SetDistance(float distance) => SetLook(_look with { Distance = CleanDistance(distance) });
    internal void RestoreDistance(float distance) => _look = _look with { Distance = CleanDistance(distance) };

    private static float CleanDistance(float d) =>
        !float.IsFinite(d) ? 0 : Math.Clamp(d, MinDistance, MaxDistance);

    public bool IsSolo
    {
        get => _isSolo;
        set
        {
            if (_isSolo == value) return;
            // Solo is not recorded in history. SoloChanged fires before Changed.
            _isSolo = value;
            SoloChanged?.Invoke();
            Changed?.Invoke();
        }
    }

    internal event Action? SoloChanged;

    public LayerType Type =>
        IsColorCard ? LayerType.ColorCard :
        IsRaster    ? LayerType.Bitmap :
        Image is null ? LayerType.Vector : LayerType.Image;

    /// <summary>A colour card is always opaque.</summary>
    public void SetCard(uint argb) => SetLook(_look with { Card = argb | 0xFF000000u });
    public void SetOpacity(float opacity) => SetLook(_look with { Opacity = Math.Clamp(opacity, 0f, 1f) });
    public void SetImage(ReferenceImage? image) => SetLook(_look with { Image = image });

    /// <summary>Places the reference image; the rotation stays as it is when none is given.</summary>
    public void PlaceImage(float x, float y, float scale, float? rotation = null)
    {
        if (_look.Image is not { } image) return;
        var angle = rotation is { } r ? NormalizeDegrees(r) : image.Rotation;
        SetLook(_look with
        {
            Image = image with { X = x, Y = y, Scale = Math.Clamp(scale, 0.02f, 8f), Rotation = angle }
        });
    }

    public void RotateImageAboutCenter(float degrees)
    {
        if (_look.Image is not { } image) return;
        var turned = image.RotatedAboutCenter(NormalizeDegrees(degrees));
        // This goes back through PlaceImage, so the turned scale is clamped and the angle
        // normalized again.
        PlaceImage(turned.X, turned.Y, turned.Scale, turned.Rotation);
    }

    /// <summary>Brings an angle into (-180, 180].</summary>
    private static float NormalizeDegrees(float degrees)
    {
        // The C# remainder keeps the sign of the dividend. Example: −190 gives +170, 540 gives 180
        // and 190 gives −170.
        var a = degrees % 360f;
        if (a > 180f) return a - 360f;
        if (a <= -180f) return a + 360f;
        return a;
    }

    public void SetExportImage(bool export) => SetLook(_look with { ExportImage = export });

    private void SetLook(LayerLook look)
    {
        // LayerLook compares by value, so a setter that changes nothing records no step.
        if (look == _look) return;
        History.Record(new LookStep(this, _look, look));
        _look = look;
        Changed?.Invoke();
    }

    internal void RestoreLook(LayerLook look) => _look = look;

    /// <summary>
    /// Fills the frames between two drawings with eased in-betweens. Existing drawings are
    /// overwritten only when the options say so. Returns the count, 0 when the two drawings
    /// do not correspond.
    /// </summary>
    public int Morph(int from, int to, MorphOptions? options = null)
    {
        options ??= MorphOptions.Default;
        // At least one frame must lie strictly between the two drawings.
        if (to - from < 2 || !HasDrawing(from) || !HasDrawing(to)) return 0;

        var plan = MorphPlan.Build(PeekCel(from)!.Strokes, PeekCel(to)!.Strokes, options);
        // An empty plan returns 0 before any group is opened.
        if (plan.IsEmpty) return 0;

        var filled = 0;
        using (History.Group())
        {
            for (var f = from + 1; f < to; f++)
            {
                // Frames kept by the options are not counted in the result.
                if (!options.ReplaceExisting && HasDrawing(f)) continue;
                Cel(f).ReplaceWith(plan.At(options.ProgressAt(f, from, to)));
                filled++;
            }
        }
        return filled;
    }

    public int ClearBetween(int from, int to)
    {
        var cleared = 0;
        using (History.Group())
            for (var f = from + 1; f < to; f++)
                if (HasDrawing(f))
                {
                    if (IsRaster) PeekRaster(f)!.Clear(); else PeekCel(f)!.Clear();
                    cleared++;
                }
        return cleared;
    }

    /// <summary>The inbetween line preview of a frame between two drawings, without writing anything.</summary>
    public StrokeSnapshot[]? MorphPreview(int frame, MorphOptions? options = null)
    {
        options ??= MorphOptions.Default;
        // Only an empty frame gets a preview.
        if (HasDrawing(frame)) return null;
        var a = NeighborDrawing(frame, -1);
        var b = NeighborDrawing(frame, +1);
        if (a < 0 || b < 0) return null;

        var A = PeekCel(a)!; var B = PeekCel(b)!;
        var cache = _morphCache;
        // The snapshot arrays are compared by reference, not by content. This works because a cel
        // keeps returning the same snapshot array until it changes. A new A, a new B or different
        // options rebuilds the plan and discards every cached frame.
        if (cache is null || cache.A != A.Snapshot() || cache.B != B.Snapshot() || cache.Options != options)
        {
            cache = new(A.Snapshot(), B.Snapshot(), options, MorphPlan.Build(A.Strokes, B.Strokes, options));
            _morphCache = cache;
        }
        if (cache.Plan.IsEmpty) return null;

        var progress = options.ProgressAt(frame, a, b);
        // Results are keyed by frame and progress. Dragging back and forth over one frame reuses
        // its strokes instead of running the plan again.
        if (cache.Frames.TryGetValue((frame, progress), out var hit)) return hit;

        var strokes = cache.Plan.At(progress);
        var result  = new StrokeSnapshot[strokes.Length];
        for (var i = 0; i < result.Length; i++) result[i] = strokes[i].Snapshot();
        cache.Frames[(frame, progress)] = result;
        return result;
    }
    private int NeighborDrawing(int frame, int step)
    {
        var found = -1;
        // Dictionary order is arbitrary, so the whole map is scanned. It keeps the largest drawn
        // frame below, or the smallest drawn frame above. Example: drawn cels at 2, 7 and 12 with
        // frame 9 give 7 and 12.
        foreach (var (f, cel) in _cels)
        {
            if (cel.Strokes.Count == 0) continue;
            if (step < 0 ? f >= frame : f <= frame) continue;
            if (found >= 0 && (step < 0 ? f <= found : f >= found)) continue;
            found = f;
        }
        return found;
    }

    public NodeId                      Node       => _node;

    public NodeId DeformerNode { get; internal set; } = NodeId.None;

    /// <summary>Total parent transform, plugged in by the containing level.
    /// Null behaves as if there is no parent.</summary>
    internal Func<float, Matrix3x2>? ParentTransformProvider { get; set; }

    /// <summary>Composed parent transform at a frame, including cameras. Includes the container's own position offset.</summary>
    public Matrix3x2 ParentTransformAt(float frame) =>
        ParentTransformProvider?.Invoke(frame) ?? Matrix3x2.Identity;

    /// <summary>Total transform from this layer to the world; the same matrix the engine applies.</summary>
    public Matrix3x2 TotalTransformAt(float frame)
    {
        var (x, y) = OffsetAt(frame);
        // System.Numerics multiplies row vectors, so the layer's own offset applies first and the
        // parent's transform after it. Example: offset (10, 0) under a parent translation of (100,
        // 50) lands at (110, 50).
        return Matrix3x2.CreateTranslation(x, y) * ParentTransformAt(frame);
    }

    /// <summary>Parent container's transform at this frame translate component.</summary>
    public (float x, float y) ParentOffsetAt(float frame)
    {
        var p = ParentTransformAt(frame);
        // M31 and M32 are the translation row of a Matrix3x2.
        return (p.M31, p.M32);
    }

    /// <summary>Total translate component.</summary>
    public (float x, float y) TotalOffsetAt(float frame)
    {
        var m = TotalTransformAt(frame);
        return (m.M31, m.M32);
    }

    /// <summary>
    /// Whether this layer's deformer node is switched off in the graph the layer lives in.
    /// </summary>
    internal bool DeformerBypassed => InGraph && !DeformerNode.IsNone && _graph!.IsAlive(DeformerNode) &&
                                       _graph.HasFlag(DeformerNode, NodeFlags.Disabled);

    internal void AttachNode(NodeGraph graph, NodeId node)
    {
        // Once the node is alive, name and visibility are read from the graph. The local fields
        // are not written into it.
        _graph = graph;
        _node  = node;
    }

    /// <summary>
    /// A node that has died falls back to the local fields.
    /// </summary>
    private bool InGraph => _graph is not null && _graph.IsAlive(_node);

    private string StoredName =>
        InGraph ? _graph!.NameOf(_node) : _name;
    private bool StoredVisible =>
        InGraph ? (_graph!.HasFlag(_node, NodeFlags.Visible)) : _isVisible;

    internal void StoreName(string name)
    {
        if (InGraph) _graph!.SetName(_node, name, false);
        else _name = name;
    }

    internal void StoreVisible(bool visible)
    {
        if (InGraph) _graph!.SetFlag(_node, NodeFlags.Visible, visible, false);
        else _isVisible = visible;
    }

    internal void LeaveGraph()
    {
        if (!InGraph) return;
        // The graph's values are copied out while the node is still alive, so they survive its
        // removal.
        _name      = _graph!.NameOf(_node);
        _isVisible = _graph.HasFlag(_node, NodeFlags.Visible);
    }

    /// <summary>
    /// A pad's pose at a time, added to the rig's own. Null on a layer without a pad.
    /// </summary>
    internal Func<float, RigPose?>? PadRigProvider { get; set; }

    /// <summary>
    /// An offset added to the rig's pose when showing it for editing. Null on a layer that
    /// runs no pad.
    /// </summary>
    internal Func<float, RigPose?>? RigEditOffsetProvider { get; set; }

    /// <summary>
    /// Takes a rig key edit elsewhere; true means it was taken. Null or false keeps the key
    /// on this layer's own rig.
    /// </summary>
    internal Func<int, RigPose, bool>? RigKeyRedirect { get; set; }

    /// <summary>
    /// Which drawing to show at a time in place of the cel at that frame. Null, or a null
    /// answer, is the cel at that frame.
    /// </summary>
    internal Func<float, DrawingDocument?>? DrawingSwapProvider { get; set; }

    /// <summary>
    /// A multiplier on the artwork's own opacity at a time. Null is one.
    /// </summary>
    internal Func<float, float>? PadOpacityProvider { get; set; }

    /// <summary>The artwork's opacity at a time, times the pad's multiplier when there is one.</summary>
    public float OpacityAt(float time) => Opacity * (PadOpacityProvider?.Invoke(time) ?? 1);

    /// <summary>
    /// The deform an animator sees and edits at a frame: the rig's pose there, with the
    /// edit offset added when there is one of the same size.
    /// </summary>
    public RigPose? RigEditPose(int frame)
    {
        var rig = _rig;
        if (rig is null) return null;
        var pose = rig.PoseAt(frame);
        var added = RigEditOffsetProvider?.Invoke(frame);
        // An offset whose length differs from the pose is ignored.
        return added is not null && added.Length == pose.Length ? RigPose.Add(pose, added) : pose;
    }

    /// <summary>True when this layer holds raster frames rather than vector cels.</summary>
    public bool IsRaster { get; private set; }
    /// <summary>
    /// A layer never goes back from raster to vector.
    /// </summary>
    internal void MakeRaster() => IsRaster = true;

    private readonly Dictionary<int, RasterCel> _rasters = new();

    public RasterCel? PeekRaster(int frame) => _rasters.GetValueOrDefault(frame);
    public IReadOnlyList<int> RasterFrames => _rasters.Keys.OrderBy(f => f).ToList();

    public RasterCel Raster(int frame)
    {
        if (_rasters.TryGetValue(frame, out var cel)) return cel;
        cel = new RasterCel();
        cel.AttachHistory(History);
        // A pixel edit can move the bounds, so the cached anchor is cleared.
        cel.Changed += () => { _anchor = null; Changed?.Invoke(); };
        return _rasters[frame] = cel;
    }

    /// <summary>Opens an edit on a frame's raster, sized to the canvas.</summary>
    public RasterEdit BeginRasterEdit(int frame) =>
        new(Raster(frame), Canvas?.Width ?? 1920, Canvas?.Height ?? 1080);

    /// <summary>Writes a stored cel's tiles back into the frame, tile by tile.</summary>
    internal void RestoreRaster(int frame, RasterCel cel)
    {
        var to = Raster(frame);
        // Only the stored tiles are written. Tiles the stored cel lacks keep whatever the frame
        // already holds.
        foreach (var (k, tile) in cel.Tiles) to.SetTile(k, tile.Pixels);
    }

    /// <summary>Lets a frame take another cel's tiles by reference.</summary>
    internal void ShareRaster(int frame, RasterCel source) => Raster(frame).AdoptTiles(source);

    /// <summary>A frame's pixels, shared rather than copied.</summary>
    public RasterCel? CopyRaster(int frame) =>
        HasDrawing(frame) ? PeekRaster(frame)!.Share() : null;

    public void PasteRaster(int frame, RasterCel? source)
    {
        // Null or empty input clears an existing raster without creating one.
        if (source is not { HasPixels: true }) { PeekRaster(frame)?.Clear(); return; }
        Raster(frame).ReplaceWith(source);
    }

    private int HoldRaster(int from, int to)
    {
        var source = -1;
        for (var f = from; f >= 0; f--) if (HasDrawing(f)) { source = f; break; }
        if (source < 0) return 0;
        var filled = 0;
        using (History.Group())
            for (var f = Math.Max(from, source) + (source == from ? 1 : 0); f <= to; f++)
            {
                if (f == source) continue;
                // Every filled frame is replaced from the same source raster.
                Raster(f).ReplaceWith(PeekRaster(source)!);
                filled++;
            }
        return filled;
    }

    public RigData? Rig => _rig;
    public bool     HasRig => _rig is { IsEmpty: false };
    private RigData? _rig;

    public bool ShowDeformers
    {
        get => _showDeformers;
        set
        {
            if (_showDeformers == value) return;
            _showDeformers = value;
            History.Record(new ShowDeformersStep(this, value));
            Changed?.Invoke();
        }
    }

    public bool HasRigKey(int frame) => _rig?.HasKeyAt(frame) == true;

    /// <summary>The frames from the first rig key to the last, where the pose is animated; null with fewer than two keys.</summary>
    public (int First, int Last)? RigKeySpan
        => _rig is { } rig && rig.Keys.Length > 1 ? (rig.Keys[0].Frame, rig.Keys[^1].Frame) : null;

    /// <summary>Restores a rig by value; undo and redo return through here.</summary>
    internal void RestoreRig(RigData? rig, bool showDeformers)
    {
        // This raises no Changed and records nothing; the caller handles both.
        _rig            = rig;
        _showDeformers  = showDeformers;
        ForgetDeformed();
    }

    /// <summary>Replaces the whole rig as one undoable step.</summary>
    public void SetRig(RigData? rig)
    {
        // The comparison is by reference, because every rig edit produces a new RigData. Passing
        // null clears the rig and is recorded.
        if (ReferenceEquals(rig, _rig)) return;
        History.Record(new RigStep(this, _rig, rig));
        _rig            = rig;
        ForgetDeformed();
        Changed?.Invoke();
    }

    /// <summary>
    /// Moves and scales the layer's content along with a transform of the whole sheet:
    /// strokes, rasters, the reference image, motion keys and the rig.
    /// </summary>
    /// <param name="matrix">The transform applied to places.</param>
    /// <param name="scale">The factor applied to sizes and key offsets.</param>
    /// <param name="strokes">What each stroke became, kept across the layers one gesture
    /// moves, so a shared stroke moves once.</param>
    /// <param name="rasters">The same memory for pixels, so shared pixels move once.</param>
    internal void FollowSheet(Matrix3x2 matrix, float scale,
                              Dictionary<Stroke, Stroke> strokes,
                              List<(RasterCel From, RasterCel To)> rasters)
    {
        foreach (var cel in _cels.Values)
        {
            foreach (var stroke in cel.Strokes)
                if (!strokes.ContainsKey(stroke)) strokes[stroke] = stroke.Transformed(matrix);
            cel.ReplaceStrokes(strokes, false);
        }
        foreach (var cel in _rasters.Values)
            cel.ReplaceWith(MovedRaster(cel, matrix, rasters));

        if (Image is { } image)
        {
            var at = Vector2.Transform(new Vector2(image.X, image.Y), matrix);
            // The image position goes through the matrix, and its size is multiplied by scale.
            // Rotation is kept.
            PlaceImage(at.X, at.Y, image.Scale * scale);
        }

        // Keys are scaled but not moved by the matrix. Nothing is recorded at a scale of 1.
        if (scale != 1 && _keys.Count > 0)
            Mutate(() => ScaleKeys(_keys.Values, scale));

        if (Rig is { } rig) SetRig(RigTransform.Transformed(rig, matrix, scale));
    }

    /// <summary>
    /// A raster that shares pixels with one already moved reuses that result, so shared
    /// pixels are transformed once.
    /// </summary>
    private static RasterCel MovedRaster(
        RasterCel raster, Matrix3x2 matrix, List<(RasterCel From, RasterCel To)> done)
    {
        // The list records each raster that has already been moved, so a cel whose pixels are
        // shared with an earlier one reuses that result instead of transforming again.
        foreach (var (from, to) in done)
            if (raster.SharesPixelsWith(from)) return to;
        var moved = RasterTransform.Transformed(raster, matrix);
        // The source is kept through Share because ReplaceWith in the caller swaps the cel's own
        // pixels right after. A later cel that shares the original pixels still matches this
        // entry.
        done.Add((raster.Share(), moved));
        return moved;
    }

    /// <summary>
    /// Scales key positions and their control points, so an eased curve bends the way it bent before.
    /// </summary>
    internal static void ScaleKeys(IEnumerable<MotionKey> keys, float scale)
    {
        foreach (var key in keys)
        {
            key.X = key.X * scale;
            key.Y = key.Y * scale;
            key.ControlX = key.ControlX * scale;
            key.ControlY = key.ControlY * scale;
        }
    }

    /// <summary>Keys a rig pose at the frame, unless a redirect takes the key.</summary>
    public bool SetRigKey(int frame, RigPose pose, Easing easing = Easing.EaseInOut, bool pinRest = false)
    {
        // The pose size is checked before the redirect, so a redirect only ever sees poses that
        // fit this rig.
        if (_rig is null || frame < 0 || pose.Length != _rig.PoseSize) return false;
        // A redirect that takes the key leaves this rig untouched, yet still reports success.
        if (RigKeyRedirect?.Invoke(frame, pose) == true) return true;
        SetRig(_rig.WithKey(frame, pose, easing, pinRest));
        return true;
    }

    /// <summary>Keys a rig pose with its own curve. Same redirect as <see cref="SetRigKey(int, RigPose, Easing, bool)"/>.</summary>
    public bool SetRigKey(int frame, RigPose pose, EaseCurve curve, bool pinRest = false)
    {
        if (_rig is null || frame < 0 || pose.Length != _rig.PoseSize) return false;
        if (RigKeyRedirect?.Invoke(frame, pose) == true) return true;
        SetRig(_rig.WithKey(frame, pose, curve, pinRest));
        return true;
    }

    public bool SetRigCurve(int frame, EaseCurve curve)
    {
        if (_rig?.WithKeyCurve(frame, curve) is not { } rig) return false;
        SetRig(rig);
        return true;
    }

    public bool RemoveRigKey(int frame)
    {
        if (_rig?.WithoutKey(frame) is not { } rig) return false;
        SetRig(rig);
        return true;
    }

    /// <summary>Every pose key dropped, the bind intact: the rig drops back to its
    /// rest state and the layer draws where it was drawn. One undoable edit.</summary>
    public void ClearRigKeys()
    {
        if (_rig is { Keys.Length: > 0 }) SetRig(_rig.WithoutKeys());
    }

    /// <summary>The strokes on screen at a frame. Pass deformed = false only to ask
    /// where the artwork rests.</summary>
    public StrokeSnapshot[] Snapshot(int frame, bool deformed) => Snapshot((float)frame, deformed);

    /// <summary>The strokes on screen at a time.</summary>
    public StrokeSnapshot[] Snapshot(float time, bool deformed)
    {
        // The whole frame the time falls in; a pad may swap in another drawing.
        var frame  = (int)MathF.Floor(time + 0.0001f);
        var swap   = DrawingSwapProvider?.Invoke(time);
        var cel    = swap ?? PeekCel(frame);
        var palette = LinkedPalette;

        // This check runs after the swap, so swapping in an empty drawing hides the artwork.
        if (cel is not { Strokes.Count: > 0 }) return [];

        // A pad's shape, when it gives one, replaces the drawing.
        if (ShapedSnapshot(time, cel, palette) is { } shaped) return shaped;

        // Between whole frames of a layer without a rig, an eased in-between is drawn
        // instead when enabled. Never under a pad's swap.
        if (swap is null && time - frame > 0.0001f && _rig is not { IsEmpty: false }
            && (InbetweenEnabled?.Invoke() ?? false)
            && InbetweenAt(frame, time - frame, palette) is { } morphed) return morphed;

        var rig  = _rig;
        // When the rest state is asked for, or the rig is missing, empty or bypassed, the cel is
        // returned as drawn.
        if (!deformed || rig is null || rig.IsEmpty || DeformerBypassed) return cel.Snapshot(palette);

        var pose = rig.PoseAt(time);

        // A pad's pose adds to the rig's own.
        var pad = PadRigProvider?.Invoke(time) is { } p && p.Length == pose.Length ? p : null;
        if (pad is not null) pose = RigPose.Add(pose, pad);
        // A zero pose returns the undeformed cel and skips the cache.
        if (pose.IsZero) return cel.Snapshot(palette);

        // The caches are shared across render callers, so lookup and build happen under one lock.
        lock (_deformLock)
        {
            _deformedFrames ??= new();
            // The cache is cleared all at once when it passes the bound rather than evicted entry
            // by entry, so memory stays bounded during a long scrub.
            if (_deformedFrames.Count > MaxDeformedFrames) _deformedFrames.Clear();

            // The unresolved snapshot is the cache identity and the palette is applied afterwards.
            // A palette edit therefore re-resolves colours without deforming the mesh again.
            var source = cel.Snapshot();
            // Sixty-fourths, not thousandths: a pose that changes a pixel changes far
            // more than a thousandth of a frame, and two different poses sharing a key
            // would serve each other the wrong picture.
            var key    = (int)MathF.Round(time * 64);
            // An entry is reused only when the same source snapshot array and the same pose
            // produced it. A stale entry under the same key is rebuilt in place. Example: time 2.5
            // maps to key 160.
            if (!_deformedFrames.TryGetValue(key, out var frame2)
                || !ReferenceEquals(frame2.Source, source)
                || !frame2.Pose.SameAs(pose))
            {
                frame2 = new(source, pose, DeformCel(cel, rig, pose));
                _deformedFrames[key] = frame2;
            }
            return frame2.Resolve(palette);
        }
    }

    /// <summary>
    /// Off means every frame shows its own drawing; the author switches a drawn layer's
    /// inbetweens on where they are wanted.
    /// </summary>
    internal Func<bool>? InbetweenEnabled { get; set; }

    /// <summary>Whether the inbetweens come on by themselves: for a vector layer whose node is in
    /// <paramref name="graph"/> and drawn (not bypassed), whenever a time between whole frames is asked for.</summary>
    internal bool IsInbetweenAuto(NodeGraph graph) =>
        !IsRaster && graph.IsAlive(_node) && !graph.HasFlag(_node, NodeFlags.Disabled);

    private const int MaxInbetweens = 64;
    private const int MaxInbetweenInstants = 192;
    private Dictionary<int, Inbetween>? _inbetweens;

    private StrokeSnapshot[]? InbetweenAt(int frame, float sub, Palette? palette)
    {
        var A = PeekCel(frame);
        var B = PeekCel(frame + 1);
        // No in-between is drawn when either side is missing or empty, or when both cels hold the
        // very same stroke objects (a hold).
        if (A is null || B is null || A.Strokes.Count == 0 || B.Strokes.Count == 0 || SameStrokes(A.Strokes, B.Strokes)) return null;
        // Progress is quantized to sixty-fourths. Example: sub 0.25 gives key 16 and draws at
        // 16/64. Any sub under 1/128 rounds to 0 and falls back to the cel itself.
        var key = (int)MathF.Round(sub * 64f);
        if (key <= 0) return null;

        lock (_deformLock)
        {
            _inbetweens ??= new();
            // Pairs are keyed by their first frame. The whole cache is cleared past the bound.
            if (_inbetweens.Count > MaxInbetweens) _inbetweens.Clear();
            var snapshot = A.Snapshot();
            var target   = B.Snapshot();
            // The plan is rebuilt only when either cel's snapshot array has been replaced.
            // Otherwise the plan and the instants drawn so far are kept.
            if (!_inbetweens.TryGetValue(frame, out var cached) || !ReferenceEquals(cached.A, snapshot) || !ReferenceEquals(cached.B, target))
                _inbetweens[frame] = cached = new(snapshot, target,
                    MorphPlan.Build(A.Strokes, B.Strokes, MorphOptions.Default));
            if (cached.Plan.IsEmpty) return null;

            (Guid, int)? stamp = palette is null ? null : (palette.Id, palette.Version);
            // A new palette, or a new version of the same palette, changes colours but not shapes.
            // Only the resolved instants are dropped; the plan stays.
            if (cached.PaletteStamp != stamp) { cached.Instants.Clear(); cached.PaletteStamp = stamp; }
            if (cached.Instants.TryGetValue(key, out var hit)) return hit;
            if (cached.Instants.Count > MaxInbetweenInstants) cached.Instants.Clear();

            // Every time within the same sixty-fourth shares this result.
            var strokes = cached.Plan.At(key / 64f);
            var result  = new StrokeSnapshot[strokes.Length];
            for (var i = 0; i < result.Length; i++)
            {
                var snap = strokes[i].Snapshot();
                result[i] = palette is null ? snap : palette.Resolve(snap);
            }
            cached.Instants[key] = result;
            return result;
        }
    }

    internal static bool SameStrokes(IReadOnlyList<Stroke> a, IReadOnlyList<Stroke> b)
    {
        if (a.Count != b.Count) return false;
        for (var i = 0; i < a.Count; i++) if (!ReferenceEquals(a[i], b[i])) return false;
        return true;
    }

    private StrokeSnapshot[] DeformCel(DrawingDocument cel, RigData rig, RigPose pose)
    {
        _celRigs ??= new();
        // Erasers are left out of the rig, and the rig is rebuilt when the rig data or the
        // remaining stroke list changes.
        var strokes = cel.Strokes.Where(s => !s.IsEraser).ToList();
        if (!_celRigs.TryGetValue(cel, out var built)
            || !ReferenceEquals(built.Data, rig)
            || !built.Sources.SequenceEqual(strokes))
        {
            built = new(rig, strokes, new(strokes, rig, null));
            _celRigs[cel] = built;
        }
        built.Rig.ApplyPose(pose);

        // The result has one entry per stroke in drawing order. Erasers, and anything the rig did
        // not move, come out at rest.
        var result = new StrokeSnapshot[cel.Strokes.Count];
        for (var i = 0; i < result.Length; i++)
        {
            var s = cel.Strokes[i];
            result[i] = built.Rig.Preview.TryGetValue(s, out var moved) ? moved.Snapshot() : s.Snapshot();
        }
        return result;
    }

    private void ForgetDeformed()
    {
        ForgetShaped();
        // Shaped frames sit under their own lock, and the rest under the deform lock, matching the
        // locks their readers take.
        lock (_deformLock) { _deformedFrames = null; _celRigs = null; ForgetProbe(); }
    }

    /// <summary>
    /// Writes the rig's deformation into the drawings of every frame in the range and drops
    /// the rig, as one undoable group. Returns the number of frames baked.
    /// </summary>
    public int BakeRig(int from, int to)
    {
        if (_rig is not { IsEmpty: false }) return 0;
        var baked = 0;
        using (History.Group())
        {
            for (var f = from; f <= to; f++)
            {
                if (!HasDrawing(f)) continue;
                var cel       = PeekCel(f)!;
                // The rig must still be set while snapshots are taken; it is dropped only after
                // the loop.
                var snapshots = Snapshot(f, true);
                var strokes   = new Stroke[snapshots.Length];
                for (var i = 0; i < strokes.Length; i++) strokes[i] = FromSnapshot(snapshots[i]);
                cel.ReplaceWith(strokes);
                baked++;
            }
            // The rig is dropped even when no frame in the range was drawn.
            SetRig(null);
        }
        return baked;
    }

    private static Stroke FromSnapshot(StrokeSnapshot s)
    {
        var stroke = new Stroke(s.Color, s.Size, s.IsEraser, s.Fill, s.FillColor, s.Outline,
                                s.SwatchId, s.FillSwatchId, s.Closed, s.Style, s.Art, s.Shade);
        foreach (var point in s.Points) stroke.Add(point);
        stroke.Seal();
        return stroke;
    }

    /// <summary>
    /// What an in-between is drawn between, the plan that draws it, and the instants
    /// already drawn. Nothing mutates a snapshot; the cel stores a fresh one per change.
    /// </summary>
    private sealed class Inbetween(StrokeSnapshot[] A, StrokeSnapshot[] B, MorphPlan plan)
    {
        public StrokeSnapshot[] A { get; } = A;
        public StrokeSnapshot[] B { get; } = B;
        public MorphPlan Plan { get; } = plan;
        public Dictionary<int, StrokeSnapshot[]> Instants { get; } = [];
        public (Guid, int)? PaletteStamp { get; set; }
    }

    /// <summary>
    /// Fills the buffer with a pad's outline points at a time and says how they split into
    /// strokes and which drawing they shape.
    /// </summary>
    internal delegate PadShapeResult ShapeProvider(
        float time, Vector2[] buffer, out PadShapeLayout layout);

    private const int MaxShapedFrames = 512;
    private readonly object _shapeLock = new();
    private Vector2[]? _shapeBuffer;
    private Dictionary<int, ShapedFrame>? _shapedFrames;
    private sealed record ShapedFrame(
        StrokeSnapshot[] Template, Vector2[] Points, StrokeSnapshot[] Result);

    /// <summary>The drawing with its strokes laid on the pad's outline points: null when the
    /// provider has nothing to say, empty when it says the artwork is hidden.</summary>
    private StrokeSnapshot[]? ShapedSnapshot(float time, DrawingDocument cel, Palette? palette)
    {
        if (PadShapeProvider is not { } provider) return null;

        lock (_shapeLock)
        {
            // The buffer is reused across calls under this lock, which is why its points are
            // copied out before being cached.
            _shapeBuffer ??= new Vector2[1024];
            var shape  = provider(time, _shapeBuffer, out var layout);
            if (shape is PadShapeResult.None) return null;       // nothing said: the cel as it stands
            if (shape is PadShapeResult.Hidden) return [];
            var template = (layout.Template ?? cel).Snapshot(palette);

            _shapedFrames ??= new();
            if (_shapedFrames.Count > MaxShapedFrames) _shapedFrames.Clear();
            var key = (int)MathF.Round(time * 64);
            if (_shapedFrames.TryGetValue(key, out var frame)
                && ReferenceEquals(frame.Template, template) && Same(frame.Points, _shapeBuffer, layout.Count))
                return frame.Result;

            var points = new Vector2[layout.Count];
            Array.Copy(_shapeBuffer, points, layout.Count);
            var shaped = Shaped(template, points, layout.Strokes);
            _shapedFrames[key] = new(template, points, shaped);
            return shaped;
        }
    }

    /// <summary>Lays the points onto the template's non-eraser strokes in order, by the
    /// per-stroke counts when given, otherwise all of them onto the first.</summary>
    private static StrokeSnapshot[] Shaped(StrokeSnapshot[] template, Vector2[] points, int[]? strokes)
    {
        var result = new List<StrokeSnapshot>(strokes?.Length ?? 1);
        var at = 0;
        foreach (var stroke in template)
        {
            if (stroke.IsEraser) continue;
            // Example: template strokes [S1, eraser, S2] with counts [3, 4] and 7 points put S1 on
            // points 0–2 and S2 on points 3–6. With no counts, every point goes onto the first
            // non-eraser stroke.
            var n = strokes is null ? points.Length : result.Count < strokes.Length ? strokes[result.Count] : 0;
            // Processing stops at a non-positive count or at a count that runs past the points.
            // Any later strokes are dropped.
            if (n <= 0 || at + n > points.Length) break;
            result.Add(Shaped(stroke, points.AsSpan(at, n)));
            at += n;
            if (strokes is null) break;
        }
        return result.ToArray();
    }

    /// <summary>One stroke's style on new points; a filled stroke is drawn closed.</summary>
    private static StrokeSnapshot Shaped(StrokeSnapshot template, ReadOnlySpan<Vector2> points)
    {
        var shaped = new StrokePoint[points.Length];
        for (var i = 0; i < points.Length; i++)
            shaped[i] = new StrokePoint(points[i].X, points[i].Y, 1f, false, null);
        return template with { Points = new PointSlice(shaped, shaped.Length), Closed = template.Closed || template.Fill };
    }

    private static bool Same(Vector2[] cached, Vector2[] buffer, int count)
    {
        // A different point count is a miss even when the first points agree.
        if (cached.Length != count) return false;
        for (var i = 0; i < count; i++)
            if (cached[i] != buffer[i]) return false;
        return true;
    }

    private void ForgetShaped() { lock (_shapeLock) _shapedFrames = null; }

    private sealed record CelRig(RigData Data, List<Stroke> Sources, DeformRig Rig);
    private Dictionary<DrawingDocument, CelRig>? _celRigs;

    /// <summary>
    /// Stroke snapshots keyed by time as well as the exact pose: a hold replays the same
    /// pose across its frames, and every frame was paying the full mesh and vertex deform
    /// again. Bounded: the cache is cleared when it grows past this.
    /// </summary>
    private const int MaxDeformedFrames = 512;

    private sealed class DeformedFrame(StrokeSnapshot[] source, RigPose pose, StrokeSnapshot[] raw)
    {
        private StrokeSnapshot[] _raw      = raw;
        private StrokeSnapshot[]? _resolved;
        private Guid _paletteId;
        /// <summary>
        /// With −1 and no resolved array, the first Resolve with a palette always computes.
        /// </summary>
        private int  _paletteVersion = -1;
        public StrokeSnapshot[] Source { get; } = source;
        public RigPose Pose { get; }   = pose;
        public StrokeSnapshot[] Resolve(Palette? palette)
        {
            if (palette is null) return _raw;
            // Resolution is redone only when the palette or its version changes; the deformed
            // shape is kept.
            if (_resolved is not null && _paletteId == palette.Id && _paletteVersion == palette.Version) return _resolved;

            var result = new StrokeSnapshot[_raw.Length];
            for (var i = 0; i < result.Length; i++) result[i] = palette.Resolve(_raw[i]);
            _resolved        = result;
            _paletteId       = palette.Id;
            _paletteVersion  = palette.Version;
            return result;
        }
    }
    private Dictionary<int, DeformedFrame>? _deformedFrames;

    private sealed class RigStep(Layer layer, RigData? before, RigData? after) : IUndoStep
    {
        /// <summary>
        /// Rig steps are charged a flat 256 however large the rig is.
        /// </summary>
        public long Cost => StepOverhead + 256;

        public void Undo() => Apply(before);
        public void Redo() => Apply(after);

        private void Apply(RigData? rig)
        {
            layer._rig = rig;
            layer.ForgetDeformed();
            layer.Changed?.Invoke();
        }
    }

    private sealed class ShowDeformersStep(Layer layer, bool shown) : IUndoStep
    {
        public long Cost => StepOverhead;

        public void Undo() => Apply(!shown);
        public void Redo() => Apply(shown);

        private void Apply(bool value)
        {
            layer._showDeformers = value;
            layer.Changed?.Invoke();
        }
    }

    private sealed class LockStep(Layer layer, bool locked) : IUndoStep
    {
        public long Cost => StepOverhead;
        public void Undo() => Apply(!locked);
        public void Redo() => Apply(locked);

        private void Apply(bool value)
        {
            layer._isLocked = value;
            layer.Changed?.Invoke();
        }
    }

    /// <summary>The library before and after a change; undo puts back the one, redo the other.</summary>
    private sealed class LibraryStep(Layer layer, LibraryDrawing[] before, LibraryDrawing[] after) : IUndoStep
    {
        /// <summary>
        /// Each library drawing is charged 32.
        /// </summary>
        public long Cost => 48 + (before.Length + after.Length) * 32;
        public void Undo() => layer.RestoreDrawingLibrary(before);
        public void Redo() => layer.RestoreDrawingLibrary(after);
    }

    // Look edits within one group, or in quick succession, merge into one step.
    private sealed class LookStep : IUndoStep
    {
        private const double LookCoalesceMs = 700;
        private readonly Layer _layer;
        private readonly LayerLook _before;
        private LayerLook _after;
        private long _stamp = Environment.TickCount64;

        public LookStep(Layer layer, LayerLook before, LayerLook after) { _layer = layer; _before = before; _after = after; }

        public long Cost => 112;
        public void Undo() => Apply(_before);
        public void Redo() => Apply(_after);
        private void Apply(LayerLook look) { _layer._look = look; _layer.Changed?.Invoke(); }

        /// <summary>
        /// Inside a group, edits always merge. Outside one, they merge only when they come within
        /// 700 ms of the last merged edit, because the stamp advances. The first before survives,
        /// so a slider drag undoes in one step.
        /// </summary>
        public bool TryMerge(IUndoStep next, bool inGroup)
        {
            if (next is not LookStep s || s._layer != _layer) return false;
            if (!inGroup && s._stamp - _stamp > LookCoalesceMs) return false;
            _after = s._after;
            _stamp = s._stamp;
            return true;
        }
    }
}
