
namespace AppAnimation2d.Core.Tour;

/// <summary>
/// What the tours overview reports out of the record: which chapters are done, which comes next, and which tools the learner has already met.
/// </summary>
public static class TourMap
{
    /// <summary>How many chapters the learner has finished.</summary>
    public static int DoneCount(string[] done) =>
        TourScript.Chapters.Count(c => IsDone(done, c.Id));

    /// <summary>The first chapter still to do, or none when the record is complete.</summary>
    public static TourChapter? Next(string[] done) =>
        TourScript.Chapters.FirstOrDefault(c => !IsDone(done, c.Id));

    /// <summary>
    /// A null record counts as nothing done, so Next then returns the first chapter.
    /// </summary>
    public static bool IsDone(string[] done, string chapter) => done is not null && Array.IndexOf(done, chapter) >= 0;

    /// <summary>Whether the tool draws a shape.</summary>
    public static bool IsShape(ToolKind tool) => tool switch
    {
        ToolKind.Line or ToolKind.Freehand or ToolKind.Arc or ToolKind.Oval
            or ToolKind.Rectangle or ToolKind.Triangle or ToolKind.Polygon or ToolKind.Tapered => true,
        _ => false,
    };

    /// <summary>The 1 based position of the workshop challenge that practises this tool, counted from the seeded step that opens it. Zero when no
    /// challenge asks for it.</summary>
    public static int ChallengeOf(ToolKind tool)
    {
        // Returns the position of the seeded step that opens the challenge, not the tool's own
        // step. If a tool is first met at index 5, index 3 is seeded and 4 and 5 are not, the
        // result is 4.
        var challenges = TourWorkshop.Chapter.Steps;
        for (var i = 0; i < challenges.Count; i++)
            if (challenges[i].Tool == tool)
            {
                while (i > 0 && challenges[i].Seed == TourSeed.None) i--;
                // Adding one makes the result 1 based, which leaves 0 free to mean no challenge.
                return i + 1;
            }
        return 0;
    }

    /// <summary>The distinct tools used by the workshop challenge at the given 1 based position, in the order the learner meets them. Empty for a
    /// position outside the workshop.</summary>
    public static ToolKind[] ToolsAround(int position)
    {
        var steps = TourWorkshop.Chapter.Steps;
        if (position is < 1 || position > steps.Count) return [];
        // Walks back to the seeded step that opens this challenge. Index 0 always counts as an
        // opening.
        var first = position - 1;
        while (first > 0 && steps[first].Seed == TourSeed.None) first--;
        // A list rather than a set keeps the tools in the order the learner meets them.
        List<ToolKind> tools = [];
        // The opening step is always read. After it, the challenge runs until the next seeded
        // step.
        for (var i = first; i < steps.Count && (i == first || steps[i].Seed == TourSeed.None); i++)
            if (steps[i].Tool is { } tool && !tools.Contains(tool)) tools.Add(tool);
        return [.. tools];
    }

    /// <summary>
    /// Whether a hint should be offered for this tool: hints are on, the tools chapter is not finished, the tool has not been learned and a challenge
    /// practises it.
    /// </summary>
    public static bool ShouldHint(AppSettings settings, ToolKind tool) => settings.TourToolHints
        && !IsDone(settings.TourDoneChapters, "tools") && !HasLearned(settings.TourLearnedTools, tool)
        && ChallengeOf(tool) > 0;

    /// <summary>Whether <c>tool</c> is in the learned list.</summary>
    public static bool HasLearned(string[] learned, ToolKind tool) =>
        learned is not null && Array.IndexOf(learned, tool.ToString()) >= 0;

    /// <summary>The learned list with those tools added, distinct and in a stable order.</summary>
    public static string[] MarkLearned(string[] learned, IEnumerable<ToolKind> tools) =>
        [.. (learned ?? []).Concat(tools.Select(t => t.ToString())).Distinct()];

    /// <summary>The list with every name this build does not know and every repeat dropped, or null when the list is null.</summary>
    public static string[] NormalizeLearned(string[] learned) => learned is null ? null
        : [.. learned.Where(name => Enum.TryParse<ToolKind>(name, out _)).Distinct()];
}
