namespace AppAnimation2d.Core;

/// <summary>
/// A resolved morph plan: the <see cref="ShapeMorph"/> for every
/// successfully paired stroke, plus the strokes of either frame that have
/// no partner.
/// </summary>
public sealed class MorphPlan
{
    readonly ShapeMorph[] _morphs;
    readonly Stroke[] _onlyFrom;
    readonly Stroke[] _onlyTo;

    /// <summary>
    /// Instances come only from Build.
    /// </summary>
    MorphPlan(ShapeMorph[] morphs, Stroke[] onlyFrom, Stroke[] onlyTo)
    {
        _morphs = morphs;
        _onlyFrom = onlyFrom;
        _onlyTo = onlyTo;
    }

    /// <summary>True when no pair could be morphed.</summary>
    public bool IsEmpty => _morphs.Length == 0;

    /// <summary>Pair <paramref name="from"/> to <paramref name="to"/> and
    /// build a morph for each pair <see cref="ShapeMorph.Create"/> accepts.
    /// Pairs it refuses fall through to the unpaired sets when
    /// <see cref="MorphOptions.KeepUnpaired"/> is on.</summary>
    public static MorphPlan Build(IReadOnlyList<Stroke> from, IReadOnlyList<Stroke> to, MorphOptions options)
    {
        // Any value other than Proximity pairs by order.
        int[] pairs = options.Pairing == MorphPairing.Proximity
            ? MorphMatcher.Match(from, to)
            : OrderMatch(from.Count, to.Count);

        var morphs = new List<ShapeMorph>(pairs.Length);
        var onlyFrom = new List<Stroke>();
        var usedTo = new bool[to.Count];
        for (int f = 0; f < pairs.Length; f++)
        {
            if (pairs[f] >= 0)
            {
                var morph = ShapeMorph.Create(from[f], to[pairs[f]], options);
                // A refused pair leaves its target unmarked, so that stroke can still fall into
                // the unpaired target set.
                if (morph != null)
                {
                    morphs.Add(morph);
                    usedTo[pairs[f]] = true;
                    continue;
                }
            }
            if (options.KeepUnpaired)
                onlyFrom.Add(from[f]);
        }
        var onlyTo = new List<Stroke>();
        // With KeepUnpaired off, both unpaired sets are empty, and At returns the morphs alone.
        if (options.KeepUnpaired)
        {
            for (int t = 0; t < to.Count; t++)
                if (!usedTo[t])
                    onlyTo.Add(to[t]);
        }

        return new MorphPlan(morphs.ToArray(), onlyFrom.ToArray(), onlyTo.ToArray());
    }

    /// <summary><see cref="MorphPairing.Order"/>: stroke <i>i</i> with
    /// stroke <i>i</i>, surplus on either side unpaired.</summary>
    static int[] OrderMatch(int fromCount, int toCount)
    {
        var result = new int[fromCount];
        for (int f = 0; f < result.Length; f++)
            result[f] = f < toCount ? f : -1;
        return result;
    }

    /// <summary>The strokes to draw at progress <paramref name="t"/>: every
    /// morph's rendition plus the unpaired strokes of the nearer frame.</summary>
    public Stroke[] At(float t)
    {
        // Unpaired strokes swap sides outright at 0.5, and t = 0.5 already shows the target
        // frame's set.
        var unpaired = t < 0.5f ? _onlyFrom : _onlyTo;
        var result = new Stroke[_morphs.Length + unpaired.Length];
        for (int i = 0; i < _morphs.Length; i++)
            result[i] = _morphs[i].At(t);
        // Morphs are drawn first and unpaired strokes after them, in their original order.
        unpaired.CopyTo(result, _morphs.Length);
        return result;
    }
}
