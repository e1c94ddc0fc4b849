using AppAnimation2d.Core;
using AppAnimation2d.Core.Audio;
using AppAnimation2d.Core.Video;
using AppAnimation2d.Rendering;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Globalization;

namespace AppAnimation2d.App.ViewModels;

/// <summary>
/// Five decisions the presenter should not have to think about, and the one number that tells
/// her whether fifteen hours of rendering fit in the partition. No preview of
/// the frame: an export is an image, not a vote — what the audience will get is said
/// in numbers she can check, and the <i>same</i> project, quality and settings are what land
/// in the queue.
/// </summary>
public sealed partial class ExportDialogViewModel : ObservableObject
{
    private readonly MainViewModel _main;

    public ExportDialogViewModel(MainViewModel main)
    {
        _main = main;
        var saved = SettingsService.Current;
        Presets = ExportPreset.All
            .Select(p => new PresetItem(this, p))
            .ToArray();
        Rates = FrameRate.Standard;
        // Distinct drops enum members that share a value, so no format appears twice.
        Formats = Enum.GetValues<ExportFormat>().Distinct()
            .Select(f => new FormatItem(this, f, Wanted(saved.ExportFormats, f)))
            .ToArray();

        presetIndex = PresetFor(saved.ExportPreset);
        fill = saved.ExportFill;
        // Rates are matched by their ForFfmpeg text. The saved rate is tried first, then the
        // project's OutputFps written with invariant culture so the decimal separator matches,
        // then a fixed index.
        rateIndex = RateIndexFor(saved.ExportRate) ?? RateIndexFor(main.Project.OutputFps.ToString(
            CultureInfo.InvariantCulture)) ?? 3;
        transparent = saved.ExportTransparent;
        motionBlur = saved.ExportMotionBlur;
        // Only offered when there is a mix to render: offering an audio track that renders empty
        // would be an empty promise (p. 23).
        audio = main.Project.Audio.Tracks.Count > 0;
        folder = string.IsNullOrEmpty(saved.ExportFolder)
            ? Environment.GetFolderPath(Environment.SpecialFolder.MyVideos)
            : saved.ExportFolder;
        baseName = main.Project.Name;
        // A range is where rehearsal lands: when there is one, it is what is asked for.
        onlyRange = main.HasRange;
    }

    /// <summary>Jobs queue; the MP4 is what she watches first.</summary>
    public ExportQueueViewModel Queue => _main.ExportQueue;

    public IReadOnlyList<PresetItem> Presets { get; }
    public IReadOnlyList<FrameRate> Rates { get; }
    public IReadOnlyList<string> RateLabels =>
        Rates.Select(r => r.Label(CultureInfo.CurrentCulture)).ToArray();
    public IReadOnlyList<FormatItem> Formats { get; }

    /// <summary>
    /// An out-of-range index, such as −1 from a cleared selection, is clamped instead of throwing.
    /// </summary>
    public ExportPreset Preset =>
        ExportPreset.All[Math.Clamp(PresetIndex, 0, ExportPreset.All.Length - 1)];

    public FrameRate Rate => Rates[Math.Clamp(RateIndex, 0, Rates.Count - 1)];
    public bool HasRange => _main.HasRange;

    /// <summary>An alpha channel exists for the image formats and PNG, or it does not exist at all.</summary>
    public bool CanBeTransparent => Formats.Any(f => f.IsChecked && ExportFormats.SupportsAlpha(f.Format));

    public bool HasAudio => _main.Project.Audio.Tracks.Count > 0;

    /// <summary>Export always writes something: every result is an alternative, not an instead of.</summary>
    public bool CanExport => Formats.Any(f => f.IsChecked) && Folder.Length > 0;

    /// <summary>The size actually rendered (even: halves the PDF hits with odd presets).</summary>
    public (int W, int H) Size
    {
        get
        {
            var (w, h) = Preset.SizeFor(_main.Project.OutputSize);
            // Clearing the low bit rounds each side down to an even number, and the floor keeps it
            // at least 2. For example, 1081 × 607 becomes 1080 × 606, and a width of 1 becomes 0
            // and is then raised to 2.
            return (Math.Max(2, w & ~1), Math.Max(2, h & ~1));
        }
    }

    public (int First, int Last) Span =>
        OnlyRange && _main.HasRange ? (_main.Range.Start, _main.Range.End) : (0, _main.Project.FrameCount - 1);

    /// <summary>
    /// The span is inclusive and is timed at the authoring rate, not the export rate. For example,
    /// frames 0–239 at 24 fps give 10.0 s.
    /// </summary>
    public double Seconds => (Span.Last - Span.First + 1) / (double)_main.Project.AuthorFps;

    /// <summary>One line the presenter can hold before a multi-hour render starts.</summary>
    public string SizeText => Loc.F("export.size", Size.W, Size.H, Seconds.ToString("0.0"));

