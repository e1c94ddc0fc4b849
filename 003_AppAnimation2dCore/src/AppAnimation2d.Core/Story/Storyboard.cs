using System.Numerics;

namespace AppAnimation2d.Core.Story;

/// <summary>El guion gráfico: las viñetas y los bocetos de cada una. Documento vivo del
/// proyecto, junto a la animación y no dentro de ella.</summary>
/// <remarks>
/// <para>Cada viñeta guarda su boceto en un fotograma propio de una <see cref="Layer"/> de
/// dibujo interna. No hace falta traer la línea del tiempo ni ningún otro módulo:
/// <see cref="Layer.Cel"/> y <see cref="Layer.PeekCel"/> crean y leen los dibujos, así
/// que si no hay boceto no se crea ninguno. Los bocetos son <see cref="DrawingDocument"/>
/// normales, luego toda la captura de vectores y de imagen ya existente vale para ellos.</para>
/// <para>Guion y lienzo son capas diferentes (<see cref="AnimationProject"/>), así
/// que quitar viñetas no mueve la animación ni recompone nada.</para>
/// </remarks>
public sealed class Storyboard
{
    // Máxima defensiva y no de producto: 2.000 viñetas cubren una película con margen.
    public const int MaxPanels = 2000;

    // Una viñeta nace larga (24 fotogramas a 12 el segundo son dos segundos).
    public const int DefaultDuration = 24;

    /// <summary>
    /// Sketches live in this layer and not in the bank, so undoing a bank step never touches
    /// drawings.
    /// </summary>
    private readonly Layer _sketch = new("Storyboard");
    /// <summary>
    /// Maps each panel id to its frame in the sketch layer. _nextSlot only grows, so a slot is
    /// never handed to a second panel.
    /// </summary>
    private readonly Dictionary<Guid, int> _slots = [];
    private int _nextSlot;

    private History _history = new();
    private StoryBank _bank = StoryBank.Empty;

    public Storyboard()
    {
        // Forwards sketch edits, so listeners hear both panel and drawing changes through one
        // event.
        _sketch.Changed += () => Changed?.Invoke();
    }

    public StoryBank Bank => _bank;

    public IReadOnlyList<StoryPanel> Panels => _bank.Panels;
    public int Count => _bank.Count;
    public int TotalFrames => _bank.TotalFrames;

    public event Action? Changed;

    /// <summary>La capa interna donde vive cada boceto: un fotograma por viñeta.</summary>
    public Layer SketchLayer => _sketch;

    /// <summary>Las capturas de cada boceto las recibe su propia capa, así que tienen que
    /// compartir la misma pila de Deshacer. Llamado por <see cref="AnimationProject"/>.
    /// </summary>
    internal void AttachHistory(History history)
    {
        _history = history;
        _sketch.AttachHistory(history);
    }

    /// <summary>El lienzo y la paleta del documento se enganchan a la capa de bocetos.</summary>
    internal void AttachSheet(CanvasSettings canvas, PaletteLibrary palettes)
    {
        _sketch.Canvas = canvas;
        _sketch.Library = palettes;
    }

    /* ---------- Viewer ---------- */

    public int PanelAt(int frame) => _bank.PanelAt(frame);
    public int StartAt(int index) => _bank.StartAt(index);
    public int PreviousStart(int frame) => _bank.PreviousStart(frame);
    public int NextStart(int frame) => _bank.NextStart(frame);

    /// <summary>Lo que ensaya el Animatic: desde el primer fotograma hasta que se acaba el
    /// guion (o la escena, si es más corta).</summary>
    public PlaybackRange AnimaticRange(int frameCount, bool loop) =>
        new PlaybackRange(0, Math.Min(TotalFrames, frameCount) - 1, loop).Clamped(frameCount);

    /* ---------- Consultas ---------- */

    public int IndexOf(Guid id) => _bank.IndexOf(id);

    /// <summary>El fotograma en el que arranca una viñeta... o -1.</summary>
    public int StartOf(Guid id)
    {
        int index = _bank.IndexOf(id);

        return index < 0 ? -1 : _bank.StartAt(index);
    }

    public StoryPanel? Find(Guid id)
    {
        int index = _bank.IndexOf(id);

        return index < 0 ? null : _bank.Panels[index];
    }

    /// <summary>El fotograma de la capa donde vive el boceto. Se adjudica por identidad y
    /// no por orden, así que reordenar o borrar viñetas no deja bocetos colgados.</summary>
    public int SketchFrameOf(Guid id)
    {
        // Slots are assigned lazily, the first time a panel asks for one.
        if (_slots.TryGetValue(id, out int slot)) return slot;

        if (_bank.IndexOf(id) < 0)
            throw new ArgumentException("La viñeta no existe.", nameof(id));

        slot = _nextSlot++;
        _slots[id] = slot;

        return slot;
    }

    public DrawingDocument DrawingOf(Guid id) => _sketch.Cel(SketchFrameOf(id));

    /// <summary>Lectura para los tiles y la exportación: si la viñeta todavía no tiene
    /// boceto devuelve null y no se crea ninguno (<see cref="Layer.PeekCel"/>).
    /// </summary>
    public DrawingDocument? PeekDrawing(Guid id) =>
        _slots.TryGetValue(id, out int slot) ? _sketch.PeekCel(slot) : null;

    /* ---------- Documento ---------- */

    /// <summary>Solo Load usa esto: un proyecto que llega del disco trae su guion hecho.</summary>
    internal void Restore(StoryPanel[] panels)
    {
        // The counter is not reset, so new slots cannot land on frames that are already used. No
        // undo step is recorded.
        _slots.Clear();
        _bank = new StoryBank(panels);

        Changed?.Invoke();
    }

