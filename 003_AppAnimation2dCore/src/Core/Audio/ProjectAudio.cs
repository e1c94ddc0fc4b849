using System.IO;
using System.IO.Compression;

namespace AppAnimation2d.Core.Audio;

/// <summary>Capture and restore the audio payload carried inside an .app2d file.</summary>
internal static class ProjectAudio
{
    // Per-clip guard against a corrupt or hostile archive.
    private const long MaxAudioBytes = 1024L * 1024 * 1024;

    /// <summary>Snapshot <paramref name="audio"/>, emitting each used asset into <paramref name="files"/>. Null when there is no sound.</summary>
    public static AudioFileData? Capture(AudioTimeline audio, List<ImageFile> files)
    {
        // With no tracks and no markers the file carries no audio section at all, and RestoreAsync
        // treats that null as nothing to restore.
        if (audio.Tracks.Count == 0 && audio.Markers.Count == 0) return null;

        var used = new HashSet<Guid>();
        AudioTrackData[] tracks = new AudioTrackData[audio.Tracks.Count];
        for (int t = 0; t < tracks.Length; t++)
        {
            AudioTrack track = audio.Tracks[t];
            AudioClipData[] clips = new AudioClipData[track.Clips.Count];
            for (int c = 0; c < clips.Length; c++)
            {
                AudioClip clip = track.Clips[c];
                // Only assets that some clip references are written, and the set collapses clips
                // sharing one asset into a single entry.
                used.Add(clip.AssetId);
                LipSyncData? lips = clip.Lips is { } l ? new LipSyncData(l.Text, l.Shapes.ToArray()) : null;
                clips[c] = new AudioClipData(clip.AssetId, clip.Start, clip.SourceIn, clip.Length,
                    clip.GainDb, clip.FadeIn, clip.FadeOut, clip.Envelope?.Points.ToArray(), lips);
            }

            AudioMix mix = track.Mix;
            // Inactive effects are stored as null, which RestoreAsync turns back into
            // TrackEffects.None.
            tracks[t] = new AudioTrackData(track.Name, track.Kind, mix.VolumeDb, mix.Pan, mix.Muted,
                mix.Solo, mix.Locked, clips, mix.DuckDb,
                track.Effects.IsActive ? track.Effects : null);
        }

        return new AudioFileData(CaptureAssets(audio, used, files), tracks, audio.MasterDb,
            audio.Markers.ToArray());
    }

    private static AudioAssetData[] CaptureAssets(AudioTimeline audio, HashSet<Guid> used, List<ImageFile> files)
    {
        // A variant's source is load bearing too: drag the slider back down and the
        // asset has to still be there.
        foreach (Guid id in used.ToArray())
            if (audio.FindAsset(id)?.Variant is { } variant && audio.FindAsset(variant.Origin) is not null)
                used.Add(variant.Origin);

        var list = new List<AudioAssetData>();
        foreach (Guid id in used)
        {
            AudioAsset? asset = audio.FindAsset(id);
            if (asset is null) continue;

            // The entry name is the id as 32 hex digits with no hyphens, plus the asset's
            // extension, so distinct assets never share an entry.
            string entry = $"audio/{id:N}{asset.Extension}";
            list.Add(new AudioAssetData(id, asset.Name, entry, asset.Extension, asset.LengthSamples, asset.Variant));
            files.Add(new ImageFile(entry, asset.Data));
        }

        // Sorting by id makes the asset table's order independent of HashSet enumeration order.
        list.Sort((a, b) => a.Id.CompareTo(b.Id));
        return list.ToArray();
    }

    /// <summary>Rebuild <paramref name="audio"/> from a loaded file.</summary>
    public static async Task RestoreAsync(AudioTimeline audio, AudioFileData? data, ZipArchive zip, CancellationToken cancellationToken)
    {
        if (data is null) return;

        // The stored master level comes from the file, so it is clamped to the track range before
        // being applied.
        audio.ApplyMaster(AudioGain.ClampTrack(data.MasterDb));
        foreach (AudioMarker marker in data.Markers ?? [])
            audio.RestoreMarker(marker with { Name = marker.Name ?? "" });

        // Assets are added before any track, because every clip below is checked against FindAsset
        // and a missing one aborts the load.
        foreach (AudioAssetData entry in data.Assets ?? [])
            audio.AddAsset(await ReadAssetAsync(entry, zip, cancellationToken));

        foreach (AudioTrackData tr in data.Tracks ?? [])
        {
            // A kind this build does not define falls back to Effects rather than failing the
            // load.
            AudioTrackKind kind = Enum.IsDefined(tr.Kind) ? tr.Kind : AudioTrackKind.Effects;
            var track = audio.RestoreTrack(tr.Name ?? "", kind,
                new AudioMix(tr.VolumeDb, tr.Pan, tr.Muted, tr.Solo, tr.Locked, tr.DuckDb),
                tr.Effects ?? TrackEffects.None);

            foreach (AudioClipData c in tr.Clips ?? [])
            {
                if (audio.FindAsset(c.Asset) is null)
                    throw new InvalidDataException("El archivo del proyecto está dañado: un clip apunta a un audio que falta.");

                // An empty envelope array restores as no envelope.
                AudioEnvelope? env = c.Envelope is { Length: > 0 } pts ? new AudioEnvelope(pts) : null;
                // Mouth shapes with undefined values are dropped one by one, and the rest of the
                // lip sync is kept.
                LipSync? lips = c.Lips?.Shapes is { } shapes
                    ? new LipSync(c.Lips.Text ?? "", shapes.Where(v => Enum.IsDefined(v.Mouth)))
                    : null;
                AudioTimeline.RestoreClip(track, new AudioClip(c.Asset, c.Start, c.SourceIn, c.Length,
                    c.GainDb, c.FadeIn, c.FadeOut, env, lips));
            }
        }
    }

    private static async Task<AudioAsset> ReadAssetAsync(AudioAssetData data, ZipArchive zip, CancellationToken cancellationToken)
    {
        ZipArchiveEntry entry = zip.GetEntry(data.Entry)
            ?? throw new InvalidDataException("El archivo del proyecto está dañado: falta un audio.");
        // The 1 GiB cap is below int.MaxValue, which keeps the int cast on the stream size in
        // range.
        if (entry.Length > MaxAudioBytes)
            throw new InvalidDataException("El archivo del proyecto está dañado: un audio es demasiado grande.");

        // Sized from the entry so the common case fills exactly and avoids the doubling copies a blind MemoryStream pays.
        using var output = entry.Length > 0 ? new MemoryStream((int)entry.Length) : new MemoryStream();
        using (Stream input = await entry.OpenAsync(cancellationToken))
            await input.CopyToAsync(output, cancellationToken);

        // A variant is only meaningful against its own origin, so an out of range
        // value can only have come from a bad file and must not reach the resampler.
        AudioVariant? variant = data.Variant is { } v
            ? v with { Speed = AudioStretch.ClampSpeed(v.Speed), Semitones = AudioStretch.ClampSemitones(v.Semitones) }
            : null;
        // Without a stored extension the entry path's own is used, so "audio/<id>.wav" gives
        // ".wav".
        var asset = new AudioAsset(data.Id, data.Name ?? "", data.Extension ?? Path.GetExtension(data.Entry), output.ToArray())
        {
            Variant = variant,
        };
        asset.SetLength(data.Length);
        return asset;
    }
}
