/*
 * Drives the audio features end to end through a fresh MainViewModel. A generated WAV of four tone
 * bursts is decoded into the shared on-disk cache and then imported, and each view-model test
 * works on the resulting single track and clip through the audio inspector. Bursts and ImportAsync
 * must run in that order, because the import takes the decode that the helper already put in the
 * cache. Two plain tests check AudioTransport's declick on raw blocks and AudioTakes' choice of
 * track, with no view model. Every view-model test disposes its model at the end.
 */
using Avalonia.Headless.XUnit;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Services;
using AppAnimation2d.App.ViewModels;
using AppAnimation2d.Core.Audio;
using AppAnimation2d.Core.Video;

namespace AppAnimation2d.Tests;

// Jobs: import audio (Ctrl+Shift+A), record a take (Shift+R), track mixing, hearing the sound, the audio
// inspector's clip edits and lip sync; each through MainViewModel as the App makes it and the inspector it shows.
public class AudioJobTests
{
    /// <summary>
    /// Sample rate in Hz for the generated WAV, also used to turn sample counts into seconds in the
    /// asserts: 48000 samples make one second.
    /// </summary>
    private const int Rate = 48000;

    /// <summary>Half a second of silence, four 0.25-level bursts of 440 Hz a third of a second apart,
    /// half a second of silence: 2.33 s of 48 kHz 16-bit mono.</summary>
    private static byte[] Bursts()
    {
        // 48000 * 7 / 3 is 112000 samples (2.33 s); multiplying before dividing keeps the integer
        // result exact. The array starts all zero, so only the bursts need writing.
        var samples = new float[Rate * 7 / 3];
        for (var beat = 0; beat < 4; beat++)
        {
            // The bursts start at 0.5 s and then every third of a second: samples 24000, 40000,
            // 56000 and 72000.
            var start = Rate / 2 + beat * Rate / 3;
            // Each burst lasts Rate / 6 = 8000 samples (1/6 s), so the last one ends at sample
            // 80000 (about 1.67 s) and the rest stays silent up to 112000.
            for (var i = 0; i < Rate / 6; i++)
                samples[start + i] = 0.25f * MathF.Sin(2 * MathF.PI * 440 * i / Rate);
        }
        using var stream = new MemoryStream();
        // BinaryWriter writes little-endian, which is the byte order the RIFF/WAVE header fields
        // need.
        using var w = new BinaryWriter(stream);
        w.Write("RIFF"u8);
        // The RIFF size counts everything after this field: 36 header bytes plus 2 bytes per
        // sample, so 224036 for 112000 samples.
        w.Write(36 + samples.Length * 2);
        w.Write("WAVEfmt "u8);
        // The fmt chunk is 16 bytes for plain PCM, followed by format tag 1 (PCM) and one channel.
        w.Write(16);
        w.Write((short)1);
        w.Write((short)1);
        w.Write(Rate);
        // Byte rate is the sample rate times the 2-byte block: 96000 bytes per second.
        w.Write(Rate * 2);
        w.Write((short)2);
        w.Write((short)16);
        w.Write("data"u8);
        // The data chunk holds 224000 bytes, 2 per mono sample.
        w.Write(samples.Length * 2);
        // Each float is scaled by 32767 and truncated to a short, so the 0.25 peak becomes about
        // 8191.
        foreach (var s in samples) w.Write((short)(s * short.MaxValue));
        // Flushing before ToArray makes sure every buffered byte has reached the memory stream.
        w.Flush();
        return stream.ToArray();
    }

    /// <summary>Imports the file as Ctrl+Shift+A does once its dialog answers. Headless there is no main
    /// window to own the decode's progress window, so the program's own decoder fills the program's cache
    /// first (the cache is keyed by content); the import then takes the decode from there.</summary>
    private static async Task<(AudioTrack Track, AudioClip Clip)> ImportAsync(MainViewModel vm, byte[] wav)
    {
        var ffmpeg = await ImportTests.Ffmpeg();
        // This is the same cache root that the import test later rebuilds to find the peaks file,
        // so the decode and the import share one folder.
        var cache = new AudioCache(AudioCache.DefaultRoot(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)));
        // A throwaway Guid and name are enough here, because only the bytes decide where the
        // decode lands in the cache.
        await new AudioDecoder(new ProcessRunner(), cache)
            .DecodeAsync(new AudioAsset(Guid.NewGuid(), "voice", ".wav", wav), ffmpeg, TestContext.Current.CancellationToken);

        await vm.ImportAudioAsync([new AudioFileData("voice", ".wav", wav)]);

