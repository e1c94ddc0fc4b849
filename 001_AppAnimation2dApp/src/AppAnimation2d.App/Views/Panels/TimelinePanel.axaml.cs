using Avalonia.Controls;

namespace AppAnimation2d.App.Views.Panels;

public partial class TimelinePanel : UserControl
{
    public TimelinePanel()
    {
        InitializeComponent();
    }
}
