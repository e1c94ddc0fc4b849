using Avalonia.Controls;

namespace AppAnimation2d.App.Views.Panels;

public partial class InspectorPanel : UserControl
{
    public InspectorPanel()
    {
        InitializeComponent();
    }
}
