/*
 * Drives the vector and audio imports end to end. SVG bytes go through VectorImport.Read into a
 * document of items with subpaths, fills, strokes and warning counts. VectorLayers.Import or
 * VectorStrokes.From then turns that document into project layers or strokes. Audio is decoded by
 * AudioDecoder with a real ffmpeg into a cache folder, then AudioImport.Place puts the clip on an
 * AudioTimeline. The audio tests rely on the Ffmpeg and MonoWav helpers and are skipped when no
 * ffmpeg is found.
 */
using System.Numerics;
using System.Text;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Audio;
using AppAnimation2d.Core.Import;
using AppAnimation2d.Core.Video;

namespace AppAnimation2d.Tests;

// Jobs: File > Import > Vector (MainViewModel.ImportVectors: VectorImport.Read, then VectorLayers.Import)
// and the audio import (MainViewModel.ImportAudioAsync: AudioDecoder.DecodeAsync, then AudioImport.Place).
public class ImportTests
{
    private const string Svg = """
        <svg xmlns="http://www.w3.org/2000/svg" width="200" height="100" viewBox="0 0 100 50">
          <defs>
            <linearGradient id="g"><stop offset="0" stop-color="#ff0000"/><stop offset="100%" stop-color="#0000ff"/></linearGradient>
          </defs>
          <g transform="translate(10,5)">
            <path d="M0 0 L20 0 L20 10 Z" fill="url(#g)" transform="scale(2)"/>
          </g>
        </svg>
        """;

    [Fact]
    public void Svg_ReadsTheShape_PlacedByItsTransforms_FilledWithTheGradientsMiddle()
    {
        var doc = VectorImport.Read(Encoding.UTF8.GetBytes(Svg));

        Assert.Equal((200f, 100f), (doc.Width, doc.Height));
        var item = Assert.Single(doc.Items);
        var path = Assert.Single(item.Subpaths);
        // scale(2), then translate(10,5), then the viewBox doubled onto 200x100.
        Assert.Equal(new Vector2(20, 10), path.Start);
        // (20,0) becomes (40,0), then (50,5), then (100,10); (20,10) becomes (40,20), then
        // (50,25), then (100,50). The closing Z adds no segment, only the Closed flag.
        Assert.Equal([new Vector2(100, 10), new Vector2(100, 50)], path.Segments.Select(s => s.End));
        Assert.True(path.Closed);
        // Red 0xFF0000 and blue 0x0000FF meet halfway at 0x80 in red and blue, with full alpha in
        // the top byte: the gradient is read as one flat colour and counted once under the
        // Gradient warning.
        Assert.Equal(0xFF800080u, item.Fill);
        Assert.Null(item.Stroke);
        Assert.Equal(1, doc.Warnings[VectorWarning.Gradient]);

        var project = new AnimationProject();
        // The namer gets the item's own name or null, plus an index; the single item makes one
        // layer holding one stroke.
        var result = VectorLayers.Import(project, doc, 0, (name, i) => name ?? $"Vector {i}");
        Assert.Single(result.Layers);
        Assert.Equal(1, result.Strokes);
        Assert.Contains(result.Layers[0], project.Layers);
    }

    [Theory]
    [InlineData("a plain text file", VectorImportError.NotVector)]
    [InlineData("%!PS-Adobe-3.0 EPSF-3.0\n%%BoundingBox: 0 0 10 10", VectorImportError.Eps)]
    [InlineData("<svg xmlns=\"http://www.w3.org/2000/svg\"><path d=\"M0 0 L5 5\">", VectorImportError.Damaged)]
    [InlineData("<svg xmlns=\"http://www.w3.org/2000/svg\"><rect width=\"0\" height=\"5\"/><text>hi</text></svg>", VectorImportError.Empty)]
    public void Read_ThatIsNotDrawableSvg_GivesTheErrorTheAppShows(string text, VectorImportError error)
    {
        // Each input fails on its own ground: no SVG at all, an EPS header, an unclosed element,
        // and an SVG whose only elements yield no drawable item.
        var thrown = Assert.Throws<VectorImportException>(() => VectorImport.Read(Encoding.UTF8.GetBytes(text)));
        Assert.Equal(error, thrown.Error);
    }

    [Theory]
    [InlineData("rotate(90)", 0f, 10f)]
    [InlineData("rotate(90 10 0)", 10f, 0f)]
    [InlineData("translate(5) scale(3 2)", 35f, 0f)]
    [InlineData("matrix(1 0 0 1 -4 7)", 6f, 7f)]
    [InlineData("skewX(45)", 10f, 0f)]
    public void Svg_Transforms_MoveThePointAsABrowserDoes(string transform, float x, float y)
    {
        // The point (10,0) under each transform: rotate(90) gives (0,10); rotating about (10,0)
        // leaves it in place; scale(3 2) acts first, giving (30,0), then translate(5) gives
        // (35,0); the matrix adds (-4,7); skewX(45) adds y·tan 45 = 0 to x.
        var svg = $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"100\" height=\"100\">"
                  + $"<path d=\"M10 0 L10 10\" stroke=\"black\" transform=\"{transform}\"/></svg>";

        var start = Assert.Single(Assert.Single(VectorImport.Read(Encoding.UTF8.GetBytes(svg)).Items).Subpaths).Start;

        Assert.Equal(x, start.X, 3);
        Assert.Equal(y, start.Y, 3);
    }

