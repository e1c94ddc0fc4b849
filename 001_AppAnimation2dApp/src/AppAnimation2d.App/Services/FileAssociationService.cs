/*
 * Registers or unregisters the project file type with the desktop shell for the current user,
 * choosing the platform path in ApplyAsync and RemoveAsync. On Windows, the registry entries built
 * by FileAssociation.WindowsRegistry go into HKEY_CURRENT_USER on a thread-pool thread. On Linux,
 * a desktop entry, a MIME package and an icon are written under the per-user data folder, and then
 * the two cache-refresh tools are run. macOS only gets a message. Every path returns a
 * FileAssociationReport with a success flag and a localized message listing what was written or
 * removed.
 */
using System;
using System.IO;
using System.Text;
using Avalonia.Platform;
using AppAnimation2d.App.Localization;
using AppAnimation2d.Core;
using System.Diagnostics;
using Microsoft.Win32;
using System.Runtime.Versioning;

namespace AppAnimation2d.App.Services;

/// <summary>
/// Registers the project format with the operating system, for the current user only.
///
/// Linux: an XDG MIME package names the file type, a `.desktop` entry puts the app in the "Open
/// With" list, and the app icon is copied into the `hicolor` theme. Windows: an extension binding to
/// the Motloop.Project class, written into HKEY_CURRENT_USER so no administrator rights are needed.
/// macOS: nothing is written.
/// </summary>
public sealed class FileAssociationService
{
    private const string WindowsIconFile = "motloop.ico";
    /// <summary>
    /// Used only off Windows, as the name of the app binary beside the assembly when the running
    /// process is the dotnet host.
    /// </summary>
    private const string ExecutableName = "AppAnimation2d.App";
    /// <summary>
    /// Compared against the process file name with its extension stripped and case ignored, so both
    /// "dotnet" and "dotnet.exe" match.
    /// </summary>
    private const string DotnetHost = "dotnet";
    private const string DesktopFile = "motloop.desktop";
    private const string MimeFile = "motloop.xml";
    /// <summary>
    /// Read through Avalonia's AssetLoader and copied to IconPath by TryWriteIconAsync.
    /// </summary>
    private const string IconResource = "avares://AppAnimation2d.App/Assets/Brand/png/app-icon-256.png";

