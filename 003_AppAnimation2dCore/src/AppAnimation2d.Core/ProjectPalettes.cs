using System;
using System.Collections.Generic;
using System.Linq;

namespace AppAnimation2d.Core;

/// <summary>A swatch's colour and name, in the project file's own shape.</summary>
internal sealed record SwatchData(int Id, string Name, uint Color);

/// <summary>A palette as the project file carries it: its kit, its name, its colours, and the folder it belongs to -
/// null for one left over from before folders, which lands at the top level.</summary>
internal sealed record PaletteData(Guid Id, Guid Family, string Name, SwatchData[] Swatches, Guid? Folder = null);

/// <summary>A folder as the project file carries it.</summary>
internal sealed record FolderData(Guid Id, string Name);

/// <summary>Moves a palette library into a project's own shape and back.</summary>
internal static class ProjectPalettes
{
    public static PaletteData[] Capture(PaletteLibrary library) =>
        library.Palettes.Select(p => new PaletteData(p.Id, p.Family,
            p.Name, p.Swatches.Select(s => new SwatchData(s.Id, s.Name, s.Color)).ToArray(), p.FolderId)).ToArray();

    public static FolderData[] CaptureFolders(PaletteLibrary library) =>
        library.Folders.Select(f => new FolderData(f.Id, f.Name)).ToArray();

    /// <remarks>A project with neither palettes nor folders leaves the library as it is. A palette whose
    /// <c>Folder</c> is null or names no folder in the project lands at the top level.</remarks>
    public static void Apply(PaletteLibrary library, PaletteData[]? data, FolderData[]? folders)
    {
        // Return only when both are null or empty. Folders alone still load, with no palettes.
        if (data is null || data.Length == 0)
        {
            if (folders is null || folders.Length == 0)
                return;
        }

        // Only folders named in this project count, so a palette pointing anywhere else drops to
        // the top level.
        ISet<Guid> known = (folders ?? Array.Empty<FolderData>()).Select(f => f.Id).ToHashSet();
        // Null names become empty strings and a null swatch list becomes no swatches, so the
        // file's gaps never reach the library.
        library.Load(new LibraryState(
            (data ?? Array.Empty<PaletteData>()).Select(p => new PaletteState(p.Id, p.Family, p.Name ?? "",
                (p.Swatches ?? Array.Empty<SwatchData>()).Select(s => new ColorSwatch(s.Id, s.Name ?? "", s.Color)).ToArray(),
                p.Folder is { } folder && known.Contains(folder) ? folder : null)).ToArray(),
            (folders ?? Array.Empty<FolderData>()).Select(f => new PaletteFolder(f.Id, f.Name ?? "")).ToArray()));
    }
}
