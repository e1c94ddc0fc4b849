using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Services;
using AppAnimation2d.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AppAnimation2d.App.ViewModels;

/// <summary>Window-wide preferences: the keyboard-shortcut editor and the
/// settings sections it shares the window with.</summary>
public sealed partial class PreferencesViewModel : ViewModelBase, IDisposable
{
    /// <summary>Identifies the keyboard shortcuts section.</summary>
    public const string KeyboardSection = "keyboard";

    /// <summary>Opens the window on the given section.</summary>
    public PreferencesViewModel(string section = KeyboardSection, MainViewModel? main = null)
    {
        // Settings load first, under the loading flag, so filling the controls neither persists
        // anything nor pushes values into the main view model.
        _main = main;
        LoadSettings();
        // Rows keep catalog order. ApplyFilter draws a group header wherever the group changes, so
        // rows of one group must stay next to each other.
        foreach (var def in ShortcutCatalog.All)
        {
            // The pause shortcut drives the agents, so an edition without them
            // does not offer one to configure.
            if (AppBuild.HasAgents || def.Id != "agent.pause")
                _all.Add(new ShortcutRowViewModel(this, def.Id, def.Group));
        }
        // Names come first because RefreshNames ends with a filter pass. The explicit ApplyFilter
        // below runs again once gesture text and IsCustomized are filled, since search and the
        // customized filter read both.
        RefreshNames();
        RefreshGestures();
        ApplyFilter();
        // An unknown section gives -1 from IndexOf, which falls back to the keyboard section at
        // index 0.
        SectionIndex = Math.Max(0, Array.IndexOf(SectionIds, section));
        _service.Changed += OnServiceChanged;
        Localization.Loc.Instance.LanguageChanged += RefreshNames;
    }

    /// <summary>Gets a value indicating whether the shortcuts surface is shown.</summary>
    public bool IsKeyboard => SectionIndex == 0;

    /// <summary>True while the window waits for a new combination.</summary>
    public bool IsCapturing => _capturing is not null;

    /// <summary>True when the search narrows the list to nothing.</summary>
    public bool IsEmpty => Rows.Count == 0;

    /// <summary>True while at least one binding differs from the defaults.</summary>
    public bool HasChanges => _all.Exists(row => row.IsCustomized);

    /// <summary>True when this edition includes the agents.</summary>
    public bool HasAgents => AppBuild.HasAgents;

    /// <summary>Marks the row waiting for its new combination.</summary>
    public void BeginCapture(ShortcutRowViewModel row)
    {
        // Only one row may wait at a time, so any earlier capture and any open proposal are
        // dropped first.
        CancelCapture();
        DiscardConflict();
        _capturing = row;
        row.IsCapturing = true;
        Status = string.Empty;
        OnPropertyChanged(nameof(IsCapturing));
    }

    /// <summary>Abandons the capture without changing anything.</summary>
    public void CancelCapture()
    {
        if (_capturing is null) return;
        _capturing.IsCapturing = false;
        _capturing = null;
        OnPropertyChanged(nameof(IsCapturing));
    }

    /// <summary>Applies the combination the user pressed to the waiting row.</summary>
    public void Capture(string gestureText)
    {
        var row = _capturing;
        if (row is null) return;
        // Statuses other than those handled below, including a conflict with no other id, leave
        // the row waiting for another combination.
        var result = _service.Set(row.Id, gestureText);
        switch (result.Status)
        {
            case ShortcutChangeStatus.Ok:
                Status = Loc.T("prefs.saved");
                CancelCapture();
                break;
            case ShortcutChangeStatus.SameAsPrevious:
                CancelCapture();
                break;
            case ShortcutChangeStatus.Conflict when result.OtherId is { } other:
                // It is offered as MOVING the combination: the only retry that
                // can succeed, since no combination has two ids to hold it.
                CancelCapture();
                Propose(row, gestureText, other);
                break;
        }
    }

    /// <summary>Moves a conflicting combination from the row that holds it to
    /// the row waiting for it.</summary>
    public void TakeFromOther()
    {
        var row = _conflicted;
        if (row is null) return;
        // The text is read before DiscardConflict, which clears ProposedText on the same row.
        var text = row.ProposedText;
        DiscardConflict();
        // The status changes only when the move succeeds. The proposal is gone either way.
        if (_service.Take(row.Id, text).Status == ShortcutChangeStatus.Ok)
            Status = Loc.T("prefs.saved");
    }

