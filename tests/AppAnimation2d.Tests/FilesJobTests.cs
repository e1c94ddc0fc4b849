using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Services;
using AppAnimation2d.App.ViewModels;
using AppAnimation2d.App.Views;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Autosave;

namespace AppAnimation2d.Tests;

// Project and files, recovery. Each goes through MainViewModel as App makes it
// (`new MainViewModel()`), its ProjectService and the windows those open over the main window.

/// <summary>The desktop lifetime App runs under, naming the main window the dialogs open over.</summary>
public class FilesDesktopLifetime : DispatchProxy
{
    public Window? Main;

    /// <summary>
    /// Members not named here return a default: a zeroed value for value types, null otherwise
    /// (void included), so other calls do nothing.
    /// </summary>
    protected override object? Invoke(MethodInfo? method, object?[]? args) => method?.Name switch
    {
        "get_MainWindow" => Main,
        "get_Windows" => Main is null ? Array.Empty<Window>() : new[] { Main },
        "get_Args" => Array.Empty<string>(),
        _ => method is { ReturnType: { IsValueType: true } type } && type != typeof(void) ? Activator.CreateInstance(type) : null,
    };
}

/// <summary>The dialog tests set the application's main window: they run alone.</summary>
[CollectionDefinition(nameof(FilesDialogs), DisableParallelization = true)]
public class FilesDialogs;

internal static class FilesJob
{
    public static string Folder() => Directory.CreateTempSubdirectory("a2d-files").FullName;

    /// <summary>A project file on disk, one layer per name.</summary>
    public static async Task<string> ProjectFileWith(string folder, string file, params string[] layers)
    {
        var project = new AnimationProject();
        // The first name renames the starting layer and the rest are added, so there is one layer
        // per name; at least one name is needed.
        project.Layers[0].Name = layers[0];
        foreach (var name in layers.Skip(1)) project.AddLayer(name);
        var path = Path.Combine(folder, file);
        await ProjectFile.SaveAsync(project, path);
        return path;
    }

    /// <summary>The start's steps up to the main window, as App.OnFrameworkInitializationCompleted runs them,
    /// the window set as the lifetime's main window.</summary>
    public static (MainWindow Window, MainViewModel Vm) Start()
    {
        // Settings are loaded before the language and key bindings are read from them.
        TestFiles.LoadSettings();
        Loc.Instance.SetPreference(SettingsService.Current.Language);
        ShortcutService.Current.Load(SettingsService.Current.KeyBindings);
        var vm = new MainViewModel();
        var window = new MainWindow { DataContext = vm };
        window.Show();
        // Jobs run after Show so the window is laid out before the lifetime names it.
        Dispatcher.UIThread.RunJobs();
        var lifetime = DispatchProxy.Create<IClassicDesktopStyleApplicationLifetime, FilesDesktopLifetime>();
        ((FilesDesktopLifetime)(object)lifetime).Main = window;
        Lifetime.SetValue(Application.Current, lifetime);
        return (window, vm);
    }

    public static void Stop(MainWindow window)
    {
        // Cleared first, so later tests that name no main window open no dialog.
        Lifetime.SetValue(Application.Current, null);
        window.Hide(); // closing ends the shared store (AppStore.Close), as at exit
    }

    /// <summary>The application's lifetime, which the headless test app leaves empty and Avalonia lets no one set once
    /// the app runs: its field, set for the dialog tests alone.</summary>
    private static readonly FieldInfo Lifetime = typeof(Application)
        .GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Single(f => f.FieldType == typeof(IApplicationLifetime));

    /// <summary>The dialog of type <typeparamref name="T"/> shown over <paramref name="owner"/>.</summary>
    public static async Task<T> Dialog<T>(Window owner) where T : Window
    {
        // Up to 1000 tries 10 ms apart, about ten seconds, pumping the dispatcher each time.
        for (int i = 0; i < 1000; i++)
        {
            Dispatcher.UIThread.RunJobs();
            // Only a visible dialog counts, so one already closed but still owned is skipped.
            if (owner.OwnedWindows.OfType<T>().FirstOrDefault(w => w.IsVisible) is { } dialog) return dialog;
            await Task.Delay(10);
        }
        throw new Xunit.Sdk.XunitException("No " + typeof(T).Name + " was shown.");
    }

