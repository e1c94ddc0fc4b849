/*
 * Stores a cable's end vectors and derives the ends for one segment when the cable is split into
 * several.
 */
using Avalonia;

namespace AppAnimation2d.App.Controls;

internal readonly record struct CableEnds(Vector From, Vector To, bool IsSet)
{
    public CableEnds Segment(int index, int segments)
    {
        if (!IsSet || segments <= 1) return this;
        // Only the first and last segments keep the original ends, so inner joins get fixed
        // horizontal unit vectors.
        Vector from = index == 0 ? From : new Vector(1, 0);
        Vector to = index == segments - 1 ? To : new Vector(-1, 0);
        return new CableEnds(from, to, true);
    }
}