    /// <summary>Drops the proposal and leaves every binding untouched.</summary>
    public void DiscardConflict()
    {
        var row = _conflicted;
        if (row is null) return;
        row.ConflictWith = string.Empty;
        row.ProposedText = string.Empty;
        _conflicted = null;
    }

    /// <summary>Restores one binding to its default.</summary>
    public void Reset(ShortcutRowViewModel row)
    {
        CancelCapture();
        DiscardConflict();
        _service.Reset(row.Id);
        Status = Loc.T("prefs.saved");
    }

    /// <summary>Restores every binding to its default.</summary>
    [RelayCommand]
    private void ResetAll()
    {
        CancelCapture();
        DiscardConflict();
        _service.ResetAll();
        Status = Loc.T("prefs.saved");
    }

    /// <summary>Writes the bindings to a file the user picked.</summary>
    public async Task ExportAsync(string path)
    {
        try
        {
            await _service.ExportAsync(path);
            Status = Loc.T("prefs.saved");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Trace.TraceError("No se pudieron exportar los atajos: " + ex);
            Status = Loc.T("prefs.export.error");
        }
    }

    /// <summary>Reads the bindings from a file the user picked. A file that is not a
    /// shortcuts export leaves the current bindings as they are and says so.</summary>
    public async Task ImportAsync(string path)
    {
        try
        {
            if (!await _service.ImportAsync(path))
            {
                Status = Loc.T("prefs.import.error");
                return;
            }
            // An open proposal refers to bindings the import may have replaced, so it is dropped.
            DiscardConflict();
            Status = Loc.T("prefs.saved");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Trace.TraceError("No se pudieron importar los atajos: " + ex);
            Status = Loc.T("prefs.import.error");
        }
    }

    /// <summary>True when the characters in both strings match ignoring case
    /// and accents. An empty query matches everything.</summary>
    public static bool Matches(string text, string query)
        => query.Length == 0 || Fold(text).Contains(Fold(query), StringComparison.Ordinal);

    /// <summary>Lower-cases the text and strips the marks that would otherwise
    /// separate a user from their search: a capital and a tilde are the key,
    /// not the difference.</summary>
    private static string Fold(string text)
    {
        // FormD splits an accented letter into its base letter plus a combining mark, and the mark
        // is NonSpacingMark, so "Pestaña" folds to "pestana". With both sides folded, the ordinal
        // comparison is enough.
        var builder = new StringBuilder(text.Length);
        foreach (var ch in text.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                builder.Append(char.ToLowerInvariant(ch));
        }
        return builder.ToString();
    }

    /// <summary>Fallback key for a shortcut without a translation under its
    /// own id.</summary>
    private static string NameKey(string id)
        => Strings.All.ContainsKey(id) ? id : "shortcut." + id;

    private void Propose(ShortcutRowViewModel row, string gestureText, string otherId)
    {
        DiscardConflict();
        // A combination that parses is shown in its canonical spelling. Otherwise the raw text is
        // shown as typed.
        row.ProposedText = ShortcutGesture.TryParse(gestureText, out var gesture) ? gesture.ToString() : gestureText;
        row.ConflictWith = Loc.T(NameKey(otherId));
        _conflicted = row;
    }

    /// <summary>
    /// Runs after any binding change, including imports and resets, so every row is refreshed from
    /// the service.
    /// </summary>
    private void OnServiceChanged()
    {
        RefreshGestures();
        // Without a filter the rows stay in place, so the list the user is
        // scrolling through is not rebuilt.
        if (Search.Length > 0 || OnlyCustomized) ApplyFilter();
        // HasChanges is computed from the rows, so it is raised only after RefreshGestures has
        // updated IsCustomized.
        OnPropertyChanged(nameof(HasChanges));
    }

    private void RefreshGestures()
    {
        foreach (var row in _all)
        {
            row.GestureText = _service.TextFor(row.Id);
            row.IsCustomized = _service.IsCustomized(row.Id);
        }
    }

    private void RefreshNames()
    {
        foreach (var row in _all)
        {
            row.Name = Loc.T(NameKey(row.Id));
            row.GroupTitle = Loc.T("shortcut.group." + row.Group);
            row.NotifyLanguage();
        }
        ApplyFilter();
    }

