/*
 * Checks the export pipeline end to end against a real ffmpeg: raw BGRA frames are piped into the
 * arguments built by Mp4Command or VideoCommand through ProcessRunner, and the result is read back
 * with ffprobe or by decoding pixels. A WAV mix from AudioRender.ToWav feeds the audio-bearing
 * cases and is also checked byte by byte on its own. Pure argument-building tests run without
 * ffmpeg. Each encode writes into a fresh temp folder, so tests share no files.
 */
using System.Buffers.Binary;
using System.Text.Json;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Audio;
using AppAnimation2d.Core.Video;

namespace AppAnimation2d.Tests;

// Jobs: File > Export MP4 (ProjectService.EncodeAsync -> Mp4Exporter: FfmpegLocator, FfmpegEncoders.ChooseAsync,
// Mp4Command.Build fed raw frames through ProcessRunner, progress from Mp4ProgressParser) and the export
// dialog's video (DeliveryExporter: the mix to a WAV through AudioRender.ToWav, then VideoCommand.Build).
public class VideoCommandTests
{
    /// <summary>
    /// Every raw input holds Width*Height*4*Frames bytes (32*24*4*5 = 15360), and the probe
    /// assertions expect exactly Frames ("5") frames out.
    /// </summary>
    private const int Width = 32, Height = 24, Frames = 5;

    [Fact]
    public async Task Mp4_TinyEncode_AsTheAppRunsIt_HoldsEveryFrame_AndReportsProgress()
    {
        // Encoder choice goes through ChooseAsync as the app does, so this may pick a hardware
        // encoder where one works.
        var ffmpeg = await ImportTests.Ffmpeg();
        var runner = new ProcessRunner();
        var encoder = await new FfmpegEncoders(runner).ChooseAsync(ffmpeg, TestContext.Current.CancellationToken);
        var path = Path.Combine(Directory.CreateTempSubdirectory("mp4").FullName, "out.mp4");
        var options = new Mp4ExportOptions(Width, Height, 10, encoder,
            Mp4ExportOptions.AutoBitrateKbps(Width, Height, 10), path);
        var reports = new List<Mp4Progress>();
        // The parser knows the total of 5 frames so it can turn ffmpeg's frame count into a
        // fraction; Feed is handed to the process spec as the output callback.
        var parser = new Mp4ProgressParser(Frames, reports.Add);

        var result = await runner.RunAsync(
            new ProcessSpec(ffmpeg, Mp4Command.Build(options), RawFrames(), parser.Feed), TestContext.Current.CancellationToken);

        Assert.True(result.ExitCode == 0, result.Error);
        // Only a report at the final frame with Fraction 1 is required; earlier reports may or may
        // not appear.
        Assert.Contains(reports, r => r.Frames == Frames && r.Fraction == 1);
        // Assert.Single also proves no audio stream was added, since Mp4ExportOptions is given no
        // mix.
        var video = Assert.Single(await Probe(ffmpeg, path));
        Assert.Equal("h264", video.GetProperty("codec_name").GetString());
        Assert.Equal("5", video.GetProperty("nb_read_frames").GetString());
        Assert.Equal((Width, Height), (video.GetProperty("width").GetInt32(), video.GetProperty("height").GetInt32()));
        Assert.Equal("10/1", video.GetProperty("r_frame_rate").GetString());
    }

