namespace AppAnimation2d.Core.Audio;

/// <summary>
/// Puts a clip's mouths on a layer: every named mouth onto some drawing, then each frame that the
/// clip speaks gets the drawing its mouth maps to -- one history item for the lot.
/// </summary>
public static class LipSyncApply
{
    /// <summary>The order in which drawings without a mouth name are handed to the mouths still free.</summary>
    public static readonly Mouth[] DefaultOrder =
    [
        Mouth.Rest, Mouth.MBP, Mouth.AI, Mouth.E, Mouth.O, Mouth.U, Mouth.FV, Mouth.L, Mouth.WQ, Mouth.Etc, Mouth.I, Mouth.CH, Mouth.K,
    ];

    /// <summary>Mouths to fall back on, in order, when a mouth has no drawing of its own.</summary>
    private static readonly Dictionary<Mouth, Mouth[]> Similar = new()
    {
        [Mouth.MBP] = [Mouth.Rest],
        [Mouth.AI] = [Mouth.I, Mouth.E, Mouth.O],
        [Mouth.E] = [Mouth.AI, Mouth.Etc],
        [Mouth.O] = [Mouth.U, Mouth.AI],
        [Mouth.U] = [Mouth.O, Mouth.WQ],
        [Mouth.FV] = [Mouth.MBP, Mouth.Etc],
        [Mouth.L] = [Mouth.Etc, Mouth.E],
        [Mouth.WQ] = [Mouth.U, Mouth.O],
        [Mouth.Etc] = [Mouth.E, Mouth.AI],
        [Mouth.Rest] = [Mouth.MBP],
        [Mouth.I] = [Mouth.AI, Mouth.E],
        [Mouth.CH] = [Mouth.Etc, Mouth.E],
        [Mouth.K] = [Mouth.Etc, Mouth.E],
    };

    /// <summary>A map for a rig of <paramref name="drawings"/> drawings without names.</summary>
    public static Dictionary<Mouth, int> DefaultMap(int drawings) => DefaultMap(new string[drawings]);

    /// <summary>
    /// Drawings named after a mouth take that mouth; the remaining drawings go, in order, to the
    /// mouths still free in <see cref="DefaultOrder"/>.
    /// </summary>
    public static Dictionary<Mouth, int> DefaultMap(IReadOnlyList<string> names)
    {
        Dictionary<Mouth, int> map = new();
        bool[] taken = new bool[names.Count];
        for (int i = 0; i < names.Count; i++)
        {
            // The first drawing named after a mouth wins it; later drawings with the same name
            // stay free for the second pass.
            if (MouthNames.Parse(names[i]) is Mouth mouth && !map.ContainsKey(mouth))
            {
                map[mouth] = i;
                taken[i] = true;
            }
        }

        // Only moves forward, so each free drawing goes to one mouth at most. Once drawings run
        // out, the remaining mouths stay unmapped. For ["O", "", ""]: O=0, Rest=1, MBP=2.
        int next = 0;
        foreach (Mouth mouth in DefaultOrder)
        {
            if (map.ContainsKey(mouth)) continue;
            while (next < names.Count && taken[next]) next++;
            if (next >= names.Count) break;
            map[mouth] = next++;
        }
        return map;
    }

    /// <summary>The names of the drawings of <paramref name="layer"/>, in order.</summary>
    public static string[] NamesOf(AnimationProject project, Layer layer)
    {
        IReadOnlyList<LayerDrawing> drawings = project.LayerDrawings(layer.Node);
        string[] names = new string[drawings.Count];
        for (int i = 0; i < names.Length; i++) names[i] = drawings[i].Name;
        return names;
    }

    /// <summary>Mouths that don't exist, lipped by the ones that do; otherwise the first of the rig.</summary>
    public static int? DrawingFor(Mouth mouth, IReadOnlyDictionary<Mouth, int> map)
    {
        if (map.TryGetValue(mouth, out int drawing)) return drawing;
        foreach (Mouth other in Similar.GetValueOrDefault(mouth, []))
            if (map.TryGetValue(other, out drawing)) return drawing;

        // The lowest mapped drawing is the last resort; null only when the map is empty.
        return map.Count == 0 ? null : map.Values.Min();
    }

    /// <summary>Declares the clip as <paramref name="layer"/>'s animation: one history item, undone as a whole.</summary>
    public static int Apply(AnimationProject project, Layer layer, AudioClip clip, IReadOnlyDictionary<Mouth, int> map)
    {
        if (clip.Lips is not { } lips) return 0;

        IReadOnlyList<LayerDrawing> cels = project.LayerDrawings(layer.Node);
        // With fewer than two drawings there is nothing to switch between; returns before any
        // history item is opened.
        if (cels.Count < 2) return 0;

        // Taken before any frame is pasted, so every frame pastes the drawings as they stood at
        // the start.
        Stroke[][] drawings = [.. cels.Select(d => d.Strokes.ToArray())];
        int fps = project.AuthorFps;
        int from = Math.Max(0, AudioTime.SampleToFrame(clip.Start, fps));
        // End is exclusive, so End - 1 is the last sample. The range is clamped to the project's
        // frames.
        int to = Math.Min(project.FrameCount - 1, AudioTime.SampleToFrame(clip.End - 1, fps));

        using var one = project.History.Group();
        project.PinDrawings(layer.Node);

        int written = 0;
        for (int frame = from; frame <= to; frame++)
        {
            // Shapes are positioned in source samples (ToVisemes adds SourceIn), so the timeline
            // sample is moved into the source.
            long sample = clip.SourceIn + (AudioTime.FrameToSample(frame, fps) - clip.Start);
            int? drawing = DrawingFor(lips.MouthAt(sample), map);
            // A map entry beyond the layer's drawings skips the frame and isn't counted.
            if (drawing is int at && at < drawings.Length)
            {
                layer.PasteCel(frame, drawings[at]);
                written++;
            }
        }

        return written;
    }
}
