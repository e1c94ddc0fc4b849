using System.Numerics;

namespace AppAnimation2d.Core.Deform;

/// <summary>
/// Configuración persistente de un rig adjunto a un objeto: modo, curva, retícula, huesos,
/// claves de animación y opciones.
///
/// Es inmutable: cada cambio devuelve un rig nuevo. Los buffers del deformador se reconstruyen a
/// partir de esto.
/// </summary>
public sealed class RigData
{
    /// <summary>
    /// This limit applies in WithBone and WithBonePointMoved; any bone shorter than one world unit
    /// is rejected.
    /// </summary>
    private const float MinBoneLength = 1f;
    private const int CurvePoints = 4;
    private const float LatticePadding = 8f;

    private readonly ControlPoint[] _curve;
    private readonly BoneSpec[] _bones;
    private readonly RigKey[] _keys;

    /// <summary>Sustituye los huesos; las claves se conservan sólo si el número de huesos no cambia.</summary>
    public RigData WithBoneSpecs(ReadOnlySpan<BoneSpec> bones)
        => new(Mode, _curve, Lattice, bones.ToArray(),
               bones.Length == _bones.Length ? _keys : Array.Empty<RigKey>()) { Options = Options };

    /// <summary>
    /// Añade un hueso. Si su origen queda dentro de <paramref name="snapRadius"/> del extremo de otro
    /// hueso, se engancha a él como hijo. Devuelve null fuera del modo huesos o si el hueso es
    /// demasiado corto.
    /// </summary>
    public RigData? WithBone(Vector2 origin, Vector2 tip, float snapRadius)
    {
        if (Mode != DeformMode.Bones || Vector2.Distance(origin, tip) < MinBoneLength)
        {
            return null;
        }

        int parent = -1;
        // Because of <=, the later bone wins a tie, and a negative snapRadius never snaps.
        float best = snapRadius;
        for (int i = 0; i < _bones.Length; i++)
        {
            float d = Vector2.Distance(_bones[i].Tip, origin);
            if (d <= best)
            {
                best = d;
                parent = i;
            }
        }

        if (parent >= 0)
        {
            origin = _bones[parent].Tip;
            // Snapping moves the origin, so the length is checked again against the snapped
            // position.
            if (Vector2.Distance(origin, tip) < MinBoneLength)
            {
                return null;
            }
        }

        var bones = _bones.Append(new BoneSpec(origin, tip, parent)).ToArray();
        // Bone poses hold two values per bone. Example: keys for 3 bones have 6 values, and they
        // grow to 8 with the new bone's two set to zero.
        return new RigData(Mode, _curve, Lattice, bones, KeysResized(bones.Length * 2))
            { Options = Options };
    }

    /// <summary>Quita el último hueso y recorta las poses de las claves.</summary>
    public RigData? WithoutLastBone()
    {
        if (Mode != DeformMode.Bones || _bones.Length == 0)
        {
            return null;
        }

        return new RigData(
            Mode, _curve, Lattice, _bones[..^1], KeysResized((_bones.Length - 1) * 2))
            { Options = Options };
    }

    /// <summary>
    /// Mueve a <paramref name="to"/> los extremos de hueso que están en <paramref name="from"/>
    /// (dentro de la tolerancia). Devuelve null fuera del modo huesos, si nada cambia o si algún
    /// hueso queda demasiado corto.
    /// </summary>
    public RigData? WithBonePointMoved(Vector2 from, Vector2 to, float tolerance = 1e-2f)
    {
        if (Mode != DeformMode.Bones)
        {
            return null;
        }

        // The current rig is never modified; edits go to a copy.
        var bones = (BoneSpec[])_bones.Clone();
        bool changed = false;
        for (int i = 0; i < bones.Length; i++)
        {
            var (origin, tip, parent) = bones[i];
            // Both ends are tested against the same point, so moving a joint moves the parent's
            // tip and the child's origin together.
            if (Vector2.Distance(origin, from) <= tolerance)
            {
                origin = to;
            }

            if (Vector2.Distance(tip, from) <= tolerance)
            {
                tip = to;
            }

            if (Vector2.Distance(origin, tip) < MinBoneLength)
            {
                // A single bone that ends up too short discards the whole move, with no partial
                // result.
                return null;
            }

            changed |= origin != bones[i].Origin || tip != bones[i].Tip;
            bones[i] = new BoneSpec(origin, tip, parent);
        }

        if (!changed)
        {
            return null;
        }

        return new RigData(Mode, _curve, Lattice, bones, _keys)
            { Options = Options };
    }

