using System.Numerics;

namespace AppAnimation2d.Core.Import;

/// <summary>
/// Una vista ya repartida por piezas: lo que la animación necesita saber de ella y nada más.
///
/// La proyección del documento no cambia en todo el giro, solo la imagen por la que se ve,
/// así que se calcula una vez y se reparte en el anillo en lugar de hacerlo en cada gesto.
/// </summary>
public sealed record TurnView(
    ViewKind Kind,
    bool Mirrored,
    IReadOnlyList<ViewPiece> Pieces);

/// <summary>
/// El anillo de las vistas por las que pasa la animación: las de la fila en orden y de vuelta
/// por las de en medio, que son las de siempre volteadas por el eje vertical. El anillo gira
/// sobre el eje vertical, así que cruzar al lado contrario es cruzar el eje: ni estirar ni
/// comprimir en ningún instante.
///
/// <see cref="ViewPieces"/> da siempre izquierda y derecha respecto al objeto, que es lo
/// conveniente para una posición sola y no lo es aquí.
/// </summary>
public static class TurnRing
{
    public static List<TurnView> Build(ViewRow row)
    {
        var originals = new List<TurnView>(row.Count);

        for (int i = 0; i < row.Count; i++)
        {
            // When the front is not on the left, the row is read back to front.
            var index = row.FrontOnLeft ? i : row.Count - 1 - i;
            originals.Add(new(row.Views[index], false, ViewPieces.Of(row.Figures[index])));
        }

        var ring = new List<TurnView>(originals);

        // La derecha de en medio acaba donde la izquierda empieza y viceversa, y de la primera
        // a la última solo hay el eje vertical, que es circular.
        for (int i = originals.Count - 2; i >= 1; i--)
        {
            var pieces = new List<ViewPiece>(originals[i].Pieces.Count);
            // Mirror keeps each piece's Z and order, so mirrored views keep the depth order of the
            // originals.
            foreach (var piece in originals[i].Pieces) pieces.Add(ViewPieces.Mirror(piece));
            ring.Add(new(originals[i].Kind, true, pieces));
        }

        return ring;
    }
}

/// <summary>
/// Lo que hay que dibujar en un instante del giro, ya puesto en los huecos de la figura y con
/// el color de cada pieza <b>en su vista</b>, no el que tiene la criatura en conjunto.
/// </summary>
public readonly record struct SampledShape(int Track, Vector2[] Points, uint Color, float Depth);
