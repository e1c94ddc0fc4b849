namespace AppAnimation2d.Core.Autosave;

/// <summary>Where an open document's autosave lives.</summary>
/// <remarks>
/// An <em>existing</em> project's autosave sits beside it as <c>&lt;path&gt;.autosave</c>. A <em>new</em> document
/// has no project, so its autosaves go into one folder next to the store, named by the document's identity.
/// <see cref="For"/> chooses between the two.
/// </remarks>
public static class AutosavePath
{
    /// <summary>
    /// The marker a snapshot carries: beside a project it is <c>drawing.a2d.autosave</c>, in the recovery folder
    /// <c>&lt;id&gt;.autosave</c>.
    /// </summary>
    public const string Extension = ".autosave";

    /// <summary>The folder, next to the store, where an unsaved document's snapshots go.</summary>
    private const string UnsavedFolder = "autosave";

    /// <summary>Appended to a snapshot that would not load.</summary>
    private const string DamagedSuffix = ".dañado";

    /// <summary>The recovery folder for the active store.</summary>
    public static string DefaultUnsavedDirectory => UnsavedDirectoryFor(LocalStore.ActivePath);

    /// <summary>The recovery folder for the store at <paramref name="storePath"/>.</summary>
    public static string UnsavedDirectoryFor(string storePath) => Path.Combine(Path.GetDirectoryName(storePath)!, UnsavedFolder);

    /// <summary>The sidecar beside an existing project.</summary>
    public static string Beside(string projectPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectPath);
        if (IsSnapshot(projectPath))
        {
            // A snapshot is its own sidecar; another suffix would put the next autosave where no scan finds it.
            return projectPath;
        }

        return projectPath + Extension;
    }

    /// <summary>A new document's snapshot, named by its identity so a restart can find its own.</summary>
    public static string ForUnsaved(string directory, Guid documentId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        // The "N" format is 32 hex digits without hyphens, the same format TryGetDocumentId parses
        // back.
        return Path.Combine(directory, documentId.ToString("N") + Extension);
    }

    /// <summary>
    /// The sidecar for a document that may or may not have a project. A recovered snapshot already carries the
    /// marker, and — as in <see cref="Beside"/> — is its own autosave.
    /// </summary>
    public static string For(string? projectPath, string unsavedDirectory, Guid documentId)
    {
        // Without a project the snapshot goes to the recovery folder and is named by the identity;
        // with one, it sits beside that project.
        return projectPath is null ? ForUnsaved(unsavedDirectory, documentId) : Beside(projectPath);
    }

    /// <summary>Whether <paramref name="path"/> is a snapshot rather than a project.</summary>
    public static bool IsSnapshot(string path) => path.EndsWith(Extension, StringComparison.OrdinalIgnoreCase);

    /// <summary>The project a sidecar recovers, or <see langword="null"/> when <paramref name="snapshotPath"/> is not one.</summary>
    public static string? OriginalOf(string snapshotPath)
    {
        if (!IsSnapshot(snapshotPath))
        {
            return null;
        }

        // "drawing.a2d.autosave" gives "drawing.a2d"; a recovery-folder "<id>.autosave" gives
        // "<id>", which fails the .a2d test below.
        var original = snapshotPath[..^Extension.Length];
        return original.EndsWith(".a2d", StringComparison.OrdinalIgnoreCase) ? original : null;
    }

    /// <summary>The identity behind a recovery-folder snapshot's file name, or <see langword="false"/> for a beside-snapshot.</summary>
    public static bool TryGetDocumentId(string snapshotPath, out Guid documentId)
    {
        // Only ".autosave" is stripped, so a beside-snapshot leaves "drawing.a2d", which never
        // parses as 32 hex digits.
        return Guid.TryParseExact(Path.GetFileNameWithoutExtension(snapshotPath), "N", out documentId);
    }

    /// <summary>
    /// Writes <paramref name="project"/>'s snapshot at <paramref name="snapshotPath"/>, creating its folder first.
    /// </summary>
    public static Task WriteAsync(AnimationProject project, string snapshotPath, CancellationToken cancellationToken = default)
    {
        // The full path comes first so that a bare file name still yields a directory;
        // GetDirectoryName of a bare name is empty, and CreateDirectory rejects an empty path.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(snapshotPath))!);
        return ProjectFile.SaveAsync(project, snapshotPath, cancellationToken);
    }

    /// <summary>Deletes a snapshot. A missing one is already discarded; anything else propagates.</summary>
    public static Task DiscardAsync(string snapshotPath, CancellationToken cancellationToken = default)
    {
        // Only paths with the .autosave marker are deleted, so passing a project path here never
        // removes the project.
        if (!IsSnapshot(snapshotPath))
        {
            return Task.CompletedTask;
        }

        return Task.Run(() => File.Delete(snapshotPath), cancellationToken);
    }

    /// <summary>Moves a snapshot that would not load aside to <c>&lt;snapshot&gt;.dañado</c>; a missing one is a no-op.</summary>
    public static Task QuarantineAsync(string snapshotPath, CancellationToken cancellationToken = default)
    {
        // The same marker guard as in discarding: a project path is never renamed.
        if (!IsSnapshot(snapshotPath))
        {
            return Task.CompletedTask;
        }

        return Task.Run(Move, cancellationToken);

        void Move()
        {
            if (File.Exists(snapshotPath))
            {
                // The new name no longer ends in .autosave, so later scans skip it. Overwriting
                // lets a newer damaged snapshot replace an older quarantined one.
                File.Move(snapshotPath, snapshotPath + DamagedSuffix, overwrite: true);
            }
        }
    }
}
