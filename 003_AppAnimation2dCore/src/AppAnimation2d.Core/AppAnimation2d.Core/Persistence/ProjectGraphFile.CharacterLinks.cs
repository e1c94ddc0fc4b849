using AppAnimation2d.Core.Nodes;

namespace AppAnimation2d.Core;

internal static partial class ProjectGraphFile {
  /// <summary>
  /// Vínculos vivos con su grupo y su maestro como nodos: la ruta y el reloj van
  /// enteros, sin mapear. Lo que ya no apunta a nada se deja.
  /// </summary>
  private static CharacterLinkFile[]? CaptureCharacterLinks(AnimationProject project, Dictionary<int, int> position) {
    var characters = new List<CharacterLinkFile>();
    foreach (CharacterLink character in project.LiveCharacterLinks) {
      if (!position.TryGetValue(character.Group.Index, out int group)
          || !position.TryGetValue(character.Master.Index, out int master)) {
        continue;
      }

      IEnumerable<CharacterElementFile> elements = character.Elements.Select(element => {
        string identity = element.Key;
        // An element whose node is gone keeps its identity and is written with node -1.
        int node = project.Graph.IsAlive(element.Node)
            && position.TryGetValue(element.Node.Index, out int index) ? index : -1;
        return new CharacterElementFile(identity, node, element.Pad, element.Palette, element.Design, element.Motion);
      });
      // The path is written as it stands; `WithRelativeCharacters` rewrites it per scene file.
      characters.Add(new CharacterLinkFile(group, master, character.Origin.Path,
          character.Origin.Length, character.Origin.Ticks, character.Wiring, [.. elements]));
    }

    return characters.Count == 0 ? null : characters.ToArray();
  }

  /// <summary>
  /// Trae los vínculos como valores y los entrega al proyecto de una. Cada uno arma sus
  /// elementos apuntando a nodos del grupo y del maestro; lo que no correspondió queda en
  /// la ausencia del armado.
  /// </summary>
  private static void RestoreCharacterLinks(AnimationProject project, GraphFile file, NodeId[] ids) {
    var links = new List<CharacterLink>();
    foreach (CharacterLinkFile character in file.Characters ?? []) {
      // The `uint` cast rejects negatives too: -1 becomes 4294967295, which is never below
      // `ids.Length`. Links without a path are skipped.
      if ((uint)character.Group >= (uint)ids.Length || (uint)character.Master >= (uint)ids.Length
          || string.IsNullOrEmpty(character.Path)) {
        continue;
      }

      // Elements without a key are dropped. A node index that is out of range becomes
      // `NodeId.None` instead of dropping the element.
      IEnumerable<CharacterElement> elements = (character.Elements ?? [])
          .Where(element => element.Key is not null)
          .Select(element => new CharacterElement(element.Key!,
              (uint)element.Node < (uint)ids.Length ? ids[element.Node] : NodeId.None,
              element.Pad, element.Palette, element.Design, element.Motion));
      links.Add(new CharacterLink(ids[character.Group], ids[character.Master],
          new CharacterOrigin(character.Path, character.Length, character.Ticks),
          character.Wiring, [.. elements]));
    }

    // Called even when the list is empty.
    project.AdoptCharacterLinks(links);
  }

  /// <summary>
  /// Las rutas de los vínculos, relativas a la carpeta de <paramref name="scenePath"/>,
  /// sobre una copia del archivo. Sin vínculos para salvar es el mismo archivo.
  /// </summary>
  public static GraphFile? WithRelativeCharacters(GraphFile? graph, string scenePath) {
    // The same instance comes back when there are no links or the scene path has no parent folder,
    // for example a root path.
    if (graph?.Characters is not { } links || Path.GetDirectoryName(Path.GetFullPath(scenePath)) is not
        { } folder) {
      return graph;
    }

    // The `with` expression builds a new record and array, and `graph` is left as it was.
    // `GetRelativePath` returns the path unchanged when it lies on another root.
    return graph with {
      Characters = [.. links.Select(link => link with { Path = Path.GetRelativePath(folder, link.Path) })]
    };
  }

  /// <summary>
  /// La vuelta de <see cref="WithRelativeCharacters"/>: las rutas de los vínculos, absolutas
  /// desde <paramref name="folder"/>, la carpeta del archivo que se abre. Una ruta que ya era
  /// absoluta queda igual.
  /// </summary>
  public static GraphFile? WithAbsoluteCharacters(GraphFile? graph, string folder) {
    if (graph?.Characters is not { } links) {
      return graph;
    }

    return graph with {
      Characters = [.. links.Select(link => link?.Path is null ? link
          : link with { Path = Path.GetFullPath(Path.Combine(folder, link.Path)) })]
    };
  }
}

