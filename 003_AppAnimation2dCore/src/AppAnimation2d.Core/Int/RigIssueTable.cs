/*
 * Stores one worst amount and its angle for each layer and kind, in pooled arrays indexed by layer
 * times 4 plus kind. A value of -1 marks an empty slot. ToArray scans the slots in order, and
 * Dispose returns both arrays to the pool.
 */
using System.Buffers;

namespace AppAnimation2d.Core;

/// <summary>
/// Size controlled, save the worst result in the layers,
/// save the worst tilt where the result is found.
/// </summary>
internal sealed class RigIssueTable : IDisposable
{
    /// <summary>
    /// Every kind value must be 0 to 3, or its slot falls into the next layer's range.
    /// </summary>
    private const int KindCount = 4;
    /// <summary>
    /// The empty marker sits below every clamped amount, so a recorded 0 still counts as present.
    /// </summary>
    private const float Absent = -1f;

    private readonly int _layers;
    private readonly float[] _amount;
    private readonly float[] _degrees;

    public RigIssueTable(int layers)
    {
        _layers = layers;
        _amount = ArrayPool<float>.Shared.Rent(layers * KindCount);
        _degrees = ArrayPool<float>.Shared.Rent(layers * KindCount);
        // Only amounts are filled; a degree is read only where its amount was set.
        _amount.AsSpan(0, layers * KindCount).Fill(Absent);
    }

    /// <summary>
    /// Save the error, keep the worst error in the layer inside
    /// </summary>
    public void Record(RigCheckKind kind, int layer, float degrees, float amount)
    {
        // NaN and negatives become 0 and +infinity becomes MaxValue, so stored amounts are never
        // negative.
        if (float.IsNaN(amount)) amount = 0f;
        amount = Math.Clamp(amount, 0f, float.MaxValue);

        int slot = layer * KindCount + (int)kind;
        // On equal amounts the first angle recorded is kept.
        if (amount <= _amount[slot]) return;

        _amount[slot] = amount;
        _degrees[slot] = degrees;
    }

    public RigCheckIssue[] ToArray()
    {
        int count = 0;
        for (int i = 0; i < _layers * KindCount; i++)
            if (_amount[i] > Absent) count++;
        if (count == 0) return [];

        RigCheckIssue[] issues = new RigCheckIssue[count];
        int found = 0;
        for (int i = 0; i < _layers * KindCount; i++)
        {
            if (_amount[i] <= Absent) continue;
            // A slot is decoded back into its parts, so slot 9 is layer 2, kind 1.
            issues[found++] = new RigCheckIssue(
                (RigCheckKind)(i % KindCount), i / KindCount, _degrees[i], _amount[i]);
        }
        return issues;
    }

    public void Dispose()
    {
        // Once Dispose runs, the table must not be used again.
        ArrayPool<float>.Shared.Return(_amount);
        ArrayPool<float>.Shared.Return(_degrees);
    }
}
