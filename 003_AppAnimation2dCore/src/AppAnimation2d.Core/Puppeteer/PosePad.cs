namespace AppAnimation2d.Core.Puppeteer;

using System.Numerics;
using AppAnimation2d.Core.Deform;
using AppAnimation2d.Core.Nodes;

/// <summary>A grid of captured poses that a control surface blends between.</summary>
/// <remarks>Cells are row-major from the top-left, because that is how a pad reads and how a click maps back to
/// one. Each cell stores <see cref="Stride"/> floats, one run of channels per target.</remarks>
public sealed class PosePad {
  /// <summary>No side of a grid goes past this.</summary>
  public const int MaxSide = 7;

  /// <summary>A slider's single row may hold more points than a grid's side.</summary>
  public const int MaxSliderPoints = 16;

  /// <summary>The drawing threshold a new pad starts with.</summary>
  public const float DefaultThreshold = 0.5f;

  /// <summary>
  /// Per-target start of its run inside one cell, so a target's channel c of a cell sits at cell *
  /// Stride + _offsets[t] + c.
  /// </summary>
  private PadTarget[] _targets = [];
  private int[] _offsets = [];
  /// <summary>
  /// Holds CellCount * Stride floats. Every rebuild or restore keeps that length, because each read
  /// indexes it without a check.
  /// </summary>
  private float[] _values = [];
  private bool[] _posed = [];

  /// <summary>The motion of the pad's value over time, as offsets from <see cref="Rest"/>.</summary>
  public MotionTrack Track { get; } = new();

  /// <summary>Where a stepped value switches from one cell to the next.</summary>
  public float DrawingThreshold { get; internal set; } = DefaultThreshold;

  public PosePad(int id, string name, PadKind kind, int columns, int rows) {
    Id = id;
    Name = name;
    Kind = kind;
    // Rows is set first because the Columns limit below depends on it. A slider row may take up to
    // 16 points, a grid side only 7, and a turn needs at least 2 columns to form a ring.
    Rows = kind is PadKind.Blink or PadKind.Turn ? 1 : Math.Clamp(rows, 1, MaxSide);
    Columns = Math.Clamp(columns, kind is PadKind.Turn ? 2 : 1, Rows == 1 ? MaxSliderPoints : MaxSide);
    Rest = kind is PadKind.Blink or PadKind.Turn ? Vector2.Zero : new Vector2(.5f, .5f);
    // Sized only after Columns and Rows, since CellCount is computed from them.
    _posed = new bool[CellCount];
  }

  public int Id { get; }
  public string Name { get; internal set; }
  public PadKind Kind { get; }
  public int Columns { get; private set; }
  public int Rows { get; private set; }
  public PadInterpolation Interpolation { get; internal set; }

  /// <summary>Where the value sits with no motion: the centre, or zero for a blink or a turn.</summary>
  public Vector2 Rest { get; }

  /// <summary>The value the cursor is sitting on, which wins over the clock while set.</summary>
  public Vector2? Preview { get; internal set; }

  public IReadOnlyList<PadTarget> Targets => _targets;
  public int CellCount => Columns * Rows;
  public int Stride { get; private set; }
  public bool IsSlider => Rows == 1;

  /// <summary>A turn goes round: column 0 comes again after the last one, where nothing else wraps.</summary>
  public bool IsCyclic => Kind == PadKind.Turn;
  /// <summary>
  /// Row-major: with 3 columns, column 1 of row 2 is cell 7.
  /// </summary>
  public int CellAt(int column, int row) => row * Columns + column;

  /// <summary>A cell's place in the pad's normalized space. A cyclic pad spaces its columns evenly around a ring
  /// of length one and has no second axis.</summary>
  public Vector2 CellPosition(int cell) => IsCyclic
    ? new Vector2((float)cell / Columns, 0)
    : new Vector2(Columns < 2 ? 0 : (float)(cell % Columns) / (Columns - 1),
                  Rows < 2 ? 0 : (float)(cell / Columns) / (Rows - 1));

  /// <summary>Whether the cell has been posed, either directly or by copying or mirroring one.</summary>
  public bool IsPosed(int cell) => cell >= 0 && cell < _posed.Length && _posed[cell];

  /// <summary>
  /// Returns the first match, or -1 when the pad does not drive that node in that way.
  /// </summary>
  public int IndexOf(PadTargetKind kind, NodeId node) {
    for (var i = 0; i < _targets.Length; i++)
      if (_targets[i].Kind == kind && _targets[i].Node == node) return i;
    return -1;
  }

  // ---- Cells ----

