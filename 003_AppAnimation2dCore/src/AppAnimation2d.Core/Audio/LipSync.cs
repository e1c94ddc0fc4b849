namespace AppAnimation2d.Core.Audio;

/// <summary>One mouth shape, held from a position on.</summary>
public readonly record struct Viseme(long Frame, Mouth Mouth);

/// <summary>The mouth of a line the way the dialogue has it: its text, and when each mouth holds.</summary>
public sealed class LipSync(string text, IEnumerable<Viseme> shapes) : IEquatable<LipSync>
{
    /// <summary>
    /// Sorted by position so MouthAt can stop at the first later shape; the sort is stable, so
    /// shapes at the same position keep their input order and the last of them wins.
    /// </summary>
    private readonly Viseme[] _shapes = [.. shapes.OrderBy(v => v.Frame)];

    public string Text { get; } = text;
    public IReadOnlyList<Viseme> Shapes => _shapes;

    /// <summary>
    /// Before the first shape the mouth is Rest; after that, the latest shape at or before the
    /// position holds.
    /// </summary>
    public Mouth MouthAt(long frame)
    {
        Mouth mouth = Mouth.Rest;
        foreach ((long at, Mouth shape) in _shapes)
        {
            if (at > frame) break;
            mouth = shape;
        }
        return mouth;
    }

    /// <summary>
    /// Compared in sorted order, so the same shapes given in another order still match.
    /// </summary>
    public bool Equals(LipSync? other) =>
        other is not null && Text == other.Text && _shapes.AsSpan().SequenceEqual(other._shapes);

    public override bool Equals(object? obj) => Equals(obj as LipSync);

    public override int GetHashCode()
    {
        HashCode code = default;
        code.Add(Text);
        foreach (Viseme viseme in _shapes) code.Add(viseme);
        return code.ToHashCode();
    }
}
