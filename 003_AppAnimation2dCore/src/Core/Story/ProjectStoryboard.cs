namespace AppAnimation2d.Core.Story;

using System.IO.Compression;

/// <summary>Storing and restoring the vignettes of a project file.</summary>
/// <remarks>Descriptions and sketches are different weight. The descriptions are a short list and belong on one
/// entry read in place; a sketch may outgrow the array copy that reading a whole entry costs, so each one is
/// read through the supplied stroke reader.</remarks>
internal static class ProjectStoryboard
{
    /// <summary>
    /// This is the largest recorded size a single sketch entry may declare, 64 MiB.
    /// </summary>
    internal const long MaxEntryBytes = 64L * 1024 * 1024;
    private const string Folder = "storyboard/";
    private const string Damaged = "El archivo del proyecto está dañado: ";

    public static StoryFileData? Capture(Storyboard board,
                                         Action<string, StrokeSnapshot[]> addStrokes)
    {
        // Returns null rather than an empty record when there are no panels. RestoreAsync treats
        // null and empty the same way.
        if (board.Count == 0) return null;

        var panels = new StoryPanelData[board.Count];
        for (var panel = 0; panel < panels.Length; panel++)
        {
            var item = board.Panels[panel];
            string? strokesEntry = null;
            var document = board.PeekDrawing(item.Id);
            if (document?.Strokes is { Count: > 0 })
            {
                // Entry names follow the panel position, not its Id, so they are unique within one
                // capture.
                strokesEntry = $"{Folder}p{panel}.bin";
                // Only panels with strokes get an entry. A panel without strokes keeps a null
                // name.
                addStrokes(strokesEntry, document.Snapshot());
            }
            panels[panel] = new StoryPanelData(item.Id, item.DurationFrames, item.Action,
                                               item.Dialogue, item.Notes, strokesEntry);
        }
        return new StoryFileData(panels);
    }

    /// <summary>Rebuilds the storyboard. The drawing of a damaged vignette is read and rejected before it is
    /// attached, so a project that would not write cannot be opened in a state where saving it fails again.</summary>
    public static async Task RestoreAsync(Storyboard board, StoryFileData? data, ZipArchive zip,
                                          Func<ZipArchiveEntry, CancellationToken, Task<List<Stroke>>> readStrokes,
                                          CancellationToken cancellationToken)
    {
        var items = data?.Panels ?? Array.Empty<StoryPanelData>();
        if (items.Length == 0) return;
        // More than 2000 panels is treated as a damaged file and is not attempted.
        if (items.Length > 2000)
            throw new InvalidDataException(Damaged + "el storyboard tiene demasiadas viñetas.");

        var panels = ReadPanels(items);
        // All panels go into the board before any drawing is read. Drawings are then attached by
        // the Id held in panels.
        board.Restore(panels);

        for (var i = 0; i < items.Length; i++)
        {
            if (items[i].Strokes is not { } name) continue;

            // A named entry that is absent counts as damage, not as an empty drawing.
            var entry = zip.GetEntry(name)
                        ?? throw new InvalidDataException(Damaged + $"faltan los trazos de la viñeta {i + 1}.");
            var held = entry;
            // The recorded size is checked before readStrokes runs, so an oversized sketch is
            // refused without being read.
            if (held.Length > MaxEntryBytes)
                throw new InvalidDataException(Damaged + $"el dibujo de la viñeta {i + 1} es demasiado grande.");

            var strokes = await readStrokes(held, cancellationToken);
            // This uses panels[i].Id because ReadPanels may have replaced the stored identifier.
            if (strokes.Count > 0) board.DrawingOf(panels[i].Id).AddRange(strokes);
        }
    }

    /// <summary>A missing or duplicate identifier is repaired into its own vignette, because losing one of three
    /// panels because two of them shared a reference would be a silent deletion.</summary>
    private static StoryPanel[] ReadPanels(StoryPanelData[] items)
    {
        var panels = new StoryPanel[items.Length];
        var seen = new HashSet<Guid>();
        for (var i = 0; i < items.Length; i++)
        {
            // A single null item aborts the whole restore.
            var item = items[i] ?? throw new InvalidDataException(Damaged + $"la viñeta {i + 1} está vacía.");
            // An empty or already seen id gets a fresh Guid, and the second Add records that fresh
            // one. For example, ids A, A and empty become A, new and new.
            var id = item.Id != Guid.Empty && seen.Add(item.Id) ? item.Id : Guid.NewGuid();
            seen.Add(id);
            // Missing text fields become empty strings.
            panels[i] = new StoryPanel(id, item.DurationFrames, item.Action ?? "", item.Dialogue ?? "", item.Notes ?? "").Normalized();
        }
        return panels;
    }
}
