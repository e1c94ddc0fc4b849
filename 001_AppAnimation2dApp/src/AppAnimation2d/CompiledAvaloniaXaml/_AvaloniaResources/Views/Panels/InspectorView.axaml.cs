/*
 * Builds four control templates for the inspector panel from a service provider, each with a
 * context from CreateContext that tracks the root being built, a stack of parents and the property
 * currently being targeted. Build_12 lays out one row: a visibility check box, a name that fills
 * the spare width, and up and down icon buttons whose commands come from bindings. Build_14 makes
 * a small round colour swatch that reports clicks to the root view's OnEffectColorClick. Build_13
 * and Build_15 make wrap panels that differ only in spacing. Each builder brackets its setup in
 * BeginInit and EndInit and keeps every PushParent matched with a PopParent.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using AppAnimation2d.App.Icons;
using AppAnimation2d.App.Localization;
namespace AppAnimation2d.App.Views.Panels
{
    public sealed partial class InspectorView : global::Avalonia.Controls.UserControl
    {
        private partial class XamlClosure_19
        {
            public static object Build_12(global::System.IServiceProvider param)
            {
                // The context is made before any control so that every markup extension below can
                // resolve against the same root view and parent stack.
                CompiledAvaloniaXaml.XamlIlContext.Context<global::AppAnimation2d.App.Views.Panels.InspectorView> context = CreateContext(param);
                var grid = new Grid();
                // Recording the grid as the intermediate root lets extensions evaluated inside its
                // children find the object under construction before it is returned.
                context.IntermediateRoot = grid;
                ((ISupportInitialize)grid).BeginInit();
                // The grid stays on the parent stack until the very end, so each child's
                // PushParent nests under it and must be popped before the grid's own pop.
                context.PushParent(grid);

                // Capacity is four because exactly four columns follow, so the list is filled
                // without growing.
                var columns = new ColumnDefinitions { Capacity = 4 };
                // Column 0 is Auto and holds the check box; column 1 is Star, so the title takes
                // whatever width the three Auto columns leave. For example, in a 200-wide row
                // holding a 20-wide box and two 26-wide buttons, the title gets 200 - 72 - 3 × 6
                // spacing = 110.
                columns.Add(new ColumnDefinition(new GridLength(0d, GridUnitType.Auto)));
                columns.Add(new ColumnDefinition(new GridLength(1d, GridUnitType.Star)));
                columns.Add(new ColumnDefinition(new GridLength(0d, GridUnitType.Auto)));
                columns.Add(new ColumnDefinition(new GridLength(0d, GridUnitType.Auto)));
                grid.ColumnDefinitions = columns;
                grid.ColumnSpacing = 6d;
                // Only the bottom margin is non-zero, which leaves a 4-unit gap below each row.
                grid.Margin = new Thickness(0, 0, 0, 4);

                // Visibility toggle
                var checkBox = new CheckBox();
                ((ISupportInitialize)checkBox).BeginInit();
                // The check box is added without Grid.SetColumn, so it stays in the default column
                // 0.
                grid.Children.Add(checkBox);
                context.PushParent(checkBox);
                var isCheckedBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Property(CompiledAvaloniaXaml.XamlIlHelpers.CheckBoxIsCheckedSource(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
                // ProvideTargetProperty is set just before ProvideValue and cleared right after,
                // so the binding sees IsChecked as its target and no later extension inherits a
                // stale target.
                context.ProvideTargetProperty = ToggleButton.IsCheckedProperty;
                var checkedValue = isCheckedBinding.ProvideValue(context);
                context.ProvideTargetProperty = null;
                checkBox.Bind(ToggleButton.IsCheckedProperty, checkedValue);
                // Zeroing both minimum sizes lets the check box shrink to its content inside the
                // Auto column instead of keeping a themed minimum.
                checkBox.MinWidth = 0d;
                checkBox.MinHeight = 0d;
                // The extension is built with the key "tip.visible" and its result goes to
                // ToolTip.Tip through the dynamic setter.
                var visibleTip = new TExtension("tip.visible");
                context.ProvideTargetProperty = ToolTip.TipProperty;
                object visibleTipValue = visibleTip.ProvideValue(context);
                context.ProvideTargetProperty = null;
                CompiledAvaloniaXaml.XamlDynamicSetters.SetValue(checkBox, visibleTipValue);
                context.PopParent();
                ((ISupportInitialize)checkBox).EndInit();

                // Entry name
                var title = new TextBlock();
                ((ISupportInitialize)title).BeginInit();
                grid.Children.Add(title);
                context.PushParent(title);
                // The column is set after the title joins the grid; the grid reads the attached
                // value at layout time, so the order here does not matter.
                Grid.SetColumn(title, 1);
                var textBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Property(CompiledAvaloniaXaml.XamlIlHelpers.TitleTextSource(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
                context.ProvideTargetProperty = TextBlock.TextProperty;
                var textValue = textBinding.ProvideValue(context);
                context.ProvideTargetProperty = null;
                title.Bind(TextBlock.TextProperty, textValue);
                title.FontSize = 12.5d;
                title.VerticalAlignment = VerticalAlignment.Center;
                // Because the title sits in the Star column, a name longer than the spare width is
                // cut with an ellipsis instead of pushing the buttons out of the row.
                title.TextTrimming = TextTrimming.CharacterEllipsis;
                context.PopParent();
                ((ISupportInitialize)title).EndInit();

                // Move up
                var upButton = new Button();
                ((ISupportInitialize)upButton).BeginInit();
                grid.Children.Add(upButton);
                context.PushParent(upButton);
                Grid.SetColumn(upButton, 2);
                // The "iconbtn" class lets styles target these buttons, while the fixed 26 × 26
                // size keeps both buttons square whatever the icon's size.
                upButton.Classes.Add("iconbtn");
                upButton.Width = 26d;
                upButton.Height = 26d;
                var upCommandBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Property(CompiledAvaloniaXaml.XamlIlHelpers.UpCommandSource(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
                context.ProvideTargetProperty = Button.CommandProperty;
                var upCommandValue = upCommandBinding.ProvideValue(context);
                context.ProvideTargetProperty = null;
                // Command is bound rather than assigned, so the button follows any change to the
                // source property and its enabled state follows the command.
                upButton.Bind(Button.CommandProperty, upCommandValue);
                var upTip = new TExtension("tip.stack.up");
                context.ProvideTargetProperty = ToolTip.TipProperty;
                object upTipValue = upTip.ProvideValue(context);
                context.ProvideTargetProperty = null;
                CompiledAvaloniaXaml.XamlDynamicSetters.SetValue(upButton, upTipValue);
                // The icon is never pushed onto the parent stack because nothing on it calls
                // ProvideValue; its glyph and size are plain assignments.
                var upIcon = new IconView();
                ((ISupportInitialize)upIcon).BeginInit();
                upButton.Content = upIcon;
                upIcon.Glyph = AppIcons.ChevronUp;
                upIcon.Classes.Add("optico");
                upIcon.Width = 14d;
                // A 14-unit icon inside a 26-unit button leaves 6 units on each side before
                // padding.
                upIcon.Height = 14d;
                ((ISupportInitialize)upIcon).EndInit();
                context.PopParent();
                ((ISupportInitialize)upButton).EndInit();

                // Move down
                var downButton = new Button();
                ((ISupportInitialize)downButton).BeginInit();
                grid.Children.Add(downButton);
                context.PushParent(downButton);
                // The down button goes in the last Auto column; apart from its column, command
                // source, tip key and glyph, it repeats the up button's setup.
                Grid.SetColumn(downButton, 3);
                downButton.Classes.Add("iconbtn");
                downButton.Width = 26d;
                downButton.Height = 26d;
                var downCommandBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Property(CompiledAvaloniaXaml.XamlIlHelpers.DownCommandSource(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
                context.ProvideTargetProperty = Button.CommandProperty;
                var downCommandValue = downCommandBinding.ProvideValue(context);
                context.ProvideTargetProperty = null;
                downButton.Bind(Button.CommandProperty, downCommandValue);
                var downTip = new TExtension("tip.stack.down");
                context.ProvideTargetProperty = ToolTip.TipProperty;
                object downTipValue = downTip.ProvideValue(context);
                context.ProvideTargetProperty = null;
                CompiledAvaloniaXaml.XamlDynamicSetters.SetValue(downButton, downTipValue);
                var downIcon = new IconView();
                ((ISupportInitialize)downIcon).BeginInit();
                downButton.Content = downIcon;
                downIcon.Glyph = AppIcons.ChevronDown;
                downIcon.Classes.Add("optico");
                downIcon.Width = 14d;
                downIcon.Height = 14d;
                ((ISupportInitialize)downIcon).EndInit();
                context.PopParent();
                ((ISupportInitialize)downButton).EndInit();

                // This pop balances the PushParent of the grid; the stack is empty again when the
                // finished row is returned.
                context.PopParent();
                ((ISupportInitialize)grid).EndInit();
                return grid;
            }

            public static object Build_13(global::System.IServiceProvider param)
            {
                CompiledAvaloniaXaml.XamlIlContext.Context<global::AppAnimation2d.App.Views.Panels.InspectorView> context = CreateContext(param);
                var panel = new WrapPanel();
                context.IntermediateRoot = panel;
                ((ISupportInitialize)panel).BeginInit();
                // Spacing is set at Template priority rather than as a local value, so a value
                // assigned locally later takes precedence over these 4-unit gaps.
                panel.SetValue(WrapPanel.ItemSpacingProperty, 4d, BindingPriority.Template);
                panel.SetValue(WrapPanel.LineSpacingProperty, 4d, BindingPriority.Template);
                ((ISupportInitialize)panel).EndInit();
                return panel;
            }

            public static object Build_14(global::System.IServiceProvider param)
            {
                CompiledAvaloniaXaml.XamlIlContext.Context<global::AppAnimation2d.App.Views.Panels.InspectorView> context = CreateContext(param);
                var button = new Button();
                context.IntermediateRoot = button;
                ((ISupportInitialize)button).BeginInit();
                context.PushParent(button);
                button.Width = 20d;
                button.Height = 20d;
                // With zero padding and MinHeight zero, the theme cannot make the button larger
                // than 20 × 20.
                button.Padding = new Thickness(0d);
                button.MinHeight = 0d;
                // A corner radius of 10 is half the 20-unit width and height, which turns the
                // square button into a circle.
                button.CornerRadius = new CornerRadius(10d);
                // The handler is taken from the root view, so every swatch calls the same
                // OnEffectColorClick. It is registered for both direct and bubbling routing, and
                // passing false means clicks already marked as handled are not delivered to it.
                button.AddHandler(Button.ClickEvent, context.RootObject.OnEffectColorClick,
                    RoutingStrategies.Direct | RoutingStrategies.Bubble, false);

                var backgroundBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Property(CompiledAvaloniaXaml.XamlIlHelpers.SwatchBackgroundSource(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
                context.ProvideTargetProperty = TemplatedControl.BackgroundProperty;
                var backgroundValue = backgroundBinding.ProvideValue(context);
                context.ProvideTargetProperty = null;
                // The swatch colour is a binding, so the button's fill follows its source instead
                // of being fixed when the template is built.
                button.Bind(TemplatedControl.BackgroundProperty, backgroundValue);

                var borderBrush = new DynamicResourceExtension("AppTextMutedBrush");
                context.ProvideTargetProperty = TemplatedControl.BorderBrushProperty;
                var borderBrushValue = borderBrush.ProvideValue(context);
                context.ProvideTargetProperty = null;
                // The border brush comes from the resource "AppTextMutedBrush" through a dynamic
                // lookup, so it changes when that resource is replaced, for example on a theme
                // switch.
                button.Bind(TemplatedControl.BorderBrushProperty, borderBrushValue);
                button.BorderThickness = new Thickness(1d);

                var dot = new Ellipse();
                ((ISupportInitialize)dot).BeginInit();
                // The ellipse becomes the button's content, so a single 6 × 6 dot sits inside the
                // 20-unit circle.
                button.Content = dot;
                context.PushParent(dot);
                var dotVisibleBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Property(CompiledAvaloniaXaml.XamlIlHelpers.SwatchDotVisibleSource(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
                context.ProvideTargetProperty = Visual.IsVisibleProperty;
                var dotVisibleValue = dotVisibleBinding.ProvideValue(context);
                context.ProvideTargetProperty = null;
                // Only the dot's visibility is bound; its size and fill stay the same whether or
                // not it shows.
                dot.Bind(Visual.IsVisibleProperty, dotVisibleValue);
                dot.Width = 6d;
                dot.Height = 6d;
                var dotFill = new DynamicResourceExtension("AppTextMutedBrush");
                context.ProvideTargetProperty = Shape.FillProperty;
                var dotFillValue = dotFill.ProvideValue(context);
                context.ProvideTargetProperty = null;
                // The dot shares the border's muted brush, so both follow the same resource.
                dot.Bind(Shape.FillProperty, dotFillValue);
                context.PopParent();
                ((ISupportInitialize)dot).EndInit();

                context.PopParent();
                ((ISupportInitialize)button).EndInit();
                return button;
            }

            public static object Build_15(global::System.IServiceProvider param)
            {
                CompiledAvaloniaXaml.XamlIlContext.Context<global::AppAnimation2d.App.Views.Panels.InspectorView> context = CreateContext(param);
                var panel = new WrapPanel();
                context.IntermediateRoot = panel;
                ((ISupportInitialize)panel).BeginInit();
                // Identical to Build_13 except for 6-unit item and line spacing instead of 4.
                panel.SetValue(WrapPanel.ItemSpacingProperty, 6d, BindingPriority.Template);
                panel.SetValue(WrapPanel.LineSpacingProperty, 6d, BindingPriority.Template);
                ((ISupportInitialize)panel).EndInit();
                return panel;
            }
        }
    }
}
