using AppAnimation2d.Core;

namespace AppAnimation2d.Rendering;

/// <summary>The four boolean combinations between the drawn path and the focus stroke.</summary>
public enum PathOperation
{
    /// <summary>Join the drawn line with the stroke into one loop.</summary>
    Unite,
    Subtract,
    Intersect,
    Exclude,
}
