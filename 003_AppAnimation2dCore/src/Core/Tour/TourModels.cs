namespace AppAnimation2d.Core.Tour;

/// <summary>
/// One tour chapter: its id, its ordered steps, and whether it is a practice
/// chapter.
/// </summary>
public sealed record TourChapter(
    string Id,
    IReadOnlyList<TourStep> Steps,
    bool Practice = false);
