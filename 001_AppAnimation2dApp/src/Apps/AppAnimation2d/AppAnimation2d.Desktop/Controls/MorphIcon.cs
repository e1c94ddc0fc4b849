using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace AppAnimation2d.App.Controls;

public sealed partial class MorphIcon : UserControl
{
    public MorphIcon()
    {
        // Without this call the control shows none of its XAML content.
        InitializeComponent();
    }

    // InitializeComponent: the Avalonia generator writes it from MorphIcon.axaml.
}
