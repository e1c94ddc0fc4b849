using System.Reflection;
using AppAnimation2d.Core.Help;

namespace AppAnimation2d.App.Services;

/// <summary>
/// The help library, loaded once.
///
/// The articles are embedded resources named `help/{language}/...` rather than files beside the
/// executable: a self-contained single-file publish has no loose content directory to look in.
/// </summary>
public static class HelpService
{
    private const string Prefix = "help/";
    private static HelpLibrary? _library;

    /// <summary>
    /// The first read loads every article; later reads return the same library.
    /// </summary>
    public static HelpLibrary Library => _library ??= Load();

    private static HelpLibrary Load()
    {
        var assembly = typeof(HelpService).Assembly;
        var docs = new List<HelpDoc>();
        foreach (var name in assembly.GetManifestResourceNames())
        {
            if (!name.StartsWith(Prefix, StringComparison.Ordinal)) continue;
            // Names must look like `help/{language}/...`: "help/en/intro.md" gives "en". A name
            // without a second '/' would break the slice.
            var language = name[Prefix.Length..name.IndexOf('/', Prefix.Length)];
            using var stream = assembly.GetManifestResourceStream(name)!;
            using var reader = new StreamReader(stream);
            // An article that fails to parse is dropped; the others still load.
            try { docs.Add(HelpParser.Parse(language, reader.ReadToEnd(), name)); }
            catch (HelpFormatException) { /* one broken article must not blind the page */ }
        }
        return new HelpLibrary(docs);
    }
}
