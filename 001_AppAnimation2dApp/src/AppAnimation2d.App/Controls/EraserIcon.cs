using Avalonia.Controls;

namespace AppAnimation2d.App.Controls;

/// <summary>
/// Layered vector eraser icon over a soft halo. The halo, the "swipe" strokes, the crumbs and
/// the rubbing eraser group carry classes so styles can animate them.
/// </summary>
public sealed partial class EraserIcon : UserControl
{
    public EraserIcon()
    {
        // Loads the paired XAML that builds the layered icon.
        InitializeComponent();
    }
}
