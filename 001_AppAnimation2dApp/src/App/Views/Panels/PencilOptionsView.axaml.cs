/*
 * Avalonia user control whose constructor loads its paired markup to build the panel's content.
 */
using System.CodeDom.Compiler;
using Avalonia.Controls;
using AppAnimation2d.App.Localization;
using Avalonia.Controls.Shapes;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using AppAnimation2d.App.ViewModels;

namespace AppAnimation2d.App.Views.Panels;

public sealed partial class PencilOptionsView : UserControl
{
    /// <summary>
    /// The generated initializer must run here, or the view stays empty.
    /// </summary>
    public PencilOptionsView() { InitializeComponent(true); }
}
