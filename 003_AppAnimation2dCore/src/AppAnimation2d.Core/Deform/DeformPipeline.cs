using System.Numerics;

namespace AppAnimation2d.Core.Deform;

/// <summary>
/// Pila ordenada de máquinas sobre un mallado. La entrada es una sola: el arreglo de
/// vértices de reposo. No hay entrada intermedia por máquina (decisión 3 de la bitácora).
/// Cada máquina calcula su posición a partir de esa entrada y de su estado actual; el
/// pipeline compone las posiciones <em>desfiguradas</em> ponderadas por su influencia, y
/// el arreglo actual del mallado es la salida final. Si ninguna máquina cambia, el último
/// estado actual persiste sin llamar a ninguna (decisión 4). Hoy la composición es aditiva:
/// <c>actual = reposo + Σ influenciaᵢ·(desfigurado_i - reposo)</c>.
/// </summary>
public sealed class DeformPipeline
{
    private readonly DeformMesh _mesh;
    /// <summary>
    /// _outputs and _seenVersions run parallel to _deformers. Add and Remove change all three at
    /// the same index.
    /// </summary>
    private readonly List<Deformer> _deformers = [];
    private readonly List<Vector2[]> _outputs = [];
    private readonly List<int> _seenVersions = [];
    private bool _structureChanged = true;

    public DeformPipeline(DeformMesh mesh) => _mesh = mesh;

    public IReadOnlyList<Deformer> Deformers => _deformers;
    public int Version { get; private set; }

    public void Add(Deformer deformer)
    {
        _deformers.Add(deformer);
        _outputs.Add(new Vector2[_mesh.VertexCount]);
        // -1 together with _structureChanged makes sure the new deformer is composed on the next
        // Update.
        _seenVersions.Add(-1);
        _structureChanged = true;
    }

    public bool Remove(Deformer deformer)
    {
        int index = _deformers.IndexOf(deformer);
        if (index < 0) return false;
        _deformers.RemoveAt(index);
        _outputs.RemoveAt(index);
        _seenVersions.RemoveAt(index);
        _structureChanged = true;
        return true;
    }

    /// <summary>
    /// Recalcula el mallado si hay máquinas que lo piden. Devuelve si hubo cambio.
    /// </summary>
    public bool Update()
    {
        if (!NeedsUpdate()) return false;

        // Only dirty deformers re-evaluate. The others leave their last output in the buffer, and
        // it is still composed below.
        for (int i = 0; i < _deformers.Count; i++) _deformers[i].Refresh(_outputs[i]);

        var current = _mesh.Current;
        // Composition restarts from rest every time, so contributions never build up across
        // updates.
        _mesh.Rest.CopyTo(current);
        for (int i = 0; i < _deformers.Count; i++)
        {
            var output = _outputs[i];
            float influence = _deformers[i].Influence;
            // A zero influence adds nothing and is skipped, but its version is still recorded.
            if (influence > 0) Simd2D.AddScaledDifference(current, output, _mesh.Rest, influence);
            _seenVersions[i] = _deformers[i].Version;
        }

        _structureChanged = false;
        Version++;
        return true;
    }

    private bool NeedsUpdate()
    {
        if (_structureChanged) return true;
        for (int i = 0; i < _deformers.Count; i++)
            if (_deformers[i].IsDirty || _deformers[i].Version != _seenVersions[i]) return true;
        return false;
    }
}
