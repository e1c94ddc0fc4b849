/*
 * Avalonia user control whose content comes from its paired XAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace AppAnimation2d.App.Controls;

public sealed partial class KnifeIcon : UserControl
{
    public KnifeIcon()
    {
        // Builds the markup-defined child controls; they are absent without this call.
        InitializeComponent();
    }
}
