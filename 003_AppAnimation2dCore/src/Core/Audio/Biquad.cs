/*
 * Builds second-order filter coefficients for a fixed 48000 Hz rate and applies them to
 * interleaved stereo. Each factory turns a frequency and Q into a cosine and alpha through Angle,
 * forms the coefficient set and divides it by a0 in Normalize, so the stored record carries no a0.
 * BiquadState holds only the delay values, so one Biquad can drive several states and is passed in
 * on every Process call.
 */
namespace AppAnimation2d.Core.Audio;

/// <summary>
/// A second-order section, normalized by a0. Coefficients come from the analytic
/// cosine/sine formulas.
/// </summary>
public readonly record struct Biquad(double B0, double B1, double B2, double A1, double A2)
{
    public const double Butterworth = 0.7071067811865476;

    /// <summary>
    /// Unity pass-through with no feedback, so y equals x; Peak and Shelf return it at 0 dB.
    /// </summary>
    public static readonly Biquad Bypass = new(1, 0, 0, 0, 0);

    public static Biquad HighPass(double hz)
    {
        (double cos, double alpha) = Angle(hz, Butterworth);
        double a0 = 1 + alpha, keep = (1 + cos) / 2;
        return Normalize(keep, -(1 + cos), keep, a0, -2 * cos, 1 - alpha);
    }

    public static Biquad LowPass(double hz)
    {
        (double cos, double alpha) = Angle(hz, Butterworth);
        double a0 = 1 + alpha, keep = (1 - cos) / 2;
        return Normalize(keep, 1 - cos, keep, a0, -2 * cos, 1 - alpha);
    }

    public static Biquad Peak(double hz, double db, double q)
    {
        if (db == 0) return Bypass;
        // Amplitude from dB in quarter-decades: +6 dB gives 10^0.15, about 1.41.
        double amp = Math.Pow(10, db / 40);
        (double cos, double alpha) = Angle(hz, q);
        return Normalize(1 + alpha * amp, -2 * cos, 1 - alpha * amp,
                         1 + alpha / amp, -2 * cos, 1 - alpha / amp);
    }

    public static Biquad Shelf(double hz, double db, bool high)
    {
        if (db == 0) return Bypass;
        double amp = Math.Pow(10, db / 40);
        (double cos, double alpha) = Angle(hz, Butterworth);
        double twoRootAAlpha = 2 * Math.Sqrt(amp) * alpha;
        // s = 1 gives the low-shelf signs, and s = -1 flips them for the high shelf.
        int s = high ? -1 : 1;
        return Normalize(
            amp * (amp + 1 - s * (amp - 1) * cos + twoRootAAlpha),
            s * 2 * amp * (amp - 1 - s * (amp + 1) * cos),
            amp * (amp + 1 - s * (amp - 1) * cos - twoRootAAlpha),
            amp + 1 + s * (amp - 1) * cos + twoRootAAlpha,
            -s * 2 * (amp - 1 + s * (amp + 1) * cos),
            amp + 1 + s * (amp - 1) * cos - twoRootAAlpha);
    }

    private static (double Cos, double Alpha) Angle(double hz, double q)
    {
        // Clamping keeps omega between about 0 and 0.9 of pi; 1000 Hz gives omega of about 0.1309.
        double omega = 2 * Math.PI * Math.Clamp(hz, 1, 21600) / 48000.0;
        return (Math.Cos(omega), Math.Sin(omega) / (2 * q));
    }

    private static Biquad Normalize(double b0, double b1, double b2, double a0, double a1, double a2)
        => new(b0 / a0, b1 / a0, b2 / a0, a1 / a0, a2 / a0);
}

/// <summary>Two channels' delay lines. State only; the coefficients are a
/// parameter.</summary>
public struct BiquadState
{
    private double _l1, _l2, _r1, _r2;

    public void Reset() => this = default;

    /// <summary>Transposed direct form II over an interleaved span, in place.</summary>
    public void Process(in Biquad f, Span<float> stereo)
    {
        for (int i = 0; i < stereo.Length; i += 2)
        {
            double l = stereo[i];
            double r = stereo[i + 1];
            double left = f.B0 * l + _l1;
            // Each delay is updated from the older one before that one is overwritten; swapping
            // these two lines would feed the new _l2 into _l1.
            _l1 = f.B1 * l - f.A1 * left + _l2;
            _l2 = f.B2 * l - f.A2 * left;
            double right = f.B0 * r + _r1;
            _r1 = f.B1 * r - f.A1 * right + _r2;
            _r2 = f.B2 * r - f.A2 * right;
            stereo[i] = (float)left;
            stereo[i + 1] = (float)right;
        }
    }
}
