using System.Collections.ObjectModel;
using AppAnimation2d.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using AppAnimation2d.App.Localization;

namespace AppAnimation2d.App.ViewModels;

/// <summary>
/// The workspace switcher. Holds the current workspace, applies it to the live layout,
/// and tracks whether the live arrangement still matches it. Nothing here saves by itself.
/// </summary>
public sealed partial class WorkspaceViewModel : ObservableObject
{
    private readonly MainViewModel _main;
    private readonly DockLayout _live;
    private readonly WorkspaceCatalog _catalog;
    /// <summary>
    /// Normalized layout JSON of the current workspace; empty when there is none.
    /// </summary>
    private string _baseline = "";

    public WorkspaceViewModel(MainViewModel main, DockLayout live, WorkspaceCatalog catalog)
    {
        _main = main;
        _live = live;
        _catalog = catalog;
        // Built-ins are ensured before listing, so the Drawing fallback below can be found.
        _catalog.EnsureBuiltIns();
        Reload();

        // Restore the last one the user was in, else the Drawing workspace.
        var current = Items.FirstOrDefault(i => i.Id == _catalog.ActiveId)
                      ?? Items.FirstOrDefault(i => i.Id == "builtin.drawing");
        // Select, not Apply: startup records the baseline but does not push a layout into the live
        // one.
        if (current != null) Select(current);
        // Needed when no workspace was found and Select was skipped.
        UpdateModified();
        _live.Changed += UpdateModified;
        Loc.Instance.LanguageChanged += () =>
        {
            foreach (var item in Items) item.Refresh();
            OnPropertyChanged(nameof(CurrentLabel));
        };
    }

    public ObservableCollection<WorkspaceItem> Items { get; } = [];

    /// <summary>One row of the switcher. Rows with a NameKey follow the language.</summary>
    public sealed class WorkspaceItem : ObservableObject
    {
        private bool _isActive;
        public WorkspaceItem(Workspace workspace) => Workspace = workspace;
        public Workspace Workspace { get; }
        public string Id => Workspace.Id;
        /// <summary>Only a built-in has a default to fall back to.</summary>
        public bool CanReset => Workspace.BuiltIn;
        public string Name => Workspace.NameKey is { } key ? Loc.T(key) : Workspace.Name;
        public string Tip => Workspace.DescriptionKey is { } desc ? Name + "\n" + Loc.T(desc) : Name;
        public bool IsActive { get => _isActive; set => SetProperty(ref _isActive, value); }

        public void Refresh()
        {
            OnPropertyChanged(nameof(Name));
            OnPropertyChanged(nameof(Tip));
        }
    }

    [ObservableProperty] private WorkspaceItem? current;
    [ObservableProperty] private bool isModified;

    public string CurrentLabel => (Current?.Name ?? Loc.T("ws.none")) + (IsModified ? " •" : "");
    public bool HasCurrent => Current != null;
    public bool CanUpdate => Current != null && IsModified;
    public bool CanResetCurrent => Current?.CanReset ?? false;
    public bool IsStoryboard => Current?.Id == "builtin.storyboard";

    private void Reload()
    {
        // Reload creates new rows, so the current one is remembered by id; it becomes null if the
        // id is gone.
        var keep = Current?.Id;
        Items.Clear();
        foreach (var w in _catalog.List()) Items.Add(new WorkspaceItem(w));
        Current = Items.FirstOrDefault(i => i.Id == keep);
    }

    private void Select(WorkspaceItem? item)
    {
        Current = item;
        _catalog.ActiveId = item?.Id;
        _baseline = item == null ? "" : Normalize(item.Workspace.LayoutJson);
        UpdateModified();
    }

    /// <summary>
    /// Round-trips through the serializer: a workspace built in code never paid the parse cost, so
    /// comparing its text with the live arrangement would call a pristine layout modified.
    /// </summary>
    private static string Normalize(string json) => DockLayout.FromJson(json).ToJson();

    private void UpdateModified()
        => IsModified = Current != null && _live.ToJson() != _baseline;

    private string ToolName => _main.Tool.ToString();

    public void Apply(WorkspaceItem item)
    {
        // Any workspace but the storyboard closes the panel editor and the animatic view.
        if (item.Id != "builtin.storyboard")
        {
            _main.EditingPanel = null;
            _main.AnimaticView = false;
        }
        // The baseline is set before the live layout changes, so Changed events during the apply
        // compare against the new workspace.
        Select(item);
        _live.Apply(item.Workspace.Layout());
        // An unknown tool name leaves the current tool as it is.
        if (Enum.TryParse(item.Workspace.Tool, out ToolKind t)) _main.Tool = t;
        _main.ApplyWorkspaceView(WorkspaceCatalog.ViewOf(item.Workspace));
        UpdateModified();
    }