    private RigKey[] KeysResized(int poseSize)
    {
        var keys = new RigKey[_keys.Length];
        for (int i = 0; i < keys.Length; i++)
        {
            var poseValues = new Vector2[poseSize];
            // Shorter poses are padded with zeros and longer ones are truncated to poseSize.
            _keys[i].Pose.Values.Slice(0, Math.Min(_keys[i].Pose.Values.Length, poseSize))
                .CopyTo(poseValues);
            keys[i] = _keys[i] with { Pose = new RigPose(poseValues) };
        }

        return keys;
    }

    private RigData(
        DeformMode mode,
        ControlPoint[] curve, LatticeSpec lattice, BoneSpec[] bones, RigKey[] keys)
    {
        Mode = mode;
        _curve = curve;
        Lattice = lattice;
        _bones = bones;
        _keys = keys;
    }

    /// <summary>Modo de deformación del rig.</summary>
    public DeformMode Mode { get; }

    /// <summary>Opciones del rig; se copian en cada mutación.</summary>
    public RigOptions Options { get; private init; }

    public LatticeSpec Lattice { get; }

    public ReadOnlySpan<ControlPoint> Curve => _curve;

    public ReadOnlySpan<BoneSpec> Bones => _bones;

    /// <summary>Claves persistentes ordenadas por frame.</summary>
    public ReadOnlySpan<RigKey> Keys => _keys;

    /// <summary>Un rig de huesos sin huesos no tiene nada que deformar.</summary>
    public bool IsEmpty => Mode == DeformMode.Bones && _bones.Length == 0;

    /// <summary>
    /// Example: 4 curve points give 12 values, and a 4 × 3 lattice also gives 12.
    /// </summary>
    public int PoseSize => Mode switch
    {
        DeformMode.Curve => _curve.Length * 3,
        DeformMode.Envelope => Lattice.Columns * Lattice.Rows,
        // Dos valores por hueso.
        _ => _bones.Length * 2,
    };

    /// <summary>
    /// Rig de curva nuevo: cuatro puntos repartidos a lo largo del eje mayor de la caja del objeto,
    /// centrados en ella.
    /// </summary>
    public static RigData NewCurve(Vector2 min, Vector2 max)
    {
        var center = (min + max) / 2;
        bool horizontal = max.X - min.X >= max.Y - min.Y;
        // The length is at least 1, so a zero-sized box still gets four distinct points. Ties go
        // horizontal. Example: a width of 90 gives offsets -45, -15, 15, 45.
        float halfLength = Math.Max(horizontal ? max.X - min.X : max.Y - min.Y, 1f) / 2;

        var points = new Vector2[CurvePoints];
        for (int i = 0; i < CurvePoints; i++)
        {
            float offset = -halfLength + 2 * halfLength * i / (CurvePoints - 1);
            points[i] = center + (horizontal ? new Vector2(offset, 0) : new Vector2(0, offset));
        }

        var curve = new ControlPoint[CurvePoints];
        CurveMath.FromCatmullRom(points, curve, 0.5f);
        return new RigData(DeformMode.Curve, curve, default, Array.Empty<BoneSpec>(), Array.Empty<RigKey>());
    }

