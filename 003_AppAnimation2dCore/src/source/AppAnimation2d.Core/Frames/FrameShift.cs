namespace AppAnimation2d.Core;

/// <summary>How every frame at or past <see cref="From"/> slides when frames are inserted
/// or deleted: up to open a space, the other way to close it.</summary>
public readonly record struct FrameShift(int From, int Delta)
{
    /// <summary>How many frames the command moved.</summary>
    public int Count => Math.Abs(Delta);

    public bool IsInsert => Delta > 0;

    public bool IsNone => Delta == 0;

    /// <summary>The shift that undoes this one.</summary>
    public FrameShift Inverse => new(From, -Delta);

    /// <summary>Where a frame lands after the shift, or <c>-1</c> for one that was
    /// deleted. Everything before the gate stays put.</summary>
    public int Map(int frame)
    {
        if (frame < From)
        {
            return frame;
        }

        // Delete with From 10, Delta -3: frames 10–12 give -1 and 13 lands on 10. Insert with
        // Delta 2 sends 10 to 12.
        return Delta >= 0 ? frame + Delta : frame >= From - Delta ? frame + Delta : -1;
    }
}
