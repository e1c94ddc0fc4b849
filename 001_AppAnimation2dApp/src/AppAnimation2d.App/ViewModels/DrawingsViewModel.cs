using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Services;
using AppAnimation2d.Core;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AppAnimation2d.App.ViewModels;

/// <summary>The Drawings panel: every drawing on the active layer, as a thumbnail with
/// its name, its first frame, and whether the editor's cell at the current frame shows
/// it. A click puts the selected cells on THIS drawing as one command; the name fields
/// rename a drawing, across every frame using it. The list follows the active
/// layer.</summary>
public sealed partial class DrawingsViewModel : ObservableObject
{
    private readonly MainViewModel _main;
    private AnimationProject _project;
    private bool _isShown;
    /// <summary>The latest thumbnail of each stroke LIST the layer makes - keyed by
    /// the list itself, whose stroke objects a change REPLACES, so a repainted drawing
    /// is a new key. Bitmaps are cached, not rebuilt per refresh.</summary>
    private Dictionary<IReadOnlyList<Stroke>, Bitmap> _thumbs
        = new(StrokeListComparer.Instance);

    /// <summary>The layer's drawings, in library order.</summary>
    public ObservableCollection<DrawingItemViewModel> Items { get; } = new();
    public bool HasItems => Items.Count > 0;

    /// <summary>The active layer's name.</summary>
    [ObservableProperty]
    private string _title = "";
    [ObservableProperty]
    private string _hint = "";

    public DrawingsViewModel(MainViewModel main)
    {
        _main = main;
        main.PropertyChanged += OnMainChanged;
        Watch(main.Project);
    }

    /// <summary>Refresh when the panel is shown, so a closed panel pays nothing.</summary>
    public void SetShown(bool shown)
    {
        _isShown = shown;
        if (shown) Refresh();
    }

    [RelayCommand]
    private void Apply(DrawingItemViewModel? item)
    {
        if (item is null) return;
        // The selection's extent, or the current frame: the gesture has a cell to read.
        int first, last;
        // An end at or before the start counts as no selection.
        if (_main.SelectionEnd <= _main.SelectionStart)
            first = last = _main.CurrentFrame;
        else
            (first, last) = (_main.SelectionStart, _main.SelectionEnd);
        int n = _main.Project.ApplyDrawing(_main.ActiveLayer.Node, item.Index, first, last);
        // Only a single cell names its frame, shown 1-based: frame index 4 reads as 5.
        if (n == 1 && first == last)
            _main.ShowNote(Loc.F("drawings.applied.one", item.Label, first + 1));
        else if (n > 0)
            _main.ShowNote(Loc.F("drawings.applied", item.Label, n));
    }

    /// <summary>The name field committed (Enter or losing focus).</summary>
    public void CommitRename(DrawingItemViewModel item)
    {
        // Enter and the loss of focus that follows both commit; the flag makes the second call do
        // nothing.
        if (!item.IsEditingName) return;
        item.IsEditingName = false;
        var name = item.EditText.Trim();
        // The trimmed text is compared, so "Run " against "Run" issues no rename command.
        if (name != item.Label)
            _main.Project.RenameDrawing(_main.ActiveLayer.Node, item.Index, name);
    }

    /// <summary>Remove a drawing from the layer's library
    /// (<see cref="AnimationProject.ForgetDrawing"/>).</summary>
    [RelayCommand]
    private void Forget(DrawingItemViewModel? item)
    {
        // Only drawings kept in the library can be forgotten; the note appears only if the project
        // reports a removal.
        if (item is not null && item.InLibrary
            && _main.Project.ForgetDrawing(_main.ActiveLayer.Node, item.Index))
            _main.ShowNote(Loc.F("drawings.forgotten", item.Label));
    }

    private void OnMainChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(MainViewModel.Project):
                Watch(_main.Project);
                Refresh();
                break;
            case nameof(MainViewModel.ActiveLayer):
            // When playback stops, this rebuild restores the current-frame mark that was skipped
            // on every tick.
            case nameof(MainViewModel.IsPlaying):
                Refresh();
                break;
            case nameof(MainViewModel.CurrentFrame) when !_main.IsPlaying:
                // Scrubbing moves only the current-frame mark. During PLAYBACK the
                // timeline's rows carry it and follow the engine's tick; a whole panel
                // refresh per tick here would make playback sluggish.
                MarkCurrent();
                break;
        }
    }

    private void Watch(AnimationProject project)
    {
        // Unhook the previous project, or its edits would still rebuild this panel.
        if (_project is not null) _project.Changed -= Refresh;
        _project = project;
        project.Changed += Refresh;
        // Thumbnails of another project's strokes must not be reused.
        _thumbs.Clear();
    }

    private void Refresh()
    {
        // Project changes still arrive while hidden; SetShown(true) rebuilds once instead.
        if (!_isShown) return;   // closed: build nothing
        var layer = _main.ActiveLayer;
        var drawings = _main.Project.LayerDrawings(layer.Node);
        Title = layer.Name;
        Hint = layer.IsRaster ? Loc.T("drawings.raster")
            : drawings.Count == 0 ? Loc.T("drawings.empty")
            : Loc.T("drawings.hint");
        Items.Clear();
        var used = new Dictionary<IReadOnlyList<Stroke>, Bitmap>(StrokeListComparer.Instance);
        for (int i = 0; i < drawings.Count; i++)
        {
            var d = drawings[i];
            var name = d.Name ?? Loc.F("drawings.item", i + 1);
            // A negative first frame means no frame uses the drawing.
            var hold = d.FirstFrame >= 0
                ? Loc.F("drawings.first", d.FirstFrame + 1)
                : Loc.T("drawings.unused");
            Items.Add(new DrawingItemViewModel(i, d.Name, d.InLibrary, Thumb(d.Strokes, used), name, hold));
        }
        _thumbs = used;   // thumbnails of drawings no longer on the layer drop out
        OnPropertyChanged(nameof(HasItems));
        MarkCurrent();
    }

    private void MarkCurrent()
    {
        // Skipped when hidden or empty, so a closed panel does no lookup per scrub.
        if (!_isShown || Items.Count == 0) return;
        int the = _main.Project.DrawingAt(_main.ActiveLayer.Node, _main.CurrentFrame);
        foreach (var item in Items) item.IsCurrent = item.Index == the;
    }

    private Bitmap? Thumb(IReadOnlyList<Stroke> strokes, Dictionary<IReadOnlyList<Stroke>, Bitmap> used)
    {
        if (!_thumbs.TryGetValue(strokes, out var bmp))
        {
            // Render from snapshots of the strokes rather than the live stroke objects.
            var drawn = System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Select(strokes, s => s.Snapshot()));
            bmp = DrawingThumbs.BoundsOf(drawn) is { } b
                ? DrawingThumbs.Render(drawn, b) : null;
        }
        // The key is a fresh array copy of the list, so a later change to the layer's own list
        // cannot alter a key already stored.
        return used[System.Linq.Enumerable.ToArray(strokes)] = bmp;
    }
}