    /// <summary>
    /// The visible list is rebuilt from scratch on every pass, and IsEmpty follows it.
    /// </summary>
    private void ApplyFilter()
    {
        Rows.Clear();
        string? group = null;
        foreach (var row in _all)
        {
            if (OnlyCustomized && !row.IsCustomized) continue;
            if (!(Matches(row.Name, Search) || Matches(row.GestureText, Search))) continue;
            // The header marks the first visible row of each group. If a group's first row is
            // filtered out, its next visible row carries the header.
            row.IsGroupStart = row.Group != group;
            group = row.Group;
            Rows.Add(row);
        }
        OnPropertyChanged(nameof(IsEmpty));
    }

    /// <summary>Stops listening to the services. Safe to call once.</summary>
    public void Dispose()
    {
        _service.Changed -= OnServiceChanged;
        Localization.Loc.Instance.LanguageChanged -= RefreshNames;
        DisposeSettings();
    }

    /// <summary>True while the Interface section is the visible one.</summary>
    public bool IsInterface => SectionIndex == 1;

    /// <summary>True while the Drawing section is the visible one.</summary>
    public bool IsDrawing => SectionIndex == 2;

    /// <summary>True while the Playback section is the visible one.</summary>
    public bool IsPlayback => SectionIndex == 3;

    /// <summary>True while the Performance section is the visible one.</summary>
    public bool IsPerformance => SectionIndex == 4;

    /// <summary>Fills the controls from the settings on disk.</summary>
    private void LoadSettings()
    {
        // The loading flag makes every change handler below return early while the controls are
        // being filled.
        _loading = true;
        var saved = SettingsService.Current;
        // A language or theme code missing from the list falls back to index 0, which is "auto" or
        // "dark".
        LanguageIndex = Math.Max(0, Array.IndexOf(LanguageCodes, saved.Language));
        ThemeIndex = Math.Max(0, Array.IndexOf(ThemeCodes, saved.Theme));
        InterfaceScale = saved.InterfaceScale;
        ShowTooltips = saved.ShowTooltips;
        TourButton = saved.TourButton;
        TourToolHints = saved.TourToolHints;
        TooltipDelayMs = saved.TooltipDelayMs;
        BrushSize = saved.BrushSize;
        Smoothing = saved.Smoothing;
        StabilizerLength = saved.StabilizerLength;
        SimplifyStrokes = saved.SimplifyStrokes;
        SnapToStrokes = saved.SnapToStrokes;
        PressureCurve = PressureCurves.Parse(saved.PressureCurve);
        RasterHardness = saved.RasterHardness;
        PressureSensitive = saved.PressureSensitive;
        OutputFps = saved.OutputFps;
        LoopPlayback = saved.LoopPlayback;
        LoadAudio(saved);
        // The enum value is used directly as the index of the Performance box.
        ProfileIndex = (int)saved.Profile;
        ShowDiagnosticsOnStart = saved.ShowDiagnosticsOnStart;
        // This value comes from the telemetry service rather than AppSettings, and its handler
        // never writes it there.
        SendUsageData = TelemetryService.Instance.Enabled;
        LoadAgents(saved);
        LoadUpdates(saved);
        _loading = false;
        // Follows language changes made from anywhere else, such as the main menu.
        Localization.Loc.Instance.LanguageChanged += SyncLanguage;
    }

    /// <summary>Selects one of the named pressure presets; an unknown name
    /// picks the normal curve.</summary>
    public void UsePressurePreset(string name) => PressureCurve = name switch
    {
        "soft" => PressureCurves.Soft,
        "firm" => PressureCurves.Firm,
        _ => PressureCurves.Normal,
    };

    /// <summary>Reflects the current language in <see cref="LanguageIndex"/>
    /// without writing the preference back.</summary>
    private void SyncLanguage()
    {
        // A box shows the words its choice had when picked: the Theme and Performance boxes are given their choice again.
        int theme = ThemeIndex;
        // Setting -1 and then the old index forces a change notification, since assigning the same
        // value raises none. The loading flag keeps those two assignments from applying a theme or
        // profile or persisting anything.
        int profile = ProfileIndex;
        _loading = true;
        ThemeIndex = -1;
        ThemeIndex = theme;
        ProfileIndex = -1;
        ProfileIndex = profile;
        _loading = false;
        // A preference missing from the list maps to "auto".
        int index = Math.Max(0, Array.IndexOf(LanguageCodes, Loc.Instance.Preference));
        if (index == LanguageIndex) return;
        // This flag stops OnLanguageIndexChanged from setting the preference again and persisting
        // it, because the change came from the localizer.
        _syncingLanguage = true;
        LanguageIndex = index;
        _syncingLanguage = false;
    }

