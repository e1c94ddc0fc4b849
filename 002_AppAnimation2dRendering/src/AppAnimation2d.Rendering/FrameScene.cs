using AppAnimation2d.Core.Camera;
using AppAnimation2d.Core.Nodes;

namespace AppAnimation2d.Rendering;

/// <summary>
/// La escena de un fotograma ya interpolada y los datos imprescindibles para
/// rasterizarla.
/// </summary>
public sealed record FrameScene(
    IReadOnlyList<DrawItem> Items,
    CameraView View,
    int SheetWidth,
    int SheetHeight,
    uint Background,
    // Escenas de los instantes del obturador, si las hay.
    FrameScene[]? Samples = null);