    public static void Click(Window dialog, string name) => Click(dialog.FindControl<Button>(name)!);

    public static void ClickCancel(Window dialog)
        => Click(dialog.GetLogicalDescendants().OfType<Button>().Single(b => Equals(b.Content, Loc.T("common.cancel"))));

    public static void Click(Button button)
    {
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Jobs are pumped so the click's effects land before the caller checks them.
        Dispatcher.UIThread.RunJobs();
    }

    public static async Task Until(Func<bool> done)
    {
        // Up to 500 tries 10 ms apart, about five seconds; the final assert reports the timeout.
        for (int i = 0; i < 500 && !done(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(10);
        }
        Assert.True(done());
    }

    /// <summary>A file on disk as the desktop's file picker or a drop hands it over (Avalonia's own file item).</summary>
    public static IStorageFile LocalFile(string path)
        => (IStorageFile)Activator.CreateInstance(
            typeof(IStorageFile).Assembly.GetType("Avalonia.Platform.Storage.FileIO.BclStorageFile", true)!,
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, [new FileInfo(path)], null)!;
}

/// <summary>Jobs whose paths ask nothing of the user: no main window is named, so no dialog opens.</summary>
public class FilesJobTests
{
    // The project given on the command line (App.StartupProjectPath) opens as MainWindow's load opens it.
    [AvaloniaFact]
    public async Task OpenStartupProject_OpensTheFile_Clean_AndRemembersIt()
    {
        var path = await FilesJob.ProjectFileWith(FilesJob.Folder(), "scene.a2d", "ink", "color", "sky");
        // No Start here: no main window is named, so nothing can open a dialog.
        var vm = new MainViewModel();

        Assert.True(await vm.OpenStartupProjectAsync(path, offerRecoveryOnFailure: false));

        Assert.Equal(["ink", "color", "sky"], vm.Project.Layers.Select(l => l.Name));
        Assert.Equal(path, vm.ProjectPath);
        Assert.False(vm.HasUnsavedChanges);
        Assert.DoesNotContain("*", vm.WindowTitle);
        // MaxKept lists the whole recent list, not only the first entries.
        Assert.Contains(AppStore.Recent.List(RecentProjects.MaxKept), r => r.Path == path);
        vm.Dispose();
    }

    // The mistakes: a file that isn't a project, and a path that is gone, leave the open project as it was.
    [AvaloniaFact]
    public async Task OpenStartupProject_NotAProjectOrMissing_KeepsTheOpenProject()
    {
        var folder = FilesJob.Folder();
        var notProject = Path.Combine(folder, "notes.a2d");
        await File.WriteAllTextAsync(notProject, "not a project");
        var vm = new MainViewModel();
        var before = vm.Project;

        Assert.False(await vm.OpenStartupProjectAsync(notProject, offerRecoveryOnFailure: false));
        Assert.Same(before, vm.Project);
        // Nothing was opened before, so the path stays null.
        Assert.Null(vm.ProjectPath);

        var missing = Path.Combine(folder, "gone", "scene.a2d");
        Assert.False(await vm.OpenStartupProjectAsync(missing, offerRecoveryOnFailure: false));
        Assert.Same(before, vm.Project);
        // The note names the missing file's folder, not the file.
        Assert.Equal(Loc.F("file.recent.gone", Path.GetDirectoryName(missing)!), vm.StatusNote);
        vm.Dispose();
    }

