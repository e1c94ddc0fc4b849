/*
 * Avalonia user control whose constructor only loads its markup-defined content.
 */
using Avalonia.Controls;

namespace AppAnimation2d.App.Controls;

public sealed partial class SelectIcon : UserControl
{
    public SelectIcon()
    {
        InitializeComponent();
    }
}
