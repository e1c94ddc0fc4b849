/*
 * Code-behind whose only job is loading the icon's XAML markup.
 */
using Avalonia.Controls;

namespace AppAnimation2d.App.Controls;

/// <summary>
/// PickerIcon：取色吸管的矢量图标。
/// </summary>
public sealed partial class PickerIcon : UserControl
{
    /// <summary>
    /// Loads the markup; without this call the control shows nothing.
    /// </summary>
    public PickerIcon() => InitializeComponent();
}