    [Fact]
    public async Task Audio_MonoWav_DecodesThroughFfmpeg_AtTheSameLevelOnBothSides_AndIsPlaced()
    {
        var ffmpeg = await Ffmpeg();
        var folder = Directory.CreateTempSubdirectory("audio-cache").FullName;
        var decoder = new AudioDecoder(new ProcessRunner(), new AudioCache(folder));
        // 4800 frames at 48 kHz is a tenth of a second of mono at half level.
        var asset = new AudioAsset(Guid.NewGuid(), "voice.wav", "WAV", MonoWav(4800, 0.5f));

        var decoded = await decoder.DecodeAsync(asset, ffmpeg, TestContext.Current.CancellationToken);

        Assert.Equal(4800, decoded.Frames);
        Assert.Equal(4800, asset.LengthSamples);
        using (var pcm = new PcmFileSource(decoded.PcmPath))
        {
            var frame = new float[2];
            // Frame 2400 is the middle. The mono source comes back with two channels, each near
            // 16383/32767 ≈ 0.5.
            pcm.Read(2400, frame);
            Assert.Equal(0.5f, frame[0], 2);
            Assert.Equal(0.5f, frame[1], 2);
        }
        // Only the decode and its peaks stay in the cache.
        Assert.Equal([AudioCache.PcmName, AudioCache.PeaksName],
            Directory.GetFiles(Path.GetDirectoryName(decoded.PcmPath)!).Select(Path.GetFileName).Order());
        // A second asset with a new id and name but the same bytes still gets a cached result.
        Assert.NotNull(decoder.TryCached(new AudioAsset(Guid.NewGuid(), "again", "wav", asset.Data)));

        var timeline = new AudioTimeline(new History());
        timeline.AddAsset(asset);
        // Placed at sample 100, the clip keeps the asset's 4800-sample length, and the timeline
        // ends with one track, of kind Dialogue.
        var clip = AudioImport.Place(timeline, asset, "voice.wav", 100);
        Assert.Equal((100L, 4800L), (clip.Start, clip.Length));
        Assert.Equal(AudioTrackKind.Dialogue, Assert.Single(timeline.Tracks).Kind);
    }

    [Fact]
    public async Task Audio_FileFfmpegCannotRead_FailsAsDecodeFailed_AndLeavesNothingBehind()
    {
        var ffmpeg = await Ffmpeg();
        var folder = Directory.CreateTempSubdirectory("audio-cache").FullName;
        var decoder = new AudioDecoder(new ProcessRunner(), new AudioCache(folder));
        var asset = new AudioAsset(Guid.NewGuid(), "broken.wav", ".wav", Encoding.ASCII.GetBytes("not audio at all"));

        var thrown = await Assert.ThrowsAsync<FfmpegException>(() => decoder.DecodeAsync(asset, ffmpeg, TestContext.Current.CancellationToken));

        Assert.Equal(FfmpegFailure.DecodeFailed, thrown.Failure);
        // After the failure, neither the cache folder nor any subfolder holds a file.
        Assert.Empty(Directory.GetFiles(folder, "*", SearchOption.AllDirectories));
    }

    /// <summary>The ffmpeg the App would find; the test is skipped on a machine without one.</summary>
    internal static async Task<string> Ffmpeg()
    {
        var location = await new FfmpegLocator(new ProcessRunner()).LocateAsync(FfmpegSearch.FromSystem());
        // A null location marks the test skipped rather than failed, so the return below is
        // reached only with a path.
        Assert.SkipWhen(location is null, "No ffmpeg on this machine.");
        return location!.Path;
    }

    /// <summary>A 48 kHz 16-bit mono WAV holding one level throughout.</summary>
    internal static byte[] MonoWav(int frames, float level)
    {
        using var stream = new MemoryStream();
        using var w = new BinaryWriter(stream);
        w.Write("RIFF"u8);
        // The RIFF size counts the 36 header bytes after this field plus the data: for 4800
        // frames, 36 + 9600 = 9636.
        w.Write(36 + frames * 2);
        w.Write("WAVEfmt "u8);
        // The fmt chunk is 16 bytes: format 1 (integer PCM), one channel, 48000 Hz, byte rate
        // 96000, block align 2, 16 bits.
        w.Write(16);
        w.Write((short)1);
        w.Write((short)1);
        w.Write(48000);
        w.Write(48000 * 2);
        w.Write((short)2);
        w.Write((short)16);
        w.Write("data"u8);
        w.Write(frames * 2);
        // Each sample is the level scaled to 16 bits and truncated: 0.5 gives 16383.
        for (var i = 0; i < frames; i++) w.Write((short)(level * 32767));
        w.Flush();
        return stream.ToArray();
    }

    [Fact]
    public void Svg_APathFilledAndStroked_KeepsItsOutlineOverTheFill()
    {
        var svg = "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"100\" height=\"100\">"
                  + "<path d=\"M10 10 L90 10 L90 90 Z\" fill=\"#ff0000\" stroke=\"#0000ff\" stroke-width=\"4\"/></svg>";
        var item = Assert.Single(VectorImport.Read(Encoding.UTF8.GetBytes(svg)).Items);
        // Under the identity transform, the item's one subpath becomes a single stroke carrying
        // both the blue outline and the red fill.
        var stroke = Assert.Single(VectorStrokes.From(item, Matrix3x2.Identity));
        Assert.True(stroke.Fill);
        Assert.True(stroke.Outline);
        Assert.Equal(0xFF0000FFu, stroke.Color);
        Assert.Equal(0xFFFF0000u, stroke.FillColor);
    }
}
