using Avalonia.Controls;

namespace AppAnimation2d.App.Views.Panels;

public partial class NodesPanel : UserControl
{
    public NodesPanel()
    {
        InitializeComponent();
    }
}
