using System.Numerics;

namespace AppAnimation2d.Core.Deform;

/// <summary>
/// Una máquina del pipeline: calcula, a partir de la posición de reposo de los vértices
/// y su estado actual, la posición desfigurada de cada vértice. Sus parámetros editables
/// viven en subclases concretas; la entrada que irá a las máquinas son siempre los vértices
/// de reposo, nunca el mallado ya desfigurado por una máquina anterior.
/// </summary>
public abstract class Deformer
{
    private float _influence = 1f;

    /// <summary>El asa comienza sucia: la primera <see cref="DeformPipeline.Update"/>
    /// debe estimarla aunque nada haya llamado a <see cref="Invalidate"/>.</summary>
    public bool IsDirty { get; private set; } = true;

    /// <summary>
    /// Se incrementa en cada edición. Lo compara el pipeline frente a la última versión con
    /// la que estimó esta máquina, de modo que un cambio en un asa invalida por sí solo la
    /// malla <em>y</em> sus máquinas en cadena, sin notificación manual (paso 5.3c).
    /// </summary>
    public int Version { get; private set; }

    /// <summary>
    /// Cuánto se desvía de la geometría de reposo: 0 es nada, 1 es la estimación
    /// completa (paso 5.6).
    /// </summary>
    public float Influence
    {
        get => _influence;
        set
        {
            value = Math.Clamp(value, 0, 1);
            // Setting the same value, or one that clamps to it, leaves Version alone, so nothing
            // recomposes.
            if (_influence == value) return;
            _influence = value;
            // Only Version changes, not IsDirty. The pipeline recomposes with the last output
            // without evaluating again.
            Version++;
        }
    }

    /// <summary>Estima sobre <paramref name="output"/> la posición desfigurada de cada vértice.</summary>
    protected abstract void Evaluate(Span<Vector2> output);

    protected void Invalidate()
    {
        // Both flags are needed: IsDirty makes Refresh re-evaluate, and Version makes the pipeline
        // notice.
        IsDirty = true;
        Version++;
    }

    /// <summary>
    /// Lleva del reposo del trazo al de esta máquina los vértices adosados, que no son de
    /// ese trazo y por eso no figuran en su mallado (paso 6c): los ojos, sobre la cara.
    /// Por defecto los copia tal cual; la curva los <em>proyecta sobre sí misma</em>.
    /// <paramref name="bone"/> indica, si procede, de qué hueso cuelga cada punto.
    /// </summary>
    public virtual void MapPoints(ReadOnlySpan<Vector2> rest, Span<Vector2> destination, int bone = -1) => rest.CopyTo(destination);

    /// <summary>Estima la salida solo si la máquina está sucia, y la deja limpia.</summary>
    internal void Refresh(Span<Vector2> output)
    {
        // A clean deformer leaves output untouched, so the buffer must keep the previous result
        // between calls.
        if (!IsDirty) return;
        Evaluate(output);
        IsDirty = false;
    }
}
