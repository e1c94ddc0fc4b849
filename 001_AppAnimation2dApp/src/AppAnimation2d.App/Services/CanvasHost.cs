namespace AppAnimation2d.App.Services;

using AppAnimation2d.App.Controls;

/// <summary>
/// Acceso compartido al lienzo de dibujo activo.
/// </summary>
public static class CanvasHost
{
    /// <summary>Lienzo de dibujo activo, si lo hay.</summary>
    public static DrawingCanvasControl? Canvas { get; set; }
}