        // Assert.Single fails on zero or several tracks or clips, so the returned pair is the
        // import's only track and clip.
        var track = Assert.Single(vm.Project.Audio.Tracks);
        return (track, Assert.Single(track.Clips));
    }

    [AvaloniaFact]
    public async Task ImportAudio_PlacesADialogueClipAtThePlayhead_WithItsPeaksCached()
    {
        var vm = new MainViewModel();
        // The playhead is set before the import, so the clip should start at frame 6 converted to
        // samples at the project's authoring rate.
        vm.CurrentFrame = 6;

        var (track, clip) = await ImportAsync(vm, Bursts());

        Assert.Equal(AudioTrackKind.Dialogue, track.Kind);
        Assert.Equal(AudioTime.FrameToSample(6, vm.Project.AuthorFps), clip.Start);
        // The full 112000 samples arrive: the import does not trim the sound.
        Assert.Equal(Rate * 7 / 3, clip.Length);
        Assert.Same(track, Assert.Single(vm.AudioRows).Track);
        Assert.True(vm.HasAudioRows);
        var asset = Assert.Single(vm.Project.Audio.Assets);
        Assert.Equal(clip.AssetId, asset.Id);
        // The cache path is rebuilt as ImportAsync builds it and keyed by the stored asset's
        // bytes; a peaks file there shows the import cached the waveform.
        var folder = new AudioCache(AudioCache.DefaultRoot(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)))
            .FolderFor(AudioCache.KeyFor(asset.Data));
        Assert.True(File.Exists(Path.Combine(folder, AudioCache.PeaksName)));
        vm.Dispose();
    }

    [AvaloniaFact]
    public async Task RecordVoice_ATakeTooShort_OrNoDevice_KeepsNothingAndSaysWhy()
    {
        var vm = new MainViewModel();

        // The first toggle starts a take only if recording could begin; when it did not start, the
        // second toggle is skipped.
        await vm.ToggleRecordingCommand.ExecuteAsync(null);
        if (vm.IsRecording)
            await vm.ToggleRecordingCommand.ExecuteAsync(null);       // stopped at once: under 0.2 s

        Assert.False(vm.IsRecording);
        Assert.False(vm.IsPlaying);
        Assert.Empty(vm.Project.Audio.Tracks);
        // The expected note depends on whether an output device is available: "record.empty" when
        // there is one, "record.nomic" otherwise.
        Assert.Equal(Loc.T(AudioOutputService.Shared.IsAvailable ? "record.empty" : "record.nomic"), vm.StatusNote);
        vm.Dispose();
    }

    [AvaloniaFact]
    public async Task TrackMixing_FromTheInspector_NamesMutesPansLocks_FitsTheAnimation_AndRemovesTheTrack()
    {
        var vm = new MainViewModel();
        var (track, _) = await ImportAsync(vm, Bursts());
        // Selecting the track, not a clip, is what turns the inspector into its track form.
        vm.SelectAudioTrack(track);
        var inspector = vm.AudioInspector;
        Assert.True(inspector.IsTrack);

        inspector.TrackName = "Voice";
        // KindIndex takes the enum's integer value.
        inspector.KindIndex = (int)AudioTrackKind.Music;
        // A pan of -89 percent should be stored as -0.89, which is checked to 3 decimals.
        inspector.PanPercent = -89;
        inspector.Muted = true;
        inspector.Solo = true;
        // The check below expects exactly -6f, so the inspector's volume setter turns -6.04 into
        // -6.
        inspector.TrackVolumeDb = -6.04;

        Assert.Equal(("Voice", AudioTrackKind.Music), (track.Name, track.Kind));
        Assert.Equal(-0.89f, track.Mix.Pan, 3);
        Assert.Equal(-6f, track.Mix.VolumeDb);
        Assert.True(track.Mix.Muted && track.Mix.Solo);
        // The timeline row shows the track's new name and its mute state.
        Assert.Equal("Voice", vm.AudioRows[0].Track.Name);
        Assert.True(vm.AudioRows[0].IsMuted);

        // A locked track keeps its clips as they are.
        inspector.Locked = true;
        // The split falls at frame 12, inside the clip that starts at 0, yet the locked track
        // still holds a single clip.
        vm.SelectAudioClip(track, track.Clips[0]);
        vm.CurrentFrame = 12;
        vm.AudioInspector.SplitClipCommand.Execute(null);
        Assert.Single(track.Clips);

        // 2.33 s at the project's rate is more frames than the animation has: it grows to fit, never shrinks.
        vm.SelectAudioTrack(track);
        // Frames needed is the track end in samples times fps over the rate, rounded up. For
        // example, at 24 fps, 112000 * 24 / 48000 gives 56 frames.
        var needed = (int)Math.Ceiling(track.End * (double)vm.Project.AuthorFps / Rate);
        Assert.True(needed > vm.Project.FrameCount);
        inspector.FitAnimationCommand.Execute(null);
        Assert.Equal(needed, vm.Project.FrameCount);
        // After the frame count is raised 10 past what the sound needs, fitting again leaves it
        // there, which shows that fitting never shrinks.
        vm.Project.SetFrameCount(needed + 10);
        inspector.FitAnimationCommand.Execute(null);
        Assert.Equal(needed + 10, vm.Project.FrameCount);

        // Removing the track also clears the selection and the timeline rows.
        inspector.RemoveTrackCommand.Execute(null);
        Assert.Empty(vm.Project.Audio.Tracks);
        Assert.Null(vm.AudioSelection);
        Assert.False(vm.HasAudioRows);
        vm.Dispose();
    }

    [AvaloniaFact]
    public async Task HearSound_PlaybackRunsOnTheSound_AtTheMonitorVolume_AndStoppingClearsTheMeters()
    {
        var vm = new MainViewModel();
        await ImportAsync(vm, Bursts());
        var preferences = new PreferencesViewModel();

        // MonitorVolume is a percentage: 40 becomes a gain of 0.4 on the shared transport and 0.4
        // in the saved settings.
        preferences.MonitorVolume = 40;
        Assert.Equal(0.4f, AudioOutputService.Shared.Transport.MonitorGain, 3);
        Assert.Equal(0.4, SettingsService.Current.MonitorVolume, 3);

        vm.IsPlaying = true;
        // Playback runs until the playhead has passed frame 3.
        await ServiceStandIns.Until(() => vm.CurrentFrame >= 3);
        if (AudioOutputService.Shared.IsAvailable)
            Assert.True(AudioOutputService.Shared.Transport.Position().played > 0);   // the device is the clock
        vm.IsPlaying = false;

        // Stopping playback resets the row's meter to zero.
        Assert.Equal(0, vm.AudioRows[0].MeterLevel);
        // The volume goes back to 100 so that the shared transport and settings are not left at 40
        // percent.
        preferences.MonitorVolume = 100;
        preferences.Dispose();
        vm.Dispose();
    }

    [AvaloniaFact]
    public async Task Inspector_Normalize_TrimSilence_SplitAtThePlayhead_MarkBeats_Loudness()
    {
        var vm = new MainViewModel();
        var (track, clip) = await ImportAsync(vm, Bursts());
        vm.SelectAudioClip(track, clip);
        var inspector = vm.AudioInspector;

        // A 0.25 peak sits at 20·log10(0.25) ≈ -12.04 dBFS, so reaching -1 dBFS takes about +11.04
        // dB; the check compares with 0 decimals.
        await inspector.NormalizeCommand.ExecuteAsync(null);
        // A 0.25 peak brought to -1 dBFS: +11 dB.
        Assert.Equal(11f, track.Clips[0].GainDb, 0);

        await inspector.TrimSilenceCommand.ExecuteAsync(null);
        var trimmed = track.Clips[0];
        // The sound runs from 0.5 s to 1.67 s; what is cut goes in whole analysis chunks, with a short pad.
        Assert.InRange(trimmed.SourceIn, Rate * 3 / 10, Rate / 2);
        Assert.InRange(trimmed.Length, Rate * 7 / 6, Rate * 7 / 6 + Rate * 4 / 10);
        // The clip start moves by as much as was cut from the source, so the sound keeps its place
        // in time.
        Assert.Equal(clip.Start + trimmed.SourceIn, trimmed.Start);

        // The playhead is put at the middle sample of the trimmed clip, converted to a frame, so
        // both halves are non-empty.
        vm.CurrentFrame = AudioTime.SampleToFrame(trimmed.Start + trimmed.Length / 2, vm.Project.AuthorFps);
        inspector.SplitClipCommand.Execute(null);
        Assert.Equal(2, track.Clips.Count);
        // Splitting keeps the total length.
        Assert.Equal(trimmed.Length, track.Clips[0].Length + track.Clips[1].Length);
        Assert.Same(track.Clips[1], vm.AudioSelection?.Clip);                 // the right half is selected

        // Beats are marked on the left half after the selection moves back to it.
        vm.SelectAudioClip(track, track.Clips[0]);
        await vm.AudioInspector.MarkBeatsCommand.ExecuteAsync(null);
        Assert.NotEmpty(vm.Project.Audio.Markers);
        Assert.All(vm.Project.Audio.Markers, m => Assert.Equal(Loc.T("marker.beat"), m.Name));

        vm.SelectAudioMaster();
        await vm.AudioInspector.MeasureLoudnessCommand.ExecuteAsync(null);
        // Measuring the master replaces the unknown-loudness text with a reading, and applying the
        // first target then moves MasterDb away from 0.
        Assert.NotEqual(Loc.T("audio.loudness.unknown"), vm.AudioInspector.LoudnessText);
        await vm.AudioInspector.Targets[0].ApplyCommand.ExecuteAsync(null);    // YouTube, -14 LUFS
        Assert.NotEqual(0f, vm.Project.Audio.MasterDb);
        vm.Dispose();
    }

    [AvaloniaFact]
    public async Task LipSync_BuildsFromTheTypedTextAndTheSpeech_NeedsAMouthLayerToApply_AndClears()
    {
        var vm = new MainViewModel();
        var (track, clip) = await ImportAsync(vm, Bursts());
        vm.SelectAudioClip(track, clip);
        var inspector = vm.AudioInspector;
        Assert.Equal(Loc.T("lips.none"), inspector.LipsSummary);

        // The typed text, with its accents and punctuation, is used together with the speech to
        // build the mouth shapes.
        inspector.LipText = "Hola, mamá. Bebo agua.";
        await inspector.BuildLipsCommand.ExecuteAsync(null);

        var lips = track.Clips[0].Lips;
        Assert.NotNull(lips);
        // At least one shape has the mouth open, so the build placed shapes from the bursts.
        Assert.Contains(lips.Shapes, s => s.Mouth != Mouth.Closed);
        Assert.NotEqual(Loc.T("lips.none"), inspector.LipsSummary);
        // The new project's one layer has a single drawing: no mouth layer to apply to.
        Assert.False(inspector.HasMouthLayers);
        Assert.False(inspector.CanApplyLips);

        inspector.ClearLipsCommand.Execute(null);
        Assert.Null(track.Clips[0].Lips);
        vm.Dispose();
    }

    [Fact]
    public void Transport_InBlocksShorterThanTheDeclick_RampsInAndFadesOutWithoutAJump()
    {
        // The timeline is built on its own History, with no view model.
        var timeline = new AudioTimeline(new AppAnimation2d.Core.History());
        // The asset has no bytes; the mix plan reads samples from the source that the lambda
        // returns for every asset.
        var asset = timeline.AddAsset(new AudioAsset(Guid.NewGuid(), "tone", "wav", []));
        // A steady 0.5 level for 2 s, so any step in the ramp shows up as a jump between
        // neighbouring samples.
        var source = new PcmMemorySource(Enumerable.Repeat(0.5f, 2 * Rate).ToArray());
        timeline.AddClip(timeline.AddTrack("tone", AudioTrackKind.Music), new AudioClip(asset.Id, 0, 0, Rate, 0f));
        var transport = new AudioTransport { Plan = AudioMixPlan.ForExport(timeline, _ => source) };
        var heard = new List<float>();
        // 128 floats read as 64 interleaved stereo frames; Fill keeps every other value, the first
        // channel of each frame.
        var block = new float[2 * 64];
        void Fill(int blocks)
        {
            for (var b = 0; b < blocks; b++)
            {
                transport.Fill(block);
                for (var i = 0; i < block.Length; i += 2) heard.Add(block[i]);
            }
        }

        transport.Play(new AudioLoop(0, 0, Rate, Loop: false));
        // Ten blocks (640 frames) of playback, then ten more after Stop for the fade to finish.
        Fill(10);
        transport.Stop();
        Fill(10);

        // Every step between neighbours must stay under 0.01, so reaching 0.5 or falling from it
        // takes at least 50 samples each way.
        for (var i = 1; i < heard.Count; i++)
            Assert.True(MathF.Abs(heard[i] - heard[i - 1]) < 0.01f, $"a jump at frame {i}");
        // The last sample heard is exactly zero: the fade ended within the 640 frames after Stop.
        Assert.Equal(0f, heard[^1]);
    }

    [Fact]
    public void RecordVoice_ATakeSkipsATrackWhoseNameOnlyBeginsWithTheTakesName()
    {
        var timeline = new AudioTimeline(new AppAnimation2d.Core.History());
        // The existing track's name only begins with "Takes", so TrackFor must not reuse it and
        // makes a track named exactly "Takes".
        var other = timeline.AddTrack("Takes old", AudioTrackKind.Dialogue);
        var track = AudioTakes.TrackFor(timeline, "Takes", 0, 100);
        Assert.NotSame(other, track);
        Assert.Equal("Takes", track.Name);
    }
}
