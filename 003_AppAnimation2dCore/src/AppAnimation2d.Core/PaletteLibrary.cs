namespace AppAnimation2d.Core;

/// <summary>Every palette in the library and the folders holding them — the single source of
/// colours the UI edits. Adding, renaming or removing a swatch propagates through the palette's
/// family so variants stay aligned, while renaming a palette or changing a swatch's colour
/// touches only that palette. Edits are recorded for undo.</summary>
public sealed class PaletteLibrary
{
    /// <summary>
    /// Merge window in milliseconds between consecutive keyed edits, measured from the latest
    /// merged edit, so a continuous drag keeps extending one undo step.
    /// </summary>
    private const double CoalesceMs = 700;

    private readonly List<Palette> _palettes = new();
    private readonly List<PaletteFolder> _folders = new();
    /// <summary>
    /// Swatch ids come from one counter across the whole library, so an id names the same colour
    /// slot in every variant of a family.
    /// </summary>
    private int _nextSwatchId = 1;
    private History? _history;

    public IReadOnlyList<Palette> Palettes => _palettes;
    public IReadOnlyList<PaletteFolder> Folders => _folders;

    /// <summary>Bumps on every change, so lazily built copies can tell they are stale.</summary>
    public int Revision { get; private set; }

    public event Action? Changed;

    internal void AttachHistory(History history) => _history = history;

    public Palette? Find(Guid? id)
    {
        if (id is not { } guid)
            return null;
        foreach (var palette in _palettes)
            if (palette.Id == guid)
                return palette;
        return null;
    }

    /// <summary>The alternatives of one colour family, in library order.</summary>
    public IEnumerable<Palette> Variants(Guid family) => _palettes.Where(p => p.Family == family);

    /// <summary>Adds a palette from raw colours.</summary>
    public Palette Create(string name, IEnumerable<uint> colors, IReadOnlyList<string>? names = null, Guid? folder = null)
    {
        var palette = new Palette(Guid.NewGuid(), Guid.NewGuid(), name) { FolderId = folder };
        int index = 0;
        foreach (uint color in colors)
            palette.Add(new ColorSwatch(_nextSwatchId++,
                names != null && index < names.Count ? names[index++] : "", color));
        Edit(() => _palettes.Add(palette));
        return palette;
    }

    /// <summary>A new alternative of the same colour set, sharing the source's swatch ids so
    /// family-wide swatch edits reach both.</summary>
    public Palette Duplicate(Palette source, string name)
    {
        var copy = new Palette(Guid.NewGuid(), source.Family, name) { FolderId = source.FolderId };
        copy.Set(source.Swatches);
        Edit(() => _palettes.Add(copy));
        return copy;
    }

    public void Remove(Palette palette) => Edit(() => _palettes.Remove(palette));

    public void Rename(Palette palette, string name)
    {
        if (name == palette.Name)
            return;
        // The coalesce key follows the palette id, so successive renames of the same palette merge
        // into one undo step.
        Edit(() => palette.Name = name, palette.Id.GetHashCode());
    }

    /// <summary>A palette's alternatives live together or not at all, so a move carries the
    /// whole family rather than splitting one colour set across two folders.</summary>
    public void MoveToFolder(Palette palette, Guid? folder)
    {
        // Only the given palette's folder is checked; siblings already in the target folder are
        // reassigned anyway.
        if (palette.FolderId == folder)
            return;
        Edit(() =>
        {
            foreach (var sibling in Variants(palette.Family))
                sibling.FolderId = folder;
        });
    }

    public PaletteFolder CreateFolder(string name)
    {
        var folder = new PaletteFolder(Guid.NewGuid(), name);
        Edit(() => _folders.Add(folder));
        return folder;
    }

    public void RenameFolder(PaletteFolder folder, string name)
    {
        int index = _folders.IndexOf(folder);
        if (index < 0 || name == folder.Name)
            return;
        // PaletteFolder is swapped for a `with` copy, so the list holds a new object after a
        // rename.
        Edit(() => _folders[index] = folder with { Name = name }, folder.Id.GetHashCode() ^ 0x5A5A);
    }

    /// <summary>Palettes in the folder come free; they are not deleted with it.</summary>
    public void RemoveFolder(PaletteFolder folder)
    {
        Edit(() =>
        {
            foreach (var palette in _palettes.Where(p => p.FolderId == folder.Id))
                palette.FolderId = null;
            _folders.Remove(folder);
        });
    }

    public int AddSwatch(Palette palette, uint color, string name = "")
    {
        int id = _nextSwatchId++;
        Edit(() =>
        {
            foreach (var variant in Variants(palette.Family))
                variant.Add(new ColorSwatch(id, name, color));
        });
        return id;
    }

    /// <summary>Live value — coalesces, and skips the aligned siblings of the grabbed variant.</summary>
    public void SetColor(Palette palette, int swatchId, uint color)
    {
        // Only this palette is edited; variants sharing the swatch id keep their own colour.
        var swatch = palette.Find(swatchId);
        if (swatch == null || swatch.Color == color)
            return;
        int index = IndexOf(palette, swatchId);
        // Keyed by swatch id, so a drag of one swatch's colour collapses into a single undo step.
        Edit(() => palette.Replace(index, swatch with { Color = color }), swatchId);
    }

    public void RenameSwatch(Palette palette, int swatchId, string name)
    {
        if (palette.Find(swatchId) == null)
            return;
        Edit(() =>
        {
            foreach (var variant in Variants(palette.Family))
            {
                var swatch = variant.Find(swatchId);
                if (swatch != null)
                    variant.Replace(IndexOf(variant, swatchId), swatch with { Name = name });
            }
        }, swatchId + 1_000_000);
    }

