/*
 * Avalonia user control whose constructor builds its content from the matching markup via
 * InitializeComponent.
 */
using Avalonia.Controls;

namespace AppAnimation2d.App.Views.Panels;

public sealed partial class CameraMovesView : UserControl
{
    public CameraMovesView()
    {
        InitializeComponent();
    }
}
