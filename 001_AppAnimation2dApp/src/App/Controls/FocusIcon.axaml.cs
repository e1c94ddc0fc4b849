/*
 * Code-behind that loads the control's markup-defined content when constructed.
 */
using Avalonia.Controls;

namespace AppAnimation2d.App.Controls;

public sealed partial class FocusIcon : UserControl
{
    public FocusIcon()
    {
        InitializeComponent();
    }
}
