using Avalonia.Controls;
using Avalonia.Media;
using AppAnimation2d.App.ViewModels;

namespace AppAnimation2d.App.Views.Panels;

public partial class ContextPanel : UserControl
{
    public ContextPanel()
    {
        InitializeComponent();
    }
}
