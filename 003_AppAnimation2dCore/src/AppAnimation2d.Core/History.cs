/*
 * Keeps undo and redo stacks of IUndoStep objects within a step-count and byte budget. Record
 * commits a step at once, or queues it while a Group scope is open; closing the outermost scope
 * merges adjacent queued steps and commits them as one entry. Commit lets the previous top step
 * absorb the new one through TryMerge, and Undo and Redo move steps between the stacks while
 * IsReplaying blocks recording. Changed fires after each commit, undo, redo or clear.
 */
namespace AppAnimation2d.Core;

// Undo/redo history. Recording new work clears the redo stack; steps recorded while
// replaying an undo or redo are ignored.
public interface IUndoStep
{
    long Cost { get; }
    void Undo();
    void Redo();
    /// <summary>
    /// The default refuses merging, so steps stay separate unless an implementation overrides it.
    /// </summary>
    bool TryMerge(IUndoStep next, bool inGroup) => false;
}

public sealed class CompositeStep(IUndoStep[] steps) : IUndoStep
{
    /// <summary>
    /// Adds a fixed 32 to the children's total as the composite's own charge.
    /// </summary>
    public long Cost => steps.Sum(s => s.Cost) + 32;
    /// <summary>
    /// Children are undone last to first, so later edits are reverted before the ones they built
    /// on.
    /// </summary>
    public void Undo() { for (var i = steps.Length - 1; i >= 0; i--) steps[i].Undo(); }
    public void Redo() { foreach (var s in steps) s.Redo(); }
}

public sealed class History
{
    public const int MaxSteps = 1000;
    /// <summary>
    /// 64 MiB by default; UsedBytes counts steps on both stacks, since undoing a step keeps its
    /// cost.
    /// </summary>
    public long MaxBytes { get; set; } = 64L << 20;

    readonly List<IUndoStep> _undo = [];
    readonly List<IUndoStep> _redo = [];
    List<IUndoStep>? _pending;
    int _depth;

    public long UsedBytes { get; private set; }
    public int UndoCount => _undo.Count;
    public int RedoCount => _redo.Count;
    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    public bool IsReplaying { get; private set; }

    public event Action? Changed;

    public void Record(IUndoStep step)
    {
        if (IsReplaying) return;
        // Inside a group the step waits in the pending list until the outermost scope ends.
        if (_depth > 0) _pending!.Add(step);
        else { Commit(step, false); Changed?.Invoke(); }
    }

    // One logical edit = one step; nested groups fold into the outermost one.
    public IDisposable Group() { _depth++; _pending ??= []; return new GroupScope(this); }

    void EndGroup()
    {
        if (--_depth > 0) return;
        var g = _pending!; _pending = null;
        if (g.Count == 0) return;
        var merged = new List<IUndoStep>(g.Count);
        foreach (var s in g)
            if (merged.Count == 0 || !merged[^1].TryMerge(s, true)) merged.Add(s);
        Commit(merged.Count == 1 ? merged[0] : new CompositeStep(merged.ToArray()), false);
        Changed?.Invoke();
    }

    void Commit(IUndoStep step, bool inGroup)
    {
        DropRedo();
        if (_undo.Count > 0)
        {
            var last = _undo[^1];
            var before = last.Cost;
            // A merge changes the top step's cost, so only the difference is added to UsedBytes.
            if (last.TryMerge(step, inGroup)) { UsedBytes += last.Cost - before; Trim(); return; }
        }
        _undo.Add(step);
        UsedBytes += step.Cost;
        Trim();
    }

    void DropRedo()
    {
        foreach (var s in _redo) UsedBytes -= s.Cost;
        _redo.Clear();
    }

    // Oldest entries go first, keeping at least the current one.
    void Trim()
    {
        var drop = 0;
        // Example: with 1001 entries and the byte budget met, the one oldest step is dropped; a
        // lone step over the byte budget is still kept.
        while (_undo.Count - drop > 1 &&
               (_undo.Count - drop > MaxSteps || UsedBytes > MaxBytes))
            UsedBytes -= _undo[drop++].Cost;
        if (drop > 0) _undo.RemoveRange(0, drop);
    }

    public void Undo()
    {
        if (!CanUndo) return;
        var step = _undo[^1]; _undo.RemoveAt(_undo.Count - 1);
        Replay(step.Undo);
        _redo.Add(step);
        Changed?.Invoke();
    }

    public void Redo()
    {
        if (!CanRedo) return;
        var step = _redo[^1]; _redo.RemoveAt(_redo.Count - 1);
        Replay(step.Redo);
        _undo.Add(step);
        Changed?.Invoke();
    }

    void Replay(Action action) { IsReplaying = true; try { action(); } finally { IsReplaying = false; } }

    public void Clear()
    {
        _undo.Clear(); _redo.Clear(); UsedBytes = 0;
        Changed?.Invoke();
    }

    sealed class GroupScope(History history) : IDisposable
    {
        bool _done;
        public void Dispose()
        {
            // Stops a second Dispose from decrementing the depth again and closing an outer group
            // early.
            if (_done) return;
            _done = true;
            history.EndGroup();
        }
    }
}