    public void RemoveSwatch(Palette palette, int swatchId)
    {
        if (palette.Find(swatchId) == null)
            return;
        Edit(() =>
        {
            foreach (var variant in Variants(palette.Family))
                variant.RemoveId(swatchId);
        });
    }

    private static int IndexOf(Palette palette, int swatchId)
    {
        for (int i = 0; i < palette.Swatches.Count; i++)
            if (palette.Swatches[i].Id == swatchId)
                return i;
        return -1;
    }

    public LibraryState Capture() => new(_palettes.Select(p => p.Capture()).ToArray(), _folders.ToArray());

    /// <summary>Replaces every palette with the snapshot, reusing Palette objects whose id
    /// survived — keeping selections, open editors and shape bindings pointed at the same object.</summary>
    public void Restore(LibraryState state)
    {
        var states = state.Palettes;
        var keep = states.Select(s => s.Id).ToHashSet();
        // Palettes absent from the snapshot are dropped first; those that survive are updated in
        // place below.
        _palettes.RemoveAll(p => !keep.Contains(p.Id));
        _folders.Clear();
        _folders.AddRange(state.Folders);
        foreach (var saved in states)
        {
            var palette = _palettes.Find(p => p.Id == saved.Id);
            if (palette == null)
                _palettes.Add(palette = new Palette(saved.Id, saved.Family, saved.Name));
            palette.Family = saved.Family;
            palette.Name = saved.Name;
            palette.FolderId = saved.Folder;
            palette.Set(saved.Swatches);
        }
        // Restores the snapshot's order, including palettes that were appended just above.
        _palettes.Sort((a, b) =>
            Array.FindIndex(states, s => s.Id == a.Id).CompareTo(
            Array.FindIndex(states, s => s.Id == b.Id)));
        // Never lowers the counter, so an id freed by undo is not reissued. Example: counter 3,
        // snapshot ids up to 5, giving 6.
        _nextSwatchId = Math.Max(_nextSwatchId,
            states.SelectMany(s => s.Swatches).Select(s => s.Id).DefaultIfEmpty(0).Max() + 1);
        // Restore notifies but records nothing, which lets Undo and Redo call it without creating
        // new steps.
        Notify();
    }

    /// <summary>Initial load from the data store; not undoable.</summary>
    internal void Load(LibraryState state) => Restore(state);

    /// <summary>Replaces one palette's swatches as a single undoable edit; does nothing when
    /// they are unchanged.</summary>
    internal void ReplaceSwatches(Palette palette, ColorSwatch[] swatches)
    {
        // Swatches compare by value, so an identical array adds no undo step.
        if (palette.Capture().Swatches.AsSpan().SequenceEqual(swatches))
            return;
        Edit(() => palette.Set(swatches));
    }

    /// <summary>Imports the palettes and folders the library does not have yet, leaving what
    /// is already there as it is.</summary>
    internal void AddMissing(LibraryState incoming)
    {
        var before = Capture();
        var palettes = before.Palettes.Concat(incoming.Palettes.Where(p => Find(p.Id) == null)).ToArray();
        var folders = before.Folders.Concat(incoming.Folders.Where(f => !_folders.Exists(o => o.Id == f.Id))).ToArray();
        // Nothing new arrived, so no step is recorded and no change is raised.
        if (palettes.Length == before.Palettes.Length && folders.Length == before.Folders.Length)
            return;
        Restore(new LibraryState(palettes, folders));
        // Recorded without a key, so an import never merges with neighbouring edits.
        _history?.Record(new LibraryStep(this, before, Capture()));
    }

    private void Edit(Action change, int? coalesceKey = null)
    {
        // Whole-library snapshots before and after; undo restores everything, not just the part
        // that changed.
        var before = Capture();
        change();
        _history?.Record(new LibraryStep(this, before, Capture(), coalesceKey));
        Notify();
    }

    private void Notify()
    {
        Revision++;
        Changed?.Invoke();
    }

    private sealed class LibraryStep : IUndoStep
    {
        private readonly PaletteLibrary _owner;
        private readonly LibraryState _before;
        private readonly int? _key;
        private LibraryState _after;
        private long _stamp = Environment.TickCount64;

        public LibraryStep(PaletteLibrary owner, LibraryState before, LibraryState after, int? key = null)
        {
            _owner = owner;
            _before = before;
            _after = after;
            _key = key;
        }

        /// <summary>
        /// Rough memory estimate. Example: 10 swatches before and 10 after give 96 + 48 × 20 =
        /// 1056.
        /// </summary>
        public long Cost => 96 + 48 * (_before.Palettes.Sum(p => p.Swatches.Length) +
                                       _after.Palettes.Sum(p => p.Swatches.Length));
        public void Undo() => _owner.Restore(_before);
        public void Redo() => _owner.Restore(_after);

        public bool TryMerge(IUndoStep next, bool inGroup)
        {
            // Unkeyed steps never merge; keyed ones merge only with the same key on the same
            // library.
            if (next is not LibraryStep step || step._owner != _owner || _key == null || _key != step._key)
                return false;
            // Inside a group, the time window is ignored and matching keys always merge.
            if (!inGroup && step._stamp - _stamp > CoalesceMs)
                return false;
            // The earliest `_before` is kept and the later `_after` adopted, so undo returns to
            // the state before the whole run.
            _after = step._after;
            // Moving the stamp forward makes the window slide, so a long steady drag stays one
            // step.
            _stamp = step._stamp;
            return true;
        }
    }
}
