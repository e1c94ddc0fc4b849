/*
 * Internal mutators for tracks, clips and mix settings, with no history of their own. The public
 * edit methods call them first and then record the history step. Every method here raises Changed
 * except the two Restore methods.
 */
namespace AppAnimation2d.Core.Audio;

public sealed partial class AudioTimeline
{
    internal AudioTrack RestoreTrack(string name, AudioTrackKind kind, AudioMix mix, TrackEffects effects)
    {
        // Normalizes mix and effects and appends the track without raising Changed or recording
        // history.
        var track = new AudioTrack(name, kind) { Mix = mix.Normalized(), Effects = effects.Normalized() };
        _tracks.Add(track);
        return track;
    }

    internal static void RestoreClip(AudioTrack track, AudioClip clip) => track.Insert(clip.Normalized());

    /// <summary>
    /// Removing before inserting lets a replacement clip with a new start land in its sorted
    /// position.
    /// </summary>
    internal void SwapClip(AudioTrack track, AudioClip? remove, AudioClip? add)
    {
        if (remove != null)
            track.Remove(remove);
        if (add != null)
            track.Insert(add);
        Changed?.Invoke();
    }

    internal void InsertTrack(int index, AudioTrack track)
    {
        // Out-of-range indexes insert at either end; for example, index 7 with 3 tracks appends.
        _tracks.Insert(Math.Clamp(index, 0, _tracks.Count), track);
        Changed?.Invoke();
    }

    internal void DetachTrack(AudioTrack track)
    {
        _tracks.Remove(track);
        Changed?.Invoke();
    }

    internal void PlaceTrack(AudioTrack track, int index)
    {
        // Removing first makes the index count positions without this track; Changed fires once,
        // through InsertTrack.
        _tracks.Remove(track);
        InsertTrack(index, track);
    }

    internal void ApplyInfo(AudioTrack track, string name, AudioTrackKind kind)
    {
        track.Name = name;
        track.Kind = kind;
        Changed?.Invoke();
    }

    internal void ApplyMix(AudioTrack track, AudioMix mix)
    {
        track.Mix = mix;
        Changed?.Invoke();
    }

    internal void ApplyEffects(AudioTrack track, TrackEffects effects)
    {
        track.Effects = effects;
        Changed?.Invoke();
    }
}
