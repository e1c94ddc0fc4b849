using Avalonia.Controls;
using Avalonia.Media;
using AppAnimation2d.App.ViewModels;

namespace AppAnimation2d.App.Views.Panels;

public partial class ColorPanel : UserControl
{
    public ColorPanel()
    {
        InitializeComponent();
    }
}
