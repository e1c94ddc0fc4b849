/*
 * Builds the timeline's audio track header row and its options flyout in code rather than markup.
 * Visual parts get their values from bindings on the inherited DataContext, from theme resources,
 * and from localization keys. BuildAudioTrackHeader layers a tinted highlight, a thin level meter
 * and a control row inside one header. Its options button opens a panel made by
 * BuildAudioTrackOptions. Small static factories build the repeated toggles, letters, slider rows
 * and action buttons.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using AppAnimation2d.App.Icons;
using AppAnimation2d.App.Localization;

namespace AppAnimation2d.App.Views.Panels;

public sealed partial class TimelinePanel : UserControl
{
    /// <summary>
    /// The top byte of this ARGB value is the alpha, and it is zero, so the brush is fully
    /// transparent. It is used to hide the default backgrounds of the meter and the name box.
    /// </summary>
    private static readonly IBrush TransparentBrush = new ImmutableSolidColorBrush(0x00FFFFFFu);

    /// <summary>The master row above the tracks opens the master bus (volume, loudness, mix export) in the audio inspector.</summary>
    private void OnMasterRowPressed(object? sender, PointerPressedEventArgs e)
    {
        // A press does nothing unless the DataContext is a MainViewModel.
        if (DataContext is ViewModels.MainViewModel vm) vm.SelectAudioMaster();
    }

    private Control BuildAudioTrackHeader()
    {
        var header = new Border
        {
            Height = 44,
            BorderThickness = new Thickness(0, 1, 1, 0),
            Padding = new Thickness(0, 0, 4, 0),
        };
        BindResource(header, Border.BackgroundProperty, "AppPanelBrush");
        BindResource(header, Border.BorderBrushProperty, "AppBorderFaintBrush");
        // The last argument is false, so presses that a child control has already marked handled
        // do not reach the header handler.
        header.AddHandler(InputElement.PointerPressedEvent, OnAudioHeaderPressed,
            RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
        SetLocalized(header, ToolTip.TipProperty, "tip.audio.header");

        // A Panel draws its children on top of each other in the order they are added, so the
        // highlight sits behind, the meter is above it, and the control row is on top.
        var layers = new Panel();
        header.Child = layers;

        // Because IsHitTestVisible is false, clicks pass through the highlight to the header.
        var highlight = new Border { Opacity = 0.55, IsHitTestVisible = false };
        highlight.Bind(Border.BackgroundProperty, new Binding("HeaderBrush"));
        layers.Children.Add(highlight);

        // The range is 0 to 1, so MeterLevel is drawn as a fraction: for example, 0.5 fills half
        // the width left after the 8-pixel left margin.
        var level = new ProgressBar
        {
            Minimum = 0,
            Maximum = 1,
            Height = 3,
            MinHeight = 3,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(8, 0, 0, 2),
            Background = TransparentBrush,
            IsHitTestVisible = false,
        };
        level.Bind(RangeBase.ValueProperty, new Binding("MeterLevel"));
        level.Bind(TemplatedControl.ForegroundProperty, new Binding("KindBrush"));
        layers.Children.Add(level);

        // Column 0 is the 4-pixel accent strip, columns 1 to 3 hold the mute, solo and lock
        // toggles, column 4 holds the name and stretches, and column 5 holds the options button.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("4,Auto,Auto,Auto,*,Auto") };
        layers.Children.Add(row);

        var accent = new Border
        {
            Margin = new Thickness(0, 3, 0, 3),
            CornerRadius = new CornerRadius(2),
        };
        accent.Bind(Border.BackgroundProperty, new Binding("KindBrush"));
        // The accent never calls Grid.SetColumn, so it stays in the default column 0.
        row.Children.Add(accent);

        row.Children.Add(CreateRowToggle(1, "IsMuted", "tip.audio.mute",
            CreateRowLetter("audio.mute.letter", "AppPlayheadBrush")));
        row.Children.Add(CreateRowToggle(2, "IsSolo", "tip.audio.solo",
            CreateRowLetter("audio.solo.letter", "AppSoloBrush")));
        row.Children.Add(CreateRowToggle(3, "IsLocked", "tip.audio.lock",
            new IconView { Glyph = AppIcons.Lock, Classes = { "rowico" } }));

        var nameStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(nameStack, 4);
        row.Children.Add(nameStack);

        var nameBox = new TextBox
        {
            Background = TransparentBrush,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(4, 0, 4, 0),
            MinHeight = 0,
        };
        // The name is edited inline here, through the Name binding.
        nameBox.Bind(TextBox.TextProperty, new Binding("Name"));
        SetLocalized(nameBox, ToolTip.TipProperty, "tip.audio.name");
        nameStack.Children.Add(nameBox);

        var kindRun = new Run();
        kindRun.Bind(Run.TextProperty, new Binding("KindName"));
        var countRun = new Run();
        countRun.Bind(Run.TextProperty, new Binding("VolumeText"));
        // The line shows kind and volume separated by a fixed middle dot, for example "Music  ·  "
        // followed by the VolumeText value.
        var info = new TextBlock
        {
            Margin = new Thickness(4, 0, 0, 0),
            FontSize = 10.5,
            Inlines = new InlineCollection { kindRun, new Run("  ·  "), countRun },
        };
        BindResource(info, TextBlock.ForegroundProperty, "AppTextMutedBrush");
        nameStack.Children.Add(info);

        var optionsButton = new Button();
        Grid.SetColumn(optionsButton, 5);
        optionsButton.Classes.Add("rowbtn");
        SetLocalized(optionsButton, ToolTip.TipProperty, "tip.audio.options");
        // Each header builds its own options panel once, and the flyout reuses that panel every
        // time it opens.
        optionsButton.Flyout = new Flyout
        {
            Placement = PlacementMode.RightEdgeAlignedTop,
            Content = BuildAudioTrackOptions(),
        };
        optionsButton.Content = new IconView { Glyph = AppIcons.More, Classes = { "rowico" } };
        row.Children.Add(optionsButton);

        return header;
    }

    private static StackPanel BuildAudioTrackOptions()
    {
        var options = new StackPanel { Width = 260, Spacing = 9 };

        var title = new TextBlock { FontWeight = FontWeight.SemiBold };
        SetLocalized(title, TextBlock.TextProperty, "audio.track.title");
        options.Children.Add(title);

        var kind = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        kind.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("KindIndex"));
        // The order of these keys fixes what KindIndex means: dialogue is 0, music 1, effects 2
        // and ambience 3. Reordering them changes which kind each index selects.
        foreach (var key in new[] { "audio.kind.dialogue", "audio.kind.music", "audio.kind.effects", "audio.kind.ambience" })
        {
            var item = new ComboBoxItem();
            SetLocalized(item, ContentControl.ContentProperty, key);
            kind.Items.Add(item);
        }
        options.Children.Add(kind);

        // The format has three sections: positive, negative and zero. So 3.2 shows as "+3.2 dB",
        // -12 as "-12.0 dB" and 0 as "0 dB", within the slider range of -60 to 6.
        options.Children.Add(CreateSliderRow("audio.track.volume.label", -60, 6, "VolumeDb", "{0:+0.0;-0.0;0} dB", 58));
        // With F0, pan is shown as a whole number, so 37.6 reads "38". The 36-pixel minimum width
        // keeps the slider from shifting as the text length changes.
        options.Children.Add(CreateSliderRow("audio.track.pan", -100, 100, "PanPercent", "{0:F0}", 36));

        var help = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 11.5 };
        SetLocalized(help, TextBlock.TextProperty, "audio.track.help");
        BindResource(help, TextBlock.ForegroundProperty, "AppTextMutedBrush");
        options.Children.Add(help);

        options.Children.Add(CreateFlyoutAction("audio.track.fit", "FitAnimationCommand"));
        options.Children.Add(CreateFlyoutAction("audio.track.remove", "RemoveCommand"));

        return options;
    }

    /// <summary>
    /// The caller supplies the column, so this toggle has to match the column layout set up in
    /// BuildAudioTrackHeader.
    /// </summary>
    private static ToggleButton CreateRowToggle(int column, string isCheckedPath, string tipKey, object content)
    {
        var toggle = new ToggleButton();
        Grid.SetColumn(toggle, column);
        toggle.Classes.Add("rowbtn");
        toggle.Bind(ToggleButton.IsCheckedProperty, new Binding(isCheckedPath));
        SetLocalized(toggle, ToolTip.TipProperty, tipKey);
        toggle.Content = content;
        return toggle;
    }

    private static TextBlock CreateRowLetter(string textKey, string brushKey)
    {
        var letter = new TextBlock { FontSize = 11, FontWeight = FontWeight.Bold };
        SetLocalized(letter, TextBlock.TextProperty, textKey);
        BindResource(letter, TextBlock.ForegroundProperty, brushKey);
        return letter;
    }

    /// <summary>
    /// The slider and the readout bind the same path, so the text follows the value as the slider
    /// moves. valueWidth reserves room for the widest expected text.
    /// </summary>
    private static Grid CreateSliderRow(string labelKey, double minimum, double maximum, string valuePath, string format, double valueWidth)
    {
        var sliderRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 8 };

        var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontSize = 12 };
        SetLocalized(label, TextBlock.TextProperty, labelKey);
        sliderRow.Children.Add(label);

        var slider = new Slider
        {
            Minimum = minimum,
            Maximum = maximum,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(slider, 1);
        slider.Bind(RangeBase.ValueProperty, new Binding(valuePath));
        sliderRow.Children.Add(slider);

        var value = new TextBlock
        {
            MinWidth = valueWidth,
            TextAlignment = TextAlignment.Right,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(value, 2);
        value.Bind(TextBlock.TextProperty, new Binding(valuePath) { StringFormat = format });
        sliderRow.Children.Add(value);

        return sliderRow;
    }

    /// <summary>
    /// The command comes from the DataContext by path, so the button does nothing useful if that
    /// object has no such command.
    /// </summary>
    private static Button CreateFlyoutAction(string textKey, string commandPath)
    {
        var action = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        SetLocalized(action, ContentControl.ContentProperty, textKey);
        action.Bind(Button.CommandProperty, new Binding(commandPath));
        return action;
    }

    /// <summary>
    /// A resource observable reports the value again whenever the resource lookup changes, so
    /// colors follow theme switches with no further code.
    /// </summary>
    private static void BindResource(StyledElement target, AvaloniaProperty property, string resourceKey) =>
        target.Bind(property, target.GetResourceObservable(resourceKey));

    /// <summary>
    /// The extension may return a binding, which keeps the text in step with the language, or a
    /// plain value. Each needs a different call, because SetValue would store a binding object as a
    /// literal value.
    /// </summary>
    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        object value = new TExtension(key).ProvideValue(null!);
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