    /// <summary>
    /// The in-memory settings change at once. Only the disk write is deferred.
    /// </summary>
    private void Persist(Func<AppSettings, AppSettings> change)
    {
        SettingsService.Set(change);
        _hasPendingSave = true;
        _ = SaveSoonAsync();
    }

    /// <summary>Writes after a short pause, so dragging a slider does not hit
    /// the disk on every tick. Restarting the wait is the debounce.</summary>
    private async Task SaveSoonAsync()
    {
        // Each call cancels the previous wait, so a save happens only once SaveDelayMs (300 ms)
        // pass with no further change.
        _saveDelay?.Cancel();
        _saveDelay?.Dispose();
        var cancel = _saveDelay = new CancellationTokenSource();
        try { await Task.Delay(SaveDelayMs, cancel.Token); }
        catch (OperationCanceledException) { return; }
        // The flag is cleared before the write, so DisposeSettings does not flush a save that is
        // already under way.
        _hasPendingSave = false;
        await SettingsService.SaveAsync();
    }

    private void DisposeSettings()
    {
        Localization.Loc.Instance.LanguageChanged -= SyncLanguage;
        // This cancel stops any waiting debounce from writing. The flush below then writes once if
        // a change is still unsaved.
        _saveDelay?.Cancel();
        // A slider released just before closing must not lose its value: the
        // debounce would otherwise be cancelled uncommitted. Flush it once.
        if (!_hasPendingSave) return;
        _hasPendingSave = false;
        _ = SettingsService.SaveAsync();
    }

    /// <summary>Fills the update controls from the loaded settings.</summary>
    private void LoadUpdates(AppSettings saved)
    {
        CheckUpdates = saved.CheckUpdates;
    }

    private const int SaveDelayMs = 300;
    private const int ScaleDecimals = 2;
    private static readonly string[] Paces = [SettingsLimits.InstantAgentPace, SettingsLimits.NormalAgentPace, SettingsLimits.SlowAgentPace];
    private static readonly string[] SectionIds = [KeyboardSection, "interface", "drawing", "playback", "performance"];
    private static readonly string[] LanguageCodes = ["auto", "es", "en"];
    private static readonly string[] ThemeCodes = ["dark", "light"];

    private readonly MainViewModel? _main;
    private CancellationTokenSource? _saveDelay;
    private bool _hasPendingSave;
    private bool _syncingLanguage;
    private bool _loading;

    [ObservableProperty] private bool allowAgents;
    [ObservableProperty] private int agentPaceIndex = 1;
    [ObservableProperty] private bool agentFollow = true;
    [ObservableProperty] private double _audioLatencyMs;
    [ObservableProperty] private bool _scrubAudio;
    [ObservableProperty] private double _monitorVolume;

    private readonly ShortcutService _service = ShortcutService.Current;
    private readonly List<ShortcutRowViewModel> _all = new(ShortcutCatalog.All.Count);
    private ShortcutRowViewModel? _capturing;
    private ShortcutRowViewModel? _conflicted;

    /// <summary>Gets the rows the list shows after the filters.</summary>
    public ObservableCollection<ShortcutRowViewModel> Rows { get; } = [];

    [ObservableProperty] private string _search = string.Empty;
    [ObservableProperty] private bool _onlyCustomized;
    [ObservableProperty] private int _sectionIndex;
    [ObservableProperty] private string _status = string.Empty;
    [ObservableProperty] private int _languageIndex;
    [ObservableProperty] private int _themeIndex;
    [ObservableProperty] private double _interfaceScale;
    [ObservableProperty] private bool _showTooltips;
    [ObservableProperty] private bool _tourButton;
    [ObservableProperty] private bool _tourToolHints;
    [ObservableProperty] private double _tooltipDelayMs;
    [ObservableProperty] private double _brushSize;
    [ObservableProperty] private double _smoothing;
    [ObservableProperty] private double _stabilizerLength;
    [ObservableProperty] private bool _simplifyStrokes;
    [ObservableProperty] private bool _snapToStrokes;
    [ObservableProperty] private EaseCurve _pressureCurve = PressureCurves.Normal;
    [ObservableProperty] private double _rasterHardness;
    [ObservableProperty] private bool _pressureSensitive;
    [ObservableProperty] private double _outputFps;
    [ObservableProperty] private bool _loopPlayback;
    [ObservableProperty] private int _profileIndex;
    [ObservableProperty] private bool _showDiagnosticsOnStart;
    [ObservableProperty] private bool _sendUsageData;
    [ObservableProperty] private bool checkUpdates = true;

