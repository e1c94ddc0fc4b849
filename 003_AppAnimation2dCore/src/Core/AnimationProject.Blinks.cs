using System.Numerics;
using AppAnimation2d.Core.Puppeteer;

namespace AppAnimation2d.Core;

/// <summary>Blinks keyed on a pad: open at the start, closed after <see cref="BlinkPlan"/>'s close phase, held, open
/// again after its open phase. The pad's value runs from open (zero) to closed (one across).</summary>
public sealed partial class AnimationProject
{
    /// <summary>Keys one blink on the pad from <paramref name="frame"/>, as one undo step. False, with nothing keyed,
    /// when the pad is gone or the blink would not end before the last frame.</summary>
    public bool BlinkAt(int id, int frame)
    {
        if (frame < 0 || FindPad(id) is null) return false;
        var (close, hold, open) = BlinkPlan.Timing(AuthorFps);
        if (frame + close + hold + open > FrameCount - 1) return false;
        using (History.Group())
        {
            SetPadKey(id, frame, Vector2.Zero);
            SetPadKey(id, frame + close, Vector2.UnitX);
            SetPadKey(id, frame + close + hold, Vector2.UnitX);
            SetPadKey(id, frame + close + hold + open, Vector2.Zero);
        }
        return true;
    }

    /// <summary>Keys blinks over <paramref name="first"/>..<paramref name="last"/> where <see cref="BlinkPlan.Starts"/>
    /// puts them, as one undo step. Returns how many were keyed.</summary>
    public int AutoBlink(int id, int first, int last, BlinkOptions options)
    {
        if (FindPad(id) is null) return 0;
        int added = 0;
        using (History.Group())
            foreach (int start in BlinkPlan.Starts(first, Math.Min(last, FrameCount - 1), AuthorFps, options))
                if (BlinkAt(id, start)) added++;
        return added;
    }
}