    public async Task<FileAssociationReport> ApplyAsync()
    {
        try
        {
            // Task.Run keeps the synchronous registry calls off the caller's thread.
            if (OperatingSystem.IsWindows())
                return await Task.Run(ApplyWindows);
            if (OperatingSystem.IsLinux())
                return await ApplyLinuxAsync();
            // macOS reports success even though nothing is written.
            if (OperatingSystem.IsMacOS())
                return new FileAssociationReport(true, Loc.T("assoc.mac"));
            return new FileAssociationReport(false, Loc.T("assoc.unsupported"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Only IO, access and security exceptions become a failed report; any other exception
            // reaches the caller.
            return new FileAssociationReport(false, Loc.F("assoc.error", ex.Message));
        }
    }

    public async Task<FileAssociationReport> RemoveAsync()
    {
        try
        {
            // Same dispatch as ApplyAsync, so each platform undoes only what its apply path wrote.
            if (OperatingSystem.IsWindows())
                return await Task.Run(RemoveWindows);
            if (OperatingSystem.IsLinux())
                return await RemoveLinuxAsync();
            if (OperatingSystem.IsMacOS())
                return new FileAssociationReport(true, Loc.T("assoc.mac.remove"));
            return new FileAssociationReport(false, Loc.T("assoc.unsupported"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return new FileAssociationReport(false, Loc.F("assoc.error", ex.Message));
        }
    }

    /// <summary>
    /// The executable the shell launches the application through. `Environment.ProcessPath` is the
    /// executable actually running; when that is the `dotnet` host, the app's own executable beside
    /// the assembly is used instead.
    /// </summary>
    private static string ResolveExecutablePath() =>
        Environment.ProcessPath is { } host &&
            !Path.GetFileNameWithoutExtension(host).Equals(DotnetHost, StringComparison.OrdinalIgnoreCase)
            ? host
            : Path.Combine(AppContext.BaseDirectory,
                OperatingSystem.IsWindows() ? "AppAnimation2d.App.exe" : ExecutableName);

    /// <summary>
    /// The file the shell reads the type's icon from: motloop.ico beside the application when it
    /// ships, otherwise the executable itself.
    /// </summary>
    private static string ResolveWindowsIconPath(string exePath)
    {
        var packaged = Path.Combine(AppContext.BaseDirectory, WindowsIconFile);
        // If no icon ships beside the application, the shell takes its icon from the executable
        // instead.
        return File.Exists(packaged) ? packaged : exePath;
    }

    [SupportedOSPlatform("windows")]
    private static FileAssociationReport ApplyWindows()
    {
        var exePath = ResolveExecutablePath();
        var iconPath = ResolveWindowsIconPath(exePath);
        // The project type name comes as a pair with es and en fields; both are passed along with
        // whether English is active, and the registry builder chooses between them.
        var typeName = Strings.All["file.type.project"];
        var entries = FileAssociation.WindowsRegistry(exePath, iconPath, typeName.es, typeName.en, Loc.Instance.ActiveLanguage == "en");

        foreach (var entry in entries)
        {
            // CreateSubKey opens the key if it exists and creates the whole path if it does not,
            // so a repeated apply overwrites the values rather than failing.
            using var key = Registry.CurrentUser.CreateSubKey(entry.Key)!;
            key.SetValue(entry.ValueName, entry.Value, RegistryValueKind.String);
        }

        // The message reports how many values were written, plus the executable and icon paths
        // that were registered.
        return new FileAssociationReport(true, Loc.F("assoc.done.windows", entries.Count, exePath, iconPath));
    }

    [SupportedOSPlatform("windows")]
    private static FileAssociationReport RemoveWindows()
    {
        var removed = 0;
        // The extension key is deleted only when its default value names this app's class, so an
        // extension bound to another program is left alone.
        using (var ext = Registry.CurrentUser.OpenSubKey(FileAssociation.ExtensionKey))
            if (ext?.GetValue("") as string == "Motloop.Project")
            {
                Registry.CurrentUser.DeleteSubKeyTree(FileAssociation.ExtensionKey, throwOnMissingSubKey: false);
                removed++;
            }

        // An existing class key is counted, and then the key is deleted either way;
        // throwOnMissingSubKey false turns a missing key into a no-op.
        using (var prog = Registry.CurrentUser.OpenSubKey(FileAssociation.ProgIdKey))
            if (prog is not null) removed++;
        Registry.CurrentUser.DeleteSubKeyTree(FileAssociation.ProgIdKey, throwOnMissingSubKey: false);

        // removed ranges from 0 to 2: when both keys were present it is 2, and when neither was
        // the "nothing" message is returned.
        return removed == 0
            ? new FileAssociationReport(true, Loc.T("assoc.nothing"))
            : new FileAssociationReport(true, Loc.F("assoc.removed.windows", removed));
    }

    /// <summary>
    /// Starts the tool directly, without the shell, with one argument, waits for it, and returns
    /// true only for exit code 0. A missing tool raises Win32Exception and gives false; other
    /// exceptions propagate.
    /// </summary>
    private static async Task<bool> TryRunAsync(string tool, string argument)
    {
        try
        {
            var start = new ProcessStartInfo(tool) { UseShellExecute = false, CreateNoWindow = true };
            start.ArgumentList.Add(argument);
            using var process = Process.Start(start);
            if (process is null) return false;
            await process.WaitForExitAsync();
            return process.ExitCode == 0;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false; // the tool is not installed on this distro — the package still works
        }
    }

    // --- Linux ---

    private static string DataHome =>
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify); // ~/.local/share

    /// <summary>
    /// Desktop entries go here, and update-desktop-database is pointed at this folder.
    /// </summary>
    private static string ApplicationsDirectory => Path.Combine(DataHome, "applications");

    private static string MimeDirectory => Path.Combine(DataHome, "mime");

    /// <summary>
    /// MIME packages go in mime/packages, while update-mime-database is given the parent mime
    /// folder to rebuild from.
    /// </summary>
    private static string MimePackagePath => Path.Combine(MimeDirectory, "packages", MimeFile);

    /// <summary>
    /// Follows the icon theme layout of theme, size, category and then name.png, named by
    /// FileAssociation.LinuxIconName.
    /// </summary>
    private static string IconPath => Path.Combine(DataHome, "icons", "hicolor", "256x256", "apps", FileAssociation.LinuxIconName + ".png");

    private static async Task<FileAssociationReport> ApplyLinuxAsync()
    {
        // Collects each written path, one per line, for the report.
        var written = new StringBuilder();
        await WriteAsync(Path.Combine(ApplicationsDirectory, DesktopFile),
            FileAssociation.LinuxDesktopEntry(ResolveExecutablePath()), written);
        await WriteAsync(MimePackagePath, FileAssociation.LinuxMimePackage(), written);
        // The icon is optional; when the bundled asset is missing, the association is written
        // without it.
        if (await TryWriteIconAsync()) written.Append(IconPath).Append('\n');

        // The caches are refreshed only after the files exist. A failed refresh does not fail the
        // report; it only adds a note.
        var desktopUpdated = await TryRunAsync("update-desktop-database", ApplicationsDirectory);
        var mimeUpdated = await TryRunAsync("update-mime-database", MimeDirectory);

        // TrimEnd drops the trailing newline left by the last appended path.
        var detail = new StringBuilder(Loc.F("assoc.done.linux", written.ToString().TrimEnd()));
        if (!mimeUpdated) detail.Append("\n\n").Append(Loc.T("assoc.linux.nomime"));
        if (!desktopUpdated) detail.Append("\n\n").Append(Loc.T("assoc.linux.nodesktop"));
        return new FileAssociationReport(true, detail.ToString());
    }

    private static async Task<FileAssociationReport> RemoveLinuxAsync()
    {
        var removed = new StringBuilder();
        TryDelete(Path.Combine(ApplicationsDirectory, DesktopFile), removed);
        TryDelete(MimePackagePath, removed);
        TryDelete(IconPath, removed);

        // If nothing was deleted, the cache tools are not run.
        if (removed.Length == 0) return new FileAssociationReport(true, Loc.T("assoc.nothing"));

        // Refresh results are ignored on removal, because the files are already gone.
        await TryRunAsync("update-desktop-database", ApplicationsDirectory);
        await TryRunAsync("update-mime-database", MimeDirectory);
        return new FileAssociationReport(true, Loc.F("assoc.removed.linux", removed.ToString().TrimEnd()));
    }

    private static async Task WriteAsync(string path, string content, StringBuilder written)
    {
        // Creates the whole parent chain and does nothing when it already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Replaces any existing file, so applying again rewrites the entries with the current
        // executable path.
        await File.WriteAllTextAsync(path, content);
        written.Append(path).Append('\n');
    }

    /// <summary>The icon ships as a bundle resource; the shell asks for it inside `hicolor`.</summary>
    private static async Task<bool> TryWriteIconAsync()
    {
        var resource = new Uri(IconResource);
        // Returns false with nothing written when the asset is not in the bundle.
        if (!AssetLoader.Exists(resource))
            return false;

        Directory.CreateDirectory(Path.GetDirectoryName(IconPath)!);
        // File.Create truncates an existing icon before the copy.
        await using (var source = AssetLoader.Open(resource))
        await using (var target = File.Create(IconPath))
            await source.CopyToAsync(target);
        return true;
    }

    private static void TryDelete(string path, StringBuilder removed)
    {
        // Missing files are skipped, so the report lists only files that were actually deleted.
        if (!File.Exists(path)) return;
        File.Delete(path);
        removed.Append(path).Append('\n');
    }
}
