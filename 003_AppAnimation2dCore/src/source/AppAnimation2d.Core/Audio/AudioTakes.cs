namespace AppAnimation2d.Core.Audio;

/// <summary>
/// Los carriles donde caen las tomas que va sacando la importación: dos frases que se pisan van a dos pistas
/// de diálogo distintas.
/// </summary>
public static class AudioTakes
{
    /// <summary>La primera pista de diálogo con ese nombre que esté libre en ese rango; y si no, una nueva,
    /// numerada detrás de las que ya lo llevan.</summary>
    public static AudioTrack TrackFor(AudioTimeline timeline, string name, long start, long end)
    {
        foreach (var candidate in timeline.Tracks)
            if (candidate.Kind == AudioTrackKind.Dialogue
                && candidate.Name.StartsWith(name, StringComparison.Ordinal)
                && IsFree(candidate, start, end))
                return candidate;
        int same = 0;
        foreach (var candidate in timeline.Tracks)
            if (candidate.Name.StartsWith(name, StringComparison.Ordinal))
                same++;
        return timeline.AddTrack(same == 0 ? name : $"{name} {same + 1}", AudioTrackKind.Dialogue);
    }

    private static bool IsFree(AudioTrack track, long start, long end)
    {
        foreach (var clip in track.Clips)
            if (clip.Start < end && clip.End > start)
                return false;
        return true;
    }
}
