/*
 * Code-behind for a sealed Avalonia user control whose only behaviour is loading its paired XAML
 * markup when constructed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Layout;
using Avalonia.Metadata;
using Avalonia.Media;
using Avalonia.Data.Core.Plugins;
using AppAnimation2d.App;
using AppAnimation2d.App.Icons;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Controls;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace AppAnimation2d.App.Views.Panels
{
    public sealed partial class ArtStrip : UserControl
    {
        public ArtStrip()
        {
            // Builds the visual tree from the paired XAML, so named child elements stay unset
            // until this call returns.
            InitializeComponent();
        }
    }
}
