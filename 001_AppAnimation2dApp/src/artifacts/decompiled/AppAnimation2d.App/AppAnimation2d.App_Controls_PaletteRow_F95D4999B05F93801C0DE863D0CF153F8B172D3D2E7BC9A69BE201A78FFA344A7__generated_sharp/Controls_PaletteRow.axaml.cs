/*
 * Defines a user control whose content comes from its XAML markup.
 */
using Avalonia.Controls;

namespace AppAnimation2d.App.Controls
{
	public sealed partial class PaletteRow : UserControl
	{
		public PaletteRow()
		{
			// Passing true loads the paired XAML when the control is constructed.
			InitializeComponent(true);
		}
	}
}
