using Avalonia.Controls;

namespace AppAnimation2d.App.Controls;

/// <summary>
/// Pen logo drawn purely in vector shapes: a soft halo behind it, a dashed ink
/// stroke ending in a small dot, and a tilted pen nib. The halo, the stroke and
/// the nib carry style classes so they can be animated.
/// </summary>
public sealed partial class PenIcon : UserControl
{
    /// <summary>
    /// Loads the paired XAML shapes; without this call the control renders nothing.
    /// </summary>
    public PenIcon() => InitializeComponent();
}
