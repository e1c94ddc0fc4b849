namespace AppAnimation2d.Core.Tracing;

/// <summary>Qué calca el calco de una imagen: las líneas, las manchas de color, o ambas.</summary>
public enum TraceMode
{
    Line,
    Color,
    Both,
}
