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
        // An existing dialogue track with the name and no overlap is reused first.
        foreach (var candidate in timeline.Tracks)
            if (candidate.Kind == AudioTrackKind.Dialogue
                && IsNamed(candidate.Name, name)
                && IsFree(candidate, start, end))
                return candidate;
        // Counts matching tracks of any kind, so the new number follows them all. With "Ana" and
        // "Ana 2" present, it adds "Ana 3".
        int same = 0;
        foreach (var candidate in timeline.Tracks)
            if (IsNamed(candidate.Name, name))
                same++;
        return timeline.AddTrack(same == 0 ? name : $"{name} {same + 1}", AudioTrackKind.Dialogue);
    }

    /// <summary>
    /// Matches the exact name, or name, a space and only digits. "Ana 2" matches; "Ana B" and "Ana
    /// " do not.
    /// </summary>
    private static bool IsNamed(string trackName, string name)
    {
        if (string.Equals(trackName, name, StringComparison.Ordinal))
            return true;
        if (!trackName.StartsWith(name + " ", StringComparison.Ordinal))
            return false;
        var rest = trackName.Substring(name.Length + 1);
        if (rest.Length == 0)
            return false;
        foreach (var c in rest)
            if (c < '0' || c > '9')
                return false;
        return true;
    }

    /// <summary>
    /// Half-open ranges: a clip ending exactly at start does not block the track.
    /// </summary>
    private static bool IsFree(AudioTrack track, long start, long end)
    {
        foreach (var clip in track.Clips)
            if (clip.Start < end && clip.End > start)
                return false;
        return true;
    }
}
