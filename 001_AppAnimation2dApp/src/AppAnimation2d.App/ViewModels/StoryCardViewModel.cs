using Avalonia.Media.Imaging;
using Avalonia.Threading;

using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Services;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Story;
using AppAnimation2d.Rendering;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AppAnimation2d.App.ViewModels;

/// <summary>One panel on the board: its number, duration and the story text.</summary>
public sealed partial class StoryCardViewModel : ObservableObject
{
    private Storyboard board;
    private Func<Guid, int, bool> setDuration;
    private int _duration;
    private string _action;
    private string _dialogue;
    private string _notes;

    public StoryCardViewModel(Storyboard board, Guid id, Func<Guid, int, bool> setDuration)
    {
        this.board = board;
        this.setDuration = setDuration;
        _action = ""; _dialogue = ""; _notes = "";
        Id = id;
        secondsText = "";
    }

    public Guid Id { get; }
    [ObservableProperty] private int number;
    [ObservableProperty] private string secondsText;

    [ObservableProperty] private Bitmap? thumb;
    [ObservableProperty] private bool isSelected;
    [ObservableProperty] private bool isEditing;
    [ObservableProperty] private bool isCurrent;

    internal StrokeSnapshot[]? DrawnFrom { get; set; }

    /// <summary>
    /// The panel's length in frames; a new value is clamped and handed on to
    /// the board, and comes back through <see cref="Update"/>.
    /// </summary>
    public decimal? Duration
    {
        get => _duration;
        // A null value is ignored. Otherwise it is clamped to 1–100000 and cut to a whole number,
        // so 2.7 becomes 2. The field is not written here; it only changes when Update brings the
        // board's value back.
        set { if (value is { } d) setDuration(Id, (int)Math.Clamp(d, 1m, 100000m)); }
    }

    public string Action
    {
        get => _action;
        set => Write(ref _action, value, text => board.SetAction(Id, text));
    }

    public string Dialogue
    {
        get => _dialogue;
        set => Write(ref _dialogue, value, text => board.SetDialogue(Id, text));
    }

    public string Notes
    {
        get => _notes;
        set => Write(ref _notes, value, text => board.SetNotes(Id, text));
    }

    /// <summary>Keeps the field and the domain in step, whichever raised the change.</summary>
    private static void Write(ref string field, string? value, Func<string, bool> apply)
    {
        // Null becomes an empty string, so these fields never hold null. The field is written
        // before the board hears of it.
        field = value ?? "";
        apply(field);
    }

    /// <summary>
    /// Copies the panel's state in, raising changes only for what differs.
    /// </summary>
    internal void Update(StoryPanel panel, int index, int fps)
    {
        // The index is zero-based and the shown number starts at 1.
        Number = index + 1;
        // The change is raised only when the frame count actually differs.
        if (_duration != panel.DurationFrames)
        {
            _duration = panel.DurationFrames;
            OnPropertyChanged(nameof(Duration));
        }
        // Math.Max keeps a zero or negative fps from dividing by zero. For example, 36 frames at
        // 24 fps reads "1.5 s", with the current culture's decimal separator.
        SecondsText = ((double)panel.DurationFrames / Math.Max(1, fps))
            .ToString("0.0 s", System.Globalization.CultureInfo.CurrentCulture);

        Sync(ref _action, panel.Action, nameof(Action));
        Sync(ref _dialogue, panel.Dialogue, nameof(Dialogue));
        Sync(ref _notes, panel.Notes, nameof(Notes));
    }

    private void Sync(ref string field, string value, string name)
    {
        // This writes the field directly rather than through the setter, so a value from the board
        // is not sent back to it.
        if (field == value) return;
        field = value;
        OnPropertyChanged(name);
    }
}
