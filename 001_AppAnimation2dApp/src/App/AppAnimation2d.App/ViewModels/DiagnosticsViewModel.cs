/*
 * Feeds a diagnostics dashboard. A one-second timer samples CPU, RAM and app load into live
 * percentages and 60-entry histories, while an asynchronous hardware probe fills a summary that
 * the text properties read. Once the summary arrives, the stored settings decide whether to
 * rescore from saved benchmark figures or run a fresh measurement, and ShowProfile then publishes
 * the profile, score and score parts. Text properties are computed on demand and re-raised as a
 * group by NotifyTexts whenever the summary, language, selected profile or measuring flag changes.
 * Dispose stops the timer and unsubscribes from language changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Services;
using AppAnimation2d.Core;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AppAnimation2d.App.ViewModels;

public sealed partial class DiagnosticsViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Capacity of both history queues; Push drops the oldest sample once this count is reached, so
    /// at one tick per second a history spans about the last minute.
    /// </summary>
    private const int HistoryLength = 60;

    private readonly SystemLoad _load = new();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Null until LoadSummaryAsync finishes; the text properties and the disk percentage fall back
    /// to an analyzing, unavailable or zero value while it is null.
    /// </summary>
    private HardwareSummary? _summary;
    /// <summary>
    /// Most recent load reading, read by MemoryCaption and AppUsageText; Sample replaces it before
    /// raising their change notifications.
    /// </summary>
    private LoadSample _sample;
    private BenchmarkResult? _bench;

    /// <summary>
    /// Live CPU usage percentage (0–100) for the dashboard.
    /// </summary>
    [ObservableProperty]
    private double cpuUsage;

    /// <summary>
    /// Live RAM usage percentage (0–100) for the dashboard.
    /// </summary>
    [ObservableProperty]
    private double memoryUsage;

    /// <summary>
    /// Live storage usage percentage (0–100) for the dashboard.
    /// </summary>
    [ObservableProperty]
    private double diskUsage;

    /// <summary>Last 60 samples of CPU usage percentage, oldest first.</summary>
    [ObservableProperty]
    private IReadOnlyList<double> cpuHistory = System.Array.Empty<double>();

    /// <summary>Last 60 samples of RAM usage percentage, oldest first.</summary>
    [ObservableProperty]
    private IReadOnlyList<double> memoryHistory = System.Array.Empty<double>();

    /// <summary>
    /// Backing queues for the histories; each push copies a queue into a new array, so bound views
    /// get a new list reference and a change notification.
    /// </summary>
    private readonly Queue<double> _cpu = new(HistoryLength);
    private readonly Queue<double> _ram = new(HistoryLength);

    /// <summary>
    /// ShowProfile finds its option here with First, so every profile it receives must have an
    /// entry or First throws; each key also yields a message key with ".msg" appended.
    /// </summary>
    public IReadOnlyList<ProfileOption> ProfileOptions { get; } =
    [
        new(PerformanceProfile.Lightweight, "profile.light"),
        new(PerformanceProfile.Standard, "profile.standard"),
        new(PerformanceProfile.High, "profile.high"),
    ];

    [ObservableProperty]
    private ProfileOption? selectedProfile;

    [ObservableProperty]
    private double score;

    [ObservableProperty]
    private string scoreText = "";

    [ObservableProperty]
    private bool isMeasuring = true;

    [ObservableProperty]
    private bool dontShowAgain;

    [ObservableProperty]
    private ScoreParts? parts;

    /// <summary>
    /// True only while ShowProfile sets the selection, so OnSelectedProfileChanged does not write
    /// that profile back to settings.
    /// </summary>
    private bool _applying;

    public DiagnosticsViewModel()
    {
        _timer.Tick += (_, _) => Sample();
        _timer.Start();
        Loc.Instance.LanguageChanged += OnLanguageChanged;
        DontShowAgain = !SettingsService.Current.ShowDiagnosticsOnStart;
        // The first sample is taken at once rather than after the first tick; _summary is still
        // null here, so DiskUsage starts at 0.
        Sample();
        // Started without awaiting so the constructor returns immediately.
        _ = LoadSummaryAsync();
    }

    /// <summary>
    /// Loads the hardware summary, refreshes the texts and initializes the profile.
    /// </summary>
    private async Task LoadSummaryAsync()
    {
        // The summary must be stored before InitializeProfileAsync runs, because its rescoring
        // path dereferences _summary.
        _summary = await HardwareProbe.SummaryAsync();
        NotifyTexts();
        await InitializeProfileAsync();
    }

    /// <summary>
    /// Reads current workload status and updates historical data for CPU and RAM usage percentages.
    /// </summary>

    private void Sample()
    {
        _sample = _load.Sample();
        CpuUsage = _sample.CpuPercent;
        MemoryUsage = _sample.MemoryPercent;
        var system = _summary;
        // Example: 500 GB total and 125 GB free give (500 − 125) × 100 / 500 = 75; a zero total
        // yields 0 instead of dividing by zero.
        DiskUsage = system is not null && system.DiskTotalBytes > 0
            ? (system.DiskTotalBytes - system.DiskFreeBytes) * 100.0 / system.DiskTotalBytes
            : 0;
        CpuHistory = Push(_cpu, _sample.CpuPercent);
        MemoryHistory = Push(_ram, _sample.MemoryPercent);
        // These two captions read _sample and are not generated properties, so their changes are
        // raised by hand on every tick.
        OnPropertyChanged(nameof(MemoryCaption));
        OnPropertyChanged(nameof(AppUsageText));
    }

    private void OnLanguageChanged()
    {
        foreach (var option in ProfileOptions)
        {
            option.Refresh();
        }
        NotifyTexts();
    }

    private void NotifyTexts()
    {
        foreach (var property in TextProperties)
        {
            OnPropertyChanged(property);
        }
    }

    private static readonly string[] TextProperties =
    [
        nameof(OsText), nameof(CpuText), nameof(ThreadsText), nameof(RamText),
        nameof(StorageText), nameof(GpuText), nameof(GpuDetail), nameof(GpuOthers),
        nameof(HasOtherGpus), nameof(DiskDetail), nameof(CpuCaption), nameof(MemoryCaption),
        nameof(AppUsageText), nameof(ProfileLabel), nameof(ProfileMessage),
        nameof(UndoText), nameof(VideoText), nameof(FastGpuSupported), nameof(FastGpu),
    ];

    public string OsText => Data(_summary?.OperatingSystem.Replace("Microsoft ", ""));

    public string CpuText => Data(_summary is null ? null : CleanCpu(_summary.CpuName));

    public string ThreadsText => _summary is null ? "" : Loc.F("diag.threads", _summary.Threads);

    public string RamText => _summary is null ? Loc.T("diag.analyzing") : Gb(_summary.TotalMemoryBytes);

    public string StorageText => _summary is null ? Loc.T("diag.analyzing")
        : _summary.DiskTotalBytes <= 0 ? Loc.T("diag.unavailable") : Gb(_summary.DiskTotalBytes);

    /// <summary>
    /// A missing main GPU becomes "n/a", which Data turns into the localized unavailable text.
    /// </summary>
    public string GpuText => _summary is null ? Loc.T("diag.analyzing") : Data(_summary.MainGpu?.Name ?? "n/a");

    public string GpuDetail => _summary?.MainGpu is { } gpu ? Describe(gpu) : "";

    /// <summary>
    /// Determines whether multiple GPUs exist.
    /// </summary>
    public bool HasOtherGpus => _summary?.Gpus is { Count: > 1 };

    /// <summary>
    /// The first GPU in the list is skipped; each remaining one is listed as its name followed by
    /// its localized kind in parentheses.
    /// </summary>
    public string GpuOthers => _summary?.Gpus is { Count: > 1 } gpus
        ? Loc.F("diag.gpu.others", string.Join(", ", gpus.Skip(1).Select(gpu => $"{gpu.Name} ({Kind(gpu.Kind)})")))
        : "";

    public string DiskDetail => _summary is { DiskTotalBytes: > 0 } system
        ? Loc.F("diag.free", Gb(system.DiskFreeBytes))
        : Loc.T("diag.unavailable");

    public string CpuCaption => Loc.F("diag.cpuusage", CpuText);

    /// <summary>
    /// Shows "—" when the sample reports no total memory.
    /// </summary>
    public string MemoryCaption =>
        Loc.F("diag.memused", _sample.TotalMemoryBytes > 0 ? $"{Gb(_sample.UsedMemoryBytes)} / {Gb(_sample.TotalMemoryBytes)}" : "—");

    public string AppUsageText =>
        Loc.F("diag.app", Mb(_sample.AppMemoryBytes), _sample.AppCpuPercent.ToString("F0"));

    /// <summary>
    /// Label and message both wait until measuring has ended and a profile is selected.
    /// </summary>
    public string ProfileLabel => !IsMeasuring && SelectedProfile is not null
        ? SelectedProfile.Name
        : Loc.T("diag.analyzing");

    public string ProfileMessage => !IsMeasuring && SelectedProfile is not null
        ? SelectedProfile.Message
        : Loc.T("diag.measuring");

    /// <summary>
    /// Follows the selected option, falling back to the profile stored in settings before one is
    /// chosen.
    /// </summary>
    private PerformanceBudget Budget => PerformanceBudget.For(SelectedProfile?.Profile ?? SettingsService.Current.Profile);

    public string UndoText => Loc.F("diag.applies.undo", Mb(Budget.UndoBytes));

    public string VideoText => Loc.T("diag.applies.video.auto");
    /// <summary>
    /// Counts only non-virtual GPUs and needs at least two; one integrated plus one virtual adapter
    /// gives 1, so the switch is hidden.
    /// </summary>
    public bool FastGpuSupported => GpuPreference.Supported && (_summary?.Gpus.Count(g => g.Kind != GpuKind.Virtual) ?? 0) > 1;

    public bool FastGpu
    {
        get => GpuPreference.IsHighPerformance;
        set
        {
            // An unchanged value skips GpuPreference.Set entirely.
            if (value == GpuPreference.IsHighPerformance)
            {
                return;
            }

            // The change is raised only when Set reports success, so bindings re-read the getter
            // only after the preference has actually switched.
            if (GpuPreference.Set(value))
            {
                OnPropertyChanged(nameof(FastGpu));
            }
        }
    }

    private static string Describe(GpuInfo gpu) => gpu.VramBytes > 0 ? $"{Kind(gpu.Kind)} · {Gb(gpu.VramBytes)}" : Kind(gpu.Kind);

    private static string Kind(GpuKind kind) => Loc.T(kind switch
    {
        GpuKind.Dedicated => "diag.gpu.dedicated",
        GpuKind.Integrated => "diag.gpu.integrated",
        GpuKind.Virtual => "diag.gpu.virtual",
        _ => "diag.gpu.unknown",
    });

    /// <summary>
    /// Returns the value, or a localized "analyzing" text when empty and "unavailable" text for n/a.
    /// </summary>
    private static string Data(string? value) => string.IsNullOrWhiteSpace(value)
        ? Loc.T("diag.analyzing")
        : value == "n/a" ? Loc.T("diag.unavailable") : value;

    /// <summary>
    /// "(R)", "(TM)" and " CPU" are removed anywhere in the name, then a leading ordinal generation
    /// prefix such as "12th Gen " is stripped and the result trimmed.
    /// </summary>
    private static string CleanCpu(string name) => System.Text.RegularExpressions.Regex
        .Replace(name.Replace("(R)", "").Replace("(TM)", "").Replace(" CPU", ""),
            @"^\d+(st|nd|rd|th) Gen ", "").Trim();

    /// <summary>
    /// With 60 samples queued, the oldest is dequeued before the new value is added, so the
    /// returned copy stays at 60 entries, oldest first.
    /// </summary>
    private static double[] Push(Queue<double> queue, double value)
    {
        if (queue.Count == HistoryLength)
        {
            queue.Dequeue();
        }
        queue.Enqueue(value);
        return queue.ToArray();
    }

    /// <summary>
    /// Uses binary units: 1.5 × 2^40 bytes gives "1.5 TB", anything smaller is shown in GB with one
    /// decimal.
    /// </summary>
    private static string Gb(long bytes) => bytes >= 1024L * 1024L * 1024L * 1024L
        ? $"{bytes / 1099511627776.0:F1} TB"
        : $"{bytes / 1073741824.0:F1} GB";

    /// <summary>
    /// Below 1 GiB the value is whole megabytes, e.g. 524288000 bytes gives "500 MB"; from 1 GiB up
    /// it defers to Gb.
    /// </summary>
    private static string Mb(long bytes) => bytes >= 1024L * 1024L * 1024L
        ? Gb(bytes)
        : $"{bytes / 1048576.0:F0} MB";

    async partial void OnSelectedProfileChanged(ProfileOption? value)
    {
        // Texts refresh before the early return, so label and message update even when nothing is
        // saved.
        NotifyTexts();
        if (_applying || value is null)
        {
            return;
        }

        // Saving the current score and marking the first run complete lets InitializeProfileAsync
        // rescore on the next start instead of measuring again.
        await SettingsService.UpdateAsync(c => c with { FirstRunCompleted = true, Profile = value.Profile, Score = Score });
    }

    partial void OnIsMeasuringChanged(bool value) => NotifyTexts();

    /// <summary>
    /// The checkbox means "don't show", so the stored setting is its inverse.
    /// </summary>
    partial void OnDontShowAgainChanged(bool value) =>
        _ = SettingsService.UpdateAsync(c => c with { ShowDiagnosticsOnStart = !value });

    private async Task InitializeProfileAsync()
    {
        var settings = SettingsService.Current;
        // A fresh measurement is needed when the first run is unfinished or no positive score or
        // single-thread benchmark result was saved.
        if (!settings.FirstRunCompleted || settings.Score <= 0 || settings.BenchSingleFps <= 0)
        {
            await MeasureAsync();
            return;
        }
        // Rebuilds the benchmark from saved frame rates, using the processor count when the
        // summary has no thread figure.
        _bench = new BenchmarkResult(settings.BenchSingleFps, settings.BenchAllFps, _summary?.Threads ?? Environment.ProcessorCount);
        // Relies on LoadSummaryAsync having set _summary before calling this method.
        var result = PerformanceScorer.Score(_bench, _summary!.TotalMemoryBytes, _summary.MainGpu);
        ShowProfile(settings.Profile, result.Score, result.Parts);
    }

    [RelayCommand]
    private async Task MeasureAsync()
    {
        IsMeasuring = true;
        // Reuses the loaded summary and probes only if the command runs before it has arrived.
        _summary ??= await HardwareProbe.SummaryAsync();
        (_bench, var result) = await ProfileMeasure.RunAndSaveAsync(_summary);
        ShowProfile(result.Profile, result.Score, result.Parts);
    }

    /// <summary>
    /// Applies the measured profile, score label and detailed score parts.
    /// </summary>
    private void ShowProfile(PerformanceProfile profile, double newScore, ScoreParts newParts)
    {
        _applying = true;
        // The flag brackets only the selection, so its change handler sees it set and skips
        // saving.
        SelectedProfile = ProfileOptions.First(option => option.Profile == profile);
        _applying = false;
        Score = newScore;
        ScoreText = $"{newScore:F1} / 10";
        Parts = newParts;
        // Cleared last, so the texts its change handler refreshes already see the new profile and
        // score.
        IsMeasuring = false;
    }

    public void Dispose()
    {
        _timer.Stop();
        Loc.Instance.LanguageChanged -= OnLanguageChanged;
    }

    /// <summary>
    /// Name and Message look up the localized text on every read; Refresh raises their changes so
    /// bound text picks up a new language.
    /// </summary>
    public sealed class ProfileOption(PerformanceProfile profile, string key) : ObservableObject
    {
        public PerformanceProfile Profile { get; } = profile;
        public string Name => Loc.T(key);
        public string Message => Loc.T(key + ".msg");
        public void Refresh()
        {
            OnPropertyChanged(nameof(Name));
            OnPropertyChanged(nameof(Message));
        }
    }
}
