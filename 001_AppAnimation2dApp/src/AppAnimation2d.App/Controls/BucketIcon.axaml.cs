/*
 * Code-behind for a user control whose constructor only loads its XAML-defined content.
 */
using Avalonia.Controls;

namespace AppAnimation2d.App.Controls;

public sealed partial class BucketIcon : UserControl
{
    public BucketIcon()
    {
        InitializeComponent();
    }
}
