namespace AppAnimation2d.Core.Audio;

/// <summary>
/// A compressor with its gain computer in floats. Detection is the peak across
/// both channels, so both channels always get the same gain.
///
/// Attack and release are one-pole with the coefficient rounded to float.
/// </summary>
public struct Compressor
{
    private const double AttackSeconds = 0.010;
    private const double ReleaseSeconds = 0.150;

    /// <summary>
    /// One-pole coefficient per sample. At 48 kHz and 10 ms it is 1 − e^(−1/480) ≈ 0.0021.
    /// </summary>
    private static readonly float Attack = (float)(1 - Math.Exp(-1.0 / (AudioTime.SampleRate * AttackSeconds)));
    private static readonly float Release = (float)(1 - Math.Exp(-1.0 / (AudioTime.SampleRate * ReleaseSeconds)));

    private float _reduction;

    public void Reset() => _reduction = 0;

    /// <summary>Makeup gain: half the reduction a 0 dB peak would get.</summary>
    public static float Makeup(float thresholdDb, float ratio)
        => -thresholdDb * (1 - 1 / ratio) * 0.5f;

    public void Process(Span<float> stereo, float thresholdDb, float ratio)
    {
        float slope = 1 - 1 / ratio;
        float makeup = Makeup(thresholdDb, ratio);
        float reduction = _reduction;
        for (int i = 0; i < stereo.Length; i += 2)
        {
            float peak = Math.Max(Math.Abs(stereo[i]), Math.Abs(stereo[i + 1]));
            // Near-silent input counts as below threshold, which avoids taking the log of 0.
            float level = peak > 1e-6f ? AudioGain.ToDb(peak) - thresholdDb : -1f;
            float target = level > 0 ? level * slope : 0;
            // Attack applies while the reduction grows and release while it shrinks.
            reduction += (target - reduction) * (target > reduction ? Attack : Release);
            float trim = AudioGain.ToLinear(makeup - reduction);
            stereo[i] *= trim;
            stereo[i + 1] *= trim;
        }
        _reduction = reduction;
    }
}
