/*
 * Runs each exporter directly, without the window, on a small project and reads the result back
 * with SkiaSharp, System.Text.Json or ffprobe. ThreeFrames builds the common input: a red bar that
 * moves 100 sheet px lower on each frame, so a test can tell which frame it decoded by the height
 * of the red. AssertRed is the shared pixel check. The MP4 test needs ffmpeg at a fixed path and
 * ffprobe on the PATH, which Probe calls.
 */
using System.Diagnostics;
using System.Text.Json;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Video;
using AppAnimation2d.Rendering;
using SkiaSharp;

namespace AppAnimation2d.Tests;

// Jobs: the exports of the File menu and of the export dialog, through the exporters as the App calls them
// (ProjectService.ExportGifAsync / ExportSequenceAsync / EncodeAsync, ExportDialogViewModel's DeliveryExporter
// jobs, ProjectService.ExportStorySheetAsync).
public class ExportTests
{
    private const uint Red = 0xFFFF0000;

    /// <summary>Three frames on a 1920×1080 sheet: a thick red bar across the middle, 100 px lower each frame.</summary>
    private static AnimationProject ThreeFrames()
    {
        // AuthorFps and OutputFps are equal, so each authored frame gives exactly one output
        // frame.
        var project = new AnimationProject { Name = "bars", AuthorFps = 12, OutputFps = 12 };
        project.SetFrameCount(3);
        for (var frame = 0; frame < 3; frame++)
        {
            var stroke = new Stroke(Red, 60f, false);
            // With points every 40 px from x 200 to 1720, the 60 px wide stroke covers the centre
            // column (x 960) that the tests sample.
            for (var x = 200; x <= 1720; x += 40) stroke.Add(new StrokePoint(x, 540 + 100 * frame));
            stroke.Seal();
            project.Layers[0].Cel(frame).Add(stroke);
        }
        return project;
    }

    private static void AssertRed(SKColor pixel) =>
        Assert.True(pixel.Red > 200 && pixel.Green < 60 && pixel.Blue < 60 && pixel.Alpha > 200, $"expected red, got {pixel}");

    private static string TempFolder() => Directory.CreateTempSubdirectory("export").FullName;

    [Fact]
    public async Task Gif_HoldsEveryFrame_AtTheAskedSize()
    {
        var project = ThreeFrames();
        var bytes = await GifExporter.ExportTimelineAsync(project, 0, project.FrameCount - 1, 960, 540, default, 0);

        using var codec = SKCodec.Create(new MemoryStream(bytes));
        Assert.Equal(3, codec.FrameCount);
        Assert.Equal(new SKSizeI(960, 540), codec.Info.Size);
        using var first = new SKBitmap(codec.Info.WithColorType(SKColorType.Rgba8888));
        Assert.Equal(SKCodecResult.Success, codec.GetPixels(first.Info, first.GetPixels(), new SKCodecOptions(0)));
        // Asking for 960×540 from a 1920×1080 sheet halves both axes, so frame 0's bar at sheet y
        // 540 lands at GIF y 270, and sheet x 960 lands at GIF x 480.
        AssertRed(first.GetPixel(480, 270));
        // The third frame's bar is 200 sheet px (100 GIF px) lower.
        using var third = new SKBitmap(codec.Info.WithColorType(SKColorType.Rgba8888));
        Assert.Equal(SKCodecResult.Success, codec.GetPixels(third.Info, third.GetPixels(), new SKCodecOptions(2)));
        AssertRed(third.GetPixel(480, 370));
        // This checks that frame 2 was redrawn rather than laid over frame 0: the old bar's place
        // must no longer be red.
        Assert.False(third.GetPixel(480, 270).Red > 200 && third.GetPixel(480, 270).Green < 60);
    }

    [Fact]
    public async Task PngSequence_OneNumberedPngPerFrame()
    {
        var project = ThreeFrames();
        var folder = Path.Combine(TempFolder(), SequenceExporter.FolderFor(project.Name));
        var (width, height) = project.OutputSize;

        var written = await SequenceExporter.ExportPngAsync(project, 0, project.FrameCount - 1, width, height, folder, project.Name, TestContext.Current.CancellationToken);

        Assert.Equal(3, written);
        var files = Directory.GetFiles(folder).Select(f => Path.GetFileName(f)).Order().ToArray();
        // Numbering starts at 1 and is padded to four digits, even though the frame indices passed
        // in were 0 to 2.
        Assert.Equal(["bars_0001.png", "bars_0002.png", "bars_0003.png"], files!);
        using var second = SKBitmap.Decode(Path.Combine(folder, files[1]!));
        Assert.Equal(width, second.Width);
        // The sample point assumes output pixels match sheet pixels: the second frame's bar is at
        // 540 + 100 = 640.
        AssertRed(second.GetPixel(960, 640));
    }