    private void Write(StoryBank next, string? coalesce = null)
    {
        // The old bank is captured before the swap, so the step can restore it.
        StoryBank before = _bank;
        _bank = next;

        _history.Record(new BankStep(this, before, next, coalesce));

        Changed?.Invoke();
    }

    /* ---------- Operaciones (deshacibles) ---------- */

    /// <summary>Inserta una viñeta vacía al final.</summary>
    public Guid Add(int duration = DefaultDuration) => Insert(Count, duration);

    public Guid Insert(int index, int duration = DefaultDuration)
    {
        // When full, returns Guid.Empty instead of throwing, so callers must check for it.
        if (Count >= MaxPanels) return Guid.Empty;

        StoryPanel panel = new StoryPanel(Guid.NewGuid(), duration).Normalized();

        Write(Inserted(panel, index));

        return panel.Id;
    }

    /// <summary>Copia justo detrás de la original, con el boceto incluido; el usuario
    /// retoca a partir de ahí.</summary>
    public Guid Duplicate(Guid id)
    {
        int index = _bank.IndexOf(id);
        if (index < 0 || Count >= MaxPanels) return Guid.Empty;

        // The copy keeps its duration and texts. The new Id gives it its own sketch slot.
        StoryPanel copy = _bank.Panels[index] with { Id = Guid.NewGuid() };

        // The insert and the stroke copy become a single undo entry, because BankStep merges
        // inside a group.
        using (_history.Group())
        {
            Write(Inserted(copy, index + 1));

            DrawingDocument? original = PeekDrawing(id);
            // DrawingOf creates a cel, so it is called only when there are strokes to copy.
            if (original?.Strokes is { Count: > 0 } strokes)
                DrawingOf(copy.Id).AddRange(original.Strokes);
        }

        return copy.Id;
    }

    public bool Remove(Guid id)
    {
        int index = _bank.IndexOf(id);
        if (index < 0) return false;

        // The slot and the sketch stay in the layer, so undoing the removal brings the drawing
        // back.
        var next = new List<StoryPanel>(_bank.Panels);
        next.RemoveAt(index);

        Write(new StoryBank([.. next]));

        return true;
    }

    public bool Move(Guid id, int index)
    {
        int from = _bank.IndexOf(id);
        if (from < 0) return false;

        // An index past the end lands on the last position.
        int to = Math.Clamp(index, 0, Count - 1);
        if (to == from) return false;

        var next = new List<StoryPanel>(_bank.Panels);
        StoryPanel moving = next[from];

        next.RemoveAt(from);
        next.Insert(to, moving);

        Write(new StoryBank([.. next]));

        return true;
    }

    public bool SetDuration(Guid id, int frames) =>
        Edit(id, panel => panel with { DurationFrames = frames }, "duration");

    public bool SetAction(Guid id, string? text) =>
        Edit(id, panel => panel with { Action = text }, "action");

    public bool SetDialogue(Guid id, string? text) =>
        Edit(id, panel => panel with { Dialogue = text }, "dialogue");

    public bool SetNotes(Guid id, string? text) =>
        Edit(id, panel => panel with { Notes = text }, "notes");

    private bool Edit(Guid id, Func<StoryPanel, StoryPanel> change, string field)
    {
        int index = _bank.IndexOf(id);
        if (index < 0) return false;

        StoryPanel before = _bank.Panels[index];
        // Normalizing before comparing means an edit that changes nothing records no step.
        StoryPanel after = change(before).Normalized();
        if (after == before) return false;

        // The clone leaves the previous bank's array untouched for undo.
        var next = (StoryPanel[])_bank.Panels.Clone();
        next[index] = after;

        // The key field:id lets repeated edits to the same field of the same panel merge.
        Write(new StoryBank(next), $"{field}:{id}");

        return true;
    }

    private StoryBank Inserted(StoryPanel panel, int index)
    {
        var next = new List<StoryPanel>(_bank.Panels);
        // Out-of-range indexes insert at the nearest end.
        next.Insert(Math.Clamp(index, 0, next.Count), panel);

        return new StoryBank([.. next]);
    }

    private sealed class BankStep(Storyboard board, StoryBank before, StoryBank after,
        string? coalesce) : IUndoStep
    {
        private const double TypingMs = 700;

        private StoryBank _after = after;
        private long _stamp = Environment.TickCount64;

        /// <summary>
        /// For example, 10 panels before and 11 after cost 96 + 48 × 21 = 1104.
        /// </summary>
        public long Cost => 96L + 48L * (before.Count + _after.Count);

        private Storyboard Board => board;
        private string? Coalesce => coalesce;

        public void Undo() => Apply(before);
        public void Redo() => Apply(_after);

        private void Apply(StoryBank bank)
        {
            // Sets the bank directly, bypassing Write, so undo and redo record no new step.
            board._bank = bank;
            board.Changed?.Invoke();
        }

        public bool TryMerge(IUndoStep next, bool inGroup)
        {
            if (next is not BankStep step || step.Board != board) return false;

            // Outside a group, steps merge only with the same key and within 700 ms. Copying the
            // later stamp makes the window slide with each keystroke.
            if (!inGroup && !(coalesce is not null && coalesce == step.Coalesce &&
                              step._stamp - _stamp <= TypingMs))
                return false;

            // The merged step keeps its own before and takes the later after.
            _after = step._after;
            _stamp = step._stamp;
            return true;
        }
    }
}