    public string EstimateText
    {
        get
        {
            var bytes = Formats.Where(f => f.IsChecked).Sum(f =>
                ExportFormats.EstimateBytes(f.Format, Size.W, Size.H, Rate, Seconds, Audio && HasAudio));
            return Loc.F("export.estimate", Human(bytes));
        }
    }

    /// <summary>
    /// What will actually happen when the project's shape and the export's do not agree. Null when
    /// they do agree — this is a notice, not a form.
    /// </summary>
    public string? AspectWarning
    {
        get
        {
            var (pw, ph) = _main.Project.OutputSize;
            var (ew, eh) = Size;
            if (Math.Abs(pw / (double)ph - ew / (double)eh) < 0.01) return null;
            return Loc.T(Fill
                ? "export.aspect.crop"
                : Transparent && CanBeTransparent ? "export.aspect.clear" : "export.aspect.bands");
        }
    }

    public bool HasAspectWarning => AspectWarning != null;

    private int PresetFor(string savedId)
    {
        // An unknown or missing saved id gives −1 from FindIndex, which falls back to the first
        // preset.
        var index = Math.Max(0, Array.FindIndex(ExportPreset.All, p => p.Id == savedId));
        var (pw, ph) = _main.Project.OutputSize;
        var (w, h) = ExportPreset.All[index].SizeFor((pw, ph));
        // Whatever was saved, a preset that does not fit this camera is not offered for it.
        return Math.Abs(pw / (double)ph - w / (double)h) < 0.01 ? index : 0;
    }

    private static string Human(long bytes) => bytes switch
    {
        > 1024L * 1024 * 1024 => (bytes / (1024.0 * 1024 * 1024)).ToString("0.0") + " GB",
        > 1024L * 1024 => (bytes / (1024.0 * 1024)).ToString("0") + " MB",
        _ => Math.Max(1, bytes / 1024) + " KB",
    };

    private static bool Wanted(string? saved, ExportFormat format) =>
        saved == null
            ? format == ExportFormat.Mp4
            : saved.Split(',').Contains(format.ToString());

    private int? RateIndexFor(string? text)
    {
        for (var i = 0; i < Rates.Count; i++)
            if (Rates[i].ForFfmpeg == text) return i;
        return null;
    }

    /// <summary>Every derived figure depends on the camera too, which is not observable here.</summary>
    public void Refresh() => OnPropertyChanged(string.Empty);

    [ObservableProperty] private string? tourHint;
    [ObservableProperty] private int presetIndex;
    [ObservableProperty] private int rateIndex;
    [ObservableProperty] private bool onlyRange;
    [ObservableProperty] private bool transparent;
    [ObservableProperty] private bool motionBlur;
    [ObservableProperty] private bool fill;
    [ObservableProperty] private bool audio;
    [ObservableProperty] private string folder;
    [ObservableProperty] private string baseName;

    partial void OnPresetIndexChanged(int value)
    {
        // The preset's own rate, when it has one.
        if (Preset.Rate is { } rate && RateIndexFor(rate.ForFfmpeg) is { } i) RateIndex = i;
        Refresh();
    }

    partial void OnRateIndexChanged(int value) => Refresh();
    partial void OnOnlyRangeChanged(bool value) => Refresh();
    partial void OnTransparentChanged(bool value) => Refresh();
    partial void OnFillChanged(bool value) => Refresh();
    partial void OnAudioChanged(bool value) => Refresh();
    partial void OnFolderChanged(string value) => Refresh();

    [RelayCommand]
    private async Task PickFolder()
    {
        var folder = await _main.Projects.PickFolderAsync(Loc.T("export.folder.pick"));
        if (folder != null) Folder = folder;
    }

    [RelayCommand]
    private async Task Start()
    {
        Persist();
        var formats = Formats.Where(f => f.IsChecked).Select(f => f.Format).ToList();

        // FFmpeg is the machine's, not the license's: without it the frames and the
        // FFmpeg-free formats are still exported rather than swallowed by an empty list.
        var projects = _main.Projects;
        var ffmpeg = formats.Any(ExportFormats.UsesFfmpeg) ? await projects.FfmpegPathAsync() : null;
        // RemoveAll only runs when no FFmpeg path was found. The note appears only if something
        // was actually dropped.
        if (ffmpeg == null && formats.RemoveAll(ExportFormats.UsesFfmpeg) > 0)
            _main.ShowNote(Loc.T("export.note.noffmpeg"));
        // Settings were already persisted above, so a choice that leaves nothing to export is
        // still remembered.
        if (formats.Count == 0) return;

        // A mix that cannot be built empty does not silently ship an empty track (p. 23).
        if (HasAudio) await projects.ExportPlanAsync(_main.Project, AudioMixPlan.ForExport);

        // Every job queued below captures this one snapshot, together with the mix and stem plans
        // built from its audio.
        var snapshot = await ProjectSnapshot.CopyAsync(_main.Project);
        var mix = HasAudio ? AudioMixPlan.ForExport(snapshot.Audio, projects.SourceFor) : null;

        // The stems are this same mix, cut per group rather than embedded once:
        // a mix rebuilt here could never be what the video carries.
        Func<AudioTrackKind, AudioMixPlan> stem = kind =>
            AudioMixPlan.Stem(snapshot.Audio, projects.SourceFor, kind);

        // One encode is slow and there is no point running two; image formats are not
        // encodes at all and fill in behind the current job.
        var encoder = ffmpeg == null || !formats.Contains(ExportFormat.Mp4)
            ? "libopenh264"
            : await projects.Mp4EncoderAsync(ffmpeg);

        var exporter = projects.Exporter(ffmpeg);
        foreach (var request in Requests(formats, encoder))
        {
            var detail = Loc.F("export.job.detail",
                Loc.T("export.format." + request.Format.ToString().ToLowerInvariant()),
                request.Width, request.Height, request.Rate.Label(CultureInfo.CurrentCulture));
            Queue.Enqueue(new ExportJobViewModel(Path.GetFileName(request.Path), detail, request.Path,
                (progress, token) => exporter.ExportAsync(snapshot, request,
                    Audio ? mix : null, stem, progress, token)));
        }
    }