  public ControllerPose CellController(int cell, int target) {
    // With a controller (5 channels) then a drawing (1), Stride is 6, so cell 2's controller
    // starts at 12 and its drawing sits at 17.
    var o = cell * Stride + _offsets[target];
    return new ControllerPose(_values[o], _values[o + 1], _values[o + 2], _values[o + 3], _values[o + 4]);
  }

  public RigPose CellRig(int cell, int target) {
    var o = cell * Stride + _offsets[target];
    // A rig's points are stored as x, y pairs, RigSize of them.
    var points = new Vector2[_targets[target].RigSize];
    for (var i = 0; i < points.Length; i++) points[i] = new Vector2(_values[o + i * 2], _values[o + i * 2 + 1]);
    return new RigPose(points);
  }

  /// <summary>
  /// Drawings are stored as floats and rounded on the way out.
  /// </summary>
  public int CellDrawing(int cell, int target) => (int)MathF.Round(_values[cell * Stride + _offsets[target]]);

  public float CellScalar(int cell, int target) => _values[cell * Stride + _offsets[target]];

  internal void SetCellController(int cell, int target, ControllerPose pose) {
    var o = cell * Stride + _offsets[target];
    _values[o] = pose.X;
    _values[o + 1] = pose.Y;
    _values[o + 2] = pose.Angle;
    _values[o + 3] = pose.ScaleX;
    _values[o + 4] = pose.ScaleY;
    _posed[cell] = true;
  }

  internal void SetCellRig(int cell, int target, RigPose pose) {
    var o = cell * Stride + _offsets[target];
    ReadOnlySpan<Vector2> points = pose.Values;
    for (var i = 0; i < points.Length; i++) { _values[o + i * 2] = points[i].X; _values[o + i * 2 + 1] = points[i].Y; }
    _posed[cell] = true;
  }

  internal void SetCellScalar(int cell, int target, float value) {
    _values[cell * Stride + _offsets[target]] = value;
    _posed[cell] = true;
  }

  internal void SetCellDrawing(int cell, int target, int alternate) {
    // Anything below -1 is raised to -1, which is also a drawing's rest value.
    _values[cell * Stride + _offsets[target]] = Math.Max(-1, alternate);
    _posed[cell] = true;
  }

  internal void ResetCell(int cell) {
    // Every target goes back to its rest value, not to zero, and the cell counts as unposed again.
    for (var t = 0; t < _targets.Length; t++) FillRest(cell, t, _values, Stride, _offsets[t]);
    _posed[cell] = false;
  }

  // ---- Targets ----

  internal void AddTarget(PadTarget target) {
    // Adding a target always relayouts the whole table. The new target is last, so its old index
    // lies past the end and it starts at rest.
    var targets = new PadTarget[_targets.Length + 1];
    _targets.CopyTo(targets, 0);
    targets[^1] = target;
    Rebuild(targets, -1);
  }

  internal void RemoveTarget(int index) {
    var targets = new PadTarget[_targets.Length - 1];
    for (int i = 0, j = 0; i < _targets.Length; i++)
      if (i != index) targets[j++] = _targets[i];
    Rebuild(targets, index);
  }

  /// <summary>Lays the table out again for <paramref name="targets"/>, keeping every surviving target's values and
  /// starting new ones at rest. <paramref name="removed"/> is the old index that was dropped, or -1.</summary>
  private void Rebuild(PadTarget[] targets, int removed) {
    var offsets = new int[targets.Length];
    var stride = 0;
    for (var i = 0; i < targets.Length; i++) {
      offsets[i] = stride;
      stride += targets[i].Channels;
    }
    var values = new float[CellCount * stride];
    for (var cell = 0; cell < CellCount; cell++)
      for (int t = 0, old = 0; t < targets.Length; t++, old++) {
        // This skips the dropped index. Removing index 1 of A, B, C maps t = 0 to A and t = 1 to
        // C.
        if (old == removed) old++;
        // Reads with the old Stride and _offsets, which is why the fields are only swapped after
        // this loop.
        if (old < _targets.Length)
          Array.Copy(_values, cell * Stride + _offsets[old], values, cell * stride + offsets[t], targets[t].Channels);
        else
          FillRestInto(cell, targets[t], values, stride, offsets[t]);
      }
    (_targets, _offsets, _values, Stride) = (targets, offsets, values, stride);
  }

  private void FillRest(int cell, int target, float[] values, int stride, int offset) =>
    FillRestInto(cell, _targets[target], values, stride, offset);

  private static void FillRestInto(int cell, PadTarget target, float[] values, int stride, int offset) {
    for (var c = 0; c < target.Channels; c++) values[cell * stride + offset + c] = target.RestValue(c);
  }

