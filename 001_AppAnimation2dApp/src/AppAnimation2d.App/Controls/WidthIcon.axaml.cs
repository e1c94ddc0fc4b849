using Avalonia.Controls;

namespace AppAnimation2d.App.Controls;

/// <summary>A rolled band on a canvas: rounded, tapering to either end.</summary>
public sealed partial class WidthIcon : UserControl
{
    /// <summary>
    /// All content is declared in the paired AXAML.
    /// </summary>
    public WidthIcon() => InitializeComponent();
}
