namespace AppAnimation2d.Core;

/// <summary>
/// Una curva guardada en la biblioteca: la clave, el código textual y la
/// posición. La curva se reconstruye parseando el código — el código es
/// la verdad.
/// </summary>
public sealed record SavedCurve(string Key, string Code, int Position)
{
    /// <summary>La curva reconstruida del código, o <see langword="null"/>
    /// si el código está corrupto (la curva no aparece en la paleta —
    /// ningún dato corrompido crashea ni aparece truncado).</summary>
    public EaseCurve? Curve => EaseCurve.TryParse(Code, out var c) ? c : null;
}
