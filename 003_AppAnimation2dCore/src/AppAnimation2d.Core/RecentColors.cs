namespace AppAnimation2d.Core;

/// <summary>
/// La cola de colores recientes del diálogo nativo: el último al frente, ocho como máximo. Empujar
/// uno ya presente lo pasa al frente en vez de duplicarlo. Puro: la garantía se prueba sin tocar
/// el diálogo.
/// </summary>
public static class RecentColors
{
    /// <summary>Capacidad del hueco que pinta las cajas y que viaja en el proyecto.</summary>
    public const int Max = 8;
    
    public static uint[] Push(IReadOnlyList<uint>? list, uint argb)
    {
        // The new color always goes first, even when there is no previous list.
        var result = new List<uint>(Max) { argb };
        if (list == null) return result.ToArray();
        foreach (var c in list)
        {
            // Older colors past the first Max − 1 are dropped. An earlier copy of argb is skipped,
            // which moves it to the front.
            if (result.Count == Max) break;
            if (c != argb) result.Add(c);
        }
        return result.ToArray();
    }

    /// <summary>
    /// La lista que viaja en el proyecto, sana como la deja Push: sin duplicados y sin más de
    /// <see cref="Max"/>.
    /// </summary>
    public static uint[]? Normalize(uint[]? list)
    {
        if (list == null) return null;
        var result = new List<uint>(Max);
        foreach (var c in list)
        {
            if (result.Count == Max) break;
            // The first occurrence wins and order is kept. Null stays null, while an empty list
            // gives an empty array.
            if (!result.Contains(c)) result.Add(c);
        }
        return result.ToArray();
    }
}
