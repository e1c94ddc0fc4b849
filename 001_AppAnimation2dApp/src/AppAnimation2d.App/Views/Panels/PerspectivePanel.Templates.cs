/*
 * Builds, in code, the controls each row of the perspective panel's lists is shown with. Each
 * factory returns a new control whose bindings resolve against the row object set as its data
 * context, whose members are named in the bindings. Paths written with nameof follow renames of
 * those members, but the command paths are plain strings, so renaming a command member is not
 * caught at build time. Theme brushes are bound through resource observables, so the colours
 * follow a theme change.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using AppAnimation2d.App.ViewModels;
using Path = Avalonia.Controls.Shapes.Path;

namespace AppAnimation2d.App.Views.Panels;

/// <summary>The item panels and templates of the perspective panel's lists: guide kinds, line colours,
/// the guide's points and the saved presets. Each binds the members of its row type.</summary>
public sealed partial class PerspectivePanel
{
    /// <summary>The guide kinds, three to a row.</summary>
    private static Panel CreateKindsPanel() => new UniformGrid { Columns = 3, ColumnSpacing = 4, RowSpacing = 4 };

    /// <summary>One kind: its icon over its name, checked while it is the guide's kind; a click switches to it.</summary>
    private static Control CreateKindTile()
    {
        var tile = new ToggleButton();
        tile.Classes.Add("kind");
        // One way, so a click never writes back into IsCurrent: the check mark follows whatever
        // the command makes current.
        tile.Bind(ToggleButton.IsCheckedProperty, new Binding(nameof(PerspectivePanelViewModel.KindTile.IsCurrent)) { Mode = BindingMode.OneWay });
        // A string path, unlike the others: a renamed command member would leave the tile doing
        // nothing, with no build error.
        tile.Bind(Button.CommandProperty, new Binding("UseCommand"));
        tile.Bind(ToolTip.TipProperty, new Binding(nameof(PerspectivePanelViewModel.KindTile.Tip)));

        var body = new StackPanel { Spacing = 3, HorizontalAlignment = HorizontalAlignment.Center };
        var icon = new Path { Width = 22, Height = 22, Stretch = Stretch.Uniform, StrokeThickness = 1.4 };
        icon.Bind(Path.DataProperty, new Binding(nameof(PerspectivePanelViewModel.KindTile.Icon)));
        // Bound to the resource rather than read once, so the icon's stroke follows a theme
        // change.
        icon.Bind(Shape.StrokeProperty, icon.GetResourceObservable("AppTextBrush"));
        body.Children.Add(icon);
        // Wraps so a long kind name stays inside its third of the row instead of widening the
        // grid.
        var label = new TextBlock { FontSize = 10.5, HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        label.Bind(TextBlock.TextProperty, new Binding(nameof(PerspectivePanelViewModel.KindTile.Label)));
        body.Children.Add(label);
        tile.Content = body;
        return tile;
    }

    private static Panel CreateColorsPanel() => new WrapPanel { ItemSpacing = 4, LineSpacing = 4 };

    /// <summary>A line colour: a round swatch that applies it.</summary>
    private static Control CreateColorChip()
    {
        // A 20×20 button with a corner radius of 10 is a circle; zero MinHeight and padding keep
        // the theme's button defaults from stretching it.
        var chip = new Button
        {
            Width = 20,
            Height = 20,
            MinHeight = 0,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
        };
        chip.Bind(Button.BackgroundProperty, new Binding(nameof(PerspectivePanelViewModel.ColorChip.Brush)));
        chip.Bind(Button.CommandProperty, new Binding(nameof(PerspectivePanelViewModel.ColorChip.ApplyCommand)));
        chip.Bind(Button.BorderBrushProperty, chip.GetResourceObservable("AppBorderStrongBrush"));
        return chip;
    }

    /// <summary>A vanishing point: its name, X and Y fields, and a remove button where the guide can lose it.</summary>
    private static Control CreatePointRow()
    {
        // The name takes a fixed 64 pixels, X and Y split what is left equally, and the remove
        // button takes only its own width.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("64,*,*,Auto"), ColumnSpacing = 4, Margin = new Thickness(0, 0, 0, 3) };

        var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontSize = 12 };
        label.Bind(TextBlock.TextProperty, new Binding(nameof(PerspectivePanelViewModel.PointRow.Label)));
        row.Children.Add(label);

        // A MinWidth of zero lets the spinner shrink to its share of the star column.
        var x = new NumericUpDown { Increment = 1, FormatString = "0", MinWidth = 0 };
        Grid.SetColumn(x, 1);
        x.Bind(NumericUpDown.ValueProperty, new Binding(nameof(PerspectivePanelViewModel.PointRow.X)));
        row.Children.Add(x);

        var y = new NumericUpDown { Increment = 1, FormatString = "0", MinWidth = 0 };
        Grid.SetColumn(y, 2);
        y.Bind(NumericUpDown.ValueProperty, new Binding(nameof(PerspectivePanelViewModel.PointRow.Y)));
        row.Children.Add(y);

        var remove = new Button { Content = "✕", Padding = new Thickness(6, 2) };
        Grid.SetColumn(remove, 3);
        remove.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
        // Hidden rather than disabled, so the row shows no button at all where the guide needs the
        // point.
        remove.Bind(Visual.IsVisibleProperty, new Binding(nameof(PerspectivePanelViewModel.PointRow.CanRemove)));
        row.Children.Add(remove);
        return row;
    }

    /// <summary>A saved preset: a button that applies it (name and kind) and one that forgets it.</summary>
    private static Control CreatePresetRow()
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 4, Margin = new Thickness(0, 0, 0, 3) };

        // Stretches across the star column, so the whole width of the row applies the preset.
        var apply = new Button { HorizontalAlignment = HorizontalAlignment.Stretch };
        apply.Bind(Button.CommandProperty, new Binding("ApplyCommand"));
        var text = new StackPanel();
        var name = new TextBlock { FontSize = 12 };
        name.Bind(TextBlock.TextProperty, new Binding(nameof(PerspectivePanelViewModel.PresetRow.Name)));
        text.Children.Add(name);
        var kind = new TextBlock { FontSize = 10.5 };
        kind.Bind(TextBlock.TextProperty, new Binding(nameof(PerspectivePanelViewModel.PresetRow.Kind)));
        // The kind line uses the muted brush, set apart from the preset's name above it.
        kind.Bind(TextBlock.ForegroundProperty, kind.GetResourceObservable("AppTextMutedBrush"));
        text.Children.Add(kind);
        apply.Content = text;
        row.Children.Add(apply);

        var remove = new Button { Content = "✕", Padding = new Thickness(6, 2), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(remove, 1);
        remove.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
        row.Children.Add(remove);
        return row;
    }
}
