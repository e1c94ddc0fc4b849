using System.Text.Json.Serialization;

namespace AppAnimation2d.Core.Audio;

/// <summary>Per-track mixing controls.</summary>
public readonly record struct AudioMix(float VolumeDb, float Pan, bool Muted, bool Solo, bool Locked,
                                      float DuckDb = 0f)
{
    /// <summary>How far a dialogue-sidechained track can be pulled down automatically (dB).</summary>
    public const float MaxDuckDb = 30f;

    public static AudioMix Default => new(0f, 0f, false, false, false, 0f);

    /// <summary>
    /// Math.Clamp passes NaN through, so a non-finite duck depth falls back to zero, meaning no
    /// ducking.
    /// </summary>
    public AudioMix Normalized() => this with
    {
        VolumeDb = AudioGain.ClampTrack(VolumeDb),
        Pan = AudioGain.ClampPan(Pan),
        DuckDb = float.IsFinite(DuckDb) ? Math.Clamp(DuckDb, 0f, MaxDuckDb) : 0f
    };
}
