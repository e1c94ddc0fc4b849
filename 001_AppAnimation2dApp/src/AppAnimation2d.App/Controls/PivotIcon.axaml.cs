using Avalonia;
using Avalonia.Controls;

namespace AppAnimation2d.App.Controls;

/// <summary>Transform-origin marker; it has no model state.</summary>
public sealed partial class PivotIcon : UserControl
{
	/// <summary>
	/// Loads the paired markup; this control has no other setup.
	/// </summary>
	public PivotIcon() => InitializeComponent();
}
