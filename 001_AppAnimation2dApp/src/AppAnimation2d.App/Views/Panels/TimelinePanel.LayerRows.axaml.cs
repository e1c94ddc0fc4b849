/*
 * Builds, in code rather than markup, the name cell shown for each timeline row: an outer border,
 * a context menu, an options flyout and a grid of toggles, badges, a name label or editor, an
 * opacity slider and an options button. The bindings are created without a source, so they resolve
 * against the DataContext the row inherits. The same row properties both fill in values and show
 * or hide elements for each row kind. Localized text goes through Tr or TipText and then
 * SetLocalized, which binds or sets depending on what the extension returns. Theme brushes are
 * bound through BindResource.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using AppAnimation2d.App.Controls;
using AppAnimation2d.App.Icons;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.ViewModels;

namespace AppAnimation2d.App.Views.Panels;

public sealed partial class TimelinePanel : UserControl
{
    // Baris nama layer: bingkai luar, menu konteks, flyout opsi dan isi baris.
    private Border BuildLayerNameRow()
    {
        // The border is drawn on the right and bottom only, so each row contributes its own right
        // edge and underline and stacked rows share one line between them rather than drawing two.
        var row = new Border
        {
            BorderThickness = new Thickness(0, 0, 1, 1),
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        // Height and the "TagTint" background cover the whole row, while the inner border set
        // below paints "NameBackground" on top of it.
        row.Bind(Layoutable.HeightProperty, RowBinding("Height"));
        row.Bind(Border.BackgroundProperty, RowBinding("TagTint"));
        // This binds to a resource observable rather than doing a one-time lookup, so the border
        // brush follows later changes to the AppBorderFaintBrush resource, e.g. a theme switch.
        BindResource(row, Border.BorderBrushProperty, "AppBorderFaintBrush");
        row.Loaded += OnLayerNameLoaded;

        var name = new Border { Padding = new Thickness(0, 0, 4, 0) };
        TourMark.SetId(name, "timeline.layername");
        name.Bind(Border.BackgroundProperty, RowBinding("NameBackground"));
        // The menu and the flyout are built per row and attached to the inner border, so their
        // source-less bindings read the same row data as the cell itself.
        name.ContextMenu = BuildLayerContextMenu();
        // An attached flyout does not open by itself; it appears only when
        // FlyoutBase.ShowAttachedFlyout is called for this element.
        FlyoutBase.SetAttachedFlyout(name, BuildLayerOptionsFlyout());
        name.Child = BuildLayerRowGrid();

        row.Child = name;
        return row;
    }

    private ContextMenu BuildLayerContextMenu()
    {
        // Each entry's visibility is bound to a row flag, so one menu layout serves every row kind
        // and hides what does not apply. For example, the mask entries need "CanMask" or
        // "IsMasked", and group masking needs "IsGroupRow".
        var menu = new ContextMenu();

        var drawings = RowMenuItem("layer.menu.drawings", "IsLayerRow");
        drawings.Click += OnDrawingsClick;
        SetLocalized(drawings, ToolTip.TipProperty, Tr("tip.layer.drawings"));
        menu.Items.Add(drawings);

        var paletteFromImage = RowMenuItem("layer.menu.palettefromimage", "HasImage");
        paletteFromImage.Click += OnPaletteFromImageClick;
        SetLocalized(paletteFromImage, ToolTip.TipProperty, Tr("tip.layer.palettefromimage"));
        menu.Items.Add(paletteFromImage);

        var maskBelow = RowMenuItem("mask.menu.below", "CanMask");
        maskBelow.Click += OnMaskBelowClick;
        menu.Items.Add(maskBelow);

        var maskWith = RowMenuItem("mask.menu.with", "CanMask");
        maskWith.SubmenuOpened += OnMaskWithOpened;
        // The placeholder child makes this item a submenu parent, so it shows an arrow and raises
        // SubmenuOpened when opened. What the submenu finally lists is up to OnMaskWithOpened.
        maskWith.Items.Add(new MenuItem { Header = "…" });
        menu.Items.Add(maskWith);

        // This is a disabled, header-only line. It shows the "MaskByText" status while the row is
        // masked and cannot be clicked.
        var maskStatus = new MenuItem { IsEnabled = false };
        maskStatus.Bind(MenuItem.HeaderProperty, RowBinding("MaskByText"));
        maskStatus.Bind(Visual.IsVisibleProperty, RowBinding("IsMasked"));
        menu.Items.Add(maskStatus);

        var maskInvert = RowMenuItem("mask.menu.invert", "IsMasked");
        maskInvert.ToggleType = MenuItemToggleType.CheckBox;
        // OneWay means the check mark only mirrors "MaskInverted". The binding never writes a
        // click back, so the change has to go through OnMaskInvertClick.
        maskInvert.Bind(MenuItem.IsCheckedProperty, RowBinding("MaskInverted", BindingMode.OneWay));
        maskInvert.Click += OnMaskInvertClick;
        SetLocalized(maskInvert, ToolTip.TipProperty, Tr("tip.mask.invert"));
        menu.Items.Add(maskInvert);

        var maskShape = RowMenuItem("mask.menu.showshape", "IsMasked");
        maskShape.ToggleType = MenuItemToggleType.CheckBox;
        maskShape.Bind(MenuItem.IsCheckedProperty, RowBinding("MaskShapeShown", BindingMode.OneWay));
        maskShape.Click += OnMaskShapeClick;
        SetLocalized(maskShape, ToolTip.TipProperty, Tr("tip.mask.showshape"));
        menu.Items.Add(maskShape);

        var unmask = RowMenuItem("mask.menu.remove", "IsMasked");
        unmask.Click += OnUnmaskClick;
        menu.Items.Add(unmask);

        var maskGroup = RowMenuItem("mask.menu.group", "IsGroupRow");
        maskGroup.SubmenuOpened += OnMaskGroupOpened;
        SetLocalized(maskGroup, ToolTip.TipProperty, Tr("tip.mask.group"));
        // This uses the same placeholder child as the mask-with submenu, and its contents are
        // handled by OnMaskGroupOpened.
        maskGroup.Items.Add(new MenuItem { Header = "…" });
        menu.Items.Add(maskGroup);

        var unmaskGroup = RowMenuItem("mask.menu.groupremove", "IsGroupMasked");
        unmaskGroup.Click += OnUnmaskGroupClick;
        menu.Items.Add(unmaskGroup);

        var separator = new Separator();
        // The divider follows "IsLayerRow", independently of the join item's own "CanJoin"
        // visibility.
        separator.Bind(Visual.IsVisibleProperty, RowBinding("IsLayerRow"));
        menu.Items.Add(separator);

        var join = RowMenuItem("join.menu", "CanJoin");
        join.ToggleType = MenuItemToggleType.CheckBox;
        join.Bind(MenuItem.IsCheckedProperty, RowBinding("IsJoined", BindingMode.OneWay));
        join.Click += OnJoinClick;
        SetLocalized(join, ToolTip.TipProperty, Tr("tip.rig.patch"));
        menu.Items.Add(join);

        return menu;
    }

    private Flyout BuildLayerOptionsFlyout()
    {
        // The fixed 250-pixel width keeps the flyout from resizing as names or tags change.
        var panel = new StackPanel { Width = 250, Spacing = 9 };

        var title = new TextBlock { FontWeight = FontWeight.SemiBold };
        SetLocalized(title, TextBlock.TextProperty, Tr("layer.options.title"));
        BindResource(title, TextBlock.ForegroundProperty, "AppTextBrush");
        panel.Children.Add(title);

        var nameBox = new TextBox();
        // TextBox.Text binds TwoWay by default, so typing here writes "Name" directly. The in-row
        // editor is bound to the same property.
        nameBox.Bind(TextBox.TextProperty, RowBinding("Name"));
        SetLocalized(nameBox, ToolTip.TipProperty, Tr("tip.layername"));
        panel.Children.Add(nameBox);

        // The three columns hold the label at its natural width, the slider taking the rest, and
        // the percentage text at its natural width.
        var opacity = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 8,
        };
        opacity.Bind(Visual.IsVisibleProperty, RowBinding("IsLayerRow"));
        SetLocalized(opacity, ToolTip.TipProperty, Tr("tip.layer.opacity"));

        var opacityLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontSize = 12 };
        SetLocalized(opacityLabel, TextBlock.TextProperty, Tr("layer.options.opacity"));
        opacity.Children.Add(opacityLabel);

        // The 0–100 range matches a percentage. Value binds TwoWay by default, so dragging the
        // slider writes "OpacityPercent".
        var opacitySlider = new Slider { Minimum = 0, Maximum = 100, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(opacitySlider, 1);
        opacitySlider.Bind(RangeBase.ValueProperty, RowBinding("OpacityPercent"));
        opacity.Children.Add(opacitySlider);

        var opacityValue = new TextBlock
        {
            MinWidth = 36,
            TextAlignment = TextAlignment.Right,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(opacityValue, 2);
        // A plain Binding behaves like RowBinding with the default mode. F0 rounds to a whole
        // percent, e.g. 37.6 shows as "38%".
        opacityValue.Bind(TextBlock.TextProperty, new Binding("OpacityPercent") { StringFormat = "{0:F0}%" });
        opacity.Children.Add(opacityValue);
        panel.Children.Add(opacity);

        // Check boxes bind IsChecked TwoWay by default, so ticking one sets the row flag without
        // any Click handler.
        var visible = OptionCheckBox("layer.options.visible", "IsVisible");
        SetLocalized(visible, ToolTip.TipProperty, TipText("tip.visible", "layer.visible"));
        panel.Children.Add(visible);

        var locked = OptionCheckBox("layer.options.locked", "IsLocked");
        locked.Bind(Visual.IsVisibleProperty, RowBinding("IsLayerRow"));
        SetLocalized(locked, ToolTip.TipProperty, TipText("tip.layer.lock", "layer.lock"));
        panel.Children.Add(locked);

        var solo = OptionCheckBox("layer.options.solo", "IsSolo");
        solo.Bind(Visual.IsVisibleProperty, RowBinding("IsLayerRow"));
        SetLocalized(solo, ToolTip.TipProperty, TipText("tip.layer.solo", "layer.solo"));
        panel.Children.Add(solo);

        var guide = OptionCheckBox("layer.options.guide", "IsGuide");
        guide.Bind(Visual.IsVisibleProperty, RowBinding("IsLayerRow"));
        SetLocalized(guide, ToolTip.TipProperty, Tr("tip.layer.guide"));
        panel.Children.Add(guide);

        // This option is shown only when "HasRig" is true, unlike the neighbouring options, which
        // are tied to "IsLayerRow".
        var deformers = OptionCheckBox("layer.options.deformers", "ShowDeformers");
        deformers.Bind(Visual.IsVisibleProperty, RowBinding("HasRig"));
        SetLocalized(deformers, ToolTip.TipProperty, Tr("tip.layer.deformers"));
        panel.Children.Add(deformers);

        var tags = new StackPanel { Spacing = 5 };
        tags.Bind(Visual.IsVisibleProperty, RowBinding("IsLayerRow"));
        SetLocalized(tags, ToolTip.TipProperty, Tr("tip.layer.tag"));

        var tagsLabel = new TextBlock { FontSize = 12 };
        SetLocalized(tagsLabel, TextBlock.TextProperty, Tr("layer.options.tag"));
        tags.Children.Add(tagsLabel);

        // Chips are laid out in the panel returned by BuildTagChipsPanel. Each item of "TagChips"
        // is rendered by BuildTagChip through a template typed to LayerRowViewModel.TagChip.
        var tagChips = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(BuildTagChipsPanel),
            ItemTemplate = new FuncDataTemplate<LayerRowViewModel.TagChip>((chip, _) => BuildTagChip(chip)),
        };
        tagChips.Bind(ItemsControl.ItemsSourceProperty, RowBinding("TagChips"));
        tags.Children.Add(tagChips);
        panel.Children.Add(tags);

        // The button stretches to the flyout's width with centred content. It shows only for layer
        // rows and its click goes to OnLayerDeleteClick.
        var delete = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        delete.Bind(Visual.IsVisibleProperty, RowBinding("IsLayerRow"));
        SetLocalized(delete, ContentControl.ContentProperty, Tr("layer.options.delete"));
        delete.Click += OnLayerDeleteClick;
        panel.Children.Add(delete);

        // The flyout opens beside the right edge of the name cell, with the top edges aligned.
        return new Flyout
        {
            Placement = PlacementMode.RightEdgeAlignedTop,
            Content = panel,
        };
    }

    private Grid BuildLayerRowGrid()
    {
        // Column map: 0 is a fixed 5-pixel color strip, and 1–3 hold the eye, lock and solo
        // toggles. Column 4 is shared by the deformer toggle, kind badge and folder button. Column
        // 5 takes the remaining width for the name, 6 holds the row opacity slider and 7 the
        // options button.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("5,Auto,Auto,Auto,Auto,*,Auto,Auto") };
        // The "Indent" margin shifts the whole grid, color strip included.
        grid.Bind(Layoutable.MarginProperty, RowBinding("Indent"));

        // No column is set, so the strip sits in column 0 and is 5 pixels wide.
        var colorStrip = new Border { CornerRadius = new CornerRadius(0, 2, 2, 0) };
        colorStrip.Bind(Border.BackgroundProperty, RowBinding("TagBrush"));
        grid.Children.Add(colorStrip);

        var eye = RowToggle(1);
        eye.Bind(ToggleButton.IsCheckedProperty, RowBinding("IsVisible"));
        // In Avalonia a leading "!" negates the bound boolean, so the eye is hidden on pad rows.
        eye.Bind(Visual.IsVisibleProperty, RowBinding("!IsPadRow"));
        SetLocalized(eye, ToolTip.TipProperty, TipText("tip.visible", "layer.visible"));
        // The two stacked icons have opposite visibility bindings, so exactly one shows; when
        // IsVisible is false, EyeOff is shown.
        eye.Content = new Panel
        {
            Children =
            {
                RowIcon(new IconView { Glyph = AppIcons.Eye }, "IsVisible"),
                RowIcon(new IconView { Glyph = AppIcons.EyeOff }, "!IsVisible"),
            },
        };
        grid.Children.Add(eye);

        var lockToggle = RowToggle(2);
        lockToggle.Bind(Visual.IsVisibleProperty, RowBinding("IsLayerRow"));
        lockToggle.Bind(ToggleButton.IsCheckedProperty, RowBinding("IsLocked"));
        SetLocalized(lockToggle, ToolTip.TipProperty, TipText("tip.layer.lock", "layer.lock"));
        lockToggle.Content = new Panel
        {
            Children =
            {
                RowIcon(new IconView { Glyph = AppIcons.Lock }, "IsLocked"),
                RowIcon(new IconView { Glyph = AppIcons.Unlock }, "!IsLocked"),
            },
        };
        grid.Children.Add(lockToggle);

        var soloToggle = RowToggle(3);
        soloToggle.Bind(Visual.IsVisibleProperty, RowBinding("IsLayerRow"));
        soloToggle.Bind(ToggleButton.IsCheckedProperty, RowBinding("IsSolo"));
        SetLocalized(soloToggle, ToolTip.TipProperty, TipText("tip.layer.solo", "layer.solo"));
        soloToggle.Content = RowIcon(new IconView { Glyph = AppIcons.Solo });
        grid.Children.Add(soloToggle);

        // The deformer toggle shares column 4 with the kind badge and the folder button. Whether
        // each one appears depends on its own binding to "HasRig", "IsStructureRowNotGroup" or
        // "IsGroupRow".
        var deformerToggle = RowToggle(4);
        deformerToggle.Bind(ToggleButton.IsCheckedProperty, RowBinding("ShowDeformers"));
        deformerToggle.Bind(Visual.IsVisibleProperty, RowBinding("HasRig"));
        SetLocalized(deformerToggle, ToolTip.TipProperty, Tr("tip.layer.deformers"));
        var deformerGlyph = new TextBlock { Text = "◈", FontSize = 13 };
        BindResource(deformerGlyph, TextBlock.ForegroundProperty, "DeformerBrush");
        deformerToggle.Content = deformerGlyph;
        grid.Children.Add(deformerToggle);

        // Because the badge is not hit-test visible, pointer input passes through it to the row
        // underneath.
        var kindBadge = new TextBlock
        {
            FontSize = 14,
            Margin = new Thickness(3, 0, 3, 0),
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
        Grid.SetColumn(kindBadge, 4);
        kindBadge.Bind(Visual.IsVisibleProperty, RowBinding("IsStructureRowNotGroup"));
        kindBadge.Bind(TextBlock.TextProperty, RowBinding("Glyph"));
        kindBadge.Bind(TextBlock.ForegroundProperty, RowBinding("KindBrush"));
        grid.Children.Add(kindBadge);

        var folder = new Button();
        Grid.SetColumn(folder, 4);
        folder.Classes.Add("rowbtn");
        folder.Bind(Visual.IsVisibleProperty, RowBinding("IsGroupRow"));
        // A Binding with no path binds Tag to the DataContext itself, so the click handler can
        // reach the row object through the button's Tag.
        folder.Bind(Control.TagProperty, new Binding());
        folder.Click += OnFolderClick;
        SetLocalized(folder, ToolTip.TipProperty, Tr("tip.tl.folder"));
        var folderGlyph = new TextBlock { FontSize = 12 };
        folderGlyph.Bind(TextBlock.TextProperty, RowBinding("FolderGlyph"));
        folderGlyph.Bind(TextBlock.ForegroundProperty, RowBinding("KindBrush"));
        folder.Content = folderGlyph;
        grid.Children.Add(folder);

        var nameDock = new DockPanel { Margin = new Thickness(6, 0, 6, 0) };
        Grid.SetColumn(nameDock, 5);
        // The label dock and the editor share column 5 with opposite "IsEditingName" bindings, so
        // only one of them is visible at a time.
        nameDock.Bind(Visual.IsVisibleProperty, RowBinding("!IsEditingName"));

        var maskMark = new TextBlock
        {
            Text = "↳◐",
            FontSize = 12,
            Margin = new Thickness(0, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Left-docked marks come first and the right-docked time shift next. The last child, the
        // name text, fills the remaining space and trims with an ellipsis.
        DockPanel.SetDock(maskMark, Dock.Left);
        maskMark.Bind(Visual.IsVisibleProperty, RowBinding("IsMasked"));
        BindResource(maskMark, TextBlock.ForegroundProperty, "MaskBrush");
        maskMark.Bind(ToolTip.TipProperty, RowBinding("MaskTip"));
        nameDock.Children.Add(maskMark);

        // The geometry is a quadratic curve from (1,2) to (11,2) with its control point at (6,10),
        // drawn inside the 12 by 8 box.
        var joinMark = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse("M1,2 Q6,10 11,2"),
            StrokeThickness = 2,
            StrokeLineCap = PenLineCap.Round,
            Width = 12,
            Height = 8,
            Margin = new Thickness(0, 0, 5, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(joinMark, Dock.Left);
        BindResource(joinMark, Shape.StrokeProperty, "DeformerBrush");
        joinMark.Bind(Visual.IsVisibleProperty, RowBinding("IsJoined"));
        joinMark.Bind(ToolTip.TipProperty, RowBinding("JoinTip"));
        nameDock.Children.Add(joinMark);

        var timeShift = new TextBlock
        {
            FontSize = 10.5,
            Margin = new Thickness(4, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(timeShift, Dock.Right);
        timeShift.Bind(TextBlock.TextProperty, RowBinding("TimeShift"));
        timeShift.Bind(Visual.IsVisibleProperty, RowBinding("HasTimeShift"));
        BindResource(timeShift, TextBlock.ForegroundProperty, "AppTextMutedBrush");
        SetLocalized(timeShift, ToolTip.TipProperty, Tr("tip.time.shift"));
        nameDock.Children.Add(timeShift);

        var nameText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        nameText.Bind(TextBlock.TextProperty, RowBinding("Name"));
        SetLocalized(nameText, ToolTip.TipProperty, Tr("tip.layername"));
        nameDock.Children.Add(nameText);
        grid.Children.Add(nameDock);

        var nameEdit = new TextBox
        {
            Padding = new Thickness(4, 0, 4, 0),
            MinHeight = 0,
            Margin = new Thickness(0, 2, 0, 2),
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = Cursor.Parse("IBeam"),
        };
        Grid.SetColumn(nameEdit, 5);
        // The editor binds the same "Name" as the label. TwoWay is the default for Text, so edits
        // are written as they are typed.
        nameEdit.Bind(TextBox.TextProperty, RowBinding("Name"));
        nameEdit.Bind(Visual.IsVisibleProperty, RowBinding("IsEditingName"));
        nameEdit.KeyDown += OnNameEditKeyDown;
        nameEdit.LostFocus += OnNameEditLostFocus;
        // PropertyChanged fires for every property of the text box, not only IsVisible, so the
        // handler receives all of these changes.
        nameEdit.PropertyChanged += OnNameEditShown;
        grid.Children.Add(nameEdit);

        // This 58-pixel slider in column 6 shows only for rows with an image. It binds the same
        // TwoWay "OpacityPercent" as the flyout slider, so the two stay in step.
        var rowOpacity = new Slider
        {
            Minimum = 0,
            Maximum = 100,
            Width = 58,
            MinHeight = 0,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(rowOpacity, 6);
        rowOpacity.Bind(RangeBase.ValueProperty, RowBinding("OpacityPercent"));
        rowOpacity.Bind(Visual.IsVisibleProperty, RowBinding("HasImage"));
        SetLocalized(rowOpacity, ToolTip.TipProperty, Tr("tip.layer.opacity"));
        grid.Children.Add(rowOpacity);

        var options = new Button();
        Grid.SetColumn(options, 7);
        options.Classes.Add("rowbtn");
        options.Bind(Visual.IsVisibleProperty, RowBinding("IsLayerRow"));
        options.Click += OnLayerOptionsClick;
        SetLocalized(options, ToolTip.TipProperty, Tr("tip.layer.options"));
        options.Content = RowIcon(new IconView { Glyph = AppIcons.More });
        grid.Children.Add(options);

        return grid;
    }

    /// <summary>
    /// The helper gives an item a localized header and a visibility flag only; callers attach
    /// handlers and toggle settings.
    /// </summary>
    private static MenuItem RowMenuItem(string headerKey, string visiblePath)
    {
        var item = new MenuItem();
        SetLocalized(item, MenuItem.HeaderProperty, Tr(headerKey));
        item.Bind(Visual.IsVisibleProperty, RowBinding(visiblePath));
        return item;
    }

    private static CheckBox OptionCheckBox(string contentKey, string checkedPath)
    {
        var box = new CheckBox();
        SetLocalized(box, ContentControl.ContentProperty, Tr(contentKey));
        box.Bind(ToggleButton.IsCheckedProperty, RowBinding(checkedPath));
        return box;
    }

    /// <summary>
    /// Only the column and the "rowbtn" style class are set here; callers add the content and the
    /// bindings.
    /// </summary>
    private static ToggleButton RowToggle(int column)
    {
        var toggle = new ToggleButton();
        Grid.SetColumn(toggle, column);
        toggle.Classes.Add("rowbtn");
        return toggle;
    }

    /// <summary>
    /// The icon gets the "rowico" style class. When a path is given, its visibility follows that
    /// row flag.
    /// </summary>
    private static IconView RowIcon(IconView icon, string? visiblePath = null)
    {
        icon.Classes.Add("rowico");
        if (visiblePath != null)
            icon.Bind(Visual.IsVisibleProperty, RowBinding(visiblePath));
        return icon;
    }

    /// <summary>
    /// BindingMode.Default leaves the mode to the target property, so this one helper yields TwoWay
    /// for IsChecked, Text and Value and the property default elsewhere.
    /// </summary>
    private static Binding RowBinding(string path, BindingMode mode = BindingMode.Default)
        => new Binding(path) { Mode = mode };

    /// <summary>
    /// ProvideValue is called with a null service provider, so the extension has to work without
    /// one. The result can be a binding or a plain value, and SetLocalized accepts either.
    /// </summary>
    private static object? Tr(string key) => new TExtension(key).ProvideValue(null!);

    /// <summary>
    /// This works like Tr but goes through TipExtension, which takes a tip key together with a
    /// shortcut key.
    /// </summary>
    private static object? TipText(string tipKey, string shortcutKey)
        => new TipExtension(tipKey, shortcutKey).ProvideValue(null!);

    /// <summary>
    /// A binding result is attached with Bind so it keeps updating. Anything else, null included,
    /// is set once with SetValue.
    /// </summary>
    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, object? value)
    {
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }

    /// <summary>
    /// GetResourceObservable resolves the key from the control's place in the tree and pushes a new
    /// value whenever the resource changes, so the bound property stays current.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key)
        => target.Bind(property, target.GetResourceObservable(key));
}