    /// <summary>
    /// Rig de envolvente nuevo a partir de la caja del objeto: retícula <paramref name="columns"/> ×
    /// <paramref name="rows"/> con un margen de <see cref="LatticePadding"/> para que el objeto no
    /// toque los bordes.
    /// </summary>
    public static RigData NewEnvelope(Vector2 min, Vector2 max, int columns, int rows)
    {
        // The clamps and the minimum size keep the spec within what the FfdLattice constructor
        // accepts. Example: box (0,0)–(100,40) gives origin (-8,-8) and size (116,56).
        var spec = new LatticeSpec(
            min - new Vector2(LatticePadding),
            Vector2.Max(max - min + new Vector2(2 * LatticePadding), Vector2.One),
            Math.Clamp(columns, 2, FfdLattice.MaxPointsPerAxis),
            Math.Clamp(rows, 2, FfdLattice.MaxPointsPerAxis));
        return new RigData(DeformMode.Envelope, Array.Empty<ControlPoint>(), spec, Array.Empty<BoneSpec>(), Array.Empty<RigKey>());
    }

    /// <summary>Rig de huesos nuevo, sin huesos, con las opciones por defecto para huesos.</summary>
    public static RigData NewBones() => new(
        DeformMode.Bones, Array.Empty<ControlPoint>(), default, Array.Empty<BoneSpec>(), Array.Empty<RigKey>())
    { Options = RigOptions.ForNewBones };

    /// <summary>Sustituye las opciones, normalizadas; el resto del rig no cambia.</summary>
    public RigData WithOptions(RigOptions options)
        => new(Mode, _curve, Lattice, _bones, _keys) { Options = options.Normalized() };

    /// <summary>
    /// Reemplaza los puntos de control de la curva. Si cambia su número, las claves guardadas ya no
    /// corresponden a la geometría y se descartan.
    /// </summary>
    public RigData WithCurve(ReadOnlySpan<ControlPoint> curve)
        => new(Mode, curve.ToArray(), Lattice, _bones,
               curve.Length == _curve.Length ? _keys : Array.Empty<RigKey>()) { Options = Options };

    /// <summary>Sustituye la retícula; si cambia su disposición de puntos, las claves se descartan.</summary>
    public RigData WithLattice(LatticeSpec spec)
    {
        // Only the point counts decide this; moving or resizing the lattice keeps the keys.
        bool layoutKept = spec.Columns == Lattice.Columns && spec.Rows == Lattice.Rows;
        return new RigData(Mode, _curve, spec, _bones, layoutKept ? _keys : Array.Empty<RigKey>())
            { Options = Options };
    }

    /// <summary>¿Hay clave exactamente en este frame?</summary>
    public bool HasKeyAt(int frame) => IndexOfKey(frame) >= 0;

    /// <summary>Índice de la clave en este frame y -1 si no la hay; compara enteros, así que es exacta.</summary>
    private int IndexOfKey(int frame)
    {
        // Búsqueda binaria: la lista de claves está ordenada por frame.
        int low = 0, high = _keys.Length - 1;
        // This depends on _keys being sorted by frame; WithKey, WithKeyMoved and Restore sort
        // before storing.
        while (low <= high)
        {
            int mid = (low + high) >> 1;
            int at = _keys[mid].Frame;
            if (at == frame)
            {
                return mid;
            }

            if (at < frame)
            {
                low = mid + 1;
            }
            else
            {
                high = mid - 1;
            }
        }

        return -1;
    }

    /// <summary>
    /// Frame de la clave con la que empieza el tramo que contiene el frame dado; null si no hay
    /// tramo ni clave en ese frame.
    /// </summary>
    public int? SegmentStart(int frame)
    {
        // Example: with keys at 0, 10 and 20, frame 15 gives 10 and frame 20 gives 20. Frame 25,
        // or a frame before 0, gives null.
        for (int i = 0; i < _keys.Length - 1; i++)
        {
            if (_keys[i].Frame <= frame && frame < _keys[i + 1].Frame)
            {
                return _keys[i].Frame;
            }
        }

        return HasKeyAt(frame) ? frame : null;
    }