    private void LoadAgents(AppSettings saved)
    {
        AllowAgents = saved.AllowAgents;
        // The stored pace is normalized before the lookup. An index of -1 is ignored by
        // OnAgentPaceIndexChanged's range check.
        AgentPaceIndex = Array.IndexOf(Paces, SettingsLimits.AgentPace(saved.AgentPace));
        AgentFollow = saved.AgentFollow;
    }

    private void LoadAudio(AppSettings saved)
    {
        AudioLatencyMs = saved.AudioLatencyMs;
        ScrubAudio = saved.ScrubAudio;
        // Stored as a 0–1 gain but shown as a percentage, so 0.75 appears as 75.
        MonitorVolume = saved.MonitorVolume * 100.0;
    }

    partial void OnAllowAgentsChanged(bool value)
    {
        if (_loading) return;
        Persist(c => c with { AllowAgents = value });
    }

    partial void OnAgentPaceIndexChanged(int value)
    {
        // Indices outside Paces, such as -1 from an empty selection, are ignored and not
        // persisted.
        if (!_loading && value >= 0 && value < Paces.Length)
            Persist(c => c with { AgentPace = Paces[value] });
    }

    partial void OnAgentFollowChanged(bool value)
    {
        if (!_loading) Persist(c => c with { AgentFollow = value });
    }

    partial void OnAudioLatencyMsChanged(double value)
    {
        if (_loading) return;
        // Stored as whole milliseconds, so 12.6 becomes 13.
        Persist(c => c with { AudioLatencyMs = (int)Math.Round(value) });
    }

    partial void OnScrubAudioChanged(bool value)
    {
        if (_loading) return;
        Persist(c => c with { ScrubAudio = value });
    }

    partial void OnMonitorVolumeChanged(double value)
    {
        if (_loading) return;
        // Percent goes back to gain, clamped so 120 becomes 1.0. The transport hears it before it
        // is saved.
        double volume = Math.Clamp(value / 100.0, 0.0, 1.0);
        AudioOutputService.Shared.Transport.MonitorGain = (float)volume;
        Persist(c => c with { MonitorVolume = volume });
    }

    partial void OnSearchChanged(string value) => ApplyFilter();

    partial void OnOnlyCustomizedChanged(bool value) => ApplyFilter();

    partial void OnSectionIndexChanged(int value)
    {
        // A capture lives on the shortcuts surface; leaving it must not leave a
        // row still claiming it is waiting, nor a proposal still on screen.
        CancelCapture();
        DiscardConflict();
        // The section flags are computed, so each one is raised by hand.
        OnPropertyChanged(nameof(IsKeyboard));
        OnPropertyChanged(nameof(IsInterface));
        OnPropertyChanged(nameof(IsDrawing));
        OnPropertyChanged(nameof(IsPlayback));
        OnPropertyChanged(nameof(IsPerformance));
    }

    partial void OnLanguageIndexChanged(int value)
    {
        // -1 comes from an empty selection or from SyncLanguage.
        if (_loading || _syncingLanguage || value < 0) return;
        string code = LanguageCodes[value];
        Loc.Instance.SetPreference(code);
        Persist(c => c with { Language = code });
    }

    partial void OnThemeIndexChanged(int value)
    {
        // SyncLanguage briefly sets -1 to refresh the box, and that value is ignored here.
        if (_loading || value < 0) return;
        string code = ThemeCodes[value];
        AppAppearance.ApplyTheme(code);
        Persist(c => c with { Theme = code });
    }

    partial void OnInterfaceScaleChanged(double value)
    {
        if (_loading) return;
        // Rounded to ScaleDecimals, so 1.2345 becomes 1.23 both on screen and on disk.
        double scale = Math.Round(value, ScaleDecimals);
        if (_main is not null) _main.InterfaceScale = scale;
        Persist(c => c with { InterfaceScale = scale });
    }

