namespace AppAnimation2d.Core.Audio;

/// <summary>
/// The ITU-R BS.1770 integrated loudness of a stereo programme: K-weighted, mean square summed
/// over both channels, gated absolutely and then relatively.
/// </summary>
public sealed class LoudnessMeter
{
    /// <summary>
    /// Only correct at 48 kHz, the rate the weighting coefficients are given for.
    /// </summary>
    private const int StepFrames = 4800;          // 100 ms at 48 kHz
    private const int StepsPerBlock = 4;          // 400 ms
    private const double AbsoluteGate = -70;      // LUFS
    private const double RelativeGate = -10;      // dB below the preliminary programme

    public const double Silence = double.NegativeInfinity;

    /// <summary>
    /// A shelf then a high-pass for each channel, each with its own state, so the channels never
    /// share filter history.
    /// </summary>
    private readonly Biquad[] _filters =
    [
        new(ShelfB, ShelfA), new(HighB, HighA), new(ShelfB, ShelfA), new(HighB, HighA),
    ];
    private readonly List<double> _steps = [];
    private double _energy;
    private int _inStep;

    public void Add(ReadOnlySpan<float> stereo)
    {
        // Interleaved left, right; an odd trailing sample is ignored.
        for (int i = 0; i + 1 < stereo.Length; i += 2)
        {
            double left = _filters[1].Next(_filters[0].Next(stereo[i]));
            double right = _filters[3].Next(_filters[2].Next(stereo[i + 1]));
            _energy += left * left + right * right;

            // A partial step at the end is never counted.
            if (++_inStep < StepFrames) continue;
            _steps.Add(_energy);
            _energy = 0;
            _inStep = 0;
        }
    }

    /// <summary>Integrated loudness in LUFS, or <see cref="Silence"/> when nothing got past the gates.</summary>
    public double Integrated()
    {
        List<double> blocks = [];
        // Each block starts one step after the last, so 400 ms blocks overlap by 75%.
        for (int i = 0; i + StepsPerBlock <= _steps.Count; i++)
        {
            double energy = 0;
            for (int j = 0; j < StepsPerBlock; j++) energy += _steps[i + j];
            // Mean square per frame, with both channels weighted 1.
            blocks.Add(energy / (StepFrames * StepsPerBlock));
        }

        double ungated = Mean(blocks, Power(AbsoluteGate));
        if (ungated <= 0) return Silence;

        // The relative gate sits 10 dB below the mean of blocks above the absolute gate, and never
        // below the absolute gate itself.
        double ceiling = Math.Max(Power(AbsoluteGate), ungated * Math.Pow(10, RelativeGate / 10));
        double gated = Mean(blocks, ceiling);
        return gated <= 0 ? Silence : Lufs(gated);
    }

    private static double Lufs(double power) => -0.691 + 10 * Math.Log10(power);
    /// <summary>
    /// Inverse of Lufs, used to turn the gate levels into powers.
    /// </summary>
    private static double Power(double lufs) => Math.Pow(10, (lufs + 0.691) / 10);

    private static double Mean(List<double> blocks, double gate)
    {
        double sum = 0;
        int count = 0;
        foreach (double block in blocks)
            if (block > gate) { sum += block; count++; }
        return count == 0 ? 0 : sum / count;
    }

    /// <summary>The two stages of the weighting curve, 48 kHz coefficients as BS.1770 writes them.</summary>
    private static readonly double[] ShelfB = [1.53512485958697, -2.69169618940638, 1.19839281085285];
    private static readonly double[] ShelfA = [-1.69065929318241, 0.73248077421585];
    private static readonly double[] HighB = [1, -2, 1];
    private static readonly double[] HighA = [-1.99004745483398, 0.99007225036621];

    private sealed class Biquad(double[] b, double[] a)
    {
        private double _z1, _z2;

        /// <summary>
        /// Transposed direct form II, with a0 taken as 1; a holds a1 and a2.
        /// </summary>
        public double Next(double x)
        {
            double y = b[0] * x + _z1;
            _z1 = b[1] * x - a[0] * y + _z2;
            _z2 = b[2] * x - a[1] * y;
            return y;
        }
    }
}