    // An edit marks the title, Save writes the file and takes the mark away; undo and redo
    // move the mark around the saved point.
    [AvaloniaFact]
    public async Task Save_TakesTheMarkAway_UndoRedoMoveItAroundTheSavedPoint()
    {
        var path = await FilesJob.ProjectFileWith(FilesJob.Folder(), "scene.a2d", "ink");
        var vm = new MainViewModel();
        await vm.OpenStartupProjectAsync(path, offerRecoveryOnFailure: false);

        vm.AddLayerCommand.Execute(null);
        Assert.True(vm.HasUnsavedChanges);
        Assert.Contains("*", vm.WindowTitle);
        vm.UndoCommand.Execute(null);
        // Undoing back to the saved point clears the mark; redo sets it again.
        Assert.False(vm.HasUnsavedChanges);
        vm.RedoCommand.Execute(null);
        Assert.True(vm.HasUnsavedChanges);

        await vm.SaveProjectCommand.ExecuteAsync(null);

        Assert.False(vm.HasUnsavedChanges);
        Assert.DoesNotContain("*", vm.WindowTitle);
        // The file now holds "ink" and the added layer.
        Assert.Equal(2, (await ProjectFile.LoadAsync(path)).Layers.Count);
        // Undone past the save, the project no longer matches its file.
        vm.UndoCommand.Execute(null);
        Assert.True(vm.HasUnsavedChanges);
        // The single add was the only step, so nothing is left to undo.
        Assert.False(vm.UndoCommand.CanExecute(null));
        vm.Dispose();
    }

    // The samples open as new, unsaved documents; the puppet ones with their pad picked.
    [AvaloniaTheory]
    [InlineData("ball")]
    [InlineData("face")]
    [InlineData("head")]
    [InlineData("smooth")]
    public async Task Samples_OpenAsNewDocuments(string sample)
    {
        var vm = new MainViewModel();
        var command = sample switch
        {
            "ball" => vm.NewBallSampleCommand,
            "face" => vm.NewFaceSampleCommand,
            "head" => vm.NewHeadTurnSampleCommand,
            _ => vm.NewSmoothTurnSampleCommand,
        };

        await command.ExecuteAsync(null);

        Assert.Null(vm.ProjectPath);
        Assert.False(vm.HasUnsavedChanges);
        Assert.True(vm.Project.Layers.Count > 1);
        if (sample == "ball") Assert.Equal(["Suelo", "Pelota"], vm.Project.Layers.Select(l => l.Name));
        else Assert.NotEmpty(vm.Project.Pads);
        if (sample is "head" or "smooth") Assert.Equal(vm.Project.Pads[0].Id, vm.Puppeteer.Selected?.Pad.Id);
        vm.Dispose();
    }

    // A character dropped from another .a2d comes in as a group; after its file changes, Update
    // characters brings the new layer into that group.
    [AvaloniaFact]
    public async Task ImportCharacter_ThenUpdate_BringsTheChangedFileIn()
    {
        var folder = FilesJob.Folder();
        var hero = await FilesJob.ProjectFileWith(folder, "hero.a2d", "body");
        var vm = new MainViewModel();
        int before = vm.Project.Layers.Count;

        await vm.ImportCharactersAsync([FilesJob.LocalFile(hero)], default);

        var link = Assert.Single(vm.Project.LiveCharacterLinks);
        // The file's one layer adds one layer to the project.
        Assert.Equal(before + 1, vm.Project.Layers.Count);
        Assert.True(vm.Project.Graph.IsAncestor(link.Group, vm.ActiveLayer.Node));
        Assert.Equal(Loc.F("character.imported", vm.Project.Graph.NameOf(link.Group), 1), vm.StatusNote);
        // The import is one step of the history.
        vm.UndoCommand.Execute(null);
        Assert.Equal(before, vm.Project.Layers.Count);
        vm.RedoCommand.Execute(null);
        Assert.Equal(before + 1, vm.Project.Layers.Count);

        // The file is rewritten with a second layer and its write time set a minute ahead, so the
        // update sees it as changed.
        await FilesJob.ProjectFileWith(folder, "hero.a2d", "body", "arm");
        File.SetLastWriteTimeUtc(hero, DateTime.UtcNow.AddMinutes(1));
        await vm.UpdateCharactersCommand.ExecuteAsync(null);

        var group = vm.Project.LiveCharacterLinks.Single().Group;
        Assert.Equal(["arm", "body"], vm.Project.Layers.Where(l => vm.Project.Graph.IsAncestor(group, l.Node)).Select(l => l.Name).Order());
        // Nothing changed since: the update says so.
        await vm.UpdateCharactersCommand.ExecuteAsync(null);
        Assert.Equal(Loc.T("character.update.none"), vm.StatusNote);
        vm.Dispose();
    }

