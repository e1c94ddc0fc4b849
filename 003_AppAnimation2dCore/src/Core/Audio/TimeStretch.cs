using System.Runtime.CompilerServices;

namespace AppAnimation2d.Core.Audio;

/// <summary>Change the tempo of a take without changing its pitch.</summary>
/// <remarks>Overlap add with a fixed synthesis hop and a bounded search for each analysis
/// window's best alignment to the previous one, which is what keeps the waveform phase
/// coherent across the seam. Quality at the end of the slider range is good rather than
/// free: this is the phase vocoder idea without keeping spectra, which costs less and fails
/// on transients rather than smearing them.</remarks>
public static class TimeStretch
{
    public const int Window = 2048;
    public const int Hop = 1024;

    /// <summary>How far a window may slide to line up with its predecessor.</summary>
    public const int Search = 256;

    /// <summary>Decimation factor on the alignment inner product.</summary>
    /// <remarks>The alignment search is the dominant cost of a stretch. Scoring every fourth
    /// sample of the overlap cuts that cost to a quarter.</remarks>
    private const int Step = 4;

    private static readonly float[] Hann = BuildHann();

    /// <summary>The same audio at <paramref name="tempo"/> times the speed.</summary>
    /// <remarks>The result holds exactly <c>round(frames / tempo)</c> frames, which is why a
    /// speed is the one variant whose length depends only on the origin and never needs
    /// re-stretching.</remarks>
    public static float[] Stretch(ReadOnlySpan<float> stereo, double tempo, CancellationToken cancellationToken = default)
    {
        int inFrames = stereo.Length / 2;
        // For example, 48000 frames give 32000 at tempo 1.5 and 96000 at tempo 0.5.
        int outFrames = (int)Math.Round(inFrames / tempo);
        float[] output = new float[outFrames * 2];

        // At unity the input is copied straight across. round(inFrames / 1) is inFrames, so the
        // slice fits.
        if (Math.Abs(tempo - 1) < 1e-9)
        {
            stereo[..output.Length].CopyTo(output);
            return output;
        }

        // The mono sum only scores alignment, and the output is always built from the stereo
        // input.
        float[] mono = Mono(stereo);

        // Negative offsets are source reads before the take, which read as silence.
        int lastStart = -Hop;
        // Windows are placed every Hop, starting at -Hop. With a periodic Hann at half overlap the
        // windows sum to 1, and starting one hop early gives frame 0 that full sum instead of a
        // fade in.
        for (int frame = 0; frame * Hop - Hop < outFrames; frame++)
        {
            // Cancellation is polled every 64 windows.
            if ((frame & 63) == 0) cancellationToken.ThrowIfCancellationRequested();

            // This is where the window would start at the exact tempo: frame 10 at tempo 1.5 gives
            // 15360 - 1024 = 14336.
            int ideal = (int)Math.Round(frame * Hop * tempo) - Hop;
            // The search looks, within Search of the ideal, for the input that best continues the
            // previous window's source one hop on.
            int start = frame == 0 ? ideal : BestMatch(mono, lastStart + Hop, ideal);

            Add(stereo, start, output, frame * Hop - Hop, outFrames);
            lastStart = start;
        }

        return output;
    }

    /// <summary>The offset whose waveform most closely continues the previous window.</summary>
    /// <remarks>A straight inner product over the overlap region rather than normalised
    /// correlation: the windows are the same signal, so the magnitudes are already matched
    /// and dividing would only punish loud bursts for being what they are.</remarks>
    private static int BestMatch(float[] mono, int natural, int ideal)
    {
        int best = ideal;
        double bestScore = double.NegativeInfinity;
        // There are 513 candidate offsets, each scoring Hop / Step = 256 products.
        for (int offset = ideal - Search; offset <= ideal + Search; offset++)
        {
            // The inner product is the whole cost, so it is where the stride cuts time.
            // Plain indexing, not Span: four samples apart is not a contiguous slice and the
            // span would only rebuild what the loop already carries.
            double score = 0;
            for (int i = 0; i < Hop; i += Step)
                score += At(mono, natural + i) * At(mono, offset + i);

            if (score > bestScore) { bestScore = score; best = offset; }
        }
        return best;
    }

    private static void Add(ReadOnlySpan<float> stereo, int start, float[] output, int at, int outFrames)
    {
        int inFrames = stereo.Length / 2;
        for (int i = 0; i < Window; i++)
        {
            int outFrame = at + i;
            int inFrame = start + i;
            // Positions beyond either end of the output or the input are skipped, so windows
            // overhanging the take add nothing.
            if (outFrame < 0 || outFrame >= outFrames || inFrame < 0 || inFrame >= inFrames) continue;

            float w = Hann[i];
            output[outFrame * 2] += stereo[inFrame * 2] * w;
            output[outFrame * 2 + 1] += stereo[inFrame * 2 + 1] * w;
        }
    }

    /// <summary>
    /// Reads outside the take score as silence.
    /// </summary>
    private static float At(float[] mono, int index) =>
        index < 0 || index >= mono.Length ? 0 : mono[index];

    private static float[] Mono(ReadOnlySpan<float> stereo)
    {
        var mono = new float[stereo.Length / 2];
        for (int i = 0; i < mono.Length; i++)
            mono[i] = stereo[i * 2] + stereo[i * 2 + 1];
        return mono;
    }

    private static float[] BuildHann()
    {
        var window = new float[Window];
        for (int i = 0; i < Window; i++)
            window[i] = (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * i / Window));
        return window;
    }
}