    [Theory]
    [InlineData(ExportFormat.Mp4, true, "h264", "aac")]
    [InlineData(ExportFormat.WebM, true, "vp9", "opus")]
    [InlineData(ExportFormat.ProRes, true, "prores", "pcm_s24le")]
    [InlineData(ExportFormat.WebM, false, "vp9", null)]
    public async Task Video_EachFormat_EncodesWithItsCodec_AndTheMixWhenThereIsOne(
        ExportFormat format, bool withAudio, string videoCodec, string? audioCodec)
    {
        var ffmpeg = await ImportTests.Ffmpeg();
        var runner = new ProcessRunner();
        var folder = Directory.CreateTempSubdirectory("video").FullName;
        var path = Path.Combine(folder, "out" + ExportFormats.Extension(format));
        string? wav = null;
        if (withAudio)
        {
            // The mix is written beside the output and must be complete and closed before ffmpeg
            // reads it, which the using scope at the end of this block ensures.
            wav = path + ".audio.wav";
            using var file = File.Create(wav);
            // The mix length comes from the 5 video frames at NTSC rate, so audio and video cover
            // the same span.
            AudioRender.ToWav(TwoClipPlan(), AudioRender.VideoFrames(Frames, FrameRate.Ntsc), file, WavFormat.Float32, true, cancellationToken: TestContext.Current.CancellationToken);
        }
        // SoftwareFrom picks from the listed encoders so the test does not depend on a GPU.
        var encoder = FfmpegEncoders.SoftwareFrom(await new FfmpegEncoders(runner).ListAsync(ffmpeg, TestContext.Current.CancellationToken));
        var options = new VideoExportOptions(format, Width, Height, FrameRate.Ntsc, encoder, 500, path, wav);

        var result = await runner.RunAsync(new ProcessSpec(ffmpeg, VideoCommand.Build(options), RawFrames()),
            TestContext.Current.CancellationToken);

        Assert.True(result.ExitCode == 0, result.Error);
        var streams = await Probe(ffmpeg, path);
        var video = streams.Single(s => s.GetProperty("codec_type").GetString() == "video");
        Assert.Equal(videoCodec, video.GetProperty("codec_name").GetString());
        Assert.Equal("5", video.GetProperty("nb_read_frames").GetString());
        // FrameRate.Ntsc must reach ffmpeg as the exact ratio 30000/1001, not a rounded 29.97.
        Assert.Equal("30000/1001", video.GetProperty("r_frame_rate").GetString());
        var audio = streams.Where(s => s.GetProperty("codec_type").GetString() == "audio")
            .Select(s => s.GetProperty("codec_name").GetString()).SingleOrDefault();
        Assert.Equal(audioCodec, audio);
    }

    [Fact]
    public async Task Video_Red_ComesBackRed_WhenDecodedAsItsBt709Tag()
    {
        var ffmpeg = await ImportTests.Ffmpeg();
        var runner = new ProcessRunner();
        var folder = Directory.CreateTempSubdirectory("video").FullName;
        var path = Path.Combine(folder, "out.mp4");
        var encoder = FfmpegEncoders.SoftwareFrom(await new FfmpegEncoders(runner).ListAsync(ffmpeg, TestContext.Current.CancellationToken));
        var red = new byte[Width * Height * 4 * Frames];
        // In BGRA order byte 2 is red and byte 3 alpha; blue and green stay 0, giving opaque pure
        // red.
        for (var i = 0; i < red.Length; i += 4) (red[i + 2], red[i + 3]) = (255, 255);
        var options = new VideoExportOptions(ExportFormat.Mp4, Width, Height, FrameRate.Ntsc, encoder, 500, path, null);

        var result = await runner.RunAsync(new ProcessSpec(ffmpeg, VideoCommand.Build(options), new MemoryStream(red)),
            TestContext.Current.CancellationToken);

        Assert.True(result.ExitCode == 0, result.Error);
        var rgb = Path.Combine(folder, "out.rgb");
        // The first frame is decoded with the BT.709 matrix forced, so a wrong colour tag on
        // encode shows up as shifted colour.
        var decode = await runner.RunAsync(new ProcessSpec(ffmpeg, ["-v", "error", "-i", path, "-frames:v", "1",
            "-vf", "scale=in_color_matrix=bt709", "-f", "rawvideo", "-pix_fmt", "rgb24", rgb]), TestContext.Current.CancellationToken);
        Assert.True(decode.ExitCode == 0, decode.Error);
        // Reads the centre pixel from rgb24 data: (12*32 + 16) * 3 = 1200, three bytes R, G, B.
        var pixel = File.ReadAllBytes(rgb).AsSpan((Height / 2 * Width + Width / 2) * 3, 3).ToArray();
        // The thresholds leave room for YUV rounding while still rejecting a wrong matrix.
        Assert.True(pixel[0] > 240 && pixel[1] < 10 && pixel[2] < 10, string.Join(",", pixel));
    }

