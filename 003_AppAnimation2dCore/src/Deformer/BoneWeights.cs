namespace AppAnimation2d.Core.Deform;

/// <summary>
/// How one vertex belongs to the bones above it.
///
/// Stored as four indices and four weights, so drawing never has to rebuild
/// per-vertex lists. A vertex straddling a joint carries two bones; one deep
/// inside a limb carries a single bone at weight 1.
///
/// The empty value is legal and means the vertex is bound to no bone.
/// Weights are normalized, largest first, and never negative.
/// </summary>
public readonly struct BoneWeights
{
    /// <summary>How many influences one vertex can carry.</summary>
    public const int MaxInfluences = 4;

    // Influences under this carry no visible weight and only dilute the
    // four slots, so they are dropped rather than normalized in.
    const float Epsilon = 1e-6f;

    /// <summary>
    /// Indices are 16-bit, so a bone index must lie in 0–65535. Create rejects anything outside
    /// that range.
    /// </summary>
    readonly ushort _bone0;
    readonly ushort _bone1;
    readonly ushort _bone2;
    readonly ushort _bone3;

    BoneWeights(ushort b0, ushort b1, ushort b2, ushort b3, System.Numerics.Vector4 weights)
    {
        _bone0 = b0;
        _bone1 = b1;
        _bone2 = b2;
        _bone3 = b3;
        Weights = weights;
    }

    public System.Numerics.Vector4 Weights { get; }

    /// <summary>False for a vertex bound to no bone.</summary>
    public bool IsBound => Weights != System.Numerics.Vector4.Zero;

    public int Bone(int slot) => slot switch
    {
        0 => _bone0,
        1 => _bone1,
        2 => _bone2,
        3 => _bone3,
        _ => throw new ArgumentOutOfRangeException(nameof(slot)),
    };

    public float Weight(int slot) => slot switch
    {
        0 => Weights.X,
        1 => Weights.Y,
        2 => Weights.Z,
        3 => Weights.W,
        _ => throw new ArgumentOutOfRangeException(nameof(slot)),
    };

    /// <summary>
    /// Here every slot reads bone 0 with weight 0. An unbound vertex shows in its weights, never in
    /// its indices.
    /// </summary>
    public static BoneWeights Unbound => default;

    /// <summary>Part of one limb entirely — the common case, with nothing
    /// to normalize.</summary>
    public static BoneWeights Single(int bone) =>
        new((ushort)bone, 0, 0, 0, new System.Numerics.Vector4(1f, 0f, 0f, 0f));

    /// <summary>
    /// From raw influences: keeps the strongest <see cref="MaxInfluences"/>,
    /// discards the negligible, and normalizes the rest so the weights always
    /// sum to one. Anything else would let a vertex scale as it crosses a
    /// boundary instead of bending through it.
    /// </summary>
    public static BoneWeights Create(System.ReadOnlySpan<(int bone, float weight)> influences)
    {
        Span<int> bones = stackalloc int[MaxInfluences];
        Span<float> weights = stackalloc float[MaxInfluences];

        // Inline insertion, keeping the strongest influences first.
        var count = 0;
        foreach (var (bone, weight) in influences)
        {
            // Negative, tiny, NaN and infinite weights are all dropped, which keeps stored weights
            // positive.
            if (weight <= Epsilon || !float.IsFinite(weight))
            {
                continue;
            }

            // The index is checked only after the weight filter, so a negligible influence with a
            // bad index is skipped, not thrown on.
            if (bone is < 0 or > ushort.MaxValue)
            {
                throw new ArgumentOutOfRangeException(nameof(influences), "Índice de hueso fuera de rango.");
            }

            // A new influence enters at the next free slot, or at the last slot once all four are
            // taken.
            int slot = Math.Min(count, MaxInfluences - 1);
            // When full, it must beat the weakest kept weight; a tie keeps the earlier influence.
            if (count == MaxInfluences && weight <= weights[slot])
            {
                continue;
            }

            // The strict comparison leaves equal weights in arrival order.
            while (slot > 0 && weights[slot - 1] < weight)
            {
                weights[slot] = weights[slot - 1];
                bones[slot] = bones[slot - 1];
                slot--;
            }

            weights[slot] = weight;
            bones[slot] = bone;
            if (count < MaxInfluences)
            {
                count++;
            }
        }

        // Every influence was dropped, or none was given.
        if (count == 0)
        {
            return Unbound;
        }

        float total = 0f;
        for (int index = 0; index < count; index++)
        {
            total += weights[index];
        }

        // Each kept weight exceeds 1e-6, so the total is positive. Weights 3 and 1 become 0.75 and
        // 0.25.
        float scale = 1f / total;
        // Slots past count get weight 0, whatever bone index they hold.
        return new BoneWeights(
            (ushort)bones[0], (ushort)bones[1], (ushort)bones[2], (ushort)bones[3],
            new System.Numerics.Vector4(
                weights[0] * scale,
                count > 1 ? weights[1] * scale : 0f,
                count > 2 ? weights[2] * scale : 0f,
                count > 3 ? weights[3] * scale : 0f));
    }
}