    // The mistake: a character file that isn't a project brings nothing in.
    [AvaloniaFact]
    public async Task ImportCharacter_NotAProject_BringsNothing()
    {
        var bad = Path.Combine(FilesJob.Folder(), "hero.a2d");
        await File.WriteAllTextAsync(bad, "torn");
        var vm = new MainViewModel();
        int before = vm.Project.Layers.Count;

        await vm.ImportCharactersAsync([FilesJob.LocalFile(bad)], default);

        Assert.Equal(before, vm.Project.Layers.Count);
        Assert.Empty(vm.Project.LiveCharacterLinks);
        vm.Dispose();
    }

    // On Linux the file type is registered with the XDG files (desktop entry, MIME package, the icon the
    // entry names) and unregistered again.
    [AvaloniaFact]
    public async Task AssociateFiles_WritesTheXdgFiles_RemoveTakesThemAway()
    {
        // Outside Linux the test passes without checking anything.
        if (!OperatingSystem.IsLinux()) return;
        var data = FilesJob.Folder();
        var before = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // The XDG files go into a temp folder; the old value is restored in finally so later tests
        // see it.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        try
        {
            var vm = new MainViewModel();
            await vm.AssociateFilesCommand.ExecuteAsync(null);

            var desktop = Path.Combine(data, "applications", "motloop.desktop");
            var entry = await File.ReadAllTextAsync(desktop);
            Assert.Contains("MimeType=" + FileAssociation.MimeType + ";", entry);
            Assert.Contains("Icon=" + FileAssociation.LinuxIconName, entry);
            Assert.Contains("*.a2d", await File.ReadAllTextAsync(Path.Combine(data, "mime", "packages", "motloop.xml")));
            // The icon the entry names is there under that name.
            Assert.True(File.Exists(Path.Combine(data, "icons", "hicolor", "256x256", "apps", FileAssociation.LinuxIconName + ".png")));

            await vm.RemoveFileAssociationCommand.ExecuteAsync(null);

            Assert.False(File.Exists(desktop));
            Assert.False(File.Exists(Path.Combine(data, "mime", "packages", "motloop.xml")));
            // No PNG is left anywhere under the icons folder.
            Assert.Empty(Directory.GetFiles(Path.Combine(data, "icons"), "*.png", SearchOption.AllDirectories));
            vm.Dispose();
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", before);
        }
    }

