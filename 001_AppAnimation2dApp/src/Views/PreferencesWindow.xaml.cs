/*
 * Builds, in code, the visual for one row of the shortcut preferences list, and the helper that
 * gives its buttons localized captions. Every binding is created without an explicit source, so it
 * resolves against the DataContext that the returned control inherits and reads that object's
 * Name, GestureText, capture and conflict flags and commands. The row switches state only through
 * these bindings: IsCapturing swaps the change and cancel buttons and sets style classes,
 * HasConflict shows the conflict line, and IsCustomized enables reset. Button captions come from
 * SetLocalizedContent, which asks the localization extension for a value using the supplied
 * service provider.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using AppAnimation2d.App.Localization;

namespace AppAnimation2d.App.Views;

/// <summary>
/// Dialog for rebinding keyboard and mouse actions.
/// </summary>
public sealed partial class PreferencesWindow : Window
{
    /// <summary>
    /// Builds one shortcut row: an optional group heading, the action name with
    /// its current gesture and the change / cancel / reset buttons, and a
    /// conflict line that is only shown while the gesture clashes with another
    /// action.
    /// </summary>
    private static Control BuildShortcutRow(IServiceProvider services)
    {
        var root = new StackPanel();

        var groupHeader = new TextBlock();
        groupHeader.Classes.Add("groupbullet");
        // StringFormat prefixes the title, so a GroupTitle of "Edit" shows as "● Edit".
        groupHeader.Bind(TextBlock.TextProperty, new Binding("GroupTitle") { StringFormat = "● {0}" });
        // Shown only on rows flagged as a group start, so a heading appears once above its group
        // rather than on every row.
        groupHeader.Bind(Visual.IsVisibleProperty, new Binding("IsGroupStart"));
        root.Children.Add(groupHeader);

        var rowBorder = new Border();
        rowBorder.Classes.Add("shortcutrow");
        // BindClass adds the style class while the bound flag is true and removes it when the flag
        // is false, so styles can restyle the whole row during capture or conflict.
        rowBorder.BindClass("capturing", new Binding("IsCapturing"), null);
        rowBorder.BindClass("conflict", new Binding("HasConflict"), null);
        root.Children.Add(rowBorder);

        var rowContent = new StackPanel { Spacing = 6 };
        rowBorder.Child = rowContent;

        // Column 0 takes the remaining width for the action name, and the three Auto columns size
        // to the gesture and buttons.
        var mainGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto") };
        rowContent.Children.Add(mainGrid);

        var actionName = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        actionName.Bind(TextBlock.TextProperty, new Binding("Name"));
        // A resource observable keeps the brush updated if the resolved "AppTextBrush" resource
        // changes.
        actionName.Bind(TextBlock.ForegroundProperty, actionName.GetResourceObservable("AppTextBrush"));
        mainGrid.Children.Add(actionName);

        var gesture = new TextBlock();
        Grid.SetColumn(gesture, 1);
        gesture.Classes.Add("gesture");
        gesture.BindClass("custom", new Binding("IsCustomized"), null);
        gesture.BindClass("capturing", new Binding("IsCapturing"), null);
        gesture.Bind(TextBlock.TextProperty, new Binding("GestureText"));
        mainGrid.Children.Add(gesture);

        var changeButton = new Button { Margin = new Thickness(0, 0, 6, 0) };
        Grid.SetColumn(changeButton, 2);
        SetLocalizedContent(changeButton, "prefs.change", services);
        changeButton.Bind(Button.CommandProperty, new Binding("ChangeCommand"));
        // Change and cancel share column 2 with opposite visibility bindings, so exactly one of
        // them occupies the slot at a time.
        changeButton.Bind(Visual.IsVisibleProperty, new Binding("!IsCapturing"));
        mainGrid.Children.Add(changeButton);

        var cancelCaptureButton = new Button { Margin = new Thickness(0, 0, 6, 0) };
        Grid.SetColumn(cancelCaptureButton, 2);
        SetLocalizedContent(cancelCaptureButton, "prefs.capture.cancel", services);
        cancelCaptureButton.Bind(Button.CommandProperty, new Binding("CancelCommand"));
        cancelCaptureButton.Bind(Visual.IsVisibleProperty, new Binding("IsCapturing"));
        mainGrid.Children.Add(cancelCaptureButton);

        var resetButton = new Button();
        Grid.SetColumn(resetButton, 3);
        SetLocalizedContent(resetButton, "prefs.reset", services);
        resetButton.Bind(Button.CommandProperty, new Binding("ResetCommand"));
        // Reset is only clickable while the gesture differs from its default, as reported by
        // IsCustomized.
        resetButton.Bind(InputElement.IsEnabledProperty, new Binding("IsCustomized"));
        mainGrid.Children.Add(resetButton);

        var conflictGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            ColumnSpacing = 6,
        };
        // The whole conflict line, with its message and both buttons, collapses while HasConflict
        // is false.
        conflictGrid.Bind(Visual.IsVisibleProperty, new Binding("HasConflict"));
        rowContent.Children.Add(conflictGrid);

        var conflictText = new TextBlock();
        conflictText.Classes.Add("warning");
        conflictText.Bind(TextBlock.TextProperty, new Binding("ConflictMessage"));
        conflictGrid.Children.Add(conflictText);

        var takeButton = new Button();
        Grid.SetColumn(takeButton, 1);
        SetLocalizedContent(takeButton, "prefs.conflict.take", services);
        takeButton.Bind(Button.CommandProperty, new Binding("TakeFromOtherCommand"));
        takeButton.Classes.Add("accent");
        conflictGrid.Children.Add(takeButton);

        var cancelConflictButton = new Button();
        Grid.SetColumn(cancelConflictButton, 2);
        // Reuses the capture-cancel caption, but this button runs DiscardConflictCommand rather
        // than CancelCommand.
        SetLocalizedContent(cancelConflictButton, "prefs.capture.cancel", services);
        cancelConflictButton.Bind(Button.CommandProperty, new Binding("DiscardConflictCommand"));
        conflictGrid.Children.Add(cancelConflictButton);

        return root;
    }

    private static void SetLocalizedContent(Button button, string key, IServiceProvider services)
    {
        // If the extension returns a binding, the caption stays linked to it and follows its
        // updates; any other value is assigned once as fixed content.
        var value = new TExtension(key).ProvideValue(services);
        if (value is BindingBase binding)
            button.Bind(ContentControl.ContentProperty, binding);
        else
            button.Content = value;
    }
}
