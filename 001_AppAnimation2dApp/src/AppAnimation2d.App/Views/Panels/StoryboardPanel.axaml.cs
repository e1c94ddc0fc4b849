using Avalonia.Controls;

namespace AppAnimation2d.App.Views.Panels;

public partial class StoryboardPanel : UserControl
{
    public StoryboardPanel()
    {
        InitializeComponent();
    }
}