    // The autosave timer's tick (AutosaveAsync, here without waiting out the policy's interval) writes an
    // unsaved document into the store's autosave folder and a saved one beside its file; Save and close delete them.
    [AvaloniaFact]
    public async Task Autosave_WritesTheSnapshot_SaveAndCloseDeleteIt()
    {
        var vm = new MainViewModel();
        var unsavedDir = AutosavePath.DefaultUnsavedDirectory;
        // Snapshots already there are noted, so only the one this tick writes is picked.
        var old = Directory.Exists(unsavedDir) ? Directory.GetFiles(unsavedDir) : [];
        vm.AddLayerCommand.Execute(null);

        await Tick(vm);

        var loose = Assert.Single(Directory.GetFiles(unsavedDir).Except(old));
        Assert.Equal(2, (await ProjectFile.LoadAsync(loose)).Layers.Count);
        // Ending autosave deletes the unsaved document's snapshot.
        vm.EndAutosave();
        Assert.False(File.Exists(loose));

        var path = await FilesJob.ProjectFileWith(FilesJob.Folder(), "scene.a2d", "ink");
        var saved = new MainViewModel();
        await saved.OpenStartupProjectAsync(path, offerRecoveryOnFailure: false);
        await Tick(saved);
        Assert.False(File.Exists(path + ".autosave")); // nothing changed, nothing written
        saved.AddLayerCommand.Execute(null);
        await Tick(saved);
        Assert.Equal(2, (await ProjectFile.LoadAsync(path + ".autosave")).Layers.Count);

        await saved.SaveProjectCommand.ExecuteAsync(null);
        // The snapshot's deletion is polled for rather than assumed done when the save returns.
        await FilesJob.Until(() => !File.Exists(path + ".autosave"));
        vm.Dispose();
        saved.Dispose();

        static async Task Tick(MainViewModel vm)
        {
            var type = typeof(MainViewModel);
            // The last autosave is set one second past the policy's interval, so the tick's
            // interval check lets it write.
            type.GetField("_lastAutosave", BindingFlags.Instance | BindingFlags.NonPublic)!
                .SetValue(vm, DateTimeOffset.UtcNow - AutosavePolicy.DefaultInterval - TimeSpan.FromSeconds(1));
            // The private tick is invoked by reflection and its Task awaited.
            await (Task)type.GetMethod("AutosaveAsync", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(vm, null)!;
        }
    }
}

/// <summary>Jobs that ask the user over the main window: New, the unsaved-changes guard, recovery, canvas settings,
/// the Recent menu.</summary>
[Collection(nameof(FilesDialogs))]
public class FilesJobDialogTests
{
    // Ctrl+N shows the New Project window; a card picked, its size swapped and Create give a fresh sheet.
    [AvaloniaFact]
    public async Task NewProject_FromAPresetCard_Swapped_GivesAFreshUnsavedSheet()
    {
        var (window, vm) = FilesJob.Start();
        // Not awaited yet: the command waits on the New Project window, which the test answers.
        var running = vm.NewProjectCommand.ExecuteAsync(null);

        var dialog = await FilesJob.Dialog<NewProjectWindow>(window);
        var form = (NewProjectViewModel)dialog.DataContext!;
        var card = form.Groups.SelectMany(g => g.Cards).First(c => c.Preset is { Width: 2000, Height: 3000 });
        form.SelectCommand.Execute(card);
        // Rotate swaps the card's 2000×3000 to 3000×2000.
        form.RotateCommand.Execute(null);
        // The default button is Create.
        FilesJob.Click(dialog.GetLogicalDescendants().OfType<Button>().Single(b => b.IsDefault));
        await running;

        Assert.Equal((3000, 2000), (vm.Project.Canvas.Width, vm.Project.Canvas.Height));
        Assert.Equal(card.Preset!.Fps, vm.Project.OutputFps);
        Assert.Null(vm.ProjectPath);
        Assert.False(vm.HasUnsavedChanges);
        Assert.False(vm.UndoCommand.CanExecute(null));
        FilesJob.Stop(window);
    }

    // A character drawn on another sheet size asks how to fit; scaled to fit, the import is still one undo.
    [AvaloniaFact]
    public async Task ImportCharacter_OtherSheet_ScaleToFit_IsOneUndo()
    {
        var hero = Path.Combine(FilesJob.Folder(), "hero.a2d");
        var character = new AnimationProject();
        character.Canvas.Resize(640, 480);
        character.Layers[0].Name = "body";
        await ProjectFile.SaveAsync(character, hero);
        var (window, vm) = FilesJob.Start();
        int before = vm.Project.Layers.Count;

        var import = vm.ImportCharactersAsync([FilesJob.LocalFile(hero)], default);
        var ask = await FilesJob.Dialog<ConfirmDialog>(window);
        Assert.Equal(Loc.T("character.fit.scale"), ask.FindControl<Button>("YesButton")!.Content);
        FilesJob.Click(ask, "YesButton");
        (await FilesJob.Dialog<InfoWindow>(window)).Close(); // the notes: fitted to this sheet
        await import;

        Assert.Equal(before + 1, vm.Project.Layers.Count);
        vm.UndoCommand.Execute(null);
        Assert.Equal(before, vm.Project.Layers.Count);
        Assert.Empty(vm.Project.Layers.Where(l => l.Name == "body"));
        FilesJob.Stop(window);
    }

