using System.Numerics;

namespace AppAnimation2d.Core.Deform;

/// <summary>
/// Deformador de retícula libre (FFD, Sederberg &amp; Parry 1986).
///
/// Cada vértice se enlaza una sola vez a la retícula en reposo: la fracción de la caja en la que
/// cae y el resto que queda fuera de ella. Al mover los controles de la retícula se desplazan los
/// vértices enlazados. Los tiradores de edición son los propios controles de la retícula.
/// </summary>
public sealed class FfdDeformer : Deformer, IGizmoTarget
{
    private readonly FfdBinding[] _bindings;

    public FfdDeformer(DeformMesh mesh, FfdLattice lattice)
    {
        Lattice = lattice;
        // Los enlaces salen de las posiciones de reposo de la malla y quedan fijos para esta instancia.
        _bindings = new FfdBinding[mesh.VertexCount];
        // Bind throws unless mesh.Rest has exactly VertexCount entries. The bindings are computed
        // once here, so later edits to the lattice move only the controls and never rebind.
        lattice.Bind(mesh.Rest, _bindings);
    }

    /// <summary>Retícula y sus puntos de control.</summary>
    public FfdLattice Lattice { get; }

    /// <summary>
    /// Cuando está activo, <see cref="TryHit"/> sólo tiene en cuenta los controles de las esquinas.
    /// </summary>
    public bool CornersOnly { get; set; }

    public void SetControls(ReadOnlySpan<Vector2> controls)
    {
        // A span longer than Control makes CopyTo throw. A shorter one overwrites only the leading
        // controls and leaves the rest as they were.
        controls.CopyTo(Lattice.Control);
        Invalidate();
    }

    /// <summary>Devuelve los controles de la retícula a su posición de reposo.</summary>
    public void ResetLattice()
    {
        Lattice.Reset();
        Invalidate();
    }

    protected override void Evaluate(Span<Vector2> output)
        => Lattice.Apply(_bindings, output);

    /// <summary>
    /// Correspondencia externa: enlaza los puntos dados al vuelo, sin tocar los enlaces de la malla
    /// ni invalidar la evaluación.
    /// </summary>
    public override void MapPoints(
        ReadOnlySpan<Vector2> rest, Span<Vector2> destination, int bone = -1)
    {
        // These are per-call bindings that leave _bindings untouched. Bind and Apply each throw
        // unless rest, this buffer and destination all have the same length.
        Span<FfdBinding> bindings = stackalloc FfdBinding[rest.Length];
        Lattice.Bind(rest, bindings);
        Lattice.Apply(bindings, destination);
    }

    public bool TryHit(Vector2 cursor, float radius, out int handleId, out float distance)
    {
        // El radio llega ya en unidades del mundo; `HitTester.PixelsToWorld` hace la conversión del
        // lado de la vista, lo que mantiene el zoom fuera de este deformador.
        handleId = -1;
        // The search starts at the radius, so only controls within it count. Because the test uses
        // <=, a control exactly at the radius still hits and the later index wins a tie. On a
        // miss, distance stays equal to radius.
        distance = radius;
        for (int i = 0; i < Lattice.Control.Length; i++)
        {
            if (CornersOnly && !IsCorner(i))
            {
                continue;
            }

            float d = Vector2.Distance(Lattice.Control[i], cursor);
            if (d <= distance)
            {
                distance = d;
                handleId = i;
            }
        }

        return handleId >= 0;
    }

    private bool IsCorner(int index)
    {
        // Example: with 4 columns, index 7 is column 3, row 1. It is a corner only if its row is
        // also 0 or Rows - 1.
        int column = index % Lattice.Columns;
        int row = index / Lattice.Columns;
        return (column == 0 || column == Lattice.Columns - 1) && (row == 0 || row == Lattice.Rows - 1);
    }

    public Vector2 GetHandle(int handleId) => Lattice.Control[handleId];

    public void DragTo(int handleId, Vector2 world)
    {
        // There is no range check here, so handleId must come from TryHit or GetHandle. An index
        // outside Control makes the indexer throw.
        Lattice.Control[handleId] = world;
        Invalidate();
    }
}

/// <summary>
/// Enlace de un vértice con una retícula: la fracción de la caja en la que cae (limitada a [0, 1])
/// y el resto que queda entre el vértice y ese punto de la caja.
/// </summary>
public readonly record struct FfdBinding(Vector2 Local, Vector2 Residual);

/// <summary>
/// Retícula rectangular de controles alineada con los ejes.
///
/// Los puntos de reposo se reparten uniformemente sobre la caja y los controles parten de ellos,
/// así que sin editar nada la retícula está en reposo.
/// </summary>
public sealed partial class FfdLattice
{
    /// <summary>Tope de filas y de columnas.</summary>
    public const int MaxPointsPerAxis = 16;

