/*
 * Builds one selectable fill-preset chip whose visuals come entirely from bindings to its data
 * context: IsSelected, Tip, Main, FillBrush, Extra and HasExtra.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Path = Avalonia.Controls.Shapes.Path;

namespace AppAnimation2d.App.Views.Panels;

public sealed partial class ToolOptionsPanel : UserControl
{
    private static Control BuildFillPresetChip()
    {
        // A shared group name unchecks other chips when this one is checked, and TwoWay writes the
        // choice back to IsSelected.
        var chip = new RadioButton { GroupName = "fillpreset" };
        chip.Classes.Add("chip");
        chip.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay });
        chip.Bind(ToolTip.TipProperty, new Binding("Tip"));

        var fillShape = new Path { StrokeThickness = 1.8 };
        fillShape.Classes.Add("shape");
        fillShape.Bind(Path.DataProperty, new Binding("Main"));
        // The resource observable makes the stroke follow resource changes.
        fillShape.Bind(Shape.StrokeProperty, fillShape.GetResourceObservable("AppAccentBrush"));
        fillShape.Bind(Shape.FillProperty, new Binding("FillBrush"));

        var outline = new Path { StrokeThickness = 1.8, StrokeDashArray = new AvaloniaList<double> { 1.6, 1.6 } };
        outline.Classes.Add("shape");
        outline.Bind(Path.DataProperty, new Binding("Extra"));
        outline.Bind(Shape.StrokeProperty, outline.GetResourceObservable("AppOrangeBrush"));
        // The dashed outline draws on top of the filled shape and shows only when HasExtra is
        // true.
        outline.Bind(Visual.IsVisibleProperty, new Binding("HasExtra"));

        var preview = new Panel { Width = 24, Height = 24 };
        preview.Children.Add(fillShape);
        preview.Children.Add(outline);

        // The Viewbox scales the 24 by 24 preview to 22 by 22.
        chip.Content = new Viewbox { Width = 22, Height = 22, Child = preview };
        return chip;
    }
}
