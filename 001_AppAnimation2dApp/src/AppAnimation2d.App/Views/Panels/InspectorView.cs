/*
 * Builds the item panels and per-item controls for the inspector's chip and preset lists in code,
 * and assigns them to lists declared in the XAML. Each panel property hands back a WrapPanel
 * template with its own spacing. Each data template calls a builder that creates one control and
 * binds it to the item's properties by name. Color swatches and preset buttons route clicks to
 * handlers on this view. Accent and action buttons bind an item command instead.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using System;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using AppAnimation2d.App.Localization;

namespace AppAnimation2d.App.Views.Panels;

public sealed partial class InspectorView : Avalonia.Controls.UserControl
{
    /// <summary>The chip lists of the XAML take their panels and templates from the builders below.</summary>
    private void AttachTemplates()
    {
        // Every template property getter builds a new template object on each read, so no template
        // instance is shared between lists.
        ColorChipsList.ItemsPanel = ColorSwatchPanel;
        ColorChipsList.ItemTemplate = ColorSwatchTemplate;
        CardChipsList.ItemsPanel = AccentSwatchPanel;
        CardChipsList.ItemTemplate = AccentSwatchTemplate;
        FocusChipsList.ItemsPanel = ActionButtonPanel;
        FocusChipsList.ItemTemplate = ActionButtonTemplate;
        OutputPresetsList.ItemsPanel = PresetPanel;
        OutputPresetsList.ItemTemplate = PresetTemplate;
        EffectPresetsList.ItemsPanel = ActionButtonPanel;
        // The effect presets list shares the action-button panel but builds its rows with its own
        // builder.
        EffectPresetsList.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildEffectPresetRow());
    }

    /// <summary>
    /// Every list item is one wrapped chip, so rows flow onto new lines as the inspector narrows.
    /// </summary>
    private ITemplate<Panel?> ColorSwatchPanel =>
        new FuncTemplate<Panel?>(() => new WrapPanel { ItemSpacing = 4, LineSpacing = 4 });

    private IDataTemplate ColorSwatchTemplate =>
        new FuncDataTemplate<object>((_, _) => BuildColorSwatch());

    private ITemplate<Panel?> AccentSwatchPanel =>
        new FuncTemplate<Panel?>(() => new WrapPanel { ItemSpacing = 4, LineSpacing = 4 });

    private IDataTemplate AccentSwatchTemplate =>
        new FuncDataTemplate<object>((_, _) => BuildAccentSwatch());

    private ITemplate<Panel?> PlainWrapPanel =>
        new FuncTemplate<Panel?>(() => new WrapPanel());

    private ITemplate<Panel?> ActionButtonPanel =>
        new FuncTemplate<Panel?>(() => new WrapPanel { ItemSpacing = 6, LineSpacing = 6 });

    private IDataTemplate ActionButtonTemplate =>
        new FuncDataTemplate<object>((_, _) => BuildActionButton());

    private ITemplate<Panel?> PresetPanel =>
        new FuncTemplate<Panel?>(() => new WrapPanel { ItemSpacing = 5, LineSpacing = 5 });

    private IDataTemplate PresetTemplate =>
        new FuncDataTemplate<object>((_, _) => BuildPresetButton());

    private ITemplate<Panel?> LabelPanel =>
        new FuncTemplate<Panel?>(() => new WrapPanel());

    private IDataTemplate LabelTemplate =>
        new FuncDataTemplate<object>((_, _) => BuildLabel());

    /// <summary>
    /// This is an instance method because the swatch's click goes to OnColorClick on this view. The
    /// bindings resolve against the item set as the button's DataContext.
    /// </summary>
    private Control BuildColorSwatch()
    {
        // A 20 by 20 button with corner radius 10 draws as a circle. MinHeight 0 stops a theme
        // minimum from making it taller.
        var button = new Button
        {
            Width = 20,
            Height = 20,
            Padding = new Thickness(0),
            MinHeight = 0,
            CornerRadius = new CornerRadius(10),
        };
        button.Click += OnColorClick;
        // The item supplies the fill brush.
        button.Bind(TemplatedControl.BackgroundProperty, new Binding("Brush"));
        // The ring brush comes from a resource observable, so it follows resource changes such as
        // a theme switch.
        button.Bind(TemplatedControl.BorderBrushProperty, button.GetResourceObservable("AppSwatchRingBrush"));
        button.BorderThickness = new Thickness(2);

        var content = new Panel();
        button.Content = content;

        // A cross shown only while the item's IsNone is true.
        var noneMark = new Avalonia.Controls.Shapes.Path();
        content.Children.Add(noneMark);
        noneMark.Bind(Visual.IsVisibleProperty, new Binding("IsNone"));
        noneMark.Bind(Shape.StrokeProperty, noneMark.GetResourceObservable("AppTextMutedBrush"));
        noneMark.StrokeThickness = 1.6;
        noneMark.Stretch = Stretch.Uniform;
        noneMark.Width = 8;
        noneMark.Height = 8;
        // The cross is drawn in a 24-unit space, and Stretch.Uniform scales it down into the 8 by
        // 8 box.
        noneMark.Data = Geometry.Parse("M3,3 L21,21 M21,3 L3,21");

        // A 6 px dot that shows over the fill while IsSelected is true.
        var selectedDot = new Ellipse();
        content.Children.Add(selectedDot);
        selectedDot.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
        selectedDot.Width = 6;
        selectedDot.Height = 6;
        selectedDot.Bind(Shape.FillProperty, selectedDot.GetResourceObservable("AppOnAccentBrush"));

        return button;
    }

    /// <summary>
    /// Accent swatches need no handler on this view, so the builder is static. Size 22 with radius
    /// 11 again gives a circle.
    /// </summary>
    private static Control BuildAccentSwatch()
    {
        var button = new Button
        {
            Width = 22,
            Height = 22,
            Padding = new Thickness(0),
            MinHeight = 0,
            CornerRadius = new CornerRadius(11),
        };
        // A click runs the item's ApplyCommand.
        button.Bind(Button.CommandProperty, new Binding("ApplyCommand"));
        button.Bind(TemplatedControl.BackgroundProperty, new Binding("Brush"));
        button.Bind(TemplatedControl.BorderBrushProperty, button.GetResourceObservable("AppBorderStrongBrush"));
        button.BorderThickness = new Thickness(1);
        return button;
    }

    /// <summary>
    /// A small ghost-styled button whose label is the item's Name and whose click runs the item's
    /// ApplyCommand.
    /// </summary>
    private static Control BuildActionButton()
    {
        var button = new Button();
        button.Classes.Add("ghost");
        button.Classes.Add("sm");
        button.Bind(ContentControl.ContentProperty, new Binding("Name"));
        button.Bind(Button.CommandProperty, new Binding("ApplyCommand"));
        // Every action button gets the same tooltip key, whatever its item.
        SetLocalizedTip(button, "tip.camera.focus.on");
        return button;
    }

    /// <summary>
    /// The button's text comes from the item's Label. The click goes to OnPresetClick on this view,
    /// not to an item command.
    /// </summary>
    private Control BuildPresetButton()
    {
        var button = new Button();
        button.Bind(ContentControl.ContentProperty, new Binding("Label"));
        button.Margin = new Thickness(0);
        button.Padding = new Thickness(8, 2, 8, 2);
        button.FontSize = 11;
        button.Click += OnPresetClick;
        return button;
    }

    /// <summary>
    /// Shows the item's Text as plain text.
    /// </summary>
    private static Control BuildLabel()
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Text"));
        return text;
    }

    /// <summary>
    /// Resolves a localization key outside XAML by calling the extension's ProvideValue directly.
    /// </summary>
    private static void SetLocalizedTip(Control control, string key)
    {
        var tip = new TExtension(key).ProvideValue(null!);
        // A binding result is bound, so the tip follows its source. Any other value is set once as
        // a fixed tip.
        if (tip is BindingBase binding)
            control.Bind(ToolTip.TipProperty, binding);
        else
            ToolTip.SetTip(control, tip);
    }
}
