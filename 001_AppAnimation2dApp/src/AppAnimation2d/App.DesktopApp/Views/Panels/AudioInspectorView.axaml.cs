/*
 * Avalonia user control whose content comes entirely from its XAML markup.
 */
using Avalonia.Controls;
using AppAnimation2d.Rendering;

namespace AppAnimation2d.App.Views.Panels;

public sealed partial class AudioInspectorView : UserControl
{
    public AudioInspectorView()
    {
        // Builds the markup-defined children; they don't exist before this call.
        InitializeComponent();
    }
}
