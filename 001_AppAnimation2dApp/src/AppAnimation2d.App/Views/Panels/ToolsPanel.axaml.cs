using Avalonia.Controls;
using AppAnimation2d.App.ViewModels;

namespace AppAnimation2d.App.Views.Panels;

public partial class ToolsPanel : UserControl
{
    public ToolsPanel()
    {
        InitializeComponent();
    }
}
