using Avalonia.Controls;
using AppAnimation2d.App.ViewModels;

namespace AppAnimation2d.App.Views.Panels;

public partial class ToolOptionsPanel : UserControl
{
    public ToolOptionsPanel()
    {
        InitializeComponent();
    }
}
