using System.Security;
using System.Text;

namespace AppAnimation2d.Core;

/// <summary>
/// Everything the project file format needs to be registered as Garrorel: the .a2d
/// identity, and the per-platform records that make the OS show the Garrorel icon and open the
/// file with the app.
///
/// The records live here as pure data on purpose: the registration itself is an OS-specific
/// side effect (the shell script and the registry writes in Desktop), and what has to be right
/// – the extension, the ProgID, the MIME type, the command line and its quoting – is exactly
/// what the tests can pin. The ProgID matches what the installers already register, so the
/// shell's association and the one the app registers are the same one.
/// </summary>
public static class FileAssociation
{
    /// <summary>
    /// Keeps its leading dot: IsProjectPath compares it against Path.GetExtension, which includes
    /// the dot.
    /// </summary>
    public const string Extension = ".a2d";

    // One class for every installation: the ProgID the Windows installer registers. A second
    // ProgID would split the file association between the instances that happen to be
    // installed.
    public const string ProgId = "Garrorel.Project";

    // The document's own identity, independent of the ZIP payload: what the desktop MIME
    // database matches on, and what a future server or installer lists as "our files".
    public const string MimeType = "application/x-garrorel-project";

    // The macOS uniform type identifier of the project document.
    public const string UtiIdentifier = "com.garrorel.project";

    /// <summary>
    /// The trailing backslash lets ExtensionKey and ProgIdKey append a subkey name directly, as in
    /// Software\Classes\.a2d.
    /// </summary>
    private const string ClassesRoot = @"Software\Classes\";

    // The entries the documents need, in write order: the extension's preferred ProgID, the
    // ProgID's own record (name, icon, the command line that opens a file), and the
    // Open-With list.
    private const int WindowsEntryCount = 6;

    // The extension without its dot, as macOS lists it.
    private const string FilenameTag = "a2d";

    /// <summary>The registry key of the extension under HKCU\Software\Classes.</summary>
    public static string ExtensionKey => ClassesRoot + Extension;

    /// <summary>The registry key of the ProgID under HKCU\Software\Classes.</summary>
    public static string ProgIdKey => ClassesRoot + ProgId;

    /// <summary>
    /// The HKCU/Software/Classes records that hand .a2d to Garrorel: the extension's preferred
    /// ProgID, the ProgID's name, icon and open command, and the Open-With list. Writing them
    /// with RegistryKey itself sidesteps the shell escaping a quote inside means.
    /// </summary>
    public static IReadOnlyList<RegistryEntry> WindowsRegistry(
        string exePath, string iconPath,
        string friendlyNameEs, string friendlyNameEn, bool english)
    {
        var name = english ? friendlyNameEn : friendlyNameEs;
        var progId = ProgIdKey;
        // The capacity is only a sizing hint: a seventh entry still fits, but WindowsEntryCount
        // should follow. OpenWithProgids lists the ProgID as a value name with empty data. The
        // icon value reads "path",0. The open command quotes both the exe and %1, so a path with
        // spaces reaches the app as one argument.
        return new List<RegistryEntry>(WindowsEntryCount)
        {
            new(ExtensionKey, "", ProgId),
            new(ExtensionKey + @"\OpenWithProgids", ProgId, ""),
            new(progId, "", name),
            new(progId, "FriendlyTypeName", name),
            new(progId + @"\DefaultIcon", "", $"\"{iconPath}\"{IconIndex}"),
            new(progId + @"\shell\open\command", "", $"\"{exePath}\" \"%1\""),
        };
    }

    // Index into iconPath: the associated icon is the first icon group of the executable.
    private const string IconIndex = ",0";

    // FreeDesktop names the icon theme by a lowercase identifier ("garrorel", then its 48px file
    // at ~/.local/share/icons/hicolor/48x48/apps/garrorel.png).
    public const string LinuxIconName = "garrorel";

    // The app's name, the Name= the .desktop entry shows.
    public const string BrandName = "Garrorel";

    /// <summary>
    /// The desktop entry that makes .a2d open in Garrorel on a FreeDesktop.org shell:
    /// Dolphin/Nautilus resolve it through the MIME name and open the listed app, so this
    /// entry IS the file association.
    /// </summary>
    public static string LinuxDesktopEntry(string exePath)
    {
        // Lines end in "\n" on every platform, as the desktop-entry file format expects.
        var sb = new StringBuilder();
        sb.Append("[Desktop Entry]\n");
        sb.Append("Type=Application\n");
        sb.Append("Name=").Append(BrandName).Append('\n');
        // The path is escaped for use inside double quotes. %f, the single-file field code, stays
        // outside them so the launcher expands it.
        sb.Append("Exec=\"").Append(EscapeExec(exePath)).Append("\" %f\n");
        sb.Append("Icon=").Append(LinuxIconName).Append('\n');
        sb.Append("Terminal=false\n");
        // Lists in a desktop entry are ';'-terminated, even with one item.
        sb.Append("MimeType=").Append(MimeType).Append(";\n");
        sb.Append("Categories=Graphics;2DGraphics;\n");
        return sb.ToString();
    }

