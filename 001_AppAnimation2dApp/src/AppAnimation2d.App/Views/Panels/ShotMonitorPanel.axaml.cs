using Avalonia.Controls;

namespace AppAnimation2d.App.Views.Panels;

public partial class ShotMonitorPanel : UserControl
{
    public ShotMonitorPanel()
    {
        InitializeComponent();
    }
}
