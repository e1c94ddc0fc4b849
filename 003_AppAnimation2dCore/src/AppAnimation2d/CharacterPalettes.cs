using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace AppAnimation2d.Core;

/// <summary>How a character's palettes join the palettes of the scene it is brought into.</summary>
internal static class CharacterPalettes
{
    /// <summary>
    /// The palettes <paramref name="source"/> brings into <paramref name="scene"/>, and which of them
    /// change identity on the way. A palette the scene does not have comes as it is; one the scene
    /// already holds with the same colours is shared and not brought again. One whose identity the scene
    /// uses for different colours comes as a copy under a new identity, renamed after the character, and
    /// lands in the <c>moved</c> map (old identity to new) so the layers that use it can follow.
    /// What comes in goes into a folder named after <paramref name="name"/>.
    /// </summary>
    /// <remarks>The new identity is worked out from the old one and the character's name, so bringing
    /// the same character again finds its own copy rather than adding another.</remarks>
    public static (LibraryState Library, Dictionary<Guid, Guid> Moved) Plan(PaletteLibrary scene,
        PaletteLibrary source, string name)
    {
        var moved = new Dictionary<Guid, Guid>();
        var incoming = new List<PaletteState>();
        Guid folder = Derive(Guid.Empty, name);
        foreach (Palette palette in source.Palettes)
        {
            PaletteState state = palette.Capture();
            Palette? here = scene.Find(state.Id);
            if (here is null)
            {
                incoming.Add(state with { Folder = folder });
                continue;
            }
            if (here.Swatches.SequenceEqual(state.Swatches))
                continue;

            Guid id = Derive(state.Id, name);
            moved[state.Id] = id;
            if (scene.Find(id) is null)
                incoming.Add(state with { Id = id, Name = $"{state.Name} ({name})", Folder = folder });
        }

        PaletteFolder[] folders = incoming.Count > 0 && !scene.Folders.Any(f => f.Id == folder)
            ? [new PaletteFolder(folder, name)]
            : [];
        return (new LibraryState([.. incoming], folders), moved);
    }

    /// <summary>A stable identity for <paramref name="id"/> brought in under <paramref name="name"/>.</summary>
    private static Guid Derive(Guid id, string name)
    {
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(id.ToString("N") + "/" + name));
        return new Guid(hash.AsSpan(0, 16));
    }
}
