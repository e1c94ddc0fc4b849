using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Services;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using AppAnimation2d.App.ViewModels;
using AppAnimation2d.Core;

namespace AppAnimation2d.App.Views;

/// <summary>Modelless preferences dialog. Shortcut capture and import/export stay as markup/view
/// glue; all shortcut and reset logic lives in <see cref="PreferencesViewModel"/> (MVVM.md).</summary>
public sealed partial class PreferencesWindow : Window
{
    private const string FileExtension = ".json";

    private readonly PreferencesViewModel _model;

    public PreferencesWindow() : this("keyboard", null)
    {
    }

    /// <param name="section">`keyboard` or `tools`; selects which left-nav button the dialog opens on.</param>
    /// <param name="main">The lightbox MainViewModel when opened from there; null from Edit → Preferences.</param>
    public PreferencesWindow(string section, MainViewModel? main = null)
    {
        InitializeComponent();
        _model = new PreferencesViewModel(section, main);
        DataContext = _model;
        // Tunnel routing lets capture see each key before the focused control or a mnemonic can
        // act on it.
        AddHandler(InputElement.KeyDownEvent, OnCaptureKeyDown, RoutingStrategies.Tunnel);
        // The ViewModel is disposed once the window closes.
        Closed += (_, _) => _model.Dispose();

        // The Tool curve editor's drags/numeric edits report here; route them into the PressureCurve
        // the ViewModel encodes and persists, the same as picking a preset button.
        PressureEditor.CurveEdited += curve => _model.PressureCurve = curve;
    }

    /// <summary>A pressure-curve preset button in the Tools section; the tag holds the preset name.</summary>
    private void OnPressurePresetClick(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.Tag is string preset)
        {
            _model.UsePressurePreset(preset);
        }
    }

    /// <summary>
    /// While capturing, swallows every keystroke in tunnel phase so no button beneath and no mnemonic
    /// fires. Escape cancels; any other key that maps to a shortcut alphabet is captured.
    /// </summary>
    private void OnCaptureKeyDown(object? sender, KeyEventArgs e)
    {
        if (!_model.IsCapturing)
        {
            return;
        }

        // Marked handled before the Escape check, so the Escape that cancels capture is swallowed
        // too and reaches nothing beneath.
        e.Handled = true;
        if (e.Key == Key.Escape)
        {
            _model.CancelCapture();
            return;
        }

        // A lone modifier press keeps capture open (still swallowed) so the next real key is taken
        // together with the held modifiers.
        if (IsModifierKey(e.Key))
        {
            return;
        }

        string name = ShortcutKeys.NameOf(e.Key);
        // An empty name means the key has no shortcut mapping; capture stays open and the
        // keystroke is still swallowed.
        if (name.Length > 0)
        {
            _model.Capture(GestureText(name, e.KeyModifiers));
        }
    }

    /// <summary>
    /// The range covers the left and right Shift, Ctrl and Alt keys.
    /// </summary>
    private static bool IsModifierKey(Key key) => key is Key.LWin or Key.RWin
        or >= Key.LeftShift and <= Key.RightAlt;

    /// <summary>
    /// The order is always Ctrl, Alt, Shift, Meta, whatever order they were pressed in; Shift+Ctrl
    /// held with K gives "Ctrl+Shift+K".
    /// </summary>
    private static string GestureText(string keyName, KeyModifiers modifiers)
    {
        string prefix = string.Empty;
        if (modifiers.HasFlag(KeyModifiers.Control))
        {
            prefix += "Ctrl+";
        }

        if (modifiers.HasFlag(KeyModifiers.Alt))
        {
            prefix += "Alt+";
        }

        if (modifiers.HasFlag(KeyModifiers.Shift))
        {
            prefix += "Shift+";
        }

        if (modifiers.HasFlag(KeyModifiers.Meta))
        {
            prefix += "Meta+";
        }

        return prefix + keyName;
    }

    private async void OnExportClick(object? sender, RoutedEventArgs e)
    {
        var file = await StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
        {
            Title = Loc.T("prefs.export"),
            SuggestedFileName = "shortcuts.json",
            DefaultExtension = FileExtension.TrimStart('.'),
            FileTypeChoices = [ShortcutFileType()],
        });
        // Null when the picker is cancelled or the file has no local path; nothing is exported
        // then.
        string? path = file?.TryGetLocalPath();
        if (path is not null)
        {
            await _model.ExportAsync(path);
        }
    }

    private async void OnImportClick(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = Loc.T("prefs.import"),
            AllowMultiple = false,
            FileTypeFilter = [ShortcutFileType()],
        });
        // No pick or no local path leaves the current shortcuts untouched.
        string? path = files.Count > 0 ? files[0].TryGetLocalPath() : null;
        if (path is not null)
        {
            await _model.ImportAsync(path);
        }
    }

    private static Avalonia.Platform.Storage.FilePickerFileType ShortcutFileType() => new(Loc.T("help.shortcuts"))
    {
        Patterns = ["*" + FileExtension],
    };
}
