namespace AppAnimation2d.App.Controls;

/// <summary>The size of the colour wheel: a square as wide as its column, with room at the rim for
/// the harmony nodes so a node dragged to full saturation is never clipped.</summary>
public static class ColorWheelLayout
{
    /// <summary>Half the widest node (selected, 11) plus its white ring.</summary>
    private const double RimMargin = 14;

    /// <summary>The side taken when the column sets no width (inside a scroll viewer).</summary>
    private const double DefaultSide = 220;

    /// <summary>The wheel's radius inside a control of this size.</summary>
    public static double RadiusFor(double width, double height) =>
        Math.Max(0, Math.Min(width, height) / 2 - RimMargin);

    /// <summary>The side of the square the wheel asks for, given the width it is offered.</summary>
    public static double SideFor(double availableWidth) =>
        double.IsFinite(availableWidth) ? Math.Max(0, availableWidth) : DefaultSide;
}
