namespace AppAnimation2d.Core;

/// <summary>
/// The drawing itself: an ordered list of strokes (index 0 is bottom-most, the last is top-most) with a
/// command-based undo/redo history. Snapshots can be resolved through a palette.
/// </summary>
public sealed class DrawingDocument
{
    private List<Stroke> _strokes = new();
    private History _history = new();

    private StrokeSnapshot[]? _snapshot;
    private int _resolvedVersion = -1;
    private StrokeSnapshot[]? _resolved;
    private StrokeSnapshot[]? _resolvedSource;
    private Guid _resolvedPalette;

    /// <summary>The strokes in stacking order, index 0 first (bottom-most).</summary>
    public IReadOnlyList<Stroke> Strokes => _strokes;

    /// <summary>Fires after every committed change, and after undo/redo.</summary>
    public event Action? Changed;

    /// <summary>Invalidates caches and raises <see cref="Changed"/>; called by the history steps.</summary>
    private void Touch()
    {
        // Dropping the snapshot also invalidates the resolved cache, which is keyed on the
        // snapshot array's reference.
        _snapshot = null;
        Changed?.Invoke();
    }

    /// <summary>Replaces the history this document records into.</summary>
    internal void AttachHistory(History history) => _history = history;

    public bool CanUndo => _history.CanUndo;
    public bool CanRedo => _history.CanRedo;

    public void Undo() => _history.Undo();
    public void Redo() => _history.Redo();

    /// <summary>
    /// Adds the stroke topmost within its own art layer — at the art layer's end of the stroke order,
    /// below any higher layer.
    /// </summary>
    public void Add(Stroke stroke)
    {
        // Every path that puts a stroke into the list seals it first.
        stroke.Seal();
        var index = ArtInsertIndex(stroke.Art);
        _strokes.Insert(index, stroke);
        _history.Record(new InsertStep(this, index, new[] { stroke }));
        Touch();
    }

    /// <summary>
    /// Adds several strokes, each within its own art layer, without perturbing the relative order of
    /// anything already in the document.
    /// </summary>
    public void AddRange(IEnumerable<Stroke> strokes)
    {
        // Materialized once because the items are enumerated several times below.
        var items = strokes.ToArray();
        if (items.Length == 0)
        {
            return;
        }

        foreach (var stroke in items)
        {
            stroke.Seal();
        }

        // Mixed arts: rebuild the order wholesale.
        if (!SameArt(items))
        {
            // Existing strokes go first so the stable sort in ReplaceWith keeps their relative
            // order and puts each new stroke at the top of its own art band.
            var ordered = _strokes.Concat(items).ToArray();
            ReplaceWith(ordered);
            return;
        }

        // All items share one art, so one insert index covers the whole block and undo is a single
        // RemoveRange.
        var index = ArtInsertIndex(items[0].Art);
        _strokes.InsertRange(index, items);
        _history.Record(new InsertStep(this, index, items));
        Touch();
    }

    /// <summary>Replaces the whole drawing in one history step; used by the grouper and selection ops.</summary>
    public void ReplaceWith(IEnumerable<Stroke> strokes)
    {
        var after = ArtOrdered(strokes);
        foreach (var stroke in after)
        {
            stroke.Seal();
        }

        var before = _strokes.ToArray();
        // This copy keeps _strokes separate from the array held by the SetStep.
        _strokes = after.ToList();
        _history.Record(new SetStep(this, before, after));
        Touch();
    }

    /// <summary>
    /// Swaps individual strokes in place (keys are the current instances, values their replacements);
    /// strokes not in the map are untouched. All swaps form one history step, which may coalesce with
    /// the previous one when <paramref name="coalesce"/> is set.
    /// </summary>
    public void ReplaceStrokes(IReadOnlyDictionary<Stroke, Stroke> map, bool coalesce = false)
    {
        var changes = new List<(int Index, Stroke Before, Stroke After)>();
        for (var i = 0; i < _strokes.Count; i++)
        {
            // Matching uses the dictionary's key comparer, so every position holding a key is
            // swapped.
            if (map.TryGetValue(_strokes[i], out var after))
            {
                after.Seal();
                changes.Add((i, _strokes[i], after));
                _strokes[i] = after;
            }
        }

        if (changes.Count > 0)
        {
            _history.Record(new ReplaceStep(this, changes.ToArray(), coalesce));
        }

        // Changed fires even when no stroke in the map matched; only the history entry is skipped.
        Touch();
    }

