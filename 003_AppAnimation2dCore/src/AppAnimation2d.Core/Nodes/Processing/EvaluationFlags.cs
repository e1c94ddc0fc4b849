namespace AppAnimation2d.Core.Nodes;

/// <summary>
/// Cómo se evalúa una pasada. Viaja como la <i>clave</i> de <see cref="NodeEvaluator.Evaluate(NodeId, int, int, float)"/>,
/// así que una pasada con otras banderas no reutiliza lo calculado con éstas; los procesadores la leen en
/// <see cref="NodeContext.Key"/>.
/// </summary>
[Flags]
public enum EvaluationFlags
{
    None = 0,

    /// <summary>Se está componiendo en el editor: se ven las capas guía y las imágenes de referencia.</summary>
    IncludeReference = 1,

    /// <summary>Se dibujan todas las capas aunque alguna esté en solo.</summary>
    IgnoreSolo = 2,
}
