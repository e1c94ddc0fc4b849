namespace AppAnimation2d.Core.Story;

/// <summary>The vignettes reduced to what playback needs: an ordered list with the first frame of each
/// one, so a frame maps to a vignette by a search instead of an enumeration.</summary>
public sealed class StoryBank
{
    private readonly int[] _starts;

    /// <summary>
    /// Starts are running sums of the durations. Durations 24, 48 and 12 give starts 0, 24 and 72
    /// and a TotalFrames of 84.
    /// </summary>
    public StoryBank(StoryPanel[] panels)
    {
        Panels = panels;
        _starts = new int[panels.Length];
        var at = 0;
        for (var i = 0; i < panels.Length; i++)
        {
            _starts[i] = at;
            at += panels[i].DurationFrames;
        }
        TotalFrames = at;
    }

    public StoryPanel[] Panels { get; }
    public int Count => Panels.Length;
    public int TotalFrames { get; }

    public int StartAt(int index) => _starts[index];

    /// <summary>-1 when no vignette has the identifier.</summary>
    public int IndexOf(Guid id)
    {
        for (var i = 0; i < Panels.Length; i++)
            if (Panels[i].Id == id) return i;
        return -1;
    }

    /// <summary>The latest vignette start before <paramref name="frame"/>, or -1.</summary>
    public int PreviousStart(int frame)
    {
        // The test is strictly before. With starts 0, 24 and 72, frame 24 gives 0 and frame 0
        // gives -1.
        for (var i = _starts.Length - 1; i >= 0; i--)
            if (_starts[i] < frame) return _starts[i];
        return -1;
    }

    /// <summary>
    /// Returns the first start strictly after frame, or -1 when frame is at or past the last start.
    /// </summary>
    public int NextStart(int frame)
    {
        for (var i = 0; i < _starts.Length; i++)
            if (_starts[i] > frame) return _starts[i];
        return -1;
    }

    /// <summary>The vignette that contains a timeline frame, not one that begins there.</summary>
    public int PanelAt(int frame)
    {
        if (frame < 0 || frame >= TotalFrames) return -1;
        var at = Array.BinarySearch(_starts, frame);
        // On a miss, BinarySearch returns the complement of the next larger start, and the panel
        // just before it contains the frame. With starts 0, 24 and 72, frame 30 gives ~2, so the
        // result is 1.
        return at >= 0 ? at : ~at - 1;
    }

    /// <summary>Reused while no storyboard exists, so polling for one does not allocate a bank a frame.</summary>
    public static StoryBank Empty { get; } = new(Array.Empty<StoryPanel>());
}
