using Avalonia.Controls;

namespace AppAnimation2d.App.Views.Panels;

public partial class PerspectivePanel : UserControl
{
    public PerspectivePanel()
    {
        InitializeComponent();
    }
}
