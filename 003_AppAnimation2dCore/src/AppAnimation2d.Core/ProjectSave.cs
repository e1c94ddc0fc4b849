namespace AppAnimation2d.Core;

/// <summary>
/// El estado guardado del proyecto por nombre, para que un cambio no se pueda perder sin aviso.
/// Puro: se prueba con los mismos actos, sin pintar nada.
/// </summary>
public sealed class ProjectSession
{
    private const string TitleSeparator = " — ";
    private const string ChangesMark = "*";

    /// <summary>
    /// El momento de la pila de deshacer al que el archivo del disco corresponde, o -1 si no hay
    /// momento con el que comparar. Es, exacto, <c>UndoCount</c> en el instante de guardar o abrir.
    /// </summary>
    private int _savePoint;

    /// <summary>El destino, o null si aún no se ha guardado.</summary>
    public string? Path { get; private set; }

    /// <summary>Cierto si el proyecto no corresponde al archivo en su estado guardado.</summary>
    public bool HasChanges { get; private set; }

    /// <summary>Asegura la extensión canónica, por si el uso escribió un nombre a secas.</summary>
    public static string EnsureExtension(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return path.EndsWith(".a2d", StringComparison.OrdinalIgnoreCase)
            ? path : path + ".a2d";
    }

    /// <summary>El proyecto corresponde a su archivo — al cargarlo o al guardarlo. Con
    /// <paramref name="undoCount"/> la pila entera de deshacer cuenta como guardada (ver el campo).</summary>
    public void MarkOpened(string path, int undoCount = 0)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Path is set before Reset. MarkSaved runs this same method, so saving and opening leave
        // identical state.
        Path = path;
        Reset(undoCount);
    }

    /// <summary>El proyecto se guardó en <paramref name="path"/> con la cola de deshacer tal cual — la misma acción exacta.</summary>
    public void MarkSaved(string path, int undoCount = 0) => MarkOpened(path, undoCount);

    /// <summary>El proyecto es nuevo y no corresponde a ningún archivo.</summary>
    public void MarkNew(int undoCount = 0)
    {
        Path = null;
        Reset(undoCount);
    }

    /// <summary>Un cambio que la pila de deshacer no sigue: el proyecto queda con cambios hasta
    /// guardar otra vez, sin importar lo que haga luego la pila.</summary>
    public void MarkChanged() { _savePoint = -1; HasChanges = true; }

    /// <summary>
    /// La pila de deshacer, dicha. Si se deshizo hasta antes del momento guardado y queda algo por
    /// rehacer, ese momento ya no se puede alcanzar con certeza y se olvida. Hay cambios si no hay
    /// momento guardado o si la pila no está en él.
    /// </summary>
    public void NoteHistory(int undoCount, int redoCount)
    {
        // Forget the save point once the user has undone below it and a redo exists. Example:
        // saved at undo count 3, undone to 2 with one redo. The point is forgotten, so redoing
        // back to 3 still reports changes.
        if (_savePoint >= 0 && redoCount > 0 && undoCount < _savePoint) _savePoint = -1;
        // A forgotten point (-1) always means changes. Otherwise only the exact saved undo count
        // counts as clean.
        HasChanges = _savePoint < 0 || undoCount != _savePoint;
    }

    private void Reset(int undoCount)
    {
        HasChanges = false;
        _savePoint = Math.Max(0, undoCount);
    }

    /// <summary>El rótulo de la barra de título, con el * de cambios no guardados.</summary>
    public string TitleFor(string projectName, string appName)
        => projectName + (HasChanges ? ChangesMark : "") + TitleSeparator + appName;
}
