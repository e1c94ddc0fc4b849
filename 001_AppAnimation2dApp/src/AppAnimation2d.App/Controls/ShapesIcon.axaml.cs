/*
 * Code-behind for a user control that only loads its XAML markup.
 */
using Avalonia.Controls;

namespace AppAnimation2d.App.Controls;

public sealed partial class ShapesIcon : UserControl
{
    public ShapesIcon() => InitializeComponent();
}
