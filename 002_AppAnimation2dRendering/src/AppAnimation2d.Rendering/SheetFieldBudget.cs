namespace AppAnimation2d.Rendering;

/// <summary>
/// Shares one panel's room between its wrapped fields. Each field's label and first line travel
/// together, so widows stay as expensive as the caller priced them.
/// </summary>
public static class SheetFieldBudget
{
    /// <summary>The lines to draw for <paramref name="need"/>'s wrapped lines in <paramref name="room"/>.</summary>
    public static int[] Split(int[] need, float room, float labelStep, float lineStep)
    {
        int[] drawn = new int[need.Length];
        // Each pass goes round the fields and grants each one line at most, so room spreads
        // evenly. The loop ends after a pass that grants nothing.
        for (bool more = true; more;)
        {
            more = false;
            for (int field = 0; field < need.Length; field++)
            {
                if (drawn[field] >= need[field]) continue;
                // A field's first line also pays for its label.
                float step = drawn[field] == 0 ? labelStep + lineStep : lineStep;
                if (step > room) continue; // the field sits out rather than drawing off its panel
                drawn[field]++;
                room -= step;
                more = true;
            }
        }

        return drawn;
    }
}