    private string? _beforeStoryboard;

    /// <summary>
    /// Shows the animatic, and puts you back where you were rather than stranding you on it:
    /// the workspace picker is a dropdown, so a one-way open is a room with no door.
    /// </summary>
    public void ToggleStoryboard()
    {
        if (IsStoryboard)
        {
            // No memory of where we came from -> the Drawing workspace, else just close the tab.
            if ((Find(_beforeStoryboard) ?? Find("builtin.drawing")) is { } back) Apply(back);
            else _main.EditingPanel = null;
        }
        else
        {
            // Remembered before Apply replaces Current.
            _beforeStoryboard = Current?.Id;
            if (Find("builtin.storyboard") is { } sb) Apply(sb);
            else _live.SetOpen("storyboard", true);
        }
    }

    private WorkspaceItem? Find(string? id) => id == null ? null : Items.FirstOrDefault(i => i.Id == id);

    // ─── Hotkeys ───

    /// <summary>Applies the workspace at a position in the list.</summary>
    public void ApplyAt(int index)
    {
        // Out-of-range indices are ignored.
        if (index >= 0 && index < Items.Count) Apply(Items[index]);
    }

    // ─── Commands (wired to the context menu) ───

    /// <summary>Saves the current arrangement under a new name.</summary>
    public void CreateFromCurrent(string name)
    {
        var w = _catalog.Create(name, _live, ToolName, _main.CaptureWorkspaceView());
        Reload();
        Select(Items.FirstOrDefault(i => i.Id == w.Id));
    }

    /// <summary>Overwrites the current workspace with the live arrangement — the explicit save.</summary>
    public void UpdateCurrent()
    {
        if (Current is not { } c) return;
        _catalog.Update(c.Id, _live, ToolName, _main.CaptureWorkspaceView());
        Reload();
        Select(Items.FirstOrDefault(i => i.Id == c.Id));
    }

    public void Rename(WorkspaceItem item, string name)
    {
        _catalog.Rename(item.Id, name);
        var wasCurrent = Current?.Id == item.Id;
        Reload();
        // Select is not used, so the baseline, ActiveId and modified state are left alone.
        if (wasCurrent) Current = Items.FirstOrDefault(i => i.Id == item.Id);
        OnPropertyChanged(nameof(CurrentLabel));
    }

    public void Duplicate(WorkspaceItem item, string name)
    {
        var copy = _catalog.Duplicate(item.Id, name);
        Reload();
        if (copy != null) Select(Items.FirstOrDefault(i => i.Id == copy.Id));
    }

    public void Delete(WorkspaceItem item)
    {
        var wasCurrent = Current?.Id == item.Id;
        _catalog.Delete(item.Id);
        Reload();
        // Deleting the current workspace clears the selection and ActiveId; the live layout stays
        // as it is.
        if (wasCurrent) Select(null);
    }

    public void ResetBuiltIn(WorkspaceItem item)
    {
        // When the catalog resets nothing, the list is not reloaded.
        if (_catalog.ResetBuiltIn(item.Id) == null) return;
        var wasCurrent = Current?.Id == item.Id;
        Reload();
        // A reset current workspace is re-applied so the live layout shows its defaults.
        if (wasCurrent && Items.FirstOrDefault(i => i.Id == item.Id) is { } reset) Apply(reset);
    }

    public int RestoreBuiltIns()
    {
        var n = _catalog.RestoreBuiltIns();
        Reload();
        return n;
    }

    partial void OnCurrentChanged(WorkspaceItem? value)
    {
        // Reference equality: rows are rebuilt on every reload, so only the instance held in
        // Current is marked.
        foreach (var i in Items) i.IsActive = ReferenceEquals(i, value);
        OnPropertyChanged(nameof(CurrentLabel));
        OnPropertyChanged(nameof(HasCurrent));
        OnPropertyChanged(nameof(CanUpdate));
        OnPropertyChanged(nameof(CanResetCurrent));
        OnPropertyChanged(nameof(IsStoryboard));
    }

    partial void OnIsModifiedChanged(bool value)
    {
        OnPropertyChanged(nameof(CurrentLabel));
        OnPropertyChanged(nameof(CanUpdate));
    }
}
