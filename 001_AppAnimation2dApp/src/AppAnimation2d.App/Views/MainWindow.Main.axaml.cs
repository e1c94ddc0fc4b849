using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Avalonia.Media.Imaging;
using AppAnimation2d.App.Controls;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Services;
using AppAnimation2d.App.ViewModels;
using AppAnimation2d.Core;

namespace AppAnimation2d.App.Views;

/// <summary>
/// The main part of the main window: its construction, the dock, the view-model requests
/// that open windows and panels, the closing guard and the window menu. The other
/// fragments hold the recent menu, preferences, key bindings and tour (App/Views), the
/// panel factories and request handlers (AppAnimation2d.App/Views) and the load, data
/// context and canvas callbacks (MainWindow.CanvasCallbacks.axaml.cs).
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>Preview size of a row in the Recent menu.</summary>
    private const double ThumbWidth = 64, ThumbHeight = 40;

    /// <summary>Recent-menu previews, keyed by path and kept while the file's write time stays the same.</summary>
    private readonly Dictionary<string, (DateTime Written, Bitmap? Preview)> _recentThumbs = new(StringComparer.Ordinal);

    /// <summary>Done when the startup dialogs (the update offer) are closed; the tour waits for it.</summary>
    private readonly TaskCompletionSource _startupDialogs = new();

    private MainViewModel? _preferencesSource;
    private PreferencesWindow? _preferencesWindow;
    private MainViewModel? _rigCheckSource;
    private RigCheckWindow? _rigCheckWindow;
    private ExportWindow? _exportWindow;
    private HelpWindow? _helpWindow;
    private Import360Window? _import360Window;
    private Window? _puppetWindow;
    private DiagnosticsWindow? _diagnosticsWindow;

    /// <summary>The model the requests below are subscribed on, and how to let go of it.</summary>
    private MainViewModel? _requestSource;
    /// <summary>
    /// Filled by Subscribe, emptied by AttachRequests before it subscribes on a new model.
    /// </summary>
    private readonly List<Action> _detachRequests = [];

    /// <summary>The close was already confirmed (saved or discarded): the next Close goes through.</summary>
    private bool _closeConfirmed;

    public MainWindow()
    {
        InitializeComponent();

        // The panels are matched to Core's ids by name (ToolOptionsPanel -> "toolOptions"):
        // PanelIds.All is in the Window-menu order, not in the factories' order.
        foreach (var make in PanelFactories)
        {
            var panel = make();
            var id = PanelIdOf(panel);
            // Timeline, Nodes and Storyboard are registered with scroll off; every other panel has
            // it on.
            Dock.Register(id, panel, scroll: id is not (PanelIds.Timeline or PanelIds.Nodes or PanelIds.Storyboard));
        }
        Dock.Load(SettingsService.Current.DockLayout);
        // Subscribed after Load, so changes raised while the saved layout is applied do not reach
        // OnWorkAreaChanged.
        Dock.Layout.Changed += OnWorkAreaChanged;

        CanvasHost.Canvas = Canvas;
        Canvas.BucketCompleted += OnNewOpenCompleted;
        Canvas.PencilSizeRequested += OnRailSizeRequested;
        Canvas.ShadeMissed += OnShadeMissed;
        Canvas.ColorPicked += OnPencilPicked;
        // A null layer shows no note.
        Canvas.RestPoseShown += layer =>
        {
            if (layer is not null) OnDeformRestRequested(layer);
        };
        Canvas.DeformDiscarded += OnDangerousMoveDiscarded;
        Canvas.VectorToolOnBitmapLayer += OnBitmapToolRefused;
        Canvas.ToolNote += OnLayerHintRequested;
        Canvas.Retouched += OnRetouchApplied;
        Canvas.PivotNoted += OnHoldRequested;
        Canvas.SelectionChanged += OnStrokeSelectionCommitRequested;

        ShortcutService.Current.Changed += OnShortcutsChanged;
        // A bare letter (B, E, M ...) picks its command before the focused control sees it; the other
        // plain keys (F1, Space, Delete ...) bubble up to OnBubbleKeyDown. The focused node graph has its
        // own letters (B bypass, X cutter ...) first: those it leaves bubble up there too.
        AddHandler(KeyDownEvent, OnTunnelKeyDown, RoutingStrategies.Tunnel);
        Loc.Instance.LanguageChanged += RefreshWindowMenu;
        Loc.Instance.LanguageChanged += Canvas.InvalidateVisual;   // the sheet label is drawn in words
        RefreshWindowMenu();
        RefreshMenuGestures();
        FillRecent(); // the Recent submenu has its entries before it is first opened
    }

    private void OnTunnelKeyDown(object? sender, KeyEventArgs e)
    {
        // Keys already handled, typed into a text field, or coming from the node graph are left
        // alone. The graph's own letters come first.
        if (e.Handled || IsTyping(e) || e.Source is NodeGraphControl || DataContext is not MainViewModel vm)
            return;
        TryRunPlainShortcut(e, vm);
    }

    /// <summary>"ToolOptionsPanel" -> "toolOptions", "ShotMonitorPanel" -> "shotMonitor".</summary>
    private static string PanelIdOf(Control panel)
    {
        var name = panel.GetType().Name;
        if (name.EndsWith("Panel", StringComparison.Ordinal))
            name = name[..^"Panel".Length];
        return char.ToLowerInvariant(name[0]) + name[1..];
    }

    // --- Closing -------------------------------------------------------------

    /// <summary>Unsaved changes: Save / Discard / Cancel (ProjectService.ConfirmCanLeaveAsync through the model).</summary>
    protected override async void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        // The close goes through unasked when it was already confirmed, already cancelled
        // elsewhere, has no model, or has nothing unsaved.
        if (_closeConfirmed || e.Cancel || DataContext is not MainViewModel vm || !vm.Projects.Session.HasChanges)
            return;
        // OnClosing returns at the first await, before the answer exists. So the close is
        // cancelled now and issued again with Close() once confirmed.
        e.Cancel = true;
        if (await vm.ConfirmLeaveAsync(UnsavedContext.Exit))
        {
            // Set before Close so the OnClosing it triggers returns at once instead of asking
            // again.
            _closeConfirmed = true;
            Close();
        }
    }

    /// <summary>Dims the window while a modal question is asked over it.</summary>
    public void SetDimmed(bool dimmed) => DimOverlay.IsVisible = dimmed;

    /// <summary>A press on the top bar: agents hold their pointer while the user has one down.</summary>
    private void SetUserPressing(bool pressing)
    {
        if (DataContext is MainViewModel vm)
            vm.Agent.IsUserPressing = pressing;
    }

    // --- Model requests ------------------------------------------------------

    /// <summary>Workspace switcher: the model's workspaces live on this window's dock layout.</summary>
    private void AttachWorkspaces()
    {
        if (DataContext is not MainViewModel vm)
            return;
        // An existing workspace model is kept across data context changes and bound to this
        // window's layout only once.
        vm.Workspaces ??= new WorkspaceViewModel(vm, Dock.Layout, AppStore.Workspaces);
        WorkspaceList.ItemTemplate = new FuncDataTemplate<WorkspaceViewModel.WorkspaceItem>((_, _) => BuildWorkspaceItem());
        WorkspaceList.ItemsSource = vm.Workspaces.Items;
        AttachRequests(vm);
    }

    private void OnWorkspacePicked(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { Tag: WorkspaceViewModel.WorkspaceItem item }
            && DataContext is MainViewModel { Workspaces: { } workspaces })
        {
            workspaces.Apply(item);
            WorkspaceButton.Flyout?.Hide();
        }
    }

    private async Task<string?> AskWorkspaceNameAsync(string name)
    {
        WorkspaceButton.Flyout?.Hide();
        var answer = await new NameDialog(Loc.T("ws.dialog.title"), Loc.T("ws.dialog.name"), name).ShowDialog<NameResult?>(this);
        return answer?.Name;
    }

    /// <summary>The row a context-menu entry was opened on (the menu takes its row's data context).</summary>
    private static WorkspaceViewModel.WorkspaceItem? WorkspaceOf(object? sender)
        => (sender as MenuItem)?.DataContext as WorkspaceViewModel.WorkspaceItem
           ?? (sender as MenuItem)?.FindLogicalAncestorOfType<ContextMenu>()?.PlacementTarget?.Tag as WorkspaceViewModel.WorkspaceItem;

    private async void OnWorkspaceCreateClick(object? sender, RoutedEventArgs e)
    {
        // A new workspace starts with an empty name. A cancelled dialog gives null and creates
        // nothing.
        if (DataContext is MainViewModel { Workspaces: { } spaces } && await AskWorkspaceNameAsync("") is { } name)
            spaces.CreateFromCurrent(name);
    }

    private void OnWorkspaceUpdateClick(object? sender, RoutedEventArgs e)
        => (DataContext as MainViewModel)?.Workspaces?.UpdateCurrent();

    private void OnWorkspaceRestoreClick(object? sender, RoutedEventArgs e)
        => (DataContext as MainViewModel)?.Workspaces?.RestoreBuiltIns();

    private async void OnWorkspaceRenameClick(object? sender, RoutedEventArgs e)
    {
        if (WorkspaceOf(sender) is { } item && DataContext is MainViewModel { Workspaces: { } spaces }
            && await AskWorkspaceNameAsync(item.Name) is { } name)
            spaces.Rename(item, name);
    }

    private async void OnWorkspaceDuplicateClick(object? sender, RoutedEventArgs e)
    {
        if (WorkspaceOf(sender) is { } item && DataContext is MainViewModel { Workspaces: { } spaces }
            && await AskWorkspaceNameAsync(item.Name) is { } name)
            spaces.Duplicate(item, name);
    }

    private void OnWorkspaceDeleteClick(object? sender, RoutedEventArgs e)
    {
        if (WorkspaceOf(sender) is { } item)
            (DataContext as MainViewModel)?.Workspaces?.Delete(item);
    }

    private void OnWorkspaceResetClick(object? sender, RoutedEventArgs e)
    {
        if (WorkspaceOf(sender) is { } item)
            (DataContext as MainViewModel)?.Workspaces?.ResetBuiltIn(item);
    }

    /// <summary>Subscribes one handler on the model and remembers how to unsubscribe it.</summary>
    private void Subscribe(Action attach, Action detach)
    {
        attach();
        _detachRequests.Add(detach);
    }

    /// <summary>The requests for windows and panels that come from the model's commands.</summary>
    private void AttachRequests(MainViewModel vm)
    {
        // For the same model nothing changes. For a new one the old handlers are removed first, so
        // the previous model stops reaching this window.
        if (vm == _requestSource)
            return;
        foreach (var detach in _detachRequests)
            detach();
        _detachRequests.Clear();
        _requestSource = vm;

        // Each handler is kept in a local so that the detach removes the very delegate the attach
        // added.
        Action export = () => OnExportRequested(vm, EventArgs.Empty);
        Subscribe(() => vm.ExportDialogRequested += export, () => vm.ExportDialogRequested -= export);
        Action exportClose = () => OnExportWindowClosed(vm, EventArgs.Empty);
        Subscribe(() => vm.ExportDialogCloseRequested += exportClose, () => vm.ExportDialogCloseRequested -= exportClose);
        Action depth = () => OnDepthRequested(vm, EventArgs.Empty);
        Subscribe(() => vm.DepthPanelRequested += depth, () => vm.DepthPanelRequested -= depth);
        Action perspective = () => OnPerspectiveRequested(vm, EventArgs.Empty);
        Subscribe(() => vm.PerspectivePanelRequested += perspective, () => vm.PerspectivePanelRequested -= perspective);
        Action shots = () => OnShotMonitorRequested(vm, EventArgs.Empty);
        Subscribe(() => vm.ShotMonitorRequested += shots, () => vm.ShotMonitorRequested -= shots);
        Action drawings = () => OnDrawingsRequested(vm, EventArgs.Empty);
        Subscribe(() => vm.DrawingsPanelRequested += drawings, () => vm.DrawingsPanelRequested -= drawings);
        // The audio inspector lives in the inspector panel, beside the node inspector.
        Action audio = () => OnPathsRequested(vm, EventArgs.Empty);
        Subscribe(() => vm.AudioInspectorRequested += audio, () => vm.AudioInspectorRequested -= audio);

        // Usage data: which tools are used, and which formats are exported (when the user allows it).
        PropertyChangedEventHandler tool = (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.Tool))
                _ = TelemetryService.Instance.TrackToolAsync(vm.Tool.ToString());
        };
        Subscribe(() => vm.PropertyChanged += tool, () => vm.PropertyChanged -= tool);
        NotifyCollectionChangedEventHandler jobs = (_, e) =>
        {
            // NewItems is null on a reset; only jobs added after the attach are watched.
            foreach (var item in e.NewItems ?? Array.Empty<object>())
                if (item is ExportJobViewModel job)
                    job.PropertyChanged += OnExportJobChanged;
        };
        Subscribe(() => vm.ExportQueue.Jobs.CollectionChanged += jobs, () => vm.ExportQueue.Jobs.CollectionChanged -= jobs);
    }

    private static void OnExportJobChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Reacts only to a State change that leaves the job no longer active.
        if (sender is not ExportJobViewModel job || e.PropertyName != nameof(ExportJobViewModel.State) || job.IsActive)
            return;
        // Unsubscribed on the first finish, so each job is tracked at most once, done or not.
        job.PropertyChanged -= OnExportJobChanged;
        if (job.IsDone)
        {
            // "out/Clip.MP4" gives "mp4"; a path with no extension gives "", which is sent as
            // "sequence".
            var format = Path.GetExtension(job.Path).TrimStart('.').ToLowerInvariant();
            _ = TelemetryService.Instance.TrackExportAsync(format.Length > 0 ? format : "sequence");
        }
    }

    /// <summary>Puppet assistants (a drawn character, an image) and the puppeteer panel.</summary>
    private void AttachPuppet()
    {
        if (DataContext is not MainViewModel vm)
            return;
        // The marks the assistant's second step places are clicked on this canvas.
        Canvas.PuppetMarks = vm.PuppetMarks;
        // Removing first keeps a repeated attach from subscribing twice. Removing a handler that
        // is not subscribed does nothing.
        vm.PuppetAssistantRequested -= OnPuppetAssistantRequested;
        vm.PuppetAssistantRequested += OnPuppetAssistantRequested;
        vm.ImagePuppetAssistantRequested -= OnImagePuppetAssistantRequested;
        vm.ImagePuppetAssistantRequested += OnImagePuppetAssistantRequested;
        vm.PuppeteerPanelRequested -= OnPuppeteerPanelRequested;
        vm.PuppeteerPanelRequested += OnPuppeteerPanelRequested;
    }

    private void OnPuppeteerPanelRequested() => OnPuppeteerRequested(this, EventArgs.Empty);

    private void OnPuppetAssistantRequested(PuppetAssistantViewModel model)
        => ShowPuppetWindow(new PuppetAssistantWindow(model));

    private void OnImagePuppetAssistantRequested(ImagePuppetAssistantViewModel model)
    {
        // Views, joints and regions are picked and painted on the canvas while the assistant is open.
        Canvas.ImageRig = model.Session;
        var window = new ImagePuppetAssistantWindow(model);
        window.Closed += (_, _) =>
        {
            // Cleared only if the canvas still shows this session; a later assistant may have set
            // its own.
            if (ReferenceEquals(Canvas.ImageRig, model.Session)) Canvas.ImageRig = null;
        };
        ShowPuppetWindow(window);
    }

    /// <summary>One assistant at a time: a new request replaces the open one.</summary>
    private void ShowPuppetWindow(Window window)
    {
        // The old window's Closed handler clears the field only while it still points at that
        // window. A late Closed never clears the newer one.
        _puppetWindow?.Close();
        window.Closed += (_, _) =>
        {
            if (_puppetWindow == window) _puppetWindow = null;
        };
        _puppetWindow = window;
        window.Show(this);
    }

    private void AttachImport360()
    {
        if (DataContext is not MainViewModel vm)
            return;
        vm.Import360Requested -= OnImport360Requested;
        vm.Import360Requested += OnImport360Requested;
    }

    private void OnImport360Requested(Import360ViewModel model)
    {
        // One import window at a time: a second request brings the open one forward and leaves its
        // own model unused.
        if (_import360Window is { } open)
        {
            open.Activate();
            return;
        }
        var window = new Import360Window(model);
        window.Closed += (_, _) =>
        {
            if (_import360Window == window) _import360Window = null;
        };
        _import360Window = window;
        window.Show(this);
    }

    /// <summary>The view commands (fit, zoom) and the model's requests to give the canvas its focus back.</summary>
    private void AttachCanvasView()
    {
        if (DataContext is not MainViewModel vm)
            return;
        vm.CanvasViewRequested -= OnCanvasViewRequested;
        vm.CanvasViewRequested += OnCanvasViewRequested;
        vm.CanvasFocusRequested -= OnCanvasFocusRequested;
        vm.CanvasFocusRequested += OnCanvasFocusRequested;
    }

    private void OnCanvasFocusRequested() => OnRestoreFocus(this, EventArgs.Empty);

    private void OnCanvasViewRequested(string id)
    {
        switch (id)
        {
            case "view.fit":
                Canvas.FitToView();
                break;
            case "view.zoom.in":
                // In and out use the same 1.25 factor, so zooming in then out comes back to the
                // same zoom, e.g. 1 -> 1.25 -> 1.
                Canvas.ZoomTo(Canvas.Zoom * 1.25);
                break;
            case "view.zoom.out":
                Canvas.ZoomTo(Canvas.Zoom / 1.25);
                break;
            case "view.zoom.reset":
                Canvas.ZoomTo(1);
                break;
            case "view.zoom.selection":
                // When ZoomToSelection reports false, the whole sheet is fitted instead.
                if (!Canvas.ZoomToSelection())
                    Canvas.FitToView();
                break;
        }
    }

    // --- Dropping characters on the canvas -------------------------------------

    /// <summary>Project files dragged over the canvas: the overlay says they will come in as characters.</summary>
    private void OnCanvasDragOver(object? sender, DragEventArgs e)
    {
        var characters = DroppedProjects(e).Count > 0;
        // Only .a2d files count. Any other drag shows no effect and hides the overlay.
        e.DragEffects = characters ? DragDropEffects.Copy : DragDropEffects.None;
        DropOverlay.IsVisible = characters;
    }

    /// <summary>Each dropped project comes in as a character, above the active layer.</summary>
    private async void OnCanvasDrop(object? sender, DragEventArgs e)
    {
        DropOverlay.IsVisible = false;
        var files = DroppedProjects(e);
        // A drop with no project file, or no model, is not marked handled.
        if (files.Count == 0 || DataContext is not MainViewModel vm)
            return;
        // Marked handled before the await, while the drop event is still being routed.
        e.Handled = true;
        await vm.ImportCharactersAsync(files, new CharacterPlace(Above: vm.ActiveLayer));
    }

    private static List<IStorageFile> DroppedProjects(DragEventArgs e)
        => e.DataTransfer.TryGetFiles()?.OfType<IStorageFile>()
            .Where(file => file.Name.EndsWith(".a2d", StringComparison.OrdinalIgnoreCase)).ToList() ?? [];

    // --- Windows -------------------------------------------------------------

    /// <summary>The export window, one at a time, over its own export model.</summary>
    private void ShowExport(MainViewModel vm)
    {
        if (_exportWindow is { } open)
        {
            open.Activate();
            return;
        }
        // The export model is made per window, so it is disposed when that window closes.
        var window = new ExportWindow { DataContext = new ExportDialogViewModel(vm) };
        window.Closed += (_, _) =>
        {
            if (_exportWindow == window) _exportWindow = null;
            (window.DataContext as IDisposable)?.Dispose();
            // Closing the export window gives the keyboard back to the canvas.
            Canvas.Focus();
        };
        _exportWindow = window;
        window.Show(this);
    }

    /// <summary>The help window, at <paramref name="target"/> ("article" or "article#section"), or where it was.</summary>
    public void ShowHelp(string? target)
    {
        if (_helpWindow is null)
        {
            var window = new HelpWindow();
            window.Closed += (_, _) =>
            {
                if (_helpWindow == window) _helpWindow = null;
            };
            _helpWindow = window;
            // Shown without an owner, unlike the other windows here.
            window.Show();
        }
        else
        {
            _helpWindow.Activate();
        }
        // With no target the window stays on the page it was showing.
        if (!string.IsNullOrEmpty(target))
            _helpWindow.Open(target);
    }

    /// <summary>The diagnostics window (system, measure, profile). The profile chosen there applies at once.</summary>
    private async Task ShowDiagnosticsAsync()
    {
        if (_diagnosticsWindow is { } open)
        {
            open.Activate();
            return;
        }
        // Taken before the dialog so a profile chosen inside it can be applied once it closes.
        var before = SettingsService.Current.Profile;
        _diagnosticsWindow = new DiagnosticsWindow();
        try
        {
            await _diagnosticsWindow.ShowDialog(this);
        }
        finally
        {
            // Cleared in finally so a failed dialog does not leave the window reported as open.
            _diagnosticsWindow = null;
        }
        if (SettingsService.Current.Profile != before && DataContext is MainViewModel vm)
            vm.ApplyProfile(SettingsService.Current.Profile);
    }

    /// <summary>At start, only when the user asked to see it each time (Preferences, "show on start").</summary>
    private Task ShowDiagnosticsIfNeededAsync()
        => SettingsService.Current.ShowDiagnosticsOnStart ? ShowDiagnosticsAsync() : Task.CompletedTask;

    private void OnExitClick(object? sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// The dialog task is not awaited; the click handler returns at once.
    /// </summary>
    private void OnAboutClick(object? sender, RoutedEventArgs e) => _ = new AboutWindow().ShowDialog(this);

    private void OnHelpClick(object? sender, RoutedEventArgs e) => ShowHelp(null);

    /// <summary>Size, background, rulers and guides of the open project's sheet.</summary>
    private void OnCanvasSettingsClick(object? sender, RoutedEventArgs e)
    {
        // Without a model the click does nothing.
        if (DataContext is MainViewModel vm)
            _ = new CanvasSettingsWindow(vm.Project).ShowDialog(this);
    }

    private void OnDiagnosticsClick(object? sender, RoutedEventArgs e) => _ = ShowDiagnosticsAsync();

    // --- Window menu -----------------------------------------------------------

    /// <summary>The Window menu: a check per panel in PanelIds order, the reset, and diagnostics.</summary>
    private void RefreshWindowMenu()
    {
        List<Control> items = [];
        foreach (var id in PanelIds.All)
        {
            var state = Dock.Layout.Get(id);
            var item = new MenuItem
            {
                Header = Loc.T("panel." + id),
                ToggleType = MenuItemToggleType.CheckBox,
                IsChecked = state.Open,
            };
            var panel = id;
            // The open state is read again at click time, not taken from when the menu was built.
            item.Click += (_, _) => Dock.Layout.SetOpen(panel, !Dock.Layout.Get(panel).Open);
            items.Add(item);
        }
        items.Add(new Separator());
        var reset = new MenuItem { Header = Loc.T("window.reset") };
        reset.Click += (_, _) => Dock.Layout.Reset();
        items.Add(reset);
        var diagnostics = new MenuItem { Header = Loc.T("panel.diagnostics"), Tag = "panel.diagnostics" };
        diagnostics.Click += OnDiagnosticsClick;
        items.Add(diagnostics);
        // The whole menu is rebuilt on every layout or language change, so checks and headers
        // follow both.
        WindowMenu.ItemsSource = items;
    }
}
