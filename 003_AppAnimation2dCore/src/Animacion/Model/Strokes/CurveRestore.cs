namespace AppAnimation2d.Core;

/// <summary>
/// El reverso de <see cref="Stroke.Splice"/>: hace que las piezas de un
/// partido de un trazo curvo vuelvan a ser curvas, reajustando los puntos
/// de cada pieza. Puro; el CRDT y el undo-redo lo aplican igual, cada uno
/// con su api.
/// </summary>
public static class CurveRestore
{
    /// <summary>Tolerancia del ajuste (px): un poco mas laxa que el ajuste
    /// al cerrar el trazo, para cerrar el bucle aunque el original tuviera
    /// rizado de mano alzada.</summary>
    private const float Tolerance = 0.3f;

    /// <summary>
    /// La pieza recuperada de <paramref name="original"/>: si el original
    /// era curvo, <paramref name="piece"/> no es una curva ya y tiene al
    /// menos tres puntos, reajusta los puntos de la pieza por curvas con
    /// <see cref="Tolerance"/> y un paso mínimo del doble del grosor del
    /// original. Si no, el <paramref name="piece"/> tal cual.
    /// </summary>
    public static Stroke Piece(Stroke original, Stroke piece)
    {
        // The piece is returned unchanged if the original was straight, the piece is already
        // curved, or the piece has fewer than 3 points, which is too few to fit.
        if (!StrokeCurve.IsCurved(original.Snapshot()) ||
            StrokeCurve.IsCurved(piece.Snapshot()) || piece.Count < 3)
            return piece;

        var snap = piece.Snapshot();
        // The minimum step is twice the stroke size but never under 4. For example, size 1.5 gives
        // 4 and size 3 gives 6.
        var result = CurveFit.Fit(snap, Tolerance, MathF.Max(4f, original.Size * 2f));
        return piece.WithPoints(result, null);
    }

    /// <summary>Las piezas del partido del original, con la misma regla.</summary>
    public static Stroke[] Pieces(Stroke original, Stroke[] pieces)
    {
        // There is one output per input, in the same order, so callers can pair the pieces by
        // index.
        var result = new Stroke[pieces.Length];
        for (var i = 0; i < pieces.Length; i++)
            result[i] = Piece(original, pieces[i]);
        return result;
    }
}
