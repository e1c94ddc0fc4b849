namespace AppAnimation2d.Core.Audio;

/// <summary>A naming or review marker tied to a sample on the timeline.</summary>
public sealed record AudioMarker(Guid Id, long Sample, string Name, uint Color = 0xFFFFD166)
{
    /// <summary>
    /// Negative samples are pinned to the timeline start, and the name loses its surrounding
    /// whitespace.
    /// </summary>
    public AudioMarker Normalized() => this with { Sample = Math.Max(0, Sample), Name = Name.Trim() };
}