  // ---- State ----

  internal PadState Capture() => new(Name, Interpolation, Columns, Rows, (PadTarget[])_targets.Clone(),
    (float[])_values.Clone(), (bool[])_posed.Clone(), Track.Snapshot(), DrawingThreshold, TurnAxis, FollowsCamera);

  internal void Restore(PadState state) {
    (Name, Interpolation, Columns, Rows) = (state.Name, state.Interpolation, state.Columns, state.Rows);
    // Kept between 0.05 and 0.95. A non-finite threshold falls back to the default.
    DrawingThreshold = ClampThreshold(state.DrawingThreshold);
    // A non-finite axis is dropped to null rather than kept.
    TurnAxis = state.TurnAxis is { } axis && float.IsFinite(axis) ? axis : null;
    FollowsCamera = state.FollowsCamera;
    _targets = (PadTarget[])state.Targets.Clone();
    _offsets = new int[_targets.Length];
    // The layout is rebuilt before the tables, because the length checks below depend on the new
    // Stride and CellCount.
    Stride = 0;
    for (var i = 0; i < _targets.Length; i++) {
      _offsets[i] = Stride;
      Stride += _targets[i].Channels;
    }
    // A table whose length does not fit this layout is replaced by rest values rather than read
    // with the wrong stride.
    _values = state.Values.Length == CellCount * Stride ? (float[])state.Values.Clone() : RestTable();
    _posed = state.Posed.Length == CellCount ? (bool[])state.Posed.Clone() : new bool[CellCount];
    Track.Restore(state.Keys);
  }

  /// <summary>Puts every non-finite value back to its rest value and returns how many there were.</summary>
  internal int Sanitize() {
    var fixedCount = 0;
    for (var cell = 0; cell < CellCount; cell++)
      for (var t = 0; t < _targets.Length; t++)
        for (var c = 0; c < _targets[t].Channels; c++) {
          var i = cell * Stride + _offsets[t] + c;
          // Only NaN and infinities are replaced. Out-of-range finite values stay.
          if (float.IsFinite(_values[i])) continue;
          _values[i] = _targets[t].RestValue(c);
          fixedCount++;
        }
    return fixedCount;
  }

  private float[] RestTable() {
    var values = new float[CellCount * Stride];
    for (var cell = 0; cell < CellCount; cell++)
      for (var t = 0; t < _targets.Length; t++) FillRest(cell, t, values, Stride, _offsets[t]);
    return values;
  }

  // ---- Sampling ----

  /// <summary>Where the controls go at a frame: the clock's motion in the normalized space a value is dragged
  /// around, with the preview taking the place of it.</summary>
  public Vector2 ValueAt(float frame) {
    // A preview skips both the track and the camera turn.
    if (Preview is { } at) return Normalize(at);
    var (x, y) = Track.OffsetAt(frame);
    // The camera turn only moves x.
    if (FollowsCamera && CameraTurn is { } turn) x += turn(frame);
    return Normalize(Rest + new Vector2(x, y));
  }

  public static Vector2 Clamp(Vector2 value) => new(
    float.IsFinite(value.X) ? Math.Clamp(value.X, 0, 1) : 0,
    float.IsFinite(value.Y) ? Math.Clamp(value.Y, 0, 1) : 0);

  /// <summary>Where a value means. A turn has one axis, so its height is dropped and its angle left unclamped;
  /// everything else is clamped into the unit square.</summary>
  public Vector2 Normalize(Vector2 value) => IsCyclic
    ? new Vector2(float.IsFinite(value.X) ? value.X : 0, 0)
    : Clamp(value);

  /// <summary>Where a cyclic pad's value means, folded back into its ring.</summary>
  public static float Wrap(float value) => value - MathF.Floor(value);

  public ControllerPose SampleController(int target, Vector2 at) {
    var o = _offsets[target];
    return new ControllerPose(Sample(o, at), Sample(o + 1, at), Sample(o + 2, at), Sample(o + 3, at), Sample(o + 4, at));
  }

  public void SampleRig(int target, Vector2 at, Span<Vector2> dest) {
    var o = _offsets[target];
    for (var i = 0; i < dest.Length; i++) dest[i] = new Vector2(Sample(o + i * 2, at), Sample(o + i * 2 + 1, at));
  }

  /// <summary>Keeps a drawing threshold finite and away from the cell edges.</summary>
  internal static float ClampThreshold(float value) => float.IsFinite(value) ? Math.Clamp(value, 0.05f, 0.95f) : DefaultThreshold;