    /// <summary>Removes the given strokes as one history step.</summary>
    public void RemoveStrokes(IEnumerable<Stroke> strokes)
    {
        var set = strokes.ToHashSet();
        if (set.Count == 0)
        {
            return;
        }

        var removed = new List<(int Index, Stroke Stroke)>();
        for (var i = 0; i < _strokes.Count; i++)
        {
            if (set.Contains(_strokes[i]))
            {
                removed.Add((i, _strokes[i]));
            }
        }

        if (removed.Count == 0)
        {
            return;
        }

        // Positions were recorded above against the unmodified list, which RemoveStep.Redo relies
        // on.
        _strokes.RemoveAll(set.Contains);
        _history.Record(new RemoveStep(this, removed.ToArray()));
        Touch();
    }

    /// <summary>Moves the given strokes to the end (top) or start (bottom) of the order, then re-bands by art layer.</summary>
    public void Reorder(IEnumerable<Stroke> strokes, bool toFront)
    {
        var set = strokes.ToHashSet();
        if (set.Count == 0)
        {
            return;
        }

        var before = _strokes.ToArray();
        var moved = _strokes.Where(set.Contains).ToList();
        var rest = _strokes.Where(s => !set.Contains(s)).ToList();
        // After ArtOrdered, "front" means the top of each stroke's own art band, never above a
        // higher layer.
        var reordered = toFront ? rest.Concat(moved).ToList() : moved.Concat(rest).ToList();
        _strokes = ArtOrdered(reordered).ToList();
        _history.Record(new SetStep(this, before, _strokes.ToArray()));
        Touch();
    }

    public void Clear()
    {
        if (_strokes.Count == 0)
        {
            return;
        }

        var before = _strokes.ToArray();
        _strokes = new List<Stroke>();
        _history.Record(new SetStep(this, before, Array.Empty<Stroke>()));
        Touch();
    }

    /// <summary>The bounding box of all drawn (non-eraser) stroke points; null on an empty drawing.</summary>
    public Box? Bounds()
    {
        // The any flag, not the sentinels, decides the result, so point-less strokes and
        // eraser-only drawings give null.
        var minX = float.MaxValue;
        var minY = float.MaxValue;
        var maxX = float.MinValue;
        var maxY = float.MinValue;
        var any = false;
        foreach (var stroke in _strokes)
        {
            if (stroke.IsEraser)
            {
                continue;
            }

            foreach (var point in stroke.Snapshot().Points)
            {
                any = true;
                minX = MathF.Min(minX, point.X);
                maxX = MathF.Max(maxX, point.X);
                minY = MathF.Min(minY, point.Y);
                maxY = MathF.Max(maxY, point.Y);
            }
        }

        return any ? new Box(minX, minY, maxX, maxY) : null;
    }

    /// <summary>Stroke snapshots in draw order, computed once per edit and shared by all callers.</summary>
    public StrokeSnapshot[] Snapshot() =>
        _snapshot ??= _strokes.Select(s => s.Snapshot()).ToArray();

    /// <summary>
    /// Snapshots resolved through <paramref name="palette"/>, cached per (source snapshots, palette,
    /// palette version). <paramref name="palette"/> null returns the unresolved snapshots.
    /// </summary>
    public StrokeSnapshot[] Snapshot(Palette? palette)
    {
        var raw = Snapshot();
        if (palette == null)
        {
            return raw;
        }

        // The raw array is rebuilt only after Touch clears it, so a reference match means no edit
        // since the last resolve. The palette Id and Version then catch a palette swap or a
        // palette edit.
        if (_resolved != null && _resolvedSource == raw && _resolvedPalette == palette.Id
            && _resolvedVersion == palette.Version)
        {
            return _resolved;
        }

        var resolved = new StrokeSnapshot[raw.Length];
        var any = false;
        for (var i = 0; i < raw.Length; i++)
        {
            resolved[i] = palette.Resolve(raw[i]);
            any |= !ReferenceEquals(resolved[i], raw[i]);
        }

        // When the palette changed nothing, the raw array itself is cached and returned, so
        // callers comparing by reference see the same array as the unresolved Snapshot().
        _resolved = any ? resolved : raw;
        _resolvedSource = raw;
        _resolvedPalette = palette.Id;
        _resolvedVersion = palette.Version;
        return _resolved;
    }

