/*
 * Recovers a project from an autosave snapshot and loads the demo projects bundled with the app.
 * RecoverBesideAsync scans for a snapshot next to a project path and passes any candidate to
 * RecoverAsync. RecoverAsync asks the user, then discards, quarantines or loads the snapshot.
 * After a successful load the session is marked as opened or new with the project's undo count,
 * then marked changed, and RecoveredSnapshot keeps the snapshot path. Bundled samples are read
 * from application resources into memory and handed to AdoptSample.
 */
using System.IO;
using System.Threading.Tasks;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Autosave;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Views;
using AppAnimation2d.Rendering;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Platform.Storage;

namespace AppAnimation2d.App.Services;

public sealed partial class ProjectService
{
    public const string BallSampleAsset = "pelota-que-rebota.a2d";

    /// <summary>The snapshot just recovered from, until the kept document is saved.</summary>
    public string? RecoveredSnapshot { get; private set; }

    private async Task<AnimationProject?> RecoverBesideAsync(string projectPath)
    {
        // Cleared first, so a scan that finds nothing leaves no snapshot from an earlier recovery.
        RecoveredSnapshot = null;
        var candidate = await RecoveryScan.CheckAsync(projectPath);
        return candidate is { } found ? await RecoverAsync(found) : null;
    }

    /// <summary>Recover chosen: ask first; No discards the snapshot, closing the dialog leaves it for later.</summary>
    public async Task<AnimationProject?> RecoverAsync(RecoveryCandidate candidate)
    {
        // Every early return below leaves this null; only a successful load sets it again at the
        // end.
        RecoveredSnapshot = null;
        var owner = Owner();
        // With no window to own the dialog, nothing is asked and the snapshot stays on disk.
        if (owner is null)
        {
            return null;
        }
        string when = candidate.WrittenAt.ToLocalTime().ToString("g", Loc.Instance.Culture);
        string name = candidate.ProjectPath is { } path
            ? Loc.F("recover.prompt.file", Path.GetFileName(path), when)
            : Loc.F("recover.prompt.new", when);
        var answer = await new ConfirmDialog(Loc.T("recover.title"), name, Loc.T("recover.yes"), Loc.T("recover.no")).ShowDialog<bool?>(owner);
        // Null means the dialog was closed without an answer, so the snapshot is kept for a later
        // attempt.
        if (answer is null)
        {
            return null;
        }
        if (answer == false)
        {
            await AutosavePath.DiscardAsync(candidate.SnapshotPath);
            return null;
        }
        // A snapshot that fails to load is quarantined instead of discarded, and the loader's
        // error text is shown.
        RecoveryResult result = await RecoveryLoader.LoadAsync(candidate.SnapshotPath);
        if (result.Project is not { } project)
        {
            await AutosavePath.QuarantineAsync(candidate.SnapshotPath);
            await ShowMessageAsync(Loc.T("file.error.title"), Loc.F("recover.error", result.Error ?? ""));
            return null;
        }
        // The session gets the recovered history's undo count, together with the original file
        // path when the snapshot belonged to a saved project.
        if (candidate.ProjectPath is { } opened)
        {
            Session.MarkOpened(opened, project.History.UndoCount);
        }
        else
        {
            Session.MarkNew(project.History.UndoCount);
        }
        // Recovered work counts as unsaved work.
        Session.MarkChanged();
        RecoveredSnapshot = candidate.SnapshotPath;
        return project;
    }

    /// <summary>Reads one of the demos by its file name.</summary>
    public async Task<AnimationProject> LoadBundledSampleAsync(string asset)
    {
        // The avares scheme reads resources embedded in the AppAnimation2d.App assembly, and the
        // asset name is appended unchanged.
        var uri = new Uri("avares://AppAnimation2d.App/Assets/Samples/" + asset);
        await using var source = AssetLoader.Open(uri);
        using var buffer = new MemoryStream();
        await source.CopyToAsync(buffer);
        // The buffer is rewound after the copy, so ProjectFile.LoadAsync reads from the first
        // byte.
        buffer.Position = 0;
        // Loaded from the bytes: a bundled asset has no path on disk.
        return AdoptSample(await ProjectFile.LoadAsync(buffer));
    }
}