  /// <summary>The cell a stepped value reads from at a point, switching at <see cref="DrawingThreshold"/>.</summary>
  public int ThresholdCellAt(Vector2 at) => IsCyclic
    ? PadSampler.ThresholdCellCyclic(Columns, at.X, DrawingThreshold)
    : PadSampler.ThresholdCell(Columns, Rows, at.X, at.Y, DrawingThreshold);

  public float SampleScalar(int target, Vector2 at) => Sample(_offsets[target], at);

  /// <summary>The cell's number as it lies, unblended.</summary>
  public float ThresholdScalar(int target, Vector2 at) => _values[ThresholdCellAt(at) * Stride + _offsets[target]];

  public int SampleDrawing(int target, Vector2 at) => (int)MathF.Round(_values[ThresholdCellAt(at) * Stride + _offsets[target]]);

  private float Sample(int channel, Vector2 at) => IsCyclic
    ? PadSampler.SampleCyclic(_values, Stride, channel, Columns, at.X, Interpolation)
    : PadSampler.Sample(_values, Stride, channel, Columns, Rows, at.X, at.Y, Interpolation);

  // ---- Copy, mirror, fill ----

  internal void CopyCell(int from, int to) {
    // A cell's targets are contiguous, so one copy of Stride floats moves all of them at once.
    Array.Copy(_values, from * Stride, _values, to * Stride, Stride);
    _posed[to] = _posed[from];
  }

  /// <summary>Copies one half of every row onto the other, mirrored; a turn is mirrored around its ring instead.</summary>
  internal void Mirror(bool leftToRight, int[] partner) {
    if (IsCyclic) { MirrorRing(leftToRight, partner); return; }
    for (var row = 0; row < Rows; row++)
      for (var half = 0; half < Columns / 2; half++) {
        // With 5 columns, the pairs are 0 and 4, then 1 and 3. The middle column 2 is never
        // touched.
        var a = CellAt(leftToRight ? half : Columns - 1 - half, row);
        var b = CellAt(leftToRight ? Columns - 1 - half : half, row);
        MirrorCell(a, b, partner);
      }
  }

  /// <summary>The ring version: walking each way from column 0 meets everything once, and column 0 and the
  /// column opposite it are left as they stand.</summary>
  private void MirrorRing(bool firstHalf, int[] partner) {
    // With 6 columns the pairs are 1 and 5, then 2 and 4, leaving 0 and 3. With 5 they are 1 and
    // 4, then 2 and 3, leaving only 0.
    for (var steps = 1; steps < (Columns + 1) / 2; steps++) {
      var opposite = Columns - steps;
      MirrorCell(firstHalf ? steps : opposite, firstHalf ? opposite : steps, partner);
    }
  }

  private void MirrorCell(int source, int dest, int[] partner) {
    for (var t = 0; t < _targets.Length; t++) {
      // partner holds one entry per target: the target whose source values feed target t.
      var p = partner[t];
      switch (_targets[t].Kind) {
        case PadTargetKind.Controller: {
          var c = CellController(source, p);
          // Mirroring flips x and the angle. y and both scales carry over unchanged.
          SetCellController(dest, t, c with { X = -c.X, Angle = -c.Angle });
          break;
        }
        case PadTargetKind.Drawing:
          SetCellDrawing(dest, t, CellDrawing(source, p)); break;
        case PadTargetKind.Opacity or PadTargetKind.Depth:
          SetCellScalar(dest, t, CellScalar(source, p)); break;
        case PadTargetKind.Shape:
          MirrorShape(source, p, dest, t); break;
      }
    }
    // This overrides the flag the setters raised, and it covers shapes, whose copy does not set
    // it.
    _posed[dest] = _posed[source];
  }

  /// <summary>Returns how many cells were set, so the caller knows the click had something to work from.</summary>
  internal int FillUnposed() {
    // PadFill marks the cells it fills in this copy, and the copy then replaces the flags.
    var filled = (bool[])_posed.Clone();
    var count = IsCyclic ? PadFill.FillRing(_values, Stride, Columns, filled) : PadFill.Fill(_values, Stride, Columns, Rows, filled);
    _posed = filled;
    return count;
  }

  /// <summary>The x of the line shapes are mirrored about, and that a turn's shapes swing around.</summary>
  public float? TurnAxis { get; internal set; }

  /// <summary>Whether the camera's turn is added to the pad's motion.</summary>
  public bool FollowsCamera { get; internal set; }

  internal Func<float, float>? CameraTurn { get; set; }

