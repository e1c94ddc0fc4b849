using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Services;
using AppAnimation2d.App.ViewModels;
using AppAnimation2d.App.Views;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Story;
using AppAnimation2d.Rendering;
using SkiaSharp;

namespace AppAnimation2d.Tests;

/// <summary>The file dialog as the window's storage provider answers it: the path or folder the user would pick
/// (null: the dialog cancelled), and how many times it was asked.</summary>
public class ExportPicker : DispatchProxy
{
    public string? SavePath;
    public string? Folder;
    public int Asked;

    /// <summary>
    /// Every storage-provider member the export code touches needs a case here; any other member
    /// throws, so a test fails at once if the code starts using one this proxy doesn't answer.
    /// </summary>
    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        switch (method?.Name)
        {
            case "SaveFilePickerAsync":
                // Both pickers count, so a test can check that no dialog of either kind was opened
                // (Asked stays 0).
                Asked++;
                // DispatchProxy casts the result to the interface method's return type, so this
                // must be a Task of the storage file; a null file stands for a cancelled dialog.
                return Task.FromResult(SavePath is null ? null : FilesJob.LocalFile(SavePath));
            case "OpenFolderPickerAsync":
                Asked++;
                // The explicit list type makes Task.FromResult produce
                // Task<IReadOnlyList<IStorageFolder>>, the folder picker's return type; an empty
                // list stands for a cancelled dialog.
                IReadOnlyList<IStorageFolder> folders = Folder is null ? [] : [LocalFolder(Folder)];
                return Task.FromResult(folders);
            // The capability queries answer true so the code goes on to ask the picker.
            case "get_CanSave" or "get_CanOpen" or "get_CanPickFolder":
                return true;
            default:
                throw new NotSupportedException(method?.Name);
        }
    }

    /// <summary>
    /// Avalonia's own folder item over a DirectoryInfo, looked up by name and built through
    /// reflection, non-public constructors included; GetType with throwOnError fails at once if the
    /// type name is not found.
    /// </summary>
    private static IStorageFolder LocalFolder(string path)
        => (IStorageFolder)Activator.CreateInstance(
            typeof(IStorageFolder).Assembly.GetType("Avalonia.Platform.Storage.FileIO.BclStorageFolder", true)!,
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, [new DirectoryInfo(path)], null)!;
}

// The exports that start from a save or folder dialog, driven through MainViewModel's
// commands (and the storyboard panel's) over the main window, as the menus and keys run them. The window's storage
// provider answers the dialog; the progress window and the closing message are the program's own.
[Collection(nameof(FilesDialogs))]
public class ExportJobTests
{
    /// <summary>
    /// Messages holds (title, body) pairs in the order shown; Progress holds each progress window
    /// once, in the order first seen.
    /// </summary>
    private sealed record Shown(List<(string Title, string Body)> Messages, List<ProgressWindow> Progress);

    /// <summary>
    /// Setting this private TopLevel field makes the window's storage provider the test's picker; a
    /// null here (field not found) surfaces at SetValue in Start.
    /// </summary>
    private static readonly FieldInfo StorageField = typeof(TopLevel)
        .GetField("_storageProvider", BindingFlags.Instance | BindingFlags.NonPublic)!;

    /// <summary>The main window as App shows it, a small sheet of <paramref name="frames"/> frames, each with a
    /// stroke of its own, and the dialog answered by the returned picker.</summary>
    private static (MainWindow Window, MainViewModel Vm, ExportPicker Picker) Start(int frames = 4)
    {
        // FilesJob.Start names this window as the lifetime's main window, which the dialogs open
        // over.
        var (window, vm) = FilesJob.Start();
        var picker = DispatchProxy.Create<IStorageProvider, ExportPicker>();
        StorageField.SetValue(window, picker);
        // 160×120: the GIF test expects half that size (80×60), the MP4 test the full size.
        vm.Project.Canvas.Resize(160, 120);
        vm.Project.SetFrameCount(frames);
        for (int f = 0; f < frames; f++)
        {
            // Frame f's stroke runs from x = 20 + 30f to 40 + 30f, so every frame differs; with 4
            // frames the last reaches x = 130, still inside the 160-wide sheet.
            var s = new Stroke(0xFFD03030u, 10f, false);
            s.Add(new StrokePoint(20 + f * 30, 30));
            s.Add(new StrokePoint(40 + f * 30, 90));
            vm.Project.Layers[0].Cel(f).Add(s);
        }
        // The proxy instance is an ExportPicker, so the test reaches its fields through this cast.
        return (window, vm, (ExportPicker)(object)picker);
    }

