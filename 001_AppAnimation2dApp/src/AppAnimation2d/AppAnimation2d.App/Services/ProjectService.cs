using AppAnimation2d.Core;
using AppAnimation2d.Core.Autosave;
using AppAnimation2d.Core.Audio;
using AppAnimation2d.Core.Story;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Views;
using AppAnimation2d.Rendering;
using AppAnimation2d.Core.Video;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;

namespace AppAnimation2d.App.Services;

/// <summary>File dialogs, project load and save, imports, audio decoding and exports for the main window.</summary>
public sealed partial class ProjectService
{
    public ProjectSession Session { get; } = new();

    private readonly ProcessRunner _runner = new();
    private AudioDecoder? _audioDecoder;

    private const string WavExtension = ".wav";
    private const string GifExtension = ".gif";
    private const int GifShrink = 2;
    private const long MaxImageFileBytes = 100L * 1024 * 1024;

    /// <summary>Everyone decodes through this one, so the cache is shared (a FLAC asset is
    /// never decoded twice).</summary>
    private AudioDecoder Decoder => _audioDecoder ??= new AudioDecoder(_runner, new AudioCache(
        AudioCache.DefaultRoot(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify))));

    /// <summary>
    /// An asset not decoded in this session gives the dictionary's default.
    /// </summary>
    public DecodedAudio Decoded(Guid assetId) => _decoded.GetValueOrDefault(assetId);

    /// <summary>The pull side for a fresh mix: a 2 h decode is ~1.4 GB of
    /// float, so playback and export read the file instead. Null once the file has gone.</summary>
    public IAudioSource? SourceFor(Guid assetId)
    {
        DecodedAudio? audio = Decoded(assetId);
        if (audio is null)
        {
            return null;
        }
        // Sources are keyed by PCM path and opened once. Later calls for the same file reuse the
        // open source.
        if (_sources.TryGetValue(audio.PcmPath, out var open))
        {
            return open;
        }
        try
        {
            return _sources[audio.PcmPath] = new PcmFileSource(audio.PcmPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A missing or locked file gives null rather than throwing into the mix.
            return null;
        }
    }

    public async Task<List<AudioFileData>> PickAudioFilesAsync()
    {
        var result = new List<AudioFileData>();
        IStorageProvider? provider = StorageProvider();
        if (provider is null)
        {
            return result;
        }
        var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Loc.T("audio.dialog.open"),
            AllowMultiple = true,
            FileTypeFilter = [new FilePickerFileType(Loc.T("audio.type"))
            {
                Patterns = AudioImport.Extensions.Select(e => "*" + e).ToArray()
            }]
        });
        foreach (IStorageFile file in files)
        {
            AudioFileData? data = await ReadAudioAsync(file);
            if (data is not null)
            {
                result.Add(data);
            }
        }
        return result;
    }

    public async Task<AudioFileData?> ReadAudioAsync(IStorageFile file)
    {
        try
        {
            await using Stream stream = await file.OpenReadAsync();
            // The 1 GiB limit applies only when the stream can report its length. Other streams
            // are read whole.
            if (stream.CanSeek && stream.Length > 1024L * 1024 * 1024)
            {
                await ShowMessageAsync(Loc.T("file.error.title"), Loc.F("audio.error.big", file.Name));
                return null;
            }
            using var buffer = new MemoryStream();
            await stream.CopyToAsync(buffer);
            // The name is stored without extension; the extension is kept separately, with its
            // dot.
            return new AudioFileData(Path.GetFileNameWithoutExtension(file.Name), Path.GetExtension(file.Name), buffer.ToArray());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            await ShowMessageAsync(Loc.T("file.error.title"), Loc.F("audio.error.open", ex.Message));
            return null;
        }
    }

    /// <summary>Cheap: an asset already decoded or cached never needs ffmpeg at all.</summary>
    public async Task<bool> CanDecodeAudioAsync(AudioAsset asset) =>
        _decoded.ContainsKey(asset.Id) || Decoder.TryCached(asset) is not null
        || await FindFfmpegAsync() is not null;

    /// <summary>The same search the real decode uses, without offering a download.</summary>
    public async Task<string?> FindFfmpegAsync()
    {
        var location = await new FfmpegLocator(_runner).LocateAsync(FfmpegSearch.FromSystem());
        return location?.Path;
    }

    /// <summary>One asset decoded behind a progress window. Cached assets pass straight through.</summary>
    public async Task<DecodedAudio?> DecodeAudioAsync(AudioAsset asset)
    {
        // Session memory first, then the disk cache. Neither needs ffmpeg nor shows a window.
        if (_decoded.TryGetValue(asset.Id, out DecodedAudio? memory))
        {
            return memory;
        }
        // A cache hit is also remembered in memory for later calls.
        if (Decoder.TryCached(asset) is { } at)
        {
            return _decoded[asset.Id] = at;
        }
        try
        {
            string? ffmpeg = await EnsureFfmpegAsync();
            if (ffmpeg is null)
            {
                return null;
            }
            var decoded = await RunWithProgressAsync(Loc.T("audio.progress.title"), Loc.F("audio.progress.body", asset.Name), (_, token) => Task.Run(
                async () => await Decoder.DecodeAsync(asset, ffmpeg, token), token));
            // A cancelled decode returns null and is not remembered, so the next call tries again.
            if (decoded is not null)
            {
                _decoded[asset.Id] = decoded;
            }
            return decoded;
        }
        catch (FfmpegException ex)
        {
            await ShowMessageAsync(Loc.T("file.error.title"), FfmpegMessage(ex));
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            await ShowMessageAsync(Loc.T("file.error.title"), Loc.F("audio.error.open", ex.Message));
            return null;
        }
    }

    /// <summary>Decodes every asset and builds the mix through <c>build</c>: what gets exported is what plays
    /// (one and the same plan). Shared by the WAV and the stems.</summary>
    public async Task<AudioMixPlan?> ExportPlanAsync(
        AnimationProject project, Func<AudioTimeline, Func<Guid, IAudioSource?>, AudioMixPlan> build)
    {
        // No tracks gives null, the same answer as a failed decode. Exports treat both as nothing
        // to export.
        if (project.Audio.Tracks.Count == 0)
        {
            return null;
        }
        foreach (AudioAsset asset in project.Audio.Assets)
        {
            // Every asset must decode, even one no clip uses. The first failure abandons the whole
            // plan after its error has been shown.
            if (await DecodeAudioAsync(asset) is null)
            {
                return null;
            }
        }
        // SourceFor is handed over so the plan pulls samples from the PCM files rather than from
        // memory.
        return build(project.Audio, SourceFor);
    }

    /// <summary>The export's length in video frames for the animation.</summary>
    private static long ExportFrames(AnimationProject project) =>
        AudioRender.VideoFrames(project.OutputFrameCount, project.OutputFps);

    /// <summary>The whole animation's mix as one WAV where the user chose.</summary>
    public async Task ExportAudioAsync(AnimationProject project)
    {
        AudioMixPlan? plan = await ExportPlanAsync(project, AudioMixPlan.ForExport);
        // Both a null plan and a plan with zero clips are reported as nothing to export.
        if (plan is not { Clips.Length: > 0 })
        {
            await ShowMessageAsync(Loc.T("file.error.title"), Loc.T("audio.export.none"));
            return;
        }
        var type = new FilePickerFileType(Loc.T("file.type.wav")) { Patterns = ["*.wav"] };
        string? path = await PickSavePathAsync("file.dialog.wav", type, project.Name, WavExtension);
        if (path is null)
        {
            return;
        }
        string target = path.EndsWith(WavExtension, StringComparison.OrdinalIgnoreCase) ? path : path + WavExtension;
        // The single mix is written as 16-bit PCM with the cover flag set, the same as the mix
        // inside the stems.
        if (await WriteWavsAsync([(target, plan, WavFormat.PcmInt16, true)], ExportFrames(project)))
        {
            await ShowMessageAsync(Loc.T("file.exported.title"), Loc.F("file.exported.body", target));
        }
    }

    /// <summary>The mix plus one WAV per track kind that has clips, into a folder named after the project.
    /// Every stem is the whole timeline, so they line up in an editor.</summary>
    public async Task ExportStemsAsync(AnimationProject project)
    {
        AudioMixPlan? mix = await ExportPlanAsync(project, AudioMixPlan.ForExport);
        if (mix is not { Clips.Length: > 0 })
        {
            await ShowMessageAsync(Loc.T("file.error.title"), Loc.T("audio.export.none"));
            return;
        }
        var provider = StorageProvider();
        if (provider is null)
        {
            return;
        }
        var folders = await provider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = Loc.T("file.dialog.stems"),
            AllowMultiple = false
        });
        if (folders.Count == 0 || folders[0].TryGetLocalPath() is not { } parent)
        {
            return;
        }
        // A project "My Film" gets a folder named from the cleaned name plus "_audio" inside the
        // chosen folder.
        string folder = Path.Combine(parent, Safe(project.Name) + "_audio");
        var jobs = new List<(string, AudioMixPlan, WavFormat, bool)>
        {
            (Path.Combine(folder, Safe(Loc.T("audio.stem.mix")) + WavExtension), mix, WavFormat.PcmInt16, true)
        };
        // One stem per track kind, in enum order. Kinds with no clips are skipped, so the job
        // count is 1 plus the non-empty kinds.
        foreach (AudioTrackKind kind in Enum.GetValues<AudioTrackKind>())
        {
            AudioMixPlan one = AudioMixPlan.Stem(project.Audio, SourceFor, kind);
            string label = Safe(Loc.T("audio.kind." + kind.ToString().ToLowerInvariant()));
            if (one.Clips.Length > 0)
            {
                // Stems are 32-bit float without the cover flag; the mix stays 16-bit with it.
                jobs.Add((Path.Combine(folder, label + WavExtension), one, WavFormat.Float32Wave, false));
            }
        }
        if (await WriteWavsAsync(jobs, ExportFrames(project)))
        {
            await ShowMessageAsync(Loc.T("file.exported.title"), Loc.F("audio.export.stems.done", jobs.Count, folder));
        }
    }

    private static string Safe(string name) => SafeFileName.Clean(name, "audio");

    private async Task<bool> WriteWavsAsync(
        IReadOnlyList<(string Path, AudioMixPlan Plan, WavFormat Format, bool WithCover)> jobs, long frames)
    {
        // Tracks the file being written. On cancel or failure only that partial file is deleted;
        // earlier finished files stay.
        string current = "";
        try
        {
            var done = await RunWithProgressAsync(Loc.T("audio.export.title"), Loc.T("mp4.progress.start"), (window, token) =>
            {
                IProgress<(int Job, double Done)> progress = new Progress<(int Job, double Done)>(p =>
                    window.Report((p.Job + p.Done) / jobs.Count, Path.GetFileName(jobs[p.Job].Path)));
                return Task.Run(() =>
                {
                    for (int index = 0; index < jobs.Count; index++)
                    {
                        (string target, AudioMixPlan plan, WavFormat format, bool cover) = jobs[index];
                        current = target;
                        // Creates the "_audio" folder on the first stem job. A full target path
                        // always has a directory part.
                        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                        using var file = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16);
                        // A for variable is one variable for the whole loop. The copy pins this
                        // job's index for the report lambda.
                        int job = index;
                        AudioRender.ToWav(plan, frames, file, format, cover,
                            new Relay(d => progress.Report((job, d))), token);
                    }
                    // Any non-null value marks success; the progress helper needs a reference
                    // type.
                    return "ok";
                }, token);
            });
            if (done is null)
            {
                // Null here means cancelled or no window. The last target is removed if it was
                // started.
                DeleteQuietly(current);
            }
            return done is not null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentOutOfRangeException)
        {
            DeleteQuietly(current);
            await ShowMessageAsync(Loc.T("file.error.title"), Loc.F("file.error.export", ex.Message));
            return false;
        }
    }

    private static void DeleteQuietly(string path)
    {
        try
        {
            // An empty path means no file was started, so there is nothing to delete.
            if (path.Length > 0)
            {
                File.Delete(path);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>A speed and pitch variant of an asset, stored as a new FLAC asset. Null means the work did not happen.</summary>
    public async Task<AudioAsset?> CreateVariantAsync(AudioAsset origin, float speed, float semitones)
    {
        try
        {
            string? ffmpeg = await EnsureFfmpegAsync();
            if (ffmpeg is null)
            {
                return null;
            }
            DecodedAudio? decoded = await DecodeAudioAsync(origin);
            if (decoded is null)
            {
                return null;
            }
            // Takes longer than this frame count are refused before any stretch work starts.
            if (decoded.Frames > 28_800_000L)
            {
                await ShowMessageAsync(Loc.T("file.error.title"), Loc.T("audio.stretch.long"));
                return null;
            }
            byte[]? flac = await RunWithProgressAsync(Loc.T("audio.stretch.progress"), Loc.F("audio.progress.body", origin.Name), (_, token) =>
                Task.Run(async () => await StretchAsync(decoded, ffmpeg, speed, semitones, token), token));
            if (flac is null)
            {
                return null;
            }
            // A fresh id, so the origin asset is left untouched. The variant records the origin's
            // id, speed and semitones.
            var variant = new AudioAsset(Guid.NewGuid(), AudioStretch.Label(origin.Name, speed, semitones),
                ".flac", flac)
            { Variant = new AudioVariant(origin.Id, speed, semitones) };
            // Probed before it enters the project, so a file the decoder cannot read never becomes an asset the
            // export would later trip over.
            return await DecodeAudioAsync(variant) is null ? null : variant;
        }
        catch (FfmpegException ex)
        {
            await ShowMessageAsync(Loc.T("file.error.title"), FfmpegMessage(ex));
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            await ShowMessageAsync(Loc.T("file.error.title"), Loc.F("audio.error.open", ex.Message));
            return null;
        }
    }

    /// <summary>Reading, processing and encoding run off the UI thread, because a five minute take is the normal
    /// case here.</summary>
    private async Task<byte[]?> StretchAsync(DecodedAudio decoded, string ffmpeg, float speed, float semitones, System.Threading.CancellationToken token)
    {
        // Each run gets its own GUID folder, removed with everything in it by the finally block.
        string folder = Path.Combine(Path.GetTempPath(), "garrorel-stretch", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            byte[] bytes = await File.ReadAllBytesAsync(decoded.PcmPath, token);
            // The PCM bytes are reinterpreted as 32-bit floats without copying. Trailing bytes
            // short of a whole float are dropped.
            float[] shuffled = AudioStretch.Process(System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(bytes), speed, semitones, token);
            string pcm = Path.Combine(folder, "variant.pcm");
            string output = Path.Combine(folder, "variant.flac");
            await File.WriteAllBytesAsync(pcm,
                System.Runtime.InteropServices.MemoryMarshal.AsBytes(shuffled.AsSpan()).ToArray(), token);
            ProcessResult result = await _runner.RunAsync(
                new ProcessSpec(ffmpeg, AudioDecodeCommand.EncodeFlac(pcm, output)), token);
            // A zero exit code without the output file is still a failure.
            if (result.ExitCode != 0 || !File.Exists(output))
            {
                throw new FfmpegException(FfmpegFailure.DecodeFailed, result.Error.Trim(), null);
            }
            return await File.ReadAllBytesAsync(output, token);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    public static bool IsCharacterFile(string name) => string.Equals(Path.GetExtension(name), ".a2d", StringComparison.OrdinalIgnoreCase);

    /// <summary>One character out of another project: the pick only.</summary>
    public async Task<IStorageFile?> PickCharacterAsync()
    {
        var provider = StorageProvider();
        if (provider is null)
        {
            return null;
        }
        var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Loc.T("character.dialog.open"),
            AllowMultiple = false,
            FileTypeFilter = [ProjectType()]
        });
        return files.Count > 0 ? files[0] : null;
    }

    /// <summary>Reads a picked character file: the document, the name it is placed under (the file's
    /// name) and, for a file on disk, the origin that lets it be updated later. Null when it cannot be
    /// read; the error has already been shown.</summary>
    public async Task<(AnimationProject Character, string Name, CharacterOrigin? Origin)?> ReadCharacterAsync(IStorageFile file)
    {
        string name = Path.GetFileNameWithoutExtension(file.Name);
        try
        {
            if (file.TryGetLocalPath() is { } path)
            {
                // The origin is taken from the path before loading, so a later update can compare
                // against it.
                var origin = CharacterOrigin.Of(path);
                var character = await Task.Run(() => ProjectFile.LoadAsync(path));
                return (character, name, origin);
            }
            await using var stream = await file.OpenReadAsync();
            // Without a local path the picker's stream is read instead, and there is no origin;
            // such a character cannot be updated later.
            return (await ProjectFile.LoadAsync(stream), name, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            await ShowErrorAsync(Loc.F("character.error.open", ex.Message));
            return null;
        }
    }

    /// <summary>Reads the document a linked character points at. Null when it cannot be read; the error has
    /// already been shown.</summary>
    public async Task<(AnimationProject Project, CharacterOrigin? Origin)?> ReadLinkedCharacterAsync(CharacterLink link)
    {
        try
        {
            CharacterOrigin? origin = CharacterOrigin.Of(link.Origin.Path);
            AnimationProject project = await Task.Run(() => ProjectFile.LoadAsync(link.Origin.Path));
            return (project, origin);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            await ShowErrorAsync(Loc.F("character.error.open", ex.Message));
            return null;
        }
    }

    /// <summary>A newer original was found: ask whether to pick it up. Closing the dialog means no.</summary>
    public async Task<bool> AskCharacterUpdateAsync(string names)
    {
        var owner = Owner();
        if (owner is null)
        {
            return false;
        }
        var dialog = new ConfirmDialog(Loc.T("character.update.title"), Loc.F("character.update.prompt", names),
            Loc.T("character.update.yes"), Loc.T("character.update.no"));
        // Closing the dialog gives null, read as no.
        return await dialog.ShowDialog<bool?>(owner) ?? false;
    }

    /// <summary>The canvas mismatch question, once per add. Closing the window means Keep.</summary>
    public async Task<CharacterFit> AskCharacterFitAsync(string name, CanvasSettings character, CanvasSettings scene)
    {
        var owner = Owner();
        if (owner is null)
        {
            // With no window to ask over, the answer is Center, the same as Keep.
            return CharacterFit.Center;
        }
        string prompt = Loc.F("character.fit.prompt", name, character.Width, character.Height, scene.Width, scene.Height);
        var dialog = new ConfirmDialog(Loc.T("character.fit.title"), prompt, Loc.T("character.fit.scale"), Loc.T("character.fit.keep"));
        // Only the first button means Scale. The second button and closing both give Center.
        return await dialog.ShowDialog<bool?>(owner) == true ? CharacterFit.Scale : CharacterFit.Center;
    }
    public event Action<string>? Saved;
    public AnimationProject CreateNew(NewProjectSpec? spec = null, string? name = null)
    {
        // A null, empty or whitespace name becomes the localized untitled name.
        string resolved = string.IsNullOrWhiteSpace(name) ? Loc.T("project.untitled") : name!;
        var project = new AnimationProject(n => Loc.F("layer.default", n)) { Name = resolved, OutputFps = SettingsService.Current.OutputFps };
        spec?.ApplyTo(project);
        // The session baseline is taken after the spec is applied, so the spec's changes do not
        // count as unsaved.
        Session.MarkNew(project.History.UndoCount);
        return project;
    }

    /// <summary>Ask the user what they are about to make; the dialog is shown over the main window.</summary>
    public async Task<NewProjectSpec?> AskNewProjectAsync()
    {
        var owner = Owner();
        return owner is null ? null : await new NewProjectWindow().ShowDialog<NewProjectSpec?>(owner);
    }

    /// <summary>The sample becomes a new, unsaved session document.</summary>
    public AnimationProject AdoptSample(AnimationProject project)
    {
        // No path is recorded, so the first save asks where to put it.
        Session.MarkNew(project.History.UndoCount);
        return project;
    }

    public async Task<AnimationProject?> OpenAsync()
    {
        var provider = StorageProvider();
        if (provider is null)
        {
            return null;
        }
        var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Loc.T("file.dialog.open"),
            AllowMultiple = false,
            FileTypeFilter = [ProjectType()]
        });
        // A picked file with no local path opens nothing.
        string? path = files.Count > 0 ? files[0].TryGetLocalPath() : null;
        return path is null ? null : await OpenPathAsync(path);
    }

    public async Task<AnimationProject?> OpenPathAsync(string path)
    {
        // A snapshot beside this project that was never saved: offer it before the original opens, so the work
        // between the last save and the crash is one question away rather than gone.
        var recovered = await RecoverBesideAsync(path);
        // A recovered project is returned without reading the original file or adding it to the
        // recent list.
        if (recovered is not null)
        {
            return recovered;
        }
        try
        {
            var project = await ProjectFile.LoadAsync(path);
            Session.MarkOpened(path, project.History.UndoCount);
            Remember(path, project);
            return project;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            await ShowMessageAsync(Loc.T("file.error.title"), Loc.F("file.error.open", ex.Message));
            return null;
        }
    }

    /// <summary>Raster formats the animation accepts: the same list for the image picker and
    /// for a dragged image file, so what one accepts the other does too.</summary>
    public static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp", ".ico"];

    public static bool IsImageFile(string name) => ImageExtensions.Contains(Path.GetExtension(name), StringComparer.OrdinalIgnoreCase);

    public async Task<List<ImageFileData>> PickImagesAsync(bool multiple = true)
    {
        var result = new List<ImageFileData>();
        var provider = StorageProvider();
        if (provider is null)
        {
            return result;
        }
        var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Loc.T("image.dialog.open"),
            AllowMultiple = multiple,
            FileTypeFilter = [new FilePickerFileType(Loc.T("image.type")) { Patterns = ImageExtensions.Select(e => "*" + e).ToArray() }]
        });
        foreach (var file in files)
        {
            var data = await ReadImageAsync(file);
            if (data is not null)
            {
                result.Add(data);
            }
        }
        return result;
    }

    public async Task<(string Name, byte[] Data)?> PickImageAsync()
    {
        var picked = await PickImagesAsync(multiple: false);
        return picked.Count == 0 ? null : (picked[0].Name, picked[0].Data);
    }

    public async Task<ImageFileData?> ReadImageAsync(IStorageFile file)
    {
        try
        {
            await using Stream stream = await file.OpenReadAsync();
            // The 100 MiB limit applies only to streams that can report their length.
            if (stream.CanSeek && stream.Length > MaxImageFileBytes)
            {
                await ShowMessageAsync(Loc.T("file.error.title"), Loc.F("image.error.big.named", file.Name));
                return null;
            }
            using var buffer = new MemoryStream();
            await stream.CopyToAsync(buffer);
            return new ImageFileData(Path.GetFileNameWithoutExtension(file.Name), buffer.ToArray());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            await ShowMessageAsync(Loc.T("file.error.title"), Loc.F("image.error.open", ex.Message));
            return null;
        }
    }

    public Task ShowErrorAsync(string text) => ShowMessageAsync(Loc.T("file.error.title"), text);

    public Task ShowInfoAsync(string title, string text) => ShowMessageAsync(title, text);

    public Task<bool> SaveAsync(AnimationProject project, int frame)
    {
        string? existing = Session.Path;
        // A session with no path yet goes to Save As.
        return existing is not null ? WriteAsync(project, frame, existing) : SaveAsAsync(project, frame);
    }

    public async Task<bool> SaveAsAsync(AnimationProject project, int frame)
    {
        string? path = await PickSavePathAsync("file.dialog.save", ProjectType(), project.Name, ".a2d");
        // The picked path has the project extension ensured before writing.
        return path is not null && await WriteAsync(project, frame, ProjectSession.EnsureExtension(path));
    }

    public async Task ExportGifAsync(AnimationProject project)
    {
        var type = new FilePickerFileType(Loc.T("file.type.gif")) { Patterns = ["*.gif"] };
        string? path = await PickSavePathAsync("file.dialog.export", type, project.Name, GifExtension);
        if (path is null)
        {
            return;
        }
        string target = path.EndsWith(GifExtension, StringComparison.OrdinalIgnoreCase) ? path : path + GifExtension;
        try
        {
            var (width, height) = project.OutputSize;
            // The GIF is exported at half the output size.
            int gifWidth = Math.Max(1, (int)MathF.Round((float)(width / GifShrink)));
            int gifHeight = Math.Max(1, (int)MathF.Round((float)(height / GifShrink)));
            // Every frame from 0 to FrameCount − 1.
            byte[] bytes = await GifExporter.ExportTimelineAsync(project, 0, project.FrameCount - 1, gifWidth, gifHeight, default, 0);
            await File.WriteAllBytesAsync(target, bytes);
            await ShowMessageAsync(Loc.T("file.exported.title"), Loc.F("file.exported.body", target));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            await ShowMessageAsync(Loc.T("file.error.title"), Loc.F("file.error.export", ex.Message));
        }
    }

    /// <summary>Whole-animation PNG series into a project-named folder inside the one the designer chose.</summary>
    public async Task ExportSequenceAsync(AnimationProject project)
    {
        var provider = StorageProvider();
        if (provider is null)
        {
            return;
        }
        var folders = await provider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = Loc.T("file.dialog.sequence"),
            AllowMultiple = false
        });
        if (folders.Count == 0 || folders[0].TryGetLocalPath() is not { } parent)
        {
            return;
        }
        string folder = Path.Combine(parent, SequenceExporter.FolderFor(project.Name));
        try
        {
            var (width, height) = project.OutputSize;
            int written = await SequenceExporter.ExportPngAsync(project, 0, project.FrameCount - 1, width, height, folder, project.Name);
            await ShowMessageAsync(Loc.T("file.exported.title"), Loc.F("file.exported.sequence", written, folder));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            await ShowMessageAsync(Loc.T("file.error.title"), Loc.F("file.error.export", ex.Message));
        }
    }

    /// <summary>Save without any dialog; the rendered frame rides along as the document's thumbnail.</summary>
    public async Task SaveQuietAsync(AnimationProject project, int frame, string path, CancellationToken cancellationToken = default)
    {
        // The thumbnail is rendered before writing. MarkSaved, the recent entry and the Saved
        // event follow only after the save returns, so a throw leaves the session as it was.
        byte[]? preview = ThumbnailRenderer.RenderPng(project, frame);
        await ProjectFile.SaveAsync(project, path, cancellationToken, preview);
        Session.MarkSaved(path, project.History.UndoCount);
        Remember(path, project);
        Saved?.Invoke(path);
    }

    public async Task<AnimationProject> LoadQuietAsync(string path, CancellationToken cancellationToken = default)
    {
        var project = await ProjectFile.LoadAsync(path, cancellationToken);
        Session.MarkOpened(path, project.History.UndoCount);
        Remember(path, project);
        return project;
    }

    /// <summary>True on success; on failure the error is shown and the session keeps its previous (possibly unsaved) path.</summary>
    private async Task<bool> WriteAsync(AnimationProject project, int frame, string path)
    {
        try
        {
            await SaveQuietAsync(project, frame, path);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            await ShowMessageAsync(Loc.T("file.error.title"), Loc.F("file.error.save", ex.Message));
            return false;
        }
    }

    private static void Remember(string path, AnimationProject project)
    {
        var file = Path.GetFileNameWithoutExtension(path);
        // The recent entry is keyed on the path and titled with the file name without extension.
        AppStore.Recent.Remember(path, file, project.FrameCount, project.AuthorFps, DateTimeOffset.Now);
    }

    private static FilePickerFileType ProjectType() => new(Loc.T("file.type.project")) { Patterns = ["*.a2d"] };

    /// <summary>Save-file dialog with the given title, suggested name and file type; null when nothing was picked.</summary>
    private static Task<string?> PickSavePathAsync(string titleKey, FilePickerFileType type, string suggestedName, string extension)
        => PickSavePathAsync(titleKey, [type], suggestedName, extension);

    /// <summary>The same dialog offering several file types, the first one chosen to begin with.</summary>
    private static async Task<string?> PickSavePathAsync(string titleKey, IReadOnlyList<FilePickerFileType> types, string suggestedName, string extension)
    {
        var provider = StorageProvider();
        if (provider is null)
        {
            return null;
        }
        var options = new FilePickerSaveOptions
        {
            Title = Loc.T(titleKey),
            SuggestedFileName = suggestedName,
            DefaultExtension = extension.TrimStart('.'),
            FileTypeChoices = types
        };
        var file = await provider.SaveFilePickerAsync(options);
        // A location with no local path counts as nothing picked.
        return file?.TryGetLocalPath();
    }

    /// <summary>Gate an Open/Exit off unsaved changes. True = nothing to lose or already taken care of.
    /// saveAsync is the caller's own save, so a cancelled save leaves the changes and answers false.</summary>
    public async Task<bool> ConfirmCanLeaveAsync(string projectName, UnsavedContext context, Func<Task> saveAsync)
    {
        if (!Session.HasChanges)
        {
            return true;
        }
        var owner = Owner();
        if (owner is null)
        {
            // With no window to ask over, leaving is allowed.
            return true;
        }
        // Dim the window behind while the question is asked.
        (owner as MainWindow)?.SetDimmed(true);
        try
        {
            var choice = await new ExitDialog(projectName, context).ShowDialog<ExitChoice>(owner);
            if (choice == ExitChoice.Save)
            {
                await saveAsync();
                // Success is judged by HasChanges after the save, not by the save's own outcome. A
                // cancelled or failed save leaves changes and answers false.
                return !Session.HasChanges;
            }
            // Any choice other than Save or Discard keeps the document.
            return choice == ExitChoice.Discard;
        }
        finally
        {
            (owner as MainWindow)?.SetDimmed(false);
        }
    }

    private static Window? Owner() => (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;

    private static IStorageProvider? StorageProvider() => Owner() is { } window ? TopLevel.GetTopLevel(window)?.StorageProvider : null;

    /// <summary>Modal OK-only message in the app's own window, shown over the main window rather than as a free-floating OS dialog.</summary>
    private static async Task ShowMessageAsync(string title, string text)
    {
        var owner = Owner();
        if (owner is null)
        {
            // With no main window the message is dropped silently.
            return;
        }
        var info = new InfoWindow { Title = title };
        // InfoWindow's markup must contain a control named BodyText, or this throws.
        info.FindControl<Avalonia.Controls.TextBlock>("BodyText")!.Text = text;
        await info.ShowDialog(owner);
    }

    private readonly Dictionary<Guid, DecodedAudio> _decoded = [];
    private readonly Dictionary<string, PcmFileSource> _sources = [];
    private FfmpegEncoders? _encoders;

    public Task<string?> FfmpegPathAsync() => EnsureFfmpegAsync();

    /// <summary>Which encoder an MP4 export would run with, chosen the same way the encode chooses it.</summary>
    public async Task<string?> Mp4EncoderAsync(string ffmpeg)
    {
        _encoders ??= new FfmpegEncoders(_runner);
        // The same lazily created encoder chooser as the encode uses, so both give the same
        // answer.
        return await _encoders.ChooseAsync(ffmpeg);
    }

    public DeliveryExporter Exporter(string ffmpeg) => new(ffmpeg, _runner);

    /// <summary>Plain folder choice; null when nothing was picked.</summary>
    public async Task<string?> PickFolderAsync(string title)
    {
        var provider = StorageProvider();
        if (provider is null)
        {
            return null;
        }
        var folders = await provider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false
        });
        return folders.Count == 0 ? null : folders[0].TryGetLocalPath();
    }

    /// <summary>Forwards each report straight away, on whichever thread reports it.</summary>
    private sealed class Relay : IProgress<double>
    {
        private readonly Action<double> _report;

        public Relay(Action<double> report)
        {
            _report = report;
        }

        /// <summary>
        /// The value goes straight to the wrapped action, with no post to a synchronization
        /// context.
        /// </summary>
        public void Report(double value) => _report(value);
    }
}
