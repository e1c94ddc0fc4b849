namespace AppAnimation2d.Core.Tour;

/// <summary>
/// Where a learner is in the lesson path and where Next and Back lead. At a chapter's end Next
/// rolls into the following chapter. Position is 1-based because that is what the learner reads.
/// </summary>
public sealed class TourCursor(IReadOnlyList<TourChapter> chapters)
{
    /// <summary>
    /// A chapter index of -1 means no lesson is running. Chapter and Step are readable only while
    /// active.
    /// </summary>
    public bool IsActive => _chapter >= 0;
    public TourChapter Chapter => chapters[_chapter];
    public TourStep Step => Chapter.Steps[_step];
    public int Position => _step + 1;
    public int Count => Chapter.Steps.Count;
    public bool IsFirstStep => _step == 0;
    public bool IsLastStep => _step == Count - 1;

    /// <summary>
    /// True when the next step in this chapter reseeds the sheet — the warning before Next resets
    /// the canvas. False on the chapter's last step and for a <c>WorkspaceIs</c> step.
    /// </summary>
    public bool NextSeedsSheet
    {
        get
        {
            if (IsLastStep) return false;
            var next = Chapter.Steps[_step + 1];
            return next is not null && next.Seed != TourSeed.None && next.Goal != TourGoal.WorkspaceIs;
        }
    }

    /// <summary>
    /// The chapter <see cref="Next"/> rolls into at the chapter's own end, or null at the path's end.
    /// </summary>
    public TourChapter? NextChapter => _chapter + 1 < chapters.Count ? chapters[_chapter + 1] : null;
    /// <summary>
    /// The cursor starts inactive until Start finds a chapter.
    /// </summary>
    private int _chapter = -1;
    private int _step;

    /// <summary>
    /// An unknown id leaves the cursor exactly as it was.
    /// </summary>
    public void Start(string chapterId)
    {
        for (int i = 0; i < chapters.Count; i++)
        {
            if (chapters[i].Id == chapterId)
            {
                _chapter = i;
                _step = 0;
                return;
            }
        }
    }

    public void Clear() => _chapter = -1;

    /// <summary>
    /// Puts the cursor back on a saved chapter and step. A position outside the chapter leaves the
    /// cursor on the chapter's first step; an unknown chapter changes nothing.
    /// </summary>
    public void Resume(string chapterId, int position)
    {
        Start(chapterId);
        // The position is 1-based and checked against the new chapter's step count.
        if (IsActive && position is >= 1 && position <= Count) _step = position - 1;
    }

    /// <summary>
    /// Resume that never stops on a step without a seed: it walks back to the nearest seeded step.
    /// Returns false when no chapter is active or no seeded step exists at or before the position.
    /// </summary>
    public bool ResumeAtSeed(string chapterId, int position)
    {
        Resume(chapterId, position);
        while (IsActive && Step.Seed == TourSeed.None)
        {
            // When this returns false, the cursor stays active on the chapter's first step.
            if (_step == 0) return false;
            _step--;
        }
        return IsActive;
    }

    public bool Next()
    {
        if (!IsActive) return false;
        if (!IsLastStep)
        {
            _step++;
            return true;
        }
        // The cursor walks the whole path, crossing chapters: finishing one chapter opens the next.
        var next = NextChapter;
        if (next is not null)
        {
            // Lands on the next chapter's first step.
            Start(next.Id);
            return true;
        }
        // Past the last chapter, the cursor goes inactive.
        Clear();
        return false;
    }

    public void Back()
    {
        // Back stays within the chapter; it stops at the first step and never crosses into the
        // previous chapter.
        if (IsActive && _step > 0) _step--;
    }
}