    [Theory]
    [InlineData(WavFormat.Float32)]
    [InlineData(WavFormat.Pcm24)]
    public void Mix_TwoClips_ToWav_SumsThemWithGainAndPan_MuteDropsATrack_SoloIsIgnored(WavFormat format)
    {
        using var stream = new MemoryStream();
        // 9600 frames at 48 kHz is 0.2 s, long enough to cover both clips (up to 7200) and
        // trailing silence.
        AudioRender.ToWav(TwoClipPlan(), 9600, stream, format, true, cancellationToken: TestContext.Current.CancellationToken);
        var wav = stream.ToArray();

        var bytes = WavWriter.BytesPerSample(format);
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wav, 0, 4));
        // Standard WAV header fields: format code at 20 (1 integer PCM, 3 IEEE float), channels at
        // 22, sample rate at 24, data size at 40.
        Assert.Equal(format == WavFormat.Pcm24 ? 1 : 3, BinaryPrimitives.ReadInt16LittleEndian(wav.AsSpan(20)));
        Assert.Equal(2, BinaryPrimitives.ReadInt16LittleEndian(wav.AsSpan(22)));
        Assert.Equal(48000, BinaryPrimitives.ReadInt32LittleEndian(wav.AsSpan(24)));
        Assert.Equal(9600 * 2 * bytes, BinaryPrimitives.ReadInt32LittleEndian(wav.AsSpan(40)));
        // The file holds nothing beyond the header and stereo samples, so no extra chunks are
        // written.
        Assert.Equal(WavWriter.HeaderBytes + 9600 * 2 * bytes, wav.Length);

        (float L, float R) At(int frame)
        {
            float Read(int at) => format == WavFormat.Float32
                ? BinaryPrimitives.ReadSingleLittleEndian(wav.AsSpan(at))
                : ((wav[at] | wav[at + 1] << 8 | wav[at + 2] << 16) << 8 >> 8) / 8_388_607f;
            var at = WavWriter.HeaderBytes + frame * 2 * bytes;
            return (Read(at), Read(at + bytes));
        }

        // The first clip alone, both clips, the second alone (panned right), then silence.
        Assert.Equal((0.25f, 0.25f), Round(At(1000)));
        // At 3000 the Effects clip, 0.5 at -6.0206 dB (half amplitude, 0.25), is panned hard right
        // and adds to the Music 0.25 only on the right: (0.25, 0.5).
        Assert.Equal((0.25f, 0.5f), Round(At(3000)));
        Assert.Equal((0f, 0.25f), Round(At(6000)));
        // Past frame 7200 both clips have ended; the muted 0.9 Ambience track never shows, and
        // Music's solo did not silence Effects.
        Assert.Equal((0f, 0f), Round(At(8000)));
    }

    [Theory]
    [InlineData(ExportFormat.Gif, 32)]
    [InlineData(ExportFormat.PngSequence, 32)]
    [InlineData(ExportFormat.Mp4, 1)]
    public void Video_FormatsFfmpegDoesNotMake_OrATooSmallPicture_AreRefused(ExportFormat format, int width)
    {
        // Gif and PNG sequences are not ffmpeg video outputs here, and a width of 1 is too small
        // for Mp4; ThrowsAny also accepts subclasses of ArgumentException.
        var options = new VideoExportOptions(format, width, Height, new FrameRate(24), "libx264", 0, "out");
        Assert.ThrowsAny<ArgumentException>(() => VideoCommand.Build(options));
    }

    [Fact]
    public void Mp4_Vaapi_NamesItsDeviceBeforeTheInput_AndUploadsInsteadOfAPixelFormat()
    {
        // Pure argument building: no ffmpeg is run, and the bitrate given is 0.
        var args = Mp4Command.Build(new Mp4ExportOptions(Width, Height, 24, "h264_vaapi", 0, "out.mp4")).ToList();

        // The VAAPI device must be declared before the input, or the hwupload filter has no device
        // to upload to.
        Assert.True(args.IndexOf("-vaapi_device") < args.IndexOf("-i"));
        Assert.Equal("format=nv12,hwupload", args[args.IndexOf("-vf") + 1]);
        Assert.DoesNotContain("yuv420p", args);
        // With a bitrate of 0, no explicit video bitrate flag is expected.
        Assert.DoesNotContain("-b:v", args);
    }

    [Fact]
    [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public async Task Locator_SkipsAnFfmpegThatDoesNotRun_AndFindsTheNextOne()
    {
        var real = await ImportTests.Ffmpeg();
        var folder = Directory.CreateTempSubdirectory("ffmpeg").FullName;
        var broken = Path.Combine(folder, "ffmpeg");
        // A script that runs but exits 1 stands in for a present but failing ffmpeg at the first
        // place searched.
        File.WriteAllText(broken, "#!/bin/sh\nexit 1\n");
        File.SetUnixFileMode(broken, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var notRunnable = Path.Combine(folder, "plain.txt");
        File.WriteAllText(notRunnable, "text");
        // The text file is offered as one candidate, and the PATH-style list puts the temp folder
        // ahead of the real ffmpeg's folder, so the locator must reject both bad entries first.
        var search = new FfmpegSearch(folder, folder, "linux-x64", "ffmpeg", notRunnable,
            folder + Path.PathSeparator + Path.GetDirectoryName(real), File.Exists);

        var found = await new FfmpegLocator(new ProcessRunner()).LocateAsync(search, TestContext.Current.CancellationToken);

        // The result names the real binary and records that it was found via the path list.
        Assert.Equal(new FfmpegLocation(real, FfmpegSource.Path), found);
    }

    /// <summary>
    /// Rounding to 3 decimals absorbs float and 24-bit quantisation error so exact tuples can be
    /// compared.
    /// </summary>
    private static (float, float) Round((float L, float R) s) => (MathF.Round(s.L, 3), MathF.Round(s.R, 3));

    /// <summary>The export plan of three tracks: a soloed one at 0.25 over frames 0-4800, one panned hard
    /// right at 0.5 -6 dB over 2400-7200, and a muted one that would be loud.</summary>
    private static AudioMixPlan TwoClipPlan()
    {
        var timeline = new AudioTimeline(new History());
        var sources = new Dictionary<Guid, IAudioSource>();
        AudioTrack Track(AudioTrackKind kind, float level, long start, float gainDb, AudioMix mix)
        {
            var asset = timeline.AddAsset(new AudioAsset(Guid.NewGuid(), kind.ToString(), "wav", []));
            // Each source is 2*4800 floats, 4800 stereo frames at a constant level, so any nonzero
            // sample reveals which clips overlap at that frame.
            sources[asset.Id] = new PcmMemorySource(Enumerable.Repeat(level, 2 * 4800).ToArray());
            var track = timeline.AddTrack(kind.ToString(), kind);
            timeline.AddClip(track, new AudioClip(asset.Id, start, 0, 4800, gainDb));
            timeline.SetMix(track, mix);
            return track;
        }

        Track(AudioTrackKind.Music, 0.25f, 0, 0f, AudioMix.Default with { Solo = true });
        Track(AudioTrackKind.Effects, 0.5f, 2400, -6.0206f, AudioMix.Default with { Pan = 1f });
        Track(AudioTrackKind.Ambience, 0.9f, 0, 0f, AudioMix.Default with { Muted = true });
        // Sources are looked up by asset id; an unknown id gives null from GetValueOrDefault.
        return AudioMixPlan.ForExport(timeline, id => sources.GetValueOrDefault(id));
    }

    /// <summary>Five grey BGRA frames, as the renderer streams them into ffmpeg.</summary>
    private static MemoryStream RawFrames() => new(Enumerable.Repeat((byte)0x80, Width * Height * 4 * Frames).ToArray());

    /// <summary>ffprobe's view of the file's streams, frames counted by decoding.</summary>
    private static async Task<List<JsonElement>> Probe(string ffmpeg, string path)
    {
        // ffprobe is expected beside the ffmpeg binary.
        var ffprobe = Path.Combine(Path.GetDirectoryName(ffmpeg)!, "ffprobe");
        var result = await new ProcessRunner().RunAsync(new ProcessSpec(ffprobe,
            ["-v", "error", "-count_frames", "-show_streams", "-of", "json", path]), TestContext.Current.CancellationToken);
        Assert.True(result.ExitCode == 0, result.Error);
        return JsonDocument.Parse(result.Output).RootElement.GetProperty("streams").EnumerateArray().ToList();
    }
}