  public bool SampleShape(int target, Vector2 at, Span<Vector2> dest) {
    var o = _offsets[target];
    var count = _targets[target].RigSize;
    // Visibility comes from the stepped cell, not a blend. A NaN flag reads as hidden, and dest is
    // left untouched.
    if (!(_values[ThresholdCellAt(at) * Stride + o + count * 2] >= 0.5f)) return false;
    // NaN stands for no axis. The arc is used only on a cyclic pad with a finite axis.
    var turn = IsCyclic && TurnAxis is { } a && float.IsFinite(a) ? a : float.NaN;
    for (var i = 0; i < count; i++) {
      // Only x swings around the axis; y is always blended normally.
      var x = float.IsNaN(turn) ? Sample(o + i * 2, at) : PadSampler.SampleArc(_values, Stride, o + i * 2, Columns, at.X, turn);
      dest[i] = new Vector2(x, Sample(o + i * 2 + 1, at));
    }
    return true;
  }

  public bool CellShape(int cell, int target, Span<Vector2> dest) {
    var o = cell * Stride + _offsets[target];
    var count = _targets[target].RigSize;
    for (var i = 0; i < count; i++) dest[i] = new Vector2(_values[o + i * 2], _values[o + i * 2 + 1]);
    return _values[o + count * 2] >= 0.5f;
  }

  internal void SetCellShape(int cell, int target, ReadOnlySpan<Vector2> points, bool visible, bool markPosed = true) {
    var o = cell * Stride + _offsets[target];
    // Extra points are ignored, and missing ones keep their old values. The visible flag always
    // goes at RigSize * 2, whatever the count.
    var count = Math.Min(points.Length, _targets[target].RigSize);
    for (var i = 0; i < count; i++) { _values[o + i * 2] = points[i].X; _values[o + i * 2 + 1] = points[i].Y; }
    _values[o + _targets[target].RigSize * 2] = visible ? 1 : 0;
    // With markPosed false, the posed flag is left as it was.
    if (markPosed) _posed[cell] = true;
  }

  /// <summary>Copies a shape's cell onto another, reflecting x about <see cref="TurnAxis"/> when that is set and
  /// taking the source's visible flag. Shapes of different sizes are left alone.</summary>
  private void MirrorShape(int source, int from, int dest, int to) {
    // Differing sizes leave the destination untouched, including its visible flag.
    if (_targets[from].RigSize != _targets[to].RigSize) return;
    var count = _targets[to].RigSize;
    var turn = TurnAxis is { } axis && float.IsFinite(axis) ? axis : float.NaN;
    var src = source * Stride + _offsets[from];
    var dst = dest * Stride + _offsets[to];
    for (var i = 0; i < count; i++) {
      var x = _values[src + i * 2];
      // About an axis at 100, x = 130 becomes 70. Without an axis x is copied as is, unlike a
      // controller's negated x.
      _values[dst + i * 2] = float.IsNaN(turn) ? x : 2 * turn - x;
      _values[dst + i * 2 + 1] = _values[src + i * 2 + 1];
    }
    _values[dst + count * 2] = _values[src + count * 2];
  }

  internal void FollowSheet(Matrix3x2 matrix, float scale, Func<int, DeformMode> rigModeOf) {
    for (var cell = 0; cell < CellCount; cell++)
      for (var t = 0; t < _targets.Length; t++) {
        var o = cell * Stride + _offsets[t];
        switch (_targets[t].Kind) {
          case PadTargetKind.Controller:
            // Only the position channels scale; angle and scale are left alone.
            _values[o] *= scale;
            _values[o + 1] *= scale;
            continue;
          case PadTargetKind.LayerRig:
            ScaleRig(o, _targets[t].RigSize, scale, rigModeOf(t));
            continue;
          case PadTargetKind.Shape:
            // Shapes take the full matrix, translation included.
            MovePoints(o, _targets[t].RigSize, matrix);
            continue;
        }
      }

    // The axis moves with the sheet: axis 10 at scale 2 with M31 5 becomes 25.
    if (TurnAxis is { } axis) TurnAxis = axis * scale + matrix.M31;
  }

  private void ScaleRig(int at, int count, float scale, DeformMode mode) {
    for (var i = 0; i < count; i++) {
      // In Bones mode every odd point is skipped and keeps its value.
      if (mode == DeformMode.Bones && i % 2 == 1) continue;
      _values[at + i * 2] *= scale;
      _values[at + i * 2 + 1] *= scale;
    }
  }

  private void MovePoints(int at, int count, Matrix3x2 matrix) {
    for (var i = 0; i < count; i++) {
      var moved = Vector2.Transform(new Vector2(_values[at + i * 2], _values[at + i * 2 + 1]), matrix);
      _values[at + i * 2] = moved.X;
      _values[at + i * 2 + 1] = moved.Y;
    }
  }
}
