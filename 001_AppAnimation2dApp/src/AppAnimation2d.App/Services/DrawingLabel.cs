namespace AppAnimation2d.App.Services;

using AppAnimation2d.App.Localization;
using AppAnimation2d.Core;

/// <summary>
/// Etiqueta de presentación de un dibujo.
/// <para>Usa el nombre del dibujo y, si no lo tiene, su número; puede añadir el primer fotograma en que aparece.</para></summary>
public static class DrawingLabel
{
    /// <summary>Etiqueta con el primer fotograma del dibujo, o con la clave de no usado si no aparece en ninguno.</summary>
    public static string WithFrame(LayerDrawing drawing, int index, string frameKey, string unusedKey) =>
        drawing.FirstFrame < 0
            ? Loc.F(unusedKey, Of(drawing, index))
            : Loc.F(frameKey, Of(drawing, index), drawing.FirstFrame + 1);

    /// <summary>Nombre visible del dibujo.</summary>
    public static string Of(LayerDrawing drawing, int index) =>
        drawing.Name ?? Loc.F("drawings.item", index + 1);
}
