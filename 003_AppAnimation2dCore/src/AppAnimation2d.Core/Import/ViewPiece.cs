using System.Numerics;

namespace AppAnimation2d.Core.Import;

/// <summary>
/// Una pieza de la figura de una vista ya trasladada a las coordenadas normalizadas de la
/// animación: centrada en X, apoyada en la planta y con una <c>Height</c> de alto.
///
/// <see cref="Z"/> se decide después, cuando cada pieza se ve en su conjunto: más cerca de la
/// cámara la posición es mayor.
/// </summary>
public sealed record ViewPiece(
    Vector2[] Outline,
    uint Fill,
    int Order,
    float Z,
    Vector2 Center,
    float Area,
    (Vector2 Min, Vector2 Max) Box,
    bool Elongated);

/// <summary>
/// Las piezas de cada vista, en las mismas unidades en las que tiene de alto su figura.
///
/// Aquí solo se reparten para que cada vista tenga las suyas a mano y no solo como trazos
/// sueltos.
/// </summary>
public static class ViewPieces
{
    /// <summary>
    /// Área mínima de un trozo: lo que sale de cerrar los netos de la altura. Con cualquier
    /// umbral mayor se descartan de verdad los de recortarlos.
    /// </summary>
    private const float MinArea = 1e-5f;

    /// <summary>
    /// Una pieza estrecha a lo largo: poco relleno y delgada. Un hueco circular o cuadrado
    /// queda ancho y no se toca.
    /// </summary>
    private const float ThinShare = 0.22f;
    private const float ThinRatio = 3f;

    public static List<ViewPiece> Of(SheetFigure figure)
    {
        // The figure's horizontal centre moves to x = 0 and its Max.Y to y = 0, then everything is
        // divided by the height, clamped at 0.001. With height 200, a point at Max.Y - 200 lands
        // at y = -1.
        var toFigureUnits = Matrix3x2.CreateTranslation(-figure.Center.X, -figure.Max.Y) * Matrix3x2.CreateScale(1 / MathF.Max(0.001f, figure.Height));
        var pieces = new List<ViewPiece>();

        foreach (var item in figure.Items)
        {
            // Items without a fill contribute no pieces.
            if (item.Fill is not uint fill) continue;

            foreach (var subpath in item.Subpaths)
            {
                if (subpath.Segments.Count < 2) continue;

                var outline = Outline.Sample(subpath, toFigureUnits);
                var area = Outline.Area(outline);

                // Un neto de la altura que se cerró es una viga de una coordenada, y
                // cortar por ahí no descarta un trozo: pone dos aristas encaradas una encima
                // de otra. Esas rayitas no se ven y se van en el filtrado por área.
                if (area < MinArea) continue;

                // Order is the piece's index in reading order, the same index Z is computed from
                // below.
                pieces.Add(Describe(outline, fill, pieces.Count, area));
            }
        }

        // Z runs evenly from 0 for the first piece to 1 for the last, so five pieces get 0, 0.25,
        // 0.5, 0.75 and 1. A single piece gets 0 without dividing by zero.
        var last = MathF.Max(1, pieces.Count - 1);

        for (int i = 0; i < pieces.Count; i++)
        {
            pieces[i] = pieces[i] with { Z = i / last };
        }

        return pieces;
    }

    /// <summary>
    /// El contorno volteado; <c>Z</c> igual. Los colores y los números no cambian.
    /// </summary>
    public static ViewPiece Mirror(ViewPiece p) =>
        Describe(Core.Import.Outline.Mirror(p.Outline), p.Fill, p.Order, p.Area) with { Z = p.Z };

    private static ViewPiece Describe(Vector2[] outline, uint fill, int order, float area)
    {
        var box = Core.Import.Outline.Box(outline);
        var size = box.Max - box.Min;

        var longest = MathF.Max(size.X, size.Y);
        var shortest = MathF.Min(size.X, size.Y);

        // This is the share of its box the outline fills. The 1e-9 floor keeps a zero-width box
        // from dividing by zero.
        var full = area / MathF.Max(1e-9f, size.X * size.Y);
        // For example, a 10 by 1 box with area 2 fills 0.2 and is more than three times longer
        // than wide, so it counts as elongated.
        bool elongated = full < ThinShare && longest > ThinRatio * shortest;

        return new ViewPiece(
            outline,
            fill,
            order,
            0,
            Core.Import.Outline.Centroid(outline),
            area,
            box,
            elongated);
    }
}
