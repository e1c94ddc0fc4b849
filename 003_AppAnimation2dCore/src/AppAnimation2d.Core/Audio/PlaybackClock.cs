namespace AppAnimation2d.Core.Audio;

/// <summary>Reloj de reproducción: estima el frame que se oye a partir de lo reproducido al encolar, el tiempo transcurrido desde entonces y la latencia. La estimación sigue a la medida con suavidad y nunca retrocede; una diferencia mayor que <see cref="SnapSeconds"/> se toma como salto y se adopta tal cual.</summary>
public sealed class PlaybackClock
{
    private const double Follow = 0.15;
    private const double SnapSeconds = 0.1; // más allá, es un salto y no un tirón
    private double _estimate;
    private long _lastTicks;
    private bool _started;

    /// <summary>Olvida la estimación: el próximo <see cref="Update"/> adopta la medida tal cual.</summary>
    public void Reset() => _started = false;

    public double Update(long played, long fillTicks, long nowTicks, double ticksPerSecond, double latencyFrames)
    {
        // The audible frame is what was played plus the time since the fill at 48000 frames per
        // second, minus the latency.
        double snap = played + (nowTicks - fillTicks) / ticksPerSecond * 48000d - latencyFrames;
        // A gap over 4800 frames (0.1 s) is taken as a seek.
        if (!_started || Math.Abs(snap - _estimate) > SnapSeconds * 48000d)
            _estimate = snap;
        else
        {
            double advance = _estimate + (nowTicks - _lastTicks) / ticksPerSecond * 48000d;
            // The estimate moves 15% of the way toward the measure, and the Max keeps it from
            // going backwards.
            _estimate = Math.Max(_estimate, advance + (snap - advance) * Follow);
        }
        _started = true;
        _lastTicks = nowTicks;
        return Math.Max(0, _estimate);
    }
}
