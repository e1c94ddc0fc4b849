using System.Linq;

namespace AppAnimation2d.Core;

/// <summary>
/// La biblioteca de curvas guardadas: curvas nombradas y reutilizables,
/// limitadas a <see cref="MaxCurves"/> — biblioteca que todos usan y tienen
/// presente, no una lista larga.
///
/// Cada curva es un registro en una colección del <see cref="LocalStore"/>.
/// Leer salta las corruptas.
/// </summary>
public sealed class CurveLibrary(LocalStore store)
{
    /// <summary>Tope de curvas guardadas: una biblioteca curada, no un
    /// catálogo inabarcable.</summary>
    public const int MaxCurves = 24;
    private const string Collection = "feel-curves";

    /// <summary>Las curvas guardadas, en el orden en que las devuelve el
    /// almacén. Las de código ilegible se omiten.</summary>
    public List<SavedCurve> List()
    {
        var result = new List<SavedCurve>();
        foreach (var (_, curve) in store.List<SavedCurve>(Collection))
            if (curve.Curve != null)          // corruptas: fuera, sin crash
                result.Add(curve);
        return result;
    }

    /// <summary>
    /// Guarda el feel en la posición siguiente. Null cuando la biblioteca
    /// está llena (<see cref="MaxCurves"/>) o el código ya está guardado —
    /// curva idéntica no se repite.
    /// </summary>
    public SavedCurve? Add(EaseCurve curve)
    {
        var code = curve.ToCode();
        var existing = List();
        // Duplicates are matched on the code text. Since List() drops unreadable records, corrupt
        // entries count neither toward MaxCurves nor as duplicates.
        if (existing.Count >= MaxCurves || existing.Exists(c => c.Code == code))
            return null;

        // Uses max+1 rather than Count so that gaps left by Remove never repeat a position. For
        // example, positions 0, 1, 5 give 6.
        var position = existing.Count == 0 ? 0 : existing.Max(c => c.Position) + 1;
        // The "N" format is 32 hex digits with no hyphens.
        var saved = new SavedCurve(Guid.NewGuid().ToString("N"), code, position);
        store.Put(Collection, saved.Key, saved, saved.Position);
        return saved;
    }

    /// <summary>Borra una curva de la biblioteca. False si no existía. Las
    /// propiedades que la usaban se quedan con su código copiado.</summary>
    public bool Remove(string key) => store.Delete(Collection, key);
}