    [Fact]
    public async Task SpriteSheet_FromTheExportDialog_PageAndAtlasAgree()
    {
        var project = ThreeFrames();
        var folder = Path.Combine(TempFolder(), "bars_sprites");
        var request = new ExportRequest(ExportFormat.Sprites, 192, 108, FrameRate.Whole(12), 0, 2, folder, BaseName: "bars");

        var exporter = new DeliveryExporter(null, new ProcessRunner());
        await exporter.ExportAsync(project, request, null, null, null, TestContext.Current.CancellationToken);

        using var json = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "bars.json")));
        var frames = json.RootElement.GetProperty("frames");
        Assert.Equal(3, frames.GetArrayLength());
        using var sheet = SKBitmap.Decode(Path.Combine(folder, "bars.png"));
        // Only the area is checked, because the atlas layout is not fixed. The sheet must be big
        // enough for three 192×108 cells.
        Assert.True(sheet.Width * sheet.Height >= 3 * 192 * 108);
        // Each frame sits in its own cell: the bar of frame i is at the middle of cell i, 10 px lower per frame.
        var (x, y) = SpriteSheetOrigin(frames[2]);
        // The frames are a tenth of the sheet size, so frame 2's bar at sheet y 540 + 200 = 740 is
        // at cell y 74, and x 96 is the middle of the 192 px cell.
        AssertRed(sheet.GetPixel(x + 96, y + 74));
    }

    private static (int X, int Y) SpriteSheetOrigin(JsonElement frame)
    {
        var rect = frame.GetProperty("frame");
        return (rect.GetProperty("x").GetInt32(), rect.GetProperty("y").GetInt32());
    }

    [Fact]
    public async Task Mp4_ThroughFfmpeg_HasEveryFrame_AndReportsProgressOnTheWay()
    {
        var ffmpeg = "/usr/bin/ffmpeg";
        Assert.True(File.Exists(ffmpeg), "apt-get install -y ffmpeg");
        var project = ThreeFrames();
        var runner = new ProcessRunner();
        var encoder = await new FfmpegEncoders(runner).ChooseAsync(ffmpeg, TestContext.Current.CancellationToken);
        var path = Path.Combine(TempFolder(), "bars.mp4");
        // The frame rate passed to AutoBitrateKbps matches the project's OutputFps of 12.
        var options = new Mp4ExportOptions(640, 360, project.OutputFps, encoder, Mp4ExportOptions.AutoBitrateKbps(640, 360, 12), path);
        var reports = new List<Mp4Progress>();

        var result = await new Mp4Exporter(ffmpeg, runner).ExportAsync(project, options, new Collect(reports), TestContext.Current.CancellationToken);

        Assert.Equal(3, result.Frames);
        Assert.Equal("3", Probe(path, "-count_frames", "-show_entries", "stream=nb_read_frames"));
        Assert.Equal("640x360", Probe(path, "-show_entries", "stream=width,height", "-of", "csv=s=x:p=0"));
        // ffmpeg's own progress, read while it runs, and the closing report.
        Assert.True(reports.Count >= 2, $"{reports.Count} progress reports");
    }

    private sealed class Collect(List<Mp4Progress> into) : IProgress<Mp4Progress>
    {
        public void Report(Mp4Progress value)
        {
            // Reports are added under a lock on the list, so overlapping Report calls can't
            // corrupt it.
            lock (into) into.Add(value);
        }
    }

    /// <summary>
    /// Probes only the first video stream. Unless the caller passes its own -of, it prints bare CSV
    /// values, so "stream=nb_read_frames" gives "3", and the caller's "csv=s=x:p=0" joins width and
    /// height as "640x360".
    /// </summary>
    private static string Probe(string path, params string[] what)
    {
        var start = new ProcessStartInfo("ffprobe") { RedirectStandardOutput = true };
        foreach (var a in new[] { "-v", "error", "-select_streams", "v:0" }.Concat(what)) start.ArgumentList.Add(a);
        if (!what.Contains("-of")) { start.ArgumentList.Add("-of"); start.ArgumentList.Add("csv=p=0"); }
        start.ArgumentList.Add(path);
        using var process = Process.Start(start)!;
        // Standard output is read to the end before WaitForExit, so ffprobe can't stall on a full
        // pipe.
        var text = process.StandardOutput.ReadToEnd().Trim();
        process.WaitForExit();
        return text;
    }

    [Fact]
    public void StorySheet_RendersToPng_AndToAPdfPagePerSheet()
    {
        var project = ThreeFrames();
        project.Storyboard.Add(12);
        project.Storyboard.Add(12);
        var text = new StorySheetText("bars", "Action", "Dialogue", "Notes", "Page", "s");

        var pages = StorySheetRenderer.PageCount(project);
        Assert.True(pages >= 1);
        using var png = SKBitmap.Decode(StorySheetRenderer.RenderPng(project, 0, text));
        // The sheet is expected in portrait orientation: taller than it is wide.
        Assert.True(png.Width > 0 && png.Height > png.Width);

        // StorySheetPdf.Write has no caller yet: ProjectService.ExportStorySheetAsync writes PNGs only; a
        // PDF choice in its save dialog is where it would join.
        using var pdf = new MemoryStream();
        StorySheetPdf.Write(project, text, pdf);
        var body = System.Text.Encoding.ASCII.GetString(pdf.ToArray());
        Assert.StartsWith("%PDF", body);
        // The \b after Page keeps the page tree's "/Type /Pages" out of the count, so only the
        // page objects are counted. ASCII decoding is enough because the PDF's structure keys are
        // plain ASCII.
        Assert.Equal(pages, System.Text.RegularExpressions.Regex.Matches(body, @"/Type\s*/Page\b").Count);
    }
}
