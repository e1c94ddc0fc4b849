using Avalonia.Controls;

namespace AppAnimation2d.App.Views.Panels;

public partial class OptionsPanel : UserControl
{
    public OptionsPanel()
    {
        InitializeComponent();
    }
}