    /// <summary>One request per chosen format: they come out of one pass over the data.</summary>
    private IEnumerable<ExportRequest> Requests(List<ExportFormat> formats, string encoder)
    {
        // Size and Span are read once so every request in this batch shares the same frame and
        // range.
        var (width, height) = Size;
        var (first, last) = Span;
        var name = SafeName(BaseName);
        foreach (var format in formats)
        {
            // Every format gets its own name, so none can silently replace another.
            var path = format switch
            {
                ExportFormat.Png => Unique(Path.Combine(Folder, name + "_png")),
                ExportFormat.Stems => Unique(Path.Combine(Folder, name + "_stems")),
                ExportFormat.Sprites => Unique(Path.Combine(Folder, name + "_sprites")),
                _ => Unique(Path.Combine(Folder, name + ExportFormats.Extension(format)))
            };
            yield return new ExportRequest(format, width, height, Rate, first, last, path,
                Transparent, Audio, encoder, name, Fill && HasAspectWarning, MotionBlur);
        }
    }

    /// <summary>A file that exists is never overwritten.</summary>
    private static string Unique(string path)
    {
        // Directories are checked too, because PNG, stems and sprites are written as folders. For
        // example, if "clip.mp4" exists this tries "clip (2).mp4", then "clip (3).mp4", and so on.
        if (!File.Exists(path) && !Directory.Exists(path)) return path;
        var dir = Path.GetDirectoryName(path)!;
        var stem = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        for (var n = 2; ; n++)
        {
            var candidate = Path.Combine(dir, $"{stem} ({n}){ext}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
        }
    }

    /// <summary>Forbidden by the file systems this is handed to.</summary>
    private static string SafeName(string name) => SafeFileName.Clean(name, "animacion");

    /// <summary>What was last asked for comes back last time.</summary>
    private void Persist()
    {
        var formats = string.Join(',', Formats.Where(f => f.IsChecked).Select(f => f.Format.ToString()));
        SettingsService.Set(c => c with
        {
            ExportPreset = Preset.Id,
            ExportFormats = formats,
            ExportFolder = Folder,
            ExportRate = Rate.ForFfmpeg,
            ExportTransparent = Transparent,
            ExportMotionBlur = MotionBlur,
            ExportFill = Fill,
        });
        // This is not awaited, so queuing does not wait on writing the settings file.
        _ = SettingsService.SaveAsync();
    }

    /// <summary>One format and what producing it touches.</summary>
    public sealed partial class FormatItem : ObservableObject
    {
        private readonly ExportDialogViewModel _owner;

        public FormatItem(ExportDialogViewModel owner, ExportFormat format, bool isChecked)
        {
            _owner = owner;
            IsChecked = isChecked;
            Format = format;
        }

        public ExportFormat Format { get; }
        public string Label => Loc.T("export.format." + Format.ToString().ToLowerInvariant());
        public string Help => Loc.T("export.format." + Format.ToString().ToLowerInvariant() + ".help");

        [ObservableProperty] private bool isChecked;
        partial void OnIsCheckedChanged(bool value) => _owner.Refresh();
    }

    /// <summary>A preset, shown with the frame it produces.</summary>
    public sealed class PresetItem
    {
        private readonly ExportDialogViewModel _owner;

        public PresetItem(ExportDialogViewModel owner, ExportPreset preset)
        {
            _owner = owner;
            Preset = preset;
        }

        public ExportPreset Preset { get; }
        public string Label => Loc.T("export.preset." + Preset.Id);
        public string Group => Loc.T("export.group." + Preset.Group);

        public string SizeText
        {
            get
            {
                var (w, h) = Preset.SizeFor(_owner._main.Project.OutputSize);
                // The project preset is labelled as the camera size rather than as a plain size.
                return Preset.Id == "project" ? Loc.F("export.preset.camera", w, h) : $"{w} × {h}";
            }
        }
    }
}