    /// <summary>
    /// Swaps each given original stroke for its pieces, in the original's place, as one history step.
    /// </summary>
    public void SplitStrokes(IReadOnlyList<StrokeCut> cuts)
    {
        if (cuts.Count == 0)
        {
            return;
        }

        var cutMap = new Dictionary<Stroke, Stroke[]>(cuts.Count);
        foreach (var cut in cuts)
        {
            // If one original appears in several cuts, the last cut's pieces win.
            cutMap[cut.Original] = cut.Pieces;
        }

        var before = _strokes.ToArray();
        var after = new List<Stroke>(before.Length + cuts.Count);
        foreach (var stroke in before)
        {
            if (cutMap.TryGetValue(stroke, out var pieces))
            {
                after.AddRange(pieces);
            }
            else
            {
                after.Add(stroke);
            }
        }

        foreach (var stroke in after)
        {
            stroke.Seal();
        }

        _strokes = after;
        // The step gets its own array, not the list now held in _strokes.
        _history.Record(new SetStep(this, before, after.ToArray()));
        Touch();
    }

    /// <summary>Whether any stroke of the drawing is on the given art layer.</summary>
    public bool HasArt(ArtLayer art)
    {
        foreach (var stroke in _strokes)
        {
            if (stroke.Art == art)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Moves the given strokes to <paramref name="art"/> as one history step; strokes already on that
    /// layer are skipped.
    /// </summary>
    public void MoveToArt(IEnumerable<Stroke> strokes, ArtLayer art)
    {
        var lines = strokes.Where(s => s.Art != art).ToHashSet();
        if (lines.Count == 0)
        {
            return;
        }

        var rest = _strokes.Where(s => !lines.Contains(s));
        var moved = _strokes.Where(lines.Contains).Select(s => s.Derive(art: art));
        var reordered = new List<Stroke>();
        reordered.AddRange(rest);
        // Moved strokes come after the rest, so the stable sort places them at the top of the
        // target band in their original relative order.
        reordered.AddRange(moved);
        ReplaceWith(reordered);
    }

    /// <summary>
    /// Splits every filled, non-eraser stroke on the line layer into a no-outline copy on the color
    /// layer plus, when it has an outline, a no-fill copy on the line layer. Returns whether anything
    /// changed.
    /// </summary>
    public bool SplitLineAndColor()
    {
        // Each stroke yields at most two, hence the doubled capacity.
        var resolved = new List<Stroke>(_strokes.Count * 2);
        var any = false;
        foreach (var stroke in _strokes)
        {
            if (stroke.Art != ArtLayer.Line || stroke.IsEraser || !stroke.Fill)
            {
                resolved.Add(stroke);
                continue;
            }

            any = true;
            resolved.Add(stroke.Derive(outline: false, art: ArtLayer.Color));
            if (stroke.Outline)
            {
                resolved.Add(stroke.Derive(fill: false, art: ArtLayer.Line));
            }
        }

        if (any)
        {
            ReplaceWith(resolved);
        }

        return any;
    }

    /// <summary>
    /// Where a stroke of this art belongs in the order: after the last stroke of equal or lower rank,
    /// so each art layer keeps its contiguous band below the higher ones.
    /// </summary>
    private int ArtInsertIndex(ArtLayer art)
    {
        var rank = ArtLayers.Rank(art);
        var i = _strokes.Count;
        // Steps back over strokes of higher rank only. For example, ranks [0,0,1,1] and a new
        // rank-0 stroke give index 2.
        while (i > 0 && ArtLayers.Rank(_strokes[i - 1].Art) > rank)
        {
            i--;
        }

        return i;
    }

    private static bool SameArt(Stroke[] items)
    {
        for (var i = 1; i < items.Length; i++)
        {
            if (items[i].Art != items[0].Art)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Stable re-sort by art: each layer becomes its contiguous band, lowest first.</summary>
    private static Stroke[] ArtOrdered(IEnumerable<Stroke> strokes) =>
        strokes.OrderBy(s => ArtLayers.Rank(s.Art)).ToArray();

    /// <summary>The stored stroke, plus reference slack for the edited list's backing array.</summary>
    private const int StepOverhead = 48;
    private const int Reference = 8;

    // Replace steps folding into the previous one within the window is what makes a continuous drag
    // record as one entry; discrete, slower edits stay separate.
    private const double CoalesceMs = 700;

    /// <summary>Strokes inserted at <c>_strokes[Index..]</c>.</summary>
    private sealed class InsertStep(DrawingDocument doc, int index, Stroke[] items) : IUndoStep
    {
        /// <summary>
        /// Example: inserting 3 strokes costs 48 + 3 × 8 = 72.
        /// </summary>
        public long Cost => StepOverhead + items.Length * Reference;
        /// <summary>
        /// Valid only while the list is exactly as the insert left it; the history replays steps in
        /// order to keep it so.
        /// </summary>
        public void Undo() { doc._strokes.RemoveRange(index, items.Length); doc.Touch(); }
        public void Redo() { doc._strokes.InsertRange(index, items); doc.Touch(); }
    }

    /// <summary>Strokes removed, each with the index it was removed from.</summary>
    private sealed class RemoveStep(DrawingDocument doc, (int Index, Stroke Stroke)[] removed) : IUndoStep
    {
        /// <summary>
        /// The extra 4 per entry accounts for the stored int index.
        /// </summary>
        public long Cost => StepOverhead + removed.Length * (Reference + 4);

        public void Undo()
        {
            // Indices were taken against the list before removal, so inserting in ascending order
            // restores it. For example, removing b and d from [a,b,c,d] records 1 and 3; inserting
            // b at 1 and then d at 3 gives back [a,b,c,d].
            foreach (var (index, stroke) in removed)
            {
                doc._strokes.Insert(index, stroke);
            }

            doc.Touch();
        }

        public void Redo()
        {
            // Remove from the end so earlier indices stay valid.
            for (var i = removed.Length - 1; i >= 0; i--)
            {
                doc._strokes.RemoveAt(removed[i].Index);
            }

            doc.Touch();
        }
    }

    /// <summary>In-place swaps of individual strokes, each with its original position.</summary>
    private sealed class ReplaceStep(DrawingDocument doc, (int Index, Stroke Before, Stroke After)[] items, bool coalesce)
        : IUndoStep
    {
        private readonly DrawingDocument _doc = doc;
        private readonly bool _coalesce = coalesce;
        private (int Index, Stroke Before, Stroke After)[] _items = items;
        /// <summary>
        /// TickCount64 counts milliseconds, the same unit as CoalesceMs.
        /// </summary>
        private long _stamp = Environment.TickCount64;

        /// <summary>
        /// The extra 12 per entry is the int index (4) plus the second stroke reference (8).
        /// </summary>
        public long Cost => StepOverhead + _items.Length * (Reference + 12);

        public void Undo()
        {
            foreach (var (index, before, _) in _items)
            {
                _doc._strokes[index] = before;
            }

            _doc.Touch();
        }

        public void Redo()
        {
            foreach (var (index, _, after) in _items)
            {
                _doc._strokes[index] = after;
            }

            _doc.Touch();
        }

        public bool TryMerge(IUndoStep next, bool inGroup)
        {
            // Only the incoming step's coalesce flag matters; the earlier step's own flag is never
            // checked.
            if (next is not ReplaceStep other || other._doc != _doc || !other._coalesce)
            {
                return false;
            }

            // Outside a group only steps within the coalesce window fold together.
            if (!inGroup && other._stamp - _stamp > CoalesceMs)
            {
                return false;
            }

            // Adopt the later after-state while keeping the original before-state.
            if (other._items.Length != _items.Length)
            {
                return false;
            }

            for (var i = 0; i < _items.Length; i++)
            {
                if (other._items[i].Index != _items[i].Index)
                {
                    return false;
                }
            }

            for (var i = 0; i < _items.Length; i++)
            {
                _items[i] = (_items[i].Index, _items[i].Before, other._items[i].After);
            }

            // Advancing the stamp measures the window from the latest merged step, so a drag keeps
            // folding as long as no gap between steps exceeds CoalesceMs.
            _stamp = other._stamp;
            return true;
        }
    }

    /// <summary>A wholesale replacement of the strokes list (transforms, combine/split, order, clear).</summary>
    private sealed class SetStep(DrawingDocument doc, Stroke[] before, Stroke[] after) : IUndoStep
    {
        public long Cost => StepOverhead + (before.Length + after.Length) * Reference;
        /// <summary>
        /// The recorded arrays are copied into a fresh list, so later edits to _strokes never alter
        /// the step's before or after state.
        /// </summary>
        public void Undo() { doc._strokes = before.ToList(); doc.Touch(); }
        public void Redo() { doc._strokes = after.ToList(); doc.Touch(); }
    }
}