    private readonly Vector2[] _rest;
    private readonly Vector2[] _control;

    public FfdLattice(Vector2 origin, Vector2 size, int columns, int rows)
    {
        // At least two points per axis keeps columns - 1 and rows - 1 non-zero in the spacing
        // below. The upper limit is what lets Apply size its weight buffers to MaxPointsPerAxis.
        if (columns is < 2 or > MaxPointsPerAxis || rows is < 2 or > MaxPointsPerAxis)
        {
            throw new ArgumentOutOfRangeException(nameof(columns), $"La retícula admite de 2 a {MaxPointsPerAxis} puntos por eje.");
        }

        if (size.X <= 0 || size.Y <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(size), "El tamaño debe ser positivo en los dos ejes.");
        }

        Origin = origin;
        Size = size;
        Columns = columns;
        Rows = rows;
        _rest = new Vector2[columns * rows];
        _control = new Vector2[columns * rows];
        for (int row = 0; row < rows; row++)
        {
            for (int column = 0; column < columns; column++)
            {
                // Example: with size.X 100 and 5 columns, the offsets are 0, 25, 50, 75, 100. The
                // last point always lands on origin + size.
                _rest[row * columns + column] = origin + new Vector2(
                    size.X * column / (columns - 1), size.Y * row / (rows - 1));
            }
        }

        // Controls start equal to the rest points, so a fresh lattice leaves every vertex in
        // place.
        Reset();
    }

    public Vector2 Origin { get; }

    /// <summary>Dimensiones de la retícula. Cada eje debe ser estrictamente positivo.</summary>
    public Vector2 Size { get; }

    public int Columns { get; }

    public int Rows { get; }

    /// <summary>Puntos de reposo de la retícula, en el mismo orden que <see cref="Control"/>.</summary>
    public ReadOnlySpan<Vector2> Rest => _rest;

    /// <summary>Controles con su desplazamiento; el deformador los mueve y los guarda.</summary>
    public Span<Vector2> Control => _control;

    public int Index(int column, int row) => row * Columns + column;

    /// <summary>Lleva todos los controles a su posición de reposo.</summary>
    public void Reset() => _rest.AsSpan().CopyTo(_control);

    /// <summary>
    /// Retícula que envuelve una nube de puntos con el margen indicado; cada eje mide al menos uno.
    /// </summary>
    public static FfdLattice Around(
        ReadOnlySpan<Vector2> points, int columns, int rows, float padding = 0f)
    {
        var (min, max) = Simd2D.Bounds(points);
        var origin = min;
        // Each axis is at least 1, so a single point or a straight line of points still yields a
        // lattice the constructor accepts. The padding is added on both sides: points spanning x
        // 10..30 with padding 5 give an origin of 5 and a width of 30.
        var size = Vector2.Max(max - min + new Vector2(2 * padding), Vector2.One);
        return new FfdLattice(origin - new Vector2(padding), size, columns, rows);
    }

    /// <summary>Calcula el enlace de cada vértice con la retícula en reposo.</summary>
    public void Bind(ReadOnlySpan<Vector2> vertices, Span<FfdBinding> destination)
    {
        if (destination.Length != vertices.Length)
        {
            throw new ArgumentException("El destino debe tener un enlace por vértice.", nameof(destination));
        }

        for (int i = 0; i < vertices.Length; i++)
        {
            // Dividing by Size is defined because the constructor requires both axes to be
            // positive. Vertices outside the box clamp to its edge and the residual keeps the
            // rest. Example: origin (0,0), size (100,50), vertex (120,25) gives local (1,0.5) and
            // residual (20,0).
            var local = Vector2.Clamp((vertices[i] - Origin) / Size, Vector2.Zero, Vector2.One);
            destination[i] = new FfdBinding(local, vertices[i] - (Origin + local * Size));
        }
    }

    /// <summary>
    /// Coloca cada vértice enlazado sobre la retícula actual: el volumen de Bézier de los controles
    /// (producto de polinomios de Bernstein en los dos ejes) en su fracción de la caja, más el resto
    /// que quedaba fuera de ella. Con los controles en reposo cada vértice vuelve a su sitio.
    /// </summary>
    public void Apply(ReadOnlySpan<FfdBinding> bindings, Span<Vector2> destination)
    {
        if (destination.Length != bindings.Length)
        {
            throw new ArgumentException("El destino debe tener un vértice por enlace.", nameof(destination));
        }

        // The buffers are sized for the largest allowed lattice. Bernstein fills only the first
        // degree + 1 entries, and the loops below read no further.
        Span<float> across = stackalloc float[MaxPointsPerAxis];
        Span<float> down = stackalloc float[MaxPointsPerAxis];
        for (int i = 0; i < bindings.Length; i++)
        {
            var (local, residual) = bindings[i];
            Bernstein(Columns - 1, local.X, across);
            Bernstein(Rows - 1, local.Y, down);
            var point = Vector2.Zero;
            for (int row = 0; row < Rows; row++)
            {
                // When local.Y is exactly 0 or 1, every row weight except one is exactly zero, so
                // only one row is summed.
                if (down[row] == 0) continue;
                var line = Vector2.Zero;
                for (int column = 0; column < Columns; column++)
                {
                    line += _control[row * Columns + column] * across[column];
                }

                point += line * down[row];
            }

            // With controls at rest, their uniform spacing makes the Bézier sum equal Origin +
            // local * Size, so adding the residual gives back the bound vertex.
            destination[i] = point + residual;
        }
    }

    /// <summary>Los <paramref name="degree"/> + 1 polinomios de Bernstein de ese grado en <paramref name="t"/>.</summary>
    private static void Bernstein(int degree, float t, Span<float> weights)
    {
        // De Casteljau sobre los pesos: cada paso reparte el peso de un punto entre él y el siguiente.
        float u = 1 - t;
        // Example for degree 2 and t = 0.5: after step 1 the weights are [0.5, 0.5], and after
        // step 2 they are [0.25, 0.5, 0.25]. They always sum to 1.
        weights[0] = 1;
        for (int step = 1; step <= degree; step++)
        {
            weights[step] = weights[step - 1] * t;
            // The loop runs downward so that weights[k - 1] still holds the previous step's value
            // when it is read.
            for (int k = step - 1; k > 0; k--)
            {
                weights[k] = weights[k] * u + weights[k - 1] * t;
            }

            weights[0] *= u;
        }
    }
}

