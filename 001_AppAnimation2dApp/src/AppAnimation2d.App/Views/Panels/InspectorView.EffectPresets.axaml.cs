using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using AppAnimation2d.App.Icons;
using AppAnimation2d.App.Localization;

namespace AppAnimation2d.App.Views.Panels;

/// <summary>
/// Inspector panel. Uses compiled bindings (x:DataType) so XAML navigation stays direct.
/// </summary>
public sealed partial class InspectorView : UserControl
{
    // Constructor: the built one is in InspectorView.axaml.cs.

    /// <summary>
    /// Builds the row for one effect preset: a button that applies it and a
    /// button that removes it when removal is allowed.
    /// </summary>
    internal static Control BuildEffectPresetRow()
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 2d,
        };

        var apply = new Button();
        row.Children.Add(apply);
        apply.Classes.Add("ghost");
        apply.Classes.Add("sm");
        // These bindings name paths on the DataContext the row inherits, so one built row serves
        // any preset item.
        apply.Bind(ContentControl.ContentProperty, new Binding("Name"));
        apply.Bind(Button.CommandProperty, new Binding("ApplyCommand"));
        ToolTip.SetTip(apply, new TExtension("tip.effect.preset.apply").ProvideValue(null!));

        var remove = new Button();
        row.Children.Add(remove);
        remove.Classes.Add("iconbtn");
        remove.Classes.Add("ghost");
        remove.Classes.Add("sm");
        remove.Classes.Add("danger");
        // Only presets whose IsUser is true show the remove button; the others can only be
        // applied.
        remove.Bind(IsVisibleProperty, new Binding("IsUser"));
        remove.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
        ToolTip.SetTip(remove, new TExtension("tip.effect.preset.remove").ProvideValue(null!));

        var icon = new IconView
        {
            Glyph = AppIcons.Close,
        };
        icon.Classes.Add("optico");
        remove.Content = icon;

        return row;
    }
}
