namespace AppAnimation2d.Core.Audio;

/// <summary>A small Freeverb: eight parallel damped combs into four allpasses per channel.</summary>
/// <remarks>Tunings are the stock set rescaled to this sample rate. The right channel's lines
/// are 23 samples longer than the left's, which is what gives the tail width.</remarks>
public sealed class Reverb
{
    private const float InputGain = 0.015f;  // lines reach large gains before feedback damps them
    private const float WetScale = 3f;
    private const float Damping = 0.4f;
    private const float AllpassFeedback = 0.5f;
    private const int Spread = 23;

    private const float FeedbackLow = 0.7f;
    /// <summary>
    /// Feedback runs from 0.7 at size 0 to 0.98 at size 1. A feedback of 1 or more would stop the
    /// combs decaying.
    /// </summary>
    private const float FeedbackRange = 0.28f;

    private static readonly int[] CombTunings = [1116, 1188, 1277, 1356, 1422, 1491, 1557, 1617];
    private static readonly int[] AllpassTunings = [556, 441, 341, 225];

    // Line 2i feeds the left channel, line 2i + 1 the right.
    private readonly Line[] _combs;
    private readonly Line[] _allpasses;

    public Reverb()
    {
        // There are two lines per tuning, left and right interleaved, so these arrays are twice
        // the length of the tuning tables.
        _combs = new Line[CombTunings.Length * 2];
        _allpasses = new Line[AllpassTunings.Length * 2];
        for (int i = 0; i < CombTunings.Length; i++)
        {
            // Integer scaling rounds down, so 1116 becomes 1214 on the left and 1116 + 23 becomes
            // 1239 on the right, a 25 sample spread at 48 kHz.
            _combs[i * 2] = new Line(Scaled(CombTunings[i]));
            _combs[i * 2 + 1] = new Line(Scaled(CombTunings[i] + Spread));
        }
        for (int i = 0; i < AllpassTunings.Length; i++)
        {
            _allpasses[i * 2] = new Line(Scaled(AllpassTunings[i]));
            _allpasses[i * 2 + 1] = new Line(Scaled(AllpassTunings[i] + Spread));
        }
    }

    // The classic numbers are tuned for 44.1 kHz.
    private static int Scaled(int samples) => samples * 48000 / 44100;

    public void Reset()
    {
        foreach (Line line in _combs) line.Clear();
        foreach (Line line in _allpasses) line.Clear();
    }

    /// <summary>Add the tail to interleaved stereo in place.</summary>
    public void Process(Span<float> stereo, float mix, float size)
    {
        float feedback = FeedbackLow + FeedbackRange * size;
        float wet = mix * WetScale;

        // Expects an even length, with one left and one right sample per step.
        for (int i = 0; i < stereo.Length; i += 2)
        {
            // Both channels feed on the same mono input, so any stereo width in the tail comes
            // only from the differing line lengths.
            float input = (stereo[i] + stereo[i + 1]) * InputGain;
            float reverbL = 0f, reverbR = 0f;

            for (int c = 0; c < _combs.Length; c += 2)
            {
                reverbL += _combs[c].Comb(input, feedback);
                reverbR += _combs[c + 1].Comb(input, feedback);
            }
            for (int a = 0; a < _allpasses.Length; a += 2)
            {
                reverbL = _allpasses[a].Allpass(reverbL);
                reverbR = _allpasses[a + 1].Allpass(reverbR);
            }

            stereo[i] += reverbL * wet;
            stereo[i + 1] += reverbR * wet;
        }
    }

    /// <summary>A delay line whose <see cref="Comb"/> and <see cref="Allpass"/>
    /// advance its position every call, so an instance belongs to one chain.</summary>
    private sealed class Line(int length)
    {
        private readonly float[] _buffer = new float[length];
        private int _index;
        private float _low;

        public void Clear()
        {
            Array.Clear(_buffer);
            _low = 0f;
        }

        /// <summary>Feed a delayed, feedback and high cut loop a sample.</summary>
        public float Comb(float input, float feedback)
        {
            float output = _buffer[_index];
            // A one-pole low pass inside the loop takes 60% of the newest output and 40% of the
            // previous value, so highs die faster than lows on each pass.
            _low = output * (1 - Damping) + _low * Damping;
            _buffer[_index] = input + _low * feedback;
            if (++_index == _buffer.Length) _index = 0;
            return output;
        }

        /// <summary>A fixed delay that diffuses the signal without changing its level.</summary>
        public float Allpass(float input)
        {
            float delayed = _buffer[_index];
            // The output subtracts the input, while the buffer stores the input plus half the
            // delayed sample.
            float output = delayed - input;
            _buffer[_index] = input + delayed * AllpassFeedback;
            if (++_index == _buffer.Length) _index = 0;
            return output;
        }
    }
}