    /// <summary>
    /// The shared-mime-info package that teaches the desktop the .a2d glob: the one thing a
    /// plain desktop entry cannot do, since shared-mime-info already claims application/zip for
    /// .a2d on most systems and a more specific glob has to be registered as its own type.
    /// </summary>
    public static string LinuxMimePackage() =>
        $"""
        <?xml version="1.0" encoding="UTF-8"?>
        <mime-info xmlns="http://www.freedesktop.org/standards/shared-mime-info">
          <mime-type type="{MimeType}">
            <comment>Garrorel project</comment>
            <comment xml:lang="es">Proyecto de Garrorel</comment>
            <sub-class-of type="application/zip"/>
            <glob pattern="*{Extension}"/>
            <icon name="{LinuxIconName}"/>
          </mime-type>
        </mime-info>
        """ + "\n";

    /// <summary>
    /// The CFBundleDocumentTypes/UTExportedTypeDeclarations fragment that would give the exe
    /// package the same association on macOS. Applied only once the project has an .app
    /// package (ADDENDA C.10): the installer builds a plain executable, so the packaging step
    /// inserts this fragment into the app's Contents/Info.plist and copies the icon into
    /// Contents/Resources, which is exactly what makes Finder show the Garrorel icon there.
    /// </summary>
    public static string MacInfoPlistFragment(string iconFileName)
    {
        // Only the caller's file name is escaped: it is the one value interpolated into the plist
        // that is not a constant. XML specials in it would otherwise break the markup.
        var icon = SecurityElement.Escape(iconFileName);
        return $"""
                <key>CFBundleDocumentTypes</key>
                <array>
                  <dict>
                    <key>CFBundleTypeName</key>
                    <string>Garrorel Project</string>
                    <key>CFBundleTypeRole</key>
                    <string>Editor</string>
                    <key>LSItemContentTypes</key>
                    <array>
                      <string>{UtiIdentifier}</string>
                    </array>
                    <key>CFBundleTypeIconFile</key>
                    <string>{icon}</string>
                  </dict>
                </array>
                <key>UTExportedTypeDeclarations</key>
                <array>
                  <dict>
                    <key>UTTypeIdentifier</key>
                    <string>{UtiIdentifier}</string>
                    <key>UTTypeDescription</key>
                    <string>Garrorel Project</string>
                    <key>UTTypeConformsTo</key>
                    <array>
                      <string>public.data</string>
                    </array>
                    <key>UTTypeIconFile</key>
                    <string>{icon}</string>
                    <key>UTTypeTagSpecification</key>
                    <dict>
                      <key>public.filename-extension</key>
                      <array>
                        <string>{FilenameTag}</string>
                      </array>
                    </dict>
                  </dict>
                </array>
                """ + "\n";
    }

    /// <summary>
    /// One path as the client hands it on its own command line: space-quoted when it has a
    /// space (the documents are saved under Windows personal folders and macOS /Users/Name).
    /// </summary>
    public static string QuoteArgument(string path) =>
        path.Length == 0 ? "\"\"" : path.Contains(' ') ? "\"" + path.Replace("\"", "\\\"") + "\"" : path.Replace("\"", "\\\"");

    /// <summary>
    /// Whether the path is an existing-project candidate: the .a2d extension, compared
    /// case-insensitively (Windows and macOS naming).
    /// </summary>
    public static bool IsProjectPath(string path) =>
        !string.IsNullOrWhiteSpace(path)
        && string.Equals(Path.GetExtension(path), Extension, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Escapes a path for a desktop entry Exec: inside its double quotes, the spec reserves
    /// backslash, double quote, backtick and $ (backslash doubling), and the % sign which
    /// introduces a field code (a literal % doubles).
    /// </summary>
    private static string EscapeExec(string path)
    {
        // The extra 4 chars are only an initial capacity; escaping may grow past it.
        var sb = new StringBuilder(path.Length + 4);
        foreach (var c in path)
        {
            // Two decoding layers apply. The string-value layer turns \\ into \, then the quoting
            // rule consumes another backslash. One backslash in the path therefore needs four, and
            // `a$b` is written as `a\\$b`.
            if (c is '\\') sb.Append("\\\\\\\\");
            else if (c is '"' or '$' or '`') sb.Append("\\\\").Append(c);
            else if (c is '%') sb.Append("%%");
            else sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>One value write of the association.</summary>
    /// <param name="ValueName">"" for the key's (Default) value.</param>
    public readonly record struct RegistryEntry(string Key, string ValueName, string Value);
}