    // New (and a sample) with unsaved changes asks first: Cancel keeps the work; Discard goes on to the New Project window.
    // Opening another file with changes, Save writes the open one first. Closing the window asks too.
    [AvaloniaFact]
    public async Task UnsavedChanges_AskBeforeNewOpenAndClose_SaveDiscardCancel()
    {
        var folder = FilesJob.Folder();
        var first = await FilesJob.ProjectFileWith(folder, "first.a2d", "ink");
        var second = await FilesJob.ProjectFileWith(folder, "second.a2d", "sky");
        var (window, vm) = FilesJob.Start();
        await vm.OpenStartupProjectAsync(first, offerRecoveryOnFailure: false);
        vm.AddLayerCommand.Execute(null);
        // The edited project object, to check that Cancel and a closed form keep it.
        var edited = vm.Project;

        var cancelled = vm.NewProjectCommand.ExecuteAsync(null);
        FilesJob.ClickCancel(await FilesJob.Dialog<ExitDialog>(window));
        await cancelled;
        Assert.Same(edited, vm.Project);
        Assert.True(vm.HasUnsavedChanges);
        var sample = vm.NewBallSampleCommand.ExecuteAsync(null); // a sample asks the same
        FilesJob.ClickCancel(await FilesJob.Dialog<ExitDialog>(window));
        await sample;
        Assert.Same(edited, vm.Project);

        var discarded = vm.NewProjectCommand.ExecuteAsync(null);
        FilesJob.Click(await FilesJob.Dialog<ExitDialog>(window), "DiscardButton");
        var form = await FilesJob.Dialog<NewProjectWindow>(window);
        form.Close(); // the New Project window closed without Create: nothing changes
        await discarded;
        Assert.Same(edited, vm.Project);

        var opened = vm.OpenStartupProjectAsync(second, offerRecoveryOnFailure: false, replace: false);
        FilesJob.Click(await FilesJob.Dialog<ExitDialog>(window), "SaveButton");
        Assert.True(await opened);
        // Save wrote the first file, with its added layer, before the second opened.
        Assert.Equal(2, (await ProjectFile.LoadAsync(first)).Layers.Count);
        Assert.Equal(["sky"], vm.Project.Layers.Select(l => l.Name));

        vm.AddLayerCommand.Execute(null);
        window.Close();
        FilesJob.ClickCancel(await FilesJob.Dialog<ExitDialog>(window));
        // Cancel keeps the window open.
        Assert.True(window.IsVisible);
        FilesJob.Stop(window);
    }

    // A snapshot newer than the file offers itself when the file opens: Recover opens it as unsaved work;
    // Discard deletes it and opens the file; one that won't load is set aside (.dañado) and the file opens.
    [AvaloniaFact]
    public async Task RecoveryBesideTheFile_RecoverDiscardOrSetAside()
    {
        var folder = FilesJob.Folder();
        var path = await FilesJob.ProjectFileWith(folder, "scene.a2d", "ink");
        var (window, vm) = FilesJob.Start();
        async Task Snapshot(string? torn = null)
        {
            // The file is backdated five minutes, so the snapshot written next is newer.
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(-5));
            if (torn is null) await FilesJob.ProjectFileWith(folder, "scene.a2d.autosave", "ink", "later");
            else await File.WriteAllTextAsync(path + ".autosave", torn);
        }

        await Snapshot();
        var recovering = vm.OpenStartupProjectAsync(path, offerRecoveryOnFailure: false);
        var ask = await FilesJob.Dialog<ConfirmDialog>(window);
        // The No button is labelled as recover.no.
        Assert.Equal(Loc.T("recover.no"), ask.FindControl<Button>("NoButton")!.Content);
        FilesJob.Click(ask, "YesButton");
        Assert.True(await recovering);
        Assert.Equal(["ink", "later"], vm.Project.Layers.Select(l => l.Name));
        Assert.Equal(path, vm.ProjectPath);
        Assert.True(vm.HasUnsavedChanges);

        await vm.SaveProjectCommand.ExecuteAsync(null); // the kept work supersedes the snapshot
        await FilesJob.Until(() => !File.Exists(path + ".autosave"));

        await Snapshot();
        var discarding = vm.OpenStartupProjectAsync(path, offerRecoveryOnFailure: false);
        FilesJob.Click(await FilesJob.Dialog<ConfirmDialog>(window), "NoButton");
        Assert.True(await discarding);
        Assert.False(File.Exists(path + ".autosave"));
        Assert.False(vm.HasUnsavedChanges);

        // "torn" is not a project, so the recovery fails.
        await Snapshot("torn");
        var damaged = vm.OpenStartupProjectAsync(path, offerRecoveryOnFailure: false);
        FilesJob.Click(await FilesJob.Dialog<ConfirmDialog>(window), "YesButton");
        (await FilesJob.Dialog<InfoWindow>(window)).Close(); // "Couldn't recover the project: ..."
        Assert.True(await damaged);
        Assert.False(File.Exists(path + ".autosave"));
        Assert.Single(Directory.GetFiles(folder, "scene.a2d.autosave.*"));
        // The layers are "ink" and "later" because the recovered work was saved into the file
        // earlier.
        Assert.Equal(["ink", "later"], vm.Project.Layers.Select(l => l.Name));
        Assert.False(vm.HasUnsavedChanges);
        FilesJob.Stop(window);
    }