    partial void OnShowTooltipsChanged(bool value)
    {
        if (_loading) return;
        // The current delay is passed along so that toggling does not reset it.
        AppAppearance.ApplyTooltips(value, (int)TooltipDelayMs);
        Persist(c => c with { ShowTooltips = value });
    }

    partial void OnTourButtonChanged(bool value)
    {
        if (_loading) return;
        if (_main is not null) _main.TourButtonVisible = value;
        Persist(c => c with { TourButton = value });
    }

    partial void OnTourToolHintsChanged(bool value)
    {
        if (_loading) return;
        Persist(c => c with { TourToolHints = value });
    }

    partial void OnTooltipDelayMsChanged(double value)
    {
        if (_loading) return;
        // Stored as whole milliseconds.
        int delay = (int)Math.Round(value);
        AppAppearance.ApplyTooltips(ShowTooltips, delay);
        Persist(c => c with { TooltipDelayMs = delay });
    }

    partial void OnBrushSizeChanged(double value)
    {
        if (_loading) return;
        if (_main is not null) _main.BrushSize = value;
        Persist(c => c with { BrushSize = value });
    }

    partial void OnSmoothingChanged(double value)
    {
        if (_loading) return;
        if (_main is not null) _main.Smoothing = value;
        Persist(c => c with { Smoothing = value });
    }

    partial void OnStabilizerLengthChanged(double value)
    {
        if (_loading) return;
        if (_main is not null) _main.StabilizerLength = value;
        Persist(c => c with { StabilizerLength = value });
    }

    partial void OnSimplifyStrokesChanged(bool value)
    {
        if (_loading) return;
        if (_main is not null) _main.SimplifyStrokes = value;
        Persist(c => c with { SimplifyStrokes = value });
    }

    partial void OnSnapToStrokesChanged(bool value)
    {
        if (_loading) return;
        if (_main is not null) _main.SnapToStrokes = value;
        Persist(c => c with { SnapToStrokes = value });
    }

    partial void OnPressureCurveChanged(EaseCurve value)
    {
        if (_loading) return;
        if (_main is not null) _main.PressureCurve = value;
        Persist(c => c with { PressureCurve = value.ToCode() });
    }

    partial void OnRasterHardnessChanged(double value)
    {
        if (_loading) return;
        if (_main is not null) _main.RasterHardness = value;
        Persist(c => c with { RasterHardness = value });
    }

    partial void OnPressureSensitiveChanged(bool value)
    {
        if (_loading) return;
        if (_main is not null) _main.PressureSensitive = value;
        Persist(c => c with { PressureSensitive = value });
    }

    partial void OnOutputFpsChanged(double value)
    {
        if (_loading) return;
        // Rounded first, then limited by ProjectTime.ClampFps, so the main view and disk get the
        // same value.
        int fps = ProjectTime.ClampFps((int)Math.Round(value));
        if (_main is not null) _main.OutputFps = fps;
        Persist(c => c with { OutputFps = fps });
    }

    partial void OnLoopPlaybackChanged(bool value)
    {
        if (_loading) return;
        // This setting drives the main view's LoopRange.
        if (_main is not null) _main.LoopRange = value;
        Persist(c => c with { LoopPlayback = value });
    }

    partial void OnProfileIndexChanged(int value)
    {
        // Enum.IsDefined rejects the -1 set by SyncLanguage and any index with no matching
        // profile.
        if (_loading || !Enum.IsDefined(typeof(PerformanceProfile), value)) return;
        var profile = (PerformanceProfile)value;
        _main?.ApplyProfile(profile);
        Persist(c => c with { Profile = profile });
    }

    partial void OnShowDiagnosticsOnStartChanged(bool value)
    {
        if (!_loading) Persist(c => c with { ShowDiagnosticsOnStart = value });
    }

    partial void OnSendUsageDataChanged(bool value)
    {
        if (_loading) return;
        // Not passed to Persist, since the telemetry service keeps this choice itself.
        TelemetryService.Instance.SetEnabledAsync(value);
        if (value) TelemetryService.Instance.StartSessionAsync();
    }

    partial void OnCheckUpdatesChanged(bool value)
    {
        if (!_loading) Persist(c => c with { CheckUpdates = value });
    }
}
