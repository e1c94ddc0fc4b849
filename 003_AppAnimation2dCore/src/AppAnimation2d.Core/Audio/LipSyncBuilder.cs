namespace AppAnimation2d.Core.Audio;

/// <summary>
/// Builds a <see cref="LipSync"/> for a clip: from its text, spread over where
/// <see cref="SpeechDetector"/> hears voice, or, without text, from how loud each frame is.
/// </summary>
public static class LipSyncBuilder
{
    /// <summary>The mouths a word is made of, one per sounding letter, runs collapsed.</summary>
    public static List<Mouth> MouthsOf(string word)
    {
        List<Mouth> mouths = [];
        string lower = word.ToLowerInvariant();
        for (int i = 0; i < lower.Length; i++)
        {
            // '\0' stands for the word's edge, so neighbour rules see no letter there.
            Mouth? mouth = MouthOf(i > 0 ? lower[i - 1] : '\0', lower[i], i + 1 < lower.Length ? lower[i + 1] : '\0');
            if (mouth is not Mouth m) continue;
            // Runs collapse: "que" gives K, E (the u after q before e is silent).
            if (mouths.Count == 0 || mouths[^1] != m) mouths.Add(m);
        }
        return mouths;
    }

    /// <summary>The mouth of one letter of Spanish, or none for a silent letter.</summary>
    private static Mouth? MouthOf(char previous, char c, char next) => c switch
    {
        'a' or 'à' or 'á' => Mouth.AI,
        'i' or 'í' => Mouth.I,
        'y' => IsVowelLetter(next) ? Mouth.CH : Mouth.I,
        'e' or 'è' or 'é' => Mouth.E,
        'o' or 'ò' or 'ó' => Mouth.O,
        'u' when previous is 'g' or 'q' && next is 'e' or 'i' or 'é' or 'í' => null,
        'u' or 'ú' or 'ü' => Mouth.U,
        'b' or 'm' or 'p' => Mouth.MBP,
        'f' or 'v' => Mouth.FV,
        'l' when next == 'l' => Mouth.CH,
        'l' when previous == 'l' => null,
        'l' or 'd' or 'n' or 'r' or 't' or 'ñ' => Mouth.L,
        'w' => Mouth.WQ,
        'h' => null,
        'c' when next == 'h' => Mouth.CH,
        'c' => IsSoftening(next) ? Mouth.Etc : Mouth.K,
        'g' => IsSoftening(next) ? Mouth.CH : Mouth.K,
        'j' => Mouth.CH,
        'k' or 'q' => Mouth.K,
        _ => char.IsLetter(c) ? Mouth.Etc : null
    };

    private static bool IsSoftening(char c) => c is 'e' or 'i' or 'é' or 'í';
    private static bool IsVowelLetter(char c) => IsSoftening(c) || c is 'a' or 'o' or 'u' or 'á' or 'ó' or 'ú';

    /// <summary>The vowel mouths.</summary>
    private static bool IsVowel(Mouth mouth) => mouth is Mouth.AI or Mouth.E or Mouth.O or Mouth.U or Mouth.I;

    /// <summary>
    /// The words of a known text spread over the voiced sections: each section takes the words
    /// its share of the voiced frames holds, the last section the rest.
    /// </summary>
    private static Mouth[] ByText(string text, bool[] voiced)
    {
        // A null separator splits on whitespace. Words with no sounding letter are dropped.
        List<List<Mouth>> words = [.. text.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries)
            .Select(MouthsOf).Where(m => m.Count > 0)];
        Mouth[] perFrame = new Mouth[voiced.Length];
        List<(int Start, int Length)> segments = Segments(voiced);

        int voicedTotal = segments.Sum(s => s.Length);
        int mouthTotal = words.Sum(w => w.Count);
        // With no voice or no words, every frame stays default(Mouth).
        if (voicedTotal == 0 || words.Count == 0) return perFrame;

