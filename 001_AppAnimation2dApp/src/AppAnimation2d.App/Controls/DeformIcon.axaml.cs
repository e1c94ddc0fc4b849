using Avalonia.Controls;

namespace AppAnimation2d.App.Controls;

/// <summary>
/// Icon of the deform tool, drawn like the other tool icons (viewBox 0 0 76 76): a blue mesh bent
/// along an S-curve with its four corner handles, on a soft halo.
/// </summary>
public sealed partial class DeformIcon : UserControl
{
    public DeformIcon()
    {
        InitializeComponent();
    }
}