/// <summary>
/// Selección y arrastre de tiradores entre varios objetos editables.
///
/// Gana el tirador más cercano de todos los objetos registrados. Durante el arrastre se conserva la
/// distancia inicial entre el puntero y el tirador, y cancelar lo devuelve a su posición de partida.
/// </summary>
public sealed class GizmoDragger
{
    private readonly List<IGizmoTarget> _targets = new();
    private IGizmoTarget? _active;
    private int _handle;

    /// <summary>Distancia entre el puntero y el tirador al comenzar; se conserva durante todo el arrastre.</summary>
    private Vector2 _grabOffset;

    /// <summary>Posición del tirador al comenzar; la usa la cancelación.</summary>
    private Vector2 _startPosition;

    public bool IsDragging => _active is not null;

    public void Add(IGizmoTarget target) => _targets.Add(target);

    public bool Remove(IGizmoTarget target)
    {
        if (ReferenceEquals(_active, target))
        {
            // Cancelling first puts the handle back at its start position and clears _active
            // before the target leaves the list.
            Cancel();
        }

        return _targets.Remove(target);
    }

    /// <summary>Busca el tirador más cercano bajo el puntero, sin comenzar arrastre.</summary>
    public bool TryHover(Vector2 cursor, float radius, out IGizmoTarget? target, out int handleId)
    {
        target = null;
        handleId = -1;
        float closest = float.MaxValue;
        foreach (var candidate in _targets)
        {
            // The comparison is strict, so on equal distances the target registered first keeps
            // the hit.
            if (candidate.TryHit(cursor, radius, out int hit, out float d) && d < closest)
            {
                closest = d; target = candidate; handleId = hit;
            }
        }

        return target is not null;
    }

    /// <summary>Comienza un arrastre si hay un tirador bajo el puntero; queda en <see cref="_active"/> hasta terminar.</summary>
    public bool TryBegin(Vector2 cursor, float radius)
    {
        // A drag already in progress is never replaced; End or Cancel must come first.
        if (IsDragging || !TryHover(cursor, radius, out var target, out var handle))
        {
            return false;
        }

        _active = target;
        _handle = handle;
        _startPosition = target!.GetHandle(handle);
        // Example: handle at (10,10) and cursor at (12,9) give an offset of (-2,1), so the handle
        // does not jump onto the cursor.
        _grabOffset = _startPosition - cursor;
        return true;
    }

    /// <summary>
    /// This does nothing when no drag is active.
    /// </summary>
    public void Drag(Vector2 cursor) => _active?.DragTo(_handle, cursor + _grabOffset);

    /// <summary>Termina el arrastre dejando el tirador donde está.</summary>
    public void End() => _active = null;

    /// <summary>Cancela el arrastre: devuelve el tirador a su posición de partida.</summary>
    public void Cancel()
    {
        _active?.DragTo(_handle, _startPosition);
        _active = null;
    }
}