        // A word goes to the section that holds at least half of its mouths by the running share.
        int placed = 0, passed = 0, done = 0;
        for (int s = 0; s < segments.Count; s++)
        {
            (int start, int length) = segments[s];
            done += length;
            // Running share of mouths up to the end of this section. With 10 mouths and sections
            // of 6 and 4 frames, the first section reaches 6. The last section takes all that
            // remain.
            double through = s == segments.Count - 1 ? double.MaxValue : (double)mouthTotal * done / voicedTotal;

            List<Mouth> section = [];
            // A word of 4 mouths after 4 placed mouths has its middle at 6, so it fits. A section
            // may get no words; Spread then fills it with AI.
            while (placed < words.Count && passed + words[placed].Count / 2.0 <= through)
            {
                section.AddRange(words[placed]);
                passed += words[placed++].Count;
            }
            Spread(section, length).CopyTo(perFrame, start);
        }
        return perFrame;
    }

    /// <summary>
    /// A section's mouths stretched over it, or thinned to fit: first tongue and throat consonants,
    /// then any consonant, then anything; when stretched, vowels get twice the frames.
    /// </summary>
    public static Mouth[] Spread(IEnumerable<Mouth> mouths, int length)
    {
        List<Mouth> source = [.. mouths];
        // Thinning leaves no more mouths than frames.
        Thin(source, length);
        if (source.Count == 0) source.Add(Mouth.AI);

        int[] counts = new int[source.Count];
        Array.Fill(counts, 1);
        // Each extra frame goes to the mouth with the fewest frames per weight; ties go to the
        // earliest. [MBP, AI] over 5 frames ends with MBP 2 and AI 3.
        for (int extra = length - source.Count; extra > 0; extra--)
        {
            int most = 0;
            for (int i = 1; i < counts.Length; i++)
                if (counts[i] * Weight(source[most]) < counts[most] * Weight(source[i])) most = i;
            counts[most]++;
        }

        Mouth[] section = new Mouth[length];
        int at = 0;
        for (int i = 0; i < source.Count; i++)
            for (int n = 0; n < counts[i]; n++) section[at++] = source[i];
        return section;
    }

    private static int Weight(Mouth mouth) => IsVowel(mouth) ? 2 : 1;

    private static void Thin(List<Mouth> mouths, int length)
    {
        DropEvenly(mouths, length, m => m is Mouth.L or Mouth.Etc or Mouth.CH or Mouth.K);
        DropEvenly(mouths, length, m => !IsVowel(m));
        DropEvenly(mouths, length, _ => true);
    }

    private static void DropEvenly(List<Mouth> mouths, int length, Func<Mouth, bool> droppable)
    {
        // Only the excess is cut. When there are fewer droppable mouths than the excess, the next,
        // broader stage cuts the rest.
        int cut = mouths.Count - length;
        if (cut <= 0) return;

        int[] drop = [.. Enumerable.Range(0, mouths.Count).Where(i => droppable(mouths[i]))];
        int cuts = Math.Min(cut, drop.Length);
        // Takes the middle of each of cuts equal slices of the droppable positions: 6 droppable
        // and 2 cuts remove drop[1] and drop[4]. Highest first, so lower indices stay valid.
        for (int k = cuts - 1; k >= 0; k--)
            mouths.RemoveAt(drop[(int)((k + 0.5) * drop.Length / cuts)]);

        // Removals can bring equal mouths together; merging them may leave fewer mouths than
        // frames.
        for (int i = mouths.Count - 1; i > 0; i--)
            if (mouths[i] == mouths[i - 1]) mouths.RemoveAt(i);
    }

    private static Mouth[] ByLevel(float[] levels, bool[] voiced)
    {
        // The loudest frame is where the mouth is widest; how far below it, that mouth is.
        float peak = levels.Length == 0 ? 0 : levels.Max();
        Mouth[] perFrame = new Mouth[levels.Length];
        for (int i = 0; i < levels.Length; i++)
        {
            if (!voiced[i]) continue;
            float relative = levels[i] / peak;
            // Above 60% of the peak gives AI, above 35% E, above 20% O, otherwise Etc. Unvoiced
            // frames keep default(Mouth).
            perFrame[i] = relative > 0.6f ? Mouth.AI : relative > 0.35f ? Mouth.E : relative > 0.2f ? Mouth.O : Mouth.Etc;
        }
        return perFrame;
    }

    /// <summary>The runs of <c>true</c> in <paramref name="voiced"/>, as (start, length).</summary>
    private static List<(int Start, int Length)> Segments(bool[] voiced)
    {
        List<(int, int)> segments = [];
        for (int i = 0; i < voiced.Length; i++)
            if (voiced[i] && (i == 0 || !voiced[i - 1]))
            {
                int end = i;
                while (end < voiced.Length && voiced[end]) end++;
                segments.Add((i, end - i));
            }
        return segments;
    }

    /// <summary>One viseme per run of the same mouth.</summary>
    private static IEnumerable<Viseme> ToVisemes(Mouth[] perFrame, AudioClip clip, int fps)
    {
        // Each shape is placed at the frame's sample in the source, not at the frame number.
        for (int frame = 0; frame < perFrame.Length; frame++)
            if (frame == 0 || perFrame[frame] != perFrame[frame - 1])
                yield return new Viseme(clip.SourceIn + AudioTime.FrameToSample(frame, fps), perFrame[frame]);
    }

    /// <summary>
    /// The clip's <paramref name="text"/> with its mouths laid over its samples: the text spread
    /// over the voiced frames (<see cref="SpeechDetector.Voiced"/>), or, with no text, mouths
    /// chosen by each frame's level.
    /// </summary>
    public static LipSync Build(string text, IAudioSource source, AudioClip clip, int fps)
    {
        float[] levels = SpeechDetector.FrameLevels(source, clip, fps);
        bool[] voiced = SpeechDetector.Voiced(levels);

        Mouth[] perFrame = string.IsNullOrWhiteSpace(text) ? ByLevel(levels, voiced) : ByText(text, voiced);

        return new LipSync(text.Trim(), ToVisemes(perFrame, clip, fps));
    }
}