    /// <summary>Cambia la curva de la clave en ese frame; null si no hay clave.</summary>
    public RigData? WithKeyCurve(int frame, EaseCurve curve)
    {
        int index = IndexOfKey(frame);
        if (index < 0)
        {
            return null;
        }

        var keys = (RigKey[])_keys.Clone();
        keys[index] = RigKey.Create(frame, keys[index].Pose, curve);
        return new RigData(Mode, _curve, Lattice, _bones, keys) { Options = Options };
    }

    /// <summary>
    /// Fija una clave en un frame. Si no había ninguna y el frame es posterior a 0, se añade también
    /// una clave en reposo en el frame 0.
    ///
    /// Con <paramref name="pinRest"/>, los frames vecinos sin clave cuya pose evaluada es nula reciben
    /// una clave en reposo, de modo que la clave nueva no altera los tramos contiguos.
    /// </summary>
    public RigData WithKey(int frame, RigPose pose, Easing easing = Easing.EaseInOut, bool pinRest = false)
        => WithKey(frame, pose, EaseCurve.FromLegacy(easing), pinRest);

    /// <summary>Igual que arriba pero recibe la curva de animación completa.</summary>
    public RigData WithKey(int frame, RigPose pose, EaseCurve curve, bool pinRest = false)
    {
        List<RigKey> keys = new(_keys);
        if (keys.Count == 0 && frame > 0)
        {
            // Sin claves previas, la animación parte del reposo en el frame 0.
            keys.Add(RigKey.Create(0, RigPose.Zero(PoseSize), curve));
        }

        // PoseAt reads this rig's existing keys, not the list being built. With no previous keys
        // it returns zero, so both neighbours are pinned. A frame-0 key added just above already
        // counts as existing for neighbour 1.
        if (pinRest && (_keys.Length > 0 || frame > 0))
        {
            foreach (int neighbor in new[] { frame - 1, frame + 1 })
            {
                if (neighbor < 0 || keys.Exists(k => k.Frame == neighbor))
                {
                    continue;
                }

                // Sólo los vecinos que todavía están en reposo.
                if (PoseAt(neighbor).IsZero)
                {
                    keys.Add(RigKey.Create(neighbor, RigPose.Zero(PoseSize), curve));
                }
            }
        }

        int index = keys.FindIndex(k => k.Frame == frame);
        if (index >= 0)
        {
            // The key at this frame replaces whatever was there, including a rest key added in
            // this same call.
            keys[index] = RigKey.Create(frame, pose, curve);
        }
        else
        {
            keys.Add(RigKey.Create(frame, pose, curve));
        }

        // Frames are unique at this point, so the unstable sort still gives a well-defined order.
        keys.Sort((a, b) => a.Frame.CompareTo(b.Frame));
        return new RigData(Mode, _curve, Lattice, _bones, keys.ToArray()) { Options = Options };
    }

    /// <summary>
    /// Mueve la clave de <paramref name="from"/> a <paramref name="to"/> sin cambiar su pose ni su
    /// curva; la clave que hubiese en el destino queda reemplazada. Devuelve null si no hay clave en
    /// el origen, si el destino es el mismo o si es negativo.
    /// </summary>
    public RigData? WithKeyMoved(int from, int to)
    {
        int index = IndexOfKey(from);
        if (index < 0 || from == to || to < 0)
        {
            return null;
        }

        var moved = _keys[index];
        var keys = new List<RigKey>(_keys);
        keys.RemoveAt(index);
        // Removing the key at the destination first keeps each frame to at most one key.
        keys.RemoveAll(k => k.Frame == to);
        keys.Add(moved with { Frame = to });
        keys.Sort((a, b) => a.Frame.CompareTo(b.Frame));
        return new RigData(Mode, _curve, Lattice, _bones, keys.ToArray()) { Options = Options };
    }

