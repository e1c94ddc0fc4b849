/*
 * Keeps a collection of card view models in step with a storyboard model and drives a shot monitor
 * from the playhead. Attach swaps the board and hooks Refresh to its Changed event. Refresh reuses
 * cards by panel id, updates each one, redraws thumbnails only when the strokes differ, and
 * rebuilds the card list only when the order changed. It then forces the monitor to reread the
 * current frame. The commands change the board and then select the card for the returned panel id
 * through the id cache.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading.Tasks;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Services;
using AppAnimation2d.Core.Story;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AppAnimation2d.App.ViewModels;

/// <summary>
/// The storyboard: the panels of the film, each with an action and
/// dialogue, shown as cards in the board's order.
/// </summary>
public sealed partial class StoryboardViewModel : ObservableObject
{
    private readonly MainViewModel _main;
    /// <summary>
    /// Cache of cards keyed by panel id, so a panel keeps the same card object across refreshes;
    /// Reorder prunes the entries for panels no longer on the board.
    /// </summary>
    private readonly Dictionary<Guid, StoryCardViewModel> _byId = [];
    private Storyboard _board = new();

    public ObservableCollection<StoryCardViewModel> Cards { get; } = [];

    [ObservableProperty] private StoryCardViewModel? _selected;
    [ObservableProperty] private string _summary = "";

    public StoryboardViewModel(MainViewModel main)
    {
        _main = main;
        // Listening to the main view model lets the cards follow EditingPanel changes made
        // anywhere.
        _main.PropertyChanged += OnMainChanged;
    }

    public Storyboard Board => _board;
    public MainViewModel Main => _main;
    public bool HasCards => Cards.Count > 0;
    public bool HasSelection => Selected is not null;
    public bool IsSketching => _main.IsSketching;

    /// <summary>
    /// Clears the flag on the old card and sets it on the new one, so at most one card shows as
    /// selected.
    /// </summary>
    partial void OnSelectedChanged(StoryCardViewModel? oldValue, StoryCardViewModel? newValue)
    {
        if (oldValue is not null) oldValue.IsSelected = false;
        if (newValue is not null) newValue.IsSelected = true;
        OnPropertyChanged(nameof(HasSelection));
    }

    /// <summary>Follow the storyboard a project switch brought in.</summary>
    internal void Attach(Storyboard board)
    {
        // Unhooking first stops the old board's changes from refreshing this view; the initial
        // empty board is detached the same way.
        _board.Changed -= Refresh;
        _board = board;
        // Emptying the cache and the list means no card from the previous board is reused.
        _byId.Clear();
        Cards.Clear();
        Selected = null;
        board.Changed += Refresh;
        Refresh();
    }

    private void OnMainChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(MainViewModel.EditingPanel)) return;
        // A null EditingPanel matches no card, so every card's IsEditing is cleared.
        foreach (var card in Cards) card.IsEditing = card.Id == _main.EditingPanel;
        OnPropertyChanged(nameof(IsSketching));
    }

    private void Refresh()
    {
        var panels = _board.Panels;
        int fps = _main.Project.AuthorFps;
        var order = new List<StoryCardViewModel>(panels.Count);
        for (int i = 0; i < panels.Count; i++)
        {
            var panel = panels[i];
            // A new card is made only for a panel id not seen before; known ids keep their card.
            if (!_byId.TryGetValue(panel.Id, out var card))
                _byId[panel.Id] = card = new StoryCardViewModel(_board, panel.Id, _main.SetShotDuration);
            card.Update(panel, i, fps);
            card.IsEditing = card.Id == _main.EditingPanel;
            RefreshThumb(card);
            order.Add(card);
        }

        // A change in count or any position rebuilds the list.
        if (!SameOrder(order)) Reorder(order);
        // The selection is dropped if its panel left the board.
        if (Selected is not null && !Cards.Contains(Selected)) Selected = null;
        // Seconds are total frames over fps, e.g. 72 frames at 24 fps gives "3.0"; Math.Max keeps
        // a zero fps from dividing by zero.
        Summary = Loc.F("story.summary", panels.Count,
            (_board.TotalFrames / (double)Math.Max(1, fps)).ToString("0.0", CultureInfo.CurrentCulture));
        OnPropertyChanged(nameof(HasCards));
        // Runs last so the monitor picks up edited text and new thumbnails.
        RefreshShot();
    }

    private void RefreshThumb(StoryCardViewModel card)
    {
        // A panel without a drawing renders from an empty stroke list.
        var strokes = _board.PeekDrawing(card.Id)?.Snapshot() ?? [];
        // Rendering is skipped when a thumbnail exists and the snapshot compares equal to the one
        // it was drawn from.
        if (card.Thumb is not null && strokes == card.DrawnFrom) return;
        var canvas = _main.Project.Canvas;
        card.DrawnFrom = strokes;
        card.Thumb = StoryThumbs.Render(strokes, canvas.Width, canvas.Height);
    }

    private bool SameOrder(List<StoryCardViewModel> order)
    {
        if (order.Count != Cards.Count) return false;
        for (int i = 0; i < order.Count; i++)
            if (!ReferenceEquals(order[i], Cards[i])) return false;
        return true;
    }

    private void Reorder(List<StoryCardViewModel> order)
    {
        Cards.Clear();
        foreach (var card in order) Cards.Add(card);
        // Keys are copied into a new list so entries can be removed while iterating.
        foreach (var stale in new List<Guid>(_byId.Keys))
            if (_board.IndexOf(stale) < 0) _byId.Remove(stale);
    }

    private StoryCardViewModel? CardOf(Guid id)
        => _byId.GetValueOrDefault(id);

    /// <summary>The shot monitor's live state — the shot under the
    /// playhead, and its countdown.</summary>
    [ObservableProperty] private string shotTitle = "";
    [ObservableProperty] private string shotLeftText = "";
    [ObservableProperty] private string shotAction = "";
    [ObservableProperty] private string shotDialogue = "";

    /// <summary>The playhead moved: follow the shot it now shows.</summary>
    internal void OnFrameChanged(int frame)
    {
        int index = _board.PanelAt(frame);
        if (index != _shotIndex) ShowShot(index);
        if (index < 0) return;
        // Frames left in the shot: its start plus its duration minus the frame, e.g. start 48,
        // duration 24, frame 50 gives 22, shown as "0.9" at 24 fps.
        int left = _board.StartAt(index) + _board.Panels[index].DurationFrames - frame;
        if (left == _shotLeft) return;
        _shotLeft = left;
        string seconds = (left / (double)Math.Max(1, _main.Project.AuthorFps)).ToString("0.0", CultureInfo.CurrentCulture);
        ShotLeftText = Loc.F("story.monitor.left", left, seconds);
    }

    /// <summary>
    /// -1 means no shot shown and no countdown written yet.
    /// </summary>
    private int _shotIndex = -1, _shotLeft = -1;

    private void ShowShot(int index)
    {
        _shotIndex = index;
        // Resetting the countdown makes OnFrameChanged rewrite its text for the new shot.
        _shotLeft = -1;
        RefreshShotMarks();
        HasShot = index >= 0;
        if (index < 0)
        {
            ShotThumb = null;
            ShotTitle = Loc.T("story.monitor.none");
            ShotLeftText = ShotAction = ShotDialogue = "";
            return;
        }
        var panel = _board.Panels[index];
        ShotThumb = CardOf(panel.Id)?.Thumb;
        ShotTitle = Loc.F("story.monitor.title", index + 1, _board.Count);
        ShotAction = panel.Action;
        ShotDialogue = panel.Dialogue;
    }

    /// <summary>The thumb of the shot the monitor shows.</summary>
    [ObservableProperty] private Bitmap? shotThumb;
    [ObservableProperty] private bool hasShot;

    /// <summary>Outline the monitored shot, but only while the animatic
    /// view is on.</summary>
    internal void RefreshShotMarks()
    {
        // Guid.Empty stands for no current panel when the animatic view is off or the index is out
        // of range.
        var current = _main.AnimaticView && _shotIndex >= 0 && _shotIndex < _board.Count
            ? _board.Panels[_shotIndex].Id : Guid.Empty;
        foreach (var card in Cards) card.IsCurrent = card.Id == current;
    }

    private void RefreshShot()
    {
        _shotIndex = int.MinValue;   // force a swap even at the same panel
        OnFrameChanged(_main.CurrentFrame);
    }

    [RelayCommand]
    private void Add()
    {
        // Inserts after the selected card, or at the end with no selection; the new panel lasts
        // two seconds, e.g. 48 frames at 24 fps, and at least one frame.
        int at = SelectedIndex < 0 ? _board.Count : SelectedIndex + 1;
        var id = _board.Insert(at, Math.Max(1, _main.Project.AuthorFps * 2));
        // An empty id means nothing was inserted, so the selection stays.
        if (id != Guid.Empty) Selected = CardOf(id);
    }

    [RelayCommand]
    private void Duplicate()
    {
        if (Selected is null) return;
        var id = _board.Duplicate(Selected.Id);
        if (id != Guid.Empty) Selected = CardOf(id);
    }

    [RelayCommand]
    private void Delete()
    {
        if (Selected is null) return;
        // The index is taken before removal, so the panel that slides into that slot is selected,
        // or the new last one; deleting index 2 of 3 selects index 1.
        int index = SelectedIndex;
        _board.Remove(Selected.Id);
        Selected = _board.Count == 0 ? null : CardOf(_board.Panels[Math.Min(index, _board.Count - 1)].Id);
    }

    [RelayCommand]
    private void MoveLeft() => MoveSelectedBy(-1);

    [RelayCommand]
    private void MoveRight() => MoveSelectedBy(1);

    private void MoveSelectedBy(int step)
    {
        if (Selected is not null) _board.Move(Selected.Id, SelectedIndex + step);
    }

    /// <summary>Drop-to-move from the drag handle: the card takes the
    /// index it is dropped on.</summary>
    public void MoveTo(StoryCardViewModel card, int index)
    {
        _board.Move(card.Id, index);
        Selected = card;
    }

    private int SelectedIndex => Selected is null ? -1 : _board.IndexOf(Selected.Id);

    /// <summary>Draw this shot: open the selected panel for sketching.</summary>
    [RelayCommand]
    private void Draw()
    {
        if (Selected is not null) Open(Selected);
    }

    /// <summary>Double-click: the same sketching, straight from the card.</summary>
    public void Open(StoryCardViewModel card)
    {
        Selected = card;
        // Playback stops before the panel opens for sketching.
        _main.IsPlaying = false;
        _main.EditingPanel = card.Id;
    }

    /// <summary>Back to the film: leave the panel being sketched.</summary>
    [RelayCommand]
    private void BackToAnimation() => _main.EditingPanel = null;

    [RelayCommand]
    private Task ExportAnimatic() => _main.ExportAnimaticAsync(numbers: false);

    [RelayCommand]
    private Task ExportAnimaticNumbered() => _main.ExportAnimaticAsync(numbers: true);

    [RelayCommand]
    private Task ExportSheet() => _main.ExportStorySheetAsync();
}