    /// <summary>Runs the command's work while the test plays the user: each message shown is read and closed,
    /// each progress window kept for a look afterwards.</summary>
    private static async Task<Shown> Run(Window window, Func<Task> command)
    {
        var shown = new Shown([], []);
        // Not awaited yet: the command waits on dialogs and the dispatcher, which only this loop
        // pumps.
        var task = command();
        var clock = Stopwatch.StartNew();
        while (!task.IsCompleted)
        {
            // The test runs on the UI thread, so the command's UI continuations only run when jobs
            // are pumped here.
            Dispatcher.UIThread.RunJobs();
            // ToList copies the owned windows, because closing a message below changes the
            // collection.
            foreach (var owned in window.OwnedWindows.ToList())
            {
                // Progress windows are kept even after they close, so their bar and status text
                // can be read afterwards.
                if (owned is ProgressWindow progress && !shown.Progress.Contains(progress))
                    shown.Progress.Add(progress);
                // Only visible messages are read, so one already closed but still owned is not
                // counted twice.
                if (owned is InfoWindow { IsVisible: true } info)
                {
                    shown.Messages.Add((info.Title ?? "", info.FindControl<TextBlock>("BodyText")!.Text ?? ""));
                    info.Close();
                }
            }
            // A 60-second limit turns a hung export into a failure instead of a stuck run.
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(60), "The export did not finish.");
            // The delay yields so work off the UI thread, such as an encode, can move on between
            // pumps.
            await Task.Delay(10);
        }
        // Awaiting the finished task rethrows any exception the command ended with.
        await task;
        return shown;
    }

    /// <summary>
    /// A fresh temp folder each call, so directory listings see only this test's files.
    /// </summary>
    private static string Folder() => Directory.CreateTempSubdirectory("a2d-export-").FullName;

    /// <summary>ffprobe's key=value answers for <paramref name="entries"/> of the file.</summary>
    private static async Task<Dictionary<string, string>> Probe(string ffmpeg, string file, string entries, bool countFrames = false)
    {
        // ffprobe is looked for beside the ffmpeg executable first, otherwise taken from the PATH.
        var beside = Path.Combine(Path.GetDirectoryName(ffmpeg)!, "ffprobe");
        var info = new ProcessStartInfo(File.Exists(beside) ? beside : "ffprobe")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        // The default writer without wrappers prints one key=value line per entry and no section
        // headers.
        foreach (var a in new[] { "-v", "error", "-show_entries", entries, "-of", "default=noprint_wrappers=1" })
            info.ArgumentList.Add(a);
        // -count_frames makes ffprobe decode the stream so nb_read_frames is filled in.
        if (countFrames) info.ArgumentList.Add("-count_frames");
        info.ArgumentList.Add(file);
        using var process = Process.Start(info)!;
        // Output is read to the end before waiting for exit, so a full pipe cannot stall the
        // process.
        var output = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        // Splitting at the first '=' keeps values holding '=' whole; lines without one are
        // dropped; a key given more than once keeps its first value.
        return output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(l => l.Split('=', 2)).Where(p => p.Length == 2)
            .GroupBy(p => p[0]).ToDictionary(g => g.Key, g => g.First()[1]);
    }

    /// <summary>
    /// Two levels below a fresh temp folder that are never created, so the target's folder does not
    /// exist.
    /// </summary>
    private static string MissingFolder() => Path.Combine(Folder(), "gone", "deeper");

    private static void AssertError(Shown shown, string prefixKey)
    {
        var (title, body) = Assert.Single(shown.Messages);
        Assert.Equal(Loc.T("file.error.title"), title);
        // Formatting the key with an empty argument and trimming leaves the message's fixed
        // opening, so the body matches whatever error detail follows it.
        Assert.StartsWith(Loc.F(prefixKey, "").TrimEnd(), body);
    }

    // Ctrl+E, a name picked without its extension: a GIF at half the output size, one frame per frame.
    [AvaloniaFact]
    public async Task ExportGif_WritesAHalfSizeGifOfEveryFrame_AndSaysWhere()
    {
        var (window, vm, picker) = Start();
        try
        {
            // No extension: the export adds ".gif", as the expected path below shows.
            picker.SavePath = Path.Combine(Folder(), "walk");

            var shown = await Run(window, () => vm.ExportGifCommand.ExecuteAsync(null));

            var gif = picker.SavePath + ".gif";
            using (var codec = SKCodec.Create(gif))
            {
                // 4 frames is Start's default; 80×60 is half of the 160×120 sheet.
                Assert.Equal(4, codec.FrameCount);
                Assert.Equal(new SKSizeI(80, 60), codec.Info.Size);
            }
            Assert.Equal((Loc.T("file.exported.title"), Loc.F("file.exported.body", gif)), Assert.Single(shown.Messages));
            Assert.False(vm.IsBusy);
        }
        finally { FilesJob.Stop(window); }
    }

    // The mistake: a folder that has gone since it was picked: the program says it couldn't export.
    [AvaloniaFact]
    public async Task ExportGif_IntoAFolderThatIsGone_SaysItCouldNotExport()
    {
        var (window, vm, picker) = Start();
        try
        {
            picker.SavePath = Path.Combine(MissingFolder(), "walk.gif");

            var shown = await Run(window, () => vm.ExportGifCommand.ExecuteAsync(null));

            AssertError(shown, "file.error.export");
            // The failed export leaves no file behind.
            Assert.False(File.Exists(picker.SavePath));
        }
        finally { FilesJob.Stop(window); }
    }

    // Ctrl+Shift+E: ffmpeg found, the MP4 encoded behind the progress window, whose bar reaches the end.
    [AvaloniaFact]
    public async Task ExportMp4_EncodesEveryFrame_TheProgressBarReachesTheEnd()
    {
        // The ffmpeg path is kept to find ffprobe beside it.
        var ffmpeg = await ImportTests.Ffmpeg();
        var (window, vm, picker) = Start();
        try
        {
            picker.SavePath = Path.Combine(Folder(), "walk.mp4");
            // Read before the export, as the frame count both the progress text and the file must
            // show.
            int frames = vm.Project.OutputFrameCount;

            var shown = await Run(window, () => vm.ExportMp4Command.ExecuteAsync(null));

            var (title, body) = Assert.Single(shown.Messages);
            Assert.Equal(Loc.T("mp4.exported.title"), title);
            // Only the start of the body is fixed; anything after the path is not checked.
            Assert.StartsWith(Loc.F("mp4.exported.body", picker.SavePath), body);
            var progress = Assert.Single(shown.Progress);
            // A value of 1 is the bar at its end.
            Assert.Equal(1d, progress.FindControl<ProgressBar>("Bar")!.Value);
            Assert.Equal(Loc.F("mp4.progress.frames", frames, frames), progress.FindControl<TextBlock>("StatusText")!.Text);
            var video = await Probe(ffmpeg, picker.SavePath, "stream=codec_name,width,height,nb_read_frames", countFrames: true);
            Assert.Equal("h264", video["codec_name"]);
            // The MP4 is written at the full sheet size, unlike the GIF's half size.
            Assert.Equal(("160", "120"), (video["width"], video["height"]));
            Assert.Equal(frames.ToString(CultureInfo.InvariantCulture), video["nb_read_frames"]);
        }
        finally { FilesJob.Stop(window); }
    }

    // The mistake: ffmpeg can't write where the dialog pointed: the encode's failure is said, no file left.
    [AvaloniaFact]
    public async Task ExportMp4_IntoAFolderThatIsGone_SaysTheEncodeFailed()
    {
        // Awaited only to require ffmpeg; two frames keep the failing encode short.
        await ImportTests.Ffmpeg();
        var (window, vm, picker) = Start(2);
        try
        {
            picker.SavePath = Path.Combine(MissingFolder(), "walk.mp4");

            var shown = await Run(window, () => vm.ExportMp4Command.ExecuteAsync(null));

            // The error is the encode's own, not the generic export error the GIF uses.
            AssertError(shown, "ffmpeg.error.encode");
            Assert.False(File.Exists(picker.SavePath));
        }
        finally { FilesJob.Stop(window); }
    }

    // Ctrl+Alt+E: a folder picked; a project-named folder in it holds one numbered PNG per frame.
    [AvaloniaFact]
    public async Task ExportSequence_WritesOneNumberedPngPerFrame_IntoAProjectNamedFolder()
    {
        var (window, vm, picker) = Start(3);
        try
        {
            picker.Folder = Folder();

            var shown = await Run(window, () => vm.ExportSequenceCommand.ExecuteAsync(null));

            // The folder and file names come from SequenceExporter, so the test follows its
            // naming.
            var folder = Path.Combine(picker.Folder, SequenceExporter.FolderFor(vm.Project.Name));
            var files = Directory.GetFiles(folder).Select(Path.GetFileName).Order().ToArray();
            // Sorted names must be exactly the names for frame indexes 0, 1 and 2 of 3.
            Assert.Equal(Enumerable.Range(0, 3).Select(i => SequenceExporter.FileName(vm.Project.Name, i, 3)), files);
            using (var second = SKBitmap.Decode(Path.Combine(folder, files[1]!)))
                Assert.Equal((160, 120), (second.Width, second.Height));
            Assert.Equal((Loc.T("file.exported.title"), Loc.F("file.exported.sequence", 3, folder)), Assert.Single(shown.Messages));
        }
        finally { FilesJob.Stop(window); }
    }

    // The mistake: a file already bears the sequence folder's name: the program says it couldn't export.
    [AvaloniaFact]
    public async Task ExportSequence_WhereAFileHasTheFoldersName_SaysItCouldNotExport()
    {
        var (window, vm, picker) = Start(2);
        try
        {
            picker.Folder = Folder();
            var taken = Path.Combine(picker.Folder, SequenceExporter.FolderFor(vm.Project.Name));
            // A plain file with the folder's name keeps the sequence folder from being created.
            await File.WriteAllTextAsync(taken, "notes");

            var shown = await Run(window, () => vm.ExportSequenceCommand.ExecuteAsync(null));

            AssertError(shown, "file.error.export");
            // The blocking file is left as it was.
            Assert.Equal("notes", await File.ReadAllTextAsync(taken));
        }
        finally { FilesJob.Stop(window); }
    }

    // A voice clip imported; the mix exported to WAV as long as the animation, then the stems: the mix and
    // the dialogue track in a folder named after the project.
    [AvaloniaFact]
    public async Task ExportAudio_MixAsLongAsTheAnimation_AndStems_MixAndDialogue()
    {
        var ffmpeg = await ImportTests.Ffmpeg();
        var (window, vm, picker) = Start(12);
        try
        {
            // The import runs through Run as well, so the dispatcher is pumped while it works; its
            // messages are not checked.
            await Run(window, () => vm.ImportAudioAsync([new AudioFileData("voice", ".wav", ImportTests.MonoWav(48000, 0.25f))]));
            Assert.Single(vm.Project.Audio.Tracks);
            picker.SavePath = Path.Combine(Folder(), "mix");

            var shown = await Run(window, () => vm.ExportAudioCommand.ExecuteAsync(null));

            var wav = picker.SavePath + ".wav";
            Assert.Equal((Loc.T("file.exported.title"), Loc.F("file.exported.body", wav)), Assert.Single(shown.Messages));
            // The mix must last as long as the output animation: frames over output fps, e.g. 12
            // frames at 24 fps give 0.5 s.
            var seconds = (double)vm.Project.OutputFrameCount / vm.Project.OutputFps;
            var mix = await Probe(ffmpeg, wav, "stream=codec_name:format=duration");
            // The mix is 16-bit PCM; the dialogue stem is checked as 32-bit float further down.
            Assert.Equal("pcm_s16le", mix["codec_name"]);
            // Precision 2 compares to two decimal places.
            Assert.Equal(seconds, double.Parse(mix["duration"], CultureInfo.InvariantCulture), 2);

            picker.Folder = Folder();
            shown = await Run(window, () => vm.ExportStemsCommand.ExecuteAsync(null));

            // Stems go into the cleaned project name ("audio" as its fallback) plus "_audio".
            var stems = Path.Combine(picker.Folder, SafeFileName.Clean(vm.Project.Name, "audio") + "_audio");
            Assert.Equal((Loc.T("file.exported.title"), Loc.F("audio.export.stems.done", 2, stems)), Assert.Single(shown.Messages));
            var names = Directory.GetFiles(stems).Select(Path.GetFileName).Order().ToArray();
            // Stem file names are localized, so they are built through Loc.
            Assert.Equal(new[] { Loc.T("audio.stem.mix") + ".wav", Loc.T("audio.kind.dialogue") + ".wav" }.Order(), names);
            var dialogue = await Probe(ffmpeg, Path.Combine(stems, Loc.T("audio.kind.dialogue") + ".wav"), "stream=codec_name:format=duration");
            Assert.Equal("pcm_f32le", dialogue["codec_name"]);
            Assert.Equal(seconds, double.Parse(dialogue["duration"], CultureInfo.InvariantCulture), 2);
        }
        finally { FilesJob.Stop(window); }
    }

    // The mistake: nothing on the timeline to hear: both exports say so and never open their dialog.
    [AvaloniaFact]
    public async Task ExportAudio_AndStems_WithNoClip_SayThereIsNothing_AndAskNoPath()
    {
        var (window, vm, picker) = Start(2);
        try
        {
            var wav = await Run(window, () => vm.ExportAudioCommand.ExecuteAsync(null));
            var stems = await Run(window, () => vm.ExportStemsCommand.ExecuteAsync(null));

            Assert.Equal((Loc.T("file.error.title"), Loc.T("audio.export.none")), Assert.Single(wav.Messages));
            Assert.Equal((Loc.T("file.error.title"), Loc.T("audio.export.none")), Assert.Single(stems.Messages));
            // Neither export opened its dialog.
            Assert.Equal(0, picker.Asked);
        }
        finally { FilesJob.Stop(window); }
    }

    /// <summary>Storyboard panels added from the panel's Add button, each two frames long, nothing sketched.</summary>
    private static void Panels(MainViewModel vm, int count)
    {
        for (int i = 0; i < count; i++)
        {
            vm.Story.AddCommand.Execute(null);
            // Relies on Add leaving the new panel selected.
            vm.Story.Selected!.Duration = 2;
        }
    }

    // The animatic from the storyboard panel, plain and numbered: one frame per panel frame; the panels are
    // blank, so only the numbered one shows ink (the panel's number).
    [AvaloniaTheory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task ExportAnimatic_OneFramePerPanelFrame_OnlyTheNumberedOneShowsTheNumber(bool numbered)
    {
        var ffmpeg = await ImportTests.Ffmpeg();
        var (window, vm, picker) = Start();
        try
        {
            Panels(vm, 2);
            var folder = Folder();
            picker.SavePath = Path.Combine(folder, "story.mp4");
            // The expected count comes from AnimaticBuilder for the same project and the same
            // numbering choice.
            int frames = AnimaticBuilder.Build(vm.Project, numbered).OutputFrameCount;

            var command = numbered ? vm.Story.ExportAnimaticNumberedCommand : vm.Story.ExportAnimaticCommand;
            var shown = await Run(window, () => command.ExecuteAsync(null));

            Assert.Equal(Loc.T("mp4.exported.title"), Assert.Single(shown.Messages).Title);
            var video = await Probe(ffmpeg, picker.SavePath, "stream=width,height,nb_read_frames", countFrames: true);
            Assert.Equal(frames.ToString(CultureInfo.InvariantCulture), video["nb_read_frames"]);
            var still = Path.Combine(folder, "first.png");
            // -frames:v 1 writes only the first frame of the video as a PNG.
            using (var grab = Process.Start(new ProcessStartInfo(ffmpeg, ["-v", "error", "-i", picker.SavePath, "-frames:v", "1", still])
                   { RedirectStandardError = true })!)
                await grab.WaitForExitAsync();
            using var first = SKBitmap.Decode(still);
            // Ink means dark in all three channels; blank panels give none, so only the panel
            // number can make ink.
            int ink = first.Pixels.Count(p => p.Red < 128 && p.Green < 128 && p.Blue < 128);
            Assert.Equal(numbered, ink > 0);
        }
        finally { FilesJob.Stop(window); }
    }

    // The story sheet from the storyboard panel: as PNG, one numbered A4 page per twelve panels; with a .pdf
    // name, one PDF holding every page.
    [AvaloniaFact]
    public async Task ExportStorySheet_PngPagesNumbered_OrOnePdfOfEveryPage()
    {
        var (window, vm, picker) = Start(1);
        try
        {
            // Thirteen panels at twelve per page make two pages.
            Panels(vm, 13);
            Assert.Equal(2, StorySheetRenderer.PageCount(vm.Project));
            var folder = Folder();
            picker.SavePath = Path.Combine(folder, "board");

            var png = await Run(window, () => vm.Story.ExportSheetCommand.ExecuteAsync(null));

            var path = picker.SavePath + ".png";
            Assert.Equal((Loc.T("story.sheet.exported.title"), Loc.F("story.sheet.exported.body", 2, path)), Assert.Single(png.Messages));
            // PNG pages are written as the chosen name plus "-N", numbered from 1; the name itself
            // is not written.
            Assert.Equal(["board-1.png", "board-2.png"], Directory.GetFiles(folder).Select(Path.GetFileName).Order().ToArray());
            using (var page = SKBitmap.Decode(Path.Combine(folder, "board-2.png")))
                Assert.Equal((StorySheetRenderer.PageWidth, StorySheetRenderer.PageHeight), (page.Width, page.Height));

            picker.SavePath = Path.Combine(folder, "board.pdf");
            var pdf = await Run(window, () => vm.Story.ExportSheetCommand.ExecuteAsync(null));

            Assert.Equal(Loc.F("story.sheet.exported.body", 2, picker.SavePath), Assert.Single(pdf.Messages).Body);
            // Latin1 maps each byte to one character, so binary content in the PDF cannot break
            // the text search.
            var text = Encoding.Latin1.GetString(await File.ReadAllBytesAsync(picker.SavePath));
            Assert.StartsWith("%PDF-", text);
            // \b keeps "/Type /Pages", the page tree, out of the count.
            Assert.Equal(2, Regex.Matches(text, @"/Type\s*/Page\b").Count);
        }
        finally { FilesJob.Stop(window); }
    }

    // The mistakes: with no panel the storyboard exports ask nothing; a sheet saved into a folder that has
    // gone says it could not be saved.
    [AvaloniaFact]
    public async Task StoryExports_WithNoPanel_AskNothing_ASheetIntoAGoneFolder_SaysItCouldNotSave()
    {
        var (window, vm, picker) = Start(1);
        try
        {
            picker.SavePath = Path.Combine(MissingFolder(), "board.png");
            var none = await Run(window, () => vm.Story.ExportAnimaticCommand.ExecuteAsync(null));
            none.Messages.AddRange((await Run(window, () => vm.Story.ExportSheetCommand.ExecuteAsync(null))).Messages);
            // With no panel neither export shows a message, nor asks for a path.
            Assert.Empty(none.Messages);
            Assert.Equal(0, picker.Asked);

            Panels(vm, 1);
            var shown = await Run(window, () => vm.Story.ExportSheetCommand.ExecuteAsync(null));

            var (title, body) = Assert.Single(shown.Messages);
            Assert.Equal(Loc.T("file.error.title"), title);
            Assert.StartsWith(Loc.F("story.sheet.error", "").TrimEnd(), body);
            // The failed save does not create the missing folder.
            Assert.False(Directory.Exists(Path.GetDirectoryName(picker.SavePath)));
        }
        finally { FilesJob.Stop(window); }
    }
}
