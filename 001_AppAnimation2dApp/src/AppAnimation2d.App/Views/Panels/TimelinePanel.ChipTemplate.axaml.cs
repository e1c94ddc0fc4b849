/*
 * Builds in code the wrapping panel and item template for a row of round color chips. Each chip is
 * a button bound to its item's brush and select command, and shows a cross when the item is empty.
 * The constructor loads the markup before calling InitTimeline.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using AppAnimation2d.App.ViewModels;

namespace AppAnimation2d.App.Views.Panels;

public sealed partial class TimelinePanel : UserControl
{
    private static readonly FuncTemplate<Panel?> ChipItemsPanel = new(() => new WrapPanel
    {
        ItemSpacing = 6,
        LineSpacing = 6
    });

    /// <summary>
    /// Both template arguments are ignored, so the bindings below resolve against each chip's data
    /// context, which must expose SelectCommand, Brush and IsEmpty.
    /// </summary>
    private static readonly FuncDataTemplate<object> ChipItemTemplate = new((_, _) => CreateChipButton());

    public TimelinePanel()
    {
        InitializeComponent();
        InitTimeline();
    }

    private static Button CreateChipButton()
    {
        var button = new Button
        {
            Width = 22,
            Height = 22,
            Padding = new Thickness(0),
            Margin = new Thickness(0),
            CornerRadius = new CornerRadius(11)
        };
        button.Bind(Button.CommandProperty, new Binding("SelectCommand"));
        button.Bind(Button.BackgroundProperty, new Binding("Brush"));
        // A resource observable rather than a one-time lookup, so the border follows theme
        // resource changes.
        button.Bind(Button.BorderBrushProperty, button.GetResourceObservable("AppBorderStrongBrush"));
        button.BorderThickness = new Thickness(1);

        var cross = new Avalonia.Controls.Shapes.Path();
        button.Content = cross;
        cross.Bind(Visual.IsVisibleProperty, new Binding("IsEmpty"));
        cross.Bind(Shape.StrokeProperty, cross.GetResourceObservable("AppTextMutedBrush"));
        cross.StrokeThickness = 1.5;
        cross.Stretch = Stretch.Uniform;
        cross.Width = 9;
        cross.Height = 9;
        // Uniform stretch scales these two diagonals to fill the 9 by 9 box.
        cross.Data = Geometry.Parse("M3,3 L21,21 M21,3 L3,21");

        return button;
    }
}
