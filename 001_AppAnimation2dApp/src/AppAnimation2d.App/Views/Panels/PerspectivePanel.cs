using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;
using AppAnimation2d.App.Controls;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.ViewModels;

#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member

namespace AppAnimation2d.App.Views.Panels;

public sealed partial class PerspectivePanel : UserControl
{
    public PerspectivePanel()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        var root = new StackPanel { Spacing = 10, MinWidth = 220, MaxWidth = 340 };
        root.Bind(StyledElement.DataContextProperty, new Binding("PerspectivePanel"));

        root.Styles.Add(new Style(x => x.OfType<Border>().Class("section"))
        {
            Setters =
            {
                new Setter(Decorator.PaddingProperty, new Thickness(10)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(10)),
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("AppPanelBrush")),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("AppBorderBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
            },
        });
        root.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("label"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 12d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            },
        });
        root.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("help"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 11d),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("AppTextMutedBrush")),
            },
        });
        root.Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("kind"))
        {
            Setters =
            {
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(4, 6)),
            },
        });

        var header = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 12.5, TextWrapping = TextWrapping.Wrap };
        header.Bind(TextBlock.TextProperty, new Binding("Owner"));
        header.Bind(TextBlock.ForegroundProperty, header.GetResourceObservable("AppInfoBrush"));
        root.Children.Add(header);

        var headerHelp = new TextBlock();
        headerHelp.Bind(TextBlock.TextProperty, new Binding("Summary"));
        headerHelp.Classes.Add("help");
        root.Children.Add(headerHelp);

        var kinds = new ItemsControl();
        TourMark.SetId(kinds, "perspective.kinds");
        kinds.Bind(ItemsControl.ItemsSourceProperty, new Binding("Kinds"));
        kinds.ItemsPanel = new FuncTemplate<Panel>(CreateKindsPanel);
        kinds.ItemTemplate = new FuncDataTemplate<PerspectivePanelViewModel.KindTile>((_, _) => CreateKindTile());
        root.Children.Add(kinds);

        root.Children.Add(BuildBoxSection());
        root.Children.Add(BuildMagnetSection());
        root.Children.Add(BuildLookSection());
        root.Children.Add(BuildAdjustSection());
        root.Children.Add(BuildPresetsSection());

        Content = root;
    }

    private static Border BuildBoxSection()
    {
        var body = new StackPanel { Spacing = 6 };
        body.Children.Add(LocalizedText("persp.box.title", "label"));
        body.Children.Add(LocalizedText("persp.box.help", "help"));

        var create = WideButton("persp.box.create", "CreateBoxCommand");
        create.Bind(Visual.IsVisibleProperty, new Binding("!HasBox"));
        body.Children.Add(create);

        var box = new StackPanel { Spacing = 4 };
        box.Bind(Visual.IsVisibleProperty, new Binding("HasBox"));

        var info = new TextBlock { FontSize = 11.5 };
        info.Bind(TextBlock.TextProperty, new Binding("BoxKindText"));
        info.Bind(TextBlock.ForegroundProperty, info.GetResourceObservable("AppInfoBrush"));
        box.Children.Add(info);

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("76,*,Auto"),
            ColumnSpacing = 8,
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto"),
            RowSpacing = 2,
        };

        grid.Children.Add(RowLabel("persp.box.yaw", 0, "tip.persp.box.yaw"));
        grid.Children.Add(RowSlider(0, -89, 89, "BoxYaw"));
        grid.Children.Add(RowValue(0, "BoxYaw", "{0:0}°"));

        grid.Children.Add(RowLabel("persp.box.pitch", 1, "tip.persp.box.pitch"));
        grid.Children.Add(RowSlider(1, -80, 80, "BoxPitch"));
        grid.Children.Add(RowValue(1, "BoxPitch", "{0:0}°"));

        grid.Children.Add(RowLabel("persp.box.roll", 2, null));
        grid.Children.Add(RowSlider(2, -180, 180, "BoxRoll"));
        grid.Children.Add(RowValue(2, "BoxRoll", "{0:0}°"));

        grid.Children.Add(RowLabel("persp.box.size", 3, null));
        var size = new Slider { Minimum = 10 };
        Grid.SetRow(size, 3);
        Grid.SetColumn(size, 1);
        size.Bind(RangeBase.MaximumProperty, new Binding("BoxSizeMax"));
        size.Bind(RangeBase.ValueProperty, new Binding("BoxSize"));
        grid.Children.Add(size);
        grid.Children.Add(RowValue(3, "BoxSize", "{0:0}"));

        grid.Children.Add(RowLabel("persp.box.lens", 4, "tip.persp.box.lens"));
        grid.Children.Add(RowSlider(4, 12, 200, "BoxLensMm"));
        grid.Children.Add(RowValue(4, "BoxLensMm", "{0:0} mm"));

        box.Children.Add(grid);

        var lensHelp = new TextBlock();
        lensHelp.Bind(TextBlock.TextProperty, new Binding("BoxLensText"));
        lensHelp.Classes.Add("help");
        box.Children.Add(lensHelp);

        box.Children.Add(LocalizedCheckBox("persp.box.fisheye", "BoxFisheye", "tip.persp.box.fisheye"));
        box.Children.Add(LocalizedCheckBox("persp.box.follows", "BoxFollowsCamera", "tip.persp.box.follows"));

        var release = WideButton("persp.box.release", "ReleaseBoxCommand");
        Localize(release, ToolTip.TipProperty, "tip.persp.box.release");
        box.Children.Add(release);

        body.Children.Add(box);
        return Section(body);
    }

    private static Border BuildMagnetSection()
    {
        var body = new StackPanel { Spacing = 6 };

        var visible = new ToggleSwitch();
        visible.Bind(ToggleButton.IsCheckedProperty, new Binding("Visible"));
        Localize(visible, ToggleSwitch.OnContentProperty, "persp.visible");
        Localize(visible, ToggleSwitch.OffContentProperty, "persp.hidden");
        body.Children.Add(visible);

        var magnet = new ToggleSwitch();
        magnet.Bind(ToggleButton.IsCheckedProperty, new Binding("Snap"));
        Localize(magnet, ToggleSwitch.OnContentProperty, "persp.magnet.on");
        Localize(magnet, ToggleSwitch.OffContentProperty, "persp.magnet.off");
        Localize(magnet, ToolTip.TipProperty, "tip.persp.magnet");
        body.Children.Add(magnet);

        var strength = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 8,
        };
        strength.Bind(InputElement.IsEnabledProperty, new Binding("Snap"));
        Localize(strength, ToolTip.TipProperty, "tip.persp.strength");
        strength.Children.Add(RowLabel("persp.strength", 0, null));
        strength.Children.Add(RowSlider(0, 0, 100, "StrengthPercent"));
        strength.Children.Add(RowValue(0, "StrengthPercent", "{0:0} %"));
        body.Children.Add(strength);

        var pressure = LocalizedCheckBox("persp.pressure", "PressureFrees", "tip.persp.pressure");
        pressure.Bind(InputElement.IsEnabledProperty, new Binding("Snap"));
        body.Children.Add(pressure);

        var section = Section(body);
        section.Bind(InputElement.IsEnabledProperty, new Binding("HasGuide"));
        return section;
    }

    private Border BuildLookSection()
    {
        var body = new StackPanel { Spacing = 6 };
        body.Children.Add(LocalizedText("persp.look", "label"));

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("76,*,Auto"),
            ColumnSpacing = 8,
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            RowSpacing = 4,
        };

        grid.Children.Add(RowLabel("persp.opacity", 0, null));
        grid.Children.Add(RowSlider(0, 5, 100, "OpacityPercent"));
        grid.Children.Add(RowValue(0, "OpacityPercent", "{0:0} %"));

        grid.Children.Add(RowLabel("persp.density", 1, "tip.persp.density"));
        var density = RowSlider(1, 4, 96, "Density");
        Localize(density, ToolTip.TipProperty, "tip.persp.density");
        grid.Children.Add(density);
        grid.Children.Add(RowValue(1, "Density", "{0:0}"));

        body.Children.Add(grid);

        var colors = new ItemsControl();
        colors.Bind(ItemsControl.ItemsSourceProperty, new Binding("Colors"));
        colors.ItemsPanel = new FuncTemplate<Panel>(CreateColorsPanel);
        colors.ItemTemplate = new FuncDataTemplate<PerspectivePanelViewModel.ColorChip>((_, _) => CreateColorChip());
        body.Children.Add(colors);

        var section = Section(body);
        section.Bind(InputElement.IsEnabledProperty, new Binding("HasGuide"));
        return section;
    }

    private Border BuildAdjustSection()
    {
        var body = new StackPanel { Spacing = 6 };
        body.Children.Add(LocalizedText("persp.adjust", "label"));

        var horizon = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("76,*,Auto"),
            ColumnSpacing = 8,
        };
        horizon.Bind(Visual.IsVisibleProperty, new Binding("!IsIsometric"));
        horizon.Children.Add(RowLabel("persp.horizon", 0, "tip.persp.horizon"));
        horizon.Children.Add(RowSlider(0, -45, 45, "Horizon"));
        var resetHorizon = new Button { MinWidth = 48, Padding = new Thickness(4, 2) };
        Grid.SetColumn(resetHorizon, 2);
        resetHorizon.Bind(ContentControl.ContentProperty, new Binding("Horizon") { StringFormat = "{0:0.#}°" });
        resetHorizon.Bind(Button.CommandProperty, new Binding("ResetHorizonCommand"));
        Localize(resetHorizon, ToolTip.TipProperty, "tip.persp.horizon.reset");
        horizon.Children.Add(resetHorizon);
        body.Children.Add(horizon);

        var isoAngle = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("76,*,Auto"),
            ColumnSpacing = 8,
        };
        isoAngle.Bind(Visual.IsVisibleProperty, new Binding("IsIsometric"));
        isoAngle.Children.Add(RowLabel("persp.isoangle", 0, "tip.persp.isoangle"));
        isoAngle.Children.Add(RowSlider(0, 5, 85, "IsoAngle"));
        isoAngle.Children.Add(RowValue(0, "IsoAngle", "{0:0.#}°"));
        body.Children.Add(isoAngle);

        var radius = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("76,*,Auto"),
            ColumnSpacing = 8,
        };
        radius.Bind(Visual.IsVisibleProperty, new Binding("IsFisheye"));
        radius.Children.Add(RowLabel("persp.radius", 0, "tip.persp.radius"));
        var radiusSlider = new Slider { Minimum = 50 };
        radiusSlider.Bind(RangeBase.MaximumProperty, new Binding("RadiusMax"));
        radiusSlider.Bind(RangeBase.ValueProperty, new Binding("Radius"));
        Grid.SetColumn(radiusSlider, 1);
        radius.Children.Add(radiusSlider);
        radius.Children.Add(RowValue(0, "Radius", "{0:0}"));
        body.Children.Add(radius);

        var points = new ItemsControl();
        points.Bind(ItemsControl.ItemsSourceProperty, new Binding("Points"));
        points.ItemTemplate = new FuncDataTemplate<PerspectivePanelViewModel.PointRow>((_, _) => CreatePointRow());
        body.Children.Add(points);

        var addPoint = WideButton("persp.addpoint", "AddPointCommand");
        addPoint.Bind(Visual.IsVisibleProperty, new Binding("CanAddPoint"));
        body.Children.Add(addPoint);

        body.Children.Add(LocalizedText("persp.adjust.help", "help"));
        body.Children.Add(WideButton("persp.clear", "ClearCommand"));

        var section = Section(body);
        section.Bind(Visual.IsVisibleProperty, new Binding("HasGuide"));
        return section;
    }

    private Border BuildPresetsSection()
    {
        var body = new StackPanel { Spacing = 6 };
        body.Children.Add(LocalizedText("persp.presets", "label"));
        body.Children.Add(LocalizedText("persp.presets.help", "help"));

        var save = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 6,
        };
        save.Bind(InputElement.IsEnabledProperty, new Binding("HasGuide"));

        var name = new TextBox();
        name.Bind(TextBox.TextProperty, new Binding("PresetName"));
        Localize(name, TextBox.PlaceholderTextProperty, "persp.preset.name");
        save.Children.Add(name);

        var saveButton = new Button();
        Grid.SetColumn(saveButton, 1);
        Localize(saveButton, ContentControl.ContentProperty, "persp.preset.save");
        saveButton.Bind(Button.CommandProperty, new Binding("SavePresetCommand"));
        save.Children.Add(saveButton);

        body.Children.Add(save);

        var presets = new ItemsControl();
        presets.Bind(ItemsControl.ItemsSourceProperty, new Binding("Presets"));
        presets.ItemTemplate = new FuncDataTemplate<PerspectivePanelViewModel.PresetRow>((_, _) => CreatePresetRow());
        body.Children.Add(presets);

        return Section(body);
    }

    private static Border Section(StackPanel body)
    {
        var section = new Border { Child = body };
        section.Classes.Add("section");
        return section;
    }

    private static TextBlock LocalizedText(string key, string cssClass)
    {
        var text = new TextBlock();
        Localize(text, TextBlock.TextProperty, key);
        text.Classes.Add(cssClass);
        return text;
    }

    private static Button WideButton(string key, string commandPath)
    {
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        Localize(button, ContentControl.ContentProperty, key);
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        return button;
    }

    private static CheckBox LocalizedCheckBox(string key, string checkedPath, string tipKey)
    {
        var checkBox = new CheckBox();
        Localize(checkBox, ContentControl.ContentProperty, key);
        checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding(checkedPath));
        Localize(checkBox, ToolTip.TipProperty, tipKey);
        return checkBox;
    }

    private static TextBlock RowLabel(string key, int row, string? tipKey)
    {
        var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontSize = 12 };
        Grid.SetRow(label, row);
        Localize(label, TextBlock.TextProperty, key);
        if (tipKey != null)
        {
            Localize(label, ToolTip.TipProperty, tipKey);
        }
        return label;
    }

    private static Slider RowSlider(int row, double minimum, double maximum, string valuePath)
    {
        var slider = new Slider { Minimum = minimum, Maximum = maximum };
        Grid.SetRow(slider, row);
        Grid.SetColumn(slider, 1);
        slider.Bind(RangeBase.ValueProperty, new Binding(valuePath));
        return slider;
    }

    private static TextBlock RowValue(int row, string valuePath, string format)
    {
        var value = new TextBlock
        {
            MinWidth = 40,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12,
        };
        Grid.SetRow(value, row);
        Grid.SetColumn(value, 2);
        value.Bind(TextBlock.TextProperty, new Binding(valuePath) { StringFormat = format });
        return value;
    }

    private static void Localize(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        var value = new TExtension(key).ProvideValue(NoServices.Instance);
        if (value is BindingBase binding)
        {
            target.Bind(property, binding);
        }
        else
        {
            target.SetValue(property, value);
        }
    }

    private sealed class NoServices : IServiceProvider
    {
        public static readonly NoServices Instance = new();

        public object? GetService(Type serviceType) => null;
    }
}

#pragma warning restore CS1591
