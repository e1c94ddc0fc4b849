namespace AppAnimation2d.Core.Audio;

/// <summary>
/// La línea de audio: pistas, los clips que caen en ellas y los audios de los que suenan.
/// </summary>
public sealed partial class AudioTimeline(History history)
{
    private readonly List<AudioTrack> _tracks = [];
    /// <summary>
    /// Keyed by asset Id; AddAsset replaces an asset with the same Id.
    /// </summary>
    private readonly Dictionary<Guid, AudioAsset> _assets = [];
    private readonly List<AudioMarker> _markers = [];

    public IReadOnlyList<AudioTrack> Tracks => _tracks;
    public IReadOnlyCollection<AudioAsset> Assets => _assets.Values;
    public History History { get; } = history;
    public event Action? Changed;

    /// <summary>Si alguna pista está en <b>S</b>; entonces el resto solo se escucha si además está en <b>S</b>.</summary>
    public bool AnySolo
    {
        get { foreach (var t in _tracks) if (t.Mix.Solo) return true; return false; }
    }

    /// <summary>Donde acaba la pista que más dura.</summary>
    public long End
    {
        // 0 when there are no tracks.
        get { long e = 0; foreach (var t in _tracks) e = Math.Max(e, t.End); return e; }
    }

    /// <summary>La ganancia del bus de salida.</summary>
    public float MasterDb { get; private set; }

    public void SetMasterDb(float db)
    {
        // Clamped before comparing, so an out-of-range value equal to the current one after
        // clamping records no step.
        db = AudioGain.ClampTrack(db);
        if (db == MasterDb) return;
        float previous = MasterDb;
        ApplyMaster(db);
        History.Record(new AudioSteps.Master(this, previous, db));
    }

    internal void ApplyMaster(float db)
    {
        MasterDb = db;
        Changed?.Invoke();
    }

    /// <summary>Si una pista se oye de verdad: sin silenciar, y con <b>S</b> o sin ninguna <b>S</b> ajena.</summary>
    public bool IsAudible(AudioTrack track) => !track.Mix.Muted && (track.Mix.Solo || !AnySolo);

    public AudioAsset? FindAsset(Guid id) => _assets.GetValueOrDefault(id);

    public AudioAsset AddAsset(AudioAsset asset)
    {
        // Raises no Changed and records no history.
        _assets[asset.Id] = asset;
        return asset;
    }

    public AudioTrack AddTrack(string name, AudioTrackKind kind)
    {
        var track = new AudioTrack(name, kind);
        InsertTrack(_tracks.Count, track);
        // The track was appended, so its index is the last one.
        History.Record(new AudioSteps.Track(this, track, _tracks.Count - 1, added: true));
        return track;
    }

    public void RemoveTrack(AudioTrack track)
    {
        // The position is taken before detaching, and that is the index recorded in the step.
        int at = _tracks.IndexOf(track);
        if (at < 0) return;
        DetachTrack(track);
        History.Record(new AudioSteps.Track(this, track, at, added: false));
    }

    /// <summary>A un índice entre cero y el número de pistas que quedarían sin ella.</summary>
    public void MoveTrack(AudioTrack track, int index)
    {
        int from = _tracks.IndexOf(track);
        // Count - 1 because the index counts the list without the track. With 3 tracks, 10 becomes
        // 2.
        index = Math.Clamp(index, 0, _tracks.Count - 1);
        // A missing track or an unchanged position records nothing.
        if (from < 0 || from == index) return;
        PlaceTrack(track, index);
        History.Record(new AudioSteps.Move(this, track, from, index));
    }

    public void SetInfo(AudioTrack track, string name, AudioTrackKind kind)
    {
        // No change means no step.
        if (track.Name == name && track.Kind == kind) return;
        var previous = (track.Name, track.Kind);
        ApplyInfo(track, name, kind);
        History.Record(new AudioSteps.Info(this, track, previous, (name, kind)));
    }

    public void SetMix(AudioTrack track, AudioMix mix)
    {
        mix = mix.Normalized();
        if (track.Mix == mix) return;
        var previous = track.Mix;
        ApplyMix(track, mix);
        History.Record(new AudioSteps.Mix(this, track, previous, mix));
    }

    public void SetEffects(AudioTrack track, TrackEffects effects)
    {
        effects = effects.Normalized();
        if (track.Effects == effects) return;
        var previous = track.Effects;
        ApplyEffects(track, effects);
        History.Record(new AudioSteps.Effects(this, track, previous, effects));
    }
}