    /// <summary>Borra la clave en un frame; null si no había clave ahí.</summary>
    public RigData? WithoutKey(int frame)
    {
        int index = IndexOfKey(frame);
        if (index < 0)
        {
            return null;
        }

        var keys = new List<RigKey>(_keys);
        keys.RemoveAt(index);
        return new RigData(Mode, _curve, Lattice, _bones, keys.ToArray()) { Options = Options };
    }

    /// <summary>
    /// Traslada todas las claves según el desplazamiento recibido, conservando su pose y su curva.
    /// Las claves que caen en un frame negativo se descartan. Devuelve null si no cambia ningún frame.
    /// </summary>
    public RigData? WithFramesShifted(FrameShift shift)
    {
        // The first pass only counts survivors and detects change. This lets it return null
        // without allocating and size the array exactly.
        int survivors = 0;
        bool moved = false;
        foreach (var k in _keys)
        {
            int to = shift.Map(k.Frame);
            if (to >= 0)
            {
                survivors++;
            }

            if (to != k.Frame)
            {
                moved = true;
            }
        }

        if (!moved)
        {
            return null;
        }

        var keys = new RigKey[survivors];
        int written = 0;
        foreach (var k in _keys)
        {
            int to = shift.Map(k.Frame);
            if (to >= 0)
            {
                keys[written++] = k with { Frame = to };
            }
        }

        return new RigData(Mode, _curve, Lattice, _bones, keys) { Options = Options };
    }

    /// <summary>Mismas claves que <paramref name="other"/> sobre la geometría de este rig.</summary>
    internal RigData WithKeysOf(RigData other) => new(Mode, _curve, Lattice, _bones, other._keys) { Options = Options };

    /// <summary>Borra todas las claves.</summary>
    public RigData WithoutKeys() => new(Mode, _curve, Lattice, _bones, Array.Empty<RigKey>()) { Options = Options };

    /// <summary>
    /// Pose en un frame continuo. Entre dos claves se interpola con la curva de la primera del tramo;
    /// antes de la primera clave y después de la última se mantiene la pose de ésta.
    /// </summary>
    public RigPose PoseAt(float frame)
    {
        if (_keys.Length == 0)
        {
            return RigPose.Zero(PoseSize);
        }

        // Before the first key and after the last, the pose is held rather than extrapolated.
        if (frame <= _keys[0].Frame)
        {
            return _keys[0].Pose;
        }

        if (frame >= _keys[^1].Frame)
        {
            return _keys[^1].Pose;
        }

        for (int i = 0; i < _keys.Length - 1; i++)
        {
            var from = _keys[i];
            var to = _keys[i + 1];
            if (frame >= from.Frame && frame < to.Frame)
            {
                // Example: with keys at 10 and 20, frame 12.5 passes 0.25 to the curve of the key
                // at 10.
                float param = from.Curve.Evaluate((frame - from.Frame) / (to.Frame - from.Frame));
                return RigPose.Lerp(from.Pose, to.Pose, param);
            }
        }

        // This is reached only when no comparison holds, as with a NaN frame.
        return _keys[^1].Pose;
    }

    /// <summary>
    /// Reconstruye un rig a partir de sus datos persistidos, ordenando las claves por frame y
    /// normalizando las opciones.
    /// </summary>
    public static RigData Restore(DeformMode mode, ControlPoint[] curve, LatticeSpec lattice, BoneSpec[] bones, RigKey[] keys, RigOptions options = default)
    {
        // The caller's array is cloned so it is not reordered. The curve and bone arrays are
        // stored as given.
        var sorted = (RigKey[])keys.Clone();
        Array.Sort(sorted, (a, b) => a.Frame.CompareTo(b.Frame));
        return new RigData(mode, curve, lattice, bones, sorted) { Options = options.Normalized() };
    }
}