    // An unsaved document's snapshot in the store's autosave folder is offered and restored as new work.
    [AvaloniaFact]
    public async Task OfferRecovery_RestoresAnUnsavedDocumentsSnapshot()
    {
        var (window, vm) = FilesJob.Start();
        var dir = AutosavePath.DefaultUnsavedDirectory;
        Directory.CreateDirectory(dir);
        // Stale snapshots are deleted, so only this one is offered.
        foreach (var stale in Directory.GetFiles(dir)) File.Delete(stale);
        await FilesJob.ProjectFileWith(dir, Guid.NewGuid().ToString("N") + AutosavePath.Extension, "lost", "work");

        var offer = vm.OfferRecoveryAsync();
        FilesJob.Click(await FilesJob.Dialog<ConfirmDialog>(window), "YesButton");
        await offer;

        Assert.Equal(["lost", "work"], vm.Project.Layers.Select(l => l.Name));
        Assert.Null(vm.ProjectPath);
        Assert.True(vm.HasUnsavedChanges);
        Assert.Contains("*", vm.WindowTitle);
        FilesJob.Stop(window);
    }

    // After a crash the start offers the unsaved project's autosave, the frame rate New Project saved being
    // no edit of the start project: no *, nothing to undo.
    [AvaloniaFact]
    public async Task Start_WithTheSavedFrameRate_IsUntouched_AndOffersTheUnsavedProjectsAutosave()
    {
        // Saved before Start, so the start project takes 24 fps from the settings.
        await SettingsService.UpdateAsync(s => s with { OutputFps = 24 });
        var (window, vm) = FilesJob.Start();
        Assert.DoesNotContain("*", vm.WindowTitle);
        Assert.False(vm.UndoCommand.CanExecute(null));
        var dir = AutosavePath.DefaultUnsavedDirectory;
        Directory.CreateDirectory(dir);
        foreach (var stale in Directory.GetFiles(dir)) File.Delete(stale);
        await FilesJob.ProjectFileWith(dir, Guid.NewGuid().ToString("N") + AutosavePath.Extension, "two", "strokes");

        var offer = vm.OfferRecoveryAsync();
        FilesJob.Click(await FilesJob.Dialog<ConfirmDialog>(window), "YesButton");
        await offer;

        Assert.Equal(["two", "strokes"], vm.Project.Layers.Select(l => l.Name));
        FilesJob.Stop(window);
    }

    // The Canvas settings window (View menu) picks a preset, rotates it, adds a guide and applies the size
    // as one undoable step.
    [AvaloniaFact]
    public async Task CanvasSettings_PresetRotateGuide_ApplyIsOneUndo()
    {
        var (window, vm) = FilesJob.Start();
        // The menu item is found through the buttons' flyouts by its localized header.
        var item = window.GetLogicalDescendants().OfType<Button>().Select(b => b.Flyout).OfType<MenuFlyout>()
            .SelectMany(f => f.Items.OfType<MenuItem>()).Single(m => Equals(m.Header, Loc.T("canvas.title")));
        item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        var settings = await FilesJob.Dialog<CanvasSettingsWindow>(window);
        var (width, height) = (vm.Project.Canvas.Width, vm.Project.Canvas.Height);

        var presets = settings.FindControl<ComboBox>("PresetBox")!;
        // The box's entries are one ahead of CanvasPresets.All, hence the +1.
        int square = CanvasPresets.All.ToList().FindIndex(p => p.Width == 1080 && p.Height == 1350) + 1;
        presets.SelectedIndex = square;
        Assert.Equal(1350m, settings.FindControl<NumericUpDown>("HeightBox")!.Value);
        Button Labelled(string key) => settings.GetLogicalDescendants().OfType<Button>().Single(b => Equals(b.Content, Loc.T(key)));
        FilesJob.Click(Labelled("canvas.rotate"));
        Assert.Equal(1350m, settings.FindControl<NumericUpDown>("WidthBox")!.Value);
        settings.FindControl<NumericUpDown>("GuidePosBox")!.Value = 300;
        FilesJob.Click(Labelled("canvas.guide.add"));
        Assert.Contains(new Guide(true, 300), vm.Project.Canvas.Guides);
        FilesJob.Click(Labelled("common.apply"));

        Assert.Equal((1350, 1080), (vm.Project.Canvas.Width, vm.Project.Canvas.Height));
        // The guide moves with the drawing, kept centred on the new sheet.
        Assert.Contains(new Guide(true, 300 + (1350 - width) / 2f), vm.Project.Canvas.Guides);
        Assert.False(settings.IsVisible);
        vm.UndoCommand.Execute(null);
        Assert.Equal((width, height), (vm.Project.Canvas.Width, vm.Project.Canvas.Height));
        FilesJob.Stop(window);
    }

