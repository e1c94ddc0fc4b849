using AppAnimation2d.App.Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AppAnimation2d.App.ViewModels;

// One editable keyboard-shortcut row in the settings. Each row has its own
// capture state and its own buttons, routed to the owning preferences view model.
public sealed partial class ShortcutRowViewModel : ViewModelBase
{
    /// <summary>
    /// This is the text shown for an unbound action.
    /// </summary>
    private const string EmptyGesture = "—";

    private readonly PreferencesViewModel _owner;

    public ShortcutRowViewModel(PreferencesViewModel owner, string id, string group)
    {
        _owner = owner;
        Id = id;
        Group = group;
    }

    public string Id { get; }
    public string Group { get; }

    // The gesture the user is proposing while capturing.
    public string ProposedText { get; set; } = string.Empty;

    /// <summary>
    /// A conflict exists exactly when ConflictWith is non-empty.
    /// </summary>
    public bool HasConflict => ConflictWith.Length != 0;
    public string ConflictMessage => Loc.F("prefs.conflict", ProposedText, ConflictWith);

    // What the row's text shows: the gesture itself, "—" when unbound, or the
    // capture prompt while capturing.
    public string DisplayText => IsCapturing
        ? Loc.T("prefs.capture")
        : (GestureText.Length != 0 ? GestureText : EmptyGesture);

    /// <summary>
    /// Call this after a language switch, since texts built from Loc otherwise keep the old
    /// language.
    /// </summary>
    public void NotifyLanguage()
    {
        // The localized texts don't notify on their own.
        OnPropertyChanged(nameof(DisplayText));
        OnPropertyChanged(nameof(ConflictMessage));
    }

    // ── Commands ────────────────────────────────────────────────────────────
    [RelayCommand] private void Change() => _owner.BeginCapture(this);
    /// <summary>
    /// Unlike Change and Reset, these three pass no row to the owner.
    /// </summary>
    [RelayCommand] private void Cancel() => _owner.CancelCapture();
    [RelayCommand] private void Reset() => _owner.Reset(this);
    [RelayCommand] private void TakeFromOther() => _owner.TakeFromOther();
    [RelayCommand] private void DiscardConflict() => _owner.DiscardConflict();

    // ── Per-row UI state ────────────────────────────────────────────────────
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _groupTitle = string.Empty;
    [ObservableProperty] private bool _isGroupStart;
    // The shortcut as text, empty when unbound. Raises DisplayText when it changes.
    [NotifyPropertyChangedFor(nameof(DisplayText))]
    [ObservableProperty] private string _gestureText = string.Empty;
    // True when the action is off its default shortcut.
    [ObservableProperty] private bool _isCustomized;
    // True while this row is capturing a key press. Raises DisplayText.
    [NotifyPropertyChangedFor(nameof(DisplayText))]
    [ObservableProperty] private bool _isCapturing;
    // Name of the action the proposed shortcut conflicts with, or "" when there
    // is no conflict. Derives HasConflict and ConflictMessage.
    [NotifyPropertyChangedFor(nameof(HasConflict))]
    [NotifyPropertyChangedFor(nameof(ConflictMessage))]
    [ObservableProperty] private string _conflictWith = string.Empty;
}
