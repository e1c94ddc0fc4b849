namespace AppAnimation2d.Core.Nodes;

/// <summary>
/// One entry per effect node. A null or empty Keys array means the settings hold at every frame.
/// </summary>
public sealed record EffectEntry(NodeId Node, EffectSettings Settings,
    EffectKey[]? Keys = null)
{
    public bool HasKeys => Keys is { Length: > 0 };
}

/// <summary>Keyframed effect settings per effect node, evaluated to flat settings at a frame.</summary>
/// <remarks>Settings flow to the bank node as a sheet value along the settings wires.</remarks>
public sealed record EffectBank(EffectEntry[] Entries)
{
    public static EffectBank Empty { get; } = new([]);

    public EffectSettings? Of(NodeId node) => EntryOf(node)?.Settings;

    public EffectEntry? EntryOf(NodeId node)
    {
        foreach (var entry in Entries)
            if (entry.Node == node) return entry;
        return null;
    }

    public EffectBank With(NodeId node, EffectSettings settings)
    {
        // Replacing only the settings keeps an existing entry's keys.
        var existing = EntryOf(node);
        var entry = existing is null
            ? new EffectEntry(node, settings)
            : existing with { Settings = settings };
        return With(entry);
    }

    /// <summary>
    /// Drops any entry for the same node and appends this one, so a node has at most one entry. A
    /// replaced node moves to the end of Entries.
    /// </summary>
    public EffectBank With(EffectEntry entry)
    {
        var entries = new List<EffectEntry>();
        entries.AddRange(Entries.Where(e => e.Node != entry.Node));
        entries.Add(entry);
        return new EffectBank([.. entries]);
    }
}