    // The Recent menu lists the opened files with their thumbnails; pin brings one to the top, remove takes
    // it off, a missing file is dropped with a note, clear keeps the pinned, and an entry's click opens its file.
    [AvaloniaFact]
    public async Task RecentMenu_PinRemoveOpenAndTheMissingFile()
    {
        var folder = FilesJob.Folder();
        var (window, vm) = FilesJob.Start();
        var paths = new List<string>();
        foreach (var name in new[] { "one", "two", "three" })
        {
            vm.StartNewProject(new NewProjectSpec(320, 200, 12, 1, true));
            var path = Path.Combine(folder, name + ".a2d");
            await vm.SaveProjectQuietAsync(path, default); // a real save: with its thumbnail
            paths.Add(path);
        }
        var recent = window.FindControl<MenuItem>("RecentMenu")!;
        // Rows are found by their tooltip, which holds the file path.
        MenuItem Row(string path) => ((IEnumerable<object>)recent.ItemsSource!).OfType<MenuItem>()
            .Single(m => Equals(ToolTip.GetTip(m), path));
        // In a row's grid, column 2 is the pin button and column 3 the remove button.
        Button RowButton(string path, int column) => ((Grid)Row(path).Header!).Children.OfType<Button>().Single(b => Grid.GetColumn(b) == column);
        // Rows and thumbnails are built as the submenu opens.
        recent.RaiseEvent(new RoutedEventArgs(MenuItem.SubmenuOpenedEvent));

        var thumb = ((Grid)Row(paths[0]).Header!).Children.OfType<Border>().First();
        // The thumbnail loads later; waited for until the border holds an image.
        await FilesJob.Until(() => thumb.Child is Image);

        FilesJob.Click(RowButton(paths[0], 2)); // pin
        Assert.True(AppStore.Recent.IsPinned(paths[0]));
        Assert.Equal(paths[0], AppStore.Recent.List()[0].Path);
        FilesJob.Click(RowButton(paths[0], 2)); // unpin
        Assert.False(AppStore.Recent.IsPinned(paths[0]));

        FilesJob.Click(RowButton(paths[1], 3)); // remove
        Assert.DoesNotContain(AppStore.Recent.List(RecentProjects.MaxKept), r => r.Path == paths[1]);

        File.Delete(paths[2]);
        Row(paths[2]).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        await FilesJob.Until(() => !AppStore.Recent.List(RecentProjects.MaxKept).Any(r => r.Path == paths[2]));
        Assert.Equal(Loc.F("file.recent.gone", folder), vm.StatusNote);

        // Clear unpinned keeps the pinned one.
        FilesJob.Click(RowButton(paths[0], 2));
        var clear = ((IEnumerable<object>)recent.ItemsSource!).OfType<MenuItem>().Single(m => Equals(m.Header, Loc.T("file.recent.clear")));
        clear.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Assert.Equal([paths[0]], AppStore.Recent.List(RecentProjects.MaxKept).Select(r => r.Path));

        Row(paths[0]).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        await FilesJob.Until(() => vm.ProjectPath == paths[0]);
        Assert.Equal((320, 200), (vm.Project.Canvas.Width, vm.Project.Canvas.Height));
        FilesJob.Stop(window);
    }
}
